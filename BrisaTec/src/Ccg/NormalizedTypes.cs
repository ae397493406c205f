/*
 * Defines the item model and the loot tables that turn weighted entries into Items appended to a
 * list the caller owns. StandardLootTable rolls every PickAll entry inside its date window plus
 * one weighted PickOne entry, expanding entries that name other loot tables recursively. A
 * thread-static guard shares the chain of tables being expanded so a table cannot contain itself.
 * An optional validateUnique set spans the whole roll so cards, portraits and cardbacks are not
 * handed out twice; a clash yields NotUnique, which triggers a retry with another entry and a
 * rollback of the nested items. The subclasses filter by what the player owns, either before
 * picking (the Unowned and UniqueCard tables) or after the standard roll (Portrait and Cardback).
 * StandardLootTable.PostProcess must build the picker before any roll that has PickOne entries.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Immutable record pairing a language with three hash strings, all set once in the
    /// constructor.
    /// </summary>
    public class DirtyLanguageTableRecord
    {
        public readonly string Language;
        public readonly string BaseHash;
        public readonly string WorldHash;
        public readonly string ServerHash;

        public DirtyLanguageTableRecord(string language, string baseHash, string worldHash, string serverHash)
        {
            Language = language;
            BaseHash = baseHash;
            WorldHash = worldHash;
            ServerHash = serverHash;
        }
    }

    public class Item
    {
        public static readonly GUID Gold = new GUID(1000);
        public static readonly GUID Essence = new GUID(1010);
        public static readonly GUID Premium = new GUID(1020);
        public static readonly GUID Experience = new GUID(1500);
        public static readonly GUID Maat = new GUID(1530);
        public static readonly GUID Karma2 = new GUID(1550);
        public static readonly GUID CoreBoosterPack = new GUID(2000);
        public static readonly GUID CardSetRarityBase = new GUID(3000);

        /// <summary>
        /// Name-to-GUID table for the currency and booster kinds; the key "Mythril" resolves to
        /// Premium, and CardSetRarityBase has no entry.
        /// </summary>
        public static readonly Dictionary<string, GUID> ItemLookup = new Dictionary<string, GUID>
        {
            {"Gold", Gold},
            {"Experience", Experience},
            {"Maat", Maat},
            {"Karma2", Karma2},
            {"Essence", Essence},
            {"Mythril", Premium},
            {"CoreBoosterPack", CoreBoosterPack}
        };

        public DBID DbId;
        public GUID ItemTypeGuid;
        public int  Quantity;

        /// <summary>
        /// Parameterless form that yields an invalid id, an invalid type and zero quantity.
        /// </summary>
        private Item() : this(DBID.Invalid, GUID.Invalid, 0)
        {
        }

        /// <summary>
        /// Defaults the quantity to 1.
        /// </summary>
        public Item(DBID dbId, GUID itemTypeGuid) : this(dbId, itemTypeGuid, 1)
        {
        }

        public Item(DBID dbId, GUID itemTypeGuid, int quantity)
        {
            DbId = dbId;
            ItemTypeGuid = itemTypeGuid;
            Quantity = quantity;
        }

        public override string ToString()
        {
            return $"Item({DbId},Ty:{ItemTypeGuid},Q:{Quantity})";
        }
        
        /// <summary>
        /// Only the CoreBoosterPack GUID counts as a booster; internalGenerateItems uses this to
        /// split a rolled quantity into separate packs.
        /// </summary>
        public static bool IsBooster(GUID itemGuid)
        {
            return itemGuid == CoreBoosterPack;
        }
    }

    public abstract class LootTable
    {
        public GUID         Guid;
        public string       Name;
        /// <summary>
        /// Every entry here is rolled on each call; entries of the other list compete by Weight and
        /// only one succeeds.
        /// </summary>
        public List<LootTableEntry> PickAllEntries;
        public List<LootTableEntry> PickOneEntries;

        public abstract LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null);
        public virtual void PostProcess()
        {
        }
    }

    public class StandardLootTable : LootTable
    {
        /// <summary>
        /// Weighted picker over PickOneEntries built in PostProcess and shared by every roll of
        /// this table; it stays null if PostProcess has not run.
        /// </summary>
        protected Picker<LootTableEntry> picker;

        /// <summary>
        /// Set only while a nested table is being rolled, so the nested GenerateItems joins its
        /// parent's guard set instead of starting a new one; it is per thread, so parallel rolls on
        /// different threads do not see each other's chains.
        /// </summary>
        [ThreadStatic]
        private static HashSet<GUID> activeRecursionGuard;

        public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
        {
            // Server time decides which PickAll entries are inside their DateBegin/DateEnd window;
            // PickOne entries are not date-filtered.
            DateTime serverNow = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
            
            // Shared with the enclosing roll when nested, otherwise seeded with this table's GUID,
            // so a nested entry that points back to a table on the chain is refused instead of
            // recursing forever.
            HashSet<GUID> cyclicalDependencyGuard = activeRecursionGuard ?? new HashSet<GUID> {Guid};

            if (PickAllEntries != null)
            {
                foreach (LootTableEntry entry in PickAllEntries)
                {
                    // MinValue and MaxValue are the defaults on LootTableEntry and mean an open
                    // bound.
                    if (entry.DateBegin != DateTime.MinValue && entry.DateBegin > serverNow)
                        continue;

                    if (entry.DateEnd != DateTime.MaxValue && entry.DateEnd < serverNow)
                        continue;

                    // A non-success result is only reported through XDebug.Verify; the remaining
                    // PickAll entries are still rolled.
                    XDebug.Verify(
                        internalGenerateItems(
                            generatedItems,
                            serverSettings,
                            playerData,
                            rng,
                            entry,
                            cyclicalDependencyGuard,
                            validateUnique) == LootTableResult.Success);
                }
            }

            if (PickOneEntries != null)
            {
                // internalGenerateItems() sometimes returns LootTableResult.NotUnique
                // we have to retry when that happens but because the picker mutates
                // the state in Pick() which changes the probability functions we have
                // to keep a copy of the original data.
                Picker<LootTableEntry> currentPicker = picker;
                // Starts with plain Pick on the shared picker and is switched to PickAndRemove on
                // a private copy after the first NotUnique.
                Func<IRng, LootTableEntry> pick = currentPicker.Pick;

                // Caps the retries at 10000 before giving up with InternalError.
                for (int retryCount = 0; retryCount < 10000; retryCount++)
                {
                    LootTableEntry entry = pick(rng);

                    if (!XDebug.Verify(entry != null))
                        return LootTableResult.InternalError;

                    LootTableResult status = internalGenerateItems(
                        generatedItems,
                        serverSettings,
                        playerData,
                        rng,
                        entry,
                        cyclicalDependencyGuard,
                        validateUnique);

                    switch (status)
                    {
                        case LootTableResult.Success:
                        case LootTableResult.InternalError:
                            return status;

                        case LootTableResult.NotUnique:
                            // Only the first clash makes the copy and removes the failed entry;
                            // after that PickAndRemove has already taken each failed entry out, so
                            // every retry draws a different entry. Example: with three entries
                            // where two clash, at most three picks are made before success or a
                            // final NotUnique.
                            if (ReferenceEquals(currentPicker, picker))
                            {
                                currentPicker = new Picker<LootTableEntry>(picker);
                                currentPicker.Remove(entry);
                                pick = currentPicker.PickAndRemove;
                            }

                            // An empty copy means every PickOne entry clashed, so the table as a
                            // whole reports NotUnique to its caller.
                            if (currentPicker.Count == 0)
                                return LootTableResult.NotUnique;

                            break;

                        default:
                            XDebug.LogWarning("Unhandled loot table result: {0}", status);
                            return LootTableResult.InternalError;
                    }
                }

                XDebug.LogWarning("loot table pick one {0}[{1}] loop max reached", Name, Guid);
                return LootTableResult.InternalError;
            }

            return LootTableResult.Success;
        }

        /// <summary>
        /// Expands one entry into items by testing its GUID against the currency kinds, boosters,
        /// cards, portraits, cardbacks and finally loot tables, in that order; the first match wins
        /// and a GUID matching none adds nothing yet still returns Success.
        /// </summary>
        LootTableResult internalGenerateItems(
            List<Item> generatedItems,
            IServerSettings serverSettings,
            IPlayerData playerData,
            IRng rng,
            LootTableEntry entry,
            HashSet<GUID> recursionGuard,
            HashSet<GUID> validateUnique)
        {
            // Rolled once per entry; currencies and cards store it as the item quantity, boosters
            // and nested tables use it as a repeat count, and portraits and cardbacks ignore it.
            int quantity = rng.GenerateInt(entry.QuantityMin, entry.QuantityMax);

            // Currencies are never checked against validateUnique, so any number of them may
            // appear in one roll.
            if (entry.Guid == Item.Gold || entry.Guid == Item.Essence || entry.Guid == Item.Premium || entry.Guid == Item.Karma2 || entry.Guid == Item.Experience || entry.Guid == Item.Maat)
            {
                Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                XDebug.Verify(quantity >= 0);
                item.Quantity = quantity;
                generatedItems.Add(item);
            }
            else
            if (Item.IsBooster(entry.Guid))
            {
                XDebug.Verify(quantity >= 0);
                // Each pack becomes its own Item with quantity 1; for example a rolled 3 adds
                // three items, and 0 adds none.
                for (int i = 0; i < quantity; i++)
                {
                    Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                    item.Quantity = 1;
                    generatedItems.Add(item);                    
                }
            }
            else
            // Card
            if (CardDatabase.Instance.byguid.TryGetValue(entry.Guid, out CardData cardData))
            {
                // HashSet.Add returns false when the GUID was already granted in this roll, and
                // nothing is added then.
                if (validateUnique != null && !validateUnique.Add(entry.Guid))
                {
                    return LootTableResult.NotUnique;
                }
                
                Item item = new Item(DBID.Generate(DBID.Class.Card), entry.Guid);
                XDebug.Verify(quantity >= 0);
                item.Quantity = quantity;
                generatedItems.Add(item);
            }
            else
            // Portrait
            if (WorldDatabase.Instance.playerportraitdb.ByGuid.TryGetValue(entry.Guid, out PlayerPortraitData playerportraitdata))
            {
                if (validateUnique != null && !validateUnique.Add(entry.Guid))
                {
                    return LootTableResult.NotUnique;
                }
                
                Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                // Portraits are always granted singly whatever quantity was rolled; cardbacks
                // below follow the same rule.
                item.Quantity = 1;
                generatedItems.Add(item);                
            }
            else
            // Cardback
            if (WorldDatabase.Instance.cardbackdb.ByGuid.ContainsKey(entry.Guid))
            {
                if (validateUnique != null && !validateUnique.Add(entry.Guid))
                {
                    return LootTableResult.NotUnique;
                }
                
                Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                item.Quantity = 1;
                generatedItems.Add(item);
            }
            else
            {
                // other
                LootTable lootTable = LootTableDatabase.Instance.Get(entry.Guid);

                if (lootTable != null)
                {
                    // Add fails when the table is already on the current chain, and the entry is
                    // then skipped silently with Success instead of recursing.
                    if (XDebug.Verify(recursionGuard.Add(lootTable.Guid)))
                    {
                        // Marks where this entry's nested items start so a later NotUnique can
                        // undo them.
                        int generatedItemsCountBefore = generatedItems.Count;
                        
                        // Removes every item added since the mark and takes their GUIDs back out
                        // of validateUnique, so the caller's retry can pick those items again.
                        // Example: with 5 items before, two nested rolls adding items 5 and 6 and
                        // a third clashing, items 5 and 6 and their GUIDs are removed.
                        Action rollbackUniquenessActions = () =>
                        {
                            if (validateUnique != null)
                            {
                                for (int i = generatedItemsCountBefore; i < generatedItems.Count; ++i)
                                {
                                    validateUnique.Remove(generatedItems[i].ItemTypeGuid);
                                }
                            }

                            generatedItems.RemoveRange(generatedItemsCountBefore, generatedItems.Count - generatedItemsCountBefore);
                        };
                        int retryCount = 0;

                        // The nested table is rolled quantity times, so a rolled 0 adds nothing.
                        for (int i = 0; i < quantity; i++)
                        {
                            // Saves and then installs the guard for the nested call; the finally
                            // block puts back the previous value even if the nested roll throws,
                            // so a later top-level roll on this thread does not inherit a stale
                            // chain.
                            HashSet<GUID> previousGuard = activeRecursionGuard;
                            activeRecursionGuard = recursionGuard;
                            LootTableResult status;
                            try
                            {
                                status = lootTable.GenerateItems(
                                    generatedItems,
                                    serverSettings,
                                    playerData,
                                    rng,
                                    validateUnique);
                            }
                            finally
                            {
                                activeRecursionGuard = previousGuard;
                            }

                            switch (status)
                            {
                                case LootTableResult.Success:
                                    ++retryCount;
                                    break;

                                // Undoes all of this entry's nested rolls, including the ones that
                                // succeeded, before passing NotUnique up.
                                case LootTableResult.NotUnique:
                                    rollbackUniquenessActions?.Invoke();
                                    return status;

                                case LootTableResult.InternalError:
                                    return status;

                                default:
                                    XDebug.LogWarning("Unhandled loot table result: {0}", status);
                                    return LootTableResult.InternalError;
                            }
                        }

                        // Takes the table off the chain once it is finished, so a sibling entry
                        // may use the same table again.
                        recursionGuard.Remove(lootTable.Guid);
                    }
                }
            }

            return LootTableResult.Success;
        }

        public override void PostProcess()
        {
            if (PickOneEntries != null)
            {
                // Weights come from each entry's Weight field; this must run after loading and
                // before the first roll that has PickOne entries.
                picker = new Picker<LootTableEntry>(entry => entry.Weight);
                picker.AddRange(PickOneEntries);
            }
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class UniqueCardLootTable : LootTable
    {
        public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
        {
            // Candidates are cards the player owns none of and that were not already granted in
            // this roll. If Collection is null the comparison is false for every entry, so the
            // full-list fallback below applies.
            IEnumerable<LootTableEntry> entries = PickOneEntries.Where(lootTableEntry => playerData.Collection?.GetCardCount(lootTableEntry.Guid) == 0 && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid)));

            // With no unowned candidate left, it falls back to all entries, so a duplicate card
            // can be granted here; this table never returns NotUnique.
            if (!entries.Any())
            {
                entries = PickOneEntries;
            }

            Picker<LootTableEntry> picker = new Picker<LootTableEntry>(GetWeight);
            picker.AddRange(entries);

            LootTableEntry entry = picker.Pick(rng);

            // The picked GUID must be a card in CardDatabase; an empty pick or a non-card entry
            // gives InternalError and adds nothing.
            if (!XDebug.Verify(entry != null && CardDatabase.Instance.byguid.TryGetValue(entry.Guid, out CardData cardData)))
            {
                return LootTableResult.InternalError;
            }

            if (validateUnique != null)
            {
                validateUnique.Add(entry.Guid);
            }

            // Always a single copy: the two-argument constructor sets quantity 1 and the entry's
            // quantity range is not used.
            Item item = new Item(DBID.Generate(DBID.Class.Card), entry.Guid);
            generatedItems.Add(item);

            return LootTableResult.Success;
        }

        static int GetWeight(LootTableEntry entry)
        {
            return entry.Weight;
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class PortraitLootTable : StandardLootTable
    {
        public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
        {
            // Filters after the standard roll; on any result other than Success the list is
            // returned untouched.
            LootTableResult results = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);

            if (results == LootTableResult.Success)
            {
                // Scans the whole shared list, including items added before this call, and drops
                // any item whose type the player already unlocked. The index only advances when
                // nothing was removed, so adjacent matches are not skipped.
                for (int i = 0; i < generatedItems.Count;)
                {
                    if (playerData.UnlockedPlayerPortraits.Contains(generatedItems[i].ItemTypeGuid))
                    {
                        generatedItems.RemoveAt(i);
                    }
                    else
                    {
                        ++i;
                    }
                }
            }

            return results;
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class UnownedPortraitLootTable : LootTable
    {
        public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
        {
            // Keeps portraits the player has not unlocked and that were not already granted in
            // this roll; the deferred query runs again for Any and for AddRange.
            IEnumerable<LootTableEntry> entries = PickOneEntries.Where(lootTableEntry => !playerData.UnlockedPlayerPortraits.Contains(lootTableEntry.Guid) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid)));

            if (entries.Any())
            {
                Picker<LootTableEntry> picker = new Picker<LootTableEntry>(GetWeight);
                picker.AddRange(entries);

                LootTableEntry entry = picker.Pick(rng);

                if (validateUnique != null)
                {
                    validateUnique.Add(entry.Guid);
                }

                Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                generatedItems.Add(item);
            }

            // Returns Success even when no candidate remained and nothing was added.
            return LootTableResult.Success;
        }

        static int GetWeight(LootTableEntry entry)
        {
            return entry.Weight;
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class CardbackLootTable : StandardLootTable
    {
        public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
        {
            LootTableResult results = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);

            if (results == LootTableResult.Success)
            {
                for (int i = 0; i < generatedItems.Count;)
                {
                    if (playerData.UnlockedCardbacks.Contains(generatedItems[i].ItemTypeGuid))
                    {
                        generatedItems.RemoveAt(i);
                    }
                    else
                    {
                        ++i;
                    }
                }
            }

            return results;
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class UnownedCardbackLootTable : LootTable
    {
        public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
        {
            // Same selection as the unowned portrait table, but against the player's unlocked
            // cardbacks.
            IEnumerable<LootTableEntry> entries = PickOneEntries.Where(lootTableEntry => !playerData.UnlockedCardbacks.Contains(lootTableEntry.Guid) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid)));

            if (entries.Any())
            {
                Picker<LootTableEntry> picker = new Picker<LootTableEntry>(GetWeight);
                picker.AddRange(entries);

                LootTableEntry entry = picker.Pick(rng);

                if (validateUnique != null)
                {
                    validateUnique.Add(entry.Guid);
                }

                Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                generatedItems.Add(item);
            }

            return LootTableResult.Success;
        }

        static int GetWeight(LootTableEntry entry)
        {
            return entry.Weight;
        }
    }

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class UnownedRelicLootTable : LootTable
    {
        public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
        {
            // A candidate must be a known card that is in the current rotation under the server's
            // game settings, not already among the player's modifiers and not granted earlier in
            // this roll.
            IEnumerable<LootTableEntry> entries = PickOneEntries.Where(lootTableEntry =>
            {
                CardData cardData = CardDatabase.Instance.GetCardData(lootTableEntry.Guid);

                return cardData != null &&
                       CardSetData.IsInCurrentRotation(serverSettings.GameSettings, cardData) &&
                       !playerData.PlayerModifiers.Contains(lootTableEntry.Guid) &&
                       (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid));
            });

            if (entries.Any())
            {
                Picker<LootTableEntry> picker = new Picker<LootTableEntry>(GetWeight);
                picker.AddRange(entries);

                LootTableEntry entry = picker.Pick(rng);

                if (validateUnique != null)
                {
                    validateUnique.Add(entry.Guid);
                }

                Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                generatedItems.Add(item);
            }

            return LootTableResult.Success;
        }

        static int GetWeight(LootTableEntry entry)
        {
            return entry.Weight;
        }
    }

    /// <summary>
    /// Weighted row of a loot table: the GUID names a currency, booster, card, portrait, cardback
    /// or another loot table.
    /// </summary>
    public class LootTableEntry
    {
        public GUID     Guid;
        /// <summary>
        /// The defaults leave the window open; only PickAll entries are filtered by these dates.
        /// </summary>
        public DateTime DateBegin = DateTime.MinValue;
        public DateTime DateEnd = DateTime.MaxValue;
        /// <summary>
        /// Both bounds go to rng.GenerateInt to roll the quantity for this entry.
        /// </summary>
        public int      QuantityMin;
        public int      QuantityMax;
        /// <summary>
        /// Relative weight used by every picker in this file when choosing among PickOne entries.
        /// </summary>
        public int      Weight;
    }
}
