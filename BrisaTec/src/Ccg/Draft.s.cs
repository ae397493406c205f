/*
 * Tracks one player's draft: the offered options, a bitmask of picks made from them, the round
 * counter, the relics and card collection gathered so far, and a per-mana-type tally of collected
 * cards. Init attaches the parameters, relics, collection and colors and rebuilds the tally. Init
 * must run after deserialization because those fields are not serialized and the properties read
 * them. Each DraftResponse passed to HandlePickResponse adds its picked card through AddCard,
 * which routes path cards to relics and other cards to the collection. ConstructDeck then turns
 * the collection into a deck drawn mainly from its most common colors.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    using BrisaTec.Util;

    [Serializable]
    public class SDraft
    {
        [NonSerialized]
        public SDraftParameters parameters;

        [NonSerialized]
        Action onPickAction;

        [DoNotTransmit]
        public Rng rng;

        [DoNotTransmit]
        HashSet<ManaType> availableColors;

        /// <summary>
        /// PickedCount reads CurrentPicks as a bitmask and counts its set bits.
        /// </summary>
        public List<GUID> CurrentOptions;
        public uint CurrentPicks;

        public int TargetRounds
        {
            get
            {
                return parameters.TargetRounds;
            }
        }

        public int MinDeckSize
        {
            get
            {
                return parameters.MinDeckSize;
            }
        }

        public int Round;

        [NonSerialized]
        HashSet<GUID> relics;

        public HashSet<GUID> Relics
        {
            get
            {
                return relics;
            }
        }

        [NonSerialized]
        CardList collection;

        public CardList Collection
        {
            get
            {
                return collection;
            }
        }

        public bool Done
        {
            get
            {
                // Done also needs a collection, so an uninitialized draft never reports done; with
                // TargetRounds 27, Round 27 or more is done.
                return collection != null && Round >= TargetRounds;
            }
        }

        public Action OnPickAction
        {
            set
            {
                this.onPickAction = value;
            }
        }

        [NonSerialized]
        public int[] cardCountByManaType;

        SDraft()
        {
        }

        public SDraft(Rng rng, SDraftParameters parameters, HashSet<GUID> relics, CardList collection, HashSet<ManaType> availableColors, int round)
        {
            this.Round = round;
            Init(rng, parameters, relics, collection, availableColors);
        }

        /// <summary>
        /// Init can run again on an existing draft: a null rng keeps the current one rather than
        /// clearing it, and the tally is rebuilt from scratch each time.
        /// </summary>
        public void Init(Rng rng, SDraftParameters parameters, HashSet<GUID> relics, CardList collection, HashSet<ManaType> availableColors)
        {
            this.parameters = parameters;

            this.relics = relics;
            this.collection = collection;
            this.availableColors = availableColors;
            if (rng != null)
            {
                this.rng = rng;
            }

            // Init color counts
            cardCountByManaType = new int[(int)ManaType.Count];

            if (collection != null)
            {
                // Counts one per collection entry under its burn mana type; entries the card
                // database can't find are skipped after Verify reports them.
                foreach (var kv in collection)
                {
                    var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(kv.Value.CardGuid, "DraftInit");
                    if (XDebug.Verify(cardData != null))
                    {
                        cardCountByManaType[(int)cardData.burn]++;
                    }
                }
            }
        }

        public bool CanPick
        {
            get
            {
                // Every round before the last allows picks freely. Only the final round (Round 26
                // of 27) limits picks to ConcurrentPicks, so one pick made of two allowed still
                // returns true.
                if (Round < TargetRounds - 1)
                {
                    return true;
                }
                int picked = PickedCount;

                if (picked < ConcurrentPicks)
                {
                    return true;
                }

                return false;
            }
        }

        public int ConcurrentPicks
        {
            get
            {
                // Returns 0 when there are no options, which makes CanPick false in the final
                // round.
                if (!XDebug.Verify(
                        CurrentOptions != null &&
                        CurrentOptions.Count > 0))
                {
                    return 0;
                }
                var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(CurrentOptions[0], "");
                if (!XDebug.Verify(cardData != null))
                {
                    return 0;
                }

                // The first option sets the limit: a path-card offer allows a single pick, and any
                // other offer uses the configured ConcurrentPicks.
                if (!cardData.UsePathCard)
                {
                    return parameters.ConcurrentPicks;
                }
                else
                {
                    return 1;
                }
            }
        }

        [NonSerialized]
        public int ColorCullIndex;

        public void AdvanceColorCullIndex()
        {
            // Advances while the next cull entry's Round is below the current Round. With entries
            // at rounds 0, 10 and 20 and Round 15, the index goes from 0 to 1 and stops because 20
            // is not below 15. An entry past one that fails the test is never reached.
            while (parameters.CullParameters != null &&
                parameters.CullParameters.IsValidIdx(ColorCullIndex + 1) &&
                parameters.CullParameters[ColorCullIndex + 1].Round < Round)
            {
                ColorCullIndex++;
            }
        }

        public void HandlePickResponse(DraftResponse response)
        {
            // Both sets exist only after Init with non-null arguments. A response whose PickedCard
            // is GUID.Invalid, the DraftResponse default, carries no pick and is ignored.
            if (!XDebug.Verify(
                    Collection != null &&
                    Relics != null))
            {
                return;
            }

            if (!XDebug.Verify(
                    response.PickedCard != GUID.Invalid))
            {
                return;
            }
            AddCard(response.PickedCard);
        }

        void AddCard(GUID pickedGuid)
        {
            var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(pickedGuid, "");
            if (!XDebug.Verify(cardData != null))
            {
                return;
            }

            // Path cards become relics, held in a set, so a repeat pick adds nothing. Other cards
            // go to the collection and increment the per-color tally.
            if (cardData.UsePathCard)
            {
                relics.Add(pickedGuid);
            }
            else
            {
                collection.AddCard(pickedGuid, 1, 0);
                if (XDebug.Verify(cardCountByManaType.IsValidIdx((int)cardData.burn)))
                {
                    cardCountByManaType[(int)cardData.burn]++;
                }
            }
        }

        public int PickedCount
        {
            get
            {
                int pickedCount = 0;
                // Each iteration clears the lowest set bit, so the loop runs once per set bit:
                // 0b1010 becomes 0b1000, then 0, giving 2.
                for (uint picks = CurrentPicks; picks != 0; picks &= picks - 1)
                {
                    pickedCount++;
                }
                return pickedCount;
            }
        }

        public Deck ConstructDeck()
        {
            // Returns null when the collection alone cannot reach MinDeckSize.
            if (!XDebug.Verify(
                collection != null &&
                collection.Count >= parameters.MinDeckSize))
            {
                return null;
            }

            var deck = new Deck();
            deck.Name = Localization.Get("DraftDeck");
            deck.Dbid = DBID.Generate(DBID.Class.Deck, 0);
            deck.PlayerModifiers = new List<GUID>();

            if (XDebug.Verify(relics != null))
            {
                foreach (var relicGuid in relics)
                {
                    deck.SetPlayerModifier(relicGuid);
                }
            }

            List<CardData> allDraftedCards = new List<CardData>(collection.Cards.Count);
            // Expands the collection into one entry per copy, so color counts and buckets weigh
            // duplicates.
            foreach (var kv in collection)
            {
                for (int i = 0; i < kv.Value.Count; ++i)
                {
                    allDraftedCards.Add(MTSingleton<CardDatabase>.Instance.GetCardData(kv.Key, ""));
                }
            }

            uint[] countByManaColor = new uint[(int)ManaType.Count];
            foreach (CardData cd in allDraftedCards)
            {
                countByManaColor[(int)cd.burn]++;
            }

            ManaType[] sortByCount = new ManaType[(int)ManaType.Count];
            for (int i = 0; i < (int)ManaType.Count; i++)
            {
                sortByCount[i] = (ManaType)i;
            }

            Array.Sort(
                sortByCount,
                (ManaType a, ManaType b) =>
                {
                    // Sorts colors by descending count. The unsigned difference wraps, and the
                    // cast back to int recovers its sign: 3 - 5 gives -2, so the larger count
                    // comes first.
                    return (int)(countByManaColor[(int)b] - countByManaColor[(int)a]);
                });

            int deckColorCount = 0;

            // Choose the top n colors that produce enough cards for a deck.
            // First create an amount based on the min deck size.
            deckColorCount = 1;
            // Takes the fewest most common colors whose combined count reaches MinDeckSize,
            // stopping at ManaType.Clear colors. With MinDeckSize 40 and sorted counts 25, 12 and
            // 8, one color gives 25, two give 37 and three give 45, so deckColorCount is 3.
            for (; deckColorCount < (int)ManaType.Clear; deckColorCount++)
            {
                uint totalMinDeck = 0;
                for (int i = 0; i < deckColorCount; ++i)
                {
                    totalMinDeck += countByManaColor[(int)sortByCount[i]];
                }
                if (totalMinDeck >= parameters.MinDeckSize)
                {
                    break;
                }
            }

            XDebug.Log(string.Format("Draft deck colors:{0}",
                    deckColorCount));

            // Build a mask of valid mana colors that we can use to pick cards from.
            uint colorMask = 0;
            for (int i = 0; i < deckColorCount; ++i)
            {
                colorMask |= (uint)(1 << (int)sortByCount[i]);
            }

            // Create buckets for cards that have drops.
            // The last bucket holds cards that can't be played with the chosen colors.
            var buckets = new List<CardData>[(int)ManaType.Clear + 2];

            // Place cards into buckets
            foreach (CardData cd in allDraftedCards)
            {
                bool isAllowedColorCard = false;
                // A card is usable when its burn color is chosen and none of its positive colored
                // costs below Clear needs an unchosen color. Every other card goes to the last
                // bucket.
                if ((colorMask &
                     (1 << (int)cd.burn)) != 0)
                {
                    // Handle burn casing:  if the burn mana type is of a valid color, it's only valid if
                    // the costs of dropping it are also clear or of a valid color.
                    isAllowedColorCard = true;
                    if (cd.cost != null)
                    {
                        for (int i = 0; i < (int)ManaType.Clear; i++)
                        {
                            if (cd.GetCost(i) > 0 &&
                                (colorMask &
                                 (1 << i)) == 0)
                            {
                                isAllowedColorCard = false;
                                break;
                            }
                        }
                    }
                }

                if (!isAllowedColorCard)
                {
                    XList.GetAndCreateIfNull(ref buckets[(int)ManaType.Clear + 1]).Add(cd);
                }
                else
                {
                    XList.GetAndCreateIfNull(ref buckets[(int)cd.burn]).Add(cd);
                    continue;
                }
            }

            // Sort the buckets
            for (int i = 0; i <= (int)ManaType.Clear + 1; i++)
            {
                if (buckets[i] != null)
                {
                    // Ascending order puts the strongest card at the end of each bucket, where
                    // both fill loops take from. The order is larger rarity value, then higher
                    // DraftRating beyond a 0.1 tolerance, then more weight in the most common
                    // colors, then higher converted cost. The guid keeps the order deterministic.
                    buckets[i].Sort(
                        (CardData a, CardData b) =>
                        {
                            if (a.rarity != b.rarity)
                            {
                                return (int)a.rarity - (int)b.rarity;
                            }

                            if (!XMath.Approximately(a.DraftRating, b.DraftRating, 0.1f))
                            {
                                return (a.DraftRating < b.DraftRating) ? -1 : 1;
                            }

                            // Try a hand waving-formula for dropping cards that are the burn color
                            // or that can be dropped in place of clear mana.

                            for (int j = 0; j < sortByCount.Length; ++j)
                            {
                                // Colors are compared in popularity order, scoring 1 for a
                                // matching burn plus the cost in that color, so the first color
                                // where the two cards differ decides.
                                var aDrop = ((a.burn == sortByCount[j]) ? 1 : 0) + a.GetCost(sortByCount[j]);
                                var bDrop = ((b.burn == sortByCount[j]) ? 1 : 0) + b.GetCost(sortByCount[j]);
                                if (aDrop != bDrop)
                                {
                                    return aDrop - bDrop;
                                }

                            }

                            var conv = a.ConvertedManaCost;
                            var otherConv = b.ConvertedManaCost;
                            if (conv != otherConv)
                            {
                                return (conv - otherConv);
                            }

                            return a.guid.CompareTo(b.guid);
                        });
                }

            }

            // Fill the deck.
            while (deck.Count < parameters.MinDeckSize)
            {
                // Pick the best rated card in our color palette.
                bool didAdd = false;
                // Round-robin over the chosen colors, most common first, taking the best card from
                // each nonempty bucket on each pass. With Red holding 3 cards and Blue 1, the
                // passes take Red and Blue, then Red, then Red. The loop ends when the deck is
                // full or a pass adds nothing.
                for (int i = 0; i < deckColorCount && deck.Count < parameters.MinDeckSize; ++i)
                {
                    List<CardData> bucket = buckets[(int)sortByCount[i]];
                    if (bucket != null && bucket.Count > 0)
                    {
                        CardData cardData = bucket[bucket.Count - 1];
                        deck.AddCard(cardData.guid, 1, true);
                        bucket.RemoveAt(bucket.Count - 1);
                        didAdd = true;
                    }
                }
                if (didAdd)
                {
                    continue;
                }
                else
                {
                    break;
                }
            }

            // While we have space, add cards that contain enough free form colors to be played in our mana pool.
            var freeFormBucket = buckets[(int)ManaType.Clear + 1];
            // Tops up from the off-color bucket, best card first. If that bucket runs dry while
            // the deck is still short, Verify reports the error and the loop ends with a smaller
            // deck.
            while (deck.Count < parameters.MinDeckSize &&
                   XDebug.Verify(freeFormBucket != null &&
                                 freeFormBucket.Count > 0,
                                 "Error building draft deck"))
            {
                CardData cardData = freeFormBucket[freeFormBucket.Count - 1];
                deck.AddCard(cardData.guid, 1, true);
                freeFormBucket.RemoveAt(freeFormBucket.Count - 1);
            }

            return deck;
        }
    }

    /// <summary>
    /// Carries one pick's result. PickedCard stays GUID.Invalid unless a card was picked, and
    /// HandlePickResponse ignores such responses.
    /// </summary>
    public class DraftResponse
    {
        public int TargetRounds;
        public int ConcurrentPicks;

        public int Round;

        public CardList Selections;

        public List<GUID> CurrentOptions;
        public uint CurrentPicks;

        public GUID PickedCard = GUID.Invalid;
        public string Error;
        public bool PickRoundDone;
        public bool DraftDone;
    }
}
