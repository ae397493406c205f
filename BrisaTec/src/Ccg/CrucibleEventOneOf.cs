/*
 * Picks one sub-handler by weight and forwards node setup and evaluation to it. Entries hold a
 * GUID and a weight. InternalPostProcess resolves valid GUIDs through CrucibleEventTable.ByGuid.
 * Both entry points build a fresh Rng from a seed and pick through the same weighted Picker. An
 * entry whose Handler is null is a possible outcome that produces no event. Validate rejects
 * duplicate GUIDs, valid GUIDs that failed to resolve, and an empty list.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleEventOneOf : CrucibleEventTableHandler
    {
        public struct Entry
        {
            public GUID Guid;
            /// <summary>
            /// Not serialized; filled from Guid during InternalPostProcess.
            /// </summary>
            [NonSerialized]
            public CrucibleEventTableHandler Handler;
            /// <summary>
            /// Read by the Picker through GetWeight when choosing an entry.
            /// </summary>
            public int   Weight;
        }
        public readonly List<Entry> Entries = new List<Entry>();

        private CrucibleEventOneOf() : base(null) {}

        public CrucibleEventOneOf(CrucibleEventTableHandlerBaseArguments baseArgs) : base(baseArgs)
        {
        }

        public void Add(GUID subentryGuid, int weight)
        {
            Entries.Add(new Entry { Guid = subentryGuid, Weight = weight });
        }

        public override void InitializeNodeState(CrucibleNodeState nodeState)
        {
            base.InitializeNodeState(nodeState);

            // Setup and Evaluate each use a fresh Rng seeded from the node's stored seed, so the
            // hint and the evaluated pick always agree; only the low 32 bits of EventSeed are used.
            CrucibleEventTableHandler handler = PickHandler(new Rng((uint)nodeState.EventSeed));
            if (handler != null)
            {
                handler.InitializeNodeState(nodeState);
            }
        }
        
        public override void Evaluate(SCrucibleEventContext context)
        {
            CrucibleEventTableHandler handler = PickHandler(new Rng((uint)context.EventSeed));
            if (handler != null)
            {
                handler.Evaluate(context);
            }
        }

        private CrucibleEventTableHandler PickHandler(Rng rng)
        {
            Picker<Entry> picker = new Picker<Entry>(GetWeight);
            picker.AddRange(Entries);
            // Returns null when the chosen entry has no Handler, and both callers then skip
            // forwarding.
            return picker.Pick(rng).Handler;
        }

        private static int GetWeight(Entry entry)
        {
            return entry.Weight;
        }

        protected override void InternalPostProcess()
        {
            base.InternalPostProcess();

            Dictionary<GUID, CrucibleEventTableHandler> dict = MTSingleton<CrucibleEventTable>.Instance.ByGuid;
            for(int i = 0; i < Entries.Count; ++i)
            {
                Entry entry = Entries[i];
                // Entries with an invalid GUID are not looked up and keep a null Handler; Validate
                // accepts them, so picking one yields no event.
                if (entry.Guid.IsValid)
                {
                    CrucibleEventTableHandler handler;
                    // On failure the entry keeps a null Handler and a warning is logged; Validate
                    // then fails because the GUID is valid but unresolved.
                    if (XDebug.Verify(dict.TryGetValue(Entries[i].Guid, out handler)))
                    {
                        // Entry is a struct, so it is rebuilt with its Weight carried over and
                        // written back in place of the list's copy.
                        Entries[i] = new Entry
                        {
                            Guid = Entries[i].Guid,
                            Handler = handler,
                            Weight = Entries[i].Weight
                        };
                    }
                    else
                    {
                        XDebug.LogWarning("{0} failed to find subentry guid: {1}", this, Entries[i].Guid);
                    }
                }
            }
        }

        public override bool Validate()
        {
            if ( ! base.Validate())
            {
                return false;
            }

            bool result = true;
            HashSet<GUID> entryGuids = new HashSet<GUID>();

            foreach (Entry entry in Entries)
            {
                // HashSet.Add returns false for a GUID already seen, so repeated entries fail,
                // including two invalid GUIDs if they compare equal.
                if ( ! XDebug.Verify(entryGuids.Add(entry.Guid)))
                {
                    XDebug.LogWarning("{0} duplicate guid entry: {1}", this, entry.Guid);
                    result = false;
                }

                if (entry.Guid.IsValid && entry.Handler == null)
                {
                    result = false;
                }
            }

            // An empty list fails even when every other check passed.
            result &= Entries.Count > 0;

            return result;
        }

        public override string ToString()
        {
            // For Name "Boss" this gives "CrucibleEventOneOf(Boss[<Guid>])".
            return string.Format("{0}({2}[{1}])", nameof(CrucibleEventOneOf), Guid, Name);
        }
    }
}
