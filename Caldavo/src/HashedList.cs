using System.Collections.Generic;

namespace Caldavo
{
    /// <summary>
    /// A List of unique items.  Uses a HashSet to track items in a list.
    /// Expect increased memory footprint. Faster Contains() checks.  Avoids duplicates added to the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class HashedList<T>
    {
        /// <summary>
        /// Keeps insertion order; _set holds the same items and answers Contains in constant time,
        /// so both must change together.
        /// </summary>
        public List<T> Elements { get; private set; }
        private HashSet<T> _set;

        public T this[int i]
        {
            get
            {
                // Out-of-range reads return default(T) instead of throwing; negative indices are
                // not caught and still throw.
                return i < Count ? Elements[i] : default(T);
            }
            set
            {
                // Writes past Count are ignored. The old item is replaced in _set by the new one,
                // so the two collections stay in step.
                if (i < Count)
                {
                    _set.Remove(Elements[i]);
                    Elements[i] = value;
                    _set.Add(value);
                }
            }            
        }

        public int Count { get { return Elements.Count; } }

        public HashedList()
        {
            Elements = new List<T>(1);
            _set = new HashSet<T>();
        }

        public HashedList(int initialCapacity)
        {
            Elements = new List<T>(initialCapacity);
            _set = new HashSet<T>();
        }

        public void Clear()
        {
            _set.Clear();
            Elements.Clear();
        }

        public bool Contains(T obj)
        {
            return _set.Contains(obj);
        }

        public void Add(T obj)
        {
            // HashSet.Add returns false for a duplicate, so the list is only appended when the
            // item is new.
            if (!_set.Add(obj))
                return;

            Elements.Add(obj);
        }

        public bool Remove(T obj)
        {
            if (!_set.Remove(obj))
                return false;

            // Returns false if the item was in _set but not in Elements.
            return Elements.Remove(obj);
        }

        /// <summary>
        /// Removes the item at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns>Whether an item was removed.</returns>
        public bool RemoveAt(int index)
        {
            // Null entries are never removed by index, so the call returns false even when the
            // index is valid.
            if (Count > index && Elements[index] != null)
            {
                T obj = Elements[index];
                Elements.RemoveAt(index);
                _set.Remove(obj);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copy the contents of the HashedList to an array.
        /// </summary>
        /// <param name="array"></param>
        public void CopyTo(ref T[] array)
        {
            // Throws if the array is null or shorter than Count.
            Elements.CopyTo(array);
        }
    }
}
