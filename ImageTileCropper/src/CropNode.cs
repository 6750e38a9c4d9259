using System;

namespace ImageTileCropper
{
    /// <summary>
    /// A search state: one placed tile plus a link to the state before it, so the whole solution is
    /// the chain of Father links. Ordering is by F1, then F2, then F3, then remaining pixels,
    /// lowest first.
    /// </summary>
    public class CropNode : IComparable<CropNode>
    {
        /// <summary>
        /// This parameter gives a weight favoring states with higher costs.
        /// The larger it is, the more likely it is to do a depth-first search.
        /// </summary>
        public static float HeuristicWeight = 1;

        /// <summary>
        /// This is the limit of small sized tiles in one solution.
        /// </summary>
        public static int SmallSizeTileLimit = 4;

        /// <summary>
        /// This is the limit of states to be added per cycle of the algortihm.
        /// </summary>
        public static int MaxAddedPerCycle = 3;

        /// <summary>
        /// Total tiles placed plus the weighted estimate of tiles still needed; the main search
        /// priority.
        /// </summary>
        public float F1;
        /// <summary>
        /// Tie-break that prefers fewer big tiles, placed plus weighted estimate.
        /// </summary>
        public float F2;
        /// <summary>
        /// Second tie-break: estimated tiles still needed, ignoring cost so far.
        /// </summary>
        public float F3;

        //Getters and setters
        public CropNode Father { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Size { get; private set; }
        public int CostSmall { get; private set; }
        public int HeuristicSmall { get; private set; }
        public int CostBig { get; private set; }
        public int HeuristicBig { get; private set; }
        public int RemainingPixels { get; private set; }

        /// <summary>
        /// Constructor method.
        /// </summary>
        /// <param name="father">Parent state</param>
        /// <param name="x">X of the top-left corner</param>
        /// <param name="y">Y of the top-left corner</param>
        /// <param name="sizeSmall">Dimensions of the smaller sized tile</param>
        /// <param name="sizeBig">Dimensions of the larger sized tile</param>
        /// <param name="isBig">True if the selected tile is the larger tile</param>
        /// <param name="pixels">The number of pixels in the image</param>
        /// <param name="pixelsused">The number of pixels in the selected tile</param>
        public CropNode(CropNode father, int x, int y, int sizeSmall, int sizeBig, bool isBig, int pixels, int pixelsused)
        {
            // The tile coordinates and size describe only this node's tile; earlier tiles are
            // reached through Father.
            Father = father;
            X = x;
            Y = y;
            Size = sizeSmall;
            if (isBig) Size = sizeBig;
            if (null != Father)
            {
                CostSmall = father.CostSmall;
                CostBig = father.CostBig;
                // Pixel counts are relative to the parent, so pixelsused must be only the opaque
                // pixels this tile newly covers.
                RemainingPixels = father.RemainingPixels - pixelsused;
            }
            else
            {
                RemainingPixels = pixels - pixelsused;
            }
            // Estimate: fill what is left with big tiles, then cover the remainder with small
            // ones. With big 4, small 2 and 21 pixels left: 21/16 = 1 big, 5 left, ceil(5/4) = 2
            // small.
            int sizeBigSquare = sizeBig * sizeBig;
            HeuristicBig = RemainingPixels / sizeBigSquare;
            int remaining = RemainingPixels - HeuristicBig * sizeBigSquare;
            int sizeSmallSquare = sizeSmall * sizeSmall;
            HeuristicSmall = (remaining + sizeSmallSquare - 1) / sizeSmallSquare;
            // More than one small tile for the remainder is replaced by one extra big tile, so the
            // 2-small example above becomes 2 big and 0 small.
            if (HeuristicSmall > 1)
            {
                HeuristicSmall = 0;
                HeuristicBig++;
            }
            if (isBig)
            {
                CostBig++;
            }
            else
            {
                CostSmall++;
            }
            // If the estimate would break the small-tile limit, it is counted as one more big tile
            // instead.
            if (CostSmall + HeuristicSmall > SmallSizeTileLimit && HeuristicSmall > 0)
            {
                HeuristicSmall = 0;
                HeuristicBig++;
            }
            F1 = CostSmall + CostBig + HeuristicWeight * (HeuristicSmall + HeuristicBig);
            F2 = CostBig + HeuristicBig * HeuristicWeight;
            F3 = HeuristicBig + HeuristicSmall;
        }

        /// <summary>
        /// Father, F1..F3 and the order of earlier tiles are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Throws if obj is null.
            if (obj.GetType() != typeof(CropNode)) return false;
            CropNode other = (CropNode)obj;
            return X == other.X && Y == other.Y && Size == other.Size && CostBig == other.CostBig && CostSmall == other.CostSmall && HeuristicBig == other.HeuristicBig && HeuristicSmall == other.HeuristicSmall && RemainingPixels == other.RemainingPixels;
        }

        /// <summary>
        /// Zero means equal priority, not equal state; the heap keeps both.
        /// </summary>
        public int CompareTo(CropNode other)
        {
            if (F1 < other.F1) return -1;
            if (F1 > other.F1) return 1;
            if (F2 < other.F2) return -1;
            if (F2 > other.F2) return 1;
            if (F3 < other.F3) return -1;
            if (F3 > other.F3) return 1;
            if (RemainingPixels < other.RemainingPixels) return -1;
            if (RemainingPixels > other.RemainingPixels) return 1;
            return 0;
        }
    }

}
