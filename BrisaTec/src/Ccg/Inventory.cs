/*
 * Holds a list of items for persistence and JSON, and answers lookups by item type GUID: the first
 * matching entry, its index, or the summed quantity across all entries of that type. The
 * after-deserialize hook replaces a null list with an empty one, so Add and the lookups, which
 * read Items without a null check, can run after loading.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class Inventory : IJsonSerializeReceiver, ISequencedPersistenceData
    {
        /// <summary>
        /// Backing field for the explicit ISequencedPersistenceData property below, which reads and
        /// writes it directly.
        /// </summary>
        public long PersistenceSequenceNumber;

        public List<Item> Items = new List<Item>();

        public int Count
        {
            get
            {
                // Count is the only member here that tolerates a null list, reporting 0; the
                // others read Items unguarded.
                if (Items == null)
                {
                    return 0;
                }

                return Items.Count;
            }
        }

        long ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get
            {
                return PersistenceSequenceNumber;
            }
            set
            {
                PersistenceSequenceNumber = value;
            }
        }

        public void Add(Item item)
        {
            Items.Add(item);
        }

        public Item GetByTypeGuid(GUID itemTypeGuid)
        {
            int index = IndexOfTypeGuid(itemTypeGuid);
            if (index >= 0)
            {
                return Items[index];
            }

            return null;
        }

        public int IndexOfTypeGuid(GUID itemTypeGuid)
        {
            // Linear scan that stops at the first entry whose type matches, so later duplicates
            // are never returned; -1 means no match.
            for (int i = 0; i < Items.Count; ++i)
            {
                if (Items[i].ItemTypeGuid == itemTypeGuid)
                {
                    return i;
                }
            }

            return -1;
        }

        public int CountOfTypeGuid(GUID itemTypeGuid)
        {
            int count = 0;
            // Sums Quantity rather than counting entries: two entries of one type with quantities
            // 3 and 2 give 5.
            for (int i = 0; i < Items.Count; ++i)
            {
                Item item = Items[i];

                if (item.ItemTypeGuid == itemTypeGuid)
                {
                    count += item.Quantity;
                }
            }

            return count;
        }

        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
        }

        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            if (Items == null)
            {
                Items = new List<Item>();
            }
        }
    }
}
