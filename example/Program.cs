/*
 * Loads the image named on the command line, covers it first with Cropper and then with
 * TileOptimizer, and prints each tile list. Cropper returns a chain of nodes linked through
 * Father. TileOptimizer returns a list, which Reduce16x16Tiles then changes in place before the
 * last print.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ImageTileCropper;
using TileOptimizer;

namespace Example
{
    /// <summary>
    /// Runs both parts on one image file and prints the tiles that each finds.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <image.png> [big] [small]");
                return 1;
            }
            // Big and small default to 16 and 8, and int.Parse throws on a non-numeric argument.
            int big = args.Length > 1 ? int.Parse(args[1]) : 16;
            int small = args.Length > 2 ? int.Parse(args[2]) : 8;
            Bitmap bitmap = new Bitmap(args[0]);
            // Used only where neither a CUDA device nor an OpenCL GPU is found.
            HardwareAcceleratorManager.UseCPUAccelerator = true;

            List<Tile> cropped = new List<Tile>();
            // Crop returns the end of the chain, or null when nothing is opaque, which yields zero
            // tiles.
            for (CropNode n = new Cropper().Crop(bitmap, big, small); n != null; n = n.Father)
                cropped.Add(new Tile(n.X, n.Y, n.Size, n.Size));
            Print($"Cropper: {cropped.Count} tiles", cropped);

            // Optimize takes small before big, the reverse of the order Crop uses.
            List<Tile> tiles = TileOptimizer.TileOptimizer.Optimize(bitmap, small, big, out int tiles8x8);
            Print($"TileOptimizer: {tiles.Count} tiles, tiles8x8 = {tiles8x8}", tiles);

            TileOptimizer.TileOptimizer.Reduce16x16Tiles(bitmap, tiles);
            Print($"Reduce16x16Tiles: {tiles.Count} tiles", tiles);

            HardwareAcceleratorManager.Dispose();
            return 0;
        }

        static void Print(string heading, List<Tile> tiles)
        {
            Console.WriteLine(heading);
            foreach (Tile t in tiles) Console.WriteLine(t);
        }
    }
}
