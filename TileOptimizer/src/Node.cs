using System;
using System.Collections.Generic;

namespace TileOptimizer
{
  /// <summary>
  /// Search state for a best-first search over tile placements; each node owns the full list of
  /// tiles placed so far, copied from its parent.
  /// </summary>
  public class Node : IComparable<Node>
  {
    /// <summary>
    /// Shared by every node; Expand stops adding small-tile children once this many small tiles are
    /// used, and Optimize seeds no small root when it is zero or less.
    /// </summary>
    public static int SmallSizeTileLimit = int.MaxValue;
    public List<Node> Children { get; private set; }
    public Node Parent { get; private set; }
    public List<Tile> Content { get; private set; }
    public int AreaCost { get; private set; }
    public int Cost { get; private set; }
    public int Cost16 { get; private set; }
    public int AreaHeuristic { get; private set; }
    public int Heuristic { get; private set; }
    public int Heuristic16 { get; private set; }
    public int AreaFunction { get; private set; }
    public int Function { get; private set; }
    public int Function16 { get; private set; }

    /// <summary>
    /// Create root node used in optimization
    /// </summary>
    /// <param name="t">tile's coordinates</param>
    /// <param name="op">parent data</param>
    /// <param name="bigSize">big tile size</param>
    public Node(Tile t, OptimizerProcessor op, int bigSize)
    {
      Content = new List<Tile>() { t };

      byte[] mask = new byte[op.Width * op.Height];
      int remainingArea    = op.TotalArea - op.ApplyToMask(mask, Content);
      Cost               = 1;
      AreaCost           = t.Width * t.Height;
      // Counts big tiles only; Cost - Cost16 is the number of small tiles.
      Cost16             = (bigSize == t.Width) ? 1 : 0;

      // Remaining area divided by available area in node
      // Since is not known how plugged area is distributed can't assume if two tiles would fit
      float nodeArea     = bigSize * bigSize;
      // Rounds up so any leftover pixel needs at least one more tile; e.g. 300 pixels left with
      // 16x16 tiles gives ceil(300 / 256) = 2. The search ends only when this reaches 0.
      Heuristic       = (int) Math.Ceiling(remainingArea / nodeArea);
      AreaHeuristic   = remainingArea;
      Heuristic16     = 0;

      Function        = Cost + Heuristic;
      AreaFunction    = AreaCost + AreaHeuristic;
      Function16      = Cost16;
    }

    /// <summary>
    /// Create end node
    /// </summary>
    /// <param name="t">tile's coordinates</param>
    /// <param name="p">parent node</param>
    /// <param name="op">parent data</param>
    /// <param name="m">remaining area mask</param>
    /// <param name="bigSize">big tile size</param>
    public Node(Tile t, Node p, OptimizerProcessor op, byte[] m, int bigSize)
    {
      Parent          = p;
      // Copies the parent's list so siblings never share or change each other's content.
      Content         = new List<Tile>(p.Content) { t };

      Cost            = Parent.Cost + 1;
      AreaCost        = Parent.AreaCost + (t.Width * t.Height);

      // Remaining area divided by available area in node
      // Since we don't known how plugged area is distributed can't assume if two tiles would fit
      float nodeArea  = bigSize * bigSize;
      // The mask m already has the parent's tiles cleared, so only pixels newly covered by t are
      // subtracted from the parent's remainder.
      int remainingArea = Parent.AreaHeuristic - op.GetRemainingArea(m, new List<Tile>() { t });
      Heuristic       = (int) Math.Ceiling(remainingArea / nodeArea);
      AreaHeuristic   = remainingArea;

      Function        = Cost + Heuristic;
      AreaFunction    = AreaCost + AreaHeuristic;
      
      Cost16          = Parent.Cost16;
      Cost16          += (bigSize == t.Width) ? 1 : 0;
      Heuristic16     = 0;

      Function16      = Cost16;
    }

    /// <summary>
    /// Children branch only on the one pixel with the fewest placements, which keeps the branching
    /// factor small.
    /// </summary>
    public void Expand(OptimizerProcessor op, int smallSize, int bigSize)
    {
      // The mask is rebuilt from the original image each time rather than kept per node, trading
      // time for memory.
      byte[] m = new byte[op.Width * op.Height];
      op.ApplyToMask(m, Content);

      var (_, small, big) = op.GetBestOption(m, smallSize, bigSize);

      Children        = new List<Node>();
      
      if (big.TotalOptions > 0)
      {
        for (int x = big.MinX; x <= big.MaxX; ++x)
        {
          for (int y = big.MinY; y <= big.MaxY; ++y)
          {
            Tile t = new Tile(x, y, bigSize, bigSize);
            Children.Add(new Node(t, this, op, m, bigSize));
          }
        }
      }

      // Big-tile children are added first so that hitting the small-tile limit still leaves them
      // available.
      if (Cost - Cost16 >= SmallSizeTileLimit) return;

      if (small.TotalOptions > 0)
      {
        for (int x = small.MinX; x <= small.MaxX; ++x)
        {
          for (int y = small.MinY; y <= small.MaxY; ++y)
          {
            Tile t = new Tile(x, y, smallSize, smallSize);
            Children.Add(new Node(t, this, op, m, bigSize));
          }
        }
      }
    }

    /// <summary>
    /// Orders by tile count plus estimate, then by covered area plus remaining area, then by the
    /// estimates alone, so among equal tile counts the less wasteful and more complete nodes come
    /// out first.
    /// </summary>
    public int CompareTo(Node other)
    {
      if (Function < other.Function)
        return -1;
      else if (Function > other.Function)
        return 1;

      if (AreaFunction < other.AreaFunction)
        return -1;
      else if (AreaFunction > other.AreaFunction)
        return 1;

      if (Heuristic < other.Heuristic)
        return -1;
      else if (Heuristic > other.Heuristic)
        return 1;

      if (AreaHeuristic < other.AreaHeuristic)
        return -1;
      else if (AreaHeuristic > other.AreaHeuristic)
        return 1;

      return 0;
    }
    
  }
}
