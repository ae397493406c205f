/*
 * Holds the client's session state: connection state with change notification, accessors over the
 * player data, preferences kept in Unity PlayerPrefs, match-queue data, and outbound message
 * sending. Writes to gauntlet, arena, trials, status flags and saved games go to playerData and
 * also to LocalPlayerSave, so the two copies stay aligned. Send serializes each message once;
 * while logged in or reconnecting it stores the message in a reliable buffer, and it only
 * transmits directly when not reconnecting. ApplicationInitialize runs once to create the
 * singleton and set up its subsystems, and the Unity pause, focus, quit and destroy callbacks
 * handle reconnection, modal focus state, story notifications and connection disposal.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using UnityEngine;
    using UnityEngine.Networking;
    using UnityEngine.SceneManagement;

    [Serializable]
    public partial class ClientController : GlobalSingleton<ClientController>
    {
        private const string LoginOnDiskKey       = "LoginOnDisk";
        private const string LoginOnDiskFile      = "/LoginOnDisk.dat";
        private const string ServerAddressKey     = "ServerAddress";
        private const string LoginInfoKey         = "LoginInfo";
        /// <summary>
        /// Compared in OnApplicationPause against the difference between two XTime.Milliseconds
        /// readings; a pause longer than 120000 of those units reboots the connection on resume.
        /// </summary>
        private const long   ReconnectExpiry      = 120000L;
        private const string ClosedCaptionKey     = "ClosedCaption";

        private ulong ReconnectToken;
        /// <summary>
        /// Assigned in Start; until Start runs it is null, so IsMainThread returns false on every
        /// thread.
        /// </summary>
        private static Thread MainThread;

        public bool IsMobile => false;

        /* NETWORK SERVER REQUEST DATA */
        public event Action<ConnectionState, ConnectionState> ConnectionStateChangedEvent;
        public string ServerAddress { get; private set; }
        public bool RememberMe { get; set; }

        private ConnectionState connectionState;
        public ConnectionState ConnectionState
        {
            get
            {
                return connectionState;
            }

            private set
            {
                // Assigning the current value does nothing, so subscribers only hear about real
                // transitions.
                if (value != connectionState)
                {
                    var oldState = connectionState;
                    connectionState = value;
                    // Arguments go new state first, then old state; handlers that swap them will
                    // read transitions backwards.
                    if (ConnectionStateChangedEvent != null)
                        ConnectionStateChangedEvent(value, oldState);
                }
            }
        }

        private bool isHelloResponseReceived;

        private GameState gameState;

        public Action OnDisconnect;

        public Action<ReconnectResponseMessage> OnReconnectSuccess;
        public Action<string> OnReconnectFailed;

        private CrucibleState crucibleState;

        public int GameSyncCounter { get; private set; }

        public int PuzzleStartTurn { get; set; }

        public bool HasStartedStory001ImmediatelyOnLogin { get; set; }

        public SRewardsController StandAloneRewardsController;

        private bool initialized;

        /// <summary>
        /// Together with ApplicationPauseTime this measures how long the app was suspended; a pause
        /// time of 0 means no pause is recorded.
        /// </summary>
        public long ApplicationResumeTime;
        public long ApplicationPauseTime;

        public SStoreWeeklyChest SStoreWeeklyChest { get; private set; }

        public HashSet<MatchType> DisabledMatchTypes { get; private set; }

        public long LastReportedPlayerCount;

        private SeasonInfo seasonInfo;

        private string disabledMatchTypeStr;

        private static bool applicationInitialized;

        private Coroutine TryCancelStoryNotificationCoroutine;

        private SceneNode currentScene;

        public SceneNode CurrentScene { get { return currentScene; } }

        private GameSettingsHandleSimple GameSettingsHandleInternal;
        public GUID LoginNotificationGuid;

        public ChatFilter ChatFilter { get; private set; }

        private Queue<GameActionMessage_FeCl> pregameActionQueue;

        private PaymentHandler paymentHandler;
        public PaymentHandler PaymentHandler
        {
            get { return paymentHandler; }
            private set { paymentHandler = value; }
        }

        /// <summary>
        /// Excluded from serialization even though the controller itself is marked Serializable.
        /// </summary>
        [NonSerialized]
        private PlayerSaveData localPlayerSave;

        private LoginParameters loginParams;

        private Coroutine matchMakingNotificationCoroutine;

        private float currentGameEventThrottle;
        private float lastGameEventThrottle;

        public GameSettings GameSettings
        {
            get
            {
                // Returns null rather than throwing when no settings handle is assigned, so
                // callers must null-check the result.
                if (GameSettingsHandle == null)
                    return null;
                return GameSettingsHandle.GameSettings;
            }
        }

        public IGameSettingsHandle GameSettingsHandle { get { return GameSettingsHandleInternal; } }

        public TimeSpan ServerTimeDelta { get; private set; }

        /// <summary>
        /// Shifts local UTC by the stored offset; with a delta of +5 seconds, a local time of
        /// 12:00:00 reads as 12:00:05.
        /// </summary>
        public DateTime ServerTimeUtc { get { return DateTime.UtcNow + ServerTimeDelta; } }

        public PlayerData PlayerData { get { return playerData; } }

        /// <summary>
        /// This and the following pass-through properties read playerData without a null check, so
        /// they require it to be assigned; the Has* and InProgress* members check for null instead.
        /// </summary>
        public DBID AccountId =>
                playerData.AccountId;

        public string PlayerName =>
                playerData.Name;

        public GUID Portrait =>
                playerData.Portrait;

        public GameDifficulty Difficulty =>
                playerData.Difficulty;

        public int PlayerLevel
        {
            get
            {
                return playerData.Level;
            }
            set
            {
                playerData.Level = value;
            }
        }

        public int Experience
        {
            get
            {
                return playerData.Experience;
            }
            set
            {
                playerData.Experience = value;
            }
        }

        public int Maat
        {
            get
            {
                return playerData.Maat;
            }
            set
            {
                playerData.Maat = value;
            }
        }

        public int MaatIndex
        {
            get
            {
                return MTSingleton<WorldDatabase>.Instance.GetPlayerMaatIndex(playerData.Maat);
            }
        }

        public Ranking Ranking => playerData.Ranking;
        public event EventHandler RankingUpdated;

        public int Gold => playerData.Gold;
        public int Mythril => playerData.Premium;
        public int Essence => playerData.Essence;

        /// <summary>
        /// A level of 0 is taken to mean no player data has been loaded yet; refreshDailyRewards
        /// relies on this check.
        /// </summary>
        public bool HasPlayerData =>
                playerData.Level != 0;

        public bool HasCollection => playerData.Collection != null;

        public CardList Collection => playerData.Collection;

        public int CardsInCollection
        {
            get
            {
                return playerData.CardsInCollection;
            }
        }

        public bool HasDecklist =>
                playerData.DeckList != null;

        public List<DeckDigest> DeckDigests =>
                playerData.GetDeckDigests();

        public DeckDigest EquippedDigest =>
                playerData.EquippedDigest;

        public DeckList DeckList =>
                playerData.DeckList;

        public DBID LastEditedDeck
        {
            get;
            set;
        }

        public bool HasRelics =>
                playerData.PlayerModifiers != null;

        public HashSet<GUID> UnlockedRelics =>
                playerData.PlayerModifiers;

        public Deck GetDeck(DBID deckId)
        {
            return playerData.GetDeck(deckId);
        }

        public bool HasInventory =>
                playerData.Inventory != null;

        public Inventory Inventory =>
                playerData.Inventory;
                
        public bool HasMissionState
        {
            // Null-safe, so it can be called before player data exists; MissionState below is not.
            get { return playerData != null && playerData.Missions != null; }
        }

        public MissionState MissionState { get { return playerData.Missions; } }

        public bool HasGauntletState
        {
            get { return playerData != null && playerData.GauntletState != null; }
        }

        public bool GauntletInProgress
        {
            get { return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.GauntletInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.GauntletInProgress, value); }
        }

        public GauntletState GauntletState
        {
            get { return playerData.GauntletState; }
            // Writes the state to playerData and, when a local save exists, to the save too;
            // ArenaState and Trials follow the same pattern.
            set
            {
                playerData.GauntletState = value;
                if (LocalPlayerSave != null)
                    LocalPlayerSave.GauntletState = value;
            }
        }

        public bool HasArenaState
        {
            get { return playerData != null && playerData.ArenaState != null; }
        }

        public bool ArenaInProgress
        {
            get { return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.ArenaInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.ArenaInProgress, value); }
        }

        public ArenaState ArenaState
        {
            get { return playerData.ArenaState; }
            set
            {
                playerData.ArenaState = value;
                if (LocalPlayerSave != null)
                    LocalPlayerSave.ArenaState = value;
            }
        }

        public bool HasTrialsState
        {
            get { return playerData != null && playerData.Trials != null; }
        }

        public bool TrialsInProgress
        {
            get { return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.TrialsInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.TrialsInProgress, value); }
        }

        public Trials Trials
        {
            get { return playerData.Trials; }
            set
            {
                playerData.Trials = value;
                if (LocalPlayerSave != null)
                    LocalPlayerSave.Trials = value;
            }
        }

        public bool PuzzleGameInProgress
        {
            get { return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.PuzzleGameInProgress, value); }
        }

        public bool StoryGameInProgress
        {
            get { return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.StoryGameInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.StoryGameInProgress, value); }
        }

        public bool BrawlGameInProgress
        {
            get { return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.BrawlGameInProgress); }
            set { SetPlayerDataFlag(PlayerDataStatusFlags.BrawlGameInProgress, value); }
        }

        public SGame SavedGameState
        {
            get { return playerData.SavedGameState; }
            set
            {
                // The chained assignment stores the same value in both places; unlike
                // GauntletState there is no null check, so LocalPlayerSave must be assigned before
                // this setter is used, as it must for the two setters below.
                playerData.SavedGameState =
                    LocalPlayerSave.SavedGameState = value;
            }
        }

        public SGame SavedPuzzleState
        {
            get { return playerData.SavedPuzzleState; }
            set
            {
                playerData.SavedPuzzleState =
                    LocalPlayerSave.SavedPuzzleState = value;
            }
        }

        public GameHistory SavedGameHistory
        {
            get { return playerData.SavedGameHistory; }
            set
            {
                playerData.SavedGameHistory =
                    LocalPlayerSave.SavedGameHistory = value;
            }
        }

        public bool HasDailyMissionCollection { get { return DailyMissionCollection != null; } }
        public CDailyMissionCollection DailyMissionCollection { get; set; }
        public CAchievementCollection AchievementCollection { get; set; }

        public ClientSocial Social { get; private set; }

        public GUID InProgressGuid
        {
            get
            {
                // Yields GUID.Invalid instead of throwing when there is no player data.
                if (playerData == null)
                    return GUID.Invalid;
                return playerData.InProgressGuid;
            }
        }

        public GUID InProgressPuzzleGuid
        {
            get
            {
                if (playerData == null)
                    return GUID.Invalid;
                return playerData.InProgressPuzzleGuid;
            }
        }

        public string LoginAlert { get; private set; }
        public event EventHandler LoginAlertChanged;
        public TitleTextPair ServerAnnouncement { get; private set; }
        public event EventHandler ServerAnnouncementChanged;

        public MatchHistory MatchHistory => playerData.MatchHistory;

        public Dictionary<int, ulong> PuzzleProgress =>
                playerData.PuzzleProgress;

        public BitSet ClaimedLevelRewards =>
                playerData.ClaimedLevelRewards;

        public BitSet ClaimedMaatRewards =>
                playerData.ClaimedMaatRewards;
                
        public uint LastViewedDailyMissions { get; set; }

        public Rng CreateRng()
        {
            return new Rng(Rng.GenerateUint(100000));
        }

        public SHints SHints { get { return playerData.Hints; } }

        public int CurrentSeason { get; private set; }
        public uint SeasonInfoSequenceId { get; private set; }

        public float LookingForMatchTime { get; set; }

        public event EventHandler GuestAccountRegistrationStatusChanged;

        public DBID PracticeDeckId
        {
            get
            {
                return playerData.PracticeDeckId;
            }
            set
            {
                playerData.PracticeDeckId = value;
            }
        }

        public static IPlayerData IPlayerData => ClientController.Instance.PlayerData;

        public static IServerSettings IServerSettings => StandaloneSettingsHandle.Instance.ServerSettings;

        public static bool HasApplicationQuit { get; private set; }

        public static bool IsMainThread => Thread.CurrentThread == ClientController.MainThread;

        public EPanel CurrentPanel
        {
            get
            {
                // An empty panel stack is reported as the main panel.
                if(PanelStack.Empty)
                {
                    return EPanel.Main;
                }
                return PanelStack.Top;
            }
        }

        private void Start()
        {
            // Records the thread running Unity's Start so IsMainThread can later compare against
            // it.
            MainThread = Thread.CurrentThread;
        }

        /// <summary>
        /// True only when a guest account id has been stored and no registered login has been
        /// recorded; an absent key reads as an empty string.
        /// </summary>
        public bool IsGuestModeAvailable => !string.IsNullOrEmpty(PlayerPrefs.GetString("GuestAccountId")) && !HasRegisteredLoggedIn;

        public bool HasRegisteredLoggedIn
        {
            // Only the key's presence counts, not its stored value.
            get { return PlayerPrefs.HasKey("HasRegisteredLoggedIn"); }
            set
            {
                // Setting false deletes the key rather than storing 0, which is what makes the
                // getter return false.
                if(value)
                {
                    PlayerPrefs.SetInt("HasRegisteredLoggedIn", 1);
                }
                else
                {
                    PlayerPrefs.DeleteKey("HasRegisteredLoggedIn");
                }
            }
        }

        public void SetPlayerDataFlag(PlayerDataStatusFlags flag, bool value = true)
        {
            // Updates the in-memory flag and mirrors it to the local save when one is present;
            // every *InProgress setter goes through here.
            playerData.SetFlag(flag, value);

            if (LocalPlayerSave != null)
                LocalPlayerSave.SetFlag(flag, value);
        }

        public SeasonInfo SeasonInfo
        {
            get { return seasonInfo; }
        }

        public int DisplayCueValueGold
        {
            get
            {
                // Reads 0 when the key has never been written.
                return PlayerPrefs.GetInt("DisplayCueValueGold", 0);
            }
            set
            {
                PlayerPrefs.SetInt("DisplayCueValueGold", value);
            }
        }

        public int DisplayCueValuePacks
        {
            get
            {
                return PlayerPrefs.GetInt("DisplayCueValuePacks", 0);
            }
            set
            {
                PlayerPrefs.SetInt("DisplayCueValuePacks", value);
            }
        }

        public bool IsHintsEnabled
        {
            get
            {
                // Stored inverted under "NoHints": 0 or an unset key means hints are on, 1 means
                // they are off.
                return PlayerPrefs.GetInt("NoHints", 0) == 0;
            }
            set
            {
                PlayerPrefs.SetInt("NoHints", value ? 0 : 1);
            }
        }

        public DeckManager.DeckSortMode DeckManagerSort
        {
            get
            {
                DeckManager.DeckSortMode result;
                // The mode is stored by enum name; a missing key or an unparseable name falls back
                // to LastPlayed.
                if (!Enum.TryParse(PlayerPrefs.GetString("DeckManagerSort"), out result))
                {
                    return DeckManager.DeckSortMode.LastPlayed;
                }

                return result;
            }
            set
            {
                PlayerPrefs.SetString("DeckManagerSort", value.ToString());
            }
        }

        public bool VerticalDeckEditor
        {
            get
            {
                // Unset keys default to 1, so this option and the ones below start enabled until
                // the player turns them off.
                return PlayerPrefs.GetInt("VerticalDeckEditor", 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt("VerticalDeckEditor", value ? 1 : 0);
            }
        }

        public bool DisplayFeaturedDecks
        {
            get
            {
                return PlayerPrefs.GetInt("DisplayFeaturedDecks", 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt("DisplayFeaturedDecks", value ? 1 : 0);
            }
        }

        public bool SmoothScroll
        {
            get
            {
                return PlayerPrefs.GetInt("SmoothScroll", 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt("SmoothScroll", value ? 1 : 0);
            }
        }

        public bool ScreenShake
        {
            get
            {
                return PlayerPrefs.GetInt("ScreenShake", 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt("ScreenShake", value ? 1 : 0);
            }
        }

        public bool AutoArrangeHand
        {
            get
            {
                // Stored under the key "HandStyle", not under the property name.
                return PlayerPrefs.GetInt("HandStyle", 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt("HandStyle", value ? 1 : 0);
            }
        }

        public bool ExtendedCombatPreview
        {
            get
            {
                return true;
            }
        }

        public bool GetPlayerPrefs_AllowAiMatch(MatchType matchType)
        {
            // The key is the prefix followed by the enum name, for example "AllowAiMatchNone" for
            // MatchType.None, so each match type keeps its own setting, and an unset key allows AI
            // matches.
            return PlayerPrefs.GetInt(string.Format("{0}{1}", "AllowAiMatch", matchType), 1) != 0;
        }

        public void SetPlayerPrefs_AllowAiMatch(MatchType matchType, bool value)
        {
            // Writes and notifies only when the value changes, so repeated identical sets send
            // nothing to the server; the two setters below work the same way.
            if (value != this.GetPlayerPrefs_AllowAiMatch(matchType)) {
                PlayerPrefs.SetInt(string.Format("{0}{1}", "AllowAiMatch", matchType), (value ? 1 : 0));
                updateMatchmakingPreferences(matchType);
            }
        }

        public bool GetPlayerPrefs_AllowPlayerMatch(MatchType matchType)
        {
            return PlayerPrefs.GetInt(string.Format("{0}{1}", "AllowPlayerMatch", matchType), 1) != 0;
        }

        public void SetPlayerPrefs_AllowPlayerMatch(MatchType matchType, bool value)
        {
            if (value != this.GetPlayerPrefs_AllowPlayerMatch(matchType)) {
                PlayerPrefs.SetInt(string.Format("{0}{1}", "AllowPlayerMatch", matchType), (value ? 1 : 0));
                updateMatchmakingPreferences(matchType);
            }
        }

        public bool GetPlayerPrefs_AllowMatchExpandedWindow(MatchType matchType)
        {
            // Unlike the AI and player options, an unset key leaves the expanded window off.
            return PlayerPrefs.GetInt(string.Format("{0}{1}", "AllowMatchExpandedWindow", matchType), 0) != 0;
        }

        public void SetPlayerPrefs_AllowMatchExpandedWindow(MatchType matchType, bool value)
        {
            if (value != this.GetPlayerPrefs_AllowMatchExpandedWindow(matchType)) {
                PlayerPrefs.SetInt(string.Format("{0}{1}", "AllowMatchExpandedWindow", matchType), (value ? 1 : 0));
                updateMatchmakingPreferences(matchType);
            }
        }

        private void updateMatchmakingPreferences(MatchType matchType)
        {
            // A preference change only matters to the server while this client sits in a match
            // queue.
            if (InMatchQueue) {
                // Updates are sent only when the changed type is the one being queued for;
                // changing another type's preference just updates PlayerPrefs.
                if (XDebug.Verify(MatchQueueMatchType != MatchType.None) && MatchQueueMatchType == matchType) {
                    var allowAi = GetPlayerPrefs_AllowAiMatch(MatchQueueMatchType);
                    var allowExpanded = GetPlayerPrefs_AllowMatchExpandedWindow(MatchQueueMatchType);
                    // The message carries only the AI and expanded-window flags, so a change to
                    // AllowPlayerMatch sends the current values of those two.
                    var message = new MatchmakingUpdatePreferences_ClFe(0, MatchSessionId, allowAi, allowExpanded);
                    Send(message);
                }
            }
        }



        private void refreshDailyRewards()
        {
            // Cancels any pending scheduled call first, so at most one refresh is ever queued.
            CancelInvoke("refreshDailyRewards");

            // Without player data it returns without rescheduling, so the daily cycle stops until
            // something calls this again.
            if (!HasPlayerData)
            {
                return;
            }

            var now = ServerTimeUtc;

            // The four properties are broadcast only when RefreshDailyRewards reports a change.
            if (playerData.RefreshDailyRewards(now, GameSettings))
            {
                PropertyChangeHandler.Activate(Property.PveBonusEarnedToday, playerData.PveBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.PvpBonusEarnedToday, playerData.PvpBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.PersistentBonusEarnedToday, playerData.PersistentBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.DailyWins, playerData.DailyWins);
            }

            // Time remaining until the next daily reset; if the last refresh was at 00:00 and it
            // is now 18:00, this is 6 hours.
            var refreshTime = GameSettings.GetLastRewardsRefreshTime(now) + TimeSpan.FromDays(1) - now;
            // Invoke looks the method up by name, so renaming refreshDailyRewards breaks the
            // schedule; the extra second makes the call land just after the reset, 21601 seconds
            // in the example above.
            Invoke("refreshDailyRewards", (float)refreshTime.TotalSeconds + 1.0f);
        }

        /// <summary>
        /// allowAi
        /// allowPlayer (not presently implemented in back end)
        /// allowExpanded
        /// </summary>
        public MatchFlags GetPlayerPrefs_GetMatchFlags(MatchType matchType)
        {
            // Only the AI and expanded-window preferences become flags; with AI on and expanded
            // off the result is AllowAi alone.
            return (GetPlayerPrefs_AllowAiMatch(matchType) ? MatchFlags.AllowAi : 0)
                | (GetPlayerPrefs_AllowMatchExpandedWindow(matchType) ? MatchFlags.AllowExpandedWindow : 0);
        }

        public int MinDeckSize
        {
            get
            {
                // Stays 0 when IsMob is true or no level data exists for the current level.
                int size = 0;

                if (IsMob == false)
                {
                    // get the min deck size for the player's current level
                    int level = PlayerLevel;
                    PlayerLevelData data = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level);
                    if (XDebug.Verify(data != null))
                    {
                        size = data.MinDeck;
                    }
                }

                return size;
            }
        }

        /* GENERIC CONTROLLER STUFF */
        public ResponseTable ResponseTable { get { return responseTable; } }
        public bool IsConnected => clientConnection.IsConnected;

        /// <summary>
        /// Both reconnect states count, so Send buffers and SendUnreliable drops messages in either
        /// one.
        /// </summary>
        public bool IsReconnecting => ConnectionState == ConnectionState.Reconnecting || ConnectionState == ConnectionState.LoggingInReconnect;
        public bool AllowStandAlone => false;
        public bool IsStandAlone { get; private set; }
        public bool AllowAutoConnect { get; set; }
        /// <summary>
        /// Token login needs stored login info with a valid account id and a non-empty token.
        /// </summary>
        public bool CanLoginWithToken =>
                XDebug.Verify(LoginInfo != null) && LoginInfo.AccountId.IsValid && !string.IsNullOrEmpty(LoginInfo.Token);
        /// <summary>
        /// Reconnecting counts as logged in, so in-game checks keep passing during a reconnect.
        /// </summary>
        public bool IsLoggedIn => (ConnectionState == ConnectionState.LoggedIn || IsReconnecting);

        public bool IsInGame =>
                gameState == GameState.InGame && IsLoggedIn;

        public DBID GameId =>
                gameData.GameId;

        public void ClearGameId()
        {
            // Resets the game id and replay type and also returns the game state to Idle.
            gameData.GameId = DBID.Invalid;
            gameData.ReplayType = ReplayType.Live;
            gameState = GameState.Idle;
        }

        public void SetGameId(DBID dbid, ReplayType replayType)
        {
            // Unlike ClearGameId, this leaves the game state untouched.
            gameData.GameId = dbid;
            gameData.ReplayType = replayType;
        }

        public ReplayType ReplayType =>
                gameData.ReplayType;

        // MATCH QUEUE STUFF
        public long TimeInMatchQueue
        {
            get
            {
                // An enter time of 0 means not queued, and then the elapsed time is 0.
                if (matchMakingData.matchQueueEnterTime == 0)
                    return 0;
                // Elapsed time since entering the queue, in XTime.Milliseconds units.
                return XTime.Milliseconds - matchMakingData.matchQueueEnterTime;
            }
        }

        public bool InMatchQueue =>
                matchMakingData.matchQueueEnterTime != 0;

        public bool IsMatchOnDeck =>
                matchMakingData.onDeckGameId != DBID.Invalid;

        public DBID MatchOnDeckGameId =>
                matchMakingData.onDeckGameId;

        public MatchType MatchQueueMatchType =>
                matchMakingData.matchType;

        public long MatchOnDeckExpiry
        {
            get
            {
                // An expiry of 0 means no match is on deck.
                if (matchMakingData.onDeckExpiry == 0)
                    return 0;
                // Remaining time is clamped at zero: an expiry of 10000 read at 7000 gives 3000,
                // and read at 12000 gives 0.
                return XMath.Max(0, matchMakingData.onDeckExpiry - XTime.Milliseconds);
            }
        }

        public bool MatchLocalPlayerReady =>
                matchMakingData.localPlayerReady;

        public bool MatchAllowAutoReady =>
                matchMakingData.allowAutoReady;

        public int MatchPlayerCount =>
                matchMakingData.playerCount;

        public int MatchReadyCount =>
                matchMakingData.readyCount;

        public DBID MatchSelectedDeckId =>
                matchMakingData.matchDeckId;

        public DBID MatchSessionId =>
                matchMakingData.matchSessionId;

        public event Action<MatchMakingEvent, MatchType> OnMatchMakingDataChanged;

        public uint MatchQueueActivityFlags { get; private set; }
        public event Action OnMatchQueueActvityFlagsChanged;


        public bool IsSceneChanging { get; private set; }
        public event EventHandler<SceneLoadArgs> BeforeSceneLoad;
        
        public event EventHandler AfterSceneStarted;

        /// <summary>
        /// True client-server mode applies only in a live, logged-in game that is not standalone
        /// and whose GameController enables it.
        /// </summary>
        public bool TrueClientServer => !IsStandAlone && IsInGame && GameController.Instance.UseTrueClientServer;

        /* functions for external code to invoke game controller commands */
        
        public ulong GetResponseToken()
        {
            // Hands out a token that callers can pass to the token-taking RegisterMessageHandler
            // overload.
            return responseTable.GetToken();
        }
        
        public ulong RegisterMessageHandler(MonoBehaviour behaviour, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            // Registers the callback and returns the new token, which is needed later to
            // unregister it.
            return responseTable.Register(behaviour, callback);
        }
        
        public void RegisterMessageHandler(MonoBehaviour behaviour, ulong tok, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            // Registers under a token the caller already holds, such as one from GetResponseToken.
            responseTable.Register(behaviour, tok, callback);
        }
        
        public void UnregisterMessageHandler(ulong tok)
        {
            // Handlers stay registered until their token is passed here.
            responseTable.Unregister(tok);
        }

        public void RegisterPropertyChangeHandler(Property property, PropertyChangeResponseTable.MessageHandler<int> callback)
        {
            PropertyChangeHandler.Register(property, callback);
        }

        public void UnregisterPropertyChangeHandler(Property property, PropertyChangeResponseTable.MessageHandler<int> callback)
        {
            PropertyChangeHandler.Unregister(property, callback);
        }

        public void Send(NetMessage message)
        {
            // Does nothing when no connection exists, for example after OnDestroy has disposed it.
            if (XDebug.Verify(clientConnection != null))
            {
                // Stays 0 for messages that never enter the reliable buffer, which happens
                // whenever the client is not logged in.
                ulong id = 0;

                // Messages can't be cloned once they have properties, so the message is pre-serialized once for both the reliable buffer and the send.
                string ser = clientConnection.GetSerializedMessageAsString(message);

                // While logged in or reconnecting, each message is buffered first so its id is
                // known before sending and it can be sent again later.
                if (ConnectionState == ConnectionState.LoggedIn || IsReconnecting)
                {
                    if (!netMessageReliableBuffer.EnqueueReliableMessage(message.EMessage, ser, null, out id))
                    {
                        // A message that cannot be buffered reboots the whole connection instead
                        // of being sent unbuffered.
                        rebootConnection("Error enqueuing reliable message");
                    }
                }

                // During a reconnect nothing goes out directly; the message waits only in the
                // reliable buffer.
                if (!IsReconnecting)
                    clientConnection.SendPreserialized(new NetMessageNode(message.EMessage, ser, null, id));
            }
        }

        public void SendUnreliable(NetMessage message)
        {
            // Unreliable messages are dropped during a reconnect rather than buffered.
            if (IsReconnecting)
                return;

            // With no connection this does nothing instead of throwing.
            if (XDebug.Verify(clientConnection != null))
                clientConnection.SendUnreliable(message);
        }

        public static bool CheatsEnabled =>
                false;

        public static bool SinglePlayerCheatsEnabled
        {
            get
            {
                return false;
            }
        }

        public static GlobalSingleton<ClientController>.CreationParams GetCreationParams()
        {
            // Loads the prefab for the singleton from the asset bundle loader.
            var assetRoot = AssetBundleLoader.Instance.Load<GameObject>("ClientController");
            // If the asset is missing, the default prefab is null.
            var assetPrefab = assetRoot ? assetRoot.GetComponent<ClientController>() : null;
            // AutoInstantiate is false, so the singleton is created only through explicit calls
            // such as GetOrCreateInstance in ApplicationInitialize.
            return new GlobalSingleton<ClientController>.CreationParams { AutoInstantiate = false, DefaultPrefab = assetPrefab };
        }

        public static void ApplicationInitialize()
        {
            // Guarded by a static flag so repeated calls do nothing; the flag is set only after
            // setup has finished.
            if (applicationInitialized == false)
            {
                XDebug.Log("Development build is OFF.");

                Shader.EnableKeyword("UNITY_UI_CLIP_RECT");

                // The controller is created and initialized before any other subsystem.
                var controller = ClientController.GetOrCreateInstance();

                controller.Init(false);

                PlatformDependentInitialization.Init();

                {
                    var settingsMgr = GlobalSingleton<QualitySettingsManager>.GetOrCreateInstance();
                    settingsMgr.Init();
                }

                GameVersioning.Init();

                // It is CRITICAL that the client DBID has been initialized before loading player save.
                // It is also CRITICAL that this is initialized to zero, because that is what the server
                // will assume that we do if we are in a no-client-id-needed and play-default-deck scenario.
                DBID.Init(0);
                
                InputNormalizer.Normalize();
                ModalStates.Instance.HardReset();
                
                ArtDatabase.Instantiate();

                AchievementDatabase.Instantiate();
                DailyMissionDatabase.Instantiate();

                PerformanceTracker.GetOrCreateInstance();
                LocalNotificationController.GetOrCreateInstance();

                WorldDatabase.Instantiate();
                ArtDatabase.Instantiate();
                CardDatabase.Instantiate();

                {
                    var settingsCtrl = SettingsController.GetOrCreateInstance();
                    settingsCtrl.Init();
                }

                ClientSocialManager.GetOrCreateInstance();
                MainThreadDispatcher.GetOrCreateInstance();

                // Check if "-standalone" is an argument
                bool standAlone = false;
                // The flag counts only as an exact command-line argument, compared without regard
                // to case.
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; ++i)
                {
                    if ("-standalone".Equals(args[i], StringComparison.InvariantCultureIgnoreCase))
                    {
                        standAlone = true;
                        break;
                    }
                }

                // The local standAlone result only decides whether the Steam app id is set and
                // SteamManager.Initialized is read.
                if (standAlone == false)
                {
                    global::SteamManager.SteamAppId = Globals.SteamAppId;
                    var steamManager = global::SteamManager.Initialized;
                }

                // Set before the hints and standalone steps, so a failure in those steps does not
                // allow initialization to run again.
                applicationInitialized = true;

                // Makes sure hints exist even when no save has provided them.
                if (ClientController.Instance.playerData.Hints == null)
                {
                    ClientController.Instance.playerData.Hints = new SHints();
                }

                // This uses the instance's IsStandAlone property, not the local standAlone
                // variable parsed above.
                if (ClientController.Instance.IsStandAlone)
                    ClientController.Instance.loadLocal();
            }
        }

        private static void loadAllMobs()
        {
            // Loads every mob in the world database through PlayerSaveData.LoadMob.
            foreach (var mob in MTSingleton<WorldDatabase>.Instance.mobdb.byguid)
            {
                // Editor-only mobs are skipped.
                if (!mob.Value.editorOnly)
                {
                    PlayerSaveData.LoadMob(mob.Value);
                }
            }
        }
        
        public override void OnDestroy()
        {
            // Removes the scene-loaded and settings-changed handlers so the static SceneManager
            // event and the settings handle stop calling into the destroyed controller.
            SceneManager.sceneLoaded -= OnSceneLoaded;

            if (GameSettingsHandle != null)
                GameSettingsHandle.OnGameSettingsChanged -= OnGameSettingsChanged;

            // Disposes the connection and nulls the field, so Send and SendUnreliable find no
            // connection afterwards.
            if (clientConnection != null)
            {
                clientConnection.Dispose();
                clientConnection = null;
            }
        }

        public void OnApplicationFocus(bool hasFocus)
        {
            // Focus changes that arrive before the game database exists are ignored.
            if (!GameDatabase.IsInstantiated)
            {
                return;
            }
            // Regaining focus clears the LostFocus modal state; losing focus sets it.
            if (hasFocus)
            {
                ModalStates.Instance.Clear(ModalState.LostFocus);
            }
            else
            {
                ModalStates.Instance.Set(ModalState.LostFocus);
            }
        }

        public void OnApplicationPause(bool paused)
        {
            if (paused == false)
            {
                // Each resume records its time.
                ApplicationResumeTime = XTime.Milliseconds;
                // Reboots only if a pause was recorded and lasted longer than ReconnectExpiry:
                // paused at 1000000 and resumed at 1130000 gives 130000, which exceeds 120000.
                if (ApplicationPauseTime > 0 && (ApplicationResumeTime - ApplicationPauseTime) > ReconnectExpiry)
                {
                    rebootConnection("Application awaken");
                }
                // Cleared so a later resume without a recorded pause cannot trigger a reboot from
                // old data.
                ApplicationPauseTime = 0;

                // On resume the app tries to cancel the story notification; pausing schedules one.
                StartTryCancelStoryNotificationCoroutine();
            }
            else
            {
                // Recorded so the next resume can measure how long the app was away.
                ApplicationPauseTime = XTime.Milliseconds;
                
                TryScheduleStoryNotification();
            }
        }

        private void OnApplicationQuit()
        {
            // Static flag that stays set for the rest of the process.
            HasApplicationQuit = true;

            // Quitting schedules the story notification just as pausing does.
            TryScheduleStoryNotification();
        }
    }
}
