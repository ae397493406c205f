/*
 * Tracks a player's daily and breadcrumb missions, keeping live SDailyMission wrappers in a guid
 * index and two lists while the same SDailyMissionState objects are stored in the shared
 * SDailyMissionStateCollection that gets persisted and sent to the client. Missions enter through
 * the constructor (from saved state) or AddMission, which appends the state record first and then
 * wraps and indexes it; Remove takes them out of both places. RefreshDailyMissions and Reroll pick
 * new daily missions by weight from DailyMissionDatabase with a seeded Rng whose seed is written
 * back to state. TryClaim pays gold for a completed mission, and breadcrumb claims can queue
 * follow-up missions. Game events reach missions through OnGameEvent, which drives SDailyMission
 * progress and completion.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Server;

namespace BrisaTec.Ccg {
	public class SDailyMissionCollection {
		/// <summary>
		/// Upper bound on daily (not breadcrumb) missions; RefreshDailyMissions fills only up to
		/// it, and the client payload is padded to it.
		/// </summary>
		public const Int32 MaxDailyMissions = 3;

		internal ILog                    Log                 ;
		internal SGameEventDispatcher    GameEventDispatcher ;
		/// <summary>
		/// Backing state shared with every SDailyMission wrapper, so mission progress changes land
		/// directly in these lists.
		/// </summary>
		private  SDailyMissionStateCollection State          ;

		public DateTime LastDailyMissionRefresh {
			get { return State.LastDailyMissionRefresh; }
			set { State.LastDailyMissionRefresh = value; }
		}
		public DateTime LastReroll {
			get { return State.LastReroll; }
			set { State.LastReroll = value; }
		}
		private UInt64 RollSeed {
			get { return State.RollSeed; }
			set { State.RollSeed = value; }
		}

		/// <summary>
		/// Counts daily and breadcrumb missions together, since both share the guid index.
		/// </summary>
		public Int32 Count {
			get {
				if( GuidToDailyMissions == null ) {
					return 0;
				}
				return GuidToDailyMissions.Count;
			}
		}

		/// <summary>
		/// Yields daily missions first, then breadcrumbs; it is lazy, so the lists must not be
		/// changed while a caller is still iterating.
		/// </summary>
		public IEnumerable<SDailyMission> DailyAndBreadcrumbMissions {
			get {
				if( DailyMissions != null ) {
					foreach( var mission in DailyMissions ) {
						yield return mission;
					}
				}
				if( BreadcrumbMissions != null ) {
					foreach( var mission in BreadcrumbMissions ) {
						yield return mission;
					}
				}
			}
		}
		private readonly Dictionary<GUID, SDailyMission>  GuidToDailyMissions = new Dictionary<GUID, SDailyMission>();
		public readonly List<SDailyMission>               DailyMissions       = new List<SDailyMission>();
		public readonly List<SDailyMission>               BreadcrumbMissions  = new List<SDailyMission>();

		public SDailyMissionCollection( ILog log, SGameEventDispatcher gameEventDispatcher, SDailyMissionStateCollection state ) {
			Log                 = log;
			GameEventDispatcher = gameEventDispatcher;
			GuidToDailyMissions.Clear();
			DailyMissions.Clear();
			BreadcrumbMissions.Clear();
			State = state;
			// Saved daily entries with an invalid guid are skipped, so they never get a wrapper or
			// an index entry.
			if( state.DailyMissions != null ) {
				foreach( var missionState in state.DailyMissions ) {
					if( missionState.Guid != GUID.Invalid ) {
						addInternal( new SDailyMission( this, missionState ) );
					}
				}
			}
			if( state.BreadcrumbMissions != null ) {
				foreach( var missionState in state.BreadcrumbMissions ) {
					addInternal( new SDailyMission( this, missionState ) );
				}
			}
		}

		/// <summary>
		/// Indexes a wrapper and files it into the daily or breadcrumb list by its data type;
		/// wrappers whose data could not be resolved, or whose guid is already indexed, are dropped
		/// without touching State.
		/// </summary>
		private void addInternal( SDailyMission dailyMission ) {
			if( !XDebug.Verify( dailyMission.Data != null ) ) {
				return;
			}
			SDailyMission currentMission;
			if( GuidToDailyMissions.TryGetValue( dailyMission.Guid, out currentMission ) ) {
				Log.LogWarning<SDailyMission, SDailyMission>("Duplicate daily mission existing: {0} addAttempt: {1}", currentMission, dailyMission);
				return;
			}
			GuidToDailyMissions.Add( dailyMission.Guid, dailyMission );
			if( dailyMission.Data.Type == DailyMissionType.Daily ) {
				DailyMissions.Add( dailyMission );
			} else {
				BreadcrumbMissions.Add( dailyMission );
			}
		}

		public SDailyMission Get( GUID dailyMissionGuid ) {
			SDailyMission result;
			GuidToDailyMissions.TryGetValue( dailyMissionGuid, out result );
			return result;
		}

		/// <summary>
		/// Removes from the index, the runtime list and the State list together; a guid that is not
		/// indexed leaves everything untouched. An emptied State list is set to null so the
		/// persisted form has no empty list.
		/// </summary>
		public void Remove( SDailyMission dailyMission ) {
			if( GuidToDailyMissions.Remove( dailyMission.Guid ) ) {
				if( dailyMission.IsDaily ) {
					DailyMissions.Remove( dailyMission );
					State.DailyMissions.Remove( dailyMission.State );
					if( State.DailyMissions.Count == 0 ) {
						State.DailyMissions = null;
					}
				} else {
					BreadcrumbMissions.Remove( dailyMission );
					State.BreadcrumbMissions.Remove( dailyMission.State );
					if( State.BreadcrumbMissions.Count == 0 ) {
						State.BreadcrumbMissions = null;
					}
				}
			}
		}

		/// <summary>
		/// Builds the client copy: daily missions are padded with placeholders up to
		/// MaxDailyMissions, e.g. one real mission gives one serialized entry plus two
		/// placeholders. More than three are all kept with no padding. RollSeed and
		/// CompletedBreadcrumbMissions are not copied.
		/// </summary>
		public static SDailyMissionStateCollection SerializeForClient( SDailyMissionStateCollection state ) {
			if( !XDebug.Verify( state != null ) ) {
				return null;
			}
			var result = new SDailyMissionStateCollection();
			result.DailyMissions = new List<SDailyMissionState>( MaxDailyMissions );
			var count = 0;
			if( state.DailyMissions != null ) {
				foreach( var mission in state.DailyMissions ) {
					result.DailyMissions.Add( mission.SerializeForClient() );
					count++;
				}
			}
			// Padding runs after the real entries, so placeholders always come last.
			while( count < MaxDailyMissions ) {
				result.DailyMissions.Add( SDailyMissionState.SerializeForClientPlaceholder() );
				count++;
			}
			if( state.BreadcrumbMissions != null ) {
				result.BreadcrumbMissions = new List<SDailyMissionState>();
				foreach( var mission in state.BreadcrumbMissions ) {
					result.BreadcrumbMissions.Add( mission.SerializeForClient() );
				}
			}
			result.LastDailyMissionRefresh = state.LastDailyMissionRefresh;
			result.LastReroll              = state.LastReroll             ;

			return result;
		}

		public SDailyMissionStateCollection SerializeForClient() {
			return SerializeForClient( State );
		}

		/// <summary>
		/// Claim checks run in order: known guid, completed, and for breadcrumbs not already in
		/// CompletedBreadcrumbMissions. On success the mission is removed, breadcrumb follow-ups
		/// are added, gold is applied, and the returned messages end with the claim response.
		/// </summary>
		public XResult<List<NetMessage>> TryClaim( UInt64 token, GUID dailyMissionGuid, IPlayerData playerData,
												   SRewardsController rewardsController, ref PersistenceTableAsFlags changedTables ) {
			var now = DateTime.UtcNow;

			var playerMission = Get( dailyMissionGuid );
			if ( playerMission == null ) {
				Log.LogWarning(
					"Failed find daily or breadcrumb mission guid: {0} on account: {1}[{2}] for claiming reward",
					dailyMissionGuid, playerData.Name, playerData.AccountId
				);
				return XResult<List<NetMessage>>.FromError( "DailyMissionNotFound" );
			}

			if ( !playerMission.IsComplete ) {
				Log.LogWarning(
					"Failed to claim incomplete mission guid: {0} on account: {1}[{2}]",
					dailyMissionGuid, playerData.Name, playerData.AccountId
				);
				return XResult<List<NetMessage>>.FromError( "DailyMissionIncomplete" );
			}

			// An already-claimed breadcrumb is still removed and the Player table flagged, so the
			// stale entry is dropped even though the claim fails.
			if ( !playerMission.IsDaily && State.CompletedBreadcrumbMissions != null &&  State.CompletedBreadcrumbMissions.Contains(playerMission.Guid ) ) {
				Log.LogWarning(
					"Failed to claim breadcrump mission guid: {0} on account: {1}[{2}]. Already claimed",
					dailyMissionGuid, playerData.Name, playerData.AccountId
				);
				changedTables |= PersistenceTableAsFlags.Player;
				Remove( playerMission );
				return XResult<List<NetMessage>>.FromError( "ErrorAlreadyClaimed" );
			}

			changedTables |= PersistenceTableAsFlags.Player;
			var updateMessages = new List<NetMessage>();
			// Removing before adding follow-ups frees the guid, and the follow-up loop checks the
			// index for guids already present.
			Remove( playerMission );

			if ( !playerMission.IsDaily ) {
				if ( playerMission.Data.FollowedByGuid != null ) {
					var addedBreadcrumbMissions = new List<SDailyMissionState>();
					// Each follow-up is skipped if it was completed before, is already active, or
					// has no database entry; only those AddMission actually created are reported
					// to the client.
					foreach ( var followedByGuid in playerMission.Data.FollowedByGuid ) {
						if ( State.CompletedBreadcrumbMissions != null && State.CompletedBreadcrumbMissions.Contains(followedByGuid ) ) {
							Log.LogWarning(
								$"Breadcrumb mission guid: {dailyMissionGuid} on " +
								$"account: {playerData.Name}[{playerData.AccountId}] skipping adding followed by " +
								$"breadcrumb mission: {followedByGuid} because it's already been completed."
							);
							continue;
						}

						SDailyMission existing;
						if ( GuidToDailyMissions.TryGetValue( followedByGuid, out existing ) ) {
							Log.LogWarning(
								$"Breadcrumb mission guid: {dailyMissionGuid} on " +
								$"account: {playerData.Name}[{playerData.AccountId}] skipping adding followed by " +
								$"breadcrumb mission: {followedByGuid} because it's already been added"
							);
							continue;
						}

						var data = BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.Get( followedByGuid );
						if ( data == null ) {
							Log.LogWarning( "Failed to find followed by guid: {0}", followedByGuid );
							continue;
						}

						var addedMission = AddMission( followedByGuid );
						if ( addedMission == null ) {
							continue;
						}
						addedBreadcrumbMissions.Add( addedMission.State.SerializeForClient() );
					}

					if ( addedBreadcrumbMissions.Count > 0 ) {
						updateMessages.Add( new DailyMissionsAdded_FeCl( addedBreadcrumbMissions, LastDailyMissionRefresh ) );
					}
				}

				// Recording the claimed guid is what makes the earlier already-claimed check and
				// the follow-up skip work on later claims.
				BrisaTec.Util.XList.GetAndCreateIfNull( ref State.CompletedBreadcrumbMissions ).Add( playerMission.Guid );
			}

			var rewards = new Rewards();
			rewards.AddGold( playerMission.Data.RewardGold );

			// The reward source string includes the mission guid; the flags returned by Apply are
			// merged into changedTables.
			changedTables |= rewardsController.Apply( rewards, ref updateMessages, MatchType.None, string.Format("DailyMission_{0}", dailyMissionGuid ) );
			updateMessages.Add( new DailyMissionClaimResponse_FeCl( token, dailyMissionGuid ) );
			SMetrics.Instance.BeginWrite( new SMetricsDailyMissionClaim( playerData.AccountId, dailyMissionGuid ) );
			return XResult.FromResult( updateMessages );
		}

		/// <summary>
		/// Returns only newly added missions, or null when nothing was added. The out flag reports
		/// whether LastDailyMissionRefresh moved, which can be true even when the result is null.
		/// </summary>
		public List<SDailyMissionState> RefreshDailyMissions( IPlayerData playerData, IServerSettings serverSettings, out Boolean dailyMissionsModified ) {
			dailyMissionsModified = false;
			if( !XDebug.Verify( playerData != null && serverSettings != null ) ) {
				return null;
			}
			if( (playerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) == 0 ) {
				return null;
			}
			var gameSettings           = serverSettings.GameSettings;
			var lastRewardsRefreshTime = gameSettings.GetLastRewardsRefreshTime( DateTime.UtcNow );
			// Counts refresh periods missed since the last refresh, rounded up: a 2.3-day gap
			// gives 3. A gap of zero or less means this period was already handled.
			var dailyMissionRefreshes  = (Int32)Math.Ceiling((lastRewardsRefreshTime - LastDailyMissionRefresh).TotalDays);
			if( dailyMissionRefreshes <= 0 ) {
				return null;
			}
			// The timestamp advances before the capacity check, so refreshes missed while the
			// daily slots are full are not carried over.
			LastDailyMissionRefresh = lastRewardsRefreshTime;
			dailyMissionsModified = true;

			var numDailyMissions = DailyMissions?.Count ?? 0;
			var dailyMissionsCapacity = MaxDailyMissions - numDailyMissions;
			// Example: three refreshes owed with one mission held gives capacity 2, so two
			// missions are added.
			var numNewMissions   = Math.Min( dailyMissionRefreshes, dailyMissionsCapacity );
			if( numNewMissions <= 0 ) {
				return null;
			}

			var addedMissions = new List<SDailyMissionState>();
			for( var i = 0; i < numNewMissions; i++ ) {
				var mission = AddDailyMission( playerData.Level );
				if( mission == null ) {
					// A failed pick stops the loop, so the result can be shorter than
					// numNewMissions.
					break;
				}
				addedMissions.Add( mission.SerializeForClient() );
				SMetrics.Instance.BeginWrite( new SMetricsDailyMissionAdd( playerData.AccountId, mission.Guid ) );
			}

			return addedMissions;
		}

		/// <summary>
		/// Allows one reroll per rewards refresh period: LastReroll must be earlier than the latest
		/// refresh time, and it is only updated when a replacement is added.
		/// </summary>
		public XResult<SDailyMission> Reroll( GameSettings gameSettings, IPlayerData playerData, GUID missionGuid ) {
			var now       = DateTime.UtcNow;
			var refreshed = gameSettings.GetLastRewardsRefreshTime( now );
			SDailyMission newMission = null;
			if( LastReroll < refreshed ) {
				var existingMission = Get( missionGuid );
				if( existingMission != null ) {
					// Tags are collected before the old mission is removed, so the replacement
					// cannot be the same mission or share its exclusive tags.
					var exclusiveTags = GetExclusiveTags();
					Remove( existingMission );

					newMission =  AddDailyMission( playerData.Level, exclusiveTags );
					if( newMission != null ) {
						LastReroll = DateTime.UtcNow;
						SMetrics.Instance.BeginWrite( new SMetricsDailyMissionReroll( playerData.AccountId, missionGuid ) );
						SMetrics.Instance.BeginWrite( new SMetricsDailyMissionAdd   ( playerData.AccountId, newMission.Guid ) );
					} else {
						// The old mission has already been removed by this point, so a failed pick
						// leaves one fewer daily mission and the cooldown unused.
						return XResult<SDailyMission>.FromError( "InternalError" );
					}
				} else {
					Log.LogWarning("Failed to reroll mission guid {0} on {1}[{2}]: Not found", missionGuid, playerData.Name, playerData.AccountId);
					return XResult<SDailyMission>.FromError( "DailyMissionNotFound" );
				}
			} else {
				Log.LogWarning(	"Failed to reroll mission guid {0}: On cooldown. LastReroll: {1}."	, missionGuid, LastReroll );
				return XResult<SDailyMission>.FromError( "DailyMissionsRerollUnavailable" );
			}
			return XResult.FromResult( newMission );
		}

		private SDailyMission AddDailyMission( Int32 minLevel ) {
			return AddDailyMission( minLevel, GetExclusiveTags() );
		}

		/// <summary>
		/// Candidates are daily-type entries the player's level reaches, whose name is not in
		/// exclusiveTags and whose own tags do not overlap it; GetWeight is passed to the picker.
		/// </summary>
		private SDailyMission AddDailyMission( Int32 minLevel, HashSet<String> exclusiveTags ) {
			SDailyMission newMission = null;
			var picker = new Picker<DailyMissionData>( GetWeight );
			foreach( var mission in BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.ByGuid.Values ) {
				if( mission.Type != DailyMissionType.Daily ) {
					continue;
				}
				if ( minLevel < mission.MinLevel ) {
					continue;
				}
				if( exclusiveTags.Contains( mission.Name ) ) {
					continue;
				}
				if( mission.ExclusiveTags != null && mission.ExclusiveTags.Overlaps(exclusiveTags)  ) {
					continue;
				}
				picker.Add( mission );
			}
			// Only the low 32 bits of RollSeed seed the generator, and rng.seed is stored back
			// afterward so the next pick continues the sequence instead of repeating it.
			var rng = new Rng( (UInt32)RollSeed );
			var pickedMission = picker.Pick( rng );
			if( Log.Verify( pickedMission != null ) ) {
				newMission = AddMission( pickedMission.Guid );
			}
			// The seed is saved even when nothing was picked.
			RollSeed = rng.seed;
			return newMission;
		}


		/// <summary>
		/// Creates a mission of either type from the database. The duplicate check comes first so
		/// no orphan state record is appended; an unknown guid returns null without changing
		/// anything.
		/// </summary>
		public SDailyMission AddMission( GUID guid ) {
			{
				SDailyMission existingMission;
				if( GuidToDailyMissions.TryGetValue( guid, out existingMission) ) {
					Log.LogError($"Duplicate mission found in player mission collection. guid:{guid}; existing:{existingMission.ToString()};");
					return null;
				}
			}

			SDailyMission newMission = null;
			var dailyMissionData = BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.Get( guid );
			if( dailyMissionData != null ) {
				var newMissionState = new SDailyMissionState( guid );
				if( dailyMissionData.Type == DailyMissionType.Daily ) {
					// The state record is added before the wrapper is built, so the wrapper and
					// State share that object.
					BrisaTec.Util.XList.GetAndCreateIfNull( ref State.DailyMissions );
					State.DailyMissions.Add( newMissionState );
				} else {
					BrisaTec.Util.XList.GetAndCreateIfNull( ref State.BreadcrumbMissions );
					State.BreadcrumbMissions.Add( newMissionState );
				}
				newMission = new SDailyMission( this, newMissionState );
				addInternal( newMission );
			} else {
				Log.LogWarning( "Failed to find daily or breadcrumb mission guid: {0}", guid );
			}
			return newMission;
		}

		/// <summary>
		/// Lists incomplete missions whose condition context matches the match type; returns null
		/// rather than an empty list.
		/// </summary>
		public List<GUID> GetActiveDailyAndBreadcrumbMissionGuids( MatchType matchType ) {
			var guids = new List<GUID>();
			foreach( var mission in DailyAndBreadcrumbMissions ) {
				var data = BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.Get( mission.Guid );
				if( data != null ) {
					if( !mission.IsComplete && GameScript.MatchesConditionContext(matchType, data.ConditionContext )) {
						guids.Add( mission.Guid );
					}
				} else {
					Log.LogWarning( "Failed to find daily mission guid: {0}", mission.Guid );
				}
			}
			return ( guids.Count > 0 )
				? guids
				: null;
		}

		/// <summary>
		/// Every matching mission is advanced by value. The flags returned by IncrementProgress are
		/// not passed back, so callers get only the messages.
		/// </summary>
		public void OnGameEvent( ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, System.Object context, Int32 value ) {
			foreach( var mission in DailyAndBreadcrumbMissions ) {
				if( mission.MatchesContext( gameEvent, matchType, context ) ) {
					mission.IncrementProgress( ref updateMessages, value );
				}
			}
		}

		/// <summary>
		/// Returns the names and exclusive tags of all current daily missions; breadcrumb missions
		/// are not included, so they never block a daily pick.
		/// </summary>
		private HashSet<String> GetExclusiveTags() {
			HashSet<String> exclusiveTags = new HashSet<String>();
			if( DailyMissions != null ) {
				foreach( var mission in DailyMissions ) {
					exclusiveTags.Add( mission.Data.Name );
					if( mission.Data.ExclusiveTags != null ) {
						exclusiveTags.UnionWith( mission.Data.ExclusiveTags );
					}
				}
			}
			return exclusiveTags;
		}

		private static Int32 GetWeight( DailyMissionData data ) {
			return data.PickWeight;
		}

		/// <summary>
		/// Produces an independent copy for storage by cloning each state, skipping daily entries
		/// with an invalid guid. The daily list stays null if none remain, while a non-null
		/// breadcrumb list is copied even when empty.
		/// </summary>
		public SDailyMissionStateCollection ToPersistenceFormat() {
			var state = new SDailyMissionStateCollection();
			if( State.DailyMissions != null ) {
				foreach( var mission in State.DailyMissions ) {
					if( mission.Guid.IsValid ) {
						BrisaTec.Util.XList.GetAndCreateIfNull( ref state.DailyMissions ).Add( mission.Clone() );
					}
				}
			}
			if( State.BreadcrumbMissions != null ) {
				state.BreadcrumbMissions = new List<SDailyMissionState>();
				foreach( var mission in State.BreadcrumbMissions ) {
					state.BreadcrumbMissions.Add(mission.Clone());
				}
			}
			if( State.CompletedBreadcrumbMissions != null ) {
				state.CompletedBreadcrumbMissions = new List<GUID>( State.CompletedBreadcrumbMissions );
			}

			state.LastDailyMissionRefresh = State.LastDailyMissionRefresh;
			state.LastReroll              = State.LastReroll             ;
			state.RollSeed                = State.RollSeed               ;
			return state;
		}

		/// <summary>
		/// Client-side request for the next generation; it is sent only when a ClientController
		/// exists and IsMob is false.
		/// </summary>
		public static void RefreshDailyMissions() {
			if( !ClientController.IsInstantiated || ClientController.Instance.IsMob ) {
				return;
			}
			ClientController.Instance.Send( new DailyMissionGenerateNext_ClFe() );
		}
	}

	/// <summary>
	/// Live view of one mission: progress and completion read and write the shared
	/// SDailyMissionState, while Data is looked up from DailyMissionDatabase by guid and is null
	/// for an invalid guid.
	/// </summary>
	public class SDailyMission {
		private readonly SDailyMissionCollection Collection;
		internal readonly SDailyMissionState  State;
		private ILog  Log => Collection.Log;

		public GUID             Guid           => State.Guid;
		public DailyMissionData Data           { get; private set; }
		public bool             IsComplete     { get => State.IsComplete ; set => State.IsComplete  = value; }
		public bool             IsDaily        => Data.Type == DailyMissionType.Daily;
		public long             CurrentValue   { get => State.CurrentValue; set => State.CurrentValue  = value; }

		public SDailyMission( SDailyMissionCollection collection, SDailyMissionState state ) {
			Collection = collection;
			State = state;
			Data = ( state.Guid != GUID.Invalid )
				? BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.Get( state.Guid )
				: null;
		}

		/// <summary>
		/// Copies values into the existing state object, then looks Data up again in case the guid
		/// changed.
		/// </summary>
		public void SetValues( SDailyMissionState other ) {
			State.SetValues( other );
			Data = ( State.Guid != GUID.Invalid )
				? BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.Get( State.Guid )
				: null;
		}

		/// <summary>
		/// Only for CompleteMission-type missions whose trigger string parses as a guid: if that
		/// mission is already complete for the player, progress jumps to the threshold.
		/// </summary>
		public void RecheckCompletion(ref List<NetMessage> updateMessages, IPlayerData playerData) {
			if( Data.GameScriptEvent.HasFlags( GameScriptEvent.CompleteMission ) &&
				GUID.TryParse( Data.TriggerConditionEvalStr, out var missionGuid ) ) {
				if( playerData.MissionState.IsComplete( missionGuid ) ) {
					SetProgress( ref updateMessages, Data.Threshold );
					BrisaTec.Util.XList.GetAndCreateIfNull( ref updateMessages ).Add( new DailyMissionProgressUpdate_FeCl( this.Guid, this.CurrentValue, this.IsComplete ) );
				}
			}
		}

		public PersistenceTableAsFlags IncrementProgress(ref List<NetMessage> updateMessages, Int64 amount ) {
			return SetProgress( ref updateMessages, CurrentValue + amount );
		}

		/// <summary>
		/// Completion is set once the value reaches Data.Threshold and is not cleared by lower
		/// values. Example: threshold 5, value 4, increment 2 gives 6, marks the mission complete,
		/// queues an update, and returns the Player flag.
		/// </summary>
		public PersistenceTableAsFlags SetProgress( ref List<NetMessage> updateMessages, Int64 value ) {
			var changedTables = PersistenceTableAsFlags.None;

			var oldValue      = CurrentValue;
			var oldComplete   = IsComplete;
			CurrentValue = value;

			if( CurrentValue >= Data.Threshold ) {
				IsComplete = true;
				Collection.GameEventDispatcher.Fire( ref updateMessages, GameScriptEvent.CompleteDailyMission, MatchType.None, null, 1 );
			}

			// Messages and the Player flag are produced only when the value or completion actually
			// changed.
			if( oldValue != CurrentValue || oldComplete != IsComplete ) {
				BrisaTec.Util.XList.GetAndCreateIfNull( ref updateMessages ).Add( new DailyMissionProgressUpdate_FeCl( Guid, CurrentValue, IsComplete ) );
				changedTables |= PersistenceTableAsFlags.Player;
			}

			return changedTables;
		}

		/// <summary>
		/// Needs an overlapping event flag and a matching condition context. For CompleteMission
		/// events the context must be a GUID, and a non-empty trigger string must parse and equal
		/// it; an empty trigger string accepts any mission.
		/// </summary>
		public Boolean MatchesContext( GameScriptEventSet gameEvent, MatchType matchType, System.Object context ) {
			if( (Data.GameScriptEvent & gameEvent).HasAnyFlags
			&&  GameScript.MatchesConditionContext( matchType, Data.ConditionContext )) {
				if( gameEvent.HasFlags( GameScriptEvent.CompleteMission ) && !Log.Verify( context is GUID )) {
					return false;
				}
				if( gameEvent.HasFlags( GameScriptEvent.CompleteMission ) ) {
					var guid = (GUID)context;
					if( !String.IsNullOrEmpty( Data.TriggerConditionEvalStr ) ) {
						if( !GUID.TryParse( Data.TriggerConditionEvalStr, out var missionGuid ) ) {
							Log.LogWarning( "Failed to parse {0} as mission guid in daily mission: {1}[{2}]", Data.TriggerConditionEvalStr, Data.Name, Data.Guid );
							return false;
						}
						if( missionGuid != guid ) {
							return false;
						}
					}
				}
				return true;
			}
			return false;
		}

		public SDailyMissionState SerializeForClient() {
			return State.SerializeForClient();
		}

		public override string ToString() {
			return $"SDailyMission(guid:{Guid},isComplete:{IsComplete},value:{CurrentValue})";
		}
	}
}
