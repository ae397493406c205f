/*
 * Holds a string-keyed bag of boxed values behind a struct handle that shares one
 * reference-counted inner store between clones. Mutations go through Modify first, which copies
 * the store on write when it is shared and clears the cached checksum. Readers treat a missing
 * store as an empty dictionary. Checksum and Print hash entries in ordinal key order, so equal
 * contents give equal results whatever the insertion order. The store can be written to and read
 * from JSON through the Write and Parse hooks.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    [Serializable]
    public struct SValueStore : IDictionary<string, object>, IDisposable, IJsonCustomSerialize {
        /// <summary>
        /// Shared payload behind every SValueStore handle; RefCount counts the handles created
        /// through Clone that point at it, and Checksum is a cache that is only valid while
        /// HasChecksum is true.
        /// </summary>
        private class InternalValueStore {
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public uint Checksum;
            public int RefCount = 1;
            public bool HasChecksum;

            public InternalValueStore() { }

            /// <summary>
            /// Copy used by Modify: duplicates the dictionary and cached checksum, while RefCount
            /// restarts at 1 from the field initializer, so the copy belongs to the caller alone.
            /// </summary>
            public InternalValueStore(InternalValueStore other) {
                Values = new Dictionary<string, object>(other.Values);
                Checksum = other.Checksum;
                HasChecksum = other.HasChecksum;
            }

            /// <summary>
            /// Adopts the given dictionary as is rather than copying it, so later changes through
            /// this store are seen by whoever else holds that dictionary.
            /// </summary>
            public InternalValueStore(Dictionary<string, object> other)
            {
                Values = other;
            }
        }

        public const string PlayerDamageDealtThisTurn = "PlayerDamageDealtThisTurn";
        public const string FreePowerActivation = "FreePowerActivation";
        [SerializeToJson]
        private InternalValueStore InternalStore;

        /// <summary>
        /// Shared empty placeholders returned when no inner store exists yet, so reads on a fresh
        /// handle need no allocation.
        /// </summary>
        private static readonly ICollection<string> EmptyKeys = new EmptyCollection<string>();
        private static readonly ICollection<object> EmptyValues = new EmptyCollection<object>();
        private static readonly IEnumerator<KeyValuePair<string, object>> EmptyEnumerator = new EmptyEnumerator<KeyValuePair<string, object>>();

        ICollection<string> IDictionary<string, object>.Keys
        {
            get
            {
                var keys = InternalStore?.Values.Keys;
                return keys ?? EmptyKeys;
            }
        }

        ICollection<object> IDictionary<string, object>.Values
        {
            get
            {
                var values = InternalStore?.Values.Values;
                return values ?? EmptyValues;
            }
        }

        public int Count
        {
            get
            {
                var count = InternalStore?.Values.Count;
                return count ?? 0;
            }
        }

        public bool IsReadOnly
        {
            get => false;
        }

        /// <summary>
        /// Gives up only this handle's share; the dictionary itself is left alone because clones
        /// may still use it.
        /// </summary>
        public void Dispose()
        {
            if (InternalStore != null)
            {
                System.Threading.Interlocked.Decrement(ref InternalStore.RefCount);
                InternalStore = null;
            }
        }

        /// <summary>
        /// The underlying Dictionary.Add throws if the key is already present; use Set or the
        /// indexer to overwrite.
        /// </summary>
        public void Add(string key, object value)
        {
            Modify();
            InternalStore.Values.Add(key, value);
        }

        /// <summary>
        /// Overwrites or inserts, boxing value types into object.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            Modify();
            InternalStore.Values[key] = value;
        }

        public bool ContainsKey(string key)
        {
            var ret = InternalStore?.Values.ContainsKey(key);
            return ret ?? false;
        }

        /// <summary>
        /// Modify runs only when a store exists, so removing from an empty handle neither allocates
        /// nor copies.
        /// </summary>
        public bool Remove(string key)
        {
            if (InternalStore != null)
            {
                Modify();
                return InternalStore.Values.Remove(key);
            }

            return false;
        }

        bool IDictionary<string, object>.TryGetValue(string key, out object value)
        {
            if (InternalStore != null)
            {
                return InternalStore.Values.TryGetValue(key, out value);
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Returns false with default(T) both for a missing key and for a value of another type,
        /// for example an int asked for as long.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            object objValue;
            if (InternalStore == null || !InternalStore.Values.TryGetValue(key, out objValue))
            {
                value = default (T);
                return false;
            }

            if (objValue is T)
            {
                value = (T)objValue;
                return true;
            }

            value = default (T);
            return false;
        }

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
        {
            Modify();
            ((ICollection<KeyValuePair<string, object>>)InternalStore.Values).Add(item);
        }

        public void Clear()
        {
            Modify();
            InternalStore.Values.Clear();
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            var ret = (InternalStore?.Values as ICollection<KeyValuePair<string, object>>)?.Contains(item);
            return ret ?? false;
        }

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            (InternalStore?.Values as ICollection<KeyValuePair<string, object>>)?.CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            Modify();

            return ((ICollection<KeyValuePair<string, object>>)InternalStore.Values).Remove(item);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            var enumer = InternalStore?.Values.GetEnumerator();
            return enumer != null ? enumer.Value : EmptyEnumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The getter reads the inner dictionary directly without calling Modify; the setter goes
        /// through Modify so a shared store is copied first.
        /// </summary>
        public object this[string key]
        {
            get
            {
                return InternalStore.Values[key];
            }
            set
            {
                Modify();
                InternalStore.Values[key] = value;
            }
        }

        /// <summary>
        /// A missing or non-int value counts as 0: with 5 stored, Increment(key, 3) stores and
        /// returns 8; with a long 5 stored, it stores int 3.
        /// </summary>
        public int Increment(string key, int delta)
        {
            int value;
            TryGetValue(key, out value);
            value += delta;
            this[key] = value;
            return value;
        }

        /// <summary>
        /// Same as the int overload, but only a stored long is picked up; any other type starts
        /// from 0.
        /// </summary>
        public long Increment(string key, long delta)
        {
            long value;
            TryGetValue(key, out value);
            value += delta;
            this[key] = value;
            return value;
        }

        // Prior to any mutation, call this to ensure we aren't sharing our state
        // with other instances.
        public void Modify()
        {
            // A fresh handle gets its own empty store with RefCount 1; nothing can be shared yet.
            if (this.InternalStore == null)
            {
                this.InternalStore = new InternalValueStore();
                return;
            }
            // Shared store: a = x; b = a.Clone() makes RefCount 2; b.Set then gives b a private
            // copy and drops the old count to 1, leaving a untouched.
            if (this.InternalStore.RefCount > 1)
            {
                var oldInternalStore = this.InternalStore;
                this.InternalStore = new InternalValueStore(oldInternalStore) {
                    HasChecksum = false,
                };
                System.Threading.Interlocked.Decrement(ref oldInternalStore.RefCount);
                return;
            }
            // Sole owner keeps its store but drops the cached checksum, since the caller is about
            // to change the contents.
            this.InternalStore.HasChecksum = false;
        }

        /// <summary>
        /// Shares the store instead of copying it; the copy is deferred to the first Modify on
        /// either handle. Plain struct assignment also shares the store but leaves RefCount
        /// unchanged.
        /// </summary>
        public SValueStore Clone()
        {
            SValueStore ret = new SValueStore() { InternalStore = this.InternalStore };
            if (this.InternalStore != null)
            {
                System.Threading.Interlocked.Increment(ref this.InternalStore.RefCount);
            }
            return ret;
        }

        /// <summary>
        /// Folds this store's hash into cur; an empty handle returns cur unchanged.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            uint ret = cur;
            uint checksumStore = 0;
            if (InternalStore != null)
            {
                // The cache is trusted only for ChecksumFlags.None, because other flags can change
                // how ChecksumItem hashes entries.
                if (checksumFlags == ChecksumFlags.None && InternalStore.HasChecksum)
                {
                    checksumStore = this.InternalStore.Checksum;
                }
                else
                {
                    List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>(InternalStore.Values);
                    // Ordinal sort gives a fixed order, so two stores with the same entries hash
                    // the same regardless of insertion order.
                    items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
                    foreach(var item in items)
                    {
                        checksumStore = ChecksumItem(item, checksumStore, checksumFlags);
                    }

                    // Only the None-flag result is cached, matching the condition under which the
                    // cache is read.
                    if (checksumFlags == ChecksumFlags.None)
                    {
                        InternalStore.Checksum = checksumStore;
                        InternalStore.HasChecksum = true;
                    }
                }

                ret = BrisaTec.Util.CRC32.Add(checksumStore, ret);
            }
            return ret;
        }

        /// <summary>
        /// Recomputes the same sorted hash as Checksum without using or updating the cache, writing
        /// each entry with the running hash after it.
        /// </summary>
        public uint Print(System.Text.StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            uint ret = cur;
            uint checksumStore = 0;
            if (InternalStore != null)
            {
                List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>(InternalStore.Values);
                items.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
                foreach (var item in items)
                {
                    checksumStore = ChecksumItem(item, checksumStore, checksumFlags);
                    strb.AppendFormat("{0}: {1} [{2}]\n", item.Key, item.Value, checksumStore);
                }
                ret = BrisaTec.Util.CRC32.Add(checksumStore, ret);
            }
            return ret;
        }

        /// <summary>
        /// Hashes the key, then the value according to its runtime type; for an unlisted type, or a
        /// null value, it logs an error, so only the key contributes to the hash.
        /// </summary>
        static uint ChecksumItem(KeyValuePair<string, object> item, uint cur, ChecksumFlags checksumFlags)
        {
            cur = BrisaTec.Util.CRC32.Add(item.Key, cur);
            if (item.Value is string)
            {
                cur = BrisaTec.Util.CRC32.Add((string)item.Value, cur);
            }
            else if (item.Value is sbyte)
            {
                cur = BrisaTec.Util.CRC32.Add((sbyte)item.Value, cur);
            }
            else if (item.Value is byte)
            {
                cur = BrisaTec.Util.CRC32.Add((byte)item.Value, cur);
            }
            else if (item.Value is short)
            {
                cur = BrisaTec.Util.CRC32.Add((short)item.Value, cur);
            }
            else if (item.Value is ushort)
            {
                cur = BrisaTec.Util.CRC32.Add((ushort)item.Value, cur);
            }
            else if (item.Value is int)
            {
                cur = BrisaTec.Util.CRC32.Add((int)item.Value, cur);
            }
            else if (item.Value is uint)
            {
                cur = BrisaTec.Util.CRC32.Add((uint)item.Value, cur);
            }
            else if (item.Value is long)
            {
                cur = BrisaTec.Util.CRC32.Add((long)item.Value, cur);
            }
            else if (item.Value is ulong)
            {
                cur = BrisaTec.Util.CRC32.Add((ulong)item.Value, cur);
            }
            else if (item.Value is float)
            {
                cur = BrisaTec.Util.CRC32.Add((float)item.Value, cur);
            }
            else if (item.Value is IID)
            {
                // These identifier types are hashed through their value field.
                cur = BrisaTec.Util.CRC32.Add(((IID)item.Value).value, cur);
            }
            else if (item.Value is GUID)
            {
                cur = BrisaTec.Util.CRC32.Add(((GUID)item.Value).value, cur);
            }
            else if (item.Value is DBID)
            {
                cur = BrisaTec.Util.CRC32.Add(((DBID)item.Value).value, cur);
            }
            else
            {
                XDebug.LogError(string.Format("Unhandled crc key: {0} object: {1}", item.Key, item.Value));
            }
            return cur;
        }

        public bool Write(BrisaTec.Util.Json.WriteContext context)
        {
            return BrisaTec.Util.Json.WriteGenericDictionary(context, InternalStore?.Values, typeof(string), typeof(object));
        }

        /// <summary>
        /// Reads a Dictionary&lt;string, object&gt; from JSON; a JSON null succeeds and keeps the
        /// current store, while any other non-dictionary result returns false.
        /// </summary>
        public bool Parse(BrisaTec.Util.Json.ReadContext context)
        {
            bool success = false;
            object parsed;
            if (BrisaTec.Util.Json.ParseGenericDictionary(context, typeof(Dictionary<string, object>), typeof(Dictionary<string, object>), out parsed))
            {
                if (parsed == null)
                {
                    success = true;
                }
                else
                {
                    var parsedStore = parsed as Dictionary<string, object>;
                    if (parsedStore != null)
                    {
                        // The parsed dictionary becomes a new unshared store with RefCount 1; the
                        // old store's count is not decremented.
                        this.InternalStore = new InternalValueStore(parsedStore);
                        success = true;
                    }
                }
            }
            return success;
        }
    }
}
