/*
 * Plain state records for missions. SDailyMissionStateCollection holds a player's daily slots,
 * breadcrumb list, refresh and reroll times, and SDailyMissionState holds one mission's GUID,
 * progress and completion flag. Both checksums fold in only valid GUIDs and completion flags, so
 * progress changes and empty slots leave them unchanged. InitializeScript builds the game-script
 * trigger that raises a mission's progress during a match.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class SDailyMissionStateCollection {
        public List<SDailyMissionState> DailyMissions;
        public List<SDailyMissionState> BreadcrumbMissions;
        [DoNotTransmit]
        public List<GUID> CompletedBreadcrumbMissions;
        public DateTime LastDailyMissionRefresh;
        public DateTime LastReroll;
        [DoNotTransmit]
        public ulong RollSeed;
        /// <summary>
        /// The client collection keeps at most this many daily slots.
        /// </summary>
        public const int MaxDailyMissions = 3;
        
        /// <summary>
        /// Daily states come first, then breadcrumb states, each in list order, so reordering
        /// either list changes the result.
        /// </summary>
        public uint Checksum(uint crc = 0) {
            if (DailyMissions != null) {
                foreach (var mission in DailyMissions) {
                    crc = mission.Checksum(crc);
                }
            }
            if (BreadcrumbMissions != null) {
                foreach (var mission in BreadcrumbMissions) {
                    crc = mission.Checksum(crc);
                }
            }
            return crc;
        }
    }

    public class SDailyMissionState {
        public GUID Guid;
        public long CurrentValue;
        public bool IsComplete;
        
        private SDailyMissionState() {}		// for Json
        public SDailyMissionState(GUID guid) { Guid = guid; }

        /// <summary>
        /// Adds one session trigger for this player and mission. It fires on the mission's
        /// GameScriptEvent set, is gated by the optional target and trigger conditions, and its
        /// action adds ValueEval to the mission's progress. An unknown GUID fails the Verify, and
        /// nothing is added.
        /// </summary>
        public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, PlayerSetup playerSetup, GUID dailyMissionGuid) {
            DailyMissionData missionData = MTSingleton<DailyMissionDatabase>.Instance.Get(dailyMissionGuid);
            if (!XDebug.Verify(missionData!=null)) return;

            int playerIndex = gameSetup.FindPlayerIndex(playerSetup.id);

            GameScriptTrigger trigger = new GameScriptTrigger {
                Name = GetScriptTriggerName(playerIndex, dailyMissionGuid),
                Events = missionData.GameScriptEvent
            };

            IEval<long> playerTargetEval = null;
            IEval<long> triggerEval = missionData.TriggerConditionEval;

            // TargetFlags other than None add an EvalCanTarget check for this player's index.
            if (missionData.TargetFlags != TargetFlagPreset.None) { // combine trigger and playertarget condition
                playerTargetEval = new EvalCanTarget(gameSetup.FindPlayerIndex(playerSetup.id), missionData.TargetFlags);
            }

            // With both conditions the trigger uses their AND, with one it uses that one alone,
            // and with neither it gets no condition and fires on every matching event.
            if (playerTargetEval != null && triggerEval != null) {
                trigger.AddCondition(new GameScriptConditionEval(new EvalBoolAnd(playerTargetEval, triggerEval)));
            } else if (playerTargetEval != null || triggerEval != null) {
                trigger.AddCondition(new GameScriptConditionEval(playerTargetEval ?? triggerEval));
            }

            trigger.AddAction(new GameScriptActionDailyMissionProgressIncrement(playerSetup, dailyMissionGuid, missionData.ValueEval));
            script.AddSessionTrigger(trigger);
        }

        /// <summary>
        /// For player index 1 this gives "Player[1].DailyMission[", then the GUID's string form,
        /// then "]".
        /// </summary>
        public static string GetScriptTriggerName(int playerIndex, GUID missionGuid) {
            return string.Format("Player[{0}].DailyMission[{1}]", playerIndex, missionGuid);
        }

        /// <summary>
        /// Same text as the trigger name, with ".Progress" appended.
        /// </summary>
        public static string GetProgressVariableName(int playerIndex, GUID missionGuid) {
            return string.Format("Player[{0}].DailyMission[{1}].Progress", playerIndex, missionGuid);
        }

        public SDailyMissionState Clone() {
            return new SDailyMissionState(Guid) { 
                CurrentValue = this.CurrentValue,
                IsComplete = this.IsComplete
            };
        }

        /// <summary>
        /// Produces the same field-by-field copy as Clone.
        /// </summary>
        public SDailyMissionState SerializeForClient() {
            return new SDailyMissionState(Guid) { 
                CurrentValue = this.CurrentValue, 
                IsComplete = this.IsComplete
            };
        }
        /// <summary>
        /// An empty-slot state: Invalid GUID, zero progress, not complete.
        /// </summary>
        public static SDailyMissionState SerializeForClientPlaceholder() {
            return new SDailyMissionState(GUID.Invalid) { 
                CurrentValue = 0,
                IsComplete = false
            };
        }

        /// <summary>
        /// CurrentValue is never folded in, and an Invalid GUID leaves crc unchanged, so an empty
        /// slot between two missions gives the same result as no slot at all.
        /// </summary>
        public uint Checksum(uint crc) {
            if (Guid != GUID.Invalid) {
                crc = CRC32.Add(Guid.value, crc);
                crc = CRC32.Add(IsComplete, crc);
            }
            return crc;
        }

        /// <summary>
        /// Overwrites this object in place, so every wrapper and list sharing it sees the new
        /// values.
        /// </summary>
        public void SetValues(SDailyMissionState other) {
            this.Guid = other.Guid;
            this.CurrentValue = other.CurrentValue;
            this.IsComplete = other.IsComplete;
        }
    }
}
