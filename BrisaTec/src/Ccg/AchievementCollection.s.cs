/*
 * Tracks a player's achievement progress by identifier, using one SAchievementState per
 * achievement that pairs a mutable AchievementState record with its AchievementSpec from the
 * achievement database. SAchievementCollection feeds game events into the progress of active
 * achievements, turns completed but unclaimed levels into currency rewards, and outputs only
 * records with progress, sorted by identifier. CAchievementCollection builds the same map and
 * applies incoming progress-update messages. Both constructors take the supplied records first and
 * then add a zero-progress record for every database achievement still missing, so the database is
 * read during construction.
 */
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class SAchievementCollection
    {
        private readonly Dictionary<GUID, SAchievementState> guidToAchievementStates = new Dictionary<GUID, SAchievementState>();

        public SAchievementCollection(List<AchievementState> achievementStateCollection)
        {
            guidToAchievementStates.Clear();

            // setup the progress on the achievements the user has undertaken
            foreach (AchievementState achievementState in achievementStateCollection)
            {
                // Dictionary.Add throws if the supplied list holds the same identifier twice.
                guidToAchievementStates.Add(achievementState.Guid, new SAchievementState(achievementState.Clone()));
            }

            // add the remaining active achievements at zero progress
            foreach (AchievementSpec achievementSpec in MTSingleton<AchievementDatabase>.Instance.ByGuid.Values)
            {
                if (!guidToAchievementStates.ContainsKey(achievementSpec.Guid))
                {
                    // Fills the gaps, so after construction every achievement in the database has
                    // a record, even one the player has never touched.
                    guidToAchievementStates.Add(achievementSpec.Guid, new SAchievementState(new AchievementState(achievementSpec.Guid)));
                }
            }
        }

        public IEnumerable<SAchievementState> Achievements
        {
            get
            {
                // Dictionary enumeration order is not defined, so callers must not rely on the
                // order of this sequence.
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    yield return achievementState;
                }
            }
        }

        public IEnumerable<SAchievementState> ActiveAchievements
        {
            get
            {
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    // An achievement stays active until its completed level count reaches the
                    // spec's LevelCount.
                    if (!achievementState.IsComplete)
                    {
                        yield return achievementState;
                    }
                }
            }
        }

        public IEnumerable<GUID> AchievementGuids
        {
            get
            {
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    yield return achievementState.Guid;
                }
            }
        }

        public IEnumerable<GUID> ActiveAchievementGuids
        {
            get
            {
                foreach (SAchievementState achievementState in ActiveAchievements)
                {
                    yield return achievementState.Guid;
                }
            }
        }

        /// <summary>
        /// Collects active achievements whose condition context accepts the given match type.
        /// </summary>
        public List<GUID> GetActiveAchievements(MatchType matchType)
        {
            List<GUID> achievementGuids = new List<GUID>();
            foreach (SAchievementState achievementState in ActiveAchievements)
            {
                if ((achievementState.AchievementSpec != null) && GameScript.MatchesConditionContext(matchType, achievementState.AchievementSpec.ConditionContext))
                {
                    achievementGuids.Add(achievementState.Guid);
                }
            }

            // Returns null rather than an empty list when nothing matches, so callers must check
            // for null.
            if (achievementGuids.Count > 0)
            {
                return achievementGuids;
            }
            else
            {
                return null;
            }
        }

        public SAchievementState Get(GUID achievementGuid)
        {
            SAchievementState achievementState;
            // An unknown identifier leaves the out value null, which is what the caller gets back.
            guidToAchievementStates.TryGetValue(achievementGuid, out achievementState);
            return achievementState;
        }

        public bool HasUnclaimedRewards
        {
            get
            {
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    // For example, LevelCompleted 3 with RewardClaimed 1 means two levels still
                    // have rewards pending, so the property returns true.
                    if (achievementState.RewardClaimed < achievementState.LevelCompleted)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        // the achievements are in an unordered data structure so we need to sort before persisting
        public List<AchievementState> ToPersistenceFormat()
        {
            List<AchievementState> achievementStateCollection = new List<AchievementState>();
            // only add achievements with progress to the persistence format: this saves space in permanent record
            foreach (SAchievementState achievementState in guidToAchievementStates.Values)
            {
                // Records with zero progress are left out. Missing records are recreated at zero
                // by the constructor, so dropping them loses nothing.
                if (achievementState.HasProgress)
                {
                    // Adds the stored record object itself, whereas SerializeForClient adds the
                    // result of Clone().
                    achievementStateCollection.Add(achievementState.AchievementState);
                }
            }

            // Sorting by identifier gives the same output order whatever order the dictionary
            // enumerates in.
            achievementStateCollection.Sort(compareStates);
            return achievementStateCollection;
        }

        // the achievements are in an unordered data structure so we need to sort before serializing to client
        public List<AchievementState> SerializeForClient()
        {
            List<AchievementState> achievementStateCollection = new List<AchievementState>();
            // only add achievements with progress
            foreach (SAchievementState achievementState in guidToAchievementStates.Values)
            {
                if (achievementState.HasProgress)
                {
                    achievementStateCollection.Add(achievementState.AchievementState.Clone());
                }
            }

            achievementStateCollection.Sort(compareStates);
            return achievementStateCollection;
        }

        private static int compareStates(AchievementState a, AchievementState b)
        {
            return a.Guid.CompareTo(b.Guid);
        }

        /// <summary>
        /// Updates every active, enabled achievement whose event flags overlap gameEvent and whose
        /// condition context accepts matchType. Each one is passed value to aggregate.
        /// updateMessages is created only when at least one achievement reports a change, so it can
        /// remain null after the call.
        /// </summary>
        public void OnGameEvent(ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value)
        {
            foreach (SAchievementState achievementState in ActiveAchievements)
            {
                if ((achievementState.AchievementSpec != null) && achievementState.AchievementSpec.Enabled)
                {
                    // The flag sets are intersected, so the achievement is skipped unless it
                    // listens for at least one of the events raised.
                    if (!(achievementState.AchievementSpec.GameScriptEvent & gameEvent).HasAnyFlags)
                    {
                        continue;
                    }

                    AchievementProgressUpdate_FeCl progressUpdate;
                    if (!GameScript.MatchesConditionContext(matchType, achievementState.AchievementSpec.ConditionContext))
                    {
                        continue;
                    }

                    progressUpdate = achievementState.UpdateProgress(value);
                    if (progressUpdate != null)
                    {
                        if (updateMessages == null)
                        {
                            updateMessages = new List<NetMessage>();
                        }

                        updateMessages.Add(progressUpdate);
                    }
                }
            }
        }

        /// <summary>
        /// Claims one level's reward per call, always the oldest unclaimed level. On every failure
        /// it returns None with both clientErrorKey and errorLog set and changes no state. On
        /// success both are null, RewardClaimed goes up by one, and the result combines the Player
        /// flag with the flags returned by rewardsController.Apply.
        /// </summary>
        public PersistenceTableAsFlags TryClaimAchievement(IPlayerData playerData, GUID guid,
            SRewardsController rewardsController, ref List<NetMessage> updateMessages, out string clientErrorKey, out string errorLog)
        {
            if(!XDebug.Verify(rewardsController != null))
            {
                clientErrorKey = "InternalError";
                errorLog = string.Format("Null rewards controller in TryClaimAchievement: {0} on account: {1}", guid, playerData.AccountId);
                return PersistenceTableAsFlags.None;
            }

            SAchievementState achievementState = Get(guid);
            if (achievementState == null)
            {
                // The log lists every identifier in the collection so that a missing one can be
                // compared against them.
                string achievementGuidsAsStrings = string.Join(", ", AchievementGuids);
                clientErrorKey = "AchievementNotFound";
                errorLog = string.Format("Failed to find achievement guid: {0} on account: {1} for claiming reward.",guid,playerData.AccountId)
                            + " Available achievement guids: " + achievementGuidsAsStrings + ";";
                return PersistenceTableAsFlags.None;
            }

            if ((achievementState.AchievementSpec == null) || !achievementState.AchievementSpec.Enabled)
            {
                clientErrorKey = "AchievementNotFound";
                errorLog = string.Format("Failed to claim disabled or invalid achievement guid: {0} on acccount: {1}",guid, playerData.AccountId);
                return PersistenceTableAsFlags.None;
            }

            // For example, RewardClaimed 2 with LevelCompleted 2 means every completed level has
            // already been paid out.
            if (achievementState.AchievementState.RewardClaimed >= achievementState.AchievementState.LevelCompleted)
            {
                clientErrorKey = "AchievementRewardClaimed";
                errorLog = string.Format("Cannot claim reward for achievement: {0} on account: {1} because ", guid, playerData.AccountId)
                                + string.Format("levelClaimed: {0} >= levelCompleted: {1}", achievementState.AchievementState.RewardClaimed, 
                                achievementState.AchievementState.LevelCompleted);
                return PersistenceTableAsFlags.None;
            }

            // Guards the index used just below, so that RewardClaimed must point inside the spec's
            // Levels array.
            if ((achievementState.AchievementSpec.Levels == null) || 
                (achievementState.AchievementState.RewardClaimed >= achievementState.AchievementSpec.Levels.Length))
            {
                clientErrorKey = "InternalError";
                errorLog = string.Format("Invalid achievement level for achievement: {0} on acccount: {1}", guid, playerData.AccountId);
                return PersistenceTableAsFlags.None;
            }

            // RewardClaimed counts the levels already paid, so it also indexes the next one: 0
            // selects Levels[0], the first level's reward.
            AchievementLevelSpec achievementLevel = achievementState.AchievementSpec.Levels[achievementState.AchievementState.RewardClaimed];

            // apply changes to player data and rewards controller
            Rewards rewards = new Rewards();
            // Mythril is credited through AddPremium. Any other currency rejects the claim before
            // the claimed count changes.
            switch (achievementLevel.RewardCurrency)
            {
                case Currency.Gold:
                    rewards.AddGold(achievementLevel.RewardAmount);
                    break;
                case Currency.Mythril:
                    rewards.AddPremium(achievementLevel.RewardAmount);
                    break;
                case Currency.Essence:
                    rewards.AddEssence(achievementLevel.RewardAmount);
                    break;
                default:
                    clientErrorKey = "InternalError";
                    errorLog = string.Format("Unexpected reward currency for achievement: {0} on acccount: {1}", guid, playerData.AccountId);
                    return PersistenceTableAsFlags.None;
            }

            clientErrorKey = null;
            errorLog = null;
            // Incremented before the message and the reward reason are built, so both carry the
            // new count. Claiming the first level produces the reason "Achievement_<guid>_1".
            achievementState.AchievementState.RewardClaimed++;

            // inject the current level progress onto the reply
            XList.GetAndCreateIfNull(ref updateMessages).Add(new AchievementProgressUpdate_FeCl(guid, achievementState.AchievementState.Progress,
                achievementState.AchievementState.LevelCompleted, achievementState.AchievementState.RewardClaimed));

            return PersistenceTableAsFlags.Player | rewardsController.Apply(rewards, ref updateMessages, MatchType.None, string.Format("Achievement_{0}_{1}", guid, achievementState.AchievementState.RewardClaimed));
        }

        /// <summary>
        /// Expects a known identifier, because Get returns null for an unknown one and
        /// UpdateProgress is then called on it.
        /// </summary>
        private AchievementProgressUpdate_FeCl UpdateProgress(GUID achievementGuid, long value)
        {
            return Get(achievementGuid).UpdateProgress(value);
        }

        /// <summary>
        /// Replaces the record's progress, completed level and claimed count with the message's
        /// values rather than merging them. Returns false, with nothing changed, when the
        /// identifier is unknown or its record is missing.
        /// </summary>
        public bool HandleAchievementProgressUpdate(AchievementProgressUpdate_FeCl message)
        {            
            SAchievementState achievementState = Get(message.AchievementGuid);
            if (achievementState == null)
            {
                return false;
            }

            if(!XDebug.Verify(achievementState.AchievementState != null))
            {
                return false;
            }

            achievementState.AchievementState.Progress = message.Progress;
            achievementState.AchievementState.LevelCompleted = message.Level;
            achievementState.AchievementState.RewardClaimed = message.Reward;
            // Refreshes the achievement panel only when one already exists, so this works without
            // the panel.
            if (AchievementPanel.IsInstantiated)
            {
                AchievementPanel.Instance.UpdateProgress(message.AchievementGuid);
            }

            return true;
        }
    }

    /// <summary>
    /// Builds the same identifier-to-state map as SAchievementCollection but has no event handling,
    /// claiming or persistence. Its records change only through HandleAchievementProgressUpdate.
    /// </summary>
    public class CAchievementCollection
    {
        private readonly Dictionary<GUID, SAchievementState> guidToAchievementStates = new Dictionary<GUID, SAchievementState>();

        public CAchievementCollection(List<AchievementState> achievementStateCollection)
        {
            guidToAchievementStates.Clear();

            // setup the progress on the achievements the user has undertaken
            foreach (AchievementState achievementState in achievementStateCollection)
            {
                // As in the server collection, a duplicate identifier in the supplied list makes
                // Dictionary.Add throw.
                guidToAchievementStates.Add(achievementState.Guid, new SAchievementState(achievementState.Clone()));
            }

            // add the remaining active achievements at zero progress
            foreach (AchievementSpec achievementSpec in MTSingleton<AchievementDatabase>.Instance.ByGuid.Values)
            {
                if (!guidToAchievementStates.ContainsKey(achievementSpec.Guid))
                {
                    guidToAchievementStates.Add(achievementSpec.Guid, new SAchievementState(new AchievementState(achievementSpec.Guid)));
                }
            }
        }

        public IEnumerable<SAchievementState> Achievements
        {
            get
            {
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    yield return achievementState;
                }
            }
        }

        public IEnumerable<SAchievementState> ActiveAchievements
        {
            get
            {
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    if (!achievementState.IsComplete)
                    {
                        yield return achievementState;
                    }
                }
            }
        }

        public IEnumerable<GUID> AchievementGuids
        {
            get
            {
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    yield return achievementState.Guid;
                }
            }
        }

        public IEnumerable<GUID> ActiveAchievementGuids
        {
            get
            {
                foreach (SAchievementState achievementState in ActiveAchievements)
                {
                    yield return achievementState.Guid;
                }
            }
        }

        public List<GUID> GetActiveAchievements(MatchType matchType)
        {
            List<GUID> achievementGuids = new List<GUID>();
            foreach (SAchievementState achievementState in ActiveAchievements)
            {
                if ((achievementState.AchievementSpec != null) && GameScript.MatchesConditionContext(matchType, achievementState.AchievementSpec.ConditionContext))
                {
                    achievementGuids.Add(achievementState.Guid);
                }
            }

            // Returns null rather than an empty list when no active achievement matches.
            if (achievementGuids.Count > 0)
            {
                return achievementGuids;
            }
            else
            {
                return null;
            }
        }

        public SAchievementState Get(GUID achievementGuid)
        {
            SAchievementState achievementState;
            guidToAchievementStates.TryGetValue(achievementGuid, out achievementState);
            return achievementState;
        }

        public bool HasUnclaimedRewards
        {
            get
            {
                foreach (SAchievementState achievementState in guidToAchievementStates.Values)
                {
                    // True as soon as any achievement has completed more levels than it has
                    // claimed rewards for.
                    if (achievementState.RewardClaimed < achievementState.LevelCompleted)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private static int compareStates(AchievementState a, AchievementState b)
        {
            return a.Guid.CompareTo(b.Guid);
        }

        public bool HandleAchievementProgressUpdate(AchievementProgressUpdate_FeCl message)
        {            
            SAchievementState achievementState = Get(message.AchievementGuid);
            if (achievementState == null)
            {
                return false;
            }

            if(!XDebug.Verify(achievementState.AchievementState != null))
            {
                return false;
            }

            // The message's three values overwrite the stored ones, so the last message received
            // wins.
            achievementState.AchievementState.Progress = message.Progress;
            achievementState.AchievementState.LevelCompleted = message.Level;
            achievementState.AchievementState.RewardClaimed = message.Reward;
            if (AchievementPanel.IsInstantiated)
            {
                AchievementPanel.Instance.UpdateProgress(message.AchievementGuid);
            }

            return true;
        }
    }

    /// <summary>
    /// Pairs an achievement record with the spec looked up when it is built. The spec is null when
    /// the database has no entry for the record's identifier, because the lookup logs a warning and
    /// returns null.
    /// </summary>
    public class SAchievementState
    {
        public readonly AchievementState AchievementState;
        public readonly AchievementSpec AchievementSpec;

        public GUID Guid { get { return AchievementState.Guid; } }
        public long Progress { get { return AchievementState.Progress; } }
        /// <summary>
        /// Only positive progress counts, so a record at zero or below is treated as untouched.
        /// </summary>
        public bool HasProgress { get { return Progress > 0;} }
        public bool IsComplete { get { return AchievementState.LevelCompleted >= AchievementSpec.LevelCount; } }
        public int RewardClaimed { get { return AchievementState.RewardClaimed; } }
        public int LevelCompleted { get { return AchievementState.LevelCompleted; } }
        /// <summary>
        /// Also true when no level has been completed yet, since 0 &gt;= 0.
        /// </summary>
        public bool Claimed { get { return AchievementState.RewardClaimed >= AchievementState.LevelCompleted; } }

        public SAchievementState(AchievementState achievementState)
        {
            AchievementState = achievementState;
            AchievementSpec = MTSingleton<AchievementDatabase>.Instance.Get(Guid);
        }

        /// <summary>
        /// Aggregates a new value into progress, then advances LevelCompleted past every threshold
        /// the progress now reaches, possibly several levels in one call. With thresholds 10, 50
        /// and 100, a Sum of 60 onto 0 moves LevelCompleted from 0 to 2 and stops at 100. Returns a
        /// message only when progress changed, and returns null without touching anything for a
        /// disabled spec.
        /// </summary>
        public AchievementProgressUpdate_FeCl UpdateProgress(long value)
        {
            AchievementProgressUpdate_FeCl progressUpdate = null;

            // skip updating if not active
            if (AchievementSpec.Enabled)
            {
                long initialProgress = AchievementState.Progress;

                bool progressAggregationCompleted = false;
                switch (AchievementSpec.AggregationMethod)
                {
                    case AchievementAggregationMethod.Sum:
                        AchievementState.Progress += value;
                        break;
                    case AchievementAggregationMethod.Max:
                        // Max keeps the best single value. A smaller value leaves progress
                        // unchanged, so no message is produced.
                        AchievementState.Progress = XMath.Max(AchievementState.Progress, value);
                        break;
                    default:
                        // An unknown aggregation method fails the verification and leaves progress
                        // unchanged.
                        XDebug.Verify(false, "Unhandled AchievementAggregationMethod: {0}", AchievementSpec.AggregationMethod);
                        break;
                }

                while (!progressAggregationCompleted)
                {
                    // Stops after the last level or at the first threshold not yet reached.
                    if (AchievementState.LevelCompleted < AchievementSpec.Levels.Length)
                    {
                        if (AchievementState.Progress >= AchievementSpec.Levels[AchievementState.LevelCompleted].Threshold)
                        {
                            AchievementState.LevelCompleted++;
                        }
                        else
                        {
                            progressAggregationCompleted = true;
                        }
                    }
                    else
                    {
                        progressAggregationCompleted = true;
                    }
                }

                if (AchievementState.Progress != initialProgress)
                {
                    // progress was updated: need to update server and client
                    progressUpdate = new AchievementProgressUpdate_FeCl(Guid, AchievementState.Progress, AchievementState.LevelCompleted, AchievementState.RewardClaimed);
                }
            }

            return progressUpdate;
        }

        public bool IsLevelComplete(int level)
        {
            // For example, LevelCompleted 2 returns true for levels 1 and 2 and false for level 3.
            return AchievementState.LevelCompleted >= level;
        }
    }
}
