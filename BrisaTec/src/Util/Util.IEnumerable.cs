using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Util
{
    /// <summary>
    ///  A general IEnumerable<> extended methods.
    /// </summary>
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// An IEnumerator that is empty.
        /// </summary>
        public static IEnumerator Empty = new EmptyEnumerator();

        /// <summary>
        /// Convert an IEnumberable into a delimited string.
        /// </summary>
        /// <typeparam name="T">the type of the object in the IEnumerator.</typeparam>
        /// <param name="list">the IEnumerator object to convert.</param>
        /// <param name="separator">The delimiter to use.</param>
        /// <returns>a delimited string.</returns>
        public static string ToDelimitedString<T>(this IEnumerable<T> list, string separator = ", ")
        {
            // Calls ToString on every item, so a null item throws.
            return String.Join(separator, (from item in list select item.ToString()).ToArray());
        }

        /// <summary>
        /// Converts an object into a IEnumerable object (iteration of just this object).
        /// </summary>
        /// <typeparam name="T">the type of this the object.</typeparam>
        /// <param name="item">the object to iteration over.</param>
        /// <returns>an IEnumerable for this object.</returns>
        public static IEnumerable<T> AsEnmerable<T>(this T item)
        {
            // Iterator method: nothing runs until enumeration, and each enumeration yields the
            // single item once.
            yield return item;
        }

        /// <summary>
        /// Get an empty IEnumerator object.
        /// </summary>
        /// <typeparam name="T">type of object</typeparam>
        /// <returns>an empty IEnumerator object.</returns>
        public static IEnumerator<T> GetEmpty<T>()
        {
            // One shared instance per T; it keeps no state, so reusing it is harmless.
            return EmptyEnumerator<T>.Empty;
        }

        #region -- nested type -------------------------------------------------------

        /// <summary>
        /// Represents an empty IEnumerator class.
        /// </summary>
        private class EmptyEnumerator : IEnumerator
        {
            public object Current
            {
                // Current is never valid because MoveNext always returns false.
                get { throw new InvalidOperationException(); }
            }

            public bool MoveNext()
            {
                return false;
            }

            public void Reset()
            {
            }
        }

        /// <summary>
        /// Represents an empty IEnumerator<T> object.
        /// </summary>
        /// <typeparam name="T">the type of the T object..</typeparam>
        private class EmptyEnumerator<T> : IEnumerator<T>
        {
            /// <summary>
            /// An empty IEnumerator<T>.
            /// </summary>
            public static EmptyEnumerator<T> Empty = new EmptyEnumerator<T>();

            object IEnumerator.Current
            {
                get { throw new InvalidOperationException(); }
            }

            public T Current
            {
                get { throw new InvalidOperationException(); }
            }

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                return false;
            }

            public void Reset()
            {
            }
        }
        
        #endregion
    }
}
