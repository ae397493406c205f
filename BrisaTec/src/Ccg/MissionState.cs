/*
 * Tracks a player's missions as in-progress GUIDs, each mapped to a ulong, and a set of completed
 * GUIDs. After deserialization the state is repaired against WorldDatabase. Follow-up missions of
 * completed ones are started, completed missions are dropped from in-progress, and hidden missions
 * and their children are removed. Queries check missions through WorldDatabase.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using ParamGuard = BrisaTec.Util.ParamGuard;

namespace BrisaTec.Ccg {

    [System.Serializable]
    public class MissionState : IJsonSerializeReceiver {

        public Dictionary<GUID, ulong> InProgress = new Dictionary<GUID, ulong>();
        public HashSet<GUID> Complete = new HashSet<GUID>();

        public MissionState() {}

        /// <summary>
        /// Makes new containers with the same contents; a null source leaves both collections
        /// empty.
        /// </summary>
        public MissionState(MissionState other) {
            if (other != null) {
                InProgress = new Dictionary<GUID,ulong>(other.InProgress);
                Complete = new HashSet<GUID>(other.Complete);
            }
        }

        public MissionState Clone() {
            return new MissionState(this);
        }

        public void OnBeforeJsonSerialize(Json.OptionFlags flags) {}

        /// <summary>
        /// Completed missions are handled before hidden ones, so a follow-up started here is also
        /// removed if that mission is hidden.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags) {
            if (InProgress == null) {
                InProgress = new Dictionary<GUID, ulong>();
            }

            XHashSet.GetOrCreate(ref Complete);
            foreach (GUID guid in Complete) {
                MissionData mission = WorldDatabase.Instance.GetMission(guid);
                if (XDebug.Verify(mission != null)) {
                    if (mission.FollowedBy.IsValid && !InProgress.ContainsKey(mission.FollowedBy) && !Complete.Contains(mission.FollowedBy)) {
                        MissionController.TryAddMission(this, mission.FollowedBy);
                    }

                    InProgress.Remove(guid); // also remove any complete
                }
            }

            // Iterates over a snapshot of the keys because entries are removed during the loop.
            foreach (GUID guid in InProgress.Keys.ToArray()) {
                if (WorldDatabase.Instance.IsMissionHidden(guid)) {
                    InProgress.Remove(guid);

                    MissionData mission = WorldDatabase.Instance.GetMission(guid);
                    if (mission != null && mission.Children != null) {
                        foreach (MissionData child in mission.Children) {
                            InProgress.Remove(child.Guid);
                        }
                    }
                }
            }
        }

        public Boolean HasCombatMission {
            get {
                foreach (var pair in InProgress) {
                    MissionData mission = WorldDatabase.Instance.GetMission(pair.Key);
                    if (XDebug.Verify(mission != null)) {
                        if (mission.Type == MissionData.MissionType.Battle) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Picks the mission with the lowest Index, only among Battle missions when combatMission
        /// is true; on equal Index the first one enumerated wins, and null means none matched.
        /// </summary>
        public MissionData GetFirstInProgress(Boolean combatMission) {
            MissionData newmission = null;

            // find the first new one
            foreach (var pair in InProgress) {
                MissionData mission = WorldDatabase.Instance.GetMission(pair.Key);
                if (XDebug.Verify(mission != null)) {
                    if (!combatMission || mission.Type == MissionData.MissionType.Battle) {
                        if (newmission == null || mission.Index < newmission.Index) {
                            newmission = mission;
                        }
                    }
                }
            }
            return newmission;
        }

        /// <summary>
        /// A GUID that is invalid or unknown to WorldDatabase yields false even if it is in
        /// Complete; the MissionData overload below skips the database check.
        /// </summary>
        public Boolean IsComplete(GUID missionGuid) {
            if (!XDebug.Verify(missionGuid != GUID.Invalid)) {
                return false;
            }
            if (!XDebug.Verify(WorldDatabase.Instance.GetMission(missionGuid) != null)) {
                return false;
            }
            return Complete.Contains(missionGuid);
        }

        public Boolean IsComplete(MissionData missionData) {
            if (!XDebug.Verify(missionData != null)) {
                return false;
            }
            return Complete.Contains(missionData.Guid);
        }

        /// <summary>
        /// Same checks as IsComplete(GUID), applied to the in-progress map.
        /// </summary>
        public Boolean IsInProgress(GUID missionGuid) {
            if (!XDebug.Verify(missionGuid != GUID.Invalid)) {
                return false;
            }
            if (!XDebug.Verify(WorldDatabase.Instance.GetMission(missionGuid) != null)) {
                return false;
            }
            return InProgress.ContainsKey(missionGuid);
        }
    }
}
