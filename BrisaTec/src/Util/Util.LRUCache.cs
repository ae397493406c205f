using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    /// <summary>
    /// Implements a LRU least recently used cache.
    /// </summary>
    /// <typeparam name="K">the key to look up in the hash table.</typeparam>
    /// <typeparam name="V">the value to store in the hash table.</typeparam>
    public class LRUCache<K,V>
    {
        /// <summary>
        /// No check is made here; a capacity of zero or less makes the first Add prune an empty
        /// list.
        /// </summary>
        private readonly int capacity;
        private Dictionary<K, LinkedListNode<Item>> dict = new Dictionary<K, LinkedListNode<Item>>();
        /// <summary>
        /// List order is recency: the front is the least recently used entry and is pruned first,
        /// the back is the most recent.
        /// </summary>
        private LinkedList<Item> list = new LinkedList<Item>();

        public LRUCache(int capacity)
        {
            this.capacity = capacity;
        }
        
        /// <summary>
        /// Get a value from the cache and move the key to the front of the LRU.
        /// </summary>
        /// <param name="key">the key for the value.</param>
        /// <returns>the value for a key or null if key does not exist.</returns>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public V Get(K key)
        {
            LinkedListNode<Item> node;
            if(dict.TryGetValue(key, out node))
            {
                V val = node.Value.Value;
                // Moving the node to the back marks it most recently used; the node object is
                // reused, so the dictionary entry stays valid.
                list.Remove(node);
                list.AddLast(node);
                return val;
            }
            // For value types this is the default value, not null, so use TryGet to tell a missing
            // key from a stored default.
            return default(V);     // null.
        }

        /// <summary>
        /// Get a value from the cache and move the key to the front of the LRU.
        /// </summary>
        /// <param name="key">the key for the value.</param>
        /// <param name="value">the out parameter to return the value.</param>
        /// <returns>true iff key with value exists in the cache.</returns>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public bool TryGet(K key, out V value)
        {
            LinkedListNode<Item> node;
            if (!dict.TryGetValue(key, out node))
            {
                value = default(V);
                return false;
            }
            value = node.Value.Value;
            list.Remove(node);
            list.AddLast(node);
            return true;
        }
        


        /// <summary>
        /// Adds a value to the cache with the associated key, and if new moves the key to front of LRU.
        /// </summary>
        /// <param name="key">the key for the value.</param>
        /// <param name="value">the value to add to the cache.</param>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void Add(K key, V value)
        {
            // Remove oldest items (from front of linked list)
            if (dict.Count >= capacity && !dict.ContainsKey(key))
            {
                prune();
            }

            var node = new LinkedListNode<Item>(new Item(key, value));
            // Try add to dictionary and if successful, add the new node to the back of the list.
            if (dict.TryAdd(key, node))
                list.AddLast(node);
        }

        /// <summary>
        /// Attempts to get the associated key in the cache, otherwise adds the value to the cache with the given key.
        /// </summary>
        /// <param name="key">the key for the value.</param>
        /// <param name="value">the value to add to the cache.</param>
        /// <returns>either the value associated with key, or the specified value if not found.</returns>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public V GetOrAdd(K key, V value)
        {
            // Remove oldest items if over capacity.
            if (dict.Count >= capacity && !dict.ContainsKey(key))
            {
                prune();
            }

            // A hit returns the cached value but, unlike Get, does not move it to the back.
            if (dict.ContainsKey(key))
            {
                return dict[key].Value.Value;
            }

            var node = new LinkedListNode<Item>(new Item(key, value));
            dict.Add(key,node);
            list.AddLast(node);
            return value;
        }

        /// <summary>
        /// Applies LRU, removes the first item in the cache.
        /// </summary>
        private void prune()
        {
            // Evicts only the single oldest entry, so the cache never holds more than capacity
            // entries.
            var node = list.First;
            list.RemoveFirst();
            dict.Remove(node.Value.Key);
        }

        #region nested type -----------------------------------------------------

        /// <summary>
        /// Used to store the LRU cache items.
        /// </summary>
        private class Item
        {
            public K Key;
            public V Value;

            public Item(K key, V value)
            {
                Key = key;
                Value = value;
            }
        }
        #endregion
    }
}
