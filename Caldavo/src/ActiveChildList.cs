/*
 * Keeps a capacity-limited set of SourceWrapper objects and also groups them by their Priority
 * byte, so Steal can pick one to evict. Add and Remove update both structures together, and Steal
 * goes through Remove, so the set and the groups stay in step.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Caldavo {
    public class ActiveChildList {
        HashedList<SourceWrapper> _objects;
        public int MaxCapacity { get; private set; }
        public int Count { get { return _objects.Count; } }
        public List<SourceWrapper> Elements { get { return _objects.Elements; } }
        /// <summary>
        /// Maps each priority to the objects added with it. A key can keep an empty list after
        /// RemoveFromCache; Steal skips such lists.
        /// </summary>
        Dictionary<byte, List<SourceWrapper>> _priorityCache = new Dictionary<byte, List<SourceWrapper>>();
        List<byte> _stealingBytes = new List<byte>();
        public ActiveChildList(int maxCapacity) {
            MaxCapacity = maxCapacity;
            _objects = new HashedList<SourceWrapper>(MaxCapacity);
        }
        /// <summary>
        /// Returns true if obj was added or is already present, with no second entry made. Returns
        /// false for null or when the list is full.
        /// </summary>
        public bool Add(SourceWrapper obj) {
            if (obj == null) {
                return false;
            } else if(_objects.Contains(obj)) {
                return true;
            }
            // A MaxCapacity of zero or less means no limit. With a capacity of 8, the ninth
            // distinct Add fails.
            if (MaxCapacity > 0 && _objects.Count >= MaxCapacity) {
                return false;
            }
            _objects.Add(obj);
            AddToCache(obj);
            return true;
        }
        public void Remove(SourceWrapper obj) {
            _objects.Remove(obj);
            RemoveFromCache(obj);
        }
        public SourceWrapper Steal(byte priority) {
            bool mayStealItself = true;
            _stealingBytes.Clear();
            foreach(byte key in _priorityCache.Keys) {
                if(key > (byte)SourcePriority.Realtime) {//special case, can't be stolen
                    // mayStealItself is true, so this admits keys equal to or above the requested
                    // priority. Keys at or below Realtime never qualify.
                    if (key > priority || (key >= priority && mayStealItself != false)) {
                        _stealingBytes.Add(key);
                    }
                }
            }
            if(_stealingBytes.Count > 0) {
                _stealingBytes.Sort();
                byte lastCheckedKey = 255;
                // Walks from the highest byte down, so with candidates 5 and 9 an object at 9 is
                // taken first. Within that list, the earliest added entry goes.
                for(int i = _stealingBytes.Count - 1; i >= 0; i--) {
                    if (_priorityCache[_stealingBytes[i]].Count > 0) {
                        lastCheckedKey = _stealingBytes[i];
                        List<SourceWrapper> out_cache = _priorityCache[lastCheckedKey];
                        SourceWrapper result = out_cache[0];
                        Remove(result);
                        out_cache.Remove(result);
                        // Dropping the emptied key keeps it out of later candidate scans.
                        if(out_cache.Count == 0) {
                            _priorityCache.Remove(lastCheckedKey);
                        }
                        return result;
                    }
                }
            }
            return null;
        }
        void AddToCache(SourceWrapper obj) {
            byte priority = obj.Priority;
            if (!_priorityCache.TryGetValue(priority, out List<SourceWrapper> out_value)) {
                _priorityCache.Add(priority, new List<SourceWrapper>() { obj });
            } else {
                out_value.Add(obj);
            }
        }
        /// <summary>
        /// Looks up the list by the object's current Priority, so the entry is found only if that
        /// matches the value used in AddToCache.
        /// </summary>
        bool RemoveFromCache(SourceWrapper obj) {
            byte priority = obj.Priority;
            if (!_priorityCache.TryGetValue(priority, out List<SourceWrapper> out_value)) {
                if (MConfig.VerboseLogging) {
                    Debug.Log("Object was not present in cache");
                }
                return false;
            } else {
                out_value.Remove(obj);
                return true;
            }
        }
    }
}
