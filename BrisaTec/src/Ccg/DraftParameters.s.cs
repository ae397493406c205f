using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    using BrisaTec.Util;

    /// <summary>
    /// Colour culling applied from a given round on, with one entry per option slot.
    /// </summary>
    public class SDraftColorCullParameters
    {
        public int Round;
        public List<SDraftColorCullSlotParameters> SlotParameters;
    }

    public class SDraftColorCullSlotParameters
    {
        public int CullColorCount;
        public List<ManaType> AvailableColors;
    }

    // Parameters of how to form set of Draft
    public class SDraftParameters : BrisaTec.Util.IJsonSerializeReceiver
    {
        public HashSet<CardSet> CardSets = new HashSet<CardSet>();
        public int ConcurrentOptions = 5;
        public int ConcurrentPicks = 2;
        public int ConcurrentRelicOptions = 3;
        public int ConcurrentRelicPicks = 1;
        public int TargetRounds = 27;
        public List<int> BonusRoundPicks = new List<int>();

        public uint Seed;
        public int MinDeckSize = 40;

        public List<DraftPool> CardPools = new List<DraftPool>();

        /// <summary>
        /// Built from the card database after deserializing and not loaded from JSON; Clone shares
        /// this dictionary rather than rebuilding it.
        /// </summary>
        public Dictionary<DraftPool, CardPool> cardPools = new Dictionary<DraftPool, CardPool>();

        public List<SDraftColorCullParameters> CullParameters;

        SDraftParameters()
        {
        }

        /// <summary>
        /// Loads each resource path once and caches it in Singleton. A failed load is not cached,
        /// so the next call tries again. The lock serializes concurrent callers.
        /// </summary>
        public static SDraftParameters GetOrLoadFromResource(string path)
        {
            lock (Singleton)
            {
                SDraftParameters parameters;
                if (!Singleton.TryGetValue(path, out parameters))
                {
                    parameters = Json.FromJsonResouceFile<SDraftParameters>(
                        path,
                        true,
                        Json.OptionFlags.PerformVersioning);
                    if (XDebug.Verify(parameters != null))
                    {
                        Singleton.Add(path, parameters);
                    }
                }
                return parameters;
            }
        }

        public static Dictionary<string, SDraftParameters> Singleton = new Dictionary<string, SDraftParameters>();

        /// <summary>
        /// A shallow copy: CardSets, BonusRoundPicks, CardPools and the built pools are shared with
        /// the source. CullParameters is not copied, so the clone has none.
        /// </summary>
        public SDraftParameters Clone()
        {
            return new SDraftParameters
            {
                Seed = this.Seed,
                CardSets = this.CardSets,
                ConcurrentOptions = this.ConcurrentOptions,
                ConcurrentPicks = this.ConcurrentPicks,
                TargetRounds = this.TargetRounds,
                BonusRoundPicks = this.BonusRoundPicks,
                MinDeckSize = this.MinDeckSize,
                ConcurrentRelicOptions = this.ConcurrentRelicOptions,
                ConcurrentRelicPicks = this.ConcurrentRelicPicks,
                CardPools = this.CardPools,
                cardPools = this.cardPools
            };
        }

        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {
        }

        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            // Defaults must be fixed before the pools are built.
            postSerializeFixup();
            buildPools();
        }

        void buildPools()
        {
            if (!XDebug.Verify(
                MTSingleton<CardDatabase>.Instance != null))
            {
                return;
            }

            cardPools = new Dictionary<DraftPool, CardPool>();
            cardPools.Add(DraftPool.Common, new CardPool(false));
            cardPools.Add(DraftPool.Uncommon, new CardPool(false));
            cardPools.Add(DraftPool.Rare, new CardPool(false));
            cardPools.Add(DraftPool.Path, new CardPool(true));
            cardPools.Add(DraftPool.Power, new CardPool(true));
            cardPools.Add(DraftPool.MobPath, new CardPool(true));
            cardPools.Add(DraftPool.MobPower, new CardPool(true));

            foreach (var kv in MTSingleton<CardDatabase>.Instance.byguid)
            {
                CardData cd = kv.Value;
                // Draftable cards need a listed set, a positive weight, visibility and a type
                // below Hero. Other rarities that pass this check go into no pool. Path and Power
                // cards are only checked when they fail this test.
                if (CardSets.Contains(cd.set) && cd.DraftWeight > 0 && !cd.Hide && cd.type < CardType.NumCardTypes)
                {
                    switch (cd.rarity)
                    {
                        case CardRarity.Rare:
                        case CardRarity.Epic:
                            cardPools[DraftPool.Rare].Add(cd);
                            break;
                        case CardRarity.Uncommon:
                            cardPools[DraftPool.Uncommon].Add(cd);
                            break;
                        case CardRarity.Common:
                            cardPools[DraftPool.Common].Add(cd);
                            break;
                    }
                }
                else if (cd.type == CardType.Path)
                {
                    // Default relics are left out of relic pools. Each relic goes into both the
                    // normal and the Mob pool.
                    if (!cd.Hide && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(cd.guid))
                    {
                        cardPools[DraftPool.Path].Add(cd);
                        cardPools[DraftPool.MobPath].Add(cd);
                    }
                }
                else if (cd.type == CardType.Power)
                {
                    if (!cd.Hide && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(cd.guid))
                    {
                        cardPools[DraftPool.Power].Add(cd);
                        cardPools[DraftPool.MobPower].Add(cd);
                    }
                }
            }
        }

        /// <summary>
        /// Out-of-range counts are reset to defaults; the bounds are exclusive, so for example
        /// ConcurrentOptions must be 1 to 9. A null CardSets skips all of these checks.
        /// </summary>
        void postSerializeFixup()
        {
            if (!XDebug.Verify(CardSets != null))
            {
                return;
            }

            if (!XDebug.Verify(
                    ConcurrentOptions > 0 &&
                    ConcurrentOptions < 10))
            {
                ConcurrentOptions = 5;
            }

            if (!XDebug.Verify(
                    ConcurrentPicks > 0 &&
                    ConcurrentPicks < 10))
            {
                ConcurrentPicks = 2;
            }

            if (!XDebug.Verify(
                    ConcurrentRelicOptions > 0 &&
                    ConcurrentRelicOptions < 5))
            {
                ConcurrentRelicOptions = 3;
            }

            if (!XDebug.Verify(
                    ConcurrentRelicPicks > 0 &&
                    ConcurrentRelicPicks < 5))
            {
                ConcurrentRelicPicks = 1;
            }
        }

        /// <summary>
        /// Cards split into a weighted picker per burn colour; path/power pools always draw from
        /// the Clear picker.
        /// </summary>
        public class CardPool
        {
            public bool IsPathOrPower;

            const int MaxAttempts = 100;

            readonly Dictionary<ManaType, Picker<CardData>> manaTypeToPicker = new Dictionary<ManaType, Picker<CardData>>();

            public CardPool(bool isPathOrPower)
            {
                IsPathOrPower = isPathOrPower;
                // The loop assumes Blue is the first colour value and goes up to All, so Clear
                // also gets its own picker.
                for (ManaType type = ManaType.Blue; type < ManaType.Count; type++)
                {
                    manaTypeToPicker[type] = new Picker<CardData>(GetDraftWeight);
                }
            }

            public void Add(CardData card)
            {
                Picker<CardData> picker;
                if (XDebug.Verify(manaTypeToPicker.TryGetValue(card.burn, out picker)))
                {
                    picker.Add(card);
                }
            }

            static int GetDraftWeight(CardData cardData)
            {
                return cardData.DraftWeight;
            }

            /// <summary>
            /// Returns up to count distinct cards, one per slot, or null if any slot has no colour
            /// or pool to draw from.
            /// </summary>
            public List<CardData> GenerateOptions(IRng rng, int count, CardList collection, int[] cardCountByManaType, SDraftColorCullParameters cullParameters)
            {
                List<CardData> options = new List<CardData>();

                // Treat colors of each card produced by this as ordered by slot.  Each slot has a mask of
                // allowed colors, and we need a set of available colors per slot.
                int[] slotColorMasks = new int[count];
                for (int slotIndex = 0; slotIndex < count; slotIndex++)
                {
                    // -1 means every colour is allowed for the slot; a slot list replaces it with
                    // only the listed colours.
                    slotColorMasks[slotIndex] = -1;
                    if (cullParameters != null &&
                        cullParameters.SlotParameters != null &&
                        cullParameters.SlotParameters.IsValidIdx(slotIndex))
                    {
                        var slotParameters = cullParameters.SlotParameters[slotIndex];
                        if (slotParameters != null)
                        {
                            if (slotParameters.AvailableColors != null &&
                                slotParameters.AvailableColors.Count > 0)
                            {
                                slotColorMasks[slotIndex] = 0;
                                foreach (var mt in slotParameters.AvailableColors)
                                {
                                    slotColorMasks[slotIndex] |= (1 << (int)mt);
                                }
                            }
                        }
                    }
                }
                for (int index = 0; index < count; index++)
                {
                    // For each slot, we figure out which cards are available based on priority.  
                    int unavailableColorMask = 0;
                    int attempts = 0;
                    for (;;) // try until success
                    {
                        ManaType pickColor = ManaType.Clear;
                        if (!IsPathOrPower)
                        {
                            // First determine what mana type we want to generate.  This is a mix of
                            // colors based on the rarity of our color pools and constraints on culling certain colors.

                            // Available colors is the slot mask of unavailable colors from other draft
                            // rounds inverted into a space of available colors in this draft round.
                            // This cna be anded with the mask from the current color cull round to further
                            // filter available colors to choose cards from.
                            int availableColorMask = unavailableColorMask | ~slotColorMasks[index];

                            // Calculate any new unavailable colors we need to determine if they aren't in the list.
                            if (cullParameters != null &&
                                cullParameters.SlotParameters != null &&
                                cullParameters.SlotParameters.IsValidIdx(index))
                            {
                                var slotParameters = cullParameters.SlotParameters[index];
                                if (slotParameters != null)
                                {
                                    Picker<ManaType> colorPicker = new Picker<ManaType>();
                                    // Culls CullColorCount colours, preferring those with the
                                    // fewest cards collected so far; ties are picked at random.
                                    for (int choiceIndex = 0; choiceIndex < slotParameters.CullColorCount; ++choiceIndex)
                                    {
                                        if (colorPicker.Count == 0)
                                        {
                                            // See what options we have left (that aren't in the  unavailable mask)
                                            int minCnt = Int32.MaxValue;
                                            for (int i = 0; i < cardCountByManaType.Length; ++i)
                                            {
                                                if ((availableColorMask & (1 << i)) == 0)
                                                {
                                                    if (minCnt > cardCountByManaType[i])
                                                    {
                                                        minCnt = cardCountByManaType[i];
                                                        colorPicker.Clear();
                                                    }
                                                    if (minCnt == cardCountByManaType[i])
                                                    {
                                                        colorPicker.Add((ManaType)i);
                                                    }
                                                }
                                            }
                                        }

                                        // Make sure we had anything to cull after populating the picker if necessary.
                                        if (colorPicker.Count <= 0)
                                        {
                                            break;
                                        }

                                        // Remove this one from use.
                                        ManaType pickedType = colorPicker.PickAndRemove(rng);
                                        availableColorMask |= 1 << (int)pickedType;
                                    }
                                }
                            }

                            // Found the colors to cull (or didn't due to card scarcity, pick a color to generate a card for, which
                            // will be the other non-culled colors.
                            Picker<ManaType> manaTypePicker = new Picker<ManaType>();
                            {
                                for (ManaType type = ManaType.Blue; type < ManaType.Clear; type++)
                                {
                                    if ((availableColorMask & (1 << (int)type)) == 0)
                                    {
                                        manaTypePicker.Add(type);
                                    }
                                }
                            }
                            // Every colour is culled or empty, so no option can be produced at
                            // all.
                            if (manaTypePicker.Count == 0)
                            {
                                return null;
                            }


                            // We have our color palette, so picker time.
                            pickColor = manaTypePicker.Pick(rng);
                        }
                        // Make sure the color pool we're asking for exists.
                        Picker<CardData> picker;
                        if (!XDebug.Verify(manaTypeToPicker.TryGetValue(pickColor, out picker)))
                        {
                            return null;
                        }

                        if (picker.Count == 0)
                        {
                            // No cards exist for this color pool, cull the color (on a global mask, since it's not in the palette), and try again
                            if (IsPathOrPower)
                            {
                                return null;
                            }
                            unavailableColorMask |= 1 << (int)pickColor;
                            attempts++;
                            continue;
                        }
                        // Pick a card.
                        CardData pick = picker.Pick(rng);
                        if (!XDebug.Verify(pick != null))
                        {
                            return null;
                        }

                        uint cardCountInCollection = collection.GetCardCount(pick.guid);
                        if (cardCountInCollection > 0)
                        {
                            // In general, we only allow up to n of a given card, unless we've exhausted our
                            // full budget of x choices, in which case we allow repeat x choices,
                            // up to an n bound as well.
                            uint limit = (pick.type < CardType.NumCardTypes) ? GameDatabase.GetMaxCountInDeckByRarity(pick.rarity) : 1;

                            if (cardCountInCollection >= limit)
                            {
                                attempts++;
                                if (attempts > MaxAttempts)
                                {
                                    break;
                                }
                                continue;
                            }
                        }

                        // Let's make sure the pick wasn't already made, if an option.
                        // Just give up on this if it was picked MAX_ATTEMPTS times.
                        if (attempts > MaxAttempts ||
                            options.FindIndex(item => item == pick) < 0)
                        {
                            options.Add(pick);
                            break;
                        }
                        attempts++;
                    }
                }
                return options;
            }
        }
    }
}
