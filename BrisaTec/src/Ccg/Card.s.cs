/*
 * Holds the game-state record of one card: its owner, instance id, card database guid, per-player
 * reveal bitmasks for the face and for stealth, burn state, flags, abilities and value store. Most
 * derived properties combine the static CardData looked up from the guid with effect flags, tags
 * and cached values that the SAbilities set computes against that data. A card joins an SGame in
 * one of three ways: construction, Clone into another game (AddEntityClone), or deserialization
 * through OnAfterJsonDeserialize1Self followed by OnAfterJsonDeserialize2Post. Ability mutations
 * go through SAbilities, and when one reports a change OnAddOrRemoveAbilities fixes the stealth
 * reveal and queues a presentation refresh. Targeting checks pair card-type rules with per-ability
 * trigger evaluation, combined according to the card's cascade type.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// CardData is not a field here; it is resolved from cardguid by the constructors and by
    /// OnAfterJsonDeserialize1Self, and Clone shares the same reference.
    /// </summary>
    [Serializable]
    public class SCard : SEntity, ISEntity
    {
        /// <summary>
        /// Excluded from serialization and checksum; assigned by the public constructor, by Clone
        /// (which may set it to null) and by OnAfterJsonDeserialize1Self.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        private SGame sgame;

        /// <summary>
        /// Stays IID.Invalid when the card is constructed with addToGame false and no explicit iid;
        /// such a card is not registered with the game, and Clone refuses it.
        /// </summary>
        public IID iid;
        /// <summary>
        /// Player index; GetPlayerIdx returns it whatever game is passed, and Checksum folds it in
        /// as a byte, so only its low 8 bits affect the hash.
        /// </summary>
        public int owner;
        /// <summary>
        /// One bit per player, read and written through SPlayer.Reveal, RevealMask and IsRevealed;
        /// changing it never notifies abilities.
        /// </summary>
        public uint revealed;
        /// <summary>
        /// Kept separately from revealed; every setter below except direct field writes also
        /// informs the abilities so stealth-related triggers can run.
        /// </summary>
        public uint revealedStealth;

        public GUID cardguid;
        [OmitIfDefault] public BurnState BurnState;
        [OmitIfDefault] public CardFlags Flags;
        [OmitIfDefault] public SAbilities abilities;
        /// <summary>
        /// Set from the containing entity during deserialization or through ParentEntityIid; left
        /// out of serialization and of the checksum.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        private IID parentEntityIid;
        /// <summary>
        /// Included in Checksum and Print; Clone gives the copy its own ValueStore.Clone().
        /// </summary>
        public SValueStore ValueStore;

        #region ISEntity
        public override ISEntity ISEntity => this;
        public IID Iid => iid;
        public SGame SGame => sgame;
        public string Desc => String.Format("SCard [{0} (IID:{1})]", Name, Iid);
        /// <summary>
        /// The sgame argument is ignored; the stored owner is returned.
        /// </summary>
        public int GetPlayerIdx(SGame sgame) { return owner; }
        public int GetTeamIndex(SGame sgame) { return sgame.GetTeamIndex(owner); }
        public bool HasCard => true;
        SCard ISEntity.SCard { get { return this; } }
        public GUID CardGuid => cardguid;
        public CardData CardData { get; private set; }
        public SAbilities Abilities => abilities;

        public int Lane => -1;// Cards not in a lane (e.g., in hand) always return -1; if in a lane, the containing creature or enchantment returns the actual containing lane
        public ActionTarget.Type ActionTargetType => ActionTarget.Type.Card;
        public ActionTarget BuildActionTarget() { return ActionTarget.BuildCard(this); }

        public bool ImplementsValuesStore => true;
        public SValueStore ValueStoreImmutable { get { return this.ValueStore; } }
        /// <summary>
        /// Calls Modify before handing out the store, so code that writes must go through this
        /// getter; ValueStoreImmutable returns the same instance without that call.
        /// </summary>
        public SValueStore ValueStoreMutable { get { ValueStore.Modify(); return ValueStore; } }
        #endregion ISEntity

        private static int fieldCount = Extensions.GetFieldCount(typeof(SCard));

        /// <summary>
        /// Recomputed from the abilities on every access, so repeated checks each pay the full
        /// lookup.
        /// </summary>
        public CardEffectFlagSet CardEffectFlags { get { return Abilities.GetEffectFlags(CardData); } }
        /// <summary>
        /// Requires every bit of flag to be present, e.g. a two-bit set passes only when both bits
        /// are set; HasAbilityFlag below accepts any one bit instead.
        /// </summary>
        public bool HasEffectFlag(CardEffectFlagSet flag) { return (CardEffectFlags & flag) == flag; }
        public bool IsPawn { get { return CardData != null && CardData.Pawn; } }
        /// <summary>
        /// True either for a card whose static data is a pawn or for one that an ability has given
        /// the Pawn effect flag.
        /// </summary>
        public bool IsEphemeral { get { return IsPawn || HasEffectFlag(CardEffectFlag.Pawn); } }
        /// <summary>
        /// Only a card still in BurnState.Available counts, and a CastingCostNoGems effect blocks
        /// burning even then.
        /// </summary>
        public bool IsBurnable { get { return BurnState == BurnState.Available && !HasEffectFlag(CardEffectFlag.CastingCostNoGems); } }
        public bool HasStealth { get { return HasEffectFlag(CardEffectFlag.Stealth); } }
        public bool IsTriggeredFromHand { get { return Abilities.GetAbilityFlags(CardData).HasFlag(SCardAbility.Flags.TriggersFromHand); } }
        public IID ParentEntityIid { get { return parentEntityIid; } set { parentEntityIid = value; } }
        /// <summary>
        /// Scans all abilities and stops at the first whose data carries BanishAfterUse; a card
        /// with no abilities returns false.
        /// </summary>
        public bool BanishAfterUse { get { foreach(var ability in GetAbilities()) { if((ability.Data.abilityFlags & CardAbilityData.Flags.BanishAfterUse) != 0) { return true; } } return false; } }

        /// <summary>
        /// With a CastingCostNoMana effect the cost is 0; otherwise the static clear cost plus the
        /// cached modifier, floored at 0, e.g. ClearCost 3 with modifier -5 gives -2, clamped to 0.
        /// </summary>
        public int CastingCostClear
        {
            get
            {
                if (Abilities.GetEffectFlags(CardData).HasFlags(CardEffectFlag.CastingCostNoMana))
                    return 0;
                return (CardData.ClearCost + GetCachedValue(CardEffect.EffectCache.ManaCastingCostClear)).Max(0);
            }
        }

        /// <summary>
        /// A null cost array yields 0 for every mana type, including Clear, before the switch is
        /// reached. Other in-range gem types return the static CardData cost without any cached
        /// modifier, or 0 under CastingCostNoGems. An out-of-range type fails verification and
        /// returns 0.
        /// </summary>
        public int GetCastingCost(ManaType manaType)
        {
            if (CardData.cost == null)
            {
                return 0;
            }
            switch (manaType)
            {
                case ManaType.Clear:
                    return CastingCostClear;

                default:
                    if (manaType >= 0 && manaType < ManaType.Count)
                    {
                        if (Abilities.GetEffectFlags(CardData).HasFlags(CardEffectFlag.CastingCostNoGems))
                            return 0;

                        return CardData.GetCost(manaType);
                    }

                    XDebug.Verify(false, "Unhandled mana type: {0}", manaType);
                    return 0;
            }
        }

        /// <summary>
        /// True if any bit of flag is present, unlike HasEffectFlag, which needs all of them.
        /// </summary>
        public bool HasAbilityFlag(SCardAbility.Flags flag)
        {
            return (abilities.GetAbilityFlags(CardData) & flag) != 0;
        }

        public bool HasAbilityTriggeredFromGraveyard
        {
            get { return (abilities.GetAbilityFlags(CardData) & SCardAbility.Flags.TriggersFromGraveyard) != 0; }
        }

        public GUID Guid
        {
            get { return cardguid; }
        }

        public string Name
        {
            // Both a null CardData and the CardData.Invalid sentinel report "UnknownCard".
            get { if (CardData == null || CardData == CardData.Invalid) { return "UnknownCard"; } return CardData.name; }
        }

        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            return abilities.GetCachedValue(CardData, cacheIndex);
        }

        public HashSet<string> Tags
        {
            get { return abilities.GetTags(CardData); }
        }

        public HashSet<string> AllowClobberTags
        {
            get { return Abilities.GetAllowClobberTags(CardData); }
        }

        public bool IsCachedValueAffected(ref SActivationContext context)
        {
            return Abilities.IsCachedValueAffected(CardData, ref context);
        }

        public bool IsPersistWhileAffected(ref SActivationContext context)
        {
            return Abilities.IsPersistWhileAffected(CardData, ref context);
        }

        public bool IsConditionalAbilityAffected(ref SActivationContext context)
        {
            return Abilities.IsConditionalAbilityAffected(CardData, ref context);
        }

        // Only intended for serialization
        private SCard()
        {
            // Gives a non-null placeholder until OnAfterJsonDeserialize1Self resolves the real
            // data from cardguid.
            CardData = CardData.Invalid;
        }

        /// <summary>
        /// Passes IID.Invalid, so an iid is generated only when addToGame is true.
        /// </summary>
        public SCard(SGame sgame, GUID cardguid, int owner, CardFlags flags = CardFlags.None, bool allowInvalidCardGUID = false, bool addToGame = true)
            : this(sgame, IID.Invalid, cardguid, owner, flags, allowInvalidCardGUID, addToGame)
        { }

        /// <summary>
        /// Steps run in order: store game and owner, check the guid, pick a default burn state,
        /// assign or generate an iid, look up CardData, then register. Registration comes last so
        /// the game receives a fully initialised card.
        /// </summary>
        public SCard(SGame sgame, IID iid, GUID cardguid, int owner, CardFlags flags = CardFlags.None, bool allowInvalidCardGUID = false, bool addToGame = true)
        {
            this.sgame = sgame;
            this.owner = owner;

            // A failed check only logs; construction goes on with the invalid guid.
            if(!XDebug.Verify(cardguid != GUID.Invalid || allowInvalidCardGUID))
            {
                XDebug.Log("whoah!");
            }

            this.cardguid = cardguid;
            // Stays Available if the database lookup below fails, and is overwritten from
            // CardData.IsBurnable when it succeeds.
            this.BurnState = BurnState.Available;
            this.Flags = flags;

            // Allocate or reserve iid
            if(iid == IID.Invalid && addToGame)
            {
                // An explicit valid iid is kept as given even when addToGame is false, and the
                // card is then still registered below, because registration checks only the iid.
                iid = sgame.GenerateIID();
            }
            this.iid = iid;

            if (cardguid != GUID.Invalid)
            {
                CardData = CardDatabase.Instance.GetCardData(cardguid, "SCard");
                if(XDebug.Verify(CardData != null, "Card Database GUID[{0}] not found", cardguid))
                {
                    this.BurnState = CardData.IsBurnable ? BurnState.Available : BurnState.Unburnable;
                }
            }

            // After construction CardData is never null; on a failed or skipped lookup it becomes
            // the Invalid sentinel.
            if (CardData == null)
                CardData = CardData.Invalid;

            if (iid != IID.Invalid)
            {
                // Let the game know about us
                sgame.AddEntity(this.iid, this);
            }
        }


        /// <summary>
        /// Only live abilities count, and null entries in an ability's effects array are skipped;
        /// the search stops at the first matching effect type.
        /// </summary>
        public bool HasEffect(CardEffect.Type effectType)
        {
            return Abilities.GetAbilities(CardData).Any(ability =>
            {
                if (ability.IsAlive)
                {
                    for (int j = 0; j < ability.Data.effects.Length; j++)
                    {
                        if (ability.Data.effects[j] != null && ability.Data.effects[j].effectType == effectType)
                        {
                            return true;
                        }
                    }
                }
                return false;
            });
        }

        public bool HasTags(IEnumerable<string> tags)
        {
            return TagCollection.HasTags(Tags, tags);
        }

        /// <summary>
        /// Returns null when this card's iid is invalid or when the target game already holds an
        /// entity with that iid; a null sgame yields a detached copy that nothing registers. The
        /// clone keeps the same iid, so it stands for this card inside the other game.
        /// </summary>
        public SCard Clone(SGame sgame)
        {
            // Require valid iids
            if (XDebug.Verify(iid.IsValid, "Invalid card iid in SCard.Clone() for [{0}]; GameId={1};", this.CardData != null ? CardData.name : "?", sgame != null ? sgame.GameId : DBID.Invalid) == false)
            {
                return null;
            }

            // Don't allow a clone to another game if already in that game
            if (sgame != null)
            {
                if (XDebug.Verify(sgame.GetEntity(iid) == null, string.Format("Attempted to clone a card twice [{0}]; GameId={1};", this, sgame.GameId)) == false)
                {
                    return null;
                }
            }

            // Create the clone
            SCard clone = new SCard();

            // Copy serializable fields
            clone.sgame = sgame;
            clone.iid = iid;
            clone.owner = owner;
            clone.revealed = revealed;
            clone.revealedStealth = revealedStealth;
            clone.cardguid = cardguid;
            clone.CardData = CardData;
            clone.BurnState = BurnState;
            clone.Flags = Flags;

            // Update game's IID table with the clone
            if (sgame != null)
            {
                // The clone is registered before its abilities, parent iid and value store are
                // assigned below, so it is still incomplete at this point.
                sgame.AddEntityClone(iid, clone);
            }

            // Cloned because it might change, see Card::RefreshCardText(), for example
            clone.abilities = abilities.CoW();
            clone.parentEntityIid = parentEntityIid;
            clone.ValueStore = this.ValueStore.Clone();

            return clone;
        }

        /// <summary>
        /// Requires a real guid as well as non-null CardData; since the constructors substitute the
        /// Invalid sentinel, the guid test is what rejects cards that have no data.
        /// </summary>
        public static bool IsValid(SCard card)
        {
            return card != null && card.CardData != null && card.Guid != GUID.Invalid;
        }

        public static bool IsValid(SCreature creature)
        {
            return creature != null && SCard.IsValid(creature.scard);
        }

        public static bool IsValid(SLaneEnchantment enchantment)
        {
            return enchantment != null && SCard.IsValid(enchantment.scard);
        }

        public SCardAbility[] GetAbilities()
        {
            return Abilities.GetAbilities(CardData);
        }

        #region Reveal

        // Public API for revealing cards
        // includes SCard-specific logic and triggers resulting from changes to stealth-revealed
        // Visual updates are performed through serialization and CCStreaming
        // intended to additionally be state-tolerant, although see comment in SetRevealedStealth
        public void RevealCardFaceToPlayer(int playerIndex, bool reveal = true)
        {
            // Changes only the face mask and, unlike the stealth setters, triggers no ability
            // notification.
            revealed = SPlayer.Reveal(revealed, playerIndex, reveal);
        }
        // WARNING! setting revealed flags breaks pawns, since the revealed flags can change for other players when owner heals
        // intended only for DB-applied card data
        public void SetRevealCardFace(uint revealed)
        {
            this.revealed = revealed;
        }
        public void RevealCardFaceToTeam(SGame sgame, int playerIndex, bool reveal = true)
        {
            // Applies the mask of every player on playerIndex's team in one step.
            revealed = SPlayer.RevealMask(revealed, sgame.TeamRevealMask(playerIndex), reveal);
        }
        public void RevealCardFaceAll(SGame sgame)
        {
            // Replaces the mask outright instead of merging bits into it.
            revealed = sgame.AllPlayersRevealedFlags;
        }
        public bool IsCardFaceRevealed(int playerIndex)
        {
            return SPlayer.IsRevealed(revealed, playerIndex);
        }

        // Note: setting stealthRevealed can trigger stealth-related triggers
        public void SetRevealedStealth(uint revealedStealth)
        {
            // Assigns the whole mask, then passes it to the abilities with a context whose actor
            // and target are both this card and whose trigger set is empty.
            this.revealedStealth = revealedStealth;
            var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);
            abilities.SetRevealedStealth(CardData, ref abilityContext, revealedStealth);
        }
        public void RevealStealth(int playerIndex, bool reveal = true)
        {
            // Each stealth mutator updates the mask first and then calls the matching SAbilities
            // method, so abilities see the new mask when they react.
            revealedStealth = SPlayer.Reveal(revealedStealth, playerIndex, reveal);
            var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);
            abilities.RevealStealthToPlayer(CardData, ref abilityContext, playerIndex, reveal);
        }
        public void RevealStealthToTeam(SGame sgame, int playerIndex, bool reveal = true)
        {
            revealedStealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(playerIndex), reveal);
            var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);
            abilities.RevealStealthToTeam(CardData, ref abilityContext, playerIndex, reveal);
        }
        public void RevealStealthAll(SGame sgame)
        {
            revealedStealth = sgame.AllPlayersRevealedFlags;
            var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);
            abilities.RevealStealthAll(CardData, ref abilityContext);
        }
        public bool IsRevealedStealth(int playerIndex)
        {
            return SPlayer.IsRevealed(revealedStealth, playerIndex);
        }

        public void RevealAll(SGame sgame)
        {
            // The face is revealed before stealth, so the stealth notification runs with the face
            // already visible to everyone.
            RevealCardFaceAll(sgame);
            RevealStealthAll(sgame);
        }

        /// <summary>
        /// A card with stealth reveals stealth only to the acting player's team; a card without it
        /// gets the all-players stealth mask.
        /// </summary>
        public void RevealCardFaceAndStealthToTeam(SGame sgame, int actingPlayerIndex)
        {
            RevealCardFaceToTeam(sgame, actingPlayerIndex);
            if (HasStealth)
                RevealStealthToTeam(sgame, actingPlayerIndex);
            else
                RevealStealthAll(sgame);
        }

        public void RevealCardFaceToAllAndStealthToTeam(SGame sgame)
        {
            RevealCardFaceAll(sgame);
            if (HasStealth)
                RevealStealthToTeam(sgame, owner); // NB: any cards revealing stealth should be on the same team, as well as self
            else
                RevealStealthAll(sgame);
        }

        /// <summary>
        /// Works out the new stealth mask first and applies it through SetRevealedStealth, so
        /// abilities receive the complete mask in one notification instead of a per-team one. The
        /// owner's team bits are merged into any bits that were already set.
        /// </summary>
        public void InitializeAbilityRevealForCreatureSummon(SGame sgame)
        {
            RevealCardFaceAll(sgame);
            uint newRevealedStealth;
            if (HasStealth)
                newRevealedStealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(owner), true);
            else
                newRevealedStealth = sgame.AllPlayersRevealedFlags;
            SetRevealedStealth(newRevealedStealth);
        }

        #endregion Reveal

        /// <summary>
        /// Folds fields into a CRC32 in a fixed order. The iid is skipped under IgnoreIid, the
        /// owner is added as a byte and BurnState as a float, and Flags is added only when
        /// non-zero, so CardFlags.None leaves the value unchanged. Abilities and the value store
        /// come last.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            uint result = cur;
            if((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
            {
                result = CRC32.Add((uint)Iid, result);
            }
            result = CRC32.Add(CardGuid, result);
            result = CRC32.Add((byte)owner, result);
            result = CRC32.Add(revealed, result);
            result = CRC32.Add(revealedStealth, result);
            result = CRC32.Add((float)BurnState, result);
            if(Flags != CardFlags.None)
            {
                result = CRC32.Add((uint)Flags, result);
            }
            result = abilities.Checksum(result, checksumFlags);
            result = ValueStore.Checksum(result, checksumFlags);
            return result;
        }

        /// <summary>
        /// Makes the same additions as Checksum in the same order for this card's fields, writing
        /// each value with the running CRC in hex after it. Any change to Checksum needs the
        /// matching change here.
        /// </summary>
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            uint result = cur;
            if((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
            {
                strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, result = CRC32.Add((uint)Iid, result));
            }
            strb.AppendFormat("CardGuid: {0} [{1:x}]\n", CardGuid, result = CRC32.Add(CardGuid, result));
            strb.AppendFormat("owner: {0} [{1:x}]\n", owner, result = CRC32.Add((byte)owner, result));
            strb.AppendFormat("revealed: {0} [{1:x}]\n", revealed, result = CRC32.Add(revealed, result));
            strb.AppendFormat("revealedStealth: {0} [{1:x}]\n", revealedStealth, result = CRC32.Add(revealedStealth, result));
            strb.AppendFormat("BurnState: {0} [{1:x}]\n", BurnState, result = CRC32.Add((float)BurnState, result));
            if(Flags != CardFlags.None)
            {
                strb.AppendFormat("Flags: {0} [{1:x}]\n", Flags, result = CRC32.Add((uint)Flags, result));
            }
            result = abilities.Print(strb, result, checksumFlags);
            result = ValueStore.Print(strb, result, checksumFlags);
            return result;
        }

        /// <summary>
        /// Backline takes priority over Defender: a card with both effects returns 2, one with only
        /// Defender returns 0, and one with neither returns 1.
        /// </summary>
        public int GetLaneLine()
        {
            if (HasEffect(CardEffect.Type.Backline)) { return 2; }
            if (HasEffect(CardEffect.Type.Defender)) { return 0; }
            return 1;
        }

        /// <summary>
        /// Returns false when the numeric card type is 5, 6 or 7 and true for every other value;
        /// CanBeBanished uses the same rule.
        /// </summary>
        public bool CanBeBounced
        {
            get
            {
                int cardType = (int)CardData.type;
                return cardType < 5 || cardType > 7;
            }
        }

        public bool CanBeBanished
        {
            get
            {
                int cardType = (int)CardData.type;
                return cardType < 5 || cardType > 7;
            }
        }

        /// <summary>
        /// Creature and lane-enchantment cards return the lane check result directly and skip
        /// ability evaluation. Spell and item cards need a cast trigger or they fail. Any other
        /// type logs a warning and returns false.
        /// </summary>
        public bool CanTarget(SGame sgame, ISEntity target)
        {
            TriggerSet triggerSet = default;

            switch (CardData.type)
            {
                case CardType.LaneEnchantment:
                case CardType.Creature:
                    {
                        return canTargetSummonOrLaneEnchantment(sgame, target);
                    }

                case CardType.Spell:
                case CardType.Item:
                    {
                        // NB: no longer check CastSpell / GetCastItemTrigger... some cards respond to cast of their own other abilities

                        Trigger trigger;
                        if (!CardData.TryGetCastSpellOrItemTrigger(out trigger)) { return false; }
                        triggerSet |= trigger;

                        break;
                    }

                default:
                    XDebug.LogWarning(string.Format("Unhandled card type: {0}", CardData.type));
                    return false;
            }

            SPlayer owningPlayer = sgame.GetPlayer(owner);
            // A mismatch only logs; the mana figures below are still read from the owner.
            if (sgame.ActingPlayer != owner)
                XDebug.LogWarning("Owner and acting player mismatch");

            var context = new SActivationContext(sgame, this, triggerSet, target, null);

            // Stores the owner's clear mana minus every ability's clear cost, e.g. 7 mana and
            // abilities costing 2 and 3 store 2; the value may be negative.
            if (Abilities.CostManaRemaining(CardData))
            {
                int costRemaining = owningPlayer.GetMana(ManaType.Clear);
                foreach (var ability in Abilities.GetAbilities(CardData))
                    costRemaining -= ability.GetManaCost(ManaType.Clear);

                context.GetOrCreateValueStore().Add("CostManaRemaining", costRemaining);
            }
            if (Abilities.CostGemsRemaining(CardData))
            {
                // Slots below Blue stay 0. Each gem type is reduced by every ability's cost of
                // that type, and a bit is recorded for each type whose cost an ability marks as
                // "remaining".
                int[] playerGemCounts = new int[(int)ManaType.Count];
                for (ManaType k = ManaType.Blue; k < ManaType.Count; ++k)
                    playerGemCounts[(int)k] = owningPlayer.GetMana(k);

                int requiredGemTypes = 0;
                foreach (var ability in Abilities.GetAbilities(CardData))
                {
                    for (ManaType k = ManaType.Blue; k < ManaType.Count; ++k)
                    {
                        playerGemCounts[(int)k] -= ability.GetManaCost(k);
                        if (ability.Cost != null && ability.Cost.CostGemsRemaining(k))
                        {
                            requiredGemTypes |= 1 << (int)k;
                        }
                    }
                }
                // Only flagged gem types get a value, keyed "CostGemsRemaining" plus the type
                // name, e.g. 4 gems of a flagged type minus an ability cost of 1 stores 3.
                for (ManaType k = ManaType.Blue; k < ManaType.Count; ++k)
                {
                    if ((requiredGemTypes & (1 << (int)k)) != 0)
                    {
                        string key = $"CostGemsRemaining{k.GetName()}";
                        context.GetOrCreateValueStore().Add(key, playerGemCounts[(int)k]);
                    }
                }
            }

            // The final answer comes from the cascade evaluation in CanTarget(ref context).
            return CanTarget(ref context);
        }

        /// <summary>
        /// Every target must pass the lane check, so an empty array returns true for creatures and
        /// enchantments. Unlike the single-target overload, this one always adds CastItem to spells
        /// and items, only verifies the acting player, and stores no remaining-mana or gem values.
        /// </summary>
        public bool CanTarget(SGame sgame, ISEntity[] targets)
        {
            TriggerSet triggerSet = default;

            switch (CardData.type)
            {
                case CardType.LaneEnchantment:
                case CardType.Creature:
                    {
                        foreach (var target in targets)
                        {
                            if (!canTargetSummonOrLaneEnchantment(sgame, target))
                            {
                                return false;
                            }
                        }

                        return true;
                    }

                case CardType.Spell:
                case CardType.Item:
                    {
                        Trigger trigger;
                        if (!CardData.TryGetCastSpellOrItemTrigger(out trigger)) { return false; }
                        triggerSet |= trigger;

                        triggerSet |= Trigger.CastItem;

                        break;
                    }

                default:
                    XDebug.LogWarning(string.Format("Unhandled card type: {0}", CardData.type));
                    return false;
            }

            XDebug.Verify(sgame.ActingPlayer == owner);

            var context = new SActivationContext(sgame, this, triggerSet, targets, null);

            return CanTarget(ref context);
        }
        /// <summary>
        /// The target must be a lane belonging to the owner's team. The summon or enchant check is
        /// then asked of the owner's player with the target's lane, not of the player who owns that
        /// lane.
        /// </summary>
        private bool canTargetSummonOrLaneEnchantment(SGame sgame, ISEntity target)
        {
            if (target.ActionTargetType != ActionTarget.Type.Lane) { return false; }

            if (sgame.GetTeamIndex(target.GetPlayerIdx(sgame)) != sgame.GetTeamIndex(owner)) { return false; }

            int lane = target.Lane;

            var targetPlayer = sgame.GetPlayer(owner);

            if (CardData.type == CardType.Creature)
            {
                return targetPlayer.CanSummonInLane(this, lane);
            }
            else if (CardData.type == CardType.LaneEnchantment)
            {
                // just for symmetry -- we did alter CanSummonInLane to flag targeted lane
                return targetPlayer.CanEnchantLane(this, lane);
            }
            return false;
        }
        /// <summary>
        /// Independent cards succeed as soon as one ability is triggered on the target.
        /// PriorDependency cards ignore non-base abilities, fail at the first untriggered base
        /// ability, and succeed only if at least one base ability was checked. Other cascade types
        /// always return false, e.g. PriorDependency with base abilities triggered, triggered,
        /// untriggered gives false.
        /// </summary>
        public bool CanTarget(ref SActivationContext context)
        {
            bool retVal = false;
            bool independentOnly = CardData.abilityCascadeType == AbilityCascadeType.Independent;
            bool priorDependency = CardData.abilityCascadeType == AbilityCascadeType.PriorDependency;

            foreach (var ability in abilities.GetAbilities(CardData))
            {
                bool isNonBase = ability.IsNonBase;

                if (priorDependency && isNonBase) { continue; }

                bool isTargeted = ability.IsTriggeredOnTarget(context);

                if (independentOnly && isTargeted)
                    return true;

                if (priorDependency)
                {
                    if (!isTargeted)
                        return false;
                    else
                        retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Each ability gets a fresh context carrying the given trigger. Unlike CanTarget, non-base
        /// abilities are not skipped here, and for PriorDependency a card passes when every ability
        /// triggers and there is at least one. Other cascade types return false.
        /// </summary>
        public bool IsTriggeredOnTarget(SGame sgame, ISEntity target, Trigger trigger)
        {
            XDebug.Verify(sgame.ActingPlayer == owner);

            foreach (var ability in GetAbilities())
            {
                var context = new SActivationContext(sgame, this, trigger, target, null);

                if (ability.IsTriggeredOnTarget(context))
                {
                    if (CardData.abilityCascadeType == AbilityCascadeType.Independent)
                    {
                        return true;
                    }
                }
                else
                {
                    if (CardData.abilityCascadeType == AbilityCascadeType.PriorDependency)
                    {
                        return false;
                    }
                }
            }

            return CardData.abilityCascadeType == AbilityCascadeType.PriorDependency && GetAbilities().Length > 0;
        }

        /// <summary>
        /// Needs non-null tag sets on both sides with at least one tag in common.
        /// </summary>
        public bool CanClobber(SCreature toClobber)
        {
            var tags = AllowClobberTags;
            return (tags != null) && (toClobber.Tags != null) && tags.Overlaps(toClobber.Tags);
        }
        /// <summary>
        /// The owning player's AllowEnchantmentClobber allows the clobber whatever the tags are.
        /// </summary>
        public bool CanClobber(SLaneEnchantment toClobber)
        {
            var owningPlayer = sgame.GetPlayer(owner);
            var tags = AllowClobberTags;
            return owningPlayer.AllowEnchantmentClobber ||
                ((tags != null) && (toClobber.Tags != null) && tags.Overlaps(toClobber.Tags));
        }

        public bool UpdateCachedEvalValues(ref AddOrRemoveAbilityContext context)
        {
            return abilities.UpdateCachedEvalValues(CardData, ref context);
        }

        /// <summary>
        /// Wraps the activation context with this card so the follow-up in OnAddOrRemoveAbilities
        /// can compare against the state captured when the ability context was built; that
        /// follow-up runs only when the add succeeds.
        /// </summary>
        public bool AddAbility(SCardAbility ability, ref SActivationContext context)
        {
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);
            return AddAbility(ability, ref abilityContext);
        }
        public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            if (abilities.AddAbility(CardData, ability, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }

            return false;
        }
        /// <summary>
        /// A null array is ignored; the parameter hides the field, so the field is reached through
        /// this.abilities.
        /// </summary>
        public void AddPersistOutOfPlayAbilities(SCardAbility[] abilities)
        {
            if (abilities != null)
                this.abilities.AddPersistOutOfPlayAbilities(sgame, this, CardData, abilities);
            // OnAddOrRemoveAbilities deliberately not called as Add Persist Out-of-Play Abilities just initializes
            // persist-out-of-play abilities when card is "existing in game" rather than "in play"
        }
        public bool RemoveAbility(CardAbilityData abilityData, IID sourceIid, ref SActivationContext context)
        {
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);
            return RemoveAbility(abilityData, sourceIid, ref abilityContext);
        }
        /// <summary>
        /// Matches the ability by its data and source iid; OnAddOrRemoveAbilities runs only when
        /// something was removed.
        /// </summary>
        public bool RemoveAbility(CardAbilityData abilityData, IID sourceIid, ref AddOrRemoveAbilityContext context)
        {
            if (abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Suppression and unsuppression run the follow-up only when SAbilities reports a change.
        /// </summary>
        public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref abilityContext))
            {
                OnAddOrRemoveAbilities(ref abilityContext);
            }
        }
        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref abilityContext))
            {
                OnAddOrRemoveAbilities(ref abilityContext);
            }
        }

        /// <summary>
        /// Expiry is filtered by the flag mask and source entity; OnAddOrRemoveAbilities runs only
        /// when an ability was removed.
        /// </summary>
        public bool RemoveExpiredAbilities(ref AddOrRemoveAbilityContext context, SCardAbility.Flags mask, ISEntity source)
        {
            if (abilities.RemoveExpiredAbilities(mask, source, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }

            return false;
        }

        public void UpdateConditionalAbilities(ref SActivationContext activationContext)
        {
            var abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.UpdateConditionalAbilities(this, ref abilityContext))
            {
                OnAddOrRemoveAbilities(ref abilityContext);
            }
        }
        /// <summary>
        /// Unlike the other mutators, this always runs OnAddOrRemoveAbilities, whatever the removal
        /// did.
        /// </summary>
        public void RemoveInPlayAbilities(ref AddOrRemoveAbilityContext context)
        {
            // not expecting to remove persist-out-of-play abilities in the case of an asymmetric return to hand
            abilities.RemoveInPlayAbilities(CardData, ref context);
            OnAddOrRemoveAbilities(ref context);
        }
        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);
            // Makes this card the actor of the activation context before the sourced abilities are
            // removed.
            abilityContext.ActivationContext.sactor = this;
            if (abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref abilityContext))
            {
                OnAddOrRemoveAbilities(ref abilityContext);
            }
        }
        /// <summary>
        /// When stealth is newly gained, the stealth mask is copied from the face mask, so players
        /// who already see the card also see through its stealth. In a presentation game, the iid,
        /// a clone of the abilities and both masks are copied into locals before queuing. The
        /// deferred callback therefore shows the state as of this call, even if the fields change
        /// before it runs.
        /// </summary>
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            // Addition of stealth when there was previously none should immediately stealth-reveal the card
            if (!context.HadStealth && HasStealth)
                revealedStealth = revealed;

            if (context.ActivationContext.sgame != null && context.ActivationContext.sgame.IsPresentation)
            {
                using (var presentation = new Presentation("SCard.OnAddOrRemoveAbilities"))
                {
                    var cardIid = Iid;
                    SAbilities abilities = Abilities.Clone();
                    uint localRevealed = revealed;
                    uint localRevealedStealth = revealedStealth;
                    presentation.Sequence(cardIid, PresentationChannel.Property, 0f, () =>
                    {
                        // The view object may be missing, in which case nothing is updated; Card
                        // views get their reveal, highlight and text refreshed, and PathCard views
                        // only their text.
                        var baseCard = SceneSingleton<GameController>.Instance.TryGetObject<BaseCard>(cardIid);
                        if (baseCard != null)
                        {
                            baseCard.OverwriteAbilities(abilities);
                            var card = baseCard as Card;
                            if (card != null)
                            {
                                card.SetReveal(localRevealed, localRevealedStealth);
                                card.UpdateCastableHighlight();
                                card.RefreshCardText();
                            }
                            var pathCard = baseCard as PathCard;
                            if (pathCard != null)
                            {
                                pathCard.UpdateText();
                            }
                        }
                    });
                }
            }
        }
        public override string ToString()
        {
            // Formats as name, guid in brackets, then "@" and the iid.
            return String.Format("SCard({0}[{1}])@{2}", Name, cardguid, iid);
        }

        // Intended only for deserialization
        public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity, uint minimumRevealedSet, uint minimumRevealedStealthSet)
        {
            // Fails on an invalid guid, a guid missing from the database, or an iid already
            // registered; otherwise it registers the card through RestoreEntity and records the
            // parent iid. Reveal masks that lack required bits are repaired by OR-ing in the
            // minimum, e.g. revealed 0b0001 with minimum 0b0011 becomes 0b0011. The abilities'
            // first pass then runs.
            if (!XDebug.Verify(cardguid != GUID.Invalid, "Game state deserialization card invalid guid"))
                return false;

            CardData = CardDatabase.Instance.GetCardData(cardguid, "OnAfterJsonDeserialize");
            if (!XDebug.Verify(CardData != null, "Card Database GUID[{0}] not found", cardguid))
                return false;
            if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Game state deserialization card Iid duplication"))
                return false;

            this.sgame = sgame;
            sgame.RestoreEntity(Iid, this);
            if (containingEntity != null)
                parentEntityIid = containingEntity.Iid;

            // if card improperly deserialized revealed flags, correct to minumum set; would still be in error but we won't do any refunds on it
            if (!XDebug.Verify((revealed & minimumRevealedSet) == minimumRevealedSet, "Game state deserialization card {0} revealed mismatch", this))
            {
                revealed |= minimumRevealedSet;
            }
            if (!XDebug.Verify((revealedStealth & minimumRevealedStealthSet) == minimumRevealedStealthSet, "Game state deserialization card {0} revealed stealth mismatch", this))
            {
                revealedStealth |= minimumRevealedStealthSet;
            }

            if (!abilities.OnAfterJsonDeserialize1Self(sgame, containingEntity))
                return false;

            return true;
        }
        /// <summary>
        /// Second deserialization stage, run after OnAfterJsonDeserialize1Self has restored the
        /// card; it only forwards to the abilities' second pass.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity containingEntity)
        {
            if (!abilities.OnAfterJsonDeserialize2Post(sgame, containingEntity))
                return false;

            return true;
        }
    }
}
