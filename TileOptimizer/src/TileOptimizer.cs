/*
 * Finds a tile layout for a bitmap's opaque pixels by best-first search: Optimize seeds a C5
 * IntervalHeap with placements at the most constrained pixel, then expands the cheapest Node until
 * one covers everything. Reduce16x16Tiles swaps tiles not 8 wide for one or two 8x8 tiles where
 * their visible pixels fit.
 */
using System.Collections.Generic;
using System.Drawing;
using C5;

namespace TileOptimizer
{
  public class TileOptimizer
  {
    public static void Reduce16x16Tiles(Bitmap bmp, List<Tile> tiles)
    {
      List<Tile> tmpTiles = new List<Tile>();

      foreach (var t in tiles)
      {
        if (t.Width == 8) continue;

        int minX2 = int.MaxValue;
        int minY2 = int.MaxValue;
        int maxX2 = int.MinValue;
        int maxY2 = int.MinValue;

        for (int x = t.X; x < bmp.Width && x < t.X + t.Width; ++x)
        {
          for (int y = t.Y; y < bmp.Height && y < t.Y + t.Height; ++y)
          {
            // Any non-zero alpha counts here, unlike the optimizer's alpha 255.
            if (bmp.GetPixel(x, y).A == 0) continue;

            if (minX2 > x)
              minX2 = x;
            if (minY2 > y)
              minY2 = y;
            if (maxX2 < x)
              maxX2 = x;
            if (maxY2 < y)
              maxY2 = y;
          }
        }

        int width   = maxX2 + 1 - minX2;
        int height  = maxY2 + 1 - minY2;

        if (width > 8 && height > 8) continue;

        t.Width     = 8;
        t.Height    = 8;

        if (width <= 8 && height <= 8)
        {
          t.X = minX2;
          t.Y = minY2;
        }
        else if (width <= 8)
        {
          t.X     = minX2;
          // Content fits 8 wide but not 8 tall: x 3..9, y 0..15 yields tiles at (3,0) and (3,8).
          Tile t2 = new Tile(minX2, t.Y + 8, 8, 8);
          tmpTiles.Add(t2);
        }
        else
        {
          t.Y     = minY2;
          Tile t2 = new Tile(t.X + 8, minY2, 8, 8);
          tmpTiles.Add(t2);
        }
      }

      // Added after the loop, since adding to tiles inside its foreach would throw.
      foreach (var t in tmpTiles)
        tiles.Add(t);
    }

    public static List<Tile> Optimize(Bitmap bmp, int smallSize, int bigSize, out int tiles8x8)
    {
      IntervalHeap<Node> q = new IntervalHeap<Node>();
      OptimizerProcessor p = new OptimizerProcessor(bmp);

      var (_, small, big) = p.GetBestOption(smallSize, bigSize);
      
      if (small?.TotalOptions > 0 && Node.SmallSizeTileLimit > 0)
      {
        for (int x = small.MinX; x <= small.MaxX; ++x)
        {
          for (int y = small.MinY; y <= small.MaxY; ++y)
          {
            Tile t = new Tile(x, y, smallSize, smallSize);
            q.Add(new Node(t, p, bigSize));
          }
        }
      }

      if (big?.TotalOptions > 0)
      {
        for (int x = big.MinX; x <= big.MaxX; ++x)
        {
          for (int y = big.MinY; y <= big.MaxY; ++y)
          {
            Tile t = new Tile(x, y, bigSize, bigSize);
            q.Add(new Node(t, p, bigSize));
          }
        }
      }

      while (q.Count > 0)
      {
        // Takes the lowest node by Node.CompareTo: Function first, then AreaFunction.
        Node last = q.DeleteMin();

        // Heuristic reaches zero only when no opaque pixel remains uncovered.
        if (last.Heuristic == 0)
        {
          // Cost counts every tile and Cost16 those bigSize wide, so this is the small-tile count.
          tiles8x8 = last.Cost - last.Cost16;
          return last.Content;
        }
        
        last.Expand(p, smallSize, bigSize);
        foreach (var c in last.Children)
        {
          q.Add(c);
        }
      }

      tiles8x8 = 0;
      return new List<Tile>();
    }
  }
}
