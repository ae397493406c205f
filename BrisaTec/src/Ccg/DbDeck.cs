/*
 * Stores one deck and keeps per-game-mode results. DbDeck holds the cards, flags, owner, art,
 * cardback and player modifiers. FromDeck builds one from a Deck, generating a new deck id when
 * the Deck has none, and ToDeck builds a Deck back, taking last-used and last-modified times and
 * the record from a DbDeckList entry. SetCardMax and AddCard check card counts against limits, and
 * OnAfterJsonDeserialize repairs a loaded deck. WinLossTie counts wins, losses, ties and win runs.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class DbDeck : ISequencedPersistenceData, IJsonSerializeReceiver, IDeck {
        public long PersistenceSequenceNumber;
        public DBID Dbid;
        public DBID Owner;
        public string Name;
        public GUID Art;
        public DeckCardback Cardback;
        public List<GUID> PlayerModifiers;



        public CardList Cards;
        public DeckFlags Flags;

        DbDeck() {}

        public DbDeck(DBID dbid, DBID owner, string name, GUID art, DeckCardback cardback, List<GUID> playerModifiers, 
            CardList cards, DeckFlags flags) {
            Dbid = dbid;
            this.Owner = owner;
            Name = name;
            Art = art;
            Cardback = cardback;
            // The modifier list is copied and the cards are cloned, so the new deck shares neither
            // with the caller; null modifiers stay null.
            if (playerModifiers != null) PlayerModifiers = new List<GUID>(playerModifiers);
            Cards = cards.Clone();
            this.Flags = flags;
        }

        public bool IsPhantom { get { return (Flags & DeckFlags.Phantom) != 0; } }
        public bool IsStandardLegal { get { return (Flags & DeckFlags.StandardLegal) != 0; } }
        
        long ISequencedPersistenceData.PersistenceSequenceNumber { get { return PersistenceSequenceNumber; } set { PersistenceSequenceNumber = value; } }

        public uint CardColorFlags {
            get {
                if (Cards == null) return 0;
                return Cards.CardColorFlags;
            }
        }
        
        public GUID PathCard {
            get { return Deck.FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Path); }
        }

        public GUID PowerCard {
            get { return Deck.FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Power); }
        }

        public uint Count {
            get { return Cards == null ? 0 : Cards.Count; }
        }
        
        public Deck ToDeck(DbDeckList.Entry digest) {
            long lastUsed = 0;
            long lastModified = 0;
            Dictionary<CompactGameMode, WinLossTie> record = null;
            // Without a digest, both times are 0 and there is no record.
            if (digest != null) {
                lastUsed = digest.LastUsed;
                lastModified = digest.LastModified;
                record = digest.Record;
            }
            var ret = new Deck(Dbid, Name, Art, Cardback, lastUsed, lastModified, Count, Flags, 
                PathCard, PowerCard, CardColorFlags, record);
            if (PlayerModifiers != null) ret.PlayerModifiers = new List<GUID>(PlayerModifiers);
            if (Cards != null) {
                ret.Cards = new CardList();
                foreach (var card in Cards) {
                    // A card entry is copied only when its key equals the card's own GUID and that
                    // key has not been set yet; other entries fail the Verify and are skipped.
                    if (XDebug.Verify(card.Key == card.Value.CardGuid && ret.Cards.GetCardCount(card.Key)==0)) {
                        ret.Cards.SetCardCount(card.Key, card.Value.Count);
                    }
                }
            }
            return ret;
        }

        public static DbDeck FromDeck(Deck deck, DBID owner) {
            if (!XDebug.Verify(owner != DBID.Invalid)) return null;

            // A Deck with an Invalid Dbid gets a newly generated deck id here.
            return new DbDeck(deck.Dbid == DBID.Invalid ? DBID.Generate(DBID.Class.Deck) : deck.Dbid, owner, deck.Name, deck.Art, 
                deck.Cardback, deck.PlayerModifiers, deck.Cards, deck.Flags);
        }

        /// <summary>
        /// Creates the list on first use, so a list with nothing to prune stays null.
        /// </summary>
        static void addToPruneList(ref List<GUID> pruneList, GUID guid) {
            if (pruneList == null) pruneList = new List<GUID>();
            pruneList.Add(guid);
        }

        static void addToPruneList(ref List<STuple<GUID, uint>> pruneList, GUID guid, uint count) {
            if (pruneList == null) pruneList = new List<STuple<GUID, uint>>();
            pruneList.Add(new STuple<GUID, uint>(guid, count));
        }

        public uint GetCardCount(GUID cardguid) {
            return Cards == null ? 0 : Cards.GetCardCount(cardguid);
        }

        /// <summary>
        /// Leaves the card count unchanged. When the deck holds more than num copies of cardguid,
        /// it marks the deck Phantom and, if the deck's total card count is below
        /// StandardLegalMinDeckSize, clears StandardLegal and logs that. It returns true only when
        /// a flag changed. For example, 3 copies with num 2 on a non-phantom deck sets Phantom and
        /// returns true, while 2 copies returns false.
        /// </summary>
        public bool SetCardMax(ILog log, GUID cardguid, uint num) {
            if (Cards == null) return false;
            if (Cards.GetCardCount(cardguid) <= num) return false;

            bool ret = false;
            if (!IsPhantom) {
                Flags |= DeckFlags.Phantom;
                ret = true;
            }

            if (IsStandardLegal && Cards.Count < Globals.StandardLegalMinDeckSize) {
                Flags &= ~DeckFlags.StandardLegal;
                log.Log(string.Format("SetCardMax() Deck not legal. DeckId:{0}; Name:{1}", Dbid, Name));
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// With limitByRarity, num is capped at the room left under the rarity maximum: with a
        /// maximum of 2, holding 1 and asking for 3 gives 1, and holding 2 gives 0. Card data that
        /// is not found fails the Verify and leaves num uncapped. Returns the number passed to
        /// Cards.AddCard, or 0 when that call reports failure.
        /// </summary>
        public uint AddCard(GUID cardguid, uint num, bool limitByRarity = true) {
            if (Cards == null) Cards = new CardList();

            if (limitByRarity) {
                CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
                if (XDebug.Verify(cardData != null)) {
                    uint maxCount = GameDatabase.Instance.gameData.MaxCountInDeckByRarity[(int)cardData.rarity];
                    uint currentCount = Cards.GetCardCount(cardguid);
                    num = currentCount >= maxCount ? 0 : XMath.Min(num, maxCount - currentCount);
                }
            }

            if (!Cards.AddCard(cardguid, num)) {
                return 0;
            }
            return num;
        }
        
        public void OnBeforeJsonSerialize(Json.OptionFlags flags) {
        }

        public void OnAfterJsonDeserialize(Json.OptionFlags flags) {
            if (Cards == null) Cards = new CardList();
            // Cardback parts whose GUIDs are not in the world cardback table are reset to Invalid.
            if (!MTSingleton<WorldDatabase>.Instance.GetCardbacks().ByGuid.ContainsKey(Cardback.CardbackBackground))
                Cardback.CardbackBackground = GUID.Invalid;
            if (!MTSingleton<WorldDatabase>.Instance.GetCardbacks().ByGuid.ContainsKey(Cardback.CardbackTrim))
                Cardback.CardbackTrim = GUID.Invalid;
            RelicsData.CheckDefaultEquippedPlayerModifiers(ref PlayerModifiers);
        }
    }
    /// <summary>
    /// S counts wins since the last loss, and mS keeps the highest S reached; a tie leaves S alone.
    /// For example, win, win, tie, win gives S 3 and mS 3, and a following loss gives S 0 and mS 3.
    /// </summary>
    public class WinLossTie {
        public uint W, L, T;
        public uint S, mS;

        public WinLossTie() {
            W = L = T = 0;
            S = mS = 0;
        }

        public WinLossTie(WinLossTie other) {
            W = other.W;
            L = other.L;
            T = other.T;
            S = other.S;
            mS = other.mS;
        }

        public void RecordResult(GameResultPlayer playerResult) {
            if (playerResult.IsWinner) {
                ++W;
                ++S;
                mS = XMath.Max(S, mS);
            } else if (playerResult.IsLoser) {
                ++L;
                S = 0;
            }
            else ++T;
        }
        
        /// <summary>
        /// Makes a copy with a new WinLossTie for each mode; null or empty input returns null
        /// rather than an empty dictionary.
        /// </summary>
        public static Dictionary<CompactGameMode, WinLossTie> Clone(Dictionary<CompactGameMode, WinLossTie> other) {
            if (other==null || other.Count==0) return null;
            Dictionary<CompactGameMode, WinLossTie> ret = new Dictionary<CompactGameMode, WinLossTie>();
            foreach (var p in other) {
                ret.Add(p.Key, new WinLossTie(p.Value));
            }
            return ret;
        }
    }
}
