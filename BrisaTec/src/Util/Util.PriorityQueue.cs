using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    /// <summary>
    /// Implements a min priority queue. To use pop min using a delta value with using iterator or Get(i) then RevalueAt(i).
    /// Important: if priority (min value) changes, you must use pop min and re add, and note that min value can also
    /// change when added with smaller value than current min value.  If value duplication, is permitted then you must use indices
    /// to uniquely identify mutations of the same element.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class PriorityQueue<T> : IEnumerable<T>
    {
        #region private member(s)
        
        private List<T> elements = new List<T>();
        IComparer<T> comparer;
        
        /// <summary>
        /// False after AddUnordered; every read or removal that needs order calls Heapify first.
        /// </summary>
        bool isHeap = true;
        #endregion
        #region public constructors(s)
        /// <summary>
        /// Create default queue containging elements of type T.
        /// </summary>
        public PriorityQueue()
        {
            elements = new List<T>();
            isHeap = true;
            comparer = Comparer<T>.Default;
        }

        /// <summary>
        /// Create queue containing elements of type T with the provided comparer.
        /// </summary>
        /// <param name="comparer">comparer object to use.</param>
        public PriorityQueue(IComparer<T> comparer)
        {
            // This constructor leaves isHeap at its field default of true and elements at its
            // initialized empty list.
            this.comparer = comparer;
        }
        #endregion
        #region public Method(s)

        /// <summary>
        /// Get an enumerator for the queue, which enumerates in internal heap order.
        /// </summary>
        /// <returns>a queue enumerator.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // Heap order, not sorted order; only element 0 is guaranteed minimal, and only while
            // isHeap is true.
            return elements.GetEnumerator();
        }

        /// <summary>
        /// Get an enumerator for the queue, which enumerates in internal heap order.
        /// </summary>
        /// <returns>a queue enumerator.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        /// <summary>
        /// Get the number of item in the queue.
        /// </summary>
        public int Count { get { return elements.Count; } }

        /// <summary>
        /// Clears the queue of all elements.
        /// </summary>
        public void Clear()
        {
            elements.Clear();
            isHeap = true;
        }

        /// <summary>
        /// Heapify (sort) the queue, required if you add things and then revalue midstream.
        /// </summary>
        public void Heapify()
        {
            // Starts at the last node with a child and sifts down toward the root; leaves already
            // satisfy the heap rule.
            for (int i = elements.Count / 2 - 1; i >= 0; --i)
                pushDown(i);
            isHeap = true;
        }

        /// <summary>
        /// Add an item to the queue.
        /// </summary>
        /// <param name="item">the new item.</param>
        public void Add(T item)
        {
            elements.Add(item);

            // While the heap is valid, one sift-up keeps it valid in O(log n).
            if (isHeap)
            {
                bubbleUp(elements.Count - 1);
                return;
            }

            // O(n) operation, try to eliminate amortize by not doing any pushDown()
            // operations until needed or used min/max operators.
            Heapify();
        }

        /// <summary>
        /// Add an unordered item, heap order is broken until re-heaped.
        /// </summary>
        /// <param name="item">the new item.</param>
        public void AddUnordered(T item)
        {
            elements.Add(item);
            isHeap = false;
        }

        /// <summary>
        /// Revalue the min item, typically used if you just revalue the elements in place.
        /// </summary>
        public void RevalueMin()
        {
            RevalueAt(0);
        }

        /// <summary>
        /// Revalue at an arbiriatry location (sorts elements) but only if delta value (0 everything); used if you revalue
        /// hueristic value in place.
        /// </summary>
        /// <param name="index">the index to of the item to revalue.</param>
        public void RevalueAt(int index)
        {
            // Only one of the two sifts actually moves the item, depending on whether its key fell
            // or rose.
            if (isHeap)
            {
                bubbleUp(index);
                pushDown(index);
                return;
            }
            // O(n) operation, try to eliminate amortize by not doing any pushDown()
            // operations until needed or used min/max operators.
            Heapify();
        }

        /// <summary>
        /// Get the min valued element.
        /// </summary>
        public T Min
        {
            get
            {
                if (Count <= 0)
                    throw new InvalidOperationException("empty queue");
                if (!isHeap)
                    Heapify();
                return elements[0];
            }
        }

        /// <summary>
        /// Remove the min valued element and return it.
        /// </summary>
        /// <returns>the removed item.</returns>
        public T Pop()
        {
            if (Count <= 0)
                throw new InvalidOperationException("empty queue");
            if (!isHeap)
                Heapify();

            var min = elements[0];
            // With one element, moving the last into slot 0 would be pointless, so just remove it.
            if (elements.Count == 1)
            {
                elements.RemoveAt(elements.Count - 1);
                return min;
            }

            // The last element fills the root, then sifts down to restore heap order.
            elements[0] = elements[elements.Count - 1];
            elements.RemoveAt(elements.Count - 1);
            pushDown(0);
            return min;
        }

        /// <summary>
        /// Get the item at an index.
        /// </summary>
        /// <param name="index">the index.</param>
        /// <returns>the value.</returns>
        public T GetAt(int index)
        {
            return elements[index];
        }

        /// <summary>
        /// Removes the item at the index (potentially an O(n) activity, so recommend using pop min instead).
        /// </summary>
        /// <param name="index">the index.</param>
        /// <returns>the removed item.</returns>
        public T RemoveAt(int index)
        {
            var item = elements[index];
            // The last element moves into the hole, after which its position has to be fixed.
            if (index < Count - 1)
            {
                elements[index] = elements[Count - 1];
                elements.RemoveAt(Count - 1);

                // Only need to update the heap if it was a heap and we removed off the end.
                if (isHeap)
                {
                    RevalueAt(index);
                    return item;
                }
            }
            else
            {
                elements.RemoveAt(Count - 1);
                return item;
            }
            return item;
        }
        #endregion
        #region private Method(s)
        private void bubbleUp(int ii)
        {
            for (int parentIdx; ii > 0; ii = parentIdx)
            {
                // Zero-based parent index, the same as (ii - 1) / 2; e.g. children 3 and 4 both
                // map to 1.
                parentIdx = (ii + 1)/2 - 1;
                // Stops on equal values, so equal keys are not swapped and sifting ends early.
                if (comparer.Compare(elements[parentIdx], elements[ii]) <= 0)
                    break;
                swap(parentIdx, ii);
            }
        }

        private void pushDown(int ii)
        {
            while (true)
            {
                var childL = ii*2 + 1;
                var childR = ii*2 + 2;

                // Both children exist: swap with the smaller one only if it is smaller than the
                // current item.
                if (childR < elements.Count)
                {
                    if (comparer.Compare(elements[childL], elements[ii]) < 0)
                    {
                        if (comparer.Compare(elements[childR], elements[childL]) < 0)
                        {
                            swap(ii, childR);
                            ii = childR;
                        }
                        else
                        {
                            swap(ii, childL);
                            ii = childL;
                        }
                    }
                    else
                    {                    
                        if (comparer.Compare(elements[childR], elements[ii]) >= 0)
                            break;
                        swap(ii, childR);
                        ii = childR;
                    }
                }
                else
                {
                    // Only a left child may exist at the bottom level of the heap.
                    if (childL >= elements.Count ||
                        comparer.Compare(elements[childL], elements[ii]) >= 0)
                        break;
                    swap(ii, childL);
                    ii = childL;
                }
            }
        }

        private void swap(int first, int second)
        {
            var temp = elements[first];
            elements[first] = elements[second];
            elements[second] = temp;
        }
        #endregion
        #region public Method(s)

        
        public override string ToString()
        {
            string[] items = new string[elements.Count];
            for (int i = 0; i < elements.Count; i++)
            {
                items[i] = elements[i].ToString();
            }
            return string.Format("PQ({0})", string.Join(", ", items));
        }
        #endregion
    }
}
