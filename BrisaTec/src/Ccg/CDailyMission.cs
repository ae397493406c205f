/*
 * Wraps one SDailyMissionState and pairs it with the DailyMissionData that the
 * DailyMissionDatabase singleton holds for its GUID. Guid, IsComplete and CurrentValue read and
 * write straight through to the wrapped state object, so any list holding that same object sees
 * the changes. Data is resolved only in the constructor and in setValues, and it is null whenever
 * the GUID is Invalid, which marks an empty slot.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class CDailyMission {
        internal readonly SDailyMissionState State;
        public GUID Guid { get { return State.Guid; } internal set { State.Guid = value; } }
        public DailyMissionData Data { get; private set; }
        public bool IsComplete { get { return State.IsComplete; } set { State.IsComplete = value; } }
        public long CurrentValue { get {return State.CurrentValue;} set { State.CurrentValue = value; }}

        public uint Checksum(uint crc) { return State.Checksum(crc); }

        public CDailyMission(SDailyMissionState state) {
            this.State = state;
            this.Data = (state.Guid!=GUID.Invalid) ? MTSingleton<DailyMissionDatabase>.Instance.Get(state.Guid):null;
        }

        /// <summary>
        /// Copies the other state's fields into the existing state object rather than swapping the
        /// object, so any list sharing it stays linked. It then re-resolves Data for the new GUID;
        /// an unknown GUID makes Get log a warning and return null.
        /// </summary>
        internal void setValues(SDailyMissionState other) {
            State.SetValues(other);
            Data = (State.Guid != GUID.Invalid) ? MTSingleton<DailyMissionDatabase>.Instance.Get(State.Guid) : null;
        }

        /// <summary>
        /// Keeps the same state object so the slot can be reused; Data is cleared.
        /// </summary>
        public void Clear() {
            // The state object stays in place, so a collection or list that holds it keeps an
            // empty slot; with an Invalid GUID it adds nothing to any checksum.
            State.Guid = GUID.Invalid;
            State.IsComplete = false;
            State.CurrentValue = 0;
            Data = null;
        }
        
        public override string ToString() {
            return string.Format("CDailyMission(guid:{0}, isComplete:{1}, value:{2})", Guid, IsComplete, CurrentValue);
        }
    }
}
