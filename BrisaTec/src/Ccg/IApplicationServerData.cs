/*
 * Interfaces through which server code reaches one player's saved state and the server's tuning
 * values. IPlayerData carries currencies, progress, daily bonus counters, collections, decks and
 * per-mode state. IServerSettings holds matchmaking windows and ranked limits and rewards, mostly
 * as int arrays. IServerSettingsHandle gives access to a settings object, and IServerPlayer takes
 * progress increments for daily missions and achievements keyed by GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Counters and timestamps have setters, while most collections and sub-states have only
    /// getters, so the objects themselves cannot be replaced through this interface. The
    /// dictionaries and BitSets near the end are the exception and can be reassigned.
    /// </summary>
    public interface IPlayerData
    {
        DBID AccountId { get; }
        string Name { get; }
        GameDifficulty Difficulty { get; }
        GUID Portrait { get; }
        int Level { get; set; }
        int Experience { get; set; }
        int Maat { get; set; }
        int Karma { get; set; }
        Ranking Ranking { get; set; }
        void OnUpdateRanking();
        int Gold { get; set; }
        int Premium { get; set; }
        int Emblems { get; set; }
        int Essence { get; set; }
        DBID CurrentDeck { get; }
        /// <summary>
        /// Stored as a bit set, so set and clear single PlayerDataStatusFlags with | and &amp; ~ so
        /// the other bits survive.
        /// </summary>
        PlayerDataStatusFlags Flags { get; set; }
        HashSet<GUID> PlayerModifiers { get; }
        ulong WeeklyChestSeed { get; set; }
        DateTime WeeklyChestLastOpen { get; set; }
        DateTime WeeklyChestEnergyTimestamp { get; set; }
        SHints Hints { get; }
        DateTime LastBonusRefreshTime { get; set; }
        int PveBonusEarnedToday { get; set; }
        int PvpBonusEarnedToday { get; set; }
        int PersistentBonusEarnedToday { get; set; }
        int PersistentBonus { get; set; }
        int DailyWins { get; set; }
        Inventory Inventory { get; }
        GauntletState GauntletState { get; }
        ArenaState ArenaState { get; }
        MissionState MissionState { get; }
        ICardCollection Collection { get; }
        SStoreWeeklyChest StoreWeeklyChest { get; }
        IDeckList Decklist { get; }
        IDictionary<DBID, DbDeck> Decks { get; }
        SDailyMissionCollection DailyMissionCollection { get; }
        PlayStats PlayStats { get; }
        PlayerSurvey PlayerSurvey { get; }
        HashSet<GUID> UnlockedPlayerPortraits { get; }
        HashSet<GUID> UnlockedCardbacks { get; }
        MatchHistory MatchHistory { get; }
        Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData { get; set; }
        Dictionary<int, ulong> PuzzleProgress { get; set; }
        BitSet ClaimedLevelRewards { get; set; }
        BitSet ClaimedMaatRewards { get; set; }
        void UpdateCardCompletion();
        Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData { get; set; }
    }

    /// <summary>
    /// The array settings carry no length in the interface, so code indexing them must stay inside
    /// each actual array.
    /// </summary>
    public interface IServerSettings
    {
        GameSettings GameSettings { get; }
        int SpecialBoosterChance { get; }
        int[] WildCardBoosterChance { get; }
        /// <summary>
        /// A single number, while the other queue times are arrays.
        /// </summary>
        int QueueTimetoMatchDisallowPlayerSec { get; }
        int[] QueueTimeToMatchAllowMobsSec { get; }
        int[] MatchMakerWindowAllowMobMidRP { get; }
        int[] MatchMakerWindowAllowMobMidMMR { get; }
        int[] MatchMakerWindowAllowMobFullRP { get; }
        int[] MatchMakerWindowAllowMobFullMMR { get; }
        int[] QueueTimeToMatchDisallowMobsSec { get; }
        int[] MatchMakerWindowDisallowMobMidRP { get; }
        int[] MatchMakerWindowDisallowMobMidMMR { get; }
        int[] MatchMakerWindowDisallowMobFullRP { get; }
        int[] MatchMakerWindowDisallowMobFullMMR { get; }
        int RankedEven { get; }
        int MmrEven { get; }
        int[] RankedLimitRP { get; }
        int[] RankedLimitMMR { get; }
        int[] RankedRewardWinVsAi { get; }
        int[] RankedRewardLossVsAi { get; }
        int[] RankedRewardWinVsEven { get; }
        int[] RankedRewardLossVsEven { get; }
        int[] RankedRewardWinVsLower { get; }
        int[] RankedRewardLossVsLower { get; }
        int[] RankedRewardWinVsHigher { get; }
        int[] RankedRewardLossVsHigher { get; }
        int NewAccountBonusPool { get; }
    }

    public interface IServerSettingsHandle
    {
        IServerSettings ServerSettings { get; }
    }

    public interface IServerPlayer
    {
        /// <summary>
        /// Both take the GUID of the mission or achievement and a long amount to add to its
        /// progress.
        /// </summary>
        void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount);
        void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount);
    }
}
