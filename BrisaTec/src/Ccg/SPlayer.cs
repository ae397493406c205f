/*
 * Holds one player's simulation state (mana, hand, library, graveyard, relics, stacked player
 * modifiers, flags, value store, health) and applies the rules that change it: drawing, burning
 * for mana, milling, paying costs, damage, healing and phase upkeep. State changes happen in the
 * SGame first. When presenting, methods copy the values they need into locals and queue closures
 * on a Presentation, and those closures later update the Unity Player and Card objects. Health is
 * pooled on each team's primary player, so other seats redirect health reads and changes there.
 * Clone, Checksum/Print and the two-step JSON restore walk the same state, and the restore
 * rebuilds the non-serialized fields.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using Caldavo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Player entity in the simulation. It implements ISEntity so abilities, triggers and action
    /// targets can address the player the way they address cards. It implements
    /// IJsonSerializeReceiver so saved game state can be restored through the
    /// OnAfterJsonDeserialize hooks further down.
    /// </summary>
    [Serializable]
    public class SPlayer : SEntity, ISEntity, IJsonSerializeReceiver
    {
        /// <summary>
        /// Number of fields on SPlayer, computed once by reflection through the GetFieldCount
        /// extension when the type is first used.
        /// </summary>
        static int fieldCount = typeof(SPlayer).GetFieldCount();

        /// <summary>
        /// Owning game. It is not serialized, so OnAfterJsonDeserialize1Self reassigns it, and
        /// Clone points the copy at the game it is cloned into rather than at this one.
        /// </summary>
        [NonSerialized]
        private SGame sgame;
        /// <summary>
        /// Identity of the player entity. It is built from the seat index by CreateStaticIID rather
        /// than taken from the IID counter, so the same index yields the same IID when the player
        /// is rebuilt after deserialization.
        /// </summary>
        public IID iid;

        /// <summary>
        /// Seat index in sgame.players. It also selects this player's bit in reveal masks, the lane
        /// range in Two-Headed Giant and the static IID.
        /// </summary>
        public int index;

        //Reference to setup details
        [NonSerialized]
        private PlayerSetup setupData;

        /// <summary>
        /// Permanent gem count per ManaType, indexed by the enum's integer value. Adding a coloured
        /// gem also increments the Clear entry, so Clear grows with every gem the player gains (see
        /// AddManaGem).
        /// </summary>
        public int[] manaGems = new int[(int)ManaType.Count];
        /// <summary>
        /// Spendable mana per ManaType. RefreshMana restores it from manaGems, and DecrementMana
        /// spends from it once any temporary mana of that type is used up.
        /// </summary>
        public int[] mana = new int[(int)ManaType.Count];
        /// <summary>
        /// Temporary mana per ManaType, or null when there is none. getOrCreateTemporaryMana
        /// creates it on demand, tryCleanupManaTemporary sets it back to null once every entry is
        /// zero, and EndPlayPhase drops it at the end of the player's active phase. Checksum, Clone
        /// and the presentation snapshots include it only while it is non-null.
        /// </summary>
        public int[] ManaTemporary;

        //Reference to player abilities
        public SAbilities abilities;

        //Player cards
        public SLibrary library;
        /// <summary>
        /// Cards in hand, in display order. AddCardToHand inserts and RemoveCardFromHand removes,
        /// and both keep each card's ParentEntityIid and the CardsTriggeredFromHand list in step
        /// with hand membership.
        /// </summary>
        public List<SCard> hand = new List<SCard>();
        /// <summary>
        /// The player's own lane state, serialized through SerializeToJson. Game logic reads the
        /// team lanes through Lanes; this instance is reached through OwnLanes and is cloned,
        /// checksummed and restored along with the player.
        /// </summary>
        [SerializeToJson]
        private SLanes lanes;

        //Path, Power and Artifacts
        public SPlayerModifier[] PlayerModifiers;
        /// <summary>
        /// One slot object per possible modifier position, created with the game, the seat index
        /// and the slot number. It is not serialized, so the JSON restore rebuilds it, and Clone
        /// hands the same array to the copy instead of building new slots.
        /// </summary>
        [NonSerialized]
        public SPlayerModifierSlot[] PlayerModifierSlots;

        //Graveyard
        public SGraveyard graveyard;

        //Player state
        [SerializeToJson]
        private int curHealth;
        /// <summary>
        /// Damage dealt by the last draw from an empty library, 0 before the first one. drawEmpty
        /// stores EmptyDrawDamage back here, so successive empty draws escalate. OmitIfDefault
        /// leaves the field out of JSON while it is 0.
        /// </summary>
        [OmitIfDefault]
        public int emptyDrawDamage;
        /// <summary>
        /// Bit set of the private Flags enum, read and written through GetFlag, SetFlag and the
        /// EndTurnStage property. It is serialized, and it is masked by Flags.ChecksumMask when
        /// checksummed.
        /// </summary>
        [SerializeToJson]
        private Flags flags;
        /// <summary>
        /// Creatures this player created during its current turn. BeginPlayPhase resets it to 0
        /// when the turn becomes active. It is stored as a byte and is serialized and checksummed
        /// in that width.
        /// </summary>
        [SerializeToJson]
        public byte CreaturesCreatedThisTurnCount;

        /// <summary>
        /// Index of the primary player of this player's team, which holds the team's shared health.
        /// It is not serialized; the constructor, Clone and OnAfterJsonDeserialize1Self each set
        /// it. CurHealth, IsPrimaryPlayer and internalModifyHealth all depend on it.
        /// </summary>
        [NonSerialized]
        private int cachedPrimaryPlayerIndex;

        //Path and Power relics
        public SRelic path;
        /// <summary>
        /// path and power each hold at most one relic card. addStartingPlayerModifiers fills them
        /// from the setup list. Null means the player has none, and presentPathAndPower then shows
        /// a default object instead.
        /// </summary>
        public SRelic power;

        //Cards in hand that react to triggers while in hand
        [NonSerialized]
        public List<SCard> CardsTriggeredFromHand;

        /// <summary>
        /// Named integer values kept per player. One example is PlayerDamageDealtThisTurn, which
        /// internalModifyHealth increments on the acting player and BeginPlayPhase removes. Read
        /// through ValueStoreImmutable and write through ValueStoreMutable.
        /// </summary>
        public SValueStore ValueStore;

        /// <summary>
        /// Internal tag names are resolved once per type, so the damage-floor and defy-death checks
        /// compare stored strings instead of calling GetName on every hit.
        /// </summary>
        private static string cantTakePlayerDamageBelowOne = CardEffect.InternalTags.CantTakePlayerDamageBelowOne.GetName();
        private static string defyDeath = CardEffect.InternalTags.DefyDeath.GetName();
        private static string defyDeathActivated = CardEffect.InternalTags.DefyDeathActivated.GetName();

        //CONSTRUCTOR
        private SPlayer() { }
        /// <summary>
        /// Builds a player from its setup. It assigns the static IID, builds and arranges the deck,
        /// creates the library and graveyard, pools health onto the team's primary player and sizes
        /// the modifier arrays. Start must run afterwards to clear mana and bring starting relics,
        /// modifiers and in-play cards into the game.
        /// </summary>
        public SPlayer(SGame sgame, int index, PlayerSetup setup)
        {
            this.sgame = sgame;
            iid = sgame.CreateStaticIID(SGame.StaticIIDType.Player, index, 0);

            //Setup data
            setupData = setup;

            //Player index
            this.index = index;

            //Get the cached primary player
            cachedPrimaryPlayerIndex = sgame.GetPrimaryPlayerIndex(index);

            //Burn Actions
            sgame.GenerateIID();

            //Create the deck
            var deck = new List<SLibSetupCard>();
            // Each deck entry adds its normal copies first and then its phantom copies. All copies
            // are added before any ordering or shuffling.
            foreach (CardCount cardcount in setup.deck)
            {
                // Holds the number of non-phantom copies once the phantom count is subtracted.
                // Example: count 3 with 1 phantom gives 2 normal copies and 1 phantom copy.
                uint setupPhantomCount = cardcount.count;
                uint phantomCardCount = 0;
                if (setup.phantom != null)
                {
                    // A card GUID that is missing from setup.phantom leaves phantomCardCount at 0,
                    // the value TryGetValue writes on a miss. Every copy of that card is then
                    // added as a normal card.
                    setup.phantom.TryGetValue(cardcount.cardguid, out phantomCardCount);
                    if (phantomCardCount > 0)
                    {
                        //In case their is a mistake in the count, don't go below zero or 2^31.
                        setupPhantomCount = setupPhantomCount >= phantomCardCount ? setupPhantomCount - phantomCardCount : 0;
                    }
                }

                for (int i = 0; i < setupPhantomCount; ++i)
                {
                    // The boolean marks whether the library card is a phantom: false in this loop,
                    // true in the loop below.
                    deck.Add(new SLibSetupCard(cardcount.cardguid, false));
                }

                //phantom
                for (int i = 0; i < phantomCardCount; ++i)
                {
                    deck.Add(new SLibSetupCard(cardcount.cardguid, true));
                }
            }
            // Pull to the top any cards that are defined in the data.
            var unorderedIndex = deck.Count - 1;
            // Cards listed in deckOrdered are kept out of the shuffle. Each is moved to position
            // unorderedIndex, which starts at the last index and moves down by one per moved card.
            // The first listed GUID therefore ends last, and later ones line up in front of it.
            // Example: deck [A,B,C,D] with deckOrdered [B,D] becomes [A,C,D,B], and unorderedIndex
            // ends at 1.
            if (setup.deckOrdered != null)
            {
                foreach (GUID cardGuid in setup.deckOrdered)
                {
                    // FindIndex returns the lowest-positioned copy with this GUID. The bound check
                    // rejects a copy already moved into the arranged tail. Listing a GUID more
                    // times than the deck holds it, or listing one the deck lacks, falls to the
                    // warning branch.
                    var deckIndex = deck.FindIndex(setupcard => { return setupcard.cardguid == cardGuid; });
                    if (-1 < deckIndex && deckIndex <= unorderedIndex)
                    {
                        var movingItem = deck[deckIndex];
                        deck.RemoveAt(deckIndex);
                        // Removing first shifts later items left by one. Inserting at
                        // unorderedIndex then places the card in the slot just before the cards
                        // already arranged.
                        deck.Insert(unorderedIndex, movingItem);
                        --unorderedIndex;
                    }
                    else
                    {
                        // A GUID that cannot be placed only logs a warning with the card and
                        // mission names. The deck is still built, without that card being
                        // arranged.
                        var cardData = BrisaTec.Util.MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
                        var cardName = cardData != null ? cardData.name : "unknown";

                        var missionData = WorldDatabase.Instance.GetMission(sgame.GameSetup.MissionGuid);
                        var missionName = missionData != null ? missionData.Name : "unknown";
                        XDebug.LogWarning($"Failed to find card:{cardName} while trying to arrange deck for player:{setup.name} mission:{missionName}");
                    }
                }
            }

            // Only the range bounded by unorderedIndex is shuffled, using the game's rng, so the
            // arranged tail keeps the order set above.
            deck.Shuffle<SLibSetupCard>(sgame.rng, 0, unorderedIndex);

            //Player deck
            library = new SLibrary(sgame, this, deck);

            //Graveyard
            this.graveyard = new SGraveyard(sgame, this);

            //Health
            if (index == cachedPrimaryPlayerIndex)
            {
                // The primary player health is the complete, shared, health of that team.
                curHealth = setup.health;
            }
            else
            {
                // Non-primary players don't have health.
                // Their health is combined with the primary player.
                sgame.players[cachedPrimaryPlayerIndex].curHealth += setup.health;
                // A non-primary player keeps 0 in its own field and adds its setup health to the
                // primary player. That primary player must already exist in sgame.players at
                // cachedPrimaryPlayerIndex. Example: a primary with 20 and an ally with 15 leave
                // the primary at 35 and the ally at 0, and the ally's CurHealth then reads 35.
                curHealth = 0;
            }

            //Apply Starting Player Modifiers (Render them Outside of Sandbox)
            this.initPlayerModifierSlots();
            // All slots start empty. initPlayerModifierSlots must run first because both arrays
            // are sized from PlayerModifiersMax, which reads the setupData assigned above.
            PlayerModifiers = new SPlayerModifier[this.PlayerModifiersMax];
            path = null;
            power = null;

            // Initializes this player's own lane state with a reference back to the player;
            // team-wide lanes are reached through the Lanes property instead.
            lanes.Init(this);
        }

        /// <summary>
        /// The player is its own ISEntity, so the property returns this.
        /// </summary>
        public override ISEntity ISEntity
        {
            get { return this; }
        }

        public IID Iid { get { return iid; } }
        /// <summary>
        /// Debug text combining the setup name, seat index and IID.
        /// </summary>
        public string Desc { get {
                return string.Format("SPlayer [{0} (Index:{1} IID:{2})]", Name, Index, Iid);
            } }
        /// <summary>
        /// Ignores the sgame argument and returns the stored seat index.
        /// </summary>
        public int GetPlayerIdx(SGame sgame) { return index; }
        public int GetTeamIndex(SGame sgame) { return sgame.GetTeamIndex(index); }
        /// <summary>
        /// A player is not backed by a card: HasCard is false, SCard is null and CardGuid is
        /// Invalid. CardData returns the shared PlayerCardData so that ability lookups keyed by
        /// card data work for players too.
        /// </summary>
        public bool HasCard { get { return false; } }
        public SCard SCard { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        public CardData CardData { get { return BrisaTec.Util.MTSingleton<CardDatabase>.Instance.PlayerCardData; } }
        public SAbilities Abilities { get { return abilities; } }
        /// <summary>
        /// Players are not in a lane, and -1 marks that for code that reads Lane from any ISEntity.
        /// </summary>
        public int Lane { get { return -1; } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Player; } }
        /// <summary>
        /// Builds a player action target with lane -1, matching Lane.
        /// </summary>
        public ActionTarget BuildActionTarget() { return ActionTarget.BuildPlayer(this, -1); }

        /// <summary>
        /// Public ISEntity entry point. It forwards to onAddOrRemoveAbilities, which reveals the
        /// hand if it just became revealed and queues the presentation refresh.
        /// </summary>
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { onAddOrRemoveAbilities(ref context); }

        //SPlayer properties

        public bool IsCurrentTurn
        {
            // Asks the game whose turn it is. HasDefyDeath uses this to skip the player who is
            // taking the turn.
            get { return sgame.IsPlayersTurn(index); }
        }
        public bool ImplementsValuesStore
        {
            get { return true; }
        }
        public SValueStore ValueStoreImmutable
        {
            get { return this.ValueStore; }
        }
        /// <summary>
        /// Calls Modify on the store before handing it out, so writes made through this property
        /// pass through that hook. ValueStoreImmutable returns the same object without the call,
        /// for reads.
        /// </summary>
        public SValueStore ValueStoreMutable
        {
            get
            {
                this.ValueStore.Modify();
                return this.ValueStore;
            }
        }

        public SGame SGame { get { return sgame; } }
        public int Index { get { return index; } }
        public int TeamIndex { get { return sgame.GetTeamIndex(index); } }
        public STeam Team { get { return sgame.GetTeam(sgame.GetTeamIndex(index)); } }
        /// <summary>
        /// True for the seat that holds the team's pooled health.
        /// </summary>
        public bool IsPrimaryPlayer { get { return index == cachedPrimaryPlayerIndex; } }
        /// <summary>
        /// The setter is internal. The field it wraps is not serialized and is reassigned from
        /// GameSetup after deserialization.
        /// </summary>
        public PlayerSetup SetupData { get { return setupData; } internal set { setupData = value; } }
        /// <summary>
        /// These pass-throughs read the non-serialized setupData, which the constructor and
        /// OnAfterJsonDeserialize1Self assign. PlayerModifiersMax in particular sizes both modifier
        /// arrays.
        /// </summary>
        public int StartingHandSize { get { return SetupData.handsize; } }
        public int InitiativeBonus { get { return SetupData.initiative; } }
        public int InitialHealth { get { return setupData.health; } }
        public int HandCount { get { return hand.Count; } }
        public int HandCountMax { get { return SetupData.HandCountMax; } }
        public int PlayerModifiersMax { get { return SetupData.PlayerModifiersMax; } }
        public string Name { get { return SetupData.name; } }
        public ISEntity SEntity { get { return this; } }
        public SLibrary Library { get { return library; } }
        public SGraveyard Graveyard { get { return graveyard; } }

        public SRelic Path { get { return this.path; } }
        public SRelic Power { get { return this.power; } }


        //Player changing health
        public bool IsAlive { get { return CurHealth > 0; } }

        //Cards in hand being burned
        private CardBurnStyle CardBurnStyle { get { return SetupData.CardBurnStyle; } }

        /// <summary>
        /// Compares the setup's controller id with the given one.
        /// </summary>
        public bool IsLocal(DBID localController)
        {
            return SetupData.controller == localController;
        }

        //Computed fields
        public bool IsLoser { get { return CurHealth <= 0 && sgame.GetOppositePlayer(index).CurHealth > 0; } }
        /// <summary>
        /// Win and loss compare this player's team health with the opposite player's. Both stay
        /// false while both sides are above zero, and also when both are at or below zero.
        /// </summary>
        public bool IsWinner { get { return CurHealth > 0 && sgame.GetOppositePlayer(index).CurHealth <= 0; } }

        public bool HasEffectFlag(CardEffectFlagSet flags)
        {
            // Evaluates the flags through the ISEntity view of this player. IsHandRevealed and
            // AllowEnchantmentClobber are built on it.
            return (this as ISEntity).HasEffectFlag(flags);
        }

        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            // Cached effect values live in the player's abilities, keyed by the player's CardData
            // and the cache slot.
            return abilities.GetCachedValue(CardData, cacheIndex);
        }

        /// <summary>
        /// Reads the DamageReduction cache slot from the player's abilities.
        /// </summary>
        public int DamageReduction { get { return GetCachedValue(CardEffect.EffectCache.DamageReduction); } }

        /// <summary>
        /// Hand reveal is an effect flag. While it is set, AddCardToHand and onAddOrRemoveAbilities
        /// reveal hand cards to all players.
        /// </summary>
        public bool IsHandRevealed { get { return HasEffectFlag(CardEffectFlag.HandRevealed); } }

        /// <summary>
        /// Tags come from the player's abilities evaluated against PlayerCardData.
        /// CantReducePlayerHealthBelowOne tests the damage-floor tag through the same abilities.
        /// </summary>
        public HashSet<string> Tags
        {
            get { return abilities.GetTags(BrisaTec.Util.MTSingleton<CardDatabase>.Instance.PlayerCardData); }
        }

        public bool AllowEnchantmentClobber
        {
            get { return HasEffectFlag(CardEffectFlag.AllowEnchantmentClobber); }
        }

        /// <summary>
        /// Returns the team's shared lanes, not the per-player lanes field; use OwnLanes for the
        /// latter.
        /// </summary>
        public SLanes Lanes { get { return Team.lanes; } }

        /// <summary>
        /// Damage for the next draw from an empty library. It is 1 while emptyDrawDamage is 0, and
        /// otherwise double the last amount, capped at Globals.MaxEmptyDrawDamage. drawEmpty stores
        /// the result, so successive empty draws deal 1, 2, 4, 8 and so on until the cap.
        /// </summary>
        public int EmptyDrawDamage
        {
            get
            {
                if (emptyDrawDamage > 0)
                {
                    //exponential
                    return XMath.Min(emptyDrawDamage * 2, Globals.MaxEmptyDrawDamage);
                }
                else
                {
                    //constant
                    return 1;
                }
            }
        }

        /// <summary>
        /// Internal access to this player's own lanes, for places that need the per-player lane
        /// object rather than the team's.
        /// </summary>
        internal SLanes OwnLanes
        {
            get { return this.lanes; }
        }

        /// <summary>
        /// Reads the team's pooled health. A non-primary player forwards to the primary player's
        /// field, because its own curHealth is left at 0.
        /// </summary>
        public int CurHealth
        {
            get
            {
                if (cachedPrimaryPlayerIndex != Index)
                    return sgame.GetPlayer(cachedPrimaryPlayerIndex).curHealth;
                return curHealth;
            }
        }
        /// <summary>
        /// BeginPlayPhase clears this at the start of each opponent play phase.
        /// </summary>
        public bool HasCreaturedKilledDuringOpponentsTurn
        {
            get { return GetFlag(Flags.HasCreatureKilledDuringOpponentTurn); }
            set { SetFlag(Flags.HasCreatureKilledDuringOpponentTurn, value); }
        }
        /// <summary>
        /// True while the player may still burn a card this turn. BeginPlayPhase sets it at the
        /// start of the active turn, Burn clears it, and Start clears it before the first turn.
        /// Only the assembly can set it.
        /// </summary>
        public bool IsBurnActionAvailable
        {
            get { return GetFlag(Flags.IsBurnActionAvailable); }
            internal set { SetFlag(Flags.IsBurnActionAvailable, value); }
        }

        public bool IsAi
        {
            get { return GetFlag(Flags.IsAi); }
            set { SetFlag(Flags.IsAi, value); }
        }

        /// <summary>
        /// Single-bit flags packed into the serialized flags field. ChecksumMask selects the bits
        /// that enter Checksum and Print. It currently covers all six, so any new flag stays out of
        /// the checksum until it is added to the mask.
        /// </summary>
        [Flags]
        enum Flags
        {
            HardEndTurn = 0x01,
            IsAi = 0x02,
            IsBurnActionAvailable = 0x04,
            HasCreatureKilledDuringOpponentTurn = 0x08,
            SoftEndTurn = 0x10,
            TimerEndTurn = 0x20,

            ChecksumMask = HardEndTurn | IsAi | IsBurnActionAvailable | HasCreatureKilledDuringOpponentTurn | SoftEndTurn | TimerEndTurn
        }

        private bool GetFlag(Flags flag)
        {
            // Nonzero when any bit of flag is set; callers pass single bits.
            return (flags & flag) != 0;
        }

        /// <summary>
        /// Sets or clears the given bits and leaves the others as they are.
        /// </summary>
        private void SetFlag(Flags flag, bool value)
        {
            if (value)
            {
                flags |= flag;
            }
            else
            {
                flags &= ~flag;
            }
        }

        /// <summary>
        /// Clears every flag bit at once, including the AI marker and any end-turn stage.
        /// </summary>
        internal void clearFlags()
        {
            flags = 0;
        }

        /// <summary>
        /// Copies this player into another game. The mana arrays, hand cards, lanes, modifiers,
        /// relics, graveyard and value store are cloned. Abilities and library come through CoW,
        /// with the library given limitedInformation and povPlayer. setupData and
        /// PlayerModifierSlots are shared with the source.
        /// </summary>
        public SPlayer Clone(SGame sgame, bool limitedInformation, int povPlayer)
        {
            var clone = new SPlayer();
            clone.sgame = sgame;
            clone.iid = iid;
            clone.index = index;
            clone.setupData = setupData;

            //Mana
            clone.manaGems = (int[])manaGems.Clone();
            clone.mana = (int[])mana.Clone();
            if (ManaTemporary != null)
            {
                clone.ManaTemporary = (int[])ManaTemporary.Clone();
            }
            clone.abilities = abilities.CoW();
            clone.library = library.CoW(sgame, clone, limitedInformation, povPlayer);
            // Hand cards are cloned one by one, and a card whose Clone returns null is left out of
            // the copied hand.
            clone.hand = new List<SCard>(hand.Count);
            // The copy's CardsTriggeredFromHand exists only when the source has one. It is then
            // refilled with the cloned hand cards that trigger from hand, so it refers to the
            // copies rather than the source cards.
            if (this.CardsTriggeredFromHand != null)
            {
                clone.CardsTriggeredFromHand = new List<SCard>(this.CardsTriggeredFromHand.Count);
            }
            foreach (var scard in hand)
            {
                var clonedScCard = scard.Clone(sgame);
                if (clonedScCard != null)
                {
                    clone.hand.Add(clonedScCard);
                }
                // Handle cards triggered from hand in case they are ever used.
                if (clone.CardsTriggeredFromHand != null && clonedScCard.IsTriggeredFromHand)
                {
                    clone.CardsTriggeredFromHand.Add(clonedScCard);
                }
            }
            clone.lanes = lanes.Clone(sgame);
            // The slot array is not cloned, so the copy and the source refer to the same slot
            // objects.
            clone.PlayerModifierSlots = this.PlayerModifierSlots;
            clone.PlayerModifiers = new SPlayerModifier[this.PlayerModifiers.Length];
            // Each non-null slot head is cloned through SPlayerModifier.Clone and empty slots stay
            // null, so slot positions match the source.
            for (int i = 0; i < this.PlayerModifiers.Length; ++i)
            {
                if (this.PlayerModifiers[i] != null)
                {
                    var clonedModifier = this.PlayerModifiers[i].Clone(sgame);
                    clone.PlayerModifiers[i] = clonedModifier;
                }
            }
            clone.graveyard = this.graveyard.Clone(sgame, clone);
            clone.path = this.path == null ? null : this.path.Clone(sgame);
            clone.power = this.power == null ? null : this.power.Clone(sgame);

            clone.curHealth = curHealth;
            clone.emptyDrawDamage = emptyDrawDamage;
            clone.flags = flags;
            clone.CreaturesCreatedThisTurnCount = CreaturesCreatedThisTurnCount;
            // Not serialized, so it has to be copied explicitly. Left at its default of 0, a
            // non-primary copy would read player 0's health through CurHealth.
            clone.cachedPrimaryPlayerIndex = this.cachedPrimaryPlayerIndex;
            clone.ValueStore = this.ValueStore.Clone();
            return clone;
        }

        /// <summary>
        /// First step of a started game for this player. It zeroes gems and mana and disables the
        /// burn action. It then fires EnterPlay in a context built on this player, and finally
        /// places starting modifiers, relics and in-play cards.
        /// </summary>
        public void Start(SGame sgame, Presentation presentation)
        {

            // Covers every ManaType including Clear, resetting both permanent gems and the
            // spendable pool; temporary mana is not touched here.
            for (int i = 0; i < (int)ManaType.Count; ++i)
            {
                manaGems[i] = 0;
                mana[i] = 0;
            }

            IsBurnActionAvailable = false;

            //Trigger any active abilities that want to be able to react to the game starting.
            SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.EnterPlay, this));

            addStartingPlayerModifiers(sgame, presentation);
            addStartingInPlayCards(sgame, presentation);
        }

        /// <summary>
        /// Creates one slot object per allowed modifier and replaces any previous array. Called by
        /// the constructor and again after deserialization, because the slots are not serialized.
        /// </summary>
        private void initPlayerModifierSlots()
        {
            PlayerModifierSlots = new SPlayerModifierSlot[this.PlayerModifiersMax];
            for (int i = 0; i < this.PlayerModifiersMax; i++)
            {
                PlayerModifierSlots[i] = new SPlayerModifierSlot(sgame, this.index, i);
            }
        }

        /// <summary>
        /// Walks setup.playerModifiers in order. Artifacts and brands go into the slot whose index
        /// equals their position in that list, and a Path or Power card fills the matching relic if
        /// it is still empty. Because list positions map to slots, a Path at position 0 followed by
        /// an artifact puts the artifact in slot 1 and leaves slot 0 empty. Positions at or beyond
        /// PlayerModifiersMax fail SetPlayerModifier's index check.
        /// </summary>
        void addStartingPlayerModifiers(SGame sgame, Presentation presentation)
        {
            //Start Any Artifacts in Modifier Slots
            if (SetupData.playerModifiers != null)
            {
                for (int i = 0; i < SetupData.playerModifiers.Count; ++i)
                {
                    var data = BrisaTec.Util.MTSingleton<CardDatabase>.Instance.GetCardData(SetupData.playerModifiers[i]);
                    if (data.type == CardType.Artifact || data.type == CardType.Brand)
                    {
                        // Generated, fully revealed cards; SetPlayerModifier then fires EnterPlay
                        // for the new modifier.
                        var scard = new SCard(sgame, SetupData.playerModifiers[i], this.Index, CardFlags.Generated, false);
                        scard.RevealAll(sgame);
                        var modifier = new SPlayerModifier(sgame, scard, i);
                        SetPlayerModifier(sgame, modifier, i);
                    }

                    // Handle setting a found PATH Card into the PATH Relic
                    else if (data.type == CardType.Path)
                    {
                        // Only the first Path card is used; a later one fails the Verify and is
                        // skipped.
                        if (XDebug.Verify(path == null))
                        {
                            var scard = new SCard(sgame, SetupData.playerModifiers[i], this.Index, CardFlags.None, false);
                            // A relic is flagged Phantom when its GUID is a key in setup.phantom,
                            // whatever count is stored there.
                            if (SetupData.phantom != null && SetupData.phantom.ContainsKey(SetupData.playerModifiers[i]))
                            {
                                scard.Flags |= CardFlags.Phantom;
                            }
                            this.path = new SRelic(sgame, scard);
                            // EnterPlay is fired with the relic itself as the entity, so the
                            // relic's own abilities get the event.
                            SAbilities.TriggerAbilities(new SActivationContext(sgame, this.path, (TriggerSet)Trigger.EnterPlay, this.path));
                        }
                    }

                    // Handle setting a found POWER Card into the POWER Relic
                    else if (data.type == CardType.Power)
                    {
                        if (XDebug.Verify(power == null))
                        {
                            var scard = new SCard(sgame, SetupData.playerModifiers[i], this.Index, CardFlags.None, false);
                            if (SetupData.phantom != null && SetupData.phantom.ContainsKey(SetupData.playerModifiers[i]))
                            {
                                scard.Flags |= CardFlags.Phantom;
                            }
                            this.power = new SRelic(sgame, scard);
                            SAbilities.TriggerAbilities(new SActivationContext(sgame, this.power, (TriggerSet)Trigger.EnterPlay, this.power));
                        }
                    }
                }
            }

            // Presentation runs after all modifiers and relics are placed. It covers every slot
            // and draws default Path or Power objects for empty relic positions.
            presentPlayerModifiers(sgame, presentation);
            presentPathAndPower(sgame, presentation);
        }

        //Setup user created state
        void addStartingInPlayCards(SGame sgame, Presentation presentation)
        {
            // When setup data is missing, Verify logs and the method returns without placing
            // anything.
            if (!XDebug.Verify(SetupData != null))
            {
                return;
            }

            if (SetupData.StartingInPlayCards != null)
            {
                // Lane numbers follow list positions, starting at 0. An Invalid GUID leaves its
                // lane empty but still advances the lane. Card types other than lane enchantments
                // and creatures are not placed.
                int lane = 0;
                foreach (GUID cardGuid in SetupData.StartingInPlayCards)
                {
                    if (cardGuid != GUID.Invalid)
                    {
                        var scard = new SCard(sgame, cardGuid, this.Index, CardFlags.Generated, false);

                        // The face is revealed to everyone, while stealth is revealed to the
                        // owning team only.
                        scard.RevealCardFaceToAllAndStealthToTeam(sgame);

                        // Placement goes through the team object, which owns the lanes.
                        var team = sgame.GetTeam(sgame.GetTeamIndex(this.Index));

                        if (scard.CardData.type == CardType.LaneEnchantment)
                        {
                            // Each placed entity takes a fresh IID from GenerateIID.
                            var enchantment = new SLaneEnchantment(sgame, sgame.GenerateIID(), scard, team.TeamIndex);
                            team.AddEnchantmentToLane(enchantment, lane);
                            if (presentation.IsActive)
                            {
                                enchantment.Present(sgame, presentation);
                            }
                        }
                        else if (scard.CardData.type == CardType.Creature)
                        {
                            var creature = new SCreature(sgame, sgame.GenerateIID(), scard, team.TeamIndex);
                            team.AddCreatureToLane(creature, lane);
                            if (presentation.IsActive)
                            {
                                creature.Present(sgame, presentation);
                            }
                        }
                    }
                    ++lane;
                }
            }
        }

        /// <summary>
        /// Derives the end-turn stage from three flag bits. Timer wins over Hard, and Hard wins
        /// over Ready (SoftEndTurn); with none set the stage is None. The setter clears all three
        /// and then sets the one that matches, so assigning None or any unlisted value only clears
        /// them.
        /// </summary>
        public EndTurnStage EndTurnStage
        {
            get
            {
                var stage = this.flags & (Flags.HardEndTurn | Flags.TimerEndTurn);
                if (stage != 0)
                {
                    if ((this.flags & Flags.TimerEndTurn) != 0)
                    {
                        return BrisaTec.Ccg.EndTurnStage.Timer;
                    }

                    return BrisaTec.Ccg.EndTurnStage.Hard;
                }
                if ((this.flags & Flags.SoftEndTurn) != 0)
                {
                    return BrisaTec.Ccg.EndTurnStage.Ready;
                }
                return BrisaTec.Ccg.EndTurnStage.None;
            }
            set
            {
                this.flags &= ~(Flags.HardEndTurn | Flags.SoftEndTurn | Flags.TimerEndTurn);
                switch (value)
                {
                    case BrisaTec.Ccg.EndTurnStage.Ready:
                        this.flags |= Flags.SoftEndTurn;
                        break;
                    case BrisaTec.Ccg.EndTurnStage.Hard:
                        this.flags |= Flags.HardEndTurn;
                        break;
                    case BrisaTec.Ccg.EndTurnStage.Timer:
                        this.flags |= Flags.TimerEndTurn;
                        break;
                }
            }
        }
        /// <summary>
        /// True when any end-turn bit is set, which is whenever EndTurnStage is not None.
        /// </summary>
        public bool EndTurnReady { get { return (this.flags & (Flags.HardEndTurn | Flags.SoftEndTurn | Flags.TimerEndTurn)) != 0; } }

        /// <summary>
        /// Places a modifier into an empty slot, or clears a slot when modifier is null. Verify
        /// rejects an out-of-range index, and rejects a non-null modifier for an occupied slot;
        /// then nothing changes and no trigger fires. A newly placed modifier fires EnterPlay.
        /// During populate-on-reload its card is also sent to the card tracker as in play.
        /// </summary>
        public void SetPlayerModifier(SGame sgame, SPlayerModifier modifier, int index)
        {
            if (XDebug.Verify(PlayerModifiers.IsValidIdx(index)) && XDebug.Verify(modifier == null || PlayerModifiers[index] == null))
            {
                PlayerModifiers[index] = modifier;
                if (modifier != null)
                {
                    if (sgame.IsPopulateOnReload)
                    {
                        //Track Cards Added via Effects
                        var card = modifier.SCard;
                        if (card != null)
                        {
                            GameController.TrackCard(card.owner, card.owner, card.iid, card.cardguid, card.BurnState, card.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay);
                        }
                    }
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, modifier, (TriggerSet)Trigger.EnterPlay, modifier));
                }
            }
        }

        /// <summary>
        /// A slot holds a chain of stacked modifiers linked through SubEntity, with the slot entry
        /// as the head. The walk returns true when playerModifier is on the chain and sets parent
        /// to the entry before it. parent stays null when the modifier is the head.
        /// </summary>
        private bool findPlayerModifier(SPlayerModifier playerModifier, int slotIndex, out SPlayerModifier parent)
        {
            parent = null;
            for (SPlayerModifier item = PlayerModifiers[slotIndex]; item != null; item = item.SubEntity as SPlayerModifier)
            {
                if (item == playerModifier)
                {
                    return true;
                }
                parent = item;
            }
            return false;
        }

        //Remove a player modifier from a stack (called via SPlayerModifierExpireAction)
        public bool RemovePlayerModifier(SGame sgame, SPlayerModifier playerModifier)
        {
            if (!XDebug.Verify(playerModifier != null && this.PlayerModifiers != null))
            {
                return false;
            }

            // The modifier's own SlotIndex locates its chain, so SlotIndex must be kept current.
            // ShiftPlayerModifiers updates it whenever it moves a chain.
            int slotIndex = playerModifier.SlotIndex;
            if (!XDebug.Verify(PlayerModifiers.IsValidIdx(slotIndex)))
            {
                return false;
            }

            SPlayerModifier parent;
            if (!XDebug.Verify(findPlayerModifier(playerModifier, slotIndex, out parent)))
            {
                return false;
            }

            // Unlinks the modifier. A middle entry is bypassed by its parent. Removing the head
            // promotes the next stacked modifier, or null, into the slot.
            if (parent != null)
            {
                parent.SubEntity = playerModifier.SubEntity;
            }
            else
            {
                PlayerModifiers[slotIndex] = playerModifier.SubEntity as SPlayerModifier;
            }

            // LeavePlay fires before RemoveEntity, while the modifier is still registered with the
            // game.
            SAbilities.TriggerAbilities(new SActivationContext(sgame, playerModifier, (TriggerSet)Trigger.LeavePlay, playerModifier));

            // Note that Entity's RemoveEntity can unsubscribe the
            // SPlayerModifier from the SAbilities (TriggerableTriggered event),
            // so the clean-up handler attached to that event might not get
            // called.
            sgame.RemoveEntity(playerModifier.Iid);

            // Only removing a head can empty a slot, so the shift runs only in that case.
            if (parent == null)
            {
                // This isn't the best place for this - this is 100% the die-in-place artifacts and brands code path.
                this.ShiftPlayerModifiers();
            }
            return true;
        }

        /// <summary>
        /// Moves modifier chains down into empty slots. At an empty slot it finds the next occupied
        /// one, moves that chain down and updates SlotIndex on every entry of the chain. It then
        /// resumes scanning at the source slot it just emptied. Example: [A, null, B] becomes [A,
        /// B, null], with B's SlotIndex set to 1.
        /// </summary>
        public void ShiftPlayerModifiers()
        {
            //Remove Nulls
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                //First find a null
                if (PlayerModifiers[i] == null)
                {
                    int index = i + 1;
                    //Find a valid object
                    while (index < PlayerModifiers.Length && PlayerModifiers[index] == null)
                        index++;

                    //Shift index object to this null position
                    if (index < PlayerModifiers.Length)
                    {
                        PlayerModifiers[i] = PlayerModifiers[index];
                        for (SPlayerModifier item = PlayerModifiers[i]; item != null; item = item.SubEntity as SPlayerModifier)
                        {
                            item.SetSlotIndex(i);
                        }
                        PlayerModifiers[index] = null;
                        // With i set to index - 1, the loop's increment lands on the source slot
                        // that was just cleared.
                        i = index - 1;
                    }
                    else
                        break;
                }
            }

        }

        //Get an open player modifier slot
        public int GetOpenPlayerModifierSlotIndex()
        {
            // First empty slot, or -1 when all are occupied; stacking is not considered here.
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                if (PlayerModifiers[i] == null)
                    return i;
            }
            return -1;
        }

        //Get an open player modifier slot
        public int GetCastPlayerModifierSlotIndex(SCard scard)
        {
            // A null card logs and gives -1. Otherwise the card's effect flags are read from its
            // abilities against its CardData and passed to the overload below.
            if (!XDebug.Verify(scard != null))
            {
                return -1;
            }

            return this.GetCastPlayerModifierSlotIndex(scard.Abilities.GetEffectFlags(scard.CardData), scard.CardData);
        }
        //Get an open player modifier slot
        public int GetCastPlayerModifierSlotIndex(CardEffectFlagSet effectFlags, CardData carddata)
        {
            // A card with the StackingArtifact flag goes onto the slot whose head has the same
            // CardData, so copies stack in one slot. Otherwise, or when no such head exists, the
            // first empty slot is chosen, and -1 means no slot is free. Only slot heads are
            // compared, not entries stacked beneath them.
            if (XDebug.Verify(carddata != null) && effectFlags.HasFlags(CardEffectFlag.StackingArtifact))
            {
                //Find any existing modifer with the same cardData
                foreach (var modifier in this.PlayerModifiers)
                {
                    if (modifier != null && modifier.CardData == carddata)
                    {
                        return modifier.SlotIndex;
                    }
                }
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                if (PlayerModifiers[i] == null)
                    return i;
            }
            return -1;
        }

        //Find a specific player modifier slot
        public SPlayerModifierSlot GetPlayerModifierSlot(int index)
        {
            // An out-of-range index logs through Verify and gives null instead of throwing.
            return XDebug.Verify(PlayerModifierSlots.IsValidIdx(index)) ? PlayerModifierSlots[index] : null;
        }
        public SPlayerModifier GetPlayerModifier(int index)
        {
            return XDebug.Verify(PlayerModifiers.IsValidIdx(index)) ? PlayerModifiers[index] : null;
        }


        /// <summary>
        /// Looks the IID up among all game entities and returns the card only when this player owns
        /// it, wherever the card currently is.
        /// </summary>
        public SCard GetCardFromIid(SGame sgame, IID iid)
        {
            var scard = sgame.GetEntity<SCard>(iid);
            return scard != null && scard.owner == Index ? scard : null;
        }

        //Find a card location for a specific iid
        public bool GetCardLocation(IID iid, out CardLocation location, out int index)
        {
            // Searches hand, then graveyard, then library, and returns the first zone holding the
            // IID together with the position there. The whole search sits inside the hand null
            // check, so a null hand reports None with index -1.
            if (hand != null)
            {
                index = hand.FindIndex((SCard scard) => scard.iid == iid);
                if (index >= 0)
                {
                    location = CardLocation.Hand;
                    return true;
                }

                index = graveyard.FindIndex(iid);
                if (index >= 0)
                {
                    location = CardLocation.Graveyard;
                    return true;
                }

                index = library.FindIndex((SLibCard card) => card.iid == iid);
                if (index >= 0)
                {
                    location = CardLocation.Library;
                    return true;
                }
            }
            location = CardLocation.None;
            index = -1;
            return false;
        }

        /// <summary>
        /// Returns the creature only when CanBeControlledBy allows this seat; otherwise null.
        /// </summary>
        public SCreature GetControllableCreatureFromIid(SGame sgame, IID iid)
        {
            var screature = sgame.GetEntity<SCreature>(iid);
            return screature != null && screature.CanBeControlledBy(sgame, Index) ? screature : null;
        }

        /// <summary>
        /// Inclusive lane range for this player; CanSummonInLane and CanEnchantLane reject lane
        /// &lt; min or lane &gt; max. In Two-Headed Giant even seats get 0–6 and odd seats 6–12, so
        /// lane 6 belongs to both. Other modes use 0–6.
        /// </summary>
        public void GetLaneIndexes(out int minIndex, out int maxIndex)
        {
            switch (sgame.GameMode)
            {
                case GameMode.TwoHeadedGiant:
                    if (index % 2 == 0)
                    {
                        minIndex = 0;
                        maxIndex = 6;
                    }
                    else
                    {
                        minIndex = 6;
                        maxIndex = 12;
                    }
                    break;
                default:
                    minIndex = 0;
                    maxIndex = 6;
                    break;
            }
        }

        /// <summary>
        /// With Two-Headed Giant, the two teams have a shared lane (the middle one).  This provides the non-overlapping lane indexes.
        /// </summary>
        /// <param name="minIndex"></param>
        /// <param name="maxIndex"></param>
        public void GetNonOverlappedLaneIndexes(out int minIndex, out int maxIndex)
        {
            switch (sgame.GameMode)
            {
                // Same split as GetLaneIndexes with lane 6 removed from both sides: even seats
                // 0–5, odd seats 7–12. Other modes keep 0–6.
                case GameMode.TwoHeadedGiant:
                    if (index % 2 == 0)
                    {
                        minIndex = 0;
                        maxIndex = 5;
                    }
                    else
                    {
                        minIndex = 7;
                        maxIndex = 12;
                    }
                    break;
                default:
                    minIndex = 0;
                    maxIndex = 6;
                    break;
            }
        }

        //Player cards
        public void AddCardToHand(SCard card, int index = -1)
        {
            // A negative index appends to the end of the hand.
            if (index < 0)
                index = hand.Count;
            hand.Insert(index, card);
            // A revealed hand shows each new card to everyone; otherwise the face and stealth are
            // shown to this player's team only.
            if (this.IsHandRevealed)
            {
                card.RevealAll(sgame);
            }
            else
            {
                card.RevealCardFaceAndStealthToTeam(sgame, this.Index);
            }

            // Cards that react to triggers from hand go into a list that is created on demand.
            // RemoveCardFromHand sets that list back to null when it empties.
            if (card.IsTriggeredFromHand)
            {
                BrisaTec.Util.XList.GetAndCreateIfNull<SCard>(ref this.CardsTriggeredFromHand).Add(card);
            }
            // Records the player as the card's parent entity; RemoveCardFromHand resets it to
            // Invalid.
            card.ParentEntityIid = Iid;
        }

        /// <summary>
        /// Delegates to the graveyard. The card is not taken out of the hand here.
        /// </summary>
        public void SendCardToGraveyard(SGame sgame, SCard card)
        {
            Graveyard.Add(sgame, card);
        }

        /// <summary>
        /// Removes by reference. Returns false when the card is not in hand, and then nothing
        /// changes.
        /// </summary>
        public bool TryRemoveCardFromHand(SCard card)
        {
            var removed = false;
            for (int i = 0; i < hand.Count; i++)
            {
                if (card == hand[i])
                {
                    this.RemoveCardFromHand(i);
                    removed = true;
                    break;
                }
            }
            return removed;
        }

        public bool TryRemoveCardFromHand(IID iid)
        {
            SCard dummy;
            return TryRemoveCardFromHand(iid, out dummy);
        }

        /// <summary>
        /// Removes the first hand card with a matching IID and returns it through removedCard,
        /// which is null when nothing matches.
        /// </summary>
        public bool TryRemoveCardFromHand(IID iid, out SCard removedCard)
        {
            var removed = false;
            removedCard = null;
            for (int i = 0; i < hand.Count; i++)
            {
                if (iid == hand[i].iid)
                {
                    removedCard = hand[i];
                    this.RemoveCardFromHand(i);
                    removed = true;
                    break;
                }
            }
            return removed;
        }

        /// <summary>
        /// Like TryRemoveCardFromHand, but logs a warning on a miss instead of returning a result.
        /// </summary>
        public void RemoveCardFromHand(SCard card)
        {
            if (!TryRemoveCardFromHand(card))
            {
                XDebug.LogWarning(string.Format("Failed to remove {0} from {1}'s hand", card, this));
            }
        }

        public void RemoveCardFromHand(int index)
        {
            // Removal by position. An out-of-range index only logs through Verify. It also clears
            // the parent link and drops the card from CardsTriggeredFromHand, which becomes null
            // when emptied.
            if (XDebug.Verify(hand.IsValidIdx(index)))
            {
                var card = hand[index];
                hand.RemoveAt(index);
                card.ParentEntityIid = IID.Invalid;
                if (card.IsTriggeredFromHand)
                {
                    BrisaTec.Util.XList.RemoveAndSetToNullIfEmpty<SCard>(ref this.CardsTriggeredFromHand, card);
                }
            }
        }

        public SCard GetCardInHand(int cardIdx)
        {
            return hand[cardIdx];
        }

        public int GetIndexInHand(SCard card)
        {
            return hand.IndexOf(card);
        }

        /// <summary>
        /// Position of the card with this IID in hand, or -1 when absent.
        /// </summary>
        public int GetIndexInHand(IID iid)
        {
            for (int i = 0; i < hand.Count; i++)
            {
                if (hand[i].Iid == iid)
                    return i;
            }
            return -1;
        }

        // Player mana
        public int TotalColoredManaGems
        {
            get
            {
                int total = 0;
                // Adds every entry of manaGems but the last, so the final ManaType is left out of
                // this total.
                for(int i = 0; i < (int)ManaType.Count - 1; ++i)
                {
                    total += manaGems[i];
                }

                return total;
            }
        }
        public int TotalManaGems { get { return manaGems.Sum(); } }

        /// <summary>
        /// Gem capacity is judged on the coloured total against gameData.MaxManaGems. A Clear gem
        /// is accepted regardless (see CanAddManaGemOfType).
        /// </summary>
        public bool CanAddManaGem
        {
            get
            {
                return TotalColoredManaGems < GameDatabase.Instance.gameData.MaxManaGems;
            }
        }

        public bool CanAddManaGemOfType(ManaType manaType)
        {
            if (manaType == ManaType.Clear)
                return true;
            return CanAddManaGem;
        }

        /// <summary>
        /// Clear temporary mana has no limit. For other types, the coloured gem total plus count
        /// must not exceed MaxManaGems. Example: with 8 coloured gems and a max of 10, count 2
        /// passes and count 3 fails.
        /// </summary>
        public bool CanAddTempManaOfType(ManaType manaType, int count)
        {
            if (manaType == ManaType.Clear)
                return true;

            return (TotalColoredManaGems + count) <= GameDatabase.Instance.gameData.MaxManaGems;
        }


        /// <summary>
        /// A gem raises both the capacity and the current pool by one, so it can be spent at once.
        /// A coloured gem also raises the Clear entries. Example: adding Blue to Blue 1 / Clear 3
        /// gives Blue 2 / Clear 4 in both manaGems and mana. Returns false with nothing changed
        /// when the cap blocks it.
        /// </summary>
        public bool AddManaGem(ManaType manaType)
        {
            if (XDebug.Verify(CanAddManaGemOfType(manaType)))
            {
                ++manaGems[(int)manaType];
                ++mana[(int)manaType];
                if (manaType != ManaType.Clear)
                {
                    ++manaGems[(int)ManaType.Clear];
                    ++mana[(int)ManaType.Clear];
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the temporary array on first use, keeping null as the state for no temporary
        /// mana.
        /// </summary>
        private int[] getOrCreateTemporaryMana()
        {
            if (ManaTemporary == null)
            {
                ManaTemporary = new int[(int)ManaType.Count];
            }
            return ManaTemporary;
        }

        /// <summary>
        /// Sets ManaTemporary back to null once every entry is zero, restoring the state that
        /// Checksum, Clone and CaptureMana treat as having no temporary mana.
        /// </summary>
        private void tryCleanupManaTemporary()
        {
            if (ManaTemporary != null)
            {
                foreach (var manaAmt in ManaTemporary)
                {
                    if (manaAmt != 0)
                    {
                        return;
                    }
                }
                ManaTemporary = null;
            }
        }

        /// <summary>
        /// Both Verify checks must pass, so only Clear is accepted. Any other type logs and returns
        /// false without adding anything.
        /// </summary>
        public bool AddTempMana(ManaType manaType, int count)
        {
            if (XDebug.Verify(CanAddTempManaOfType(manaType, count)) && XDebug.Verify(manaType == ManaType.Clear))
            {
                var temporary = getOrCreateTemporaryMana();
                temporary[(int)manaType] += count;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Grants a gem for this turn only. The temporary entry for the type goes up by one, plus
        /// Clear for a coloured type, mirroring AddManaGem. It is lost when EndPlayPhase clears
        /// ManaTemporary for the active player.
        /// </summary>
        public bool AddTempManaGem(ManaType manaType)
        {
            if (XDebug.Verify(CanAddManaGemOfType(manaType)))
            {
                var temporary = getOrCreateTemporaryMana();
                ++temporary[(int)manaType];
                if (manaType != ManaType.Clear)
                {
                    ++temporary[(int)ManaType.Clear];
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Spends temporary mana of the type first and takes the rest from the pool. Example: with
        /// temporary Clear 2 and pool 5, amount 3 uses both temporary points and leaves the pool at
        /// 4, while amount 1 leaves temporary at 1 and the pool untouched. Draining the temporary
        /// entry to zero lets tryCleanupManaTemporary drop the array.
        /// </summary>
        public void DecrementMana(ManaType manaType, int amount)
        {
            if (ManaTemporary != null)
            {
                if (amount < ManaTemporary[(int)manaType])
                {
                    ManaTemporary[(int)manaType] -= amount;
                    amount = 0;
                }
                else
                {
                    amount -= ManaTemporary[(int)manaType];
                    ManaTemporary[(int)manaType] = 0;
                    tryCleanupManaTemporary();
                }
            }
            mana[(int)manaType] -= amount;
        }

        /// <summary>
        /// Lowers permanent gems by at most the number held, so the count stops at zero. The
        /// current pool is not changed.
        /// </summary>
        public void DecrementManaMax(ManaType manaType, int amount)
        {
            int delta = XMath.Min(amount, manaGems[(int)manaType]);
            manaGems[(int)manaType] -= delta;
        }

        /// <summary>
        /// Spendable amount is the pool plus any temporary mana of the type.
        /// </summary>
        public int GetMana(ManaType manaType)
        {
            int maxMana = mana[(int)manaType];
            if (ManaTemporary != null)
            {
                maxMana += ManaTemporary[(int)manaType];
            }
            return maxMana;
        }

        /// <summary>
        /// Refreshes every type including Clear; RefreshManaColored passes Clear as the bound and
        /// so refreshes only the types before it.
        /// </summary>
        public void RefreshMana(SGame sgame, bool clamp)
        {
            refreshMana(sgame, clamp, ManaType.Count);
        }
        public void RefreshManaColored(SGame sgame, bool clamp)
        {
            refreshMana(sgame, clamp, ManaType.Clear);
        }

        /// <summary>
        /// Capacity for a type is its gem count, plus the player's cached ModifyAttack effect value
        /// for Clear. CaptureMana adds the same value to the Clear gem count it reports.
        /// </summary>
        public int GetMaxMana(ManaType manatype)
        {
            return this.manaGems[(int)manatype] + (manatype == ManaType.Clear ? this.abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack) : 0);
        }

        /// <summary>
        /// Copies the arrays so that presentation closures read the values at capture time, not
        /// later state. manaTemporary stays null when there is no temporary mana.
        /// </summary>
        public void CaptureMana(out int[] manaGems, out int[] mana, out int[] manaTemporary)
        {
            mana = (int[])this.mana.Clone();
            manaTemporary = null;
            if (ManaTemporary != null)
            {
                manaTemporary = (int[])this.ManaTemporary.Clone();
            }
            manaGems = (int[])this.manaGems.Clone();
            manaGems[(int)ManaType.Clear] += this.abilities.GetCachedValue(this.CardData, CardEffect.EffectCache.ModifyAttack);
        }

        /// <summary>
        /// Sets each type below max from its capacity. With clamp the pool is reset to capacity;
        /// without it the pool can only rise. Example: capacity 3 and pool 5 give 3 with clamp and
        /// 5 without, while pool 1 gives 3 either way. A mana bar update is then queued with a
        /// snapshot taken now.
        /// </summary>
        private void refreshMana(SGame sgame, bool clamp, ManaType max)
        {
            if (clamp)
            {
                for (int i = 0; i < (int)max; ++i)
                {
                    mana[i] = GetMaxMana((ManaType)i);
                }
            }
            else
            {
                for (int i = 0; i < (int)max; ++i)
                {
                    mana[i] = XMath.Max(mana[i], GetMaxMana((ManaType)i));
                }
            }

            // The closure later looks up the Unity Player by seat index and applies the snapshot,
            // so playback does not read this SPlayer.
            if (sgame.IsPresentation)
            {
                using (var presentation = new Presentation("Player.refreshMana"))
                {
                    int[] cmana, cmanaTemporary, cmanaGems;
                    this.CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                    presentation.Sequence(Iid, PresentationChannel.ManaBar, 0f, () =>
                    {
                        var player = GameController.GetPlayer(this.Index);
                        if (XDebug.Verify(player != null))
                        {
                            player.UpdateMana(ManaBarBase.RefreshCause.Refresh, cmana, cmanaTemporary, cmanaGems);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Removes abilities that match the expiry mask. When any are removed, the add/remove
        /// handler runs, and the result tells whether anything changed.
        /// </summary>
        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.RemoveExpiredAbilities(mask, source, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Suppresses abilities from the given source on the player first, then on power, path,
        /// each modifier chain and the hand cards. Each chain walk stops at the first entry without
        /// a card. The player's own add/remove handler runs only when its own abilities changed.
        /// </summary>
        public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (power != null)
            {
                power.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            if (path != null)
            {
                path.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                for (SPlayerModifier item = PlayerModifiers[i]; item != null && item.HasCard; item = item.SubEntity as SPlayerModifier)
                {
                    item.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
                }
            }
            foreach (var card in hand)
            {
                card.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
        }

        /// <summary>
        /// Same traversal and order as SuppressSourcedAbilities, lifting the suppression.
        /// </summary>
        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (power != null)
            {
                power.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            if (path != null)
            {
                path.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                for (SPlayerModifier item = PlayerModifiers[i]; item != null && item.HasCard; item = item.SubEntity as SPlayerModifier)
                {
                    item.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
                }
            }
            foreach (var card in hand)
            {
                card.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
        }

        /// <summary>
        /// Same traversal as SuppressSourcedAbilities. The player's context names the player as the
        /// acting entity before its own sourced abilities are removed.
        /// </summary>
        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            context.ActivationContext.sactor = this;

            if (abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (power != null)
            {
                power.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            if (path != null)
            {
                path.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                for (SPlayerModifier item = PlayerModifiers[i]; item != null && item.HasCard; item = item.SubEntity as SPlayerModifier)
                {
                    item.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
                }
            }
            foreach (var card in hand)
            {
                card.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
            }
        }

        /// <summary>
        /// Re-evaluates conditional abilities on the player and then, in the same order as the
        /// suppress methods, on power, path, modifier chains and hand cards.
        /// </summary>
        public void UpdateConditionalAbilities(ref SActivationContext activationContext)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.UpdateConditionalAbilities(this, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (power != null)
            {
                power.UpdateConditionalAbilities(ref activationContext);
            }
            if (path != null)
            {
                path.UpdateConditionalAbilities(ref activationContext);
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                for (SPlayerModifier item = PlayerModifiers[i]; item != null && item.HasCard; item = item.SubEntity as SPlayerModifier)
                {
                    item.UpdateConditionalAbilities(ref activationContext);
                }
            }
            foreach (var card in hand)
            {
                card.UpdateConditionalAbilities(ref activationContext);
            }
        }

        /// <summary>
        /// Start of a play phase, called for both the active and the waiting player. Both clear the
        /// end-turn stage and their own PlayerDamageDealtThisTurn value. The active player resets
        /// its creature count, optionally draws one card, regains the burn action, refills mana to
        /// capacity and fires BeginPlayPhase. The other player clears the creature-killed flag and
        /// fires BeginOpponentPlayPhase. Relics, modifiers and graveyard-triggered cards follow,
        /// and beginning-of-turn expirations are removed last.
        /// </summary>
        public void BeginPlayPhase(SGame sgame, bool isActiveTurn, bool draw)
        {
            this.EndTurnStage = EndTurnStage.None;
            this.ValueStore.Remove("PlayerDamageDealtThisTurn");
            if (isActiveTurn)
            {
                CreaturesCreatedThisTurnCount = 0;

                if (draw)
                {
                    // The draw comes before the mana refill, so abilities triggered by the draw
                    // see the pool as it was before refilling.
                    DrawCardsFromLibrary(sgame, 1);
                }
                IsBurnActionAvailable = true;

                // clamp true resets the pool to capacity and discards any amount above it.
                RefreshMana(sgame, true);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.BeginPlayPhase, this));
            }
            else
            {
                HasCreaturedKilledDuringOpponentsTurn = false;
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.BeginOpponentPlayPhase, this));
            }

            //Begin phase effects (if any)
            if (path != null)
            {
                path.BeginPlayPhase(sgame, isActiveTurn);
            }
            if (power != null)
            {
                power.BeginPlayPhase(sgame, isActiveTurn);
            }

            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                // Each slot's chain is walked through SubEntity and stops at the first entry
                // without a card.
                for (SPlayerModifier item = PlayerModifiers[i]; item != null && item.HasCard; item = item.SubEntity as SPlayerModifier)
                {
                    item.BeginPlayPhase(sgame, isActiveTurn);
                }
            }

            //Cards once they've been triggered from the graveyard.
            {
                if (this.Graveyard.CardsTriggeredFromGraveyard != null)
                {
                    // Graveyard cards that react to triggers get the phase trigger that matches
                    // whose turn it is.
                    TriggerSet triggerSet = isActiveTurn ? (TriggerSet)Trigger.BeginPlayPhase : (TriggerSet)Trigger.BeginOpponentPlayPhase;
                    foreach (SCard card in this.Graveyard.CardsTriggeredFromGraveyard)
                    {
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, card, triggerSet, card));
                    }
                }
            }

            //Clear any combat expiration abilities
            {
                var activationContext = new SActivationContext(sgame, this, TriggerSet.BeginPlayPhases, this);
                // NullSEntity.Instance is passed as the source, and only abilities flagged
                // ExpiresAtBeginningOfTurn are affected.
                RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn, NullSEntity.Instance);
            }
        }

        /// <summary>
        /// End of a play phase. The active player loses all temporary mana and fires its end
        /// trigger. Relics and modifiers then run their own end step, and hand cards lose
        /// end-of-turn abilities for either player. Graveyard-triggered cards receive the matching
        /// end trigger, and the active player's graveyard cards lose end-of-turn abilities. The
        /// player's own end-of-turn abilities are removed last.
        /// </summary>
        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            // One context carries both end triggers; it is used for the active player's trigger
            // and again for the final expiry removal.
            var activationContext = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
            if (isActiveTurn)
            {
                // Refresh temporary mana
                if (ManaTemporary != null)
                {
                    // Temporary mana lasts only until the end of the player's own phase. The mana
                    // bar receives a snapshot with Destroy as the refresh cause and null for
                    // temporary mana.
                    ManaTemporary = null;
                    if (sgame.IsPresentation)
                    {
                        using (var presentation = new Presentation("Player.EndPlayPhase"))
                        {
                            int[] cmana, cmanaGems, cmanaTemporary;
                            CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);

                            presentation.Sequence(Iid, PresentationChannel.ManaBar, 0f, () =>
                            {
                                var player = GameController.GetPlayer(this.Index);
                                if (XDebug.Verify(player != null))
                                {
                                    player.UpdateMana(ManaBarBase.RefreshCause.Destroy, cmana, null, cmanaGems);
                                }
                            });
                        }
                    }
                }
                SAbilities.TriggerAbilities(activationContext);
            }

            if (path != null)
            {
                path.EndPlayPhase(sgame, isActiveTurn);
            }
            if (power != null)
            {
                power.EndPlayPhase(sgame, isActiveTurn);
            }


            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                for (SPlayerModifier item = PlayerModifiers[i]; item != null && item.HasCard; item = item.SubEntity as SPlayerModifier)
                {
                    item.EndPlayPhase(sgame, isActiveTurn);
                }
            }

            // * Clear expired abilities (e.g., temporary boosts)
            foreach (SCard card in hand)
            {
                // Hand cards lose end-of-turn abilities on every player's phase, each with its own
                // context naming the card.
                var cardActivationContext = new SActivationContext(sgame, card, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), card);
                var context = new AddOrRemoveAbilityContext(ref cardActivationContext, card);
                card.RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtEndOfTurn, NullSEntity.Instance);
            }

            //Cards once they've been triggered from the graveyard.
            {
                if (this.Graveyard.CardsTriggeredFromGraveyard != null)
                {
                    var triggerSet = isActiveTurn ? (TriggerSet)Trigger.EndPlayPhase : (TriggerSet)Trigger.EndOpponentPlayPhase;
                    foreach (SCard card in this.Graveyard.CardsTriggeredFromGraveyard)
                    {
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, card, triggerSet, card));
                    }
                }
            }

            //Graveyard-active cards
            if (isActiveTurn)
            {
                foreach (var card in this.Graveyard.Cards)
                {
                    // Each graveyard card gets its own context carrying the
                    // DealCombatDamageToPlayer trigger while its ExpiresAtEndOfTurn abilities are
                    // removed.
                    var cardActivationContext = new SActivationContext(sgame, card, (TriggerSet)Trigger.DealCombatDamageToPlayer, card);
                    var context = new AddOrRemoveAbilityContext(ref cardActivationContext, card);
                    card.RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtEndOfTurn, NullSEntity.Instance);
                }
            }

            // Clear any combat expiration abilities
            RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn, NullSEntity.Instance);
        }

        /// <summary>
        /// The top of the library is its last index.
        /// </summary>
        private SCard DrawCardFromLibrary(Presentation presentation, SGame sgame, float timeOffset = 0)
        {
            return DrawCardFromLibraryAtIndex(presentation, sgame, library.Count - 1, timeOffset);
        }

        /// <summary>
        /// Draws one card from the given library position and turns it into a new SCard. The SCard
        /// keeps the library card's IID, flags, reveal state and burn state, and gets back the
        /// abilities the library remembered for that IID. An empty library returns null after
        /// drawEmpty applies empty-draw damage.
        /// </summary>
        private SCard DrawCardFromLibraryAtIndex(Presentation presentation, SGame sgame, int cardIndex, float timeOffset = 0)
        {
            SCard scard = null;

            if (library.Count > 0)
            {
                SLibCard card = library.DrawIndex(cardIndex);

                GUID guid = card.Guid;

                // In a game without full information, a card not revealed to this player gets an
                // Invalid GUID, so its identity is not carried into the hand copy.
                if (sgame.IsNonOmniscient && !IsRevealed(card.revealed, index))
                {
                    guid = GUID.Invalid;
                }

                // Recall reads the abilities kept for this IID while the card sat in the library.
                // Forget then drops that record, and the abilities are reattached below as
                // persist-out-of-play abilities.
                var abilitiesToRestore = library.Recall(card.iid);
                library.Forget(card.iid);

                scard = new SCard(sgame, card.iid, guid, index, card.Flags, true);
                scard.SetRevealCardFace(card.revealed);

                // A stealth card keeps its library reveal flags for stealth; any other card has
                // stealth revealed to all players.
                if (scard.HasStealth)
                    scard.SetRevealedStealth(card.revealed);
                else
                    scard.SetRevealedStealth(sgame.AllPlayersRevealedFlags);

                scard.BurnState = card.BurnState;
                scard.AddPersistOutOfPlayAbilities(abilitiesToRestore);
            }
            else
            {
                drawEmpty(presentation, timeOffset);
            }
            return scard;
        }

        /// <summary>
        /// Penalty for drawing from an empty library. It applies only once the game has started, so
        /// empty draws before that do nothing. The escalated damage is stored and shown as a
        /// depletion card: animated when presenting, or only added to visual history on reload. It
        /// is then dealt as damage through ModifyHealth, which can shrink it. TakeDamage fires only
        /// when some damage remains.
        /// </summary>
        private void drawEmpty(Presentation presentation, float timeOffset)
        {
            if (sgame.IsGameStarted)
            {
                // Stores the escalated amount before dealing it, so the next empty draw doubles
                // from this value.
                emptyDrawDamage = EmptyDrawDamage;

                if (sgame.IsPresentation)
                {
                    //Get the capture sgame to reconstruct the history
                    int playerIndex = Index;
                    // Values are copied into locals so the queued closure uses the state at this
                    // moment. capturedSGame is a clone of the game made for this player's index
                    // and is used for the visual history tile.
                    var damage = emptyDrawDamage;
                    var capturedSGame = sgame.Clone(true, true, playerIndex, true);

                    presentation.Sequence(Iid, PresentationChannel.FocusCard | PresentationChannel.PlayerHealth, timeOffset, 1.2f, () =>
                    {
                        presentation.Block(IID.Invalid, PresentationChannel.FocusCard, timeOffset, 1.2f);
                        var player = GameController.GetPlayer(playerIndex);
                        var cardData = BrisaTec.Util.MTSingleton<CardDatabase>.Instance.DepletionCardData;
                        var scard = CreateDepletionCard(damage);

                        //Visualize the depletion card
                        if (XDebug.Verify(player != null && cardData != null && scard != null))
                        {
                            var card = Card.Instantiate(cardData);
                            if (XDebug.Verify(card != null))
                            {
                                // All bits set reveals the depletion card's face and stealth to
                                // every player.
                                uint revealFlags = uint.MaxValue;
                                card.transform.position = player.Library.DrawTarget;
                                card.transform.rotation = player.Library.DrawTopCardTarget.rotation;
                                card.Init(IID.Invalid, cardData, BurnState.Unburnable, playerIndex, CardFlags.None, revealFlags, revealFlags, false, false);
                                card.OverwriteAbilities(scard.Abilities.Clone());
                                card.IsFaceDisabled = true;
                                card.UpdateFaceActive();

                                //First, show card in context of front of room
                                List<AnimPath.Node> path = new List<AnimPath.Node>();

                                //Path
                                var target = player.DepletionTarget;
                                // The second node duplicates the first with its time set to
                                // DrawZoomEnd instead of DrawZoomStart, so the card stays at the
                                // depletion target across those two times.
                                path.Add(new AnimPath.Node(target.position, target.rotation, card.transform.localScale, GameDatabase.UiData.DrawZoomStart));
                                var last = path.Last();
                                last.time = GameDatabase.UiData.DrawZoomEnd;
                                path.Add(last);

                                // card is old and thinks it's non-present position (is it?) - reset to sane transform imparting callers expectations
                                card.BeginDraw();
                                AnimPath.Animate(card.gameObject, path, () =>
                                {
                                    if (GameController.IsActive)
                                    {
                                        // After the hold, the card moves to the target over
                                        // DrawZoomTime minus DrawZoomEnd. finishDrawCardPresent
                                        // then plays the depletion FX and schedules the card for
                                        // destruction.
                                        float time = GameDatabase.UiData.DrawZoomTime - GameDatabase.UiData.DrawZoomEnd;

                                        AnimPath.Node node = new AnimPath.Node(target, time, AnimPath.FieldFlags.Position | AnimPath.FieldFlags.Rotation);
                                        card.Draw(node.AsEnmerable(), () => finishDrawCardPresent(card));
                                        BrisaTec.Util.SceneSingleton<GameController>.Instance.VisualHistory.AddCustomTile(capturedSGame, scard, playerIndex, null, GameAction.BuildEvent(scard));
                                    }

                                }); //Target to slightly below the depletion panel

                                void finishDrawCardPresent(Card drawnCard)
                                {
                                    if (!GameController.IsActive)
                                    {
                                        return;
                                    }

                                    if (player != null)
                                    {
                                        if (XDebug.Verify(drawnCard != null))
                                        {
                                            drawnCard.PlayFxFromPrefab(GameDatabase.Instance.prefabs.DepletionFx);
                                            drawnCard.SetState(CardState.PendingDestruction);
                                            BrisaTec.Util.SceneSingleton<GameController>.Instance.ScheduleForDestruction(drawnCard.gameObject);
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                else if (sgame.IsPopulateOnReload)
                {
                    var damage = emptyDrawDamage;

                    //Get (created) depletion card
                    var depletionCard = CreateDepletionCard(damage);
                    // On reload no animation plays; only the history tile is added, built from the
                    // live game.
                    BrisaTec.Util.SceneSingleton<GameController>.Instance.VisualHistory.AddCustomTile(sgame, depletionCard, Index, null, GameAction.BuildEvent(depletionCard));
                }

                var delta = -emptyDrawDamage;
                // The player itself is the acting entity, so its own PlayerDamageDealtThisTurn
                // grows, the damage-floor and defy-death rules apply, and artifacts with
                // durability are scheduled for damage. Example: health 3 and depletion 4 with the
                // damage-floor tag give delta -2, so DamageTaken is 2. Defy death sets delta to 0,
                // which skips TakeDamage.
                ModifyHealth(sgame, this, ref delta, true);

                var contextStore = EvalValueStore.Create();
                if (delta != 0)
                {
                    contextStore.Add("DamageTaken", -delta);
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.TakeDamage, NullSEntity.Instance, contextStore));
                }

                presentation.MergeChildren();
            }
        }

        /// <summary>
        /// Builds a fully revealed depletion card carrying the Depletion ability, whose first value
        /// holds the damage. Damage of 0 or less falls back to EmptyDrawDamage, the amount the next
        /// empty draw would deal. The SCard is built against the game held by GameController, while
        /// the ability's reveal flags and activation context use this player's sgame. Returns null
        /// when the depletion card data is missing.
        /// </summary>
        public SCard CreateDepletionCard(int damage = 0)
        {
            var cardData = BrisaTec.Util.MTSingleton<CardDatabase>.Instance.DepletionCardData;
            var abilityData = BrisaTec.Util.MTSingleton<CardAbilityDatabase>.Instance.Depletion;

            if (!XDebug.Verify(cardData != null))
                return null;

            if (damage <= 0)
                damage = EmptyDrawDamage;

            SCard scard = new SCard(BrisaTec.Util.SceneSingleton<GameController>.Instance.SGame, BrisaTec.Util.MTSingleton<CardDatabase>.Instance.DepletionCardData.guid, index, CardFlags.None, false, false);
            scard.RevealAll(BrisaTec.Util.SceneSingleton<GameController>.Instance.SGame);

            if (abilityData != null)
            {
                // Four value slots, of which only the first is filled.
                var values = new AbilityValue[4];
                values[0] = new AbilityValue(damage);
                SCardAbility ability = new SCardAbility(
                        abilityData,
                        GUID.Invalid,
                        null,
                        SCardAbility.Flags.None,
                        values,
                        IID.Invalid, IID.Invalid,
                        sgame.AllPlayersRevealedFlags);

                var activationContext = new SActivationContext(sgame, scard);
                scard.AddAbility(ability, ref activationContext);
            }
            return scard;
        }

        //Draw cards
        public List<SCard> DrawCardsFromLibrary(SGame sgame, int count, string fxToDrawnCard = null, IID fxSourceIid = default(IID), float initialDelay = 0.0f, bool isInitialDraw = false)
        {
            // Draws count cards from the top. Each draw starts at initialDelay plus i times the
            // draw spacing: initialDelay 0.5 and spacing 0.3 give offsets 0.5, 0.8 and 1.1. An
            // empty library yields no card but still applies empty-draw damage for that draw. Each
            // drawn card is appended to the hand and presented. It then fires Draw on the player
            // and AddCardToHand on the card, all before the next draw.
            var drawnCards = new List<SCard>();
            // Shared by every card in this call, so the opening-draw animation can fan the cards
            // out and drop them into the hand together.
            var multiDrawContext = new MultiDrawContext { IsInitialDraw = isInitialDraw, DrawCount = count };

            using (var presentation = Presentation.Build(sgame, "Player.DrawCardsFromLibrary"))
            {
                drawCardPresentPlayer(sgame, presentation, count, initialDelay, isInitialDraw);

                float timeOffset = 0.0f;
                // The opening draw uses its own spacing, TimeBetweenDrawsInitial.
                float timeBetweenDraws = isInitialDraw ? GameDatabase.UiData.TimeBetweenDrawsInitial : GameDatabase.UiData.TimeBetweenDraws;
                for (int i = 0; i < count; ++i)
                {
                    timeOffset = initialDelay + (i * timeBetweenDraws);
                    var scard = DrawCardFromLibrary(presentation, sgame, timeOffset);
                    if (scard != null)
                    {
                        // Appending at HandCount keeps drawn cards in draw order at the end of the
                        // hand.
                        AddCardToHand(scard, HandCount);
                        createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, i, fxToDrawnCard, fxSourceIid, timeOffset, multiDrawContext);

                        // Draw fires on the player with the drawn card in the context, then
                        // AddCardToHand fires on the card itself.
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.Draw, scard));
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, (TriggerSet)Trigger.AddCardToHand));
                        drawnCards.Add(scard);
                    }
                }

                // After all draws are queued, the library's known-card list is presented once.
                BrisaTec.Ccg.Library.PresentKnownList(presentation, this, initialDelay);
            }

            return drawnCards;
        }

        /// <summary>
        /// Draws the top card and reveals it to all players before it enters the hand. Unlike
        /// DrawCardsFromLibrary, the known list is presented before the triggers fire. Returns null
        /// for an empty library.
        /// </summary>
        public SCard DrawCardReveal(SGame sgame, string fxToDrawnCard, IID fxSourceId)
        {
            using (var presentation = Presentation.Build(sgame, "Player.DrawCardsFromLibrary"))
            {
                drawCardPresentPlayer(sgame, presentation, 1, 0f, false);
                var scard = DrawCardFromLibrary(presentation, sgame, 0.0f);
                if (scard != null)
                {
                  // Revealing before AddCardToHand keeps the card revealed to everyone even when
                  // the hand is not revealed.
                  scard.RevealAll(sgame);
                  AddCardToHand(scard, HandCount);
                  createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, 0, fxToDrawnCard, fxSourceId, 0f);

                  BrisaTec.Ccg.Library.PresentKnownList(presentation, this, 0f);

                  SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.Draw, scard));
                  SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, (TriggerSet)Trigger.AddCardToHand));
                }
                return scard;
            }
        }

        /// <summary>
        /// Puts a card the caller already holds into the hand, presents it with the library-draw
        /// animation, and then fires Draw and AddCardToHand. A null card logs and returns before
        /// anything changes.
        /// </summary>
        public void DrawCardSpecific(SGame sgame, SCard scard, string fxToDrawnCard, IID fxSourceIid)
        {
            if (!XDebug.Verify(scard != null))
            {
                return;
            }

            //Add to hand
            AddCardToHand(scard, HandCount);

            float timeOffset = 0.0f;
            using (var presentation = Presentation.Build(sgame, "Player.DrawCardSpecific"))
            {
                drawCardPresentPlayer(sgame, presentation, 1, timeOffset, false);
                if (XDebug.Verify(scard != null))
                {
                    // cardsDrawn is passed as 1 here.
                    createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, 1, fxToDrawnCard, fxSourceIid, timeOffset);
                }

                BrisaTec.Ccg.Library.PresentKnownList(presentation, this, timeOffset);
            }
            SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.Draw, scard));
            SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, (TriggerSet)Trigger.AddCardToHand));
        }

        /// <summary>
        /// Adds a card to the hand from outside the library, animated as appearing in the air. Only
        /// AddCardToHand fires; no Draw trigger fires here.
        /// </summary>
        public void AddCardToHand(SGame sgame, SCard scard, string fxToDrawnCard, IID fxSourceIid)
        {
            if (!XDebug.Verify(scard != null))
            {
                return;
            }

            //Add to hand
            AddCardToHand(scard);

            float timeOffset = 0.0f;
            using (var presentation = Presentation.Build(sgame, "Player.AddCardToHand"))
            {
                presentation.Block(Iid, PresentationChannel.FocusCard, timeOffset, 1.0f);
                if (XDebug.Verify(scard != null))
                {
                    // PresentDrawCardInAirIntoHand is the creator here, so the Card is
                    // instantiated in the air rather than taken from the library pile.
                    createDrawCardPresent(sgame, scard, presentation, PresentDrawCardInAirIntoHand, 1, fxToDrawnCard, fxSourceIid, timeOffset);
                }

                BrisaTec.Ccg.Library.PresentKnownList(presentation, this, timeOffset);
            }

            SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, (TriggerSet)Trigger.AddCardToHand));
        }

        /// <summary>
        /// Draws the card at the given library position instead of the top, passing index straight
        /// to DrawCardFromLibraryAtIndex. cardIndex counts the cards presented in this call and
        /// starts at 0.
        /// </summary>
        public void DrawCardAtIndex(SGame sgame, int index, string fxToDrawnCard, IID fxSourceIid)
        {
            int cardIndex = 0;

            using (var presentation = Presentation.Build(sgame, "Player.DrawCardAtIndex"))
            {
                float timeOffset = 0.0f;
                drawCardPresentPlayer(sgame, presentation, 1, timeOffset, false);
                {
                    var scard = DrawCardFromLibraryAtIndex(presentation, sgame, index, 0);
                    if (scard != null)
                    {
                        AddCardToHand(scard, HandCount);
                        createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, cardIndex, fxToDrawnCard, fxSourceIid, timeOffset);

                        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.Draw, scard));
                        SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, (TriggerSet)Trigger.AddCardToHand));
                        ++cardIndex;
                    }
                }

                BrisaTec.Ccg.Library.PresentKnownList(presentation, this, timeOffset);
            }
        }

        /// <summary>
        /// CreateCardFunc that gets the Card from the presentation Player's Library.DrawCard during
        /// playback, then assigns it logically to the hand.
        /// </summary>
        Card PresentDrawLibraryCardIntoHand(IID iid, GUID cardguid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
        {
            Card card = null;

            // Returns null when the Unity Player or its library is missing; CreateCardPresent then
            // logs through Verify.
            Player player = GameController.GetPlayer(Index);
            if (player != null && player.Library != null)
            {
                card = player.Library.DrawCard(iid, cardguid, burnState, revealed, revealedStealth, flags);
                if (card != null)
                {
                    card.SetLogicalContainer(player.Hand);
                }
            }
            return card;
        }

        /// <summary>
        /// CreateCardFunc for cards that appear in the air instead of from the library pile. The
        /// card is instantiated from its CardData and initialized before being assigned to the
        /// hand.
        /// </summary>
        public Card PresentDrawCardInAirIntoHand(IID iid, GUID cardguid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
        {
            Card card = null;

            Player player = GameController.GetPlayer(Index);
            CardData cardData = BrisaTec.Util.MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);

            if (player != null)
            {
                if (XDebug.Verify(cardData != null))
                {
                    card = player.InstantiateCardInAir(cardData);
                    card.Init(iid, cardData, burnState, Index, flags, revealed, revealedStealth, true);

                    if (card != null)
                    {
                        card.SetLogicalContainer(player.Hand);
                    }
                }
            }
            return card;
        }

        /// <summary>
        /// Blocks the focus-card channel for the whole draw sequence. The start is initialDelay,
        /// and the fourth argument is initialDelay + count × spacing + DrawZoomEnd. Example: 3
        /// cards with spacing 0.3 and no delay give 0.9 + DrawZoomEnd.
        /// </summary>
        void drawCardPresentPlayer(SGame sgame, Presentation presentation, int count, float initialDelay, bool isInitialDraw)
        {
            if (sgame.IsPresentation)
            {
                float timeBetweenDraws = isInitialDraw ? GameDatabase.UiData.TimeBetweenDrawsInitial : GameDatabase.UiData.TimeBetweenDraws;
                presentation.Block(Iid, PresentationChannel.FocusCard, initialDelay, initialDelay + (count * timeBetweenDraws) + GameDatabase.UiData.DrawZoomEnd);
            }
        }

        /// <summary>
        /// Signature shared by PresentDrawLibraryCardIntoHand and PresentDrawCardInAirIntoHand, so
        /// CreateCardPresent can make the Card either way.
        /// </summary>
        public delegate Card CreateCardFunc(IID iid, GUID guid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags);

        /// <summary>
        /// Shared state for presenting one multi-card draw: whether it is the opening draw, how
        /// many cards were requested, and the Card objects created so far. The last card uses that
        /// list to drop all of them into the hand together.
        /// </summary>
        public class MultiDrawContext
        {
            public bool IsInitialDraw;
            public int DrawCount;
            public List<Card> Cards = new List<Card>();
        }

        /// <summary>
        /// Snapshot of a hand card's IID and cloned abilities, taken when the hand becomes revealed
        /// and applied later by the presentation closure.
        /// </summary>
        private class PresentationCard
        {
            public readonly IID Iid;
            public readonly SAbilities Abilities;

            public PresentationCard(IID iid, SAbilities abilities)
            {
                Iid = iid;
                Abilities = abilities;
            }
        }

        /// <summary>
        /// Queues creation of the Card object for a hand card. Values are copied from the SCard now
        /// because the closure runs during playback, when the SCard may have changed. The created
        /// card is added to multiDrawContext when one is given, then receives reveal state, burn
        /// button, draw FX, a disabled face and the ability snapshot.
        /// </summary>
        public void CreateCardPresent(SGame sgame, SCard scard, Presentation presentation, CreateCardFunc createCard, string fx = null, IID fxSourceIid = default(IID), float time = 0f, MultiDrawContext multiDrawContext = null)
        {
            if (sgame.IsPresentation)
            {
                int playerIndex = Index;
                IID cardIid = scard.Iid;
                GUID cardGuid = scard.CardGuid;
                BurnState burnState = scard.BurnState;
                uint revealed = scard.revealed;
                uint revealedStealth = scard.revealedStealth;
                CardFlags cardFlags = scard.Flags;
                var abilities = scard.Abilities.Clone();
                presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, time, 0.0f,
                    () =>
                    {
                        //Instantiate card in hand
                        var card = createCard(cardIid, cardGuid, burnState, revealed, revealedStealth, cardFlags);
                        multiDrawContext?.Cards.Add(card);
                        if (XDebug.Verify(card != null))
                        {
                            //Update player display
                            var player = GameController.GetPlayer(playerIndex);
                            if (XDebug.Verify(player != null))
                            {
                                card.SetReveal(revealed, revealedStealth, true);
                                card.UpdateBurnButton();
                                card.AddDrawBurntFx();
                                card.IsFaceDisabled = true;
                                card.UpdateFaceActive();
                                card.OverwriteAbilities(abilities);
                            }

                            //Play card move fx?
                            if (!string.IsNullOrEmpty(fx))
                            {
                                // An optional FX plays from the source entity to the new card. The
                                // source is looked up with TryGetObject, so it may be absent.
                                Entity instance = BrisaTec.Util.SceneSingleton<GameController>.Instance.TryGetObject<Entity>(fxSourceIid);
                                FxRoot.PlayFromResource(fx, new FxParams(instance, card));
                            }
                        }
                    });
            }
        }

        //Card creation
        void createDrawCardPresent(SGame sgame, SCard scard, Presentation presentation, CreateCardFunc createCard, int cardsDrawn, string fxToDrawnCard, IID fxSourceIid, float timeOffset, MultiDrawContext multiDrawContext = null)
        {
            if (sgame.IsPresentation)
            {
                CreateCardPresent(sgame, scard, presentation, createCard, fxToDrawnCard, fxSourceIid, timeOffset, multiDrawContext);
                DrawCardPresent(sgame, scard, presentation, cardsDrawn, timeOffset, multiDrawContext);
            }
        }

        /// <summary>
        /// Animates a hand card from where it was created into the hand and records it with the
        /// card tracker when it lands. Without presentation during populate-on-reload, it also
        /// tracks the card at once. The queued closure takes one of four routes: the hand's card
        /// wheel when it is active, a direct move into a placeholder for the back player, a fanned
        /// opening draw for the front player, or the zoomed reveal.
        /// </summary>
        public void DrawCardPresent(SGame sgame, SCard scard, Presentation presentation, int cardsDrawn = 0, float time = 0f, MultiDrawContext multiDrawContext = null)
        {
            if (!sgame.IsPresentation && sgame.IsPopulateOnReload)
            {
                GameController.TrackCard(scard.owner, Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Hand);
            }

            int playerIndex = Index;
            IID cardIid = scard.Iid;
            int owner = scard.owner;

            var burnState = scard.BurnState;
            var revealed = scard.revealed;
            var revealedStealth = scard.revealedStealth;
            var abilities = scard.Abilities.Clone();

            PresentationChannel channels = PresentationChannel.Position | PresentationChannel.Property;

            // Timing comes from UiData. The sequence waits DrawZoomTime, and the focus-card block
            // on the board starts 0.1 before that, floored at 0.
            float effectDelay = GameDatabase.UiData.DrawZoomTime;
            float blockStart = GameDatabase.UiData.DrawZoomTime - 0.1f;
            float blockEnd = 0.5f;

            float effectTime = XMath.Max(0.0f, blockStart);

            // The block is placed on the board entity for this seat rather than on the card.
            presentation.Block(sgame.GetBoardLRIid(playerIndex), PresentationChannel.FocusCard, effectTime, blockEnd);
            presentation.Sequence(cardIid, channels, time, effectDelay, () =>
            {
                var card = BrisaTec.Util.SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                var player = GameController.GetPlayer(playerIndex);
                if (XDebug.Verify(card != null) && XDebug.Verify(player != null))
                {
                    card.SetReveal(revealed, revealedStealth, true);
                    // Whether the face shows is decided from the reveal flags for the local
                    // player, after they are applied.
                    bool revealCard = card.IsRevealed(BrisaTec.Util.SceneSingleton<GameController>.Instance.LocalPlayer);
                    card.BurnState = burnState;
                    card.UpdateBurnButton();
                    card.SetLogicalContainer(player.Hand);
                    card.OverwriteAbilities(abilities);

                    //What does our path look like?
                    var path = new List<AnimPath.Node>();

                    // The opening-draw speed-up applies only when a MultiDrawContext flagged
                    // IsInitialDraw was passed.
                    bool isDrawCardSpeedUp = multiDrawContext?.IsInitialDraw ?? false;
                    var wheel = player.Hand.CardWheel;
                    // When the hand shows an active card wheel that accepts the card, the wheel
                    // handles placement. Only the card-to-hand sound is scheduled, 0.05 before the
                    // card's AnimPath finishes.
                    if (wheel != null && wheel.IsActive)
                    {
                        if (wheel.AddCard(card))
                        {
                            //Handle SFX in drawing
                            var animPath = card.GetComponent<AnimPath>();
                            if (animPath != null)
                            {
                                var showTwistTime = Mathf.Max(0.0f, animPath.FinishTime - 0.05f);
                                var cardToHandSound = BrisaTec.Util.GlobalSingleton<AudioData>.Instance.GameplayCardToHand;
                                if (cardToHandSound == null)
                                {
                                    return;
                                }
                                cardToHandSound.Play(card.transform, -1.0f, 1.0f, showTwistTime);
                            }

                            //Arrange hand within wheel
                            return;
                        }
                    }

                    // Plays an optional FX prefab on the drawn card; a null prefab is ignored.
                    Action<FxRoot> onHit = fxPrefab =>
                    {
                        if (fxPrefab != null)
                        {
                            var fxParams = new FxParams(card, card);
                            FxRoot.PlayFromPrefab(fxPrefab, fxParams);
                        }
                    };

                    // Runs when a card reaches its placeholder. It reads the placeholder's sibling
                    // index and removes the placeholder, then attaches the card visually at that
                    // position unless it sits in the card wheel, and tracks it in the hand zone.
                    // It does nothing if the game controller is gone or the card has left the hand
                    // meanwhile.
                    Action<Card> finishDrawCardPresent = drawnCard =>
                    {
                        if (!GameController.IsActive)
                        {
                            return;
                        }

                        // This finished handler is generic, so have to confirm card is valid in
                        // any case.
                        if (player != null && player.Hand.LogicalContains(drawnCard))
                        {
                            if (XDebug.Verify(drawnCard != null))
                            {
                                var placeholderIndex = 0;
                                if (drawnCard.Placeholder != null)
                                {
                                    placeholderIndex = drawnCard.Placeholder.transform.GetSiblingIndex();
                                    drawnCard.DestroyPlaceholder();
                                }

                                if (!drawnCard.IsInCardWheel())
                                {
                                    drawnCard.SetVisualContainer(player.Hand, placeholderIndex);
                                }

                                GameController.TrackCard(owner, player.Index, drawnCard.Iid, drawnCard.CardGuid, drawnCard.BurnState, drawnCard.CardFlags, drawnCard.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Hand);
                            }
                        }
                    };

                    //Handle Front or Back
                    if (player == null || !player.IsFrontPlayer)
                    {
                        // For the back player, a hidden card or any card in the opening draw skips
                        // the zoom and flies straight to a placeholder appended at the end of the
                        // hand. A revealed card outside the opening draw goes on to the
                        // front-player routes.
                        if (!revealCard || isDrawCardSpeedUp)
                        {
                            FxRoot onHitPrefab = revealCard ? GameDatabase.Instance.prefabs.CardDrawBackPlayerReveal : GameDatabase.Instance.prefabs.CardDrawBackPlayerHidden;
                            onHit(onHitPrefab);
                            // The placeholder is created at the current child count, after every
                            // existing hand card.
                            card.CreatePlaceholder(player.Hand, player.Hand.transform.childCount);

                            var node = new AnimPath.Node(card.Placeholder.transform, GameDatabase.UiData.BackPlayerDrawTime, AnimPath.FieldFlags.Position | AnimPath.FieldFlags.Rotation);
                            card.Draw(node.AsEnmerable(), () => finishDrawCardPresent(card));
                            return;
                        }
                    }

                    if (isDrawCardSpeedUp)
                    {
                        FxRoot onHitPrefab = GameDatabase.Instance.prefabs.CardDrawFrontPlayerInitial;
                        onHit(onHitPrefab);

                        var twistyPos = player.InitialDrawTarget.position;
                        // Fans the opening draw around InitialDrawTarget with offset = (DrawCount
                        // - 1) / 2 - cardsDrawn. With 3 cards the offsets are 1, 0 and -1,
                        // centring the middle card on the target.
                        var twistyOffset = (multiDrawContext.DrawCount - 1) / 2.0f - cardsDrawn;
                        twistyPos += GameDatabase.UiData.InitialDrawCardSpacing * twistyOffset;


                        // Earlier cards get longer animations: with 3 cards the multipliers are 4,
                        // 3 and 2 times FrontPlayerDrawSpeedInitial. The duplicated end node holds
                        // the card for a further DrawZoomEnd - DrawZoomStart.
                        float animTime = (multiDrawContext.DrawCount - cardsDrawn + 1) * GameDatabase.UiData.FrontPlayerDrawSpeedInitial;
                        path.Add(new AnimPath.Node(twistyPos, player.InitialDrawTarget.rotation, card.transform.localScale, animTime));
                        var timeToDrop = animTime + (GameDatabase.UiData.DrawZoomEnd - GameDatabase.UiData.DrawZoomStart);
                        var endNode = path.Last();
                        endNode.time = timeToDrop;
                        path.Add(endNode);
                        card.BeginDraw();
                        AnimPath.Animate(card.gameObject, path, null, AnimPath.PathFlags.EaseIn);
                        // Only the last card of the draw schedules the drop; earlier cards stay at
                        // their fan positions until then.
                        if (cardsDrawn < multiDrawContext.DrawCount - 1)
                        {
                            return;
                        }

                        // Each card drops from its fan position to its placeholder over
                        // DrawZoomTime minus DrawZoomEnd.
                        var dropToHandTime = GameDatabase.UiData.DrawZoomTime - GameDatabase.UiData.DrawZoomEnd;

                        // Send all new hand cards to the hand together once the last one is in place.
                        player.DoAfterDelay(timeToDrop, () =>
                        {
                            ((Hand)player.Hand).AutoArrangeHandOverride = true;
                            // Hand auto-arrange is overridden while the cards drop, and every card
                            // gets a placeholder at index 0 before any of them moves.
                            foreach (var foundCard in multiDrawContext.Cards)
                            {
                                foundCard.CreatePlaceholder(player.Hand, 0);
                            }

                            // Counts down as each drop finishes, and the last one turns
                            // auto-arrange back on.
                            int cardsToDrop = multiDrawContext.Cards.Count;

                            foreach (var currentCard in multiDrawContext.Cards)
                            {
                                var dropCard = currentCard;
                                var dropNodeFromLibrary = new AnimPath.Node(dropCard.Placeholder.transform, dropToHandTime, AnimPath.FieldFlags.Position | AnimPath.FieldFlags.Rotation);
                                dropCard.Draw(dropNodeFromLibrary.AsEnmerable(), () =>
                                {
                                    finishDrawCardPresent(dropCard);
                                    if (--cardsToDrop == 0)
                                    {
                                        ((Hand)player.Hand).AutoArrangeHandOverride = false;
                                    }
                                });
                            }
                        });

                        return;
                    }

                    if (revealCard)
                    {
                        // A revealed card starts its path at its current position with a 90-degree
                        // rotation about X.
                        var startPos = card.transform.position;
                        const float htmod = 90;
                        var startRot = Quaternion.Euler(htmod, 0, 0);
                        var startLocalScale = card.transform.localScale;

                        path.Add(new AnimPath.Node(startPos, startRot, startLocalScale, 0.0f));
                    }

                    FxRoot revealPrefab = GameDatabase.Instance.prefabs.CardDrawFrontPlayerReveal;
                    onHit(revealPrefab);

                    // Revealed cards zoom to DrawRevealTarget and hidden ones to DrawTarget. The
                    // duplicated end node holds them there until DrawZoomEnd.
                    var drawTargetRevealed = revealCard ? player.DrawRevealTarget : player.DrawTarget;
                    path.Add(new AnimPath.Node(drawTargetRevealed.position, drawTargetRevealed.rotation, card.transform.localScale, GameDatabase.UiData.DrawZoomStart));

                    var lastNode = path.Last();
                    lastNode.time = GameDatabase.UiData.DrawZoomEnd;
                    path.Add(lastNode);

                    // card is old and thinks it's non-present position (is it?) - reset to sane transform
                    // imparting callers expectations
                    card.BeginDraw();
                    AnimPath.Animate(card.gameObject, path, () =>
                    {
                        if (GameController.IsActive)
                        {
                            // The card may have left the hand while zooming, in which case it is
                            // left where the animation ended.
                            if (!player.Hand.LogicalContains(card))
                            {
                                return;
                            }
                            // The placeholder goes at index 0 of the hand, and the card flies into
                            // it over DrawZoomTime minus DrawZoomEnd.
                            card.CreatePlaceholder(player.Hand, 0);
                            float zoomTime = GameDatabase.UiData.DrawZoomTime - GameDatabase.UiData.DrawZoomEnd;
                            var revealedNode = new AnimPath.Node(card.Placeholder.transform, zoomTime, AnimPath.FieldFlags.Position | AnimPath.FieldFlags.Rotation);
                            card.Draw(revealedNode.AsEnmerable(), () => finishDrawCardPresent(card));
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Burns a hand card for mana. A Flare card gives a temporary gem and draws a card at the
        /// end. Any other card gives a permanent gem and, unless ephemeral, is marked Burned and
        /// returned to the library according to CardBurnStyle. In every case the card is revealed,
        /// leaves the hand and is removed as an entity, and the burn action is used up. Burn
        /// triggers and the scenario burn event then fire.
        /// </summary>
        public void Burn(SGame sgame, SCard scard, Presentation presentation, bool isLocalUIAction)
        {
            // These values are read before the card changes zone, so later steps use what the card
            // had in hand.
            var flare = scard.HasEffectFlag(CardEffectFlag.Flare);
            var addedToLibrary = false;
            var isCardEphemeral = scard.IsEphemeral;

            scard.RevealAll(sgame);
            // A card that is not in hand is skipped silently here; the mana and library steps
            // still run.
            TryRemoveCardFromHand(scard);
            if (flare)
            {
                // The Flare gem is temporary, so it disappears when EndPlayPhase clears
                // ManaTemporary.
                AddTempManaGem(scard.CardData.burn);
            }
            else
            {
                // The gem colour comes from the card's burn type.
                AddManaGem(scard.CardData.burn);
                if (!isCardEphemeral)
                {
                    scard.BurnState = BurnState.Burned;
                    // Burn styles other than the two listed leave the card out of the library, and
                    // addedToLibrary stays false.
                    switch (this.CardBurnStyle)
                    {
                        case CardBurnStyle.ShuffleIntoLibrary:
                            addedToLibrary = library.AddCardShuffledNotTop(sgame.rng, scard);
                            break;
                        case CardBurnStyle.AddToLibraryBottom:
                            addedToLibrary = library.AddCardToBottom(scard);
                            break;
                    }
                }
            }
            // Cleared on every branch, so one burn uses the turn's burn action whatever the card
            // was.
            IsBurnActionAvailable = false;

            // Note that Entity's RemoveEntity can unsubscribe the
            // SCard from the SAbilities (TriggerableTriggered event),
            // so the clean-up handler attached to that event might not get
            // called.
            sgame.RemoveEntity(scard.Iid);

            if (presentation.IsActive)
            {
                presentation.DebugDesc = "Burn";
                int currentPlayer = Index;
                IID cardIid = scard.Iid;
                CardData cardData = scard.CardData;
                CardFlags cardFlags = scard.Flags;
                // Playback timing: the burn animation runs for burnTime, the mana bar waits the
                // same time, the library channel stays blocked for burnClearDelay, and focus is
                // blocked from 0.6.
                float burnTime = Card.GetBurnContactTimeEstimate(cardIid);
                float burnClearDelay = 2.0f;

                int[] cmana, cmanaTemporary, cmanaGems;
                // Mana and library count are captured after the gem and library changes above, so
                // playback shows the state after the burn.
                CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                var libraryCount = library.Count;

                uint revealed = scard.revealed;
                uint revealedStealth = scard.revealedStealth;

                // The library channel is blocked even for Flare cards, although only non-Flare
                // burns update the library display.
                presentation.Block(Iid, PresentationChannel.Library, 0f, burnClearDelay);
                presentation.Block(Iid, PresentationChannel.FocusCard, 0.6f, 1.3f);
                presentation.Block(Iid, PresentationChannel.ManaBar, 0f, burnTime);
                presentation.Sequence(cardIid, PresentationChannel.Position, 0.0f, burnTime,
                    () =>
                    {
                        var player = GameController.GetPlayer(currentPlayer);
                        var card = BrisaTec.Util.SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                        if (XDebug.Verify(player != null && card != null))
                        {
                            // The card data is pushed into the existing Card before the burn
                            // animation, since a hidden hand card may not have shown its face yet.
                            card.SetData(cardData);

                            card.SetReveal(revealed, revealedStealth, false);
                            player.Burn(card, isCardEphemeral);
                        }
                    });
                // Moves the presentation cursor to burnTime, so the following sequence starts
                // after the burn animation time.
                presentation.SetCurrentTime(burnTime);
                var channels = PresentationChannel.ManaBar;
                if (!flare)
                {
                    channels |= PresentationChannel.Library;
                }
                presentation.Sequence(Iid, channels, 0.0f, () =>
                {
                    var player = GameController.GetPlayer(currentPlayer);
                    if (XDebug.Verify(player != null))
                    {
                        player.UpdateMana(ManaBarBase.RefreshCause.Burn, cmana, cmanaTemporary, cmanaGems);
                        if (!flare)
                        {
                            if (XDebug.Verify(player.Library != null))
                            {
                                player.Library.SetCount(libraryCount);
                                // Tracking records the card as burned, and in the Library zone
                                // only when it was returned there.
                                GameController.TrackCard(currentPlayer, currentPlayer, cardIid, cardData.guid, BurnState.Burned, cardFlags, 0, addedToLibrary ? CardTracker.TrackedZone.Library : CardTracker.TrackedZone.NoChange);
                            }
                        }
                    }
                });
                BrisaTec.Ccg.Library.PresentKnownList(presentation, this, 0f);
            }
            else if (sgame.IsPopulateOnReload)
            {
                // On reload the tracker gets the same result without any animation.
                GameController.TrackCard(Index, Index, scard.Iid, scard.CardGuid, BurnState.Burned, scard.Flags, scard.revealedStealth, addedToLibrary ? CardTracker.TrackedZone.Library : CardTracker.TrackedZone.NoChange);
            }

            //Trigger burn
            SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.Burn, scard));

            //Fire a burn event
            ScenarioScript.FireEvent(GameScriptContext.Burn(sgame, this, scard, presentation));

            //Draw card if the card burned had a flare
            if (flare)
            {
                // The Flare draw comes after the burn trigger and the scenario event.
                DrawCardsFromLibrary(sgame, 1);
            }

        }
        /// <summary>
        /// Moves up to count cards from the top of the library to the graveyard and returns how
        /// many moved. Draws past an empty library return no card but still apply empty-draw damage
        /// through drawEmpty, so milling more cards than remain hurts the player. Each card's
        /// graveyard animation starts 0.35 seconds after the previous one.
        /// </summary>
        public int MillCards(SGame sgame, int count)
        {
            int milled = 0;

            using (var presentation = Presentation.Build(sgame, "Player.MillCards"))
            {
                for (int i = 0; i < count; ++i)
                {
                    // Example: the third card (i = 2) starts at 0.7.
                    float timeOffset = (0.35f * i);
                    SCard card = DrawCardFromLibrary(presentation, sgame, timeOffset);
                    if (card != null)
                    {
                        // The drawn card goes straight to the graveyard without entering the hand,
                        // so no Draw or AddCardToHand trigger fires.
                        SendCardToGraveyard(sgame, card);
                        ++milled;
                    }

                    if (presentation.IsActive && card != null)
                    {
                        int playerIndex = Index;
                        IID cardIid = card.Iid;
                        GUID cardGuid = card.CardGuid;
                        BurnState burnState = card.BurnState;
                        uint revealed = card.revealed;
                        CardFlags cardFlags = card.Flags;
                        var abilities = card.Abilities.Clone();
                        presentation.Block(Iid, PresentationChannel.FocusCard, timeOffset, 0.3f);
                        presentation.Sequence(cardIid, PresentationChannel.FocusCard, timeOffset, 0.3f, () =>
                        {
                            var player = GameController.GetPlayer(playerIndex);
                            // The presentation card is created through the Unity library's
                            // DrawCard, with revealed passed for both reveal arguments, then moved
                            // to the graveyard.
                            Card graveyardCard = player.Library.DrawCard(cardIid, cardGuid, burnState, revealed, revealed, cardFlags);
                            if (XDebug.Verify(graveyardCard != null))
                            {
                                graveyardCard.OverwriteAbilities(abilities);
                                player.AddCardToGraveyard(graveyardCard);
                            }
                        });
                    }
                }
            }

            return milled;
        }

        //Pay the cost to cast a card
        public void PayCastingCost(SGame sgame, SCard card, ref SActivationContext context)
        {
            //Note required mana has already been validated at this point
            for (ManaType manaType = ManaType.Blue; manaType < ManaType.Count; ++manaType)
            {
                // Each type's cost goes through DecrementMana, so temporary mana of that type is
                // spent before the pool.
                int amount = card.GetCastingCost(manaType);
                DecrementMana(manaType, amount);
            }

            // Costs that consume whatever mana remains are settled next. The Clear mana left after
            // the casting cost, or the amount of each colour marked by CostGemsRemaining, is
            // recorded in the context value store. Those amounts are drained only when the ability
            // is triggered on the current target.
            foreach (SCardAbility ability in card.GetAbilities())
            {
                if (ability.HasCost)
                {
                    bool decrementMana = false;
                    int[] remainingMana = null;
                    // CostManaRemaining records the spendable Clear amount, pool plus temporary,
                    // as an integer.
                    if (ability.Cost.costManaRemaining)
                    {
                        remainingMana = new int[(int)ManaType.Count];
                        remainingMana[(int)ManaType.Clear] = GetMana(ManaType.Clear);
                        context.GetOrCreateValueStore().Add("CostManaRemaining", remainingMana[(int)ManaType.Clear]);
                        decrementMana = true;
                    }
                    // The colour loop covers types from Blue up to, but not including, Clear.
                    for (ManaType mt = ManaType.Blue; mt < ManaType.Clear; ++mt)
                    {
                        if (ability.Cost.CostGemsRemaining(mt))
                        {
                            if (remainingMana == null)
                            {
                                remainingMana = new int[(int)ManaType.Count];
                            }
                            remainingMana[(int)mt] = GetMana(mt);
                            context.GetOrCreateValueStore().Add("CostGemsRemaining" + mt.GetName(), remainingMana);
                            decrementMana = true;
                        }
                    }
                    // Without a trigger on the target the amounts stay recorded, but no mana is
                    // taken.
                    if (ability.IsTriggeredOnTarget(context))
                    {
                        if (decrementMana)
                        {
                            for (ManaType mt = ManaType.Blue; mt < ManaType.Count; ++mt)
                            {
                                DecrementMana(mt, remainingMana[(int)mt]);
                            }
                        }
                    }
                }
            }


            // The mana bar receives copies of the pool and temporary arrays taken after all
            // deductions.
            if (sgame.IsPresentation)
            {
                using (var presentation = Presentation.Build(sgame, "PayCastingCost"))
                {
                    int playerIndex = Index;
                    int[] presentmana = mana.Clone() as int[];
                    int[] manaTemporary = null;
                    if (ManaTemporary != null)
                    {
                        manaTemporary = (int[])ManaTemporary.Clone();
                    }
                    presentation.Sequence(Iid, PresentationChannel.ManaBar, 0f, 0.1f, () =>
                    {
                        var player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(player != null))
                        {
                            player.PayManaCost(presentmana, manaTemporary);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// True when held mana plus temporary mana covers the card's cost for every type, matching
        /// how DecrementMana spends both.
        /// </summary>
        public bool CanPayCastingCost(SCard card)
        {
            for (ManaType manaType = ManaType.Blue; manaType < ManaType.Count; ++manaType)
            {
                int manaHeld = mana[(int)manaType];
                if (ManaTemporary != null)
                {
                    manaHeld += ManaTemporary[(int)manaType];
                }
                int amountNeeded = card.GetCastingCost(manaType);
                if (amountNeeded > manaHeld)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Pays an ability's mana cost, temporary mana first. For a Power source, each positive
        /// cost is adjusted by the Power's cached ManaCastingCostClear value and floored at 0: cost
        /// 3 with -1 becomes 2, and with -5 becomes 0 so nothing is paid. Costs that take all
        /// remaining Clear mana or all of a colour drain that amount and record it under
        /// CostManaRemaining or CostGemsRemaining plus the type name. Returns true on every path.
        /// </summary>
        bool PayAbilityManaCost(SGame sgame, ISEntity sactor, SCardAbility ability, ref SActivationContext context)
        {
            if (ability.Cost == null)
            {
                return true;
            }

            //In live we partially pay costs before fully deciding if we can pay all the way
            if (ability.Cost.costMana != null)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    int amount = ability.Cost.costMana[i];
                    if (amount > 0)
                    {
                        int manaModifier = 0;
                        //Modify the casting cost of a card, if the source is a Power.
                        if (sactor != null && sactor.ActionTargetType == ActionTarget.Type.Power)
                        {
                            // The adjustment is read from the Power's abilities against this
                            // player's CardData.
                            manaModifier = sactor.Abilities.GetCachedValue(this.CardData, CardEffect.EffectCache.ManaCastingCostClear);
                        }

                        amount = XMath.Max(amount + manaModifier, 0);
                        if (amount > 0)
                        {
                            DecrementMana((ManaType)i, amount);
                        }
                    }
                }
            }

            // The whole spendable Clear amount, pool plus temporary, is taken, and that amount is
            // stored for effects to read.
            if (ability.Cost.costManaRemaining)
            {
                int amount = GetMana(ManaType.Clear);
                DecrementMana(ManaType.Clear, amount);
                context.GetOrCreateValueStore().Add("CostManaRemaining", amount);
            }
            for (ManaType mt = ManaType.Blue; mt < ManaType.Clear; ++mt)
            {
                if (ability.Cost.CostGemsRemaining(mt))
                {
                    int amount = GetMana(mt);
                    DecrementMana(mt, amount);
                    context.GetOrCreateValueStore().Add("CostGemsRemaining" + mt.GetName(), amount);
                }
            }

            if (sgame.IsPresentation)
            {
                using (var presentation = new Presentation("Player.PayAbilityManaCost"))
                {
                    int playerIndex = Index;
                    int[] cmana = mana.Clone() as int[];
                    int[] cmanaTemporary = null;
                    if (ManaTemporary != null)
                    {
                        cmanaTemporary = (int[])ManaTemporary.Clone();
                    }

                    presentation.Sequence(Iid, PresentationChannel.ManaBar, 0f, 0, () =>
                    {
                        var player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(player != null))
                        {
                            player.PayManaCost(cmana, cmanaTemporary);
                        }
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// Sets health to an absolute value by turning it into a delta from CurHealth. Only with
        /// isDamage do the damage-floor and defy-death rules apply, and unlike ModifyHealth it does
        /// not schedule artifact damage. Example: health 10 and value 4 give delta -6.
        /// </summary>
        public int SetHealth(SGame sgame, ISEntity sactor, int value, bool isDamage = false)
        {
            // CurHealth is the team's pooled value, so value is read as a team total.
            int delta = value - CurHealth;
            SCard defyDeath = null;
            var savedByCantTakeDamageBelowOne = isDamage ? internalModifyDamageToPlayer(sgame, ref delta, out defyDeath) : false;
            return internalModifyHealth(sgame, sactor, ref delta, isDamage, true, true, savedByCantTakeDamageBelowOne, defyDeath);
        }

        // Should not be used publically, but is used by ResolveCombat to
        // account for multiple creature players taking attack damage at once and
        // artifacts that prevent health being reduced to 0
        public int ModifyHealthForResolveCombat(SGame sgame, ISEntity sactor, int delta, bool savedByCantTakeDamageBelowOne, SCard defyDeath)
        {
            // Callers pass saving results they already computed, so this skips
            // internalModifyDamageToPlayer and treats the change as damage.
            return internalModifyHealth(sgame, sactor, ref delta, true, true, true, savedByCantTakeDamageBelowOne, defyDeath);
        }

        /// <summary>
        /// Applies a health change and returns team health afterwards. It counts as damage only
        /// when delta is negative and isDamage is set. Damage first passes through the damage-floor
        /// and defy-death rules, which can shrink delta, and the final amount is then scheduled
        /// against artifacts with durability. delta is passed by reference so callers see the
        /// amount actually applied.
        /// </summary>
        public int ModifyHealth(SGame sgame, ISEntity sactor, ref int delta, bool isDamage, bool triggerScriptEvent = true)
        {
            // A positive delta is never damage, even when the caller passes isDamage.
            isDamage = delta < 0 && isDamage;
            SCard defyDeath = null;
            var savedByCantTakeDamageBelowOne = isDamage ? internalModifyDamageToPlayer(sgame, ref delta, out defyDeath) : false;
            var finalHealth = internalModifyHealth(sgame, sactor, ref delta, isDamage, true, triggerScriptEvent, savedByCantTakeDamageBelowOne, defyDeath);
            if (isDamage)
            {
                // Artifacts receive the amount left after the saving rules; zero is passed through
                // when defy death cancelled the damage.
                scheduleDealDamageToArtifacts(sgame, sactor, -delta);
            }
            return finalHealth;
        }

        public void DealDamageToArtifacts(SGame sgame, ISEntity sactor, int damage)
        {
            scheduleDealDamageToArtifacts(sgame, sactor, damage);
        }

        /// <summary>
        /// True when any player on this team has the CantTakePlayerDamageBelowOne tag, so the
        /// protection covers the whole team.
        /// </summary>
        public bool CantReducePlayerHealthBelowOne(SGame sgame)
        {
            var teamIndex = this.TeamIndex;
            foreach (var player in sgame.players)
            {
                if (player.TeamIndex == teamIndex)
                {
                    // The tag is checked on each teammate's abilities against that teammate's
                    // CardData.
                    if (player.Abilities.HasTag(player.CardData, cantTakePlayerDamageBelowOne))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when a teammate who is not taking the current turn has the DefyDeath or
        /// DefyDeathActivated tag.
        /// </summary>
        public bool HasDefyDeath(SGame sgame)
        {
            var teamIndex = this.TeamIndex;
            foreach (var player in sgame.players)
            {
                if (!player.IsCurrentTurn && player.TeamIndex == teamIndex)
                {
                    // If we are currently in the process of defy death, ignore that
                    // player, so a double-defy death does not happen.
                    if (player.HasTag(SPlayer.defyDeath) || player.HasTag(SPlayer.defyDeathActivated))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for a usable Defy Death card, first in the target player's hand and then, in
        /// four-player games, in the hand of that player's ally. Returns null unless HasDefyDeath
        /// holds for this player.
        /// </summary>
        public SCard GetDefyDeath(SGame sgame, int targetPlayer)
        {
            SCard result = null;
            if (this.HasDefyDeath(sgame))
            {
                result = SPlayer.GetDefyDeathInternal(sgame, sgame.GetPlayer(targetPlayer));
                if (result == null && sgame.IsFourPlayer)
                {
                    // The ally's hand is searched only when the target player has none.
                    result = SPlayer.GetDefyDeathInternal(sgame, sgame.GetAlliedPlayer(targetPlayer));
                }
            }
            return result;
        }

        // Lots of configurable behavior here we may want adjustments to later --
        // such as using a discard action instead of a play action, obeying
        // currently in game effects/abilities that change the casting code,
        // including or excluding other death defying abilities, etc.  In any
        // case, it can exist just as a global function.
        static SCard GetDefyDeathInternal(SGame sgame, SPlayer splayer)
        {
            // No card is offered while any teammate of splayer already carries DefyDeathActivated.
            foreach (var player in sgame.players)
            {
                if (player.TeamIndex == splayer.TeamIndex)
                {
                    if (player.HasTag(CardEffect.InternalTags.DefyDeathActivated.GetName()))
                    {
                        return null;
                    }
                }
            }
            foreach (var scard in splayer.hand)
            {
                // A card qualifies when it is the Defy Death card and its owner can pay its
                // casting cost now. It must also have its face revealed to the acting player,
                // unless the game is not a preview.
                if (scard.CardData == CardDatabase.Instance.DefyDeathCardData && splayer.CanPayCastingCost(scard))
                {
                    // If we add a card discard style DefyDeath, revisit this -- we probably
                    // don't want to bypass the player not seeing what they have.
                    if (scard.IsCardFaceRevealed(sgame.ActingPlayer) || !sgame.IsPreview)
                    {
                        return scard;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adjusts lethal damage before it is applied. With the damage-floor tag on the team,
        /// damage of at least current health becomes health minus one, and the method returns true:
        /// health 4 and delta -6 give delta -3, leaving 1. Otherwise, if defy death is available,
        /// lethal damage becomes 0 and the chosen card is returned through defyDeath. Non-lethal
        /// damage, and players already at 0 or below, are left unchanged.
        /// </summary>
        private bool internalModifyDamageToPlayer(SGame sgame, ref int delta, out SCard defyDeath)
        {
            defyDeath = null;

            if (this.CantReducePlayerHealthBelowOne(sgame))
            {
                var curHealth = CurHealth;
                if (curHealth > 0 && curHealth <= -delta)
                {
                    // When the floor applies the method returns here, so defy death is not
                    // considered in the same hit.
                    delta = -curHealth + 1;
                    return true;
                }
            }

            if (HasDefyDeath(sgame))
            {
                var curHealth = CurHealth;
                if (curHealth > 0 && curHealth <= -delta)
                {
                    // The search uses this player's own index as the target, so its ally is
                    // checked second in four-player games.
                    defyDeath = GetDefyDeath(sgame, this.index);
                    if (defyDeath != null)
                    {
                        // You always activate Death Defy if possible.
                        delta = 0;
                    }
                }
            }
            return false;
        }

        // Note, must only be called by ModifyHealth.
        private int internalModifyHealth(SGame sgame, ISEntity sactor, ref int delta, bool isDamage, bool present, bool triggerScriptEvent, bool savedByCantTakeDamageBelowOne, SCard defyDeath)
        {
            // Non-primary players forward the whole change to the team's primary player, which
            // owns the pooled health; the result and delta come from there.
            if (Index != cachedPrimaryPlayerIndex)
            {
                return sgame.players[cachedPrimaryPlayerIndex].internalModifyHealth(sgame, sactor, ref delta, isDamage, present, triggerScriptEvent, savedByCantTakeDamageBelowOne, defyDeath);
            }

            // Healing is refused once team health is at or below zero. delta is set to 0 so
            // callers see that nothing was applied.
            if (delta > 0 && CurHealth <= 0)
            {
                //This player is dead, so they can't be healed
                delta = 0;
                return CurHealth;
            }

            // Defy death resolves before the delta is applied. When a card was chosen, delta is
            // already 0 from internalModifyDamageToPlayer.
            tryDefyDeath(sgame, defyDeath);

            SPlayer sactingPlayer = null;
            // sactor must not be null. Its seat decides who is credited with player damage, and a
            // negative index credits nobody.
            var sactingPlayerIdx = sactor.GetPlayerIdx(sgame);
            if (sactingPlayerIdx >= 0)
            {
                sactingPlayer = sgame.GetPlayer(sactingPlayerIdx);
            }
            var playerDamageDealtThisTurnChanged = false;

            //Adjust value
            curHealth += delta;

            // HealthGained and HealthLost carry the amount as a positive value in their context
            // store.
            if (delta > 0)
            {
                var adjustedContext = EvalValueStore.Create();
                adjustedContext.Add("HealthGained", delta);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.HealthGained, this, adjustedContext));
            }
            else if (delta < 0)
            {
                var adjustedContext = EvalValueStore.Create();
                adjustedContext.Add("HealthLost", -delta);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, (TriggerSet)Trigger.HealthLost, this, adjustedContext));

                if (isDamage)
                {
                    if (sactingPlayer != null)
                    {
                        // The acting player's store accumulates damage dealt to players this turn;
                        // BeginPlayPhase removes the value at each phase start.
                        sactingPlayer.ValueStore.Increment("PlayerDamageDealtThisTurn", -delta);
                        playerDamageDealtThisTurnChanged = true;
                    }
                }
            }

            using (var presentation = Presentation.Build(sgame, "Player.ModifyHealth"))
            {
                // The scenario HealthGained event fires only for gains, and only when
                // triggerScriptEvent is set.
                if (triggerScriptEvent && delta > 0)
                {
                    ScenarioScript.FireEvent(GameScriptContext.HealthGained(sgame, this, delta, presentation));
                }

                if (present)
                {
                    if (sgame.IsPresentation)
                    {
                        // Snapshot of the abilities that kept the player at one health, taken now
                        // for playback.
                        var savingAbilities = Player.CaptureSavedByCantTakeDamageBelowOne(this);
                        int playerIndex = Index;
                        var newHealth = CurHealth;
                        var healthDelta = delta;

                        presentation.Sequence(Iid, PresentationChannel.PlayerHealth, 0f, 0, () =>
                        {
                            var player = GameController.GetPlayer(playerIndex);

                            if (XDebug.Verify(player != null))
                            {
                                if (healthDelta != 0)
                                {
                                    // The displayed health changes only for a nonzero delta, while
                                    // the save and defy-death presentations still run.
                                    player.ModifyHealth(newHealth, healthDelta);
                                }

                                if (savedByCantTakeDamageBelowOne)
                                {
                                    player.PresentSavedByCantTakeDamageBelowOne(savingAbilities);
                                }

                                if (defyDeath != null)
                                {
                                    player.PresentDefyDeath();
                                }
                            }

                            // The attacker's display is refreshed so its damage-this-turn value
                            // updates.
                            if (playerDamageDealtThisTurnChanged)
                            {
                                Player attacker = GameController.GetPlayer(sactingPlayerIdx);
                                if (XDebug.Verify(attacker != null))
                                {
                                    attacker.RefreshDisplay();
                                }
                            }
                        });
                    }
                }
            }

            // Returns the primary player's field, so the result is the team's pooled health.
            return curHealth;
        }

        /// <summary>
        /// Casts the chosen Defy Death card out of turn. The card is taken from its owner's hand
        /// (the owner may be an ally), its casting cost is paid, it is revealed, and
        /// DefyDeathActivate is activated for this player. A DefyDeathGamePhase is pushed, the cast
        /// is presented or recorded on reload, and the card is banished. Nothing happens if the
        /// card is no longer in its owner's hand.
        /// </summary>
        private void tryDefyDeath(SGame sgame, SCard defyDeath)
        {
            if (defyDeath != null)
            {
                // The card's owner pays the cost, which may be a different seat than the player
                // being saved.
                var player = sgame.GetPlayer(defyDeath.owner);
                if (XDebug.Verify(player != null))
                {
                    SGame capturedSGame = null;
                    if (sgame.IsPresentation || sgame.IsPopulateOnReload)
                    {
                        // The clone is taken before the card leaves the hand, so the history tile
                        // shows the state before the cast.
                        capturedSGame = sgame.Clone(true, true, BrisaTec.Util.SceneSingleton<GameController>.Instance.FrontPlayerIdx, false);
                    }

                    if (player.TryRemoveCardFromHand(defyDeath))
                    {
                        //Pay casting cost of this card.
                        var contextPayCastingCost = new SActivationContext(sgame, player, TriggerSet.None, player);
                        // Paying through PayCastingCost spends the owner's mana, temporary mana
                        // first.
                        player.PayCastingCost(sgame, defyDeath, ref contextPayCastingCost);
                        defyDeath.RevealAll(sgame);

                        // Trigger the ability without announcing it, then do the announcement later.
                        var activationContext = new SActivationContext(sgame, defyDeath, TriggerSet.None, this);
                        new AddOrRemoveAbilityContext(ref activationContext, this);

                        var flags = SCardAbility.Flags.NonBaseAbility;
                        // The ability is flagged NonBaseAbility, has four empty values and is
                        // revealed to all players.
                        SCardAbility sca = new SCardAbility(CardAbilityDatabase.Instance.DefyDeathActivate, defyDeath.CardGuid, flags, new AbilityValue[4], sgame.AllPlayersRevealedFlags);
                        SCardAbility.ActivateWithFx(ref activationContext, sca, 0, false);

                        // Pushes a DefyDeathGamePhase for this player with a new IID.
                        sgame.PushPhaseState(new DefyDeathGamePhase(sgame.GenerateIID(), this));

                        if (sgame.IsPresentation)
                        {
                            using (var presentation = Presentation.Build(sgame, "tryDefyDeath"))
                            {
                                var cardIid = defyDeath.iid;
                                int playerIndex = player.Index;
                                var revealed = defyDeath.revealed;
                                var revealedStealth = defyDeath.revealedStealth;
                                var abilities = defyDeath.Abilities.Clone();

                                var playCardAnimateTime = GameDatabase.UiData.PlayCardAnimateTime;
                                GameAction action = GameAction.BuildCastSpellOutOfTurn(defyDeath);

                                var duration = playCardAnimateTime + GameDatabase.UiData.ShowPlayedCardTime * 2.0f;
                                // All channels are blocked for the cast animation plus twice
                                // ShowPlayedCardTime.
                                presentation.Block(player.Iid, PresentationChannel.All, 0.0f, duration);
                                presentation.Sequence(cardIid, PresentationChannel.All, 0.0f, duration, () =>
                                {
                                    Card card = BrisaTec.Util.SceneSingleton<GameController>.Instance.TryGetObject<Card>(cardIid);
                                    var cardplayer = GameController.GetPlayer(playerIndex);
                                    if (XDebug.Verify(card != null) && XDebug.Verify(cardplayer != null))
                                    {
                                        card.SetState(CardState.Casting);
                                        card.SetReveal(revealed, revealedStealth, false);
                                        card.OverwriteAbilities(abilities);

                                        // We don't need to call right at start time since
                                        // we just entered a new state.
                                        card.AnimatePlayCard(cardplayer.CastTarget, playCardAnimateTime, 0.0f);

                                        VisualHistory visualHistory = BrisaTec.Util.SceneSingleton<GameController>.Instance.VisualHistory;
                                        visualHistory.AddCustomTile(capturedSGame, null, playerIndex, visualHistory.IconPlay, action);
                                    }
                                });
                                presentation.Sequence(cardIid, PresentationChannel.Fx, playCardAnimateTime, 0.0f, () =>
                                {
                                });
                            }
                        }
                        else if (sgame.IsPopulateOnReload)
                        {
                            VisualHistory visualHistory = BrisaTec.Util.SceneSingleton<GameController>.Instance.VisualHistory;
                            visualHistory.AddCustomTile(capturedSGame, null, player.Index, visualHistory.IconPlay, GameAction.BuildCastSpellOutOfTurn(defyDeath));
                        }

                        // Banishing comes last, after the presentation closures have copied the
                        // card's IID, reveal state and abilities.
                        GameSimulator.Banish(sgame, defyDeath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Schedules one artifact-damage event for the full amount when any slot head has
        /// durability left; the event is not split per artifact.
        /// </summary>
        private void scheduleDealDamageToArtifacts(SGame sgame, ISEntity sactor, int damage)
        {
            foreach (var m in PlayerModifiers)
            {
                // Only slot heads are checked, not modifiers stacked beneath them.
                if (m != null && m.HasDurability && m.Durability > 0)
                {
                    sgame.ScheduleDamageArtifacts(sactor, this, damage);
                    break;
                }
            }
        }

        /// <summary>
        /// Applies damage to durability-bearing modifiers from the last slot backwards. Each step
        /// passes the negated damage to DurabilityModify and adds back what it leaves in
        /// damageToDeal. It stops when no damage is left or the slot still holds the same modifier.
        /// It moves to the previous slot when the slot emptied or now holds a different card.
        /// Otherwise it retries the same slot, for example when a stacked copy with the same
        /// CardData became the head. Returns null on every path.
        /// </summary>
        public string DealDamageToArtifacts(SGame sgame, int damage)
        {
            if (damage <= 0)
            {
                return null;
            }

            //Get the index of the first artifact we want to apply damage to
            int slotIndex = PlayerModifiers.Length - 1;
            while (slotIndex >= 0)
            {
                // Empty slots and modifiers without durability are skipped toward the front.
                var orginalModifier = PlayerModifiers[slotIndex];
                if (orginalModifier == null || !orginalModifier.HasDurability)
                {
                    --slotIndex;
                    continue;
                }

                //Store off if this player modifier has durability before we apply damage
                var cardDataAtStart = orginalModifier.CardData;

                //Apply durability damage
                var damageToDeal = -damage;
                // DurabilityModify may destroy the modifier and change what the slot holds, which
                // the checks below test for.
                orginalModifier.DurabilityModify(sgame, ref damageToDeal);
                damage += damageToDeal;

                //Find "where" we landed by testing out the original player modifier.
                if (damage <= 0 || PlayerModifiers[slotIndex] == orginalModifier)
                {
                    //Remaining damage is 0, or nothing changed in the slot, quit
                    break;
                }

                //We destroyed an artifact, so the player modifier should now be null, or different than the original modifier.
                if (PlayerModifiers[slotIndex] == null || (PlayerModifiers[slotIndex].HasCard && PlayerModifiers[slotIndex].CardData != cardDataAtStart))
                {
                    // A destroyed artifact moves the search to the previous slot for any remaining
                    // damage.
                    slotIndex--;
                }
            }

            return null;
        }

        /// <summary>
        /// Pays an ability's costs in order: mana first, then the checks for discard count,
        /// sacrifices and gem sacrifice, then life. Mana is taken before the later checks, so a
        /// false result after that point leaves the mana spent. Any sacrifice cost returns false. A
        /// life cost must be strictly below current health.
        /// </summary>
        public bool PayAbilityCost(SGame sgame, ISEntity sactor, SCardAbility ability, ref SActivationContext context)
        {
            if (ability.Cost == null)
            {
                return true;
            }

            if (!PayAbilityManaCost(sgame, sactor, ability, ref context))
            {
                return false;
            }

            // Discarding more cards than the hand holds fails; the discard itself is not performed
            // here.
            if (ability.Cost.costDiscardCards > 0 && ability.Cost.costDiscardCards > hand.Count)
            {
                return false;
            }

            if (ability.Cost.costSacrificeCreature > 0)
            {
                return false;
            }

            if (ability.Cost.costSacrificeSelf)
            {
                return false;
            }

            // Gem sacrifice is compared with TotalManaGems, which sums every manaGems entry
            // including the last.
            if (ability.Cost.costSacrificeGem > 0 && ability.Cost.costSacrificeGem > TotalManaGems)
            {
                return false;
            }
            if (ability.Cost.costSacrificeCreature > 0)
            {
                return false;
            }
            if (ability.Cost.costSacrificeSelf)
            {
                return false;
            }
            // The life check uses CurHealth, the team's pooled health.
            if (ability.Cost.costPlayerLife >= 0)
            {
                if (ability.Cost.costPlayerLife >= CurHealth)
                {
                    return false;
                }

                int delta = -ability.Cost.costPlayerLife;
                // Life is paid as a non-damage change, so the saving rules and artifact damage do
                // not apply, and the player itself is the acting entity.
                ModifyHealth(sgame, this, ref delta, false);
            }

            return true;
        }



        /// <summary>
        /// Checks costs without paying them. Mana compares pool plus temporary for each type, and a
        /// Power source's Clear cost is adjusted by ManaCastingCostClear, floored at 0. Discards
        /// need enough hand cards, any sacrifice cost fails, gem sacrifice needs enough total gems,
        /// and the life cost must be below current health.
        /// </summary>
        public bool CanPayAbilityCost(ISEntity sactor, SCardAbility ability)
        {
            if (ability.Cost == null)
            {
                return true;
            }

            if (ability.Cost.costMana != null)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    // GetMana includes temporary mana, matching DecrementMana's spending order.
                    int manaHeld = GetMana((ManaType)i);
                    int amount = ability.Cost.costMana[i];

                    //Factor in Cost Modifiers
                    if (amount > 0 && i == (int)ManaType.Clear)
                    {
                        int manaModifier = 0;
                        if (sactor != null && sactor.ActionTargetType == ActionTarget.Type.Power)
                        {
                            manaModifier = sactor.Abilities.GetCachedValue(this.CardData, CardEffect.EffectCache.ManaCastingCostClear);
                        }

                        amount = XMath.Max(amount + manaModifier, 0);
                    }

                    if (amount > manaHeld)
                        return false;
                }
            }

            // A discard cost of 0 always passes.
            if (ability.Cost.costDiscardCards > hand.Count)
            {
                return false;
            }

            if (ability.Cost.costSacrificeCreature > 0)
            {
                return false;
            }

            if (ability.Cost.costSacrificeSelf)
            {
                return false;
            }

            if (ability.Cost.costSacrificeGem > 0 && ability.Cost.costSacrificeGem > TotalManaGems)
            {
                return false;
            }
            // A life cost equal to current health fails, so paying can never bring the team to 0.
            if (ability.Cost.costPlayerLife >= CurHealth)
            {
                return false;
            }
            return true;
        }

        public bool CanSummonInLane(SCard card, int lane)
        {
            // Creatures only. The cost is checked only when this player owns the card, so cards
            // owned by another seat skip it.
            if (card.CardData.type != CardType.Creature || (card.owner == index && !CanPayCastingCost(card)))
                return false;
            int minLane, maxLane;
            GetLaneIndexes(out minLane, out maxLane);
            if (lane < minLane || lane > maxLane)
                return false;
            // An occupied lane is allowed only when the card can clobber the creature there.
            SCreature creature = Team.GetCreatureFromLane(lane);
            if (creature != null && !card.CanClobber(creature))
                return false;
            return true;
        }

        /// <summary>
        /// A lane enchantment must be owned by this player and affordable. The lane range and
        /// clobber checks match CanSummonInLane.
        /// </summary>
        public bool CanEnchantLane(SCard card, int lane)
        {
            if (card.CardData.type != CardType.LaneEnchantment || card.owner != Index || !CanPayCastingCost(card))
                return false;
            int minLane, maxLane;
            GetLaneIndexes(out minLane, out maxLane);
            if (lane < minLane || lane > maxLane)
                return false;
            SLaneEnchantment enchantment = Team.GetEnchantmentFromLane(lane);
            if (enchantment != null && !card.CanClobber(enchantment))
                return false;
            return true;
        }

        /// <summary>
        /// Reveal flags hold one bit per player index. Example: flags 0b0101 are revealed to
        /// players 0 and 2, so IsRevealed(0b0101, 2) is true and IsRevealed(0b0101, 1) is false.
        /// </summary>
        public static bool IsRevealed(uint revealedFlags, int playerIndex)
        {
            return (revealedFlags & (1u << playerIndex)) != 0;
        }

        /// <summary>
        /// Returns the flags with the player's bit set or cleared; the caller stores the result,
        /// since uint is passed by value.
        /// </summary>
        public static uint Reveal(uint revealFlags, int playerIndex, bool reveal)
        {
            if (reveal)
            {
                revealFlags |= 1u << playerIndex;
            }
            else
            {
                revealFlags &= ~(1u << playerIndex);
            }
            return revealFlags;
        }

        public static uint RevealMask(uint revealFlags, uint mask, bool reveal)
        {
            // Same as Reveal, but sets or clears every bit in mask at once.
            if (reveal)
            {
                revealFlags |= mask;
            }
            else
            {
                revealFlags &= ~mask;
            }
            return revealFlags;
        }

        /// <summary>
        /// True when any bit of the opposite player's team mask is present in revealFlags.
        /// </summary>
        public static bool IsRevealedToOpposingTeam(SGame sgame, uint revealFlags, int playerIndex)
        {
            return (sgame.TeamRevealMask(sgame.GetOppositePlayerIndex(playerIndex)) & revealFlags) != 0;
        }

        /// <summary>
        /// Attempt to add an ability to the underlying card.  It can fail if the
        /// ability implements CardAbility.IUnique and the card already has an
        /// ability instance of the indicated type and subtype.
        /// 
        /// Warning, one must call this only to gain an ability, not to refresh an
        /// existing ability (e.g., increasing its expiration time).  Calling this
        /// on an existing ability can cause OnBegin or OnEnd to fire multiple
        /// times for the same ability.
        /// </summary>
        /// <param name="ability">New or more up to date ability.</param>
        /// <returns>True if the ability was added.</returns>
        public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            // Abilities are added against PlayerCardData, and the add/remove handler runs only
            // when the add succeeds.
            if (abilities.AddAbility(BrisaTec.Util.MTSingleton<CardDatabase>.Instance.PlayerCardData, ability, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Soft removal by ability data and source IID; the handler runs only when something was
        /// removed.
        /// </summary>
        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.RemoveAbilitySoft(BrisaTec.Util.MTSingleton<CardDatabase>.Instance.PlayerCardData, abilityData, sourceIid, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Post-change handler for ability sets. If the change made the hand revealed, every hand
        /// card is revealed to all players. While presenting and alive, it queues an update with
        /// snapshots of the player's abilities, of the mana when the context reports a change, and
        /// of the newly revealed cards. It ends by scheduling OnAbilitiesChanged.
        /// </summary>
        void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            bool reveal = false;
            // WasHandRevealed holds the state before the change, so hand cards are revealed only
            // on the transition to revealed, not while the hand stays revealed.
            if (!context.WasHandRevealed && IsHandRevealed)
            {
                reveal = true;
                foreach (SCard c in hand)
                {
                    c.RevealAll(context.ActivationContext.sgame);
                }
            }
            if (context.ActivationContext.sgame.IsPresentation && IsAlive)
            {
                using (var presentation = new Presentation("Player.OnAddOrRemoveAbilities"))
                {
                    int index = Index;
                    // Abilities are cloned so playback shows them as they are now.
                    SAbilities playerAbilities = Abilities.Clone();
                    int[] cmanaGems = null;
                    int[] cmana = null;
                    int[] cmanaTemporary = null;
                    // The mana bar is blocked and updated only when the ability change touched
                    // mana.
                    var manaChanged = context.HasManaChanged(this);
                    if (manaChanged)
                    {
                        CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                        presentation.Block(Iid, PresentationChannel.ManaBar, 0.0f, 0.15f);
                    }
                    // Revealed cards are shown with both face and stealth revealed to every
                    // player.
                    uint revealedAllFlags = sgame.AllPlayersRevealedFlags;
                    List<PresentationCard> revealedCards = null;
                    if (reveal)
                    {
                        revealedCards = new List<PresentationCard>();
                        foreach (SCard c in hand)
                        {
                            revealedCards.Add(new PresentationCard(c.Iid, c.abilities.Clone()));
                        }
                    }
                    presentation.Sequence(Iid, PresentationChannel.Property, 0.0f, () =>
                    {
                        Player player = GameController.GetPlayer(index);
                        if (player != null)
                        {
                            player.OverwriteAbilities(playerAbilities);
                            if (manaChanged)
                            {
                                player.UpdateMana(ManaBarBase.RefreshCause.Refresh, cmana, cmanaTemporary, cmanaGems);
                            }
                        }
                        if (revealedCards != null)
                        {
                            foreach (PresentationCard pc in revealedCards)
                            {
                                Card card = BrisaTec.Util.SceneSingleton<GameController>.Instance.TryGetObject<Card>(pc.Iid);
                                if (card != null)
                                {
                                    card.OverwriteAbilities(pc.Abilities);
                                    card.SetReveal(revealedAllFlags, revealedAllFlags, true);
                                }
                            }
                        }
                    });
                }
            }
            // Runs whether or not anything was presented.
            SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
        }

        /// <summary>
        /// Folds the player's state into a running CRC32 in a fixed order: mana arrays, temporary
        /// mana when present, relics, modifier slot heads, abilities, library, hand, lanes,
        /// graveyard, health, empty-draw damage, masked flags, creature count and value store.
        /// Print must follow the same order to give the same value.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            uint lcur = cur;
            for (int i = 0; i < (int)ManaType.Count; ++i)
            {
                // Each mana entry contributes only its low byte to the hash.
                lcur = CRC32.Add((byte)manaGems[i], lcur);
                lcur = CRC32.Add((byte)mana[i], lcur);
            }
            if (ManaTemporary != null)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    lcur = CRC32.Add((byte)ManaTemporary[i], lcur);
                }
            }
            if (path != null)
            {
                lcur = path.Checksum(lcur, checksumFlags);
            }
            if (power != null)
            {
                lcur = power.Checksum(lcur, checksumFlags);
            }

            // Only slot heads are hashed here.
            foreach (var modifier in PlayerModifiers)
            {
                if (modifier != null)
                {
                    lcur = modifier.Checksum(lcur, checksumFlags);
                }
            }
            lcur = abilities.Checksum(lcur, checksumFlags);
            lcur = library.Checksum(lcur, checksumFlags);
            for (int i = 0; i < hand.Count; i++)
            {
                lcur = hand[i].Checksum(lcur, checksumFlags);
            }
            lcur = lanes.Checksum(lcur, checksumFlags);
            lcur = Graveyard.Checksum(lcur, checksumFlags);
            lcur = CRC32.Add((uint)curHealth, lcur);
            lcur = CRC32.Add((uint)emptyDrawDamage, lcur);
            // Flag bits outside ChecksumMask do not affect the checksum.
            lcur = CRC32.Add(((uint)(flags)) & ((uint)Flags.ChecksumMask), lcur);
            lcur = CRC32.Add((uint)CreaturesCreatedThisTurnCount, lcur);
            lcur = ValueStore.Checksum(lcur, checksumFlags);
            return lcur;
        }

        /// <summary>
        /// Same sequence as Checksum, also writing each value and the running hash in hex to strb,
        /// so the printed final value equals Checksum's for the same state.
        /// </summary>
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            uint lcur = cur;
            for (int i = 0; i < (int)ManaType.Count; ++i)
            {
                lcur = CRC32.Add((byte)manaGems[i], lcur);
                lcur = CRC32.Add((byte)mana[i], lcur);
                strb.AppendFormat("mana[{0}]: {1}/{2} [{3:x}]\n", i, mana[i], manaGems[i], lcur);
            }
            if (ManaTemporary != null)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    // The assignment inside the argument list advances the hash before it is
                    // printed.
                    strb.AppendFormat("ManaTemporary[{0}]: {1} [{2:x}]\n", i, ManaTemporary[i], lcur = CRC32.Add((byte)ManaTemporary[i], lcur));
                }
            }
            if (path != null)
            {
                lcur = path.Print(strb, lcur, checksumFlags);
            }
            if (power != null)
            {
                lcur = power.Print(strb, lcur, checksumFlags);
            }

            foreach (var modifier in PlayerModifiers)
            {
                if (modifier != null)
                {
                    lcur = modifier.Print(strb, lcur, checksumFlags);
                }
            }
            lcur = abilities.Print(strb, lcur, checksumFlags);
            lcur = library.Print(strb, lcur, checksumFlags);
            strb.Append("Hand:\n");
            for (int i = 0; i < hand.Count; i++)
            {
                lcur = hand[i].Print(strb, lcur, checksumFlags);
            }
            lcur = lanes.Print(strb, lcur, checksumFlags);
            lcur = Graveyard.Print(strb, lcur, checksumFlags);
            strb.AppendFormat("curHealth: {0} [{1:x}]\n", curHealth, lcur = CRC32.Add((uint)curHealth, lcur));
            strb.AppendFormat("emptyDrawDamage: {0} [{1:x}]\n", emptyDrawDamage, lcur = CRC32.Add((uint)emptyDrawDamage, lcur));
            strb.AppendFormat("flags: {0} [{1:x}]\n", flags, lcur = CRC32.Add(((uint)(flags)) & ((uint)Flags.ChecksumMask), lcur));
            strb.AppendFormat("CreaturesCreatedThisTurnCount: {0} [{1:x}]\n", CreaturesCreatedThisTurnCount, lcur = CRC32.Add((uint)CreaturesCreatedThisTurnCount, lcur));
            lcur = ValueStore.Print(strb, lcur, checksumFlags);
            return lcur;
        }

        /// <summary>
        /// Empty hook; restoring happens in the two OnAfterJsonDeserialize steps further down.
        /// </summary>
        public void OnBeforeJsonSerialize(OptionFlags flags)
        {

        }

        public void OnAfterJsonDeserialize(OptionFlags flags)
        {

        }

        /// <summary>
        /// Uses "(null)" as the name when setup data is missing.
        /// </summary>
        public override string ToString()
        {
            var playerName = "(null)";
            if (SetupData != null)
            {
                playerName = SetupData.name;
            }
            return string.Format("SPlayer({0}[{1}])", playerName, index);
        }

        /// <summary>
        /// First restore step, run before OnAfterJsonDeserialize2Post. It reattaches the game,
        /// checks that the seat and setup match, and recomputes the non-serialized IID, setup data
        /// and primary index. It validates the mana array lengths and restores library, hand,
        /// lanes, modifier slots, modifiers, abilities, graveyard and relics. Any failed check
        /// returns false and stops the restore.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame)
        {
            // The game has to be set first, because the checks below and the properties that read
            // setupData rely on it.
            this.sgame = sgame;
            if (!XDebug.Verify(Index < sgame.players.Count && sgame.players[Index] == this, "Game state deserialization player index mismatch"))
                return false;
            if (!XDebug.Verify(sgame.GameSetup != null && Index < sgame.GameSetup.players.Count, "Game state deserialization player setup mismatch"))
                return false;
            // Recomputing the static IID gives the same value the constructor made for this seat.
            iid = sgame.CreateStaticIID(SGame.StaticIIDType.Player, Index, 0);
            setupData = sgame.GameSetup.players[Index];
            cachedPrimaryPlayerIndex = sgame.GetPrimaryPlayerIndex(Index);

            if (!XDebug.Verify(manaGems.Length == (int)ManaType.Count, "Game state deserialization mana gems mismatch"))
                return false;
            if (!XDebug.Verify(mana.Length == (int)ManaType.Count, "Game state deserialization mana mismatch"))
                return false;
            if (!XDebug.Verify(library != null, "Game state deserialization library was null"))
                return false;

            // The library is restored before the hand, with this player as its owner.
            if (!library.OnAfterJsonDeserialize1Self(sgame, this))
                return false;
            if (hand == null)
            {
                this.hand = new List<SCard>();
            }
            // Hand cards are restored with this player's reveal mask for both face and stealth.
            uint revealedMask = sgame.RevealMask(Index);
            foreach (var c in hand)
            {
                if (!c.OnAfterJsonDeserialize1Self(sgame, this, revealedMask, revealedMask))
                    return false;
            }
            if (!lanes.OnAfterJsonDeserialize1Self(this))
                return false;

            // Slots are rebuilt from PlayerModifiersMax before the modifiers array is resized to
            // match.
            initPlayerModifierSlots();

            //Copy into a resized structure
            if (PlayerModifiers == null)
            {
                PlayerModifiers = new SPlayerModifier[this.PlayerModifiersMax];
            }
            if (PlayerModifiers.Length != this.PlayerModifiersMax)
            {
                var copyModifiers = PlayerModifiers;
                PlayerModifiers = new SPlayerModifier[this.PlayerModifiersMax];
                // When the saved length differs from PlayerModifiersMax, the modifiers are copied
                // into an array of the new size, and entries past the shorter length are dropped.
                // Example: 4 saved slots with a max of 3 keep slots 0 to 2.
                Array.Copy(copyModifiers, PlayerModifiers, XMath.Min(copyModifiers.Length, PlayerModifiers.Length));
            }

            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                if (PlayerModifiers[i] != null)
                {
                    // Each modifier must sit at the slot its SlotIndex names.
                    if (!XDebug.Verify(i == PlayerModifiers[i].SlotIndex, "Game state deserialization player modifier index mismatch"))
                        return false;
                    if (!XDebug.Verify(PlayerModifiers[i].OnAfterJsonDeserialize1Self(sgame, this)))
                        return false;
                }
            }
            if (!abilities.OnAfterJsonDeserialize1Self(sgame, null))
                return false;
            // A missing graveyard is recreated empty before it is restored.
            if (this.Graveyard == null)
            {
                this.graveyard = new SGraveyard(sgame, this);
            }
            if (!this.Graveyard.OnAfterJsonDeserialize1Self(sgame, this))
                return false;
            if (path != null && !path.OnAfterJsonDeserialize1Self(sgame, this))
                return false;
            if (power != null && !power.OnAfterJsonDeserialize1Self(sgame, this))
                return false;

            return true;
        }

        /// <summary>
        /// Second restore step, run after the first. It finishes library, hand cards, lanes,
        /// modifiers, abilities, graveyard and relics, and it rebuilds CardsTriggeredFromHand from
        /// the hand because that list is not serialized.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame)
        {
            if (!library.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            foreach (var c in hand)
            {
                if (!c.OnAfterJsonDeserialize2Post(sgame, c))
                    return false;

                if (c.IsTriggeredFromHand)
                {
                    // The list is created on demand, so it stays null when no hand card triggers
                    // from hand.
                    BrisaTec.Util.XList.GetAndCreateIfNull<SCard>(ref this.CardsTriggeredFromHand).Add(c);
                }
            }
            if (!lanes.OnAfterJsonDeserialize2Post(this))
                return false;
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                if (PlayerModifiers[i] != null)
                {
                    if (!XDebug.Verify(PlayerModifiers[i].OnAfterJsonDeserialize2Post(sgame, this)))
                        return false;
                }
            }
            if (!abilities.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            if (!Graveyard.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            if (path != null && !path.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            if (power != null && !power.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            return true;
        }

        /// <summary>
        /// Redraws the whole player from state during an active presentation: abilities, modifiers,
        /// mana bar, relics, hand, library, graveyard and, for the acting player, the current phase
        /// state.
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            if (presentation.IsActive)
            {
                int playerIndex = Index;

                SAbilities playerAbilities = this.Abilities.Clone();

                // The property channel is blocked before the abilities snapshot is applied.
                presentation.Block(Iid, PresentationChannel.Property, 0f, 0);
                presentation.Sequence(Iid, 0.0f, () =>
                {
                    Player player = GameController.GetPlayer(playerIndex);
                    if (XDebug.Verify(player != null))
                    {
                        player.OverwriteAbilities(playerAbilities);
                    }
                });

                presentPlayerModifiers(sgame, presentation);
                presentManaBar(presentation);
                presentPathAndPower(sgame, presentation);
                presentHand(presentation);
                presentLibrary(presentation);
                presentGraveyard(presentation);
                // isReload true marks the phase presentation as part of a reload.
                PresentPhaseState(sgame, presentation, true);
            }
        }

        public void PostPresent(SGame sgame, Presentation presentation)
        {
            if (presentation.IsActive)
            {
                postPresentPlayerModifiers(sgame, presentation);
            }
        }

        /// <summary>
        /// Presents the current phase state only when it is a BasePhaseState that is not pending
        /// and this player is its acting player.
        /// </summary>
        public void PresentPhaseState(SGame sgame, Presentation presentation, bool isReload)
        {
            if (presentation.IsActive && sgame != null)
            {
                BasePhaseState phaseState = sgame.CurrentPhaseState as BasePhaseState;
                if (phaseState != null && phaseState.Pending == false)
                {
                    // Other players return here, so the phase state is presented once, by its
                    // acting player.
                    if (phaseState.actingPlayerIndex != Index)
                    {
                        return;
                    }
                    phaseState.Present(sgame, presentation, isReload);
                }
            }
        }

        void presentHand(Presentation presentation)
        {
            for (int i = 0; i < hand.Count; ++i)
            {
                presentHandCard(presentation, hand[i]);
            }
        }

        /// <summary>
        /// Instantiates a Card from a snapshot and places it in the hand during playback. The
        /// values are copied before queuing so playback uses the state at this moment.
        /// </summary>
        void presentHandCard(Presentation presentation, SCard scard)
        {
            int playerIndex = Index;
            IID cardIid = scard.Iid;
            CardData cardData = scard.CardData;
            BurnState burnState = scard.BurnState;
            var abilities = scard.abilities.Clone();

            uint revealed = scard.revealed;
            uint revealedStealth = scard.revealedStealth;
            CardFlags cardFlags = scard.Flags;

            presentation.Sequence(Iid, 0.1f, () =>
            {
                var player = GameController.GetPlayer(playerIndex);
                var card = Card.Instantiate(cardData);
                if (XDebug.Verify(card != null))
                {
                    card.Init(cardIid, cardData, burnState, playerIndex, cardFlags, revealed, revealedStealth, true);
                    // PutCardInHand is called with a time of 0.
                    player.Hand.PutCardInHand(card, 0.0f);
                    card.OverwriteAbilities(abilities);
                }
            });
        }

        /// <summary>
        /// Presents capacity with the Clear effect value included, through CaptureMana, under the
        /// AddGems cause.
        /// </summary>
        void presentManaBar(Presentation presentation)
        {
            int playerIndex = index;
            int[] cmana, cmanaTemporary, cmanaGems;
            CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
            presentation.Sequence(Iid, 0f, () =>
            {
                Player player = GameController.GetPlayer(playerIndex);
                // This closure does not check for a missing Player before the update.
                player.UpdateMana(ManaBarBase.RefreshCause.AddGems, cmana, cmanaTemporary, cmanaGems);
            });
        }

        /// <summary>
        /// Sets the presented library count and refreshes its known-card list.
        /// </summary>
        void presentLibrary(Presentation presentation)
        {
            PresentationChannel channels = PresentationChannel.Library;
            int playerIndex = Index;
            int count = library.Count;

            presentation.Sequence(Iid, channels, 0f, 0f, () =>
            {
                var player = GameController.GetPlayer(playerIndex);
                if (XDebug.Verify(player != null && player.Library != null))
                {
                    // Only the count is sent to the library display.
                    player.Library.SetCount(count);
                }
            });
            BrisaTec.Ccg.Library.PresentKnownList(presentation, this, 0f);
        }

        /// <summary>
        /// Each graveyard card gets its own snapshot and queued creation, in graveyard order.
        /// </summary>
        void presentGraveyard(Presentation presentation)
        {
            foreach (var scard in Graveyard.Cards)
            {
                int playerIndex = Index;
                IID cardIid = scard.Iid;
                CardData cardData = scard.CardData;
                BurnState burnState = scard.BurnState;
                uint revealed = scard.revealed;
                uint revealedStealth = scard.revealedStealth;
                CardFlags cardFlags = scard.Flags;
                var abilities = scard.abilities.Clone();

                presentation.Sequence(Iid, 0f, () =>
                {
                    var player = GameController.GetPlayer(playerIndex);
                    var card = Card.Instantiate(cardData);
                    if (XDebug.Verify(card != null))
                    {
                        card.Init(cardIid, cardData, burnState, playerIndex, cardFlags, revealed, revealedStealth, false);
                        // The card is added without its arrival animation, at time 0.
                        player.AddCardToGraveyard(card, false, 0f);
                        card.OverwriteAbilities(abilities);
                    }
                });
            }
        }

        /// <summary>
        /// Every slot index is presented, including empty ones.
        /// </summary>
        void presentPlayerModifiers(SGame sgame, Presentation presentation)
        {
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                // The slot index is passed so SPlayerModifier.Present can read that slot from this
                // player.
                SPlayerModifier.Present(presentation, this, i);
            }
        }

        void postPresentPlayerModifiers(SGame sgame, Presentation presentation)
        {
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                SPlayerModifier.PostPresent(presentation, this, i);
            }
        }

        /// <summary>
        /// An empty relic position gets a default Path or Power object, so the board shows both
        /// positions either way.
        /// </summary>
        void presentPathAndPower(SGame sgame, Presentation presentation)
        {
            if (XDebug.Verify(sgame != null) && presentation.IsActive)
            {
                if (path != null)
                {
                    path.Present(sgame, presentation);
                }
                else
                {
                    // The default object is created for this player when it holds no Path relic.
                    PathObject.CreateDefault(presentation, this);
                }
                if (power != null)
                {
                    power.Present(sgame, presentation);
                }
                else
                {
                    PowerObject.CreateDefault(presentation, this);
                }
            }
        }

    }

}
