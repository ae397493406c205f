/*
 * Holds the data for a crucible run. CrucibleState tracks the run's id, layout, deck, loss count
 * and cap, current node and game, completion, and a list of per-node states. CrucibleNodeState
 * records each node's tile, mob and event GUIDs, the seed used to re-derive its event, and the
 * hint that handlers write during InitializeNodeState.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleState
    {
        public DBID Id;
        public GUID LayoutGuid;
        public Deck Deck;

        public int LossCount;
        public int LossCountCap;

        public int CurrentNodeId;

        public DBID CurrentSGameId;

        public DateTime StartTime;

        public bool IsComplete;

        public List<CrucibleNodeState> Nodes = new List<CrucibleNodeState>();

        public CrucibleState()
        {
            
        }

        public CrucibleState(DBID id, GUID layoutGuid, Deck deck)
        {
            Id = id;
            LayoutGuid = layoutGuid;
            Deck = deck;

            // Only this constructor records a start time, in UTC; the parameterless one leaves the
            // default DateTime.
            StartTime = DateTime.UtcNow;
        }
    }

    public class CrucibleNodeState
    {
        public GUID TileGuid;
        public GUID MobGuid;
        public GUID EventGuid;
        /// <summary>
        /// CrucibleEventOneOf casts this to uint, so two seeds that differ only in the upper 32
        /// bits produce the same pick.
        /// </summary>
        public ulong EventSeed;

        public bool IsComplete;

        public CrucibleEventHint EventHint;

        public CrucibleNodeState()
        {
        }

        public CrucibleNodeState(GUID tileGuid, GUID mobGuid, GUID eventGuid, ulong eventSeed)
        {
            TileGuid = tileGuid;
            MobGuid = mobGuid;
            EventGuid = eventGuid;
            EventSeed = eventSeed;
        }
    }
}
