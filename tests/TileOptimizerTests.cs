using System.Collections.Generic;
using System.Drawing;
using Xunit;

// The optimizer's small-tile limit and the cropper's accelerator are shared static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TileOptimizer.Tests
{
  public class TileOptimizerTests
  {
    static bool Covered(List<Tile> tiles, int x, int y)
    {
      return tiles.Exists(t => x >= t.X && x < t.X + t.Width && y >= t.Y && y < t.Y + t.Height);
    }

    // An L of opaque pixels and one half-transparent pixel on a 32x32 image.
    static Bitmap LShape()
    {
      Bitmap bmp = new Bitmap(32, 32);
      for (int x = 2; x < 26; ++x)
        for (int y = 2; y < 26; ++y)
          if (x < 6 || y >= 22)
            bmp.SetPixel(x, y, Color.FromArgb(255, 10, 20, 30));
      bmp.SetPixel(30, 3, Color.FromArgb(128, 10, 20, 30));
      return bmp;
    }

    static void AssertCoversOpaque(Bitmap bmp, List<Tile> tiles)
    {
      for (int x = 0; x < bmp.Width; ++x)
        for (int y = 0; y < bmp.Height; ++y)
          if (bmp.GetPixel(x, y).A == 255)
            Assert.True(Covered(tiles, x, y), $"({x},{y}) is not covered");
    }

    [Fact]
    public void OptimizeCoversEveryOpaquePixelAndCountsSmallTiles()
    {
      Bitmap bmp = LShape();
      List<Tile> tiles = TileOptimizer.Optimize(bmp, 8, 16, out int tiles8x8);
      AssertCoversOpaque(bmp, tiles);
      // 8x8 at the top of the bar, 16x16 at the corner, 8x8 at the end of the foot.
      Assert.Equal(3, tiles.Count);
      Assert.Equal(tiles.FindAll(t => t.Width == 8).Count, tiles8x8);

      int limit = Node.SmallSizeTileLimit;
      try
      {
        Node.SmallSizeTileLimit = 0;
        tiles = TileOptimizer.Optimize(bmp, 8, 16, out tiles8x8);
        AssertCoversOpaque(bmp, tiles);
        Assert.All(tiles, t => Assert.Equal(16, t.Width));
        Assert.Equal(0, tiles8x8);
      }
      finally
      {
        Node.SmallSizeTileLimit = limit;
      }
    }

    [Fact]
    public void OptimizeOnATransparentImageReturnsNoTiles()
    {
      List<Tile> tiles = TileOptimizer.Optimize(new Bitmap(16, 16), 8, 16, out int tiles8x8);
      Assert.Empty(tiles);
      Assert.Equal(0, tiles8x8);
    }

    [Fact]
    public void Reduce16x16TilesShrinksMostlyEmptyTiles()
    {
      Bitmap bmp = new Bitmap(32, 16);
      // Fits in 8x8: a 3x3 block at (4,5).
      for (int x = 4; x < 7; ++x)
        for (int y = 5; y < 8; ++y)
          bmp.SetPixel(x, y, Color.FromArgb(40, 0, 0, 0));
      // Narrow but 12 rows tall: x 20..21, y 1..12.
      for (int x = 20; x < 22; ++x)
        for (int y = 1; y < 13; ++y)
          bmp.SetPixel(x, y, Color.Black);
      List<Tile> tiles = new List<Tile>() { new Tile(0, 0, 16, 16), new Tile(16, 0, 16, 16) };

      TileOptimizer.Reduce16x16Tiles(bmp, tiles);

      Assert.Equal(3, tiles.Count);
      Assert.All(tiles, t => Assert.Equal((8, 8), (t.Width, t.Height)));
      Assert.Equal((4, 5), (tiles[0].X, tiles[0].Y));
      for (int y = 1; y < 13; ++y)
        Assert.True(Covered(tiles.GetRange(1, 2), 21, y) && Covered(tiles.GetRange(1, 2), 20, y));
    }
  }
}
