/*
 * Binary min-heap in a list where no node is greater than its children, so index 0 always holds
 * the smallest item.
 */
using System;
using System.Collections.Generic;

namespace AStar
{
	/// <summary>
	/// Binary min-heap: Pop returns the smallest item.
	/// </summary>
	public class PriorityList<T> where T : IComparable<T>
	{
		private List<T> heap = new List<T>();

		public int Count
		{
			get { return heap.Count; }
		}

		public void Clear()
		{
			heap.Clear();
		}

		/// <summary>
		/// Sifts the new item up while its parent is larger; an equal parent stops the climb.
		/// </summary>
		public void Push(T item)
		{
			heap.Add(item);
			int i = heap.Count - 1;
			while (i > 0)
			{
				int parent = (i - 1) / 2;
				if (heap[parent].CompareTo(heap[i]) <= 0)
					break;
				Swap(i, parent);
				i = parent;
			}
		}

		/// <summary>
		/// Moves the last item to the root and sifts it down toward the smaller child. An empty
		/// heap makes heap[0] throw, and with one item the list empties and that item is returned.
		/// </summary>
		public T Pop()
		{
			T top = heap[0];
			int last = heap.Count - 1;
			heap[0] = heap[last];
			heap.RemoveAt(last);
			int i = 0;
			while (true)
			{
				int smallest = i;
				int left = 2 * i + 1;
				int right = left + 1;
				if (left < heap.Count && heap[left].CompareTo(heap[smallest]) < 0)
					smallest = left;
				if (right < heap.Count && heap[right].CompareTo(heap[smallest]) < 0)
					smallest = right;
				if (smallest == i)
					return top;
				Swap(i, smallest);
				i = smallest;
			}
		}

		private void Swap(int a, int b)
		{
			T tmp = heap[a];
			heap[a] = heap[b];
			heap[b] = tmp;
		}
	}
}
