/*
 * Describes one player's match setup: identity, hand and turn limits, health, deck contents,
 * modifiers and matchmaking data. CardCount pairs a card GUID with a copy count. ConfigureDeck
 * fills the deck fields from a saved Deck. The three-argument overload also records, in phantom,
 * the cards and modifiers the deck uses beyond what the player owns. Clone makes a shallow copy in
 * which only MissionState is duplicated.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// An immutable pairing of a card GUID and a copy count. The copy constructor copies both
    /// fields.
    /// </summary>
    [Serializable]
    public class CardCount
    {
        public readonly GUID cardguid;
        public readonly uint count;

        CardCount() { }
        public CardCount(GUID _cardguid, uint n) { cardguid = _cardguid; count = n; }
        public CardCount(CardCount other) { cardguid = other.cardguid; count = other.count; }
    }

    [Serializable]
    public class PlayerSetup
    {
        public DBID id;

        [OmitIfDefault]
        public PlayerSetupFlags flags;

        public DBID controller;

        public string name;
        public GUID portrait;
        public GUID mobGuid;
        public bool isAi;

        public int handsize;
        public int HandCountMax;
        public int TurnTime;
        public int Level;

        public int health;

        public int PlayerModifiersMax = 5;
        public int initiative;

        public List<CardCount> deck = new List<CardCount>();

        public List<GUID> playerModifiers = new List<GUID>();

        public DBID deckId;
        public string deckName;
        public DeckFlags deckFlags;
        public DeckCardback cardback;

        public DBID LeagueId;

        /// <summary>
        /// RP and MMR carry DoNotTransmit, but Clone still copies both.
        /// </summary>
        [DoNotTransmit]
        public int RP;

        [DoNotTransmit]
        public int MMR;

        public MatchType MatchType;

        public DBID MatchGroupId;

        /// <summary>
        /// phantom maps a GUID to the number of copies not owned. It stays null when nothing is
        /// missing.
        /// </summary>
        public Dictionary<GUID, uint> phantom;
        public List<GUID> deckOrdered;

        public GUID[] StartingInPlayCards;

        [OmitIfDefault]
        public CardBurnStyle CardBurnStyle;

        public AIData AIData;

        public MissionState MissionState;
        public List<GUID> DailyMissionCollection;
        public List<GUID> ActiveAchievements;

        /// <summary>
        /// ServerPlayer is excluded from serialization and from checksums, but Clone still carries
        /// it over.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        public IServerPlayer ServerPlayer;

        /// <summary>
        /// Lists, arrays and the phantom dictionary are shared with the original. Mutating them
        /// through either object affects both. Only MissionState is cloned separately.
        /// </summary>
        public PlayerSetup Clone()
        {
            return new PlayerSetup()
            {
                id = id,
                flags = flags,
                controller = controller,
                name = name,
                portrait = portrait,
                mobGuid = mobGuid,
                isAi = isAi,
                handsize = handsize,
                HandCountMax = HandCountMax,
                TurnTime = TurnTime,
                Level = Level,
                health = health,
                PlayerModifiersMax = PlayerModifiersMax,
                initiative = initiative,
                deckId = deckId,
                deckName = deckName,
                deckFlags = deckFlags,
                cardback = cardback,
                LeagueId = LeagueId,
                RP = RP,
                MMR = MMR,
                MatchType = MatchType,
                MatchGroupId = MatchGroupId,
                deck = deck,
                phantom = phantom,
                deckOrdered = deckOrdered,
                playerModifiers = playerModifiers,
                StartingInPlayCards = StartingInPlayCards,
                CardBurnStyle = CardBurnStyle,
                AIData = AIData,
                MissionState = (MissionState != null) ? MissionState.Clone() : null,
                DailyMissionCollection = DailyMissionCollection,
                ActiveAchievements = ActiveAchievements,
                ServerPlayer = ServerPlayer,
            };
        }

        /// <summary>
        /// Copies the deck's id, name, flags and cardback. It rebuilds the card list from
        /// deck.Cards as pairs of key and Value.Count. It copies the modifier list so later edits
        /// do not touch the deck, and it clears phantom.
        /// </summary>
        public void ConfigureDeck(Deck deck)
        {
            deckId = deck.Dbid;
            deckName = deck.Name;
            deckFlags = deck.Flags;
            cardback = deck.Cardback;
            this.deck = new List<CardCount>();
            if (deck.Cards != null)
            {
                foreach (var pair in deck.Cards)
                {
                    this.deck.Add(new CardCount(pair.Key, pair.Value.Count));
                }
            }
            if (deck.PlayerModifiers == null)
            {
                playerModifiers = new List<GUID>();
            }
            else
            {
                playerModifiers = new List<GUID>(deck.PlayerModifiers);
            }
            phantom = null;
        }

        /// <summary>
        /// phantom counts how many copies of each deck card exceed what the collection holds. Any
        /// player modifier missing from unlockedRelics adds one more phantom entry. Passing null
        /// for either collection skips that check.
        /// </summary>
        public void ConfigureDeck(Deck deck, CardList collection, HashSet<GUID> unlockedRelics)
        {
            ConfigureDeck(deck);
            phantom = null;
            if (collection != null)
            {
                foreach (var cc in this.deck)
                {
                    var needCount = collection.GetCardCount(cc.cardguid);
                    // Example: a deck needing 3 copies when the collection holds 1 gives a phantom
                    // count of 2. Holding 3 or more gives 0. The comparison keeps the subtraction
                    // from going below zero.
                    var phantomCount = needCount >= cc.count ? 0 : cc.count - needCount;

                    if (phantomCount > 0)
                    {
                        if (phantom == null)
                        {
                            phantom = new Dictionary<GUID, uint>();
                        }
                        // Dictionary.Add throws if the same GUID is added twice.
                        phantom.Add(cc.cardguid, phantomCount);
                    }
                }
            }
            if (unlockedRelics != null && playerModifiers != null)
            {
                foreach (var guid in playerModifiers)
                {
                    if (!unlockedRelics.Contains(guid))
                    {
                        if (phantom == null)
                        {
                            phantom = new Dictionary<GUID, uint>();
                        }
                        // Each unowned modifier counts as exactly one phantom copy.
                        phantom.Add(guid, 1u);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a placeholder player using only the Globals defaults. It has no deck cards, no id
        /// and no controller.
        /// </summary>
        public static PlayerSetup CreateDummy()
        {
            return new PlayerSetup()
            {
                name = "Dummy",
                handsize = Globals.HandSize,
                HandCountMax = Globals.HandSizeMax,
                health = Globals.DefaultPlayerHealth,
                PlayerModifiersMax = Globals.MaxPlayerModifiers
            };
        }
    }
}
