/*
 * Keeps the client's view of a player's daily and breadcrumb missions, built by wrapping each
 * state object of an SDailyMissionStateCollection in a CDailyMission. Daily missions sit in fixed
 * slots in DailyMissions, where an Invalid GUID marks an empty slot that is filled or cleared in
 * place. Breadcrumb missions are appended to and removed from BreadcrumbMissions.
 * GuidToDailyMissions indexes every valid mission of both kinds, and each handler must keep it in
 * step with the lists. Server messages change the state through the Handle methods, which also
 * notify DailyMissionsPanel when it exists in the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using Object = System.Object;

namespace BrisaTec.Ccg {
public class CDailyMissionCollection {
    private SDailyMissionStateCollection State;
    /// <summary>
    /// Holds only valid GUIDs, from both lists, each at most once; the add methods use it to reject
    /// duplicates, and Get looks missions up in it.
    /// </summary>
    private readonly Dictionary<GUID, CDailyMission> GuidToDailyMissions = new Dictionary<GUID, CDailyMission>();

    public readonly List<CDailyMission> DailyMissions = new List<CDailyMission>();
    public readonly List<CDailyMission> BreadcrumbMissions = new List<CDailyMission>();

    public CDailyMissionCollection(SDailyMissionStateCollection state) {
        GuidToDailyMissions.Clear();
        DailyMissions.Clear();
        BreadcrumbMissions.Clear();
        this.State = state;

        // A null list in the state is treated as empty.
        if (state.DailyMissions != null) {
            foreach (SDailyMissionState missionState in state.DailyMissions) {
                addDailyMission(new CDailyMission(missionState));
            }
        }
        if (state.BreadcrumbMissions != null) {
            foreach (SDailyMissionState missionState in state.BreadcrumbMissions) {
                addBreadcrumbMission(new CDailyMission(missionState));
            }
        }
    }

    public DateTime LastDailyMissionsRefresh { get { return State.LastDailyMissionRefresh; } }

    /// <summary>
    /// A reroll is available when the last reroll is earlier than the latest rewards refresh time
    /// that GameSettings computes for serverTime. For example, with a refresh at 10:00, a reroll
    /// made at 08:00 gives true and one made at 11:00 gives false.
    /// </summary>
    public bool IsRerollAvailable(GameSettings gameSettings, DateTime serverTime) {
        DateTime lastRewardsRefresh = gameSettings.GetLastRewardsRefreshTime(serverTime);
        return State.LastReroll < lastRewardsRefresh;
    }

    private void addDailyMission(CDailyMission dailyMission) {
        // Accepts an empty slot, or a valid GUID whose data is of Daily type; anything else fails
        // the Verify and is dropped.
        if (!XDebug.Verify(dailyMission.Guid == GUID.Invalid || (dailyMission.Data != null && dailyMission.Data.Type == DailyMissionType.Daily))) return;
        if (dailyMission.Guid == GUID.Invalid) {
            // Empty slots are kept, up to MaxDailyMissions (3), so that HandleDailyMissionsAdded
            // has slots to fill; they are not indexed.
            if (XDebug.Verify(DailyMissions.Count < SDailyMissionStateCollection.MaxDailyMissions)) {
                DailyMissions.Add(dailyMission);
            }
        } else {
            CDailyMission existingMission;
            // A GUID already indexed, as a daily or a breadcrumb mission, is logged and not added.
            if (!GuidToDailyMissions.TryGetValue(dailyMission.Guid, out existingMission)) {
                GuidToDailyMissions.Add(dailyMission.Guid, dailyMission);
                DailyMissions.Add(dailyMission);
            } else {
                XDebug.LogWarning(string.Format("Duplicate daily mission existing: {0} addAttempt: {1}", existingMission, dailyMission));
            }
        }
    }

    private void addBreadcrumbMission(CDailyMission breadcrumbMission) {
        // Breadcrumb missions have no empty slots: they need a valid GUID whose data is of
        // Breadcrumb type.
        if (!XDebug.Verify(breadcrumbMission.Guid != GUID.Invalid && breadcrumbMission.Data != null && breadcrumbMission.Data.Type == DailyMissionType.Breadcrumb)) return;
        CDailyMission existingMission;
        if (!GuidToDailyMissions.TryGetValue(breadcrumbMission.Guid, out existingMission)) {
            GuidToDailyMissions.Add(breadcrumbMission.Guid, breadcrumbMission);
            BreadcrumbMissions.Add(breadcrumbMission);
        } else {
            XDebug.LogWarning(string.Format("Duplicate breadcrumb mission existing: {0} addAttempt: {1}", existingMission, breadcrumbMission));
        }
    }

    /// <summary>
    /// Returns null for an unknown GUID and for GUID.Invalid, since only valid GUIDs are indexed.
    /// </summary>
    public CDailyMission Get(GUID dailyMissionGuid) {
        CDailyMission ret;
        GuidToDailyMissions.TryGetValue(dailyMissionGuid, out ret);
        return ret;
    }

    /// <summary>
    /// Yields the filled daily slots in slot order, then every breadcrumb mission; empty daily
    /// slots are skipped.
    /// </summary>
    public IEnumerable<CDailyMission> DailyAndBreadcrumbMissions {
        get {
            if (DailyMissions != null) {
                foreach (CDailyMission dm in DailyMissions) {
                    if (dm.Guid != GUID.Invalid) yield return dm;
                }
            }
            if (BreadcrumbMissions!=null) {
                foreach (CDailyMission bm in BreadcrumbMissions)
                    yield return bm;
            }
        }
    }

    #region Message Handlers

    /// <summary>
    /// isMissionCompleted is true only on a change from not complete to complete: stored false with
    /// message true gives true, and a repeated completion gives false. LastViewedDailyMissions is
    /// therefore set once per completion, to the checksum taken after the update. The method
    /// returns true even when no mission matches the GUID.
    /// </summary>
    public bool HandleDailyMissionProgressUpdate(DailyMissionProgressUpdate_FeCl message) {
        bool isMissionCompleted = false;
        CDailyMission mission = Get(message.DailyMissionGuid);
        if (mission != null) {
            mission.CurrentValue = message.Progress;
            isMissionCompleted = !mission.IsComplete && message.IsComplete;
            mission.IsComplete = message.IsComplete;
        }
        if (DailyMissionsPanel.Instance.ExistsInScene()) DailyMissionsPanel.Instance.UpdateProgress(message.DailyMissionGuid);
        if (isMissionCompleted) ClientController.Instance.LastViewedDailyMissions = Checksum();
		return true;
    }
    
	public bool HandleDailyMissionsAdded(DailyMissionsAdded_FeCl message) {
	    if (!XDebug.Verify(message != null)) return false;
	    if (!XDebug.Verify(DailyMissions != null)) return false;
	    // The refresh time is stored before the null check, so a message with no missions still
	    // records it.
	    State.LastDailyMissionRefresh = message.LastDailyMissionRefresh;

	    if (message.Missions == null) return true;  // if message contains nothing don't bother looking
	    foreach (SDailyMissionState newMission in message.Missions) {
	        // A mission of Daily type fills the first empty daily slot; every other type is
	        // handled as a breadcrumb mission.
	        if (MTSingleton<DailyMissionDatabase>.Instance.Get(newMission.Guid).Type == DailyMissionType.Daily) {
	            foreach (var mission in DailyMissions) {
	                // The ContainsKey test means a GUID that is already held fills no slot. When
	                // no empty slot is left, the new daily mission is dropped without a warning.
	                if (!mission.Guid.IsValid && !GuidToDailyMissions.ContainsKey(newMission.Guid)) {
	                    mission.setValues(newMission);
	                    if (!newMission.Guid.IsValid) break;    // setting invalid does not change state
	                    GuidToDailyMissions.Add(newMission.Guid, mission);
	                    break;
	                }
	            }

	            if (DailyMissionsPanel.Instance.ExistsInScene()) {
	                // Refreshes the panel entry that now has this GUID, if the panel shows one.
	                DailyMissionsPanel.Instance.DailyAndBreadcrumbMissions
	                .FirstOrDefault(dm => dm.Guid == newMission.Guid)?.UpdateDisplay(true);
	            }
	        } else {
                // Rejects a breadcrumb whose GUID is already in either the raw state list or the
                // wrapped list.
                if (XDebug.Verify((State.BreadcrumbMissions==null || State.BreadcrumbMissions.Find(ii => ii.Guid == newMission.Guid)==null) &&
                                  BreadcrumbMissions.Find(ii => ii.Guid == newMission.Guid) == null)) {
                    // The same state object goes into the shared state list (created if null) and
                    // into the wrapper, so both stay linked and the checksum includes it.
                    XList.GetAndCreateIfNull(ref State.BreadcrumbMissions).Add(newMission);
                    addBreadcrumbMission(new CDailyMission(newMission));
                    if (DailyMissionsPanel.Instance.ExistsInScene()) 
                        DailyMissionsPanel.Instance.AddBreadcrumbMission(newMission.Guid);
                }                
            }
	    }
	    return true;
	}

    /// <summary>
    /// A daily mission is cleared in place, leaving an empty slot, and only the first match is
    /// handled. A breadcrumb mission is removed from the wrapped list; its state object stays in
    /// State.BreadcrumbMissions with an Invalid GUID, which Checksum skips.
    /// </summary>
    void remove(GUID guid) {
        if (DailyMissions!=null) {
        	foreach (CDailyMission dailyMission in DailyMissions) {
        	    if (dailyMission.Guid == guid) {
        	        GuidToDailyMissions.Remove(guid);
        	        dailyMission.Clear();
        	        break;
        	    }
        	}
        }
        if (BreadcrumbMissions!=null) {
        	// The loop walks backwards so that RemoveAt does not shift an element that has not
        	// been checked yet.
        	for (int ii=BreadcrumbMissions.Count-1;ii>=0;--ii) {
        	    CDailyMission bm = BreadcrumbMissions[ii];
        	    if (bm.Guid == guid) {
        	        GuidToDailyMissions.Remove(guid);
        	        BreadcrumbMissions.RemoveAt(ii);
        	        bm.Clear();
        	    }
        	}
        }
    }
    
	public bool HandleDailyMissionsRemoved(DailyMissionsRemoved_FeCl message) {
        if (!XDebug.Verify(message != null && DailyMissions != null)) return false;

        // A null Missions list means nothing to remove, as with the null check in
        // HandleDailyMissionsAdded.
        if (message.Missions == null) return true;
        // The panel is called once for each listed mission, whether or not anything matched.
        foreach (SDailyMissionState ms in message.Missions) {
            remove(ms.Guid);
            if (DailyMissionsPanel.Instance.ExistsInScene()) 
                DailyMissionsPanel.Instance.RemoveCompletedBreadCrumbMission();
        }
	    return true;
	}

	public bool HandleDailyMissionRerollResponseMessage(DailyMissionRerollResponse_FeCl message) {
        if (!XDebug.Verify(DailyMissions != null && message.Mission != null)) return false;

	    for (int index = 0; index < DailyMissions.Count; index++) {
            // When message.Guid is Invalid, the first empty slot is the one replaced.
            if (DailyMissions[index].Guid == message.Guid) {    // it is allowed to have call for replacing an invalid GUID
                if (DailyMissions[index].Guid.IsValid) {
                    GuidToDailyMissions.Remove(DailyMissions[index].Guid);
                }
                DailyMissions[index].setValues(message.Mission);
                if (!DailyMissions[index].Guid.IsValid) break;  // setting invalid does not change state
                GuidToDailyMissions.Add(DailyMissions[index].Guid, DailyMissions[index]);
                break;
            }
	    }
        // This is recorded even when no slot matched, so IsRerollAvailable returns false until
        // GetLastRewardsRefreshTime yields a later time.
        State.LastReroll = message.LastReroll;
	    return true;
	}

	/// <summary>
	/// Claiming removes the mission: a daily slot becomes empty and a breadcrumb mission is
	/// dropped. An unknown GUID fails the Verify and returns false without changes.
	/// </summary>
	public bool HandleDailyMissionClaimResponse(DailyMissionClaimResponse_FeCl message) {
        if (!XDebug.Verify(Get(message.Guid)!=null)) return false;
        remove(message.Guid);
        return true;
	}

    #endregion

    /// <summary>
    /// Without a state the result is 0, whatever crc is passed in.
    /// </summary>
    public uint Checksum(uint crc = 0) {
        return State == null ? 0 : State.Checksum(crc);
    }
}
}
