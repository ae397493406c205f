/*
 * Loads fixed game data tables from JSON resources: mobs, gauntlet mobs and stages, player levels
 * and Maat tiers, arena rewards, portraits, cardbacks and preconstructed decks. Each database's
 * static LoadFromResource deserializes its named resource, then runs a private PostSerialize that
 * computes a CRC32 checksum, logs the row count, passes the object to WorldDatabase.Backup and
 * builds any lookup dictionaries. Get methods depend on those dictionaries, so they only work on
 * instances that came through LoadFromResource. GauntletDatabase also needs PostProcess after the
 * gauntlet level table is loaded, and the portrait and cardback loads write entries into tables
 * held by LootTableDatabase.Instance, so that database must be loaded first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// One mob's stats, deck names and emote settings; the IJsonSerializeReceiver hooks let it
    /// repair its emote array after loading.
    /// </summary>
    [Serializable]
    public class MobData : Util.IJsonSerializeReceiver
    {
        // these are in-order, must not change
        public GUID guid;

        public string name;
        public string NameKey;
        public int Level;
        public int HitPoints;
        public int HitPointModifierEasy;
        public int StartingHandSize;
        public int StartingHandSizeModifierEasy;
        public int Initiative;
        public int InitiativeModifierEasy;
        public bool editorOnly;
        public bool IsEnabledInRelease;
        public int BrawlMin;
        public int BrawlMax;
        public int BrawlWeight;
        public GUID portrait;
        public string Lore;
        public string CruciblePortrait;
        public AIType aiType;
        public string deck1;
        public string deck2;
        public string deck3;
        public GUID[] StartingInPlayCards;
        public float EmoteReactionDelay;
        public float EmoteDisplayTime;
        public float EmoteDisplayIncrement;
        public string EmoteFont;
        public int EmoteFontSize;
        public UInt32 EmoteColor;
        /// <summary>
        /// Twelve emote slots by default; OnAfterJsonDeserialize restores this length when the JSON
        /// supplies fewer or none.
        /// </summary>
        public string[] Emotes = new string[12];

        /// <summary>
        /// Nothing needs preparing before serialization, so this hook is empty.
        /// </summary>
        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        { }

        /// <summary>
        /// Ensures Emotes holds at least 12 slots so reads at indexes 0 to 11 never go out of
        /// range. For example, JSON with 5 emotes yields a 12-slot array whose first 5 entries are
        /// copied and whose last 7 are null. An array longer than 12 is kept unchanged.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            // Adjust emotes
            if (Emotes == null)
            {
                // With no emotes in the data, all twelve slots are null.
                Emotes = new string[12];
            }
            else if (Emotes.Length < 12)
            {
                var orig = Emotes;
                Emotes = new string[12];
                for (var i = 0; i < orig.Length; ++i)
                {
                    Emotes[i] = orig[i];
                }
            }
        }
    }

    /// <summary>
    /// Mobs keyed by GUID, with a name index derived from them after loading.
    /// </summary>
    [Serializable]
    public class MobDatabase
    {
        public Dictionary<GUID, MobData> byguid;
        [NonSerialized] [OmitFromChecksum] private const string filename = "MobDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;
        /// <summary>
        /// Derived from byguid in PostSerialize, or lazily in Get(string) if it is still null.
        /// </summary>
        [NonSerialized] [OmitFromChecksum] public Dictionary<string, MobData> byname;

        /// <summary>
        /// Replaces a missing byguid with an empty dictionary so the count, the name index and
        /// lookups never dereference null.
        /// </summary>
        void PostSerialize()
        {
            if (byguid == null)
            {
                byguid = new Dictionary<GUID, MobData>();
            }

            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("MobDb mobs: {0}   crc: {1:x}", byguid.Count, checksum);

            byname = new Dictionary<string, MobData>();
            foreach (var m in byguid)
            {
                // Dictionary.Add throws when two mobs share a name or a name is null, so such data
                // stops the load.
                byname.Add(m.Value.name, m.Value);
            }

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static MobDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<MobDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        /// <summary>
        /// Returns null instead of throwing when the GUID is absent; TryGet behaves the same way.
        /// </summary>
        public MobData Get(GUID guid)
        {
            MobData mobData;
            if (this.byguid.TryGetValue(guid, out mobData))
            {
                return mobData;
            }

            return null;
        }

        public MobData TryGet(GUID guid)
        {
            MobData result;
            if (byguid.TryGetValue(guid, out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Builds byname on first use if PostSerialize has not done so, with the same
        /// duplicate-name exception. A null name makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public MobData Get(string name)
        {
            if (byname == null)
            {
                byname = new Dictionary<string, MobData>();
                foreach (var m in byguid)
                {
                    byname.Add(m.Value.name, m.Value);
                }
            }

            MobData result;
            if (byname.TryGetValue(name, out result))
            {
                return result;
            }

            return null;
        }
    }

    /// <summary>
    /// Display settings for a gauntlet opponent; Mana holds one flag per mana type index, sized by
    /// ManaTypes.ManaTypeCount.
    /// </summary>
    [Serializable]
    public class GauntletMobData
    {
        public GUID Portrait;
        public GUID EmoteLike;
        public string NameStyle;
        public string NameTraits;
        public DeckCardback Cardback;
        public bool[] Mana = new bool[ManaTypes.ManaTypeCount];
    }

    /// <summary>
    /// Gauntlet mob rows that callers can enumerate directly in file order, plus an index by
    /// portrait GUID.
    /// </summary>
    [Serializable]
    public class GauntletMobDatabase :IEnumerable<GauntletMobData>
    {
        public List<GauntletMobData> Data;

        [NonSerialized] [OmitFromChecksum] private const string filename = "GauntletMobDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;
        /// <summary>
        /// First row wins for each portrait; built only when Data is present.
        /// </summary>
        [NonSerialized] [OmitFromChecksum] public Dictionary<GUID, GauntletMobData> ByPortraitGuid;

        void PostSerialize()
        {
            checksum = CRC32.AddObject(this, 0, null);

            XDebug.Log("GauntletMobDb count: {0}   crc: {1:x}", Data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);

            // Without Data, ByPortraitGuid stays null.
            if (Data != null)
            {
                ByPortraitGuid = new Dictionary<GUID, GauntletMobData>();
                foreach (var d in Data)
                {
                    // When a later row reuses a portrait, a warning is logged and that row is left
                    // out of the index. It is still enumerated through Data.
                    if (ByPortraitGuid.ContainsKey(d.Portrait))
                    {
                        XDebug.LogWarning("Duplicate portrait in gauntlet mob db");
                        continue;
                    }

                    ByPortraitGuid.Add(d.Portrait, d);
                }
            }
        }

        public static GauntletMobDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<GauntletMobDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        public IEnumerator<GauntletMobData> GetEnumerator()
        {
            return Data.GetEnumerator();
        }
    }

    /// <summary>
    /// Stats granted at one player level.
    /// </summary>
    [Serializable]
    public class PlayerLevelData
    {
        public int Level;
        public int Experience;
        public int HitPoints;
        public int MinDeck;
        public int RelicSlots;
        public int ArtifactSlots;
        public Rewards Rewards;
    }

    [Serializable]
    public class PlayerLevelDatabase
    {
        public List<PlayerLevelData> data;
        [NonSerialized] [OmitFromChecksum] private const string filename = "PlayerLevelDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;

        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("PlayerLevelDb: {0} rows   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        public static PlayerLevelDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<PlayerLevelDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        /// <summary>
        /// Rows must be stored in ascending level order starting at level 1, so level n sits at
        /// index n-1; the Verify also checks that the row found carries that level. For example,
        /// level 3 reads data[2] only if data[2].Level is 3. Level 0 gives index -1 and returns
        /// null.
        /// </summary>
        public PlayerLevelData Get(int level)
        {
            var index = level - 1;

            if (!XDebug.Verify(data != null &&
                               index >= 0 && index < data.Count &&
                               data[index].Level == level))
            {
                return null;
            }

            return data[index];
        }
    }

    /// <summary>
    /// One Maat tier: Maat is the tier's lower threshold, and Index must equal the row's position
    /// in the list.
    /// </summary>
    [Serializable]
    public class PlayerMaatData
    {
        public int Index;
        public int Maat;
        public Rewards Rewards;
    }

    [Serializable]
    public class PlayerMaatDatabase
    {
        public List<PlayerMaatData> data = new List<PlayerMaatData>();
        [NonSerialized] [OmitFromChecksum] private const string filename = "PlayerMaatDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;

        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("PlayerMaatDb: {0} rows   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        public static PlayerMaatDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<PlayerMaatDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        /// <summary>
        /// Unlike the level table, the index is the list position with no offset, and the row's
        /// Index field must match it.
        /// </summary>
        public PlayerMaatData Get(int index)
        {
            if (!XDebug.Verify(data != null &&
                               index >= 0 && index < data.Count &&
                               data[index].Index == index))
            {
                return null;
            }

            return data[index];
        }

        /// <summary>
        /// Returns the position of the tier whose Maat threshold is the largest one not above maat.
        /// This relies on data being sorted ascending by Maat.
        /// </summary>
        public int GetIndex(int maat)
        {
            if (!XDebug.Verify(data != null))
            {
                return 0;
            }

            // An exact match returns that row's index; a negative result is treated as the bitwise
            // complement of the insertion point.
            var index = Algorithm.BinarySearch<PlayerMaatData, int>(data, maat, (a, b) => { return a.CompareTo(b.Maat); });
            if (index < 0)
            {
                // The tier just before the insertion point is the bracket. With thresholds 0, 100
                // and 250, a maat of 180 has insertion point 2, giving index 1, the 100 tier. A
                // value below the first threshold gives -1, which is clamped to 0.
                index = XMath.Max(0, ~index - 1);
            }

            if (!XDebug.Verify(index >= 0 && index < data.Count))
            {
                return 0;
            }

            var maatData = data[index];
            // These Verify results are ignored: a value below the first threshold still returns
            // index 0, with only the verification failure logged.
            XDebug.Verify(maat >= maatData.Maat);

            // The last tier has no upper bound, so only earlier tiers are checked against the next
            // threshold.
            if (index < (data.Count - 1))
            {
                var nextMaatData = data[index + 1];
                XDebug.Verify(maat < nextMaatData.Maat);
            }

            return index;
        }
    }

    /// <summary>
    /// Per-level gauntlet settings; Level joins these rows to stage rows in GauntletDatabase.
    /// </summary>
    [Serializable]
    public class GauntletLevelData
    {
        public int Level;
        public int Lives;
    }

    [Serializable]
    public class GauntletLevelDatabase
    {
        public List<GauntletLevelData> data;
        [NonSerialized] [OmitFromChecksum] private const string filename = "GauntletLevelDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;

        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("GauntletLevelDb: {0} rows   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        public static GauntletLevelDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<GauntletLevelDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }
    }

    /// <summary>
    /// One gauntlet stage; Level names the GauntletLevelData row it belongs to.
    /// </summary>
    [Serializable]
    public class GauntletData
    {
        public int Level;
        public int Stage;
        public int Pool0;
        public int Pool1;
        public int Options;
        public int Path;
        public int Power;
        public int Skip;
        public int Health;
        public int Initiative;
        public int Think;
        public int EmblemChance;
        public int ColorsWeight2;
        public int ColorsWeight3;
        public GUID MatchReward;
        public GUID EndReward;
    }

    [Serializable]
    public class GauntletDatabase
    {
        public List<GauntletData> data;
        /// <summary>
        /// Built by PostProcess, not by loading, so it stays null until PostProcess runs.
        /// </summary>
        [NonSerialized] [OmitFromChecksum] public List<GauntletLevel> levels;
        [NonSerialized] [OmitFromChecksum] private const string filename = "GauntletDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;

        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("GauntletDb: {0} rows   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        /// <summary>
        /// Must run after wdb.gauntletleveldb is loaded. For each level row, in that table's order,
        /// it collects the stage rows whose Level matches, keeping their file order, so a stage's
        /// number within its level is its order of appearance. Stage rows that match no level are
        /// dropped, and a level with no stages gets an empty list.
        /// </summary>
        public void PostProcess(WorldDatabase wdb)
        {
            levels = new List<GauntletLevel>();
            foreach (var l in wdb.gauntletleveldb.data)
            {
                var level = new GauntletLevel()
                {
                    levelData = l,
                    stages = new List<GauntletData>()
                };
                foreach (var s in data)
                {
                    if (s.Level == l.Level)
                    {
                        level.stages.Add(s);
                    }
                }

                levels.Add(level);
            }
        }

        public static GauntletDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<GauntletDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        /// <summary>
        /// Level is 1-based and stage is 0-based: level 2, stage 0 reads levels[1].stages[0].
        /// Unlike GetLevel, this does not check that the stored level number matches. Out of range,
        /// it returns null.
        /// </summary>
        public GauntletData GetStage(int level, int stage)
        {
            var index = level - 1;
            if (XDebug.Verify(levels != null &&
                              index >= 0 && index < levels.Count &&
                              stage >= 0 && stage < levels[index].stages.Count))
            {
                return levels[index].stages[stage];
            }

            return null;
        }

        /// <summary>
        /// Returns 0 when PostProcess has not run or the level is out of range.
        /// </summary>
        public int GetNumStagesInLevel(int level)
        {
            var index = level - 1;
            if (XDebug.Verify(levels != null &&
                              index >= 0 && index < levels.Count))
            {
                return levels[index].stages.Count;
            }

            return 0;
        }

        /// <summary>
        /// Returns null unless the level row at index level-1 actually carries that level number.
        /// </summary>
        public GauntletLevelData GetLevel(int level)
        {
            var index = level - 1;
            if (XDebug.Verify(levels != null &&
                              index >= 0 && index < levels.Count &&
                              levels[index].levelData.Level == level))
            {
                return levels[index].levelData;
            }

            return null;
        }

        public int GetNumLevels()
        {
            if (XDebug.Verify(levels != null))
            {
                return levels.Count;
            }

            return 0;
        }

        /// <summary>
        /// Pairs a level row with its stages; copies of this struct share the same stages list.
        /// </summary>
        public struct GauntletLevel
        {
            public GauntletLevelData levelData;
            public List<GauntletData> stages;
        }
    }

    [Serializable]
    public class ArenaData
    {
        public int WinCount;
        public GUID Reward;
    }

    [Serializable]
    public class ArenaDatabase
    {
        public List<ArenaData> data = new List<ArenaData>();
        [NonSerialized] [OmitFromChecksum] private const string filename = "ArenaDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;

        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("ArenaDb: {0} rows   crc: {1:x}", data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        public void PostProcess(WorldDatabase wdb)
        {
        }

        public static ArenaDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<ArenaDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        /// <summary>
        /// The row position is the win count, and the WinCount field is not consulted: 3 wins reads
        /// data[3]. Out of range, it returns GUID.Invalid.
        /// </summary>
        public GUID GetRewards(int winCount)
        {
            if (XDebug.Verify(data != null &&
                              winCount >= 0 && winCount < data.Count))
            {
                return data[winCount].Reward;
            }

            return GUID.Invalid;
        }
    }

    [Serializable]
    public class PlayerPortraitData
    {
        public string Name;
        public GUID Portrait;
        public bool DefaultUnlocked;
        public int RandomLootWeight;
        public bool Hidden;
    }

    [Serializable]
    public class PlayerPortraitDatabase : IEnumerable<PlayerPortraitData>
    {
        public List<PlayerPortraitData> Data;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        [NonSerialized] [OmitFromChecksum] private static PlayerPortraitDatabase instance;

        [NonSerialized] [OmitFromChecksum] private const string filename = "PlayerPortraitDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;
        [NonSerialized] [OmitFromChecksum] public Dictionary<GUID, PlayerPortraitData> ByGuid;

        private PlayerPortraitDatabase()
        {
            // Private constructor to this singleton class.
            instance = this;
        }

        /// <summary>
        /// Appends each portrait with a positive RandomLootWeight to both random portrait tables as
        /// a pick-one entry, then calls PostProcess on each table so it takes in the new entries.
        /// If either table is missing, nothing is added. Entries are appended to whatever the
        /// tables already hold.
        /// </summary>
        private void GenerateRandomPortraitLootTable()
        {
            var loot = LootTableDatabase.Instance.Get(LootTableDatabase.Instance.RandomPortraitTable);
            var unownedLoot = LootTableDatabase.Instance.Get(LootTableDatabase.Instance.RandomUnownedPortraitTable);

            if (XDebug.Verify(loot != null) && XDebug.Verify(unownedLoot != null))
            {
                foreach (var portrait in Data)
                {
                    if (portrait.RandomLootWeight > 0)
                    {
                        // Each table gets its own entry object rather than a shared one.
                        loot.PickOneEntries.Add(CreatePortraitLootTableEntry(portrait));
                        unownedLoot.PickOneEntries.Add(CreatePortraitLootTableEntry(portrait));
                        
                    }
                }
                
                loot.PostProcess();
                unownedLoot.PostProcess();
            }
        }

        /// <summary>
        /// Always grants exactly one of the portrait, weighted by its RandomLootWeight.
        /// </summary>
        private static LootTableEntry CreatePortraitLootTableEntry(PlayerPortraitData portraitEntry)
        {
            return new LootTableEntry()
            {
                Guid = portraitEntry.Portrait,
                QuantityMin = 1,
                QuantityMax = 1,
                Weight = portraitEntry.RandomLootWeight
            };
        }

        /// <summary>
        /// When portraits are duplicated, the first one is kept with a warning; the cardback and
        /// precon databases throw instead. Loot table generation comes last, after the checksum and
        /// backup.
        /// </summary>
        private void PostSerialize()
        {
            ByGuid = new Dictionary<GUID, PlayerPortraitData>();
            foreach (var p in Data)
            {
                if (!ByGuid.ContainsKey(p.Portrait))
                {
                    ByGuid.Add(p.Portrait, p);
                }
                else
                {
                    XDebug.LogWarning("Duplicate portrait framing guid: {0}", p.Portrait);
                }
            }

            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("PlayerPortraitDb count: {0}   crc: {1:x}", Data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);

            GenerateRandomPortraitLootTable();
        }

        /// <summary>
        /// Deserialize JSON 'filename' data and return the result.
        /// </summary>
        public static PlayerPortraitDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<PlayerPortraitDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        public IEnumerator<PlayerPortraitData> GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        /// <summary>
        /// Returns null for an unknown GUID, since TryGetValue leaves result at its default.
        /// </summary>
        public PlayerPortraitData Get(GUID guid)
        {
            PlayerPortraitData result;
            ByGuid.TryGetValue(guid, out result);
            return result;
        }
    }

    [Serializable]
    public class CardbackData
    {
        public GUID Guid;
        public string Name;
        public string File;
        public CardbackType Type;
        public bool DefaultUnlocked;
        public int RandomLootWeight;
        public bool Hidden;

        // a cardback can optionally specify up to three override tint colors
        public uint TintColor0;

        public uint TintColor1;
        public uint TintColor2;
        public string TintFile;
    }

    /// <summary>
    /// Cardbacks keyed by GUID; loading also feeds the random cardback loot tables and creates one
    /// single-cardback table per named cardback.
    /// </summary>
    [Serializable]
    public class CardbackDatabase : IEnumerable<CardbackData>
    {
        public List<CardbackData> Data;
        public GUID RhinoDevCardback;
        [NonSerialized] [OmitFromChecksum] private const string filename = "CardbackDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;
        [NonSerialized] [OmitFromChecksum] public Dictionary<GUID, CardbackData> ByGuid;

        private static LootTableEntry CreateCardbackLootTableEntry(CardbackData cardbackEntry)
        {
            return new LootTableEntry
            {
                Guid = cardbackEntry.Guid,
                QuantityMin = 1,
                QuantityMax = 1,
                Weight = cardbackEntry.RandomLootWeight
            };
        }

        /// <summary>
        /// Same scheme as portraits: weighted cardbacks go into both random tables. A single Verify
        /// covers both tables, so if either is missing, neither is changed.
        /// </summary>
        private void GenerateRandomCardbackLootTable()
        {
            var loot = LootTableDatabase.Instance.Get(LootTableDatabase.Instance.RandomCardbackTable);
            var unownedLoot = LootTableDatabase.Instance.Get(LootTableDatabase.Instance.RandomUnownedCardbackTable);

            if (XDebug.Verify(loot != null && unownedLoot != null))
            {
                foreach (var cardback in Data)
                {
                    if (cardback.RandomLootWeight > 0)
                    {
                        loot.PickOneEntries.Add(CreateCardbackLootTableEntry(cardback));
                        unownedLoot.PickOneEntries.Add(CreateCardbackLootTableEntry(cardback));
                    }
                }

                loot.PostProcess();
                unownedLoot.PostProcess();
            }
        }

        /// <summary>
        /// For each cardback with a non-empty Name, creates a pick-all loot table that grants
        /// exactly that cardback once. The table is named CardbackSingle followed by the Name, so a
        /// Name of Gold gives CardbackSingleGold. Its GUID is the cardback's GUID value with its
        /// bytes swapped, which lets the table be found from the cardback GUID alone.
        /// </summary>
        private void GenerateSingleCardbackLootTables()
        {
            if (XDebug.Verify(LootTableDatabase.IsInstantiated))
            {
                foreach (var cardback in Data)
                {
                    if (!String.IsNullOrEmpty(cardback.Name))
                    {
                        StandardLootTable newLootTable = new StandardLootTable
                        {
                            Guid = new GUID(BitMath.SwapBytes(cardback.Guid.value)),
                            Name = string.Format("CardbackSingle{0}", cardback.Name),
                            PickAllEntries = new List<LootTableEntry>()
                        };

                        var entry = new LootTableEntry();
                        entry.Guid = cardback.Guid;
                        entry.QuantityMin = 1;
                        entry.QuantityMax = 1;
                        entry.Weight = 1;

                        newLootTable.PickAllEntries.Add(entry);

                        // Dictionary.Add throws if a table with that GUID is already registered.
                        // The table is registered before PostProcess runs on it.
                        LootTableDatabase.Instance.ByGuid.Add(newLootTable.Guid, newLootTable);
                        newLootTable.PostProcess();
                    }
                }
            }
        }

        /// <summary>
        /// ByGuid.Add throws on a duplicate cardback GUID, which stops the load. The loot tables
        /// are generated only after the index, checksum and backup are done.
        /// </summary>
        private void PostSerialize()
        {
            ByGuid = new Dictionary<GUID, CardbackData>();
            foreach (var c in Data)
            {
                ByGuid.Add(c.Guid, c);
            }

            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("CardbackDb count: {0}   crc: {1:x}", Data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);

            GenerateRandomCardbackLootTable();
            GenerateSingleCardbackLootTables();
        }

        /// <summary>
        /// Deserialize JSON 'filename' data and return the result.
        /// </summary>
        public static CardbackDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<CardbackDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        public IEnumerator<CardbackData> GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        /// <summary>
        /// Returns null for an unknown GUID.
        /// </summary>
        public CardbackData Get(GUID guid)
        {
            CardbackData result;
            ByGuid.TryGetValue(guid, out result);
            return result;
        }
    }

    [Serializable]
    public class PreconDeckData
    {
        public GUID Guid;
        public string Name;
        public string Desc;
        public Deck Deck;
    }

    /// <summary>
    /// Preconstructed decks keyed by GUID; same load pattern without loot tables.
    /// </summary>
    [Serializable]
    public class PreconDecksDatabase : IEnumerable<PreconDeckData>
    {
        public List<PreconDeckData> Data;
        [NonSerialized] [OmitFromChecksum] private const string filename = "PreconDecksDb";
        [NonSerialized] [OmitFromChecksum] public UInt32 checksum;
        [NonSerialized] [OmitFromChecksum] public Dictionary<GUID, PreconDeckData> ByGuid;

        private void PostSerialize()
        {
            // Duplicate deck GUIDs make Dictionary.Add throw during loading.
            ByGuid = new Dictionary<GUID, PreconDeckData>();
            foreach (var c in Data)
            {
                ByGuid.Add(c.Guid, c);
            }

            checksum = CRC32.AddObject(this, 0, null);
            XDebug.Log("{0} count: {1}   crc: {2:x}", filename, Data.Count, checksum);
            WorldDatabase.Backup(filename, this, checksum);
        }

        /// <summary>
        /// Deserialize JSON 'filename' data and return the result.
        /// </summary>
        public static PreconDecksDatabase LoadFromResource(WorldDatabase wdb)
        {
            var loaded = Json.FromJsonResouceFile<PreconDecksDatabase>(filename);
            loaded.PostSerialize();
            return loaded;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        public IEnumerator<PreconDeckData> GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        /// <summary>
        /// Returns null for an unknown GUID.
        /// </summary>
        public PreconDeckData Get(GUID guid)
        {
            PreconDeckData result;
            ByGuid.TryGetValue(guid, out result);
            return result;
        }
    }
}
