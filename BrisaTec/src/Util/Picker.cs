/*
 * Holds elements with integer weights and draws one at random, with a chance in proportion to its
 * weight. Entries store running totals instead of raw weights. The last entry's total is the range
 * of the draw, and a lookup over the totals finds the chosen slot. Enumeration recovers each raw
 * weight by subtracting the previous total. Adding extends the running total, and removing shifts
 * each later entry down one slot while subtracting the removed weight.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Util
{
    public class Picker<T> : IEnumerable<KeyValuePair<T, int>>
    {
        /// <summary>
        /// CumulativeWeight is this entry's weight plus every earlier entry's weight, so with
        /// non-negative weights the totals never decrease along the list.
        /// </summary>
        struct PickerEntry
        {
            public readonly T Element;
            public readonly int CumulativeWeight;
            
            public PickerEntry(T element, int cumulativeWeight)
            {
                Element = element;
                CumulativeWeight = cumulativeWeight;
            }
        }
        
        readonly List<PickerEntry> Entries = new List<PickerEntry>();
        readonly Func<T, int> GetWeight;

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public IEnumerator<KeyValuePair<T, int>> GetEnumerator()
        {
            int previousWeight = 0;
            foreach (PickerEntry entry in this.Entries)
            {
                // The raw weight is this total minus the previous one: stored totals 3, 4, 6
                // enumerate as weights 3, 1, 2.
                yield return KeyValuePairExtensions.Create(entry.Element, entry.CumulativeWeight - previousWeight);
                previousWeight = entry.CumulativeWeight;
            }
        }
        
        /// <summary>
        /// The default weight function gives every element weight 1, so every element has the same
        /// chance of being picked.
        /// </summary>
        public Picker() : this(DefaultGetWeight) { }
        public Picker(Func<T, int> getWeight)
        {
            GetWeight = getWeight;
        }

        public Picker(Picker<T> other)
        {
            this.GetWeight = other.GetWeight;
            // PickerEntry is a struct, so the entry list itself is copied, but elements of a
            // reference type are shared with the source picker.
            this.Entries.AddRange(other.Entries);
        }

        public int Count => Entries.Count;

        public void Add(T element)
        {
            Add(element, GetWeight(element));
        }

        /// <summary>
        /// The new total extends the last one: adding weights 3, 1 and 2 in turn stores totals 3, 4
        /// and 6.
        /// </summary>
        public void Add(T element, int weight)
        {
            int cumulativeWeight = weight;
            if (Entries.Count > 0)
            {
                cumulativeWeight = Entries[Entries.Count - 1].CumulativeWeight + weight;
            }
            Entries.Add(new PickerEntry(element, cumulativeWeight));
        }

        public void AddRange(IEnumerable<T> elements)
        {
            // Starts from the current last total so that the new run of totals continues the
            // existing one.
            int cumulativeWeight = 0;
            if (Entries.Count > 0)
            {
                cumulativeWeight = Entries[Entries.Count - 1].CumulativeWeight;
            }

            foreach (T element in elements)
            {
                cumulativeWeight += GetWeight(element);
                Entries.Add(new PickerEntry(element, cumulativeWeight));
            }
        }

        public void Clear()
        {
            Entries.Clear();
        }

        public T Pick(IRng rng)
        {
            if (XDebug.Verify(rng != null && Entries.Count > 0))
            {
                // The last entry's total is the sum of all weights and is the bound passed to
                // GenerateInt; Algorithm.Pick then maps the drawn value to an index using the
                // comparator at the end of the class.
                int pickedWeight = rng.GenerateInt(Entries[Entries.Count - 1].CumulativeWeight);
                int index = Algorithm.Pick(Entries, pickedWeight, Pick);

                return Entries[index].Element;
            }
            return default(T);
        }

        public T PickAndRemove(IRng rng)
        {
            if (XDebug.Verify(Entries.Count > 0))
            {
                int index = Algorithm.Pick(Entries, rng.GenerateInt(Entries[Entries.Count - 1].CumulativeWeight), Pick);
                T pickedElement = Entries[index].Element;

                RemoveAt(index);

                return pickedElement;
            }
            return default(T);
        }

        public void Remove(T element)
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                T entryElement = Entries[i].Element;
                // Only the first matching entry is removed, even if the element was added more
                // than once.
                if (entryElement.Equals(element))
                {
                    RemoveAt(i);
                    return;
                }
            }
        }

        void RemoveAt(int index)
        {
            // Recovers the removed entry's raw weight from its total and its predecessor's total,
            // using zero at index 0.
            int thisWeight = Entries[index].CumulativeWeight - (index > 0 ? Entries[index - 1].CumulativeWeight : 0);
            for (int i = index; i < Entries.Count - 1; i++)
            {
                // Moves each later entry one slot left and lowers its total by the removed weight:
                // removing index 1 from totals 3, 4, 6 leaves 3, 5.
                Entries[i] = new PickerEntry(Entries[i + 1].Element, Entries[i + 1].CumulativeWeight - thisWeight);
            }
            Entries.RemoveAt(Entries.Count - 1);
        }

        public T[] ToArray()
        {
            T[] array = new T[Entries.Count];
            for (int i = 0; i < Entries.Count; i++)
            {
                array[i] = Entries[i].Element;
            }
            return array;
        }

        /// <summary>
        /// Compares a drawn value with an entry's running total: negative when the value is below
        /// the total, zero when equal, positive when above. With totals 3, 4, 6, a draw of 5 gives
        /// 2, 1 and -1.
        /// </summary>
        static int Pick(int pickedWeight, PickerEntry entry)
        {
            return pickedWeight - entry.CumulativeWeight;
        }

        static int DefaultGetWeight(T element)
        {
            return 1;
        }
    }
}
