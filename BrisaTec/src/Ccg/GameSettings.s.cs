/*
 * Holds the game-wide tunable settings. Public fields carry fees, reward bases, global
 * multipliers, probabilities, timers and client-facing strings. Read-only properties scale the
 * reward bases by those multipliers on every read. Two string settings, the bonus refresh time and
 * the current card sets, are parsed lazily and cached under lock(this); each is parsed again only
 * when its source string changes. GameSettingsHandleSimple owns one GameSettings instance and
 * raises OnGameSettingsChanged when the instance is replaced or a change list is applied.
 * ClientSettings builds a fresh instance from a JSON file next to the Unity data path, then
 * overrides its public fields from "-FieldName value" command-line pairs.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using UnityEngine;
using BrisaTec.Util;
using DeckFlags = BrisaTec.Ccg.DeckFlags;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The field initializers are the defaults whenever nothing overrides them. The int and double
    /// properties below are computed on each read, so a changed base or multiplier takes effect on
    /// the next read without any cache to reset.
    /// </summary>
    [Serializable]
    public class GameSettings
    {
        public const string CrashReportHostDefault = "https://www.game-portal.example";

        /// <summary>
        /// The field starts from the constant, so CrashReportHostDefault stays available as the
        /// default even after this field is overwritten.
        /// </summary>
        public string CrashReportHost = CrashReportHostDefault;
        public string Environment = "dev";

        [SettingDescription("Player starting life")]
        public int DefaultPlayerHealth = 20;
        [SettingDescription("Player starting life (2v2)")]
        public int DefaultPlayerHealth2v2 = 15;

        [SettingDescription("The amount to multiply gold amounts by.")]
        public double GlobalGoldMultiplier = 1.0;
        [SettingDescription("Global player experience multiplier")]
        public double GlobalExperienceMultiplier = 1.0;
        [SettingDescription("Global maat multiplier")]
        public double GlobalMaatMultiplier = 1.0;
        [SettingDescription("Global emblem probability multiplier")]
        public double GlobalEmblemMultiplier = 1.0;

        [SettingDescription("Entry fee for arena in coin")]
        public int ArenaEntryFeeGold = 1800;
        [SettingDescription("Entry fee for arena in mythril")]
        public int ArenaEntryFeeMythril = 225;
        [SettingDescription("Entry fee for gauntlet")]
        public int GauntletEntryFeeGold;

        [SettingDescription("A message to display to users while they log in")]
        public string LoginAlert;

        [SettingDescription("Displays to users after they've logged into game.")]
        public string ServerAnnouncementTitle;
        [SettingDescription("Displays to users after they've logged into game.")]
        [DisplayAsTextArea]
        public string ServerAnnouncementText;

        [SettingDescription("Time of day (HH:MM AM/PM) in UTC to refresh players' bonus pools.")]
        public string BonusRefreshTime = "10:00 AM";

        /// <summary>
        /// These two fields cache the last BonusRefreshTime string that was parsed and the time of
        /// day taken from it. Only GetLastRewardsRefreshTime reads or writes them.
        /// </summary>
        private string parsedBonusRefreshTime;
        private DateTime bonusRefreshTimeOfDay;

        /// <summary>
        /// Returns the latest refresh instant at or before serverTimeUtc. It places the configured
        /// time of day on serverTimeUtc's calendar date and steps back one day if that would be in
        /// the future. Any exception makes it return serverTimeUtc unchanged.
        /// </summary>
        public DateTime GetLastRewardsRefreshTime(DateTime serverTimeUtc)
        {
            // The cache check and its two field writes happen under the same lock that
            // CurrentCardSetData takes. This keeps a concurrent reader from seeing a string paired
            // with the wrong parsed time.
            lock (this)
            {
                try
                {
                    // ParseExact runs only when the setting text differs from the text cached last
                    // time, so repeated calls with an unchanged setting skip parsing.
                    if(BonusRefreshTime != parsedBonusRefreshTime)
                    {
                        parsedBonusRefreshTime = BonusRefreshTime;
                        // With a time-only pattern, ParseExact fills in a date as well. Only Hour,
                        // Minute and Second are read later, so that date has no effect.
                        bonusRefreshTimeOfDay = DateTime.ParseExact(BonusRefreshTime, "h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // The result takes its date from serverTimeUtc's calendar day and is marked as
                    // UTC.
                    DateTime res = new DateTime(serverTimeUtc.Year, serverTimeUtc.Month, serverTimeUtc.Day, bonusRefreshTimeOfDay.Hour, bonusRefreshTimeOfDay.Minute, bonusRefreshTimeOfDay.Second, 0, DateTimeKind.Utc);
                    // Worked example with "10:00 AM": at 15:00 on day D the candidate D 10:00 is
                    // already past and is returned. At 08:00 on day D the candidate D 10:00 is
                    // later than now, so the method returns D-1 at 10:00. A server time of exactly
                    // 10:00 returns D 10:00.
                    if (res > serverTimeUtc)
                    {
                        res -= TimeSpan.FromDays(1);
                    }
                    return res;
                }
                catch (Exception e)
                {
                    XDebug.LogError($"GetLastBonusRefreshTime({serverTimeUtc}) caught exception {e}");

                    // could be an administration error...
                    // what else do we do? for now just return now so that it looks like the refresh just happened.
                    return serverTimeUtc;
                }
            }
        }

        [SettingDescription("How many daily single cards are awarded each day.")]
        public int DailyWinRewards = 3;

        [SettingDescription("How much coin to put in the PvE bonus pool per day.")]
        public int PveBonusPerDay = 600;

        [SettingDescription("How much coin to put in the PvP bonus pool per day.")]
        public int PvpBonusPerDay = 600;

        [SettingDescription("Rewards multiplier for 2v2")]
        public float TwoHGRewardsMultiplier = 1.5f;

        [SettingDescription("The amount of xp earned for winning against the AI")]
        public int VsAiExperienceBase = 50;
        [SettingDescription("The amount of xp earned for winning against another player")]
        public int VsPlayerExperienceBase = 150;

        [SettingDescription("Diminishing returns period for maat")]
        public int MaatPeriod = 2;

        [SettingDescription("The amount of maat rewarded vs another player in casual")]
        public int VsPlayerCasualMaatBase = 25;

        [SettingDescription("The amount of maat rewarded vs another player in ranked")]
        public int VsPlayerRankedMaatBase = 50;

        [SettingDescription("The amount of maat rewarded vs another player in arena")]
        public int VsPlayerArenaMaatBase = 35;

        [SettingDescription("The amount of maat rewarded vs another player in 2v2")]
        public int VsPlayer2v2MaatBase = 100;

        [SettingDescription("The amount of gold earned for winning against the AI")]
        public int VsAiGoldBase = 10;
        [SettingDescription("The amount of gold earned for winning against another player")]
        public int VsPlayerGoldBase = 40;
        [SettingDescription("The amount of gold earned for losing against another player")]
        public int VsPlayerLossGoldBase = 15;

        /// <summary>
        /// Math.Round uses round-half-to-even by default. For example, 50 * 1.0 gives 50, and 150 *
        /// 1.5 gives 225.
        /// </summary>
        public int VsAiExperience
        {
            get { return (int)Math.Round(VsAiExperienceBase * GlobalExperienceMultiplier); }
        }

        public int VsPlayerExperience
        {
            get { return (int)Math.Round(VsPlayerExperienceBase * GlobalExperienceMultiplier); }
        }

        /// <summary>
        /// With a multiplier of 1.5, the casual base of 25 gives 37.5, which rounds to 38. The
        /// arena base of 35 gives 52.5, which rounds to 52 under round-half-to-even. Halves do not
        /// always round up.
        /// </summary>
        public int VsPlayerCasualMaat
        {
            get { return (int)Math.Round(VsPlayerCasualMaatBase * GlobalMaatMultiplier); }
        }

        public int VsPlayerRankedMaat
        {
            get { return (int)Math.Round(VsPlayerRankedMaatBase * GlobalMaatMultiplier); }
        }

        public int VsPlayerArenaMaat
        {
            get { return (int)Math.Round(VsPlayerArenaMaatBase * GlobalMaatMultiplier); }
        }

        public int VsPlayer2v2Maat
        {
            get { return (int)Math.Round(VsPlayer2v2MaatBase * GlobalMaatMultiplier); }
        }

        /// <summary>
        /// Every gold property uses GlobalGoldMultiplier. For example, at 1.5 a player win gives 40
        /// * 1.5 = 60, a loss gives 15 * 1.5 = 22.5, which rounds to 22, and an AI win gives 15.
        /// </summary>
        public int VsAiWinGold
        {
            get { return (int)Math.Round(VsAiGoldBase * GlobalGoldMultiplier); }
        }

        public int VsPlayerWinGold
        {
            get { return (int)Math.Round(VsPlayerGoldBase * GlobalGoldMultiplier); }
        }

        public int VsPlayerLossGold
        {
            get { return (int)Math.Round(VsPlayerLossGoldBase * GlobalGoldMultiplier); }
        }


        [SettingDescription("The amount of bonus gold earned for winning against the AI")]
        public int VsAiWinBonusGoldBase = 40;
        [SettingDescription("The amount of bonus gold earned for winning against another player")]
        public int VsPlayerWinBonusGoldBase = 80;
        [SettingDescription("The amount of bonus gold earned for losing against another player")]
        public int VsPlayerLossBonusGoldBase = 35;

        /// <summary>
        /// The bonus gold amounts scale by the same GlobalGoldMultiplier as regular gold. For
        /// example, at 1.25 a player win bonus becomes 80 * 1.25 = 100.
        /// </summary>
        public int VsAiWinBonusGold
        {
            get { return (int)Math.Round(VsAiWinBonusGoldBase * GlobalGoldMultiplier); }
        }

        public int VsPlayerWinBonusGold
        {
            get { return (int)Math.Round(VsPlayerWinBonusGoldBase * GlobalGoldMultiplier); }
        }

        public int VsPlayerLossBonusGold
        {
            get { return (int)Math.Round(VsPlayerLossBonusGoldBase * GlobalGoldMultiplier); }
        }

        [SettingDescription("Probability to get a weekly chest seal vs an AI. [0.0-1.0]")]
        public double VsAiEmblemProbabilityBase = 0.1;
        /// <summary>
        /// The product is not clamped to the documented [0.0-1.0] range. For example, a multiplier
        /// of 4 turns 0.333 into 1.332.
        /// </summary>
        public double VsAiEmblemProbability
        {
            get { return VsAiEmblemProbabilityBase * GlobalEmblemMultiplier; }
        }

        [SettingDescription("Probability to get a weekly chest seal vs a player. [0.0-1.0]")]
        public double VsPlayerEmblemProbabilityBase = 0.333;
        public double VsPlayerEmblemProbability
        {
            get { return VsPlayerEmblemProbabilityBase * GlobalEmblemMultiplier; }
        }

        /// <summary>
        /// The relic, portrait, cardback and daily-win probabilities are plain fields. No global
        /// multiplier is applied to them.
        /// </summary>
        [SettingDescription("Probability to get an unowned path or power vs an AI. [0.0-1.0]")]
        public double VsAiRelicProbability = 0.1;

        [SettingDescription("Probability to get an unowned path or power vs a player. [0.0-1.0]")]
        public double VsPlayerRelicProbability = 0.333;

        [SettingDescription("Probability to get an portrait vs an ai. [0.0-1.0]")]
        public double VsAiPortraitProbability = 0.333;

        [SettingDescription("Probability to get an random portrait vs a player. [0.0-1.0]")]
        public double VsPlayerPortraitProbability = 0.1;

        [SettingDescription("Probability to get a random cardback vs an ai. [0.0-1.0]")]
        public double VsAiCardbackProbability = 0.05;

        [SettingDescription("Probability to get a random cardback vs a player. [0.0-1.0]")]
        public double VsPlayerCardbackProbability = 0.2;

        [SettingDescription("Probability to get a daily win. [0.0-1.0]")]
        public double VsAiDailyWinProbability = 1.0;

        [SettingDescription("Probability to get a daily win. [0.0-1.0]")]
        public double VsPlayerDailyWinProbability = 1.0;

        [SettingDescription("Extra coin awarded for a perfect gauntlet run.")]
        public int PerfectGauntletExtraCoin = 10;
        [SettingDescription("Extra bonus coin awarded for a perfect gauntlet run.")]
        public int PerfectGauntletExtraBonusCoin = 40;

        [SettingDescription("Global crafting make multipliers.")]
        public float[] CraftingMakeMultipliers = new float[4] { 1.0f, 1.0f, 1.0f, 1.0f };

        [SettingDescription("Global crafting unmake multipliers.")]
        public float[] CraftingUnmakeMultipliers = new float[4] { 1.0f, 1.0f, 1.0f, 1.0f };

        [SettingDescription("Global crafting unmake multipliers for wild cards.")]
        public float[] CraftingUnmakeWildMultipliers = new float[4] { 2f, 2f, 2f, 2f };

        [SettingDescription("Where clients fetch gallery data from. {0} is the resolution. {1} is the card art name.")]
        public string GalleryUrlFormat = "https://www.game-portal.example/static/gallery/{0}/{1}";

        [SettingDescription("How many emblems to unlock a weekly chest")]
        public int WeeklyChestEmblemCost = 5;

        [SettingDescription("How much energy the player can store")]
        public TimeSpan WeeklyChestMaxEnergy = Globals.WeeklyChestMaxEnergy;

        [SettingDescription("How much energy it costs to open a chest")]
        public TimeSpan WeeklyChestEnergyCost = Globals.WeeklyChestEnergyCost;

        [SettingDescription("The hash of the string table.")]
        public string English_US_StringTableHash;

        [SettingDescription("The hash of the world string table.")]
        public string English_US_WorldStringsHash;

        [SettingDescription("The hash of the server string table.")]
        public string English_US_ServerStringsHash;

        [SettingDescription("The server's OAuth client id for logging in with google most platforms")]
        public string LoginWithGoogleServerClientOAuthId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";

        [SettingDescription("The server's OAuth client id for logging in with google on android")]
        public string LoginWithGoogleOnAndroidServerClientOAuthId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";

        [SettingDescription("Password minimum score. 0 # too guessable: risky password. (guesses < 10^3), 1 # very guessable: protection from throttled online attacks. (guesses < 10^6),  2 # somewhat guessable: protection from unthrottled online attacks. (guesses < 10^8), 3 # safely unguessable: moderate protection from offline slow-hash scenario. (guesses < 10^10), 4 # very unguessable: strong protection from offline slow-hash scenario. (guesses >= 10^10)")]
        public int PasswordStrengthScoreMinimum = 2;

        [SettingDescription("Match types that can be disabled server side. Separate by white space.")]
        public string DisabledGameModes;

        [SettingDescription("Twitch overlay oauth client id")]
        public string TwitchOverlayOAuthClientId = "YOUR_TWITCH_CLIENT_ID";

        [SettingDescription("Twitch overlay oauth client id")]
        public string TwitchOverlayPubSubUrlBase = "https://api.twitch.tv";

        [SettingDescription("The patch highlight news URL. e.g. /permalink/patch-notes-v0-12-1")]
        public string PatchHighlightUrl = "/News";

        [SettingDescription("The amount of accumulated disconnected time that must pass before player auto-conceded.")]
        public TimeSpan DisconnectedGracePeriod = TimeSpan.FromSeconds(90.0);

        [SettingDescription("The max amount of disconnected grace time that a player can accumulate.")]
        public TimeSpan DisconnectedGraceTimeMax = TimeSpan.FromSeconds(180.0);

        [SettingDescription("The amount of disconnected grace time that the player accumulates per turn.")]
        public TimeSpan DisconnectedGraceBonusPerTurn = TimeSpan.FromSeconds(10.0);

        [SettingDescription("The max allowed amount of grace time that the end turn timer is paused when a player is disconnected.")]
        public TimeSpan DisconnectedEndTurnPauseTimeMax = TimeSpan.FromSeconds(10.0);

        [SettingDescription("The max amount of bonus time that can be earned per turn.")]
        public TimeSpan EndTurnTimePerTurnBonusMax = TimeSpan.FromSeconds(10.0);

        [SettingDescription("Maximum end turn time that can be banked as a multiplier of the game's TurnTime.")]
        public float EndTurnTimeBankMultiplier = 1.0f;

        [SettingDescription("How much time a player has to make a decision when it is not their turn.")]
        public TimeSpan OutOfTurnDecisionTimeLimit = TimeSpan.FromSeconds(20.0);

        [SettingDescription("Is Q-mode enabled.")]
        public bool QModeEnabled = true;

        [SettingDescription("The base url to fetch game data.")]
        public string GameDataUrlBase = "https://www.game-portal.example/static/gamedata/tc";

        [SettingDescription("True if the sever and client and update game data live.")]
        public bool RemoteGameDataEnabled;

        [SettingDescription("Client events budget to send server, per minute")]
        public int ClientEventThrottle = 60;

        [SettingDescription("The chat filter black list")]
        [DisplayAsTextArea]
        public string ChatFilterBlacklist;

        [SettingDescription("The chat filter white list")]
        [DisplayAsTextArea]
        public string ChatFilterWhitelist;

        [SettingDescription("The current card sets. CardSet NotBefore NotAfter. Date in ISO 8601 notation (yyyy-mm-ddThh:mm:ss)")]
        [DisplayAsTextArea]
        public string CurrentCardSets = "Core\t2010-01-01T00:00:00\t\t3000-01-01T00:00:00";

        /// <summary>
        /// The cache key and the set that was built from it. The set is created once and refilled
        /// in place, never replaced.
        /// </summary>
        private string currentCardSetDataCachedStr;
        private readonly HashSet<CardSetData> currentCardSetData = new HashSet<CardSetData>();

        /// <summary>
        /// Sets that are currently natively addressable via server requests.
        /// </summary>
        public HashSet<CardSetData> CurrentCardSetData
        {
            get
            {
                lock (this)
                {
                    // When the text changes, the same HashSet instance is cleared and refilled.
                    // Any caller still holding a reference from an earlier read therefore sees the
                    // new contents. Entries that the set considers equal collapse into one.
                    if (currentCardSetDataCachedStr != CurrentCardSets)
                    {
                        currentCardSetDataCachedStr = CurrentCardSets;
                        currentCardSetData.Clear();
                        foreach (var csd in CardSetData.ParseGameSetting(currentCardSetDataCachedStr))
                        {
                            currentCardSetData.Add(csd);
                        }
                    }
                    return currentCardSetData;
                }
            }
        }
    }

    /// <summary>
    /// Holds one GameSettings instance and notifies subscribers of changes. Replacing the whole
    /// instance is reported as a single reset entry, while ApplyChanges reports the caller's own
    /// change list.
    /// </summary>
    public class GameSettingsHandleSimple : IGameSettingsHandle
    {
        private readonly ILog Log;

        public event EventHandler<SettingsChangedArgs> OnGameSettingsChanged;

        private GameSettings gameSettings;
        public GameSettings GameSettings
        {
            get { return gameSettings; }
            // The event fires only when a different reference is assigned. Assigning the current
            // instance again does nothing. The notification carries one SettingChanged.Reset entry
            // built with an empty string.
            set
            {
                if (gameSettings != value)
                {
                    gameSettings = value;
                    var changes = new List<SettingChanged>()
                    {
                        SettingChanged.Reset(string.Empty),
                    };
                    OnGameSettingsChanged?.Invoke(this, new SettingsChangedArgs(changes));
                }
            }
        }

        public GameSettingsHandleSimple(ILog log) { Log = log; }

        /// <summary>
        /// The changes are applied in list order to the current instance. The event then fires
        /// once, carrying the same list. When Log.Verify does not confirm a non-null list, nothing
        /// is applied and no event fires.
        /// </summary>
        public void ApplyChanges(List<SettingChanged> changes)
        {
            if (Log.Verify(changes != null))
            {
                foreach (var change in changes)
                {
                    // Each change gets the handle's log along with the settings it mutates. A
                    // later change in the list can therefore overwrite an earlier one.
                    change.Apply(Log, gameSettings);
                }
                OnGameSettingsChanged?.Invoke(this, new SettingsChangedArgs(changes));
            }
        }
    }

    /// <summary>
    /// Client-side configuration. It is built by Init from a JSON file and then from command-line
    /// overrides.
    /// </summary>
    public class ClientSettings : MTSingleton<ClientSettings>, ISingleton
    {
        private delegate bool TryParseDelegate<T>(string str, out T value);

        public string SiteConfigUrl = "https://www.game-portal.example/SiteConfig";

        public string StreamingAssetsFallback;

        /// <summary>
        /// 10 * 1000 ms, that is, a 10-second connect timeout.
        /// </summary>
        public long ConnectTimeoutMs = 10 * 1000;

        /// <summary>
        /// Loading happens in three steps. Init starts from defaults, replaces them with the parsed
        /// contents of ClientSettings.txt when that file exists and is not empty, and then applies
        /// command-line overrides on top. Command-line values therefore win over the file.
        /// </summary>
        public ISingleton Init()
        {
            // Init builds and returns a separate instance. It does not populate the instance it is
            // called on.
            ClientSettings cs = new ClientSettings();
            
            string clientSettingsJson = null;
            // The file is looked up directly under Application.dataPath. An empty file is treated
            // the same as a missing one.
            var clientSettingsPath = FileSystem.PathCombine(Application.dataPath, "ClientSettings.txt");
            if (FileSystem.FileExists(clientSettingsPath))
                clientSettingsJson = FileSystem.ReadAllText(clientSettingsPath);

            if (!string.IsNullOrEmpty(clientSettingsJson))
            {
                XDebug.Log($"Client settings read from: {clientSettingsPath}");
                // Parse writes into cs through out, so a failed parse puts the defaults back
                // into cs.
                if (!Json.Parse(clientSettingsJson, out cs, out string exception))
                {
                    XDebug.LogError($"Failed to parse client settings: {exception}");
                    cs = new ClientSettings();
                }
            }
            else
            {
                XDebug.Log($"No client settings found at {clientSettingsPath}");
            }

            var args = System.Environment.GetCommandLineArgs();
            if (args != null)
            {
                // GetFields without binding flags returns public fields only. That makes
                // SiteConfigUrl, StreamingAssetsFallback and ConnectTimeoutMs overridable by name.
                FieldInfo[] fields = typeof(ClientSettings).GetFields();
                for (int i = 0; i < args.Length; ++i)
                {
                    foreach (var fi in fields)
                    {
                        // The field name is matched without regard to case after a leading dash.
                        // For example, "-connecttimeoutms 5000" sets ConnectTimeoutMs to 5000.
                        if (XString.EqualsIgnoreCase(args[i], $"-{fi.Name}", StringComparison.OrdinalIgnoreCase))
                        {
                            // The value is the next argument, and the index moves past it. A flag
                            // given as the last argument has no value and changes nothing.
                            ++i;
                            if (i < args.Length)
                            {
                                var str = args[i];
                                var type = fi.FieldType;
                                object value = str;
                                // A string field takes the text as is. Each TryParseIfType call
                                // succeeds only for its own numeric type. A field of any other
                                // type, such as bool or an enum, matches none of them and stays
                                // unchanged.
                                if (type == typeof(string)
                                    || TryParseIfType<byte>(byte.TryParse, type, str, out value)
                                    || TryParseIfType<sbyte>(sbyte.TryParse, type, str, out value)
                                    || TryParseIfType<short>(short.TryParse, type, str, out value)
                                    || TryParseIfType<ushort>(ushort.TryParse, type, str, out value)
                                    || TryParseIfType<int>(int.TryParse, type, str, out value)
                                    || TryParseIfType<uint>(uint.TryParse, type, str, out value)
                                    || TryParseIfType<long>(long.TryParse, type, str, out value)
                                    || TryParseIfType<ulong>(ulong.TryParse, type, str, out value)
                                    || TryParseIfType<float>(float.TryParse, type, str, out value)
                                    || TryParseIfType<double>(double.TryParse, type, str, out value)
                                    || TryParseIfType<decimal>(decimal.TryParse, type, str, out value))
                                {
                                    // value holds a boxed value of exactly the field's type, which
                                    // is what FieldInfo.SetValue needs.
                                    fi.SetValue(cs, value);
                                }
                            }
                        }
                    }
                }
            }

            return cs;
        }

        /// <summary>
        /// Returns true with the parsed value only when type equals T and parsing succeeds. When
        /// the type matches but the text does not parse, it logs a warning and returns false. The
        /// later calls in the chain all fail the type check, so the field keeps its earlier value.
        /// </summary>
        private static bool TryParseIfType<T>(TryParseDelegate<T> tryParse, Type type, string str, out object value)
        {
            value = null;
            if (type == typeof(T))
            {
                T outval;
                if (tryParse(str, out outval))
                {
                    value = outval;
                    return true;
                }
                else
                {
                    XDebug.LogWarning("Failed to parse {0} as {1}", str, typeof(T));
                }
            }
            return false;
        }
    }
}
