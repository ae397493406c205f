/*
 * Provides collection and enumerator types that always behave as empty. The collection reports
 * zero items and read-only, rejects Add and Clear with NotSupportedException, and answers Contains
 * and Remove with false. The enumerator never advances.
 */
using System;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg {
    internal class EmptyCollection<T> : ICollection<T>, IEnumerable<T> {
        public int Count => 0;
        public bool IsReadOnly => true;

        public void Add(T item) {
            throw new NotSupportedException();
        }

        public void Clear() {
            throw new NotSupportedException();
        }

        public bool Contains(T item) {
            return false;
        }

        /// <summary>
        /// Copies nothing, so the target array is left as it is and the arguments go unchecked.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex) { }

        public IEnumerator<T> GetEnumerator() {
            yield break;
        }

        public bool Remove(T item) {
            return false;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    internal class EmptyEnumerator<T> : IEnumerator<T> {
        public T Current {
            get {
                // There is never a current element, because MoveNext always returns false.
                throw new InvalidOperationException();
            }
        }

        object System.Collections.IEnumerator.Current => Current;

        public void Dispose() { }

        public bool MoveNext() {
            return false;
        }

        public void Reset() { }
    }
}
