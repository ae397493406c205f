/*
 * Builds a KeyValuePair with its type arguments inferred from the key and value.
 */
using System.Collections.Generic;

namespace BrisaTec.Util
{
    public static class KeyValuePairExtensions
    {
        public static KeyValuePair<TKey, TValue> Create<TKey, TValue>(TKey key, TValue value)
        {
            return new KeyValuePair<TKey, TValue>(key, value);
        }
    }
}
