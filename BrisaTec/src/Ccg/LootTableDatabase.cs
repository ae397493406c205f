/*
 * Loads the loot table database from a JSON resource and then extends it with tables built from
 * the card database: one pick-one table per card set and rarity pair, one single-card table per
 * eligible card, and one entry per non-default relic in the unowned-relic table. Every table,
 * loaded or generated, lives in ByGuid and is found through Get. OpenPack turns a pack item into
 * card GUIDs. It resolves the table, with a special variant for the core booster, generates the
 * items, checks each card, and may swap cards for wild cards. CardSetRarityToGuid and
 * BoosterItemGuidToCardSetRarity encode and decode the set and rarity table GUIDs.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using ParamGuard = BrisaTec.Util.ParamGuard;

namespace BrisaTec.Ccg {
    public class LootTableDatabase : MTSingleton<LootTableDatabase>, ISingleton {
        [OmitFromChecksum]
        public const String Filename = "LootTableDb";

        /// <summary>
        /// Table that OpenPack uses for Item.CoreBoosterPack; PostProcess verifies it is not
        /// GUID.Invalid.
        /// </summary>
        public GUID CoreBoosterTable;
        /// <summary>
        /// Optional alternative core booster table; leaving it GUID.Invalid turns off the
        /// special-pack roll in OpenPack.
        /// </summary>
        public GUID CoreBoosterTableSpecial;

        public GUID RandomPortraitTable;

        public GUID RandomUnownedPortraitTable;

        public GUID RandomCardbackTable;

        public GUID RandomUnownedCardbackTable;

        /// <summary>
        /// PostProcess appends every non-default relic to this table after loading, so it must
        /// exist in the loaded data.
        /// </summary>
        public GUID RandomUnownedRelicTable;

        /// <summary>
        /// Holds both loaded and generated tables; Dictionary.Add throws on a repeated key, so a
        /// generated GUID that matches another table's GUID fails PostProcess.
        /// </summary>
        public readonly Dictionary<GUID, LootTable> ByGuid = new Dictionary<GUID, LootTable>();

        public List<GUID> DailyRewardsTable = new List<GUID>();

        public ISingleton Init() {
            // Init works on the freshly loaded instance rather than on this one, and it returns
            // that instance.
            LootTableDatabase inst = Json.FromJsonResouceFile<LootTableDatabase>(Filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        /// <summary>
        /// Filter for the set and rarity tables: hidden cards and non-collectible types are left
        /// out, and Wild cards are left out too, unlike in IsValidIndividualCard; unknown types log
        /// an error and are excluded.
        /// </summary>
        Boolean ShouldIncludeCardInSetAndRarityLootTables(CardData card) {
            if (card.Hide) {
                return false;
            }

            switch (card.type) {
                case CardType.Item:
                case CardType.Brand:
                case CardType.Path:
                case CardType.Power:
                case CardType.Player:
                case CardType.Wild:
                    return false;

                case CardType.Creature:
                case CardType.Spell:
                case CardType.LaneEnchantment:
                case CardType.Artifact:
                    return true;

                default:
                    XDebug.LogError("Unhandled card type {0} in loot table generation.", card.type);
                    return false;
            }
        }

        /// <summary>
        /// Same filter as ShouldIncludeCardInSetAndRarityLootTables except that Wild cards pass, so
        /// they get single-card tables but never appear in set and rarity tables.
        /// </summary>
        Boolean IsValidIndividualCard(CardData card) {
            if (card.Hide) {
                return false;
            }

            switch (card.type) {
                case CardType.Item:
                case CardType.Brand:
                case CardType.Path:
                case CardType.Power:
                case CardType.Player:
                    return false;

                case CardType.Creature:
                case CardType.Spell:
                case CardType.LaneEnchantment:
                case CardType.Artifact:
                case CardType.Wild:
                    return true;

                default:
                    XDebug.LogError("Unhandled card type {0} in loot table generation.", card.type);
                    return false;
            }
        }

        /// <summary>
        /// Automatically generates CardSet + CardRarity tables on demand
        /// </summary>
        void PostProcess() {
            // The result of Verify is ignored here, so table generation continues even when the
            // core booster GUID is missing.
            XDebug.Verify(CoreBoosterTable != GUID.Invalid, "LootTableDb: Invalid GUID for CoreBoosterTable");

            // Local to this pass; the first card seen for a set and rarity pair creates that
            // pair's table, and later cards only add entries.
            var setRarityTables = new Dictionary<STuple<CardSet, CardRarity>, LootTable>();

            foreach (CardData card in CardDatabase.Instance.byguid.Values) {
                if (ShouldIncludeCardInSetAndRarityLootTables(card)) {
                    LootTable table;
                    STuple<CardSet, CardRarity> tuple = STuple.Create<CardSet, CardRarity>(card.set, card.rarity);
                    if (!setRarityTables.TryGetValue(tuple, out table)) {
                        // Epic set and rarity tables use UniqueCardLootTable; every other rarity
                        // uses StandardLootTable.
                        if (card.rarity == CardRarity.Epic) {
                            table = new UniqueCardLootTable();
                        }
                        else {
                            table = new StandardLootTable();
                        }

                        // For example, with set value 2 and rarity value 3 the GUID is
                        // CardSetRarityBase + ((2 << 4) | 3) = CardSetRarityBase + 35.
                        table.Guid = CardSetRarityToGuid(card.set, card.rarity);
                        table.Name = $"{card.set}{card.rarity}";
                        table.PickOneEntries = new List<LootTableEntry>();
                        
                        setRarityTables.Add(tuple, table);
                        ByGuid.Add(table.Guid, table);
                    }

                    LootTableEntry entry = new LootTableEntry();
                    entry.Guid = card.guid;
                    entry.QuantityMin = 1;
                    entry.QuantityMax = 1;
                    // The card's BoosterWeight sets its relative odds within its set and rarity
                    // table.
                    entry.Weight = card.BoosterWeight;
                    table.PickOneEntries.Add(entry);
                }

                if (IsValidIndividualCard(card)) {
                    StandardLootTable singleCardTable = new StandardLootTable();
                    // The table GUID is the card GUID passed through BitMath.SwapBytes, so a
                    // card's single-card table is found from the card GUID alone.
                    singleCardTable.Guid = new GUID(BitMath.SwapBytes(card.guid.value));
                    singleCardTable.Name = $"CardSingle{card.name}";
                    // Uses the pick-all list, not pick-one, with one entry of quantity 1.
                    singleCardTable.PickAllEntries = new List<LootTableEntry>();

                    LootTableEntry entry = new LootTableEntry();
                    entry.Guid = card.guid;
                    entry.QuantityMin = 1;
                    entry.QuantityMax = 1;
                    entry.Weight = card.BoosterWeight;
                    singleCardTable.PickAllEntries.Add(entry);

                    ByGuid.Add(singleCardTable.Guid, singleCardTable);
                }
            }

            // Runs only after all generated entries are in place, so each table is post-processed
            // with its full entry list.
            foreach (LootTable table in ByGuid.Values) {
                table.PostProcess();
            }

            // The relic table was already post-processed in the loop above before these entries
            // existed, so it is post-processed again at the end of this block.
            LootTable randomUnownedRelicTable = Get(RandomUnownedRelicTable);
            if (XDebug.Verify(randomUnownedRelicTable != null)) {
                // Every non-default relic gets an equal weight of 1.
                foreach (GUID relicGuid in CardDatabase.Instance.Relics.ByCardGuid.Keys) {
                    if (!CardDatabase.Instance.Relics.IsDefaultRelic(relicGuid)) {
                        LootTableEntry entry = new LootTableEntry();
                        entry.Guid = relicGuid;
                        entry.QuantityMin = 1;
                        entry.QuantityMax = 1;
                        entry.Weight = 1;
                        randomUnownedRelicTable.PickOneEntries.Add(entry);
                    }
                }

                randomUnownedRelicTable.PostProcess();
            }
        }

        /// <summary>
        /// Rarity fills the low 4 bits and the set starts at bit 4; a rarity value above 15 would
        /// spill into the set bits.
        /// </summary>
        private static GUID CardSetRarityToGuid(CardSet set, CardRarity rarity) {
            ulong value = Item.CardSetRarityBase.value + (((ulong)set << 4) | (ulong)rarity);
            return new GUID(value);
        }

        /// <summary>
        /// The out values default to Core and Common, and they keep whatever was decoded even when
        /// the method returns false. Accepted GUIDs run from CardSetRarityBase to CardSetRarityBase
        /// + 999. Example: CardSetRarityBase + 35 gives 35, so set = (35 &gt;&gt; 4) &amp; 0xff = 2
        /// and rarity = 35 &amp; 0x0f = 3. Both values must be defined enum members.
        /// </summary>
        public static bool BoosterItemGuidToCardSetRarity(GUID guid, out CardSet set, out CardRarity rarity) {
            set = CardSet.Core;
            rarity = CardRarity.Common;

            if (!XDebug.Verify(guid.value >= Item.CardSetRarityBase.value)) {
                return false;
            }
            if (!XDebug.Verify(guid.value < Item.CardSetRarityBase.value + 1000)) {
                return false;
            }

            ulong extracted = guid.value - Item.CardSetRarityBase.value;

            set = (CardSet)((extracted >> 4) & 0xff);
            rarity = (CardRarity)(extracted & 0x0f);

            if (!XDebug.Verify(Enum.IsDefined(typeof(CardSet), set))) {
                return false;
            }
            if (!XDebug.Verify(Enum.IsDefined(typeof(CardRarity), rarity))) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null for an unknown GUID, because TryGetValue leaves the out value at its
        /// default.
        /// </summary>
        public LootTable Get(GUID guid) {
            LootTable table;
            ByGuid.TryGetValue(guid, out table);
            return table;
        }

        /// <summary>
        /// Returns null on any failure, but lootTableName is still set: to "none" when there is no
        /// table, otherwise to the table's name.
        /// </summary>
        public static List<GUID> OpenPack(IServerSettings serverSettings, IPlayerData playerData, DBID itemDbid, GUID itemGuid, out string lootTableName, int karma = 0, IRng rng = null) {
            if (rng == null) {
                // Without a supplied rng, the generator is seeded from itemDbid.value cast to
                // uint, so opening the same pack item with the same tables and settings repeats
                // its results.
                rng = new Rng((uint)itemDbid.value);
            }

            LootTable table = Instance.Get(itemGuid);

            // Special case table generation for the core boosterpack (we have a couple variants for different ratios)
            if (itemGuid == Item.CoreBoosterPack) {
                table = Instance.Get(Instance.CoreBoosterTable);

                // The roll is drawn only when the special GUID, the settings and a chance of at
                // least 100 all pass, and a roll of 0 selects the special table. Otherwise no
                // number is consumed and the rest of the pack's rng sequence is unchanged. A
                // missing special table falls back to the normal one.
                if (Instance.CoreBoosterTableSpecial != GUID.Invalid && serverSettings != null && serverSettings.SpecialBoosterChance >= 100 && rng.GenerateInt(serverSettings.SpecialBoosterChance) == 0) {
                    XDebug.Log($"Opened a special pack! AccountId={playerData.AccountId}; Name={playerData.Name};");
                    LootTable tableSpecial = Instance.Get(Instance.CoreBoosterTableSpecial);
                    if (tableSpecial != null) {
                        table = tableSpecial;
                    }
                }
            }

            if (!XDebug.Verify(table != null)) {
                XDebug.LogError("Failed to get loot table for item Dbid:{0:x}", itemDbid);
                lootTableName = "none";
                return null;
            }

            lootTableName = table.Name;

            List<GUID> itemGuids = new List<GUID>();

            int[] wildCardBoosterChance = serverSettings.WildCardBoosterChance;

            List<Item> generatedItems = new List<Item>();
            if (!XDebug.Verify(table.GenerateItems(generatedItems, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success)) {
                return null;
            }

            // Any generated item that is not a known card, or that has a quantity other than 1,
            // discards the whole pack.
            foreach (var item in generatedItems) {
                CardData cardData = CardDatabase.Instance.GetCardData(item.ItemTypeGuid, "");
                if (!XDebug.Verify(cardData != null)) {
                    XDebug.LogWarning("Opening pack Dbid:{0:x} generated unknown card guid:{1:x}", itemDbid, item.ItemTypeGuid);
                    return null;
                }
                if (!XDebug.Verify(item.Quantity == 1)) {
                    XDebug.LogError("Opening pack Dbid:{0:x} generated unknown card guid:{1:x} with invalid quantity:{2}", itemDbid, item.ItemTypeGuid, item.Quantity);
                    return null;
                }

                // The chance is read by the card's rarity value. A value below 40 means no swap
                // and no roll. For example, a chance of 50 swaps when GenerateInt(50) returns 0.
                // The wild card has the same set, rarity and burn, and the original is kept if no
                // such wild card exists or its data is missing.
                if (wildCardBoosterChance != null) {
                    int chance = wildCardBoosterChance[(int)cardData.rarity];
                    if (chance >= 40) {
                        if (rng.GenerateInt(chance) == 0) {
                            GUID guidWild = CardDatabase.Instance.GetWildCard(cardData.set, cardData.rarity, cardData.burn);
                            if (guidWild != GUID.Invalid) {
                                CardData cardWild = CardDatabase.Instance.GetCardData(guidWild, "");
                                if (XDebug.Verify(cardWild != null)) {
                                    item.ItemTypeGuid = guidWild;
                                    cardData = cardWild;
                                }
                            }
                        }
                    }
                }

                // One GUID per generated item, in generation order.
                itemGuids.Add(item.ItemTypeGuid);
            }

            return itemGuids;
        }
    }
}
