/*
 * Holds per-player data for the card game: a deck's cardback pair, a deck summary, win and brawl
 * counters, per-ability tooltip preferences, and a daily-reset helper. UserSettings keeps a static
 * ability-to-bit map that Init must build before the tooltip methods can find anything. The
 * per-user Tooltips dictionary then stores one hidden bit per ability.
 */
using BrisaTec.Util;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Two cardbacks are equal only when both background and trim match.
    /// </summary>
    [Readable]
    public struct DeckCardback
    {
        public GUID CardbackBackground;
        public GUID CardbackTrim;

        public static bool operator ==(DeckCardback a, DeckCardback b) { return a.CardbackBackground == b.CardbackBackground && a.CardbackTrim == b.CardbackTrim; }
        public static bool operator !=(DeckCardback a, DeckCardback b) { return a.CardbackBackground != b.CardbackBackground || a.CardbackTrim != b.CardbackTrim; }
        public override bool Equals(object obj)
        {
            if (obj is DeckCardback == false)
                return false;
            // Make the compiler exercise operator ==.
            return this == (DeckCardback)obj;
        }
        public override int GetHashCode()
        {
            // Swapping background and trim gives the same hash, which is allowed because equality
            // still tells them apart.
            return CardbackBackground.GetHashCode() ^ CardbackTrim.GetHashCode();
        }

        public DeckCardback(GUID background, GUID trim)
        {
            CardbackBackground = background;
            CardbackTrim = trim;
        }
    }

    /// <summary>
    /// Only identity and art are set by the constructor; every other field starts at its default
    /// until assigned.
    /// </summary>
    public class DeckDigest
    {
        // core values (not modified)
        public DBID Dbid;
        public string Name;
        public GUID Art;

        // full deck values (only modified by property setters at byte-crunch-time)
        public uint Count;
        public GUID PathCard;
        public GUID PowerCard;
        public uint CardColorFlags;
        public DeckFlags Flags;

        // optional special deck threading values.
        public uint W, L, T;

        public DeckDigest(DBID dbid, string name, GUID art)
        {
            this.Dbid = dbid;
            this.Name = name;
            this.Art = art;
        }

        public bool IsStandardLegal { get { return (Flags & DeckFlags.StandardLegal) != 0; } }
        public bool IsPhantom { get { return (Flags & DeckFlags.Phantom) != 0; } }
        public bool IsFeatured { get { return (Flags & DeckFlags.Featured) != 0; } }
        /// <summary>
        /// A phantom deck is equippable only while the global ClientController.Instance reports
        /// QModeEnabled, so the result can change without the digest changing.
        /// </summary>
        public bool IsEquippable { get { return IsStandardLegal && (IsPhantom == false || ClientController.Instance.QModeEnabled == true); } }
    }

    /// <summary>
    /// Mutable struct: RecordWin and the brawl methods change the instance they are called on, so
    /// calling them on a copy leaves the original unchanged.
    /// </summary>
    public struct PlayStats
    {
        public System.Collections.Generic.Dictionary<MatchType, int> WinsByMatchType;
        public int BrawlS, BrawlT;

        public int Wins
        {
            get
            {
                int wins = 0;
                if (WinsByMatchType != null)
                {
                    foreach (var kvp in WinsByMatchType)
                        wins += kvp.Value;
                }
                return wins;
            }
        }

        /// <summary>
        /// Creates the dictionary on first use and stores the old count plus one; a Brawl win also
        /// advances the brawl streak.
        /// </summary>
        public void RecordWin(MatchType matchType)
        {
            if (WinsByMatchType == null)
                WinsByMatchType = new System.Collections.Generic.Dictionary<MatchType, int>();
            int wins = WinsByMatchType.GetOrAdd(matchType);
            WinsByMatchType[matchType] = wins + 1;
            if (matchType == MatchType.Brawl)
                recordBrawlWin();
        }
        /// <summary>
        /// BrawlT is a streak: a negative value is cleared, then each win adds one, and on reaching
        /// MaxBrawlS (3) it resets while BrawlS rises by one, capped at 3. Example: BrawlS 0 and
        /// BrawlT 2, one win gives BrawlT 3, so BrawlT becomes 0 and BrawlS 1.
        /// </summary>
        public void recordBrawlWin()
        {
            if (BrawlT < 0)
                BrawlT = 0;
            BrawlT++;
            if (BrawlT == MaxBrawlS)
            {
                BrawlT = 0;
                BrawlS = XMath.Clamp(BrawlS + 1, MinBrawlS, MaxBrawlS);
            }
        }

        /// <summary>
        /// A loss clears a positive streak and lowers BrawlS by one, floored at MinBrawlS, so -8
        /// stays -8.
        /// </summary>
        public void RecordBrawlLoss()
        {
            if (BrawlT > 0)
                BrawlT = 0;
            BrawlS = XMath.Clamp(BrawlS - 1, MinBrawlS, MaxBrawlS);
        }

        /// <summary>
        /// Serves both as the top of the BrawlS range and as the streak length needed to step up.
        /// </summary>
        public const int MaxBrawlS = 3;
        public const int MinBrawlS = -8;

        public int BrawlLevelModifier { get { return BrawlS; } }
    }

    [Readable]
    public class UserSettings
    {
        public uint LastSavedCRC { get; set; }

        /// <summary>
        /// Feeds the entry count, then each key and mask in enumeration order; a null Tooltips
        /// returns 0.
        /// </summary>
        public uint CalculateCRC()
        {
            uint crc = 0;
            if (Tooltips != null)
            {
                crc = CRC32.Add(Tooltips.Count, crc);
                foreach (KeyValuePair<int, ulong> pair in Tooltips)
                {
                    crc = CRC32.Add(pair.Key, crc);
                    crc = CRC32.Add(pair.Value, crc);
                }
            }
            return crc;
        }

        /// <summary>
        /// Records the CRC of the settings as received, as a baseline for later CalculateCRC
        /// results.
        /// </summary>
        public void OnReceive()
        {
            LastSavedCRC = CalculateCRC();
        }

        /// <summary>
        /// Sparse bit set keyed by flagIndex / 64. A set bit hides that ability's tooltip; a
        /// missing word or a null dictionary means all are shown.
        /// </summary>
        [OmitIfDefault]
        public Dictionary<int, ulong> Tooltips;

        /// <summary>
        /// Shared by all instances and null until Init runs.
        /// </summary>
        private static Dictionary<GUID, int> abilityToFlagLookup = null;

        /// <summary>
        /// Builds the map under a lock on the database, giving the named abilities indices 0
        /// through 39, so they all fall in Tooltips word 0. Names the database lacks fail the
        /// Verify and are skipped.
        /// </summary>
        public static void Init(CardAbilityDatabase abilitydb)
        {
            if (XDebug.Verify(abilitydb != null))
            {
                lock (abilitydb)
                {
                    abilityToFlagLookup = new Dictionary<GUID, int>();
                    int maxFlagIndex = 0;
                    init(abilitydb, abilityToFlagLookup, "Stealth", 0, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Pawn", 1, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Invulnerable", 2, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Defender", 3, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Backline", 4, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Agile", 5, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Warded", 6, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "DamageReduction", 7, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Frailty", 8, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Swift", 9, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Haste", 10, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "FirstStrike", 11, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "DoubleStrike", 12, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Overrun", 13, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "DeathTouch", 14, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Piercing", 15, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Blast", 16, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Slayer", 17, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Regenerate", 18, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "LifeLink", 19, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Teleport", 20, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Immobile", 21, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Stunned", 22, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Focused", 23, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Unsilenceable", 24, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Silenced", 25, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Blight", 26, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Awaken", 27, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Demise", 28, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Banish", 29, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Breach", 30, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Sap", 31, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Empower", 32, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "ActionCost", 33, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Energy", 34, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "RestoreAction", 35, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Divination", 36, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Pursuit", 37, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "Sacrifice", 38, ref maxFlagIndex);
                    init(abilitydb, abilityToFlagLookup, "EnergyActionCost", 39, ref maxFlagIndex);     
                }
            }
        }
        /// <summary>
        /// Dictionary.Add throws if two names resolve to the same GUID.
        /// </summary>
        static void init(CardAbilityDatabase abilitydb, Dictionary<GUID, int> lookup, string abilityName, int flagIndex, ref int maxIndex)
        {
            CardAbilityData abilitydata = abilitydb.GetByName(abilityName);
            if (XDebug.Verify(abilitydata != null && abilitydata.guid != GUID.Invalid))
            {
                lookup.Add(abilitydata.guid, flagIndex);
                if (flagIndex > maxIndex)
                    maxIndex = flagIndex;
            }
        }


        /// <summary>
        /// Throws NullReferenceException if Init has not run. Checks the GUID as given, without
        /// EquivGuid mapping.
        /// </summary>
        public static bool HasShowTooltipSetting(GUID abilityguid)
        {
            return abilityToFlagLookup.ContainsKey(abilityguid);
        }

        /// <summary>
        /// True clears the bit to show the tooltip and false sets it to hide it. GUIDs not in the
        /// map change nothing.
        /// </summary>
        public void SetShowTooltip(GUID abilityguid, bool value)
        {
            int flagIndex = 0;
            if (XDebug.Verify(abilityToFlagLookup != null && abilityToFlagLookup.TryGetValue(abilityguid, out flagIndex)))
            {
                if (Tooltips == null)
                {
                    if (value == true)
                        return;
                    Tooltips = new Dictionary<int, ulong>();
                }
                // Example: flagIndex 33 gives word 0 and mask 1UL << 33.
                int tooltipsIndex = flagIndex / 64;
                int bitShiftAmt = flagIndex % 64;
                ulong tooltipsMask;
                // A missing word already means shown: hiding creates it with only this bit, and
                // showing has nothing to clear.
                if (!Tooltips.TryGetValue(tooltipsIndex, out tooltipsMask))
                {
                    if (value == false)
                        Tooltips.Add(tooltipsIndex, 1UL << bitShiftAmt);
                    return;
                }

                if (value == false)
                    Tooltips[tooltipsIndex] = tooltipsMask | 1UL << bitShiftAmt;
                else
                {
                    ulong amt = 1UL << bitShiftAmt;
                    Tooltips[tooltipsIndex] = tooltipsMask & ~amt;
                }
            }
        }

        /// <summary>
        /// An ability with an EquivGuid is mapped to that GUID first, so it shares its setting.
        /// Missing data, an unknown ability or a missing word all return true.
        /// </summary>
        public bool GetShowTooltip(GUID abilityguid)
        {
            int flagIndex = 0;
            CardAbilityData data = CardAbilityDatabase.Instance.GetCardAbilityData(abilityguid);
            if (!XDebug.Verify(data != null))
                return true;
            if (data.EquivGuid != GUID.Invalid)
                abilityguid = data.EquivGuid;
            if (XDebug.Verify(abilityToFlagLookup != null) && abilityToFlagLookup.TryGetValue(abilityguid, out flagIndex))
            {
                if (Tooltips == null)
                    return true;
                int tooltipsIndex = flagIndex / 64;
                ulong tooltipsMask;
                if (!Tooltips.TryGetValue(tooltipsIndex, out tooltipsMask))
                {
                    return true;
                }
                int bitShiftAmt = flagIndex % 64;
                // Example: mask 0x4 with flagIndex 2 gives a nonzero AND, so the tooltip is hidden
                // and false is returned.
                return ((long)tooltipsMask & 1L << bitShiftAmt) == 0L;
            }
            return true;
        }
    }

    public static class IPlayerDataExtensions
    {
        /// <summary>
        /// Returns true if data was refreshed. You should only save data when this occurs. Unless it already should have been and it just didn't work.
        /// </summary>
        public static bool RefreshDailyRewards(this IPlayerData playerData, DateTime serverTimeUtc, GameSettings gameSettings)
        {
            // If the stored refresh time is already at or after the period start from
            // GameSettings, this period was handled and nothing changes.
            var serverTime = gameSettings.GetLastRewardsRefreshTime(serverTimeUtc);
            if (playerData.LastBonusRefreshTime >= serverTime)
                return false;

            // Once the stored time equals the period start, a second call in the same period
            // returns false.
            playerData.LastBonusRefreshTime = serverTime;
            playerData.PveBonusEarnedToday = 0;
            playerData.PvpBonusEarnedToday = 0;
            playerData.PersistentBonusEarnedToday = 0;
            playerData.DailyWins = 0;

            return true;
        }
    }
}
