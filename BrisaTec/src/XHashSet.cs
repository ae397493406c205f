/*
 * Null-tolerant HashSet helpers. GetOrCreate allocates a set into a null variable.
 * NotNullAndContains treats a null set as empty, and ToList returns null for a null set, otherwise
 * a new list in the set's enumeration order.
 */
using System.Collections.Generic;

namespace BrisaTec
{
    public static class XHashSet
    {
        public static HashSet<T> GetOrCreate<T>(ref HashSet<T> hashSet)
        {
            if (hashSet == null)
            {
                hashSet = new HashSet<T>();
            }

            return hashSet;
        }

        public static bool NotNullAndContains<T>(ref HashSet<T> hashSet, T item)
        {
            if (hashSet == null)
            {
                return false;
            }

            return hashSet.Contains(item);
        }

        public static List<T> ToList<T>(this HashSet<T> hashSet)
        {
            if (hashSet == null)
            {
                return null;
            }

            List<T> list = new List<T>();
            foreach (T entry in hashSet)
            {
                list.Add(entry);
            }

            return list;
        }
    }
}
