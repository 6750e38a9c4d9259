/*
 * A rectangle given by its top-left pixel and size; setters are internal so Reduce16x16Tiles can
 * shrink and move tiles in place.
 */
namespace TileOptimizer
{
  public class Tile
  {
    public int X          { get; internal set; }
    public int Y          { get; internal set; }
    public int Width      { get; internal set; }
    public int Height     { get; internal set; }

    public Tile(int x, int y, int width, int height)
    {
      X       = x;
      Y       = y;
      Width   = width;
      Height  = height;
    }

    public override string ToString()
    {
      return $"{Width}x{Height} Tile: ({X},{Y})";
    }
  }
}
