/*
 * Turns a bitmap into a coverage mask and answers the tile search's questions about it. The
 * constructor marks fully opaque pixels and records their count and bounding box. ApplyToMask
 * rebuilds a working mask from that base with tiled pixels cleared, and GetRemainingArea counts
 * set pixels under tiles. GetBestOption finds the uncovered pixel with the fewest placements,
 * using GetOptions to get each size's range of covering corners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;


namespace TileOptimizer
{
  public class OptimizerProcessor
  {
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int TotalArea { get; private set; }

    /// <summary>
    /// Base mask, row-major (index x + y * Width); nothing after the constructor writes to it, so
    /// each ApplyToMask starts from it.
    /// </summary>
    private byte[] mask;
    /// <summary>
    /// Bounding box of opaque pixels that bounds every scan; with no opaque pixel the sentinels
    /// make GetBestOption's loops run zero times.
    /// </summary>
    private int minX, maxX, minY, maxY;

    public OptimizerProcessor(Bitmap bmp)
    {
      Width           = bmp.Width;
      Height          = bmp.Height;

      mask            = new byte[Width * Height];
      minX            = int.MaxValue;
      maxX            = int.MinValue;
      minY            = int.MaxValue;
      maxY            = int.MinValue;
      TotalArea       = 0;

      for (int x = 0; x < bmp.Width; ++x)
      {
        for (int y = 0; y < bmp.Height; ++y)
        {
          // Only alpha 255 counts as area to cover.
          if (bmp.GetPixel(x, y).A != 255)
          {
            mask[x + (y * Width)] = 0;
            continue;
          }

          TotalArea++;

          if (x < minX)
            minX = x;
          if (x > maxX)
            maxX = x;
          if (y < minY)
            minY = y;
          if (y > maxY)
            maxY = y;
          
          mask[x + (y * Width)]   = 1;
        }
      }
    }

    public virtual int GetRemainingArea(byte[] m, List<Tile> tiles)
    {
      int remainingArea = 0;
      foreach (var t in tiles)
      {
        for (int x = t.X, lX = 0; lX < t.Width && x <= maxX; ++x, ++lX)
        {
          for (int y = t.Y, lY = 0; lY < t.Height && y <= maxY; ++y, ++lY)
          {
            if (m[x + y * Width] == 0) continue;

            remainingArea++;
          }
        }
      }

      return remainingArea;
    }

    /// <summary>
    /// Overwrites all of m with the base mask first, so m must hold Width * Height entries; returns
    /// the set pixels cleared, counting pixels under overlapping tiles once.
    /// </summary>
    public virtual int ApplyToMask(byte[] m, List<Tile> tiles)
    {
      // copy original data
      mask.CopyTo(m, 0);

      int coveredArea = 0;
      foreach (var t in tiles)
      {
        for (int x = t.X, lX = 0; lX < t.Width && x <= maxX; ++x, ++lX)
        {
          for (int y = t.Y, lY = 0; lY < t.Height && y <= maxY; ++y, ++lY)
          {
            if (m[x + y * Width] == 0) continue;

            coveredArea++;
            m[x + y * Width] = 0;
          }
        }
      }

      return coveredArea;
    }

    public virtual (int, Options, Options) GetBestOption(int smallSize, int bigSize)
    {
      return GetBestOption(mask, smallSize, bigSize);
    }

    /// <summary>
    /// Picks the uncovered pixel with the fewest small plus big placements. Returns nulls when no
    /// pixel has any placement, as when none remains; Optimize then places no tile.
    /// </summary>
    public virtual (int, Options, Options) GetBestOption(byte[] m, int smallSize, int bigSize)
    {
      Options small     = null;
      Options big       = null;
      int minOptions    = int.MaxValue;
      int firstOptionIndex  = 0;

      for (int x = minX; x <= maxX; ++x)
      {
        for (int y = minY; y <= maxY; ++y)
        {
          if (m[x + y * Width] == 0) continue;

          Options s   = GetOptions(m, x, y, smallSize);
          Options b   = GetOptions(m, x, y, bigSize);
          int total   = Math.Max(0, s.TotalOptions) + Math.Max(0, b.TotalOptions);

          // Keeps only a strictly smaller positive total, so ties go to the first pixel in
          // column-major order and pixels with no placement are skipped.
          if (total >= minOptions || total <= 0) continue;
          
          minOptions = total;
          firstOptionIndex = x + y * Width;
          small = s;
          big = b;

          // Scanning stops at the first pixel whose total is 2.
          if (minOptions == 2)
          {
            return (firstOptionIndex, small, big);
          }
        }
      }

      return (firstOptionIndex, small, big);
    }

    public virtual Options GetOptions(byte[] m, int x, int y, int size)
    {
      int minX2 = int.MaxValue;
      int maxX2 = int.MinValue;
      int minY2 = int.MaxValue;
      int maxY2 = int.MinValue;
      // Corners whose tile could cover (x, y), clipped to the bounding box: size 8 at x 20 gives
      // 13..27.
      int tmpMinX = Math.Max(x - size + 1, minX);
      int tmpMaxX = Math.Min(x + size - 1, maxX);
      int tmpMinY = Math.Max(y - size + 1, minY);
      int tmpMaxY = Math.Min(y + size - 1, maxY);

      for (int i = tmpMinX; i <= tmpMaxX; ++i)
      {
        for (int j = tmpMinY; j <= tmpMaxY; ++j)
        {
          if (m[i + j * Width] == 0) continue;

          if (i < minX2)
            minX2 = i;
          if (i > maxX2)
            maxX2  = i;

          if (j < minY2)
            minY2 = j;
          if (j > maxY2)
            maxY2 = j;
        }
      }

      if (minX2 > x || minY2 > y)
        return Options.InvalidOption;

      // Set pixels reaching both window edges on an axis, neither a global bound, keep the whole
      // box for Options to count.
      if ((maxX2 >= tmpMaxX && maxX2 != maxX && minX2 <= tmpMinX && minX2 != minX) ||
              (maxY2 >= tmpMaxY && maxY2 != maxY && minY2 <= tmpMinY && minY2 != minY))
        return new Options(size, minX2, maxX2, minY2, maxY2);
      
      // Otherwise each axis is cut to one tile length: pixels at x 15..20, size 8, stay 15..20
      // since 20 - 7 = 13 is below 15.
      if(maxX2 < tmpMaxX || maxX2 == maxX)
        minX2 = Math.Max(minX2, maxX2 - size + 1);
      else
        maxX2 = Math.Min(maxX2, minX2 + size - 1);

      if(maxY2 < tmpMaxY || maxY2 == maxY)
        minY2 = Math.Max(minY2, maxY2 - size + 1);
      else
        maxY2 = Math.Min(maxY2, minY2 + size - 1);

      return new Options(size, minX2, maxX2, minY2, maxY2);
    }
  }
}
