/*
 * Runs every resolved sub-handler, in list order, as one composite event. Sub-handlers are added
 * by GUID. InternalPostProcess looks each GUID up in the CrucibleEventTable singleton's ByGuid
 * dictionary and stores the result in Handler. InitializeNodeState and Evaluate then forward to
 * each entry whose Handler is set and skip the rest. Handler stays null until post-processing, so
 * forwarding before then does nothing. Validate reports each GUID that did not resolve.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleEventAllOf : CrucibleEventTableHandler
    {
        public struct Entry
        {
            public GUID Guid;
            /// <summary>
            /// Excluded from serialization and rebuilt from Guid in InternalPostProcess.
            /// </summary>
            [System.NonSerialized]
            public CrucibleEventTableHandler Handler;
        }
        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Passes null base arguments, so Guid and Name keep their default values.
        /// </summary>
        private CrucibleEventAllOf() : base(null) {}

        public CrucibleEventAllOf(CrucibleEventTableHandlerBaseArguments baseArgs) : base(baseArgs)
        {
        }

        public void Add(GUID subentryGuid)
        {
            Entries.Add(new Entry { Guid = subentryGuid });
        }

        public override void InitializeNodeState(CrucibleNodeState nodeState)
        {
            base.InitializeNodeState(nodeState);

            foreach (Entry entry in Entries)
            {
                if (entry.Handler != null)
                {
                    entry.Handler.InitializeNodeState(nodeState);
                }
            }
        }
        
        public override void Evaluate(SCrucibleEventContext context)
        {
            foreach (Entry entry in Entries)
            {
                if (entry.Handler != null)
                {
                    entry.Handler.Evaluate(context);
                }
            }
        }

        protected override void InternalPostProcess()
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                CrucibleEventTableHandler handler;
                // TryGetValue leaves handler null for an unknown GUID, so a missing entry ends up
                // with a null Handler instead of throwing; Validate reports it later.
                MTSingleton<CrucibleEventTable>.Instance.ByGuid.TryGetValue(Entries[i].Guid, out handler);

                // Entry is a struct and the list indexer returns a copy, so the element must be
                // replaced as a whole for the change to stick.
                Entries[i] = new Entry
                {
                    Guid = Entries[i].Guid,
                    Handler = handler
                };
            }
        }

        public override bool Validate()
        {
            if ( ! base.Validate())
            {
                return false;
            }

            bool result = true;
            foreach (Entry entry in Entries)
            {
                if (entry.Handler == null)
                {
                    XDebug.LogWarning("Failed to find CrucibleEventHandler with GUID: {0} in {1}", entry.Guid, this);
                    result = false;
                }
            }

            return result;
        }


        public override string ToString()
        {
            // Argument order is deliberate: for Name "Boss" the output is
            // "CrucibleEventAllOf(Boss)[<Guid>]".
            return string.Format("{0}({2})[{1}]", nameof(CrucibleEventAllOf), Guid, Name);
        }
    }
}
