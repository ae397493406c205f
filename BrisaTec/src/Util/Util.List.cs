using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Util
{
    public static class ListExtensions
    {
        /// <summary>
        /// Shifts the items between the two indices by one place in a single pass instead of
        /// RemoveAt plus Insert; e.g. [a,b,c,d] with Move(0,2) gives [b,c,a,d].
        /// </summary>
        public static void Move<T>(this List<T> list, int oldIndex, int newIndex)
        {
            if (oldIndex != newIndex)
            {
                // Both indices must be valid; the indexer throws otherwise.
                T item = list[oldIndex];
                if (oldIndex < newIndex)
                {
                    for (int move = oldIndex; move < newIndex; move++)
                        list[move] = list[move + 1];
                }
                else
                {
                    for (int move = oldIndex; move > newIndex; move--)
                        list[move] = list[move - 1];
                }
                list[newIndex] = item;
            }
        }

        public static bool IsValidIdx<T>(this IList<T> list, int idx)
        {
            return (0 <= idx) && (idx < list.Count);
        }

        public static T PopBack<T>(this IList<T> list)
        {
            // Throws on an empty list, since index -1 is out of range.
            T o = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return o;
        }
    }

    public static class XList
    {
        /// <summary>
        /// Creates and returns a new List{T}
        /// </summary>
        public static List<T> Create<T>()
        {
            return new List<T>();
        }

        /// <summary>
        /// Gets the given list or creates a new instance if the given list was null.  Returns the instance a List{T}
        /// </summary>
        /// <param name="list">A List{T} of some generic type T</param>
        /// <returns>The instance of a List{T} of some generic type T</returns>
        public static List<T> GetAndCreateIfNull<T>(ref List<T> list)
        {
            if (list == null)
            {
                list = new List<T>();
            }
            return list;
        }

        public static void AddIfNotContains<T>(List<T> list, T item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Sets the caller's reference to null once the list becomes empty, so an empty list is
        /// never kept; list must not be null on entry.
        /// </summary>
        public static void RemoveAndSetToNullIfEmpty<T>(ref List<T> list, T item)
        {
            list.Remove(item);
            if (list.Count == 0)
            {
                list = null;
            }
        }

        /// <summary>
        /// Replaces a value on a list at a given index if it exists, or adds it assuming the index is the same length
        ///   as the list.
        /// </summary>
        /// <returns>true if successful, false in other cases</returns>
        public static bool AddOrSet<T>(List<T> list, int index, T item)
        {
            // Only an index that is inside the list or exactly at its end works; a larger index
            // fails the Verify and returns false with the list unchanged.
            if (list.Count > index)
            {
                list[index] = item;
                return true;
            }
            else if (XDebug.Verify(list.Count == index))
            {
                list.Add(item);
                return true;
            }
            return false;
        }
    }
}
