// Stand-in for the C5 collections package, which NuGet does not serve here: only the members that
// ImageTileCropper and TileOptimizer call, handing on to .NET's own collections.
using System;
using System.Collections.Generic;

namespace C5
{
    /// <summary>
    /// A priority queue whose DeleteMin returns the smallest item by CompareTo.
    /// </summary>
    public class IntervalHeap<T> where T : IComparable<T>
    {
        private readonly PriorityQueue<T, T> queue = new PriorityQueue<T, T>();

        public int Count => queue.Count;

        public void Add(T item)
        {
            queue.Enqueue(item, item);
        }

        public T DeleteMin()
        {
            return queue.Dequeue();
        }
    }

    /// <summary>
    /// A list with Add and enumeration.
    /// </summary>
    public class ArrayList<T> : List<T>
    {
    }
}
