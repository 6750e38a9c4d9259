/*
 * Holds, for one tile size, the range of top-left corners MinX..MaxX by MinY..MaxY and their
 * count; InvalidOption, with TotalOptions -1, marks no placement.
 */
using System;
using System.Linq;

namespace TileOptimizer
{
  public class Options
  {
    public int TotalOptions { get; private set; }
    public int Size { get; private set; }
    public int MinX { get; private set; }
    public int MaxX { get; private set; }
    public int MinY { get; private set; }
    public int MaxY { get; private set; }
    public static Options InvalidOption = new Options();

    private Options() { TotalOptions = -1; }
    public Options(int size, int minX, int maxX, int minY, int maxY)
    {
      Size        = size;
      MinX        = minX;
      MaxX        = maxX;
      MinY        = minY;
      MaxY        = maxY;


      int width   = MaxX + 1 - minX;
      int height  = MaxY + 1 - minY;

      // Starts per axis are span minus size, at least 1: MinX 10, MaxX 19, size 8 gives 2, at 10
      // and 11.
      int x       = Math.Max(width - size, 1);
      int y       = Math.Max(height - size, 1);

      MaxX       -= size;
      if (MaxX < MinX)
        MaxX = MinX;

      MaxY       -= size;
      if (MaxY < MinY)
        MaxY = MinY;

      TotalOptions = x * y;

      if (MaxX >= int.MaxValue || MaxY >= int.MaxValue)
        TotalOptions = -1;
    }
  }
}
