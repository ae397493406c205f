/*
 * Extension helpers for dictionaries. The GetOrAdd overloads lock on the dictionary instance, look
 * the key up, and add a new, given or created value only when it is missing. TryAdd turns a
 * failing Add into false. The RemoveAll overloads remove by key list or by predicate, and
 * GetOrCreate allocates a dictionary into a null variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Util
{
    public static class DictionaryExtensions
    {
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
            where TValue : new()
        {
            TValue val;
            // The lock only excludes other code that locks on the same dictionary object.
            lock (dict)
            {
                if (!dict.TryGetValue(key, out val))
                {
                    val = new TValue();
                    dict.Add(key, val);
                }
            }

            return val;
        }

        /// <summary>
        /// Returns the stored value when the key exists, discarding the one passed in.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            lock (dict)
            {
                TValue found;
                if (dict.TryGetValue(key, out found))
                {
                    value = found;
                }
                else
                {
                    dict.Add(key, value);
                }
            }

            return value;
        }

        /// <summary>
        /// create runs inside the lock and only when the key is missing.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TValue> create)
        {
            TValue val;
            lock (dict)
            {
                if (!dict.TryGetValue(key, out val))
                {
                    val = create();
                    dict.Add(key, val);
                }
            }

            return val;
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> create)
        {
            TValue val;
            lock (dict)
            {
                if (!dict.TryGetValue(key, out val))
                {
                    val = create(key);
                    dict.Add(key, val);
                }
            }

            return val;
        }

        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            try
            {
                dictionary.Add(key, value);
                return true;
            }
            catch (Exception) // Already contains key
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only if every key was present; missing keys do not stop later removals.
        /// </summary>
        public static bool RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dict, IEnumerable<TKey> keys)
        {
            bool success = true;
            foreach (TKey key in keys)
            {
                success &= dict.Remove(key);
            }

            return success;
        }

        public static void RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dict, Func<TKey, TValue, bool> predicate)
        {
            // The matching keys are copied to a list first, since removing during enumeration of
            // Keys throws.
            foreach (TKey key in (from k in dict.Keys where predicate(k, dict[k]) select k).ToList())
            {
                dict.Remove(key);
            }
        }

        public static Dictionary<TKey, TValue> GetOrCreate<TKey, TValue>(ref Dictionary<TKey, TValue> dictionary)
        {
            if (dictionary == null)
            {
                dictionary = new Dictionary<TKey, TValue>();
            }

            return dictionary;
        }
    }
}
