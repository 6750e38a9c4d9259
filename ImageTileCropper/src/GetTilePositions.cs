using System;
using C5;
using ILGPU;
using ILGPU.Runtime;

namespace ImageTileCropper
{
    /// <summary>
    /// The class that handles the computation of the next steps.
    /// </summary>
    public class GetTilePositions : IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// The kernels load when the class is first used, through the shared accelerator, so a
        /// device must exist by then.
        /// </summary>
        static Action<Index1D, ArrayView<int>, int> clearArrayKernel = HardwareAcceleratorManager.GPUAccelerator.LoadAutoGroupedStreamKernel<Index1D, ArrayView<int>, int>(clearArrayStrategy);
        static Action<Index2D, ArrayView2D<byte, Stride2D.DenseY>, ArrayView2D<byte, Stride2D.DenseY>> copyMemoryBufferKernel = HardwareAcceleratorManager.GPUAccelerator.LoadAutoGroupedStreamKernel<Index2D, ArrayView2D<byte, Stride2D.DenseY>, ArrayView2D<byte, Stride2D.DenseY>>(copyMemoryBufferStrategy);
        static Action<Index2D, ArrayView2D<byte, Stride2D.DenseY>, Index2D, byte> clearAreaKernel = HardwareAcceleratorManager.GPUAccelerator.LoadAutoGroupedStreamKernel<Index2D, ArrayView2D<byte, Stride2D.DenseY>, Index2D, byte>(clearAreaStrategy);
        static Action<KernelConfig, ArrayView2D<byte, Stride2D.DenseY>, int, int, ArrayView<int>> countPixelsInAreaKernel = HardwareAcceleratorManager.GPUAccelerator.LoadStreamKernel<ArrayView2D<byte, Stride2D.DenseY>, int, int, ArrayView<int>>(countPixelsInAreaStrategy);
        static Action<Index1D, ArrayView2D<byte, Stride2D.DenseY>, ArrayView<int>> getMinXStep1Kernel = HardwareAcceleratorManager.GPUAccelerator.LoadAutoGroupedStreamKernel<Index1D, ArrayView2D<byte, Stride2D.DenseY>, ArrayView<int>>(getMinXStep1);
        static Action<Index1D, ArrayView<int>, ArrayView<int>, int> getMinXStep2Kernel = HardwareAcceleratorManager.GPUAccelerator.LoadAutoGroupedStreamKernel<Index1D, ArrayView<int>, ArrayView<int>, int>(getMinXStep2);
        static Action<Index1D, ArrayView2D<byte, Stride2D.DenseY>, ArrayView2D<int, Stride2D.DenseY>, int, int, int> getCandidatesNewTilesKernel = HardwareAcceleratorManager.GPUAccelerator.LoadAutoGroupedStreamKernel<Index1D, ArrayView2D<byte, Stride2D.DenseY>, ArrayView2D<int, Stride2D.DenseY>, int, int, int>(getCandidatesNewTiles);

        private MemoryBuffer1D<int, Stride1D.Dense> minLine;
        private MemoryBuffer1D<int, Stride1D.Dense> min;
        private MemoryBuffer2D<byte, Stride2D.DenseY> bpBuffer;
        private MemoryBuffer2D<byte, Stride2D.DenseY> tmpBpBuffer;

        private MemoryBuffer2D<int, Stride2D.DenseY> NewTilesSmall;
        private MemoryBuffer2D<int, Stride2D.DenseY> NewTilesBig;

        private int[,] NewTilesSmallCPU;
        private int[,] NewTilesBigCPU;

        private int sizeSmall;
        private int sizeBig;
        private int pixelCount;

        //Initialize GPU stuff and check how many pixels are in the image
        public GetTilePositions(byte[,] b, int sizeS, int sizeB)
        {
            sizeSmall = sizeS;
            sizeBig = sizeB;
            minLine = HardwareAcceleratorManager.GPUAccelerator.Allocate1D<int>(b.GetLength(1));
            bpBuffer = HardwareAcceleratorManager.GPUAccelerator.Allocate2DDenseY<byte>(new LongIndex2D(b.GetLength(0), b.GetLength(1)));
            tmpBpBuffer = HardwareAcceleratorManager.GPUAccelerator.Allocate2DDenseY<byte>(new LongIndex2D(b.GetLength(0), b.GetLength(1)));
            // Slot 0 gets the leftmost x and slot 2 its row; slot 1 is never written.
            min = HardwareAcceleratorManager.GPUAccelerator.Allocate1D<int>(3);
            // One row per tried vertical offset; the three columns hold the top covered row, the
            // bottom covered row and the pixel count.
            NewTilesSmall = HardwareAcceleratorManager.GPUAccelerator.Allocate2DDenseY<int>(new LongIndex2D(sizeSmall, 3));
            NewTilesBig = HardwareAcceleratorManager.GPUAccelerator.Allocate2DDenseY<int>(new LongIndex2D(sizeBig, 3));
            NewTilesSmallCPU = new int[sizeSmall, 3];
            NewTilesBigCPU = new int[sizeBig, 3];
            // bpBuffer keeps the original mask and is never changed after this; each step rebuilds
            // its state in tmpBpBuffer.
            bpBuffer.CopyFromCPU(b);
            pixelCount = 0;
            for (int x = 0; x < b.GetLength(0); x++)
            {
                for (int y = 0; y < b.GetLength(1); y++)
                {
                    // Only value 1 counts as a pixel to cover.
                    if (b[x, y] == 1) pixelCount++;
                }
            }
        }

        //Do the bulk of the algorithm
        public ArrayList<CropNode> Execute(CropNode n)
        {
            // The root step reads the original mask directly; later steps use the scratch copy.
            MemoryBuffer2D<byte, Stride2D.DenseY> outputBPBuffer = tmpBpBuffer;
            if (null == n)
            {
                outputBPBuffer = bpBuffer;
            }
            else
            {
                //Generate's the input bitmap
                CropNode o = n;
                // The parent chain is replayed onto a fresh copy because nodes hold no mask of
                // their own.
                copyMemoryBufferKernel((Index2D)tmpBpBuffer.Extent, bpBuffer, tmpBpBuffer);
                HardwareAcceleratorManager.GPUAccelerator.Synchronize();
                while (null != o)
                {
                    // Writing 2 marks covered pixels so the kernels, which test only for 1, skip
                    // them. Parts of a tile outside the image are dropped by the kernel.
                    clearAreaKernel(new Index2D(o.Size, o.Size), tmpBpBuffer, new Index2D(o.X, o.Y), 2);
                    o = o.Father;
                }
                HardwareAcceleratorManager.GPUAccelerator.Synchronize();
            }

            //Invokes the GPU kernel
            getMinXStep1Kernel((Index1D)outputBPBuffer.Extent.Y, outputBPBuffer, minLine.View);
            HardwareAcceleratorManager.GPUAccelerator.Synchronize();
            int startY = 0;
            // The parent's row is passed so that ties on x go to the nearest later row.
            if (null != n) startY = n.Y;
            getMinXStep2Kernel(1, minLine.View, min.View, startY);
            HardwareAcceleratorManager.GPUAccelerator.Synchronize();
            int[] mins = min.GetAsArray1D();
            int minX = mins[0];
            int minY = mins[2];
            
            //Copies the data back to the CPU and generates the nodes
            ArrayList<CropNode> result = new ArrayList<CropNode>();
            // No uncovered pixel was found, so no tile is placed.
            if (minX < 0) return result;
            // Small tiles are tried only while the small-tile limit has room.
            if (null == n && CropNode.SmallSizeTileLimit > 0 || null != n && n.CostSmall < CropNode.SmallSizeTileLimit)
            {
                // Each kernel thread tests a tile whose top row lies between minY - size + 1 and
                // minY, so every candidate covers (minX, minY).
                getCandidatesNewTilesKernel(sizeSmall, outputBPBuffer, NewTilesSmall, minX, minY - sizeSmall + 1, sizeSmall);
                getCandidatesNewTilesKernel(sizeBig, outputBPBuffer, NewTilesBig, minX, minY - sizeBig + 1, sizeBig);
                HardwareAcceleratorManager.GPUAccelerator.Synchronize();
                NewTilesSmall.CopyToCPU(NewTilesSmallCPU);
                NewTilesBig.CopyToCPU(NewTilesBigCPU);
                selectCandidates(n, result, NewTilesSmallCPU, minX, minY, sizeSmall, sizeBig, sizeSmall, pixelCount, CropNode.MaxAddedPerCycle);
                selectCandidates(n, result, NewTilesBigCPU, minX, minY, sizeSmall, sizeBig, sizeBig, pixelCount, CropNode.MaxAddedPerCycle);
            }
            else //From now on the algorithm would be too expensive in number of tiles
            {
                getCandidatesNewTilesKernel(sizeBig, outputBPBuffer, NewTilesBig, minX, minY - sizeBig + 1, sizeBig);
                HardwareAcceleratorManager.GPUAccelerator.Synchronize();
                NewTilesBig.CopyToCPU(NewTilesBigCPU);
                selectCandidates(n, result, NewTilesBigCPU, minX, minY, sizeSmall, sizeBig, sizeBig, pixelCount, CropNode.MaxAddedPerCycle);
            }

            return result;
        }

        /// <summary>
        /// ILGPU Kernel that clears a array region
        /// </summary>
        /// <param name="index">Index of the thread</param>
        /// <param name="Array">Pointer to the array</param>
        /// <param name="value">Value to store in the array</param>
        private static void clearArrayStrategy(Index1D index, ArrayView<int> Array, int value)
        {
            Array[index] = value;
        }

        /// <summary>
        /// ILGPU Kernel that clears a image region (we use this to set a selected region to another value)
        /// </summary>
        /// <param name="index">Index of the thread</param>
        /// <param name="buffer">Image to modify</param>
        /// <param name="offset">Offset of the top-left corner of the region to modify</param>
        /// <param name="value">Value to write</param>
        private static void clearAreaStrategy(Index2D index, ArrayView2D<byte, Stride2D.DenseY> buffer, Index2D offset, byte value)
        {
            int x = index.X + offset.X;
            if (x < 0 || x >= buffer.Extent.X)
            {
                return;
            }
            int y = index.Y + offset.Y;
            if (y < 0 || y >= buffer.Extent.Y)
            {
                return;
            }

            buffer[index + offset] = value;
        }

        /// <summary>
        /// Copies a image to another
        /// </summary>
        /// <param name="index">Index of the thread</param>
        /// <param name="source">The input image</param>
        /// <param name="target">The output image</param>
        private static void copyMemoryBufferStrategy(Index2D index, ArrayView2D<byte, Stride2D.DenseY> source, ArrayView2D<byte, Stride2D.DenseY> target)
        {
            target[index] = source[index];
        }

        /// <summary>
        /// This is a example that shows how to count the pixels in a image region
        /// </summary>
        /// <param name="buffer">Image to check</param>
        /// <param name="x">Region to check</param>
        /// <param name="y">Region to check</param>
        /// <param name="output">Place to store the counters</param>
        private static void countPixelsInAreaStrategy(ArrayView2D<byte, Stride2D.DenseY> buffer, int x, int y, ArrayView<int> output)
        {
            bool pixel;
            if (x + Grid.GlobalIndex.X < 0 || x + Grid.GlobalIndex.X >= buffer.Extent.X || y + Grid.GlobalIndex.Y < 0 || y + Grid.GlobalIndex.Y >= buffer.Extent.Y)
            {
                pixel = false;
            }
            else
            {
                pixel = buffer[x + Grid.GlobalIndex.X, y + Grid.GlobalIndex.Y] == 1;
            }
            // Counts only within one group, and only the thread at (0, 0) writes the result.
            int sum = Group.BarrierPopCount(pixel);
            if (Grid.GlobalIndex.X == 0)
            {
                if (Grid.GlobalIndex.Y == 0)
                {
                    output[0] = sum;
                }
            }
        }

        /// <summary>
        /// ILGPU Kernel that gets the minimum X of each row in the image
        /// </summary>
        /// <param name="index">Index of the thread</param>
        /// <param name="buffer">Image to check</param>
        /// <param name="minxsL">Rows to store results</param>
        private static void getMinXStep1(Index1D index, ArrayView2D<byte, Stride2D.DenseY> buffer, ArrayView<int> minxsL)
        {
            // int.MaxValue marks a row with no uncovered pixel, so step 2 never picks it while any
            // other row has one.
            minxsL[index] = int.MaxValue;
            for (int i = 0; i < buffer.Extent.X; i++)
            {
                if (buffer[i, (int)index] == 1)
                {
                    minxsL[index] = i;
                    return;
                }
            }
        }

        /// <summary>
        /// ILGPU Kernel that gets the minimum X of all rows computed by the previous kernel.
        /// Also this kernel tries to find the closest Y (if existing choice) to a given y.
        /// </summary>
        /// <param name="index">Index of the thread</param>
        /// <param name="minxsL">Rows to check</param>
        /// <param name="min">Global minimum results</param>
        /// <param name="y">Y to consider</param>
        private static void getMinXStep2(Index1D index, ArrayView<int> minxsL, ArrayView<int> min, int y)
        {
            int minx = int.MaxValue;
            int dif = int.MaxValue;
            // -1 remains in both slots when the view is empty. If every row holds int.MaxValue,
            // min[0] keeps -1 (a tied row may still move min[2]), and Execute reads that as
            // nothing left to cover.
            min[0] = -1;
            min[2] = -1;
            for (int i = 0; i < minxsL.Extent.X; i++)
            {
                if (minxsL[i] < minx)
                {
                    minx = minxsL[i];
                    min[0] = minx;
                    min[2] = i;
                    int t;
                    if (i > y) t = i - y;
                    else t = y - i;
                    dif = t;
                }
                else if (minxsL[i] == minx)
                {
                    int t;
                    if (i > y) t = i - y;
                    else t = y - i;
                    // A tied row replaces the current choice only if it is below y and closer to
                    // it.
                    if (i > y && t < dif)
                    {
                        min[2] = i;
                        dif = t;
                    }
                }
            }
        }

        /// <summary>
        /// ILGPU Kernel that computes all possible tile positions for a given x and y, left to right
        /// </summary>
        /// <param name="index">Index of the thread</param>
        /// <param name="source">Image to check</param>
        /// <param name="eval">Outputs of the algorithm</param>
        /// <param name="offX">x to check</param>
        /// <param name="offY">starting y to check</param>
        /// <param name="size">size of the tile</param>
        private static void getCandidatesNewTiles(Index1D index, ArrayView2D<byte, Stride2D.DenseY> source, ArrayView2D<int, Stride2D.DenseY> eval, int offX, int offY, int size)
        {
            // These defaults stay when the tile's top row is above the image: no rows, no pixels.
            eval[index, 0] = int.MaxValue;
            eval[index, 1] = int.MinValue;
            eval[index, 2] = 0;
            int y = index + offY;
            if (y < 0) return;
            int endX = offX + size;
            // Clips at the right and bottom edges so that edge tiles count only pixels inside the
            // image.
            if (endX >= source.Extent.X) endX = (int)source.Extent.X;
            int endY = y + size;
            if (endY > source.Extent.Y) endY = (int)source.Extent.Y;
            //It's better to store the results in local variables than in the array and only store the final result at the end
            int count = 0;
            int topY = int.MaxValue;
            int bottomY = int.MinValue;
            for (int i = offX; i < endX; i++)
            {
                for (int j = y; j < endY; j++)
                {
                    if (source[i, j] == 1)
                    {
                        if (j > bottomY) bottomY = j;
                        if (j < topY) topY = j;
                        count++;
                    }
                }
            }
            eval[index, 0] = topY;
            eval[index, 1] = bottomY;
            eval[index, 2] = count;
        }

        /// <summary>
        /// Get's the best candidates an inserts in the list.
        /// This also optimizes the way the program outputs the next nodes to search, to avoid a long branching factor
        /// </summary>
        /// <param name="father">Parent node</param>
        /// <param name="cropNodes">List to store the candidates</param>
        /// <param name="candidates">Candidates to process</param>
        /// <param name="x">X of the top-most corner</param>
        /// <param name="y">Y of the top-most corner</param>
        /// <param name="sizeSmall">Size of the small tile</param>
        /// <param name="sizeBig">Size of the big tile</param>
        /// <param name="size">Primary size of the tile to use</param>
        /// <param name="pixelcount">Number of opaque pixels in the image</param>
        /// <param name="maxAdded">Maximum number of nodes to add per cycle</param>
        private static void selectCandidates(CropNode father, ArrayList<CropNode> cropNodes, int[,] candidates, int x, int y, int sizeSmall, int sizeBig, int size, int pixelcount, int maxAdded)
        {
            int mintile = int.MaxValue;
            int minI = 0;
            int maxtile = int.MinValue;
            int maxI = 0;
            int maxPixelsAdded = int.MinValue;
            int maxPixelsAddedI = 0;
            // realy is the top row of candidate 0; candidate k starts at row k + realy.
            int realy = y - size + 1;
            for (int k = 0; k < candidates.GetLength(0); k++)
            {
                if (candidates[k, 0] < mintile)
                {
                    // Only tiles whose own top row holds a pixel may be the first, so the range
                    // starts at the first tile that is not partly empty at the top.
                    if (candidates[k, 0] == k + realy)
                    {
                        mintile = candidates[k, 0];
                        minI = k;
                    }
                }
                if (candidates[k, 1] > maxtile)
                {
                    maxtile = candidates[k, 1];
                    maxI = k;
                }
                if (candidates[k, 2] > maxPixelsAdded)
                {
                    maxPixelsAdded = candidates[k, 2];
                    maxPixelsAddedI = k;
                }
            }

            // The tile with the most pixels is kept when it does not reach the lowest pixel found.
            // When it does, it is the first tile that reaches it, maxI, as no lower tile holds more.
            if (maxtile - (maxPixelsAddedI + realy) < size)
            {
                maxPixelsAddedI = maxI;
            }

            // When all found pixels fit in one tile, only one position is kept.
            if (maxtile - mintile < size)
            {
                maxI = minI;
                maxPixelsAddedI = minI;
            }

            IntervalHeap<CropNode> list = new IntervalHeap<CropNode>();
            // The first, the last and the fullest positions are always added. At most maxAdded
            // others are added, best-ranked first, to limit branching.
            for (int i = minI; i <= maxI; i++)
            {
                if (i == minI || i == maxI || i == maxPixelsAddedI)
                {
                    cropNodes.Add(new CropNode(father, x, i + realy, sizeSmall, sizeBig, size == sizeBig, pixelcount, candidates[i, 2]));
                }
                else
                {
                    list.Add(new CropNode(father, x, i + realy, sizeSmall, sizeBig, size == sizeBig, pixelcount, candidates[i, 2]));
                }
            }
            int nroomspace = maxAdded;
            while (nroomspace-- > 0 && list.Count > 0)
            {
                cropNodes.Add(list.DeleteMin());
            }
        }

        /// <summary>
        /// Disposer method for the GPU context
        /// </summary>
        /// <param name="disposing">Boolean that indicates if it's a explicit dispose</param>
        private void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                minLine.Dispose();
                min.Dispose();
                bpBuffer.Dispose();
                tmpBpBuffer.Dispose();
                NewTilesSmall.Dispose();
                NewTilesBig.Dispose();
            }
            disposed = true;
        }

        /// <summary>
        /// Frees only this instance's buffers; the shared accelerator and kernels stay alive.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
