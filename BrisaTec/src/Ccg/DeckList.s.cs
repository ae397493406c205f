/*
 * Holds a player's deck: its cards, its path and power modifiers, its cover art and cardback, its
 * flags, and a win/loss/tie record for each game mode. The card list is created lazily by the
 * mutators and after JSON load; while it is absent, the Digest fields stand in for the count,
 * colors, path and power. Validate recomputes the StandardLegal and Phantom flags against card
 * data, rotation, owned cards and owned relics, pruning bad entries as it goes.
 * ExportHumanReadable writes a name/coverart/path/power header followed by "count name" lines, and
 * Import parses that layout back into a new deck. Player modifiers are kept to at most one path
 * and one power.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Enumerating a deck yields the entries of its card list, so a foreach over the deck walks the
    /// cards directly.
    /// </summary>
    public class Deck : IDeck, IEnumerable<KeyValuePair<GUID, CardList.CardInfo>>, IJsonSerializeReceiver
    {
        public DBID Dbid;
        public string Name;
        public GUID Art;

        /// <summary>
        /// Validate clears StandardLegal and Phantom and then sets them again, so any values stored
        /// here are overwritten each time the deck is loaded and validated.
        /// </summary>
        public DeckFlags Flags;         // flags, Standard Legal/Phantom/Featured

        public DeckCardback Cardback;   // the decks cardback
        
        public long LastUsed;           // date deck was last used in a game.  filled in after game ends.
        public long LastModified;       // date deck was last modified in build a deck menu
        /// <summary>
        /// The Digest fields are summary values read only when Cards or its inner card collection
        /// is null, so a deck known only by its summary still reports count, path, power and
        /// colors.
        /// </summary>
        public uint DigestCount;
        public GUID DigestPathCard;
        public GUID DigestPowerCard;
        public uint DigestCardColorFlags;
        /// <summary>
        /// Holds at most one Path card and one Power card. SetPlayerModifier enforces this on
        /// insert and Validate prunes any extras.
        /// </summary>
        public List<GUID> PlayerModifiers;
        public CardList Cards;          // list of cards in deck
        /// <summary>
        /// Keyed by game mode. ApplyGameResult adds an entry the first time a mode is played, and
        /// StatsDesc sums all entries.
        /// </summary>
        public Dictionary<CompactGameMode, WinLossTie> Record;

        // parameterless constructor for json serialization
        public Deck() { }

        /// <summary>
        /// Cards and PlayerModifiers are left null here. Mutators fill them in through initCheck,
        /// and the JSON load fills them in OnAfterJsonDeserialize.
        /// </summary>
        public Deck(DBID dbid, string name, GUID art, DeckCardback cardback = default, long lastUsed = 0, long lastModified = 0, uint digestCount = 0, 
            DeckFlags deckFlags = DeckFlags.None, GUID digestPathCard = default, GUID digestPowerCard = default, uint digestCardColorFlags = 0, Dictionary<CompactGameMode,WinLossTie> record = null) 
        {
            Dbid = dbid;
            Name = name;
            Art = art;
            Cardback = cardback;
            LastModified = lastModified;
            LastUsed = lastUsed;
            Flags = deckFlags;
            DigestCount = digestCount;
            DigestPathCard = digestPathCard;
            DigestPowerCard = digestPowerCard;
            DigestCardColorFlags = digestCardColorFlags;
            // The record is passed through WinLossTie.Clone rather than stored directly, so the
            // caller's dictionary is not kept as this deck's record.
            Record = WinLossTie.Clone(record);
        }

        /// <summary>
        /// Reports 0 when there is no card list; it does not fall back to DigestCount the way
        /// GetDigest does.
        /// </summary>
        public uint Count { get { return Cards != null ? Cards.Count : 0; } }
        public bool IsStandardLegal { get { return (Flags & DeckFlags.StandardLegal) != 0; } }
        public bool IsPhantom { get { return (Flags & DeckFlags.Phantom) != 0; } }
        public bool IsFeatured { get { return (Flags & DeckFlags.Featured) != 0; } }
        /// <summary>
        /// Uses the live card list's colors when one exists and otherwise uses the stored digest
        /// colors.
        /// </summary>
        public uint CardColorFlags { get { return Cards != null && Cards.Cards != null ? Cards.CardColorFlags : DigestCardColorFlags; } }
        /// <summary>
        /// A deck can be equipped when it is standard legal and either not phantom or the client
        /// has QModeEnabled. A legal phantom deck is equippable only in that mode.
        /// </summary>
        public bool IsEquippable {  get { return IsStandardLegal && (!IsPhantom || GlobalSingleton<ClientController>.Instance.QModeEnabled); } }

        public IEnumerator<KeyValuePair<GUID, CardList.CardInfo>> GetEnumerator()
        {
            // Falls back to an empty sequence so that iterating a deck with no card list yields
            // nothing instead of failing on null.
            return Cards != null ? Cards.GetEnumerator() : Enumerable.Empty<KeyValuePair<GUID, CardList.CardInfo>>().GetEnumerator(); 
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Cards != null ? Cards.GetEnumerator() : Enumerable.Empty<KeyValuePair<GUID, CardList.CardInfo>>().GetEnumerator(); 
        }

        /// <summary>
        /// The copy takes the new dbid, resets both timestamps to 0 (so StatsDesc shows "-" for
        /// them), and gets no Record. The modifier list and card list are copied into new
        /// containers, so editing the clone leaves this deck's lists as they are.
        /// </summary>
        public Deck Clone(DBID dbid)
        {
            return new Deck
                {
                    Dbid = dbid,
                    Flags = Flags,
                    Name = Name,
                    Art = Art,
                    Cardback = Cardback,
                    LastUsed = 0,
                    LastModified = 0,
                    PlayerModifiers = PlayerModifiers == null ? null : new List<GUID>(PlayerModifiers),
                    Cards = Cards != null ? Cards.Clone() : null,
                    DigestCount = DigestCount,
                    DigestPathCard = DigestPathCard,
                    DigestPowerCard = DigestPowerCard,
                    DigestCardColorFlags = DigestCardColorFlags
                };            
        }

        /// <summary>
        /// Only the card list has its own pre-serialize step; the other fields need none.
        /// </summary>
        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
            if (Cards != null) Cards.OnBeforeJsonSerialize(flags);
        }

        /// <summary>
        /// After loading, Cards and PlayerModifiers are always non-null, so code that runs after
        /// deserialization can use them without null checks.
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {

            if (Cards == null)
                Cards = new CardList();
            
            Cards.OnAfterJsonDeserialize(flags);

            if (PlayerModifiers == null)
                PlayerModifiers = new List<GUID>();

            // A valid art GUID that the art database has no framing for is replaced with the
            // default new-deck art. GUID.Invalid is kept as is, which matches the rule in
            // ValidateDeckArt.
            if (!ArtDatabase.Instance.ContainsFraming(Art) && Art != GUID.Invalid)
            {
                Art = Globals.NewDeckArt;
            }
        }
        /// <summary>
        /// With a live card list this searches PlayerModifiers for the first Path card; without one
        /// it returns the stored digest value.
        /// </summary>
        public GUID PathPlayerModifier { get { return Cards == null || Cards.Cards == null ? DigestPathCard : FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Path); }}
        public GUID PowerPlayerModifier { get { return Cards == null || Cards.Cards == null ? DigestPowerCard : FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Power); }}

        /// <summary>
        /// Returns null when the deck has no modifier of the requested type.
        /// </summary>
        public CardData GetPlayerModifierOfType(CardType cardType)
        {
            var cardGuid = FindFirstPlayerModifierOfType(PlayerModifiers, cardType);
            if (cardGuid != GUID.Invalid)
            {
                return CardDatabase.Instance.GetCardData(cardGuid);
            }
            return null;
        }

        public void ClearPlayerModifiers()
        {
            if (PlayerModifiers == null) return;
            PlayerModifiers.Clear();
        }
        
        public bool HasPlayerModifier(GUID cardguid)
        {
            // Reports false when the modifier list was never created.
            return PlayerModifiers?.Contains(cardguid) == true;
        }

        /// <summary>
        /// Only GUIDs that appear in allowedGuids are applied, so a null allowedGuids applies
        /// nothing. Each GUID goes through SetPlayerModifier, so a later GUID of the same type
        /// replaces an earlier one. Existing modifiers of other types are kept.
        /// </summary>
        public void SetPlayerModifiers(List<GUID> playerModifiers, ICollection<GUID> allowedGuids = null)
        {
            if (playerModifiers != null)
            {
                foreach (var guid in playerModifiers)
                {
                    if (allowedGuids?.Contains(guid) == true)
                    {
                        SetPlayerModifier(guid);
                    }
                }
            }
        }

        /// <summary>
        /// Enforces one modifier per type: every existing entry whose card type matches the new
        /// card is removed, and then the new card is appended. For example, setting a second Path
        /// replaces the first Path and leaves the Power in place. A card that is neither Path nor
        /// Power fails the verify and changes nothing.
        /// </summary>
        public void SetPlayerModifier(GUID cardguid)
        {
            var cardData= CardDatabase.Instance.GetCardData(cardguid);
            if (XDebug.Verify(cardData != null))
            {
                if (cardData.type == CardType.Path || cardData.type == CardType.Power)
                {
                    if (PlayerModifiers == null)
                        PlayerModifiers = new List<GUID>();
                    PlayerModifiers.RemoveAll(entry =>
                    {
                        var entryCardData = CardDatabase.Instance.GetCardData(entry);
                        return XDebug.Verify(entryCardData != null) && entryCardData.type == cardData.type;
                    });
                    PlayerModifiers.Add(cardguid);
                }
                else
                {
                    XDebug.Verify(false);
                }
            }
        }
        
        public void CheckDefaultEquippedPlayerModifiers()
        {
            // The field is passed by ref so the relic code can fill in or replace the list itself.
            RelicsData.CheckDefaultEquippedPlayerModifiers(ref PlayerModifiers);
        }

        /// <summary>
        /// Returns the GUID from the matching card's data, or GUID.Invalid when the list is null or
        /// holds no card of that type.
        /// </summary>
        public static GUID FindFirstPlayerModifierOfType(List<GUID> playerModifiers, CardType cardType)
        {
            if (playerModifiers != null)
            {
                foreach (var guid in playerModifiers)
                {
                    var cardData = CardDatabase.Instance.GetCardData(guid);
                    if (XDebug.Verify(cardData != null) && cardData.type == cardType)
                    {
                        return cardData.guid;
                    }
                }
            }
            return GUID.Invalid;
        }

        public uint GetCardCount(GUID cardguid)
        {
            // Reports 0 when there is no card list.
            return Cards?.GetCardCount(cardguid) ?? 0;
        }

        /// <summary>
        /// With limitByRarity set, the requested amount is clamped to the space left under the
        /// rarity cap. For example, with a cap of 3, 2 in the deck and 4 requested, num becomes
        /// min(4, 1) = 1; with 3 already in the deck it becomes 0. The return value is the clamped
        /// amount when the list accepts the add, otherwise 0.
        /// </summary>
        public uint AddCard(GUID cardguid, uint num, bool limitByRarity = true)
        {
            initCheck();
            if (limitByRarity)
            {
                var cardData = CardDatabase.Instance.GetCardData(cardguid);
                if (XDebug.Verify(cardData != null))
                {
                    var maxNum = GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);
                    var ownedNum = Cards.GetCardCount(cardguid);
                    num = ownedNum >= maxNum ? 0 : XMath.Min(num, maxNum - ownedNum);
                }
            }
            return Cards.AddCard(cardguid, num) ? num : 0;
        }
        
        public bool RemoveCard(GUID cardguid, uint count = 1)
        {
            // Returns false without creating a list when the deck has none.
            return Cards != null && Cards.RemoveCard(cardguid, count);
        }
        
        /// <summary>
        /// Adds count copies only if the new total stays within the rarity cap and, when a
        /// collection is given, within the copies owned. For example, with 1 in the deck, count 2
        /// and cap 3, the total of 3 passes the cap, but a collection holding 2 rejects it because
        /// 2 &lt; 3. numInDeck reports the new total on success, and the current count (or 0 for an
        /// invalid GUID) on failure.
        /// </summary>
        public bool AddCardFromCollection(CardList collection, GUID cardguid, uint count, out uint numInDeck, bool isMob = false)
        {
            initCheck();

            numInDeck = 0;

            if (!XDebug.Verify(cardguid.IsValid))
                return false;

            numInDeck = GetCardCount(cardguid);

            var cardData = CardDatabase.Instance.GetCardData(cardguid);
            if (!XDebug.Verify(cardData != null))
                return false;

            if (numInDeck + count > GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity))
                return false;

            if (collection != null)
            {
                // A null collection skips the ownership check, so only the rarity cap applies.
                if (collection.GetCardCount(cardguid) < (numInDeck + count))
                    return false;
            }

            // all checks pass - update the count

            numInDeck += count;
            // Writes the absolute total rather than adding the increment, so the deck ends with
            // exactly numInDeck copies.
            SetCardCount(cardguid, numInDeck);

            return true;
        }

        public bool SetCardCount(GUID cardguid, uint num)
        {
            initCheck();
            return Cards.SetCardCount(cardguid, num);
        }
        
        /// <summary>
        /// The deck stores the given list itself, not a copy, so later changes made through either
        /// reference are seen by both. A null list is rejected and the current one is kept.
        /// </summary>
        public void SetAllCards(CardList cards)
        {
            if (XDebug.Verify(cards != null))
            {
                Cards = cards;
            }
        }

        /// <summary>
        /// When the deck holds more than num copies of the card, the deck is marked phantom, and it
        /// loses standard legality if its total card count is under the minimum deck size. The card
        /// count itself is not changed here. Returns true only when the Phantom flag was newly set;
        /// it returns false with nothing changed when the deck holds num or fewer copies.
        /// </summary>
        public bool SetCardMax(ILog log, GUID cardguid, uint num)
        {
            initCheck();
            if (Cards.GetCardCount(cardguid) <= num) return false;
            var flagsChanged = false;
            if (!IsPhantom)
            {
                Flags |= DeckFlags.Phantom;
                flagsChanged = true;
            }
            if (IsStandardLegal && Cards.Count < Globals.StandardLegalMinDeckSize)
            {
                Flags &= ~DeckFlags.StandardLegal;
                log.Log($"SetCardMax() Deck not legal. DeckId:{Dbid}; Name:{Name}");
            }
            return flagsChanged;
        }


        /// <summary>
        /// Builds the summary from the live card list when one exists and from the stored Digest
        /// values otherwise, so a digest taken from a digest-only deck passes its summary through
        /// unchanged.
        /// </summary>
        public DeckDigest GetDigest()
        {   
            return new DeckDigest(Dbid, Name, Art)
            {
                Count = Cards == null || Cards.Cards == null ? DigestCount : Cards.Count,
                PathCard = PathPlayerModifier,
                PowerCard = PowerPlayerModifier,
                CardColorFlags = CardColorFlags,
                Flags = Flags,
            };
        }

        /// <summary>
        /// Called by every mutator that touches Cards, so those paths never dereference a null
        /// list.
        /// </summary>
        void initCheck()
        {
            if (Cards == null)
                Cards = new CardList();
        }

        /// <summary>
        /// LastUsed is refreshed for every result, including those with a Nil game mode. Only
        /// non-Nil modes add to the record. Returns false only when the result is null.
        /// </summary>
        public bool ApplyGameResult(GameResultPlayer playerResult)
        {
            if (!XDebug.Verify(playerResult != null))
                return false;

            // update the lastUsed timestamp - always updated

            LastUsed = XTime.Seconds;

            if (playerResult.CompactGameMode != CompactGameMode.Nil)
            {
                if (Record == null)
                {
                    Record = new Dictionary<CompactGameMode, WinLossTie>();
                }

                WinLossTie winLossTie;
                if (!Record.TryGetValue(playerResult.CompactGameMode, out winLossTie))
                {
                    winLossTie = new WinLossTie();
                    Record.Add(playerResult.CompactGameMode, winLossTie);
                }

                winLossTie.RecordResult(playerResult);
            }
            return true;
        }

        /// <summary>
        /// Sums wins, losses and ties across all game modes into one line. A timestamp under 100,
        /// such as the 0 left by the constructor defaults or Clone, is shown as "-" instead of a
        /// date.
        /// </summary>
        public string StatsDesc
        {
            get
            {
                uint wins = 0;
                uint losses = 0;
                uint ties = 0;
            
                if (Record != null)
                {
                    foreach (var record in Record.Values)
                    {
                        wins += record.W;
                        losses += record.L;
                        ties += record.T;
                    }
                }

                var modifiedDesc = LastModified < 100
                    ? "-" : Localization.GetFormatted("DeckStatsDate", XTime.TimestampSecondsToDateTime(LastModified));

                var usedDesc = LastUsed < 100 ? "-" : Localization.GetFormatted("DeckStatsDate", XTime.TimestampSecondsToDateTime(LastUsed));
                
                return Localization.GetFormatted("DeckStats", wins, losses, ties, modifiedDesc, usedDesc);
            }
        }

        /// <summary>
        /// Rejects null, empty or over-length names, and any name with a character outside ASCII
        /// letters, digits, space and the listed punctuation.
        /// </summary>
        public static bool ValidateDeckName(string name)
        {
            if (String.IsNullOrEmpty(name) || name.Length > Globals.MaxDeckNameLength) return false;
            foreach (var c in name)
            {
                if ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".IndexOf(c) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// GUID.Invalid counts as valid, meaning no custom art; any other GUID must have framing in
        /// the art database.
        /// </summary>
        public static bool ValidateDeckArt(GUID art)
        {
            return art == GUID.Invalid || ArtDatabase.Instance.ContainsFraming(art);
        }

        /// <summary>
        /// Applies the same length and character rules as ValidateDeckName, except that an empty
        /// string passes here.
        /// </summary>
        public static bool ValidateName(string name)
        {
            if (name == null) return false;
            if (name.Length > Globals.MaxDeckNameLength) return false;
            foreach (var c in name)
            {
                if ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".IndexOf(c) < 0)
                    return false;
            }
            return true;
        }

        // when a deck is loaded it's validated - deck may have sub # of cards
        // because cards have been banned since you last used the deck
        // also may have a card not in current rotation
        // also may have needed counts by relic data but don't have any more cards
        // isMob flag is exemption for mobs, fixes errors with card rarity and does not check rotation

        public void Validate(CardList collection, HashSet<GUID> relics, bool isMob, GameSettings gameSettings)
        {
            // Both flags are cleared up front so each one ends up set only if this pass earns it.
            Flags &= ~(DeckFlags.StandardLegal | DeckFlags.Phantom);

            var isPhantom = false;

            // The modifier pass keeps the first Power and the first Path and prunes unknown GUIDs,
            // any further Power or Path, and cards of any other type. Only kept modifiers are
            // checked against relics.
            if (PlayerModifiers != null)
            {
                List<GUID> pruneList=null;
                uint paths=0;
                uint powers=0;
                foreach (var guid in PlayerModifiers)
                {
                    var carddata = CardDatabase.Instance.GetCardData(guid);
                    if (carddata == null)
                    {
                        XDebug.LogWarning("DeckList.Validate() - invalid player modifier guid:{0}", guid);
                        addToPruneList(ref pruneList, guid);
                        continue;
                    }

                    if (carddata.type == CardType.Power)
                    {
                        if (++powers > 1)
                        {
                            XDebug.LogWarning($"DeckList.Validate() - too many powers:{carddata}");
                            addToPruneList(ref pruneList, guid);
                            continue;
                        }
                    }
                    else if (carddata.type == CardType.Path)
                    {
                        if (++paths > 1)
                        {
                            XDebug.LogWarning($"DeckList.Validate() - too many paths:{carddata}");
                            addToPruneList(ref pruneList, guid);
                            continue;
                        }
                    }
                    else
                    {
                        XDebug.LogWarning($"DeckList.Validate() - invalid player modifier type:{carddata}");
                        addToPruneList(ref pruneList, guid);
                        continue;
                    }

                    if (relics != null)
                    {
                        // A kept modifier that is missing from the owned relics makes the deck
                        // phantom; a null relics set skips this check.
                        if (!relics.Contains(guid))
                        {
                            isPhantom = true;
                        }
                    }
                } 
                // Removal waits until the loop ends because removing from the list while it is
                // being enumerated would throw.
                if (pruneList != null)
                    foreach (var pruneGuid in pruneList)
                        PlayerModifiers.Remove(pruneGuid);
            }

            if (Cards != null)
            {
                // Card entries are pruned when the card data is unknown, when a non-mob deck holds
                // a card outside the current rotation, or when the count is zero. Other cards are
                // checked against the cards owned.
                List<STuple<GUID, uint>> pruneList=null;

                foreach (var kvp in Cards)
                {
                    var guid = kvp.Key;
                    var carddata = CardDatabase.Instance.GetCardData(guid);
                    if (carddata == null)
                    {
                        XDebug.LogWarning("DeckList.Validate() - invalid card guid:{0}", guid);
                        addToPruneList(ref pruneList, guid, 0);
                    }
                    else if (!isMob && !CardSetData.IsInCurrentRotation(gameSettings, carddata))
                    {
                        XDebug.LogWarning($"DeckList.Validate() - {carddata} is not in current rotation");
                        addToPruneList(ref pruneList, guid, 0);
                    }
                    else
                    {
                        var count = kvp.Value.Count;

                        if (count <= 0)
                        {
                            XDebug.LogWarning($"DeckList.Validate() - {carddata} has invalid count: {count}");
                            addToPruneList(ref pruneList, guid, 0);
                        }
                        else
                        {
                            // The cap is read from the rarity table by the rarity's integer value.
                            // For example, a count of 5 with a cap of 3 and 3 owned is compared as
                            // 3 > 3, which is false, so that card alone does not make the deck
                            // phantom.
                            var maxNum = GlobalSingleton<GameDatabase>.Instance.gameData.MaxCountInDeckByRarity[(int)carddata.rarity];
                            // Mobs are exempt from the rarity cap. Lowering count here only affects
                            // the ownership comparison that follows.
                            if (!isMob && count > maxNum)
                            {
                                XDebug.LogWarning("DeckList.Validate() - greater than rarity max guid:{0}", guid);
                                count = maxNum;
                            }

                            // Mob decks and calls with no collection skip the ownership check
                            // entirely.
                            if (!isMob && collection != null)
                            {
                                uint numInCollection = collection.GetCardCount(kvp.Key);
                                if (count > numInCollection)
                                {
                                    isPhantom = true;
                                }
                            }
                        }
                    }
                }
                // RemoveCard with the held count also drops an entry whose count is 0.
                if (pruneList != null)
                    foreach (var prune in pruneList)
                        Cards.RemoveCard(prune.Item1, Cards.GetCardCount(prune.Item1));
                // Both flags are set only inside this block, so a deck with no card list ends up
                // neither legal nor phantom, even when a modifier was unowned. Legality is judged
                // on the count left after pruning, and mob decks are legal at any size.
                if (isMob || Cards.Count >= Globals.StandardLegalMinDeckSize)
                {
                    Flags |= DeckFlags.StandardLegal;
                }
                // Mob decks are never marked phantom, even when the modifier pass found an unowned
                // relic.
                if (!isMob & isPhantom)
                {
                    Flags |= DeckFlags.Phantom;
                }
            }
        }

        /// <summary>
        /// Creates the list only on first use, so the common case of nothing to prune allocates
        /// nothing.
        /// </summary>
        static void addToPruneList(ref List<GUID> pruneList, GUID guid)
        {
            if (pruneList == null)
                pruneList = new List<GUID>();
            pruneList.Add(guid);
        }

        /// <summary>
        /// The count stored with each entry is not read back; the prune loop in Validate removes
        /// whatever count the card list currently holds.
        /// </summary>
        static void addToPruneList(ref List<STuple<GUID, uint>> pruneList, GUID guid, uint count)
        {
            if (pruneList == null)
                pruneList = new List<STuple<GUID, uint>>();
            pruneList.Add(new STuple<GUID, uint>(guid, count));
        }

        /// <summary>
        /// Writes "key: value" header lines and then one "count name" line per card, all ending in
        /// CRLF, using English card names so the text can be read back by Import. The name and
        /// coverart lines are skipped when they are empty; path and power always appear, as "none"
        /// when there is no name to write.
        /// </summary>
        public string ExportHumanReadable()
        {
            var sb = new StringBuilder();

            var pathGuid=PathPlayerModifier;
            var pathEN = CardDatabase.Instance.GetEnglishCardNameFromGuid(pathGuid);
            var powerGuid=PowerPlayerModifier;
            var powerEN = CardDatabase.Instance.GetEnglishCardNameFromGuid(powerGuid);

            if (!string.IsNullOrEmpty(Name))
            {
                sb.AppendFormat("name: {0}\r\n", Name);
            }

            if (Art.IsValid)
            {
                // Deck art is stored as an art GUID, so the cover card is found as the first card
                // whose deckArt matches. If none matches, the default pair gives a default key,
                // and the line is written only when a name is found for it.
                var artcard = CardDatabase.Instance.byguid.FirstOrDefault(entry => entry.Value.deckArt == Art);
                var artcardEN = CardDatabase.Instance.GetEnglishCardNameFromGuid(artcard.Key);
                if (!string.IsNullOrEmpty(artcardEN))
                    sb.AppendFormat("coverart: {0}\r\n", artcardEN);
            }
            
            sb.AppendFormat("path: {0}\r\n", pathEN == null ? "none" : XString.CultureInvariant(pathEN));
            sb.AppendFormat("power: {0}\r\n", powerEN == null ? "none" : XString.CultureInvariant(powerEN));

            var checkDupes = new List<ListEntry>();

            if (Cards != null)
            {
                foreach (var kvp in Cards)
                {
                    var data = CardDatabase.Instance.GetCardData(kvp.Value.CardGuid);
                    if (data != null)
                    {
                        // Only counts from 1 to 99 are exported. Cards whose data is missing are
                        // left out altogether.
                        if (kvp.Value.Count > 0 && kvp.Value.Count < 100)
                        {
                            checkDupes.Add(new ListEntry(data, (int)kvp.Value.Count));
                        }

                        // The list is re-sorted on every pass, so after the loop it is in
                        // CardData.Sort order.
                        checkDupes.Sort((a, b) => CardData.Sort(a.Data, b.Data));
                    }
                }
            }

            foreach(var entry in checkDupes)
            {
                var cardEN = CardDatabase.Instance.GetEnglishCardNameFromGuid(entry.Data.guid);
                if (cardEN != null)
                {
                    sb.AppendFormat("{0} {1}\r\n", entry.Count, XString.CultureInvariant(cardEN));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for null or empty text. Otherwise it starts from a deck named "Deck" with
        /// no art, and it keeps any parse failure local to that field or line rather than failing
        /// the whole import.
        /// </summary>
        public static Deck Import(string str)
        {
            if( string.IsNullOrEmpty(str) ) return null;

            var deck = new Deck(
                DBID.Invalid,
                "Deck",
                GUID.Invalid,
                default(DeckCardback),
                0,
                0,
                0,
                DeckFlags.None,
                GUID.Invalid,
                GUID.Invalid,
                0);

            int pos = 0;
            // A line ends at a newline or at "//", so text after "//" on a line is split off from
            // the line's value.
            var lineBreakDelimiters = new List<string>() { "\n", "//" };
            string delimiter;
            // The same pos is passed by reference to every read, so the header keys are read in
            // the order name, coverart, path, power.
            string name = XString.ReadToDelimiter("name:", str, lineBreakDelimiters, ref pos, out delimiter);
            // A name longer than the limit is dropped, and the default "Deck" is kept.
            if (!string.IsNullOrEmpty(name) && name.Length <= Globals.MaxDeckNameLength)
            {
                deck.Name = name;
            }

            string artName = XString.ReadToDelimiter("coverart:", str, lineBreakDelimiters, ref pos, out delimiter);
            if (!string.IsNullOrEmpty(artName))
            {
                var artguid = CardDatabase.Instance.GetCardGuidFromImport(artName);
                if (artguid != GUID.Invalid)
                {
                    var artcard = CardDatabase.Instance.GetCardData(artguid);
                    if (artcard != null)
                    {
                        // The deck stores the cover card's deckArt value, not the card's own GUID;
                        // this mirrors the lookup in ExportHumanReadable.
                        deck.Art = artcard.deckArt;
                    }
                }
            }

            // player modifiers
            var pathName = XString.ReadToDelimiter("path:", str, lineBreakDelimiters, ref pos, out delimiter);
            if (!string.IsNullOrEmpty(pathName))
            {
                var pathguid = CardDatabase.Instance.GetCardGuidFromImport(pathName);
                if (pathguid != GUID.Invalid)
                {
                    // Goes through SetPlayerModifier, so a card that is not a Path or Power is
                    // rejected there.
                    deck.SetPlayerModifier(pathguid);
                }
            }

            var powerName = XString.ReadToDelimiter("power:", str, lineBreakDelimiters, ref pos, out delimiter);
            if (!string.IsNullOrEmpty(powerName))
            {
                var powerguid = CardDatabase.Instance.GetCardGuidFromImport(powerName);
                if (powerguid != GUID.Invalid)
                {
                    deck.SetPlayerModifier(powerguid);
                }
            }
            
            // Runs after path and power are read, so default modifiers are applied on top of
            // whatever the text supplied.
            deck.CheckDefaultEquippedPlayerModifiers();

            while(pos < str.Length)
            {
                // Each remaining line is split at its first space into a count and a card name;
                // the rest of the line, after that space, is the name.
                var countAndCard = XString.ReadToDelimiter(null, str, lineBreakDelimiters, ref pos, out delimiter);
                if (countAndCard == null)
                    break;

                var countAndCardPos = 0;
                var count_str = XString.ReadToDelimiter(null, countAndCard, ' ', ref countAndCardPos);
                int count;

                if (int.TryParse(count_str, out count))
                {
                    // Counts outside 1 to 4 skip the line. Accepted counts still go through
                    // AddCard's rarity clamp, so "4 X" for a card capped at 3 adds 3.
                    if (count > 0 && count <= 4)
                    {
                        if ( countAndCardPos < countAndCard.Length )
                        {
                            string cardName = countAndCard.Substring(countAndCardPos);
                            var cardguid = CardDatabase.Instance.GetCardGuidFromImport(cardName);
                            if (cardguid != GUID.Invalid)
                            {
                                if (CardDatabase.Instance.GetCardData(cardguid) != null)
                                {
                                    deck.AddCard(cardguid, (uint)count);
                                }
                            }
                        }
                    }
                }
            }

            return deck;
        }

        /// <summary>
        /// Pairs card data with its count so that export can sort lines by card order and print the
        /// count.
        /// </summary>
        class ListEntry
        { 
            public CardData Data;
            public int Count;

            public ListEntry(CardData data, int count)
            {
                Data = data;
                Count = count;
            }
        }
   
    }
}
