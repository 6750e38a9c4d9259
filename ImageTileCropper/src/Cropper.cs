using System;
using System.Drawing;
using C5;

namespace ImageTileCropper
{
    /// <summary>
    /// This class handles the image crop operations
    /// </summary>
    public class Cropper
    {
        /// <summary>
        /// Algorithm to calculate the best way of cropping the image in tile sized pieces.
        /// </summary>
        /// <param name="bp">Image</param>
        /// <param name="BigSize">The size the tile that will be used</param>
        /// <param name="SmallSize">The size the tile that will be used less</param>
        /// <returns>The best solution</returns>
        public CropNode Crop(Bitmap bp, int BigSize, int SmallSize)
        {
            if (bp == null) throw new ArgumentNullException("bp");
            // Indexed [x, y]; 1 marks a pixel that must be covered and 0 one that may be left out.
            byte[,] Mask = new byte[bp.Width, bp.Height];
            for (int x = 0; x < bp.Width; x++)
            {
                for (int y = 0; y < bp.Height; y++)
                {
                    Mask[x, y] = 0;
                    //Check if a pixel is fully opaque.
                    if (bp.GetPixel(x, y).A == 255)
                    {
                        Mask[x, y] = 1;
                    }
                }
            }
            return Crop(Mask, BigSize, SmallSize);
        }

        /// <summary>
        /// Algorithm to calculate the best way of cropping the image in tile sized pieces.
        /// </summary>
        /// <param name="Mask">The image (only the transparency matters)</param>
        /// <param name="BigSize">The size the tile that will be used</param>
        /// <param name="SmallSize">The size the tile that will be used less</param>
        /// <returns>The best solution</returns>
        public CropNode Crop(byte[,] Mask, int BigSize, int SmallSize)
        {
            if (Mask == null) throw new ArgumentNullException("Mask");
            if (BigSize < 1) throw new ArgumentException("BigSizemust be 1 or more.");
            if (SmallSize < 1) throw new ArgumentException("SmallSizemust be 1 or more.");
            // Equal sizes are rejected because the two tile kinds must differ.
            if (SmallSize >= BigSize) throw new ArgumentException("SmallSizemust be lower than BigSize.");
            IntervalHeap<CropNode> queue = new IntervalHeap<CropNode>();

            using (var man = new GetTilePositions(Mask, SmallSize, BigSize))
            {
                // Passing null asks for the first tiles, placed against the untouched mask.
                foreach (CropNode n in man.Execute(null)) queue.Add(n);
                while (queue.Count > 0)
                {
                    // Best-first: the state with the lowest F1, F2, F3, remaining-pixel order is
                    // expanded next.
                    CropNode option = queue.DeleteMin();
                    // The first state with no uncovered pixels is returned; its Father chain lists
                    // every tile.
                    if (option.RemainingPixels <= 0) return option;
                    foreach (CropNode n2 in man.Execute(option)) queue.Add(n2);
                }
            }
            // Reached only when every branch ran out without covering all pixels.
            return null;
        }
    }
}
