using System;
using System.Collections.Generic;

namespace VRSketchRhino
{
  /// <summary>
  /// A priority queue that pops the item of lowest priority first; among equal priorities the latest pushed comes
  /// first, so that component definitions found while serializing another are sent depth first.
  /// </summary>
  public class PriorityQueue<T, P> where P : IComparable<P>
  {
    readonly List<(T item, P priority, long order)> heap = new List<(T, P, long)>();
    long pushed = 0;

    public bool Empty => heap.Count == 0;

    public void Push(T item, P priority)
    {
      heap.Add((item, priority, pushed++));
      int i = heap.Count - 1;
      while (i > 0 && Before(i, (i - 1) / 2))
      {
        Swap(i, (i - 1) / 2);
        i = (i - 1) / 2;
      }
    }

    /// <summary>Removes and returns the first item; throws when empty.</summary>
    public T Pop()
    {
      if (heap.Count == 0)
        throw new InvalidOperationException("empty priority queue");
      T result = heap[0].item;
      heap[0] = heap[heap.Count - 1];
      heap.RemoveAt(heap.Count - 1);
      int i = 0;
      while (true)
      {
        int first = i, left = 2 * i + 1, right = left + 1;
        if (left < heap.Count && Before(left, first)) first = left;
        if (right < heap.Count && Before(right, first)) first = right;
        if (first == i) break;
        Swap(i, first);
        i = first;
      }
      return result;
    }

    bool Before(int a, int b)
    {
      int c = heap[a].priority.CompareTo(heap[b].priority);
      return c < 0 || (c == 0 && heap[a].order > heap[b].order);
    }

    void Swap(int a, int b) => (heap[a], heap[b]) = (heap[b], heap[a]);
  }
}
