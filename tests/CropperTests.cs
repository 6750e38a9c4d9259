/*
 * Checks Cropper.Crop on Bitmap and byte-mask input: every fully opaque pixel lies in some tile, a
 * full mask is tiled with big squares only, an empty mask gives null, bad arguments throw, and the
 * static SmallSizeTileLimit can rule out small tiles. The constructor runs before each test and
 * puts the accelerator on the CPU.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace ImageTileCropper.Tests
{
    public class CropperTests
    {
        public CropperTests()
        {
            HardwareAcceleratorManager.UseCPUAccelerator = true;
        }

        /// <summary>
        /// Walks the Father links from the node Crop returned until null, so a null result gives an
        /// empty list.
        /// </summary>
        static List<CropNode> Tiles(CropNode n)
        {
            List<CropNode> tiles = new List<CropNode>();
            for (; n != null; n = n.Father) tiles.Add(n);
            return tiles;
        }

        static bool Covered(List<CropNode> tiles, int x, int y)
        {
            // Square bounds are half-open: with X 4 and Size 4, columns 4 to 7 are covered and
            // column 8 is not.
            return tiles.Exists(t => x >= t.X && x < t.X + t.Size && y >= t.Y && y < t.Y + t.Size);
        }

        [Fact]
        public void CropCoversEveryOpaquePixelOfABitmap()
        {
            Bitmap bmp = new Bitmap(16, 12);
            for (int x = 1; x < 11; ++x)
                for (int y = 2; y < 10; ++y)
                    if (x < 5 || y > 6 || x == 9)
                        bmp.SetPixel(x, y, Color.FromArgb(255, 200, 0, 0));
            // Alpha 100 is below 255, so this pixel counts as empty and must stay uncovered, as
            // the last assertion checks.
            bmp.SetPixel(14, 0, Color.FromArgb(100, 200, 0, 0));

            List<CropNode> tiles = Tiles(new Cropper().Crop(bmp, 4, 2));

            for (int x = 0; x < bmp.Width; ++x)
                for (int y = 0; y < bmp.Height; ++y)
                    if (bmp.GetPixel(x, y).A == 255)
                        Assert.True(Covered(tiles, x, y), $"({x},{y}) is not covered");
            Assert.False(Covered(tiles, 14, 0));
        }

        [Fact]
        public void CropOfAFullMaskUsesOnlyBigTiles()
        {
            byte[,] mask = new byte[8, 8];
            for (int x = 0; x < 8; ++x)
                for (int y = 0; y < 8; ++y)
                    mask[x, y] = 1;

            List<CropNode> tiles = Tiles(new Cropper().Crop(mask, 4, 2));

            // An 8x8 mask splits exactly into four 4x4 tiles, so no small tile is needed.
            Assert.Equal(4, tiles.Count);
            Assert.All(tiles, t => Assert.Equal(4, t.Size));
            for (int x = 0; x < 8; ++x)
                for (int y = 0; y < 8; ++y)
                    Assert.True(Covered(tiles, x, y));
        }

        [Fact]
        public void CropOfAnEmptyMaskReturnsNull()
        {
            Assert.Null(new Cropper().Crop(new byte[8, 6], 4, 2));
        }

        [Fact]
        public void CropRejectsBadArguments()
        {
            Cropper cropper = new Cropper();
            byte[,] mask = new byte[4, 4];
            Assert.Throws<ArgumentNullException>(() => cropper.Crop((byte[,])null, 4, 2));
            Assert.Throws<ArgumentNullException>(() => cropper.Crop((Bitmap)null, 4, 2));
            Assert.Throws<ArgumentException>(() => cropper.Crop(mask, 0, 2));
            Assert.Throws<ArgumentException>(() => cropper.Crop(mask, 4, 0));
            // A big size equal to the small size is rejected, as is zero for either size.
            Assert.Throws<ArgumentException>(() => cropper.Crop(mask, 2, 2));
        }

        [Fact]
        public void SmallSizeTileLimitKeepsSmallTilesOut()
        {
            // A 4x4 block and, apart from it, a 2x2 one: best covered by one tile of each size.
            byte[,] mask = new byte[8, 4];
            for (int x = 0; x < 8; ++x)
                for (int y = 0; y < 4; ++y)
                    if (x < 4 || (x >= 6 && y < 2))
                        mask[x, y] = 1;
            Assert.Contains(Tiles(new Cropper().Crop(mask, 4, 2)), t => t.Size == 2);

            int limit = CropNode.SmallSizeTileLimit;
            try
            {
                // A limit of zero allows no 2x2 tiles, so the result must hold only 4x4 tiles.
                CropNode.SmallSizeTileLimit = 0;
                List<CropNode> tiles = Tiles(new Cropper().Crop(mask, 4, 2));
                Assert.NotEmpty(tiles);
                Assert.All(tiles, t => Assert.Equal(4, t.Size));
            }
            finally
            {
                // The limit is static and shared by every Cropper, so it is restored in finally
                // even when an assertion fails.
                CropNode.SmallSizeTileLimit = limit;
            }
        }
    }
}
