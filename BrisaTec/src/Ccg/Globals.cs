/*
 * Holds game-wide constants and tunable values: resource paths, scene names, PlayerPrefs keys,
 * error keys, board and hand sizes, reward caps, unlock levels, and matchmaking and ranked tables.
 * Most members are const or static readonly. A few are plain static fields that any code may
 * reassign at runtime: the payment timeouts, SteamAppId and the reward scaler values. GlobalExt
 * adds two Relation extension methods that sort a relation into hostile or friendly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
    /// <summary>
    /// Has only static and const members, so every value is read as Globals.Name and no instance is
    /// ever needed.
    /// </summary>
    public class Globals
    {
        #region Constant
        public const string DefaultServerAddress = "frontend.cardgame.example:5222";
        public const bool EnableSecureWebSockets = true;

        /// <summary>
        /// The doubled backslashes are C# escapes, so the string at runtime has single backslashes
        /// between its three parts.
        /// </summary>
        public const string WinRegistry = "Software\\Example Studio\\Mythgard";

        public const string GameDataBackupPath = "/GameData/Backup";
        /// <summary>
        /// Composite format where {0} is a name and {1:x} prints the second argument in lowercase
        /// hex; for example, "deck" with 255 gives "/deck.ff.dat". These path pieces begin with a
        /// slash, so appending one to a directory that has no trailing slash yields exactly one
        /// separator.
        /// </summary>
        public const string GameDataBackupNameFormat = "/{0}.{1:x}.dat";
        /// <summary>
        /// Resource folder prefixes end in a slash, so a name is appended directly:
        /// PortraitResourcePath + "x" gives "Portraits/x".
        /// </summary>
        public const string PortraitResourcePath = "Portraits/";
        public const string CardPackResourcePath = "CardPacks/";
        public const string AreaResourcePath = "Areas/";

        /// <summary>
        /// These are static readonly rather than const, so the value is read at runtime instead of
        /// being copied into calling assemblies at compile time.
        /// </summary>
        public readonly static bool DemoMode = false;

        public readonly static bool Hints = true;
        /// <summary>
        /// ManaLetters lines up by index with the first six ManaTypes (B blue, Y yellow, R red, G
        /// green, O orange, P purple); "clear", the seventh type, has no letter.
        /// </summary>
        public readonly static string[] ManaTypes = { "blue", "yellow", "red", "green", "orange", "purple", "clear" };
        public readonly static char[] ManaLetters = { 'B', 'Y', 'R', 'G', 'O', 'P' };

        public const string DefaultPlayerName = "DefaultPlayer";

        public const string DefaultCollection = "DefaultCollection";
        public const string DefaultDeckList = "DefaultDeckList";

        public readonly static GUID NewDeckArt = new GUID(1078397659772807967);

        public readonly static GUID DefaultPlayerPortrait = new GUID(687893062118186754);

        public const string MobFolder = "MobDecks/";
        public const string PuzzleFolder = "Puzzles/";
        public const string PreconFolder = "Decks/";

        public const string GameSetupPath = "/Setup";

        public const string MSoundResourceRoot = "Assets/Audio/Caldavo/Data/MSound/";

        public const string GameSetupFileName = "GameSetup";
        public const string DraftParametersFileName = "DraftParameters";

        /// <summary>
        /// Not readonly, so 15 and 60 seconds are only starting values that any code can overwrite
        /// at runtime.
        /// </summary>
        public static TimeSpan PaymentTimeout = TimeSpan.FromSeconds(15);
        public static TimeSpan PaymentLongTimeout = TimeSpan.FromSeconds(60);

        public const string LocalDataPath = "/LocalData";
        public const string GameSavePath = "/Save";
        public const string GameSaveFileFormat = "/{1}.sav";
        public const int GameSaveExpiryDays = 14;

        public const string LocalPlayerSavePath = "/PlayerSave";
        /// <summary>
        /// Unity PlayerPrefs stores values under these exact strings, so renaming a key leaves data
        /// saved under the old name unread.
        /// </summary>
        public const string PlayerPrefsIsStandAloneKey = "IsStandAlone";
        public const string PlayerPrefsSendClientPingsKey = "SendClientPings";
        public const string PlayerPrefsPlayerNameKey = "PlayerName";
        public const string PlayerPrefsGuestAccountIdKey = "GuestAccountId";
        public const string PlayerPrefsGuestPasswordKey = "GuestAccountPassword";
        public const string PlayerPrefsGuestLoginCountKey = "GuestLoginCount";
        public const string PlayerPrefsHasRegisteredLoggedIn = "HasRegisteredLoggedIn";
        public const string PlayerSlotsKey = "PlayerSlots";
        public const string PlayerPrefsNoHintsKey = "NoHints";
        public const string PlayerPrefsAllowAiMatchPrefix = "AllowAiMatch";
        public const string PlayerPrefsAllowPlayerMatchPrefix = "AllowPlayerMatch";
        public const string PlayerPrefsAllowMatchExpandedWindowPrefix = "AllowMatchExpandedWindow";
        public const string PlayerPrefsResolutionKey = "Resolution";
        public const string PlayerPrefsFullScreenKey = "FullScreen";
        public const string PlayerPrefsResolutionPendingKey = "ResolutionPending";
        public const string PlayerPrefsVerticalDeckEditorKey = "VerticalDeckEditor";
        public const string PlayerPrefsDisplayFeaturedDecks = "DisplayFeaturedDecks";
        public const string PlayerPrefsSmoothScrollKey = "SmoothScroll";
        public const string PlayerPrefsScreenShakeKey = "ScreenShake";
        public const string PlayerPrefsHandStyleKey = "HandStyle";
        public const string PlayerPrefsCastingArrowsKey = "CastingArrows";
        public const string PlayerPrefsDeckTrackerSortKey = "DeckTrackerSort";
        public const string PlayerPrefsDeckTrackerZoneKey = "DeckTrackerZoned";
        public const string PlayerPrefsDeckManagerSortKey = "DeckManagerSort";
        public const string PlayerPrefsDisplayCueValueGoldKey = "DisplayCueValueGold";
        public const string PlayerPrefsDisplayCueValuePacksKey = "DisplayCueValuePacks";

        public const string CrucibleTileArt = "Crucible/Tiles/";

        public const string DraftDeckName = "DraftDeck";

        public const string AssetBundleGameDataSfx = "gamedatasfx";
        public const string AssetBundleGameDataSfxAssignments = "gamedatasfx";

        public const string GameSettingsPrefix = "GameSettings.";

        public const string DiscordLink = "https://invite.example/community";

        public const int MinimumWindowWidth = 640;
        public const int MinimumWindowHeight = 480;
        /// <summary>
        /// The f suffix on 3 makes this float division, giving about 1.333; 4 / 3 in integers would
        /// give 1. The 640 x 480 minimum window has exactly this ratio.
        /// </summary>
        public const float MinimumAspectRatio = 4 / 3f;

        /// <summary>
        /// Starts at 0; because it is a plain static field, it can be assigned at runtime.
        /// </summary>
        public static uint SteamAppId = 0;

        /// <summary>
        /// Used as an numeric identifier in StoryModeManager.Tutorials list and
        /// as a prompt index to jump to when main menu needs to show a prompt
        /// for this story - it must match the prompter asset nodes
        /// </summary>
        public const int LocalNotificationStoryId = 10;

        public const int MaxPlayerModifiers = 5;

        public const int NumLanes = 7;
        public const int NumLanes2v2 = 13;
        /// <summary>
        /// NumLanes2v2 + 7 = 13 + 7 = 20, which is larger than both lane counts.
        /// </summary>
        public const int RemovedLaneOffset = NumLanes2v2 + 7;

        /// <summary>
        /// Standard games start at 20 health, 2v2 games at 15.
        /// </summary>
        public const int DefaultPlayerHealth = 20;
		public const int DefaultPlayerHealth2v2 = 15;

        public const int MaxEmptyDrawDamage = 1048576;

        public const int HandSize = 7;
        public const int HandSizeMax = 9;
        public const int TurnTime = 75;
        public const int TurnTime2v2 = 90;

        public const int ServerTurnTimeTolerance = 10;
        /// <summary>
        /// Sentinel for "no index". It lies below every zero-based index, so a &gt;= 0 check
        /// rejects it, as the Validate methods of the hand events do.
        /// </summary>
        public const int InvalidIdx = -1;

        public readonly static IID GameIid = new IID(0);
        public readonly static IID InitialIid = new IID(1000);

        public const int ArenaStages = 9;
        public const int ArenaMinDeckSize = 40;

        public const int StandardLegalMinDeckSize = 40;

        public readonly static int[] WildCardBoosterChance = { 100, 100, 100, 100 };

        public const int MaxDeckSize = 200;
        public const int MaxDecksCount = 100;

        public const float RatingScale = 0.2f;

        /// <summary>
        /// The energy cap is exactly two costs' worth: 14 days / 7 days = 2.
        /// </summary>
        public readonly static TimeSpan WeeklyChestMaxEnergy = TimeSpan.FromDays(14);
        public readonly static TimeSpan WeeklyChestEnergyCost = TimeSpan.FromDays(7);

        public const string ScenesRoot = "Assets/Scenes";
        public const string TutorialScenesRoot = "Assets/Scenes/Tutorial";
        public const string SpecialEventsPath = "SpecialEvents/";

        public const string MainMenuSceneName = "MainMenu";
        public const string MainMenu2SceneName = "MainMenu2";
        public const string ConnectingSceneName = "Connecting";
        public const string CombatSceneName = "combat";
        public const string DraftSceneName = "Draft";
        public const string DeckEditorSceneName = "DeckEditor";
        public const string CardCollectionSceneName = "CardCollection";
        public const string InitialLoadSceneName = "InitialLoad";
        public const string WorldSceneName = "World";
        public const string CrucibleSceneName = "Crucible";

        public const string PlayerPrefsTutorialLevel = "TutorialLevel";
        public const string TutorialMenuSceneName = "TutorialMenu";
        public const string TutorialSceneName = "Tutorial";

        public const string PackOpeningSceneName = "PackOpening";

        public const string PreferredSocketAddressFamilyKey = "PreferredSocketAddressFamily";
        public const string PreferredSocketAddressFamilyIpv4 = "ipv4";
        public const string PreferredSocketAddressFamilyIpv6 = "ipv6";

        public const int BackupExpiryDays = 14;

        /// <summary>
        /// Takes three arguments; for example "Bot", 1000 and "Owner" give "Player Bot [IID:1000
        /// Owner]".
        /// </summary>
        public const string PlayerDescFormat = "Player {0} [IID:{1} {2}]";

        public const uint MobCollectionCount = 9;

        /// <summary>
        /// The card-text star is the Unicode star sign, and the other is a plain ASCII asterisk.
        /// </summary>
        public const char StarCharacterCardText = '★';
        public const char StarCharacter = '*';

        public const string CostManaRemaining = "CostManaRemaining";
        public const string CostGemsRemainingPrefix = "CostGemsRemaining";

        public const string ErrorInvalidClientVersion = "InvalidClientVersion";
        public const string ErrorInvalidLoginKey = "InvalidLogin";
        public const string ErrorTryAgainKey = "MainMenu_TryAgainLater";
        public const string ErrorClosedBetaAccessRequired = "ErrorClosedBetaAccessRequired";
        public const string ErrorDisabledKey = "ErrorDisabled";
        /// <summary>
        /// Unlike its neighbours, this is a readable English phrase with a space in it rather than
        /// a single identifier.
        /// </summary>
        public const string ErrorInvalidUserName = "Invalid username";

        public const string OkKey = "OK";

        public const ulong MinitaurGuid = 71156249580506694UL;

        public const int NetworkSeqAckMessageFrequency = 20;
        public const int NetworkMaxBufferedReliableMessages = 1000;

        public const long PerformanceTrackerHistorySecs = 60;
        public const long NotifyWebUsedMemoryHighwaterMarkInitial = 200 * 1024 * 1024; // Start with 200MB before notifying the web app of high memory use
        public const long NotifyWebUsedMemoryHighwaterMarkQuantum = 10 * 1024 * 1024; // Increase the limit by 10MB each time it is exceeded

        public const int MinPlayerNameLength = 2;
        public const int MaxPlayerNameLength = 15;
        public const int MaxDeckNameLength = 40;
        /// <summary>
        /// Holds 62 ASCII letters and digits plus a space and 16 punctuation marks. Any character
        /// outside this set, such as an accented letter, is not listed.
        /// </summary>
        public const string NameWhitelist = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?";

        /// <summary>
        /// Standard Base64 alphabet, where each character's position is its 6-bit value: 'A' is 0,
        /// 'a' is 26, '0' is 52, '+' is 62 and '/' is 63.
        /// </summary>
        public const string B64Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        #region Reward Caps

        /// <summary>
        /// Where a cap and a sanity check exist for the same currency, the check sits well below
        /// the cap: gold 20000 under 50000, essence 5000 under 100000, premium 100 under 100000.
        /// </summary>
        public const int MaxGold = 50000;
        public const int MaxEssence = 100000;
        public const int MaxPremium = 100000;

        public const int MaxEmblems = 5;

        public const int BoosterPackCoinCost = 1200;
        public const int WeeklyChestEmblemCost = 5;

        public const int SpecialBoosterChance = 200;

        public const int GoldRewardSanityCheck = 20000;
        public const int ExperienceRewardSanityCheck = 500;
        public const int MaatRewardSanityCheck = 2000;
        public const int MaxKarma = 100;
        public const int Karma2RewardSanityCheck = 50;
        public const int EssenceRewardSanityCheck = 5000;
        public const int PremiumRewardSanityCheck = 100;

        public const int SpecialBoosterSanityCheck = 100;
        public const int WildCardBoosterSanityCheck = 40;

        #endregion Reward Caps

        /// <summary>
        /// Unlock levels overlap: casual and brawl both open at 1, crucible and ranked both at 5,
        /// and tourney at 8 is the highest.
        /// </summary>
        public const float PvpShortcutCancelBlock = 300f;
        public const int BrawlUnlockLevel = 1;
        public const int PuzzleUnlockLevel = 2;
        public const int TrialsUnlockLevel = 7;
        public const int GauntletUnlockLevel = 3;
        public const int CrucibleUnlockLevel = 5;
        public const int CasualUnlockLevel = 1;
        public const int TwoHGUnlockLevel = 4;
        public const int RankedUnlockLevel = 5;
        public const int ArenaUnlockLevel = 6;
        public const int TourneyUnlockLevel = 8;
        public const int MinimumCraftingLevel = 1;

        #region Rewards Scaler Values

        /// <summary>
        /// Plain statics, so these can be changed at runtime. A win uses a 0 to 12 turn range and a
        /// loss 6 to 12.
        /// </summary>
        public static int RewardsScalerMinTurnsWin = 0;
        public static int RewardsScalerMaxTurnsWin = 12;
        public static int RewardsScalerMinTurnsLoss = 6;
        public static int RewardsScalerMaxTurnsLoss = 12;

        public static float RewardsScalerMinWin = 0.25f;
        public static float RewardsScalerMinLoss = 0.0f;
        public static float RewardsScalerChallengeGame = 0.5f;
        #endregion Rewards Scaler Values

        /// <summary>
        /// One tier spans 10 ranks of 100 points each, which is 1000 points.
        /// </summary>
        public const int RanksPerTier = 10;
        public const int RPBasis = 10;
        public const int PointsPerRank = 100;

        // Queue Time to Match Values
        public const int QueueTimetoMatchDisallowPlayerSec = 3;

        #region Mmr Values

        // Asymmetric Values
        public const int RandomBiasRP = 2500;
        public const int RandomBiasMMR = 1000;
        public const int MinimumMMR = -2000;

        // Even Match Values
        public const int RankedEven = 100;
        public const int MmrEven = 300;

        // Win and Loss Multipliers
        public const int ArenaMMRMultiplier = 150;

        // New Account Bonus Values
        public const int NewAccountBonusPool = 10800;

        // Penalty Values
        public const int ChallengeLockout = 25;


        /// <summary>
        /// Sorted bounds with sentinels at both ends, so every int falls between two neighbouring
        /// entries. Five bounds give four ranges; for example, 1000 lies between 350 and 1300.
        /// </summary>
        public static readonly int[] MmrToRankTier = { int.MinValue, 350, 1300, 2300, int.MaxValue };

        /// <summary>
        /// Every matchmaking and ranked table from here to the end of the region has five entries.
        /// An index shared across them stays in range only while all of them keep that count.
        /// </summary>
        public static readonly int[] QueueTimeToMatchAllowMobsSec = { 10, 15, 30, 45, 60 };
        public static readonly int[] MatchMakerWindowAllowMobMidRP = { 500, 500, 500, 500, 750 };
        public static readonly int[] MatchMakerWindowAllowMobMidMMR = { 500, 500, 500, 500, 750 };
        public static readonly int[] MatchMakerWindowAllowMobFullRP = { 1000, 1000, 1000, 1000, 1500 };
        public static readonly int[] MatchMakerWindowAllowMobFullMMR = { 1000, 1000, 1250, 1500, 2000 };

        public static readonly int[] QueueTimeToMatchDisallowMobsSec = { 10, 15, 30, 45, 60 };
        public static readonly int[] MatchMakerWindowDisallowMobMidRP = { 750, 750, 750, 750, 1000 };
        public static readonly int[] MatchMakerWindowDisallowMobMidMMR = { 750, 750, 750, 750, 1000 };
        public static readonly int[] MatchMakerWindowDisallowMobFullRP = { 1500, 1500, 1500, 1500, 2000 };
        /// <summary>
        /// Each full MMR entry when mobs are disallowed is exactly 500 above the allow-mob entry at
        /// the same index; for example, 2500 versus 2000 at the last index.
        /// </summary>
        public static readonly int[] MatchMakerWindowDisallowMobFullMMR = { 1500, 1500, 1750, 2000, 2500 };

        //!! These are Omega only !! Legacy values
        public static readonly int[] MatchMakerAsymmetricWindowRP = { 1500, 1500, 2000, 3000, 4000 };
        public static readonly int[] MatchMakerAsymmetricWindowMMR = { 2000, 2000, 3000, 6000, 6000 };

        /// <summary>
        /// Both limit tables start at 0 and never decrease from one entry to the next.
        /// </summary>
        public static readonly int[] RankedLimitRP = { 0, 999, 1999, 1999, 1999 };
        public static readonly int[] RankedLimitMMR = { 0, 1000, 1500, 1500, 1750 };

        // Should win Ranked/MMR
        public static readonly int[] RankedRewardLossVsAi = { 0, -3, -20, -30, -30 };
        /// <summary>
        /// Index 0 is 0 in every reward table, so that entry neither adds nor removes points.
        /// Losses are stored as negative values and wins as positive ones.
        /// </summary>
        public static readonly int[] RankedRewardWinVsAi = { 0, 15, 10, 5, 2 };
        // Should Break Even on Ranked and win MMR
        public static readonly int[] RankedRewardLossVsEven = { 0, -1, -15, -30, -30 };
        public static readonly int[] RankedRewardWinVsEven = { 0, 30, 30, 30, 30 };
        // Should win Ranked/MMR
        public static readonly int[] RankedRewardLossVsLower = { 0, -1, -20, -35, -50 };
        public static readonly int[] RankedRewardWinVsLower = { 0, 20, 20, 15, 10 };
        // Should lose Ranked/win MMR
        public static readonly int[] RankedRewardLossVsHigher = { 0, 0, -5, -15, -20 };
        /// <summary>
        /// Against a higher opponent, a win gives 50 at indexes 1 to 4, while a loss costs at most
        /// 20.
        /// </summary>
        public static readonly int[] RankedRewardWinVsHigher = { 0, 50, 50, 50, 50 };

        #endregion Mmr Values

        public const int LeagueCountMatchBuffer = 200;

        public const int PrevUpdateHours = 24;
        public const int LoginNotificationsWinsMinimum = 1;

        public const int DemoModeLevel = 10;

        public const string InternalErrorKey = "InternalError";
        public const string FieldRequiredKey = "FieldRequired";
        public const string NotSupportedErrorKey = "NotSupported";
        public const string ErrorEmailInUseKey = "EmailInUse";
        public const string ErrorNameTaken = "ErrorPlayerNameInUse";
        public const string TemporarilyUnavailableErrorKey = "TemporarilyUnavailable";
        public const string CanceledKey = "Canceled";
        public const string ErrorNetwork = "NetworkError";
        public const string ErrorNetworkHttp = "NetworkErrorHttp";
        public const string ErrorInvalidDeck = "InvalidDeckGeneric";

        public const int LoginExternalAuthTokenLength = 48;

        public const int FeaturedDecksPerPlayer = 2;

        /// <summary>
        /// A const bool is copied into every assembly that reads it, and branches on false can be
        /// compiled away. Changing it only takes effect once those assemblies are rebuilt.
        /// </summary>
        public const bool TournamentsEnabled = false;
        #endregion


        #region StaticData

        /// <summary>
        /// FastTimeScale 8.0 is 64 times SlowTimeScale 0.125, and SloMoTimeScale 0.5 lies between
        /// them.
        /// </summary>
        public const float FastTimeScale = 8.0f;
        public const float SlowTimeScale = 0.125f;
        public const float SloMoTimeScale = 0.5f;
        #endregion

		/// <summary>
		/// Twelve names in a fixed order. Being static readonly only fixes the array reference; its
		/// elements can still be overwritten.
		/// </summary>
		public static readonly string[] EmoteClasses = 
		{
			"greeting",
			"win",
			"lose",
			"praise",
			"diss",
			"thank",
			"oops",
			"threaten",
			"boast",
			"goodgame",
			"playagain",
			"thinking"
		};
    }

    /// <summary>
    /// Each test covers two relations, so a relation that is none of these four returns false from
    /// both.
    /// </summary>
    public static class GlobalExt
    {
        public static bool IsRelationHostile(this Relation relation)
        {
            return relation == Relation.Opponent || relation == Relation.OpponentAlly;
        }

        public static bool IsRelationFriendly(this Relation relation)
        {
            return relation == Relation.Owner || relation == Relation.Ally;
        }
    }

}
