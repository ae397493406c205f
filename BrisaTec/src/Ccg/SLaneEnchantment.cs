/*
 * Simulation-side lane enchantment: an entity that wraps one card, belongs to a controlling team
 * and sits in a lane, exposing the card's data, abilities and value store through ISEntity.
 * Construction registers it with the game and links the card back to it; Clone copies it into
 * another game state; Checksum and Print fold the same fields in the same order. Ability changes
 * go through the card, and each reported change calls onAddOrRemoveAbilities, which schedules an
 * abilities-changed event and, when presenting, queues a snapshot for the visual LaneEnchantment.
 * Loading runs OnAfterJsonDeserialize1Self to validate and re-register, then
 * OnAfterJsonDeserialize2Post for the card.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Presentation = BrisaTec.Ccg.Presentation;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class SLaneEnchantment : SEntity, ISEntity
    {
        /// <summary>
        /// Excluded from the checksum; set by the constructor, by Clone, or by
        /// OnAfterJsonDeserialize1Self once its checks pass.
        /// </summary>
        [OmitFromChecksum]
        private SGame sgame;

        public IID iid;

        public SCard scard;

        /// <summary>
        /// Starts at -1, which IsAlive treats as not in play; any negative lane is remapped by
        /// PreviousOrCurrentLane.
        /// </summary>
        public int lane = -1;

        /// <summary>
        /// Team index of the controller; private, so the attribute opts it into JSON. It is
        /// separate from OwnerIndex, which comes from the card.
        /// </summary>
        [SerializeToJson]
        private int controller;

        public override ISEntity ISEntity
        {
            get
            {
                return this;
            }
        }

        public IID Iid
        {
            get
            {
                return iid;
            }
        }

        public string Desc
        {
            get
            {
                return string.Format("SLaneEnchantment [{0} (IID:{1})]", Name, Iid);
            }
        }

        /// <summary>
        /// Resolves the player from the controlling team and PreviousOrCurrentLane, so an
        /// enchantment with a negative lane still maps to a player.
        /// </summary>
        public int GetPlayerIdx(SGame sgame)
        {
            return sgame.getPlayerIdx(ActionTarget.Type.LaneEnchantment, controller, PreviousOrCurrentLane);
        }

        /// <summary>
        /// Ignores its argument and returns the stored controller.
        /// </summary>
        public int GetTeamIndex(SGame sgame)
        {
            return controller;
        }

        public bool HasCard
        {
            get
            {
                return true;
            }
        }

        public SCard SCard
        {
            get
            {
                return scard;
            }
        }

        /// <summary>
        /// These card accessors dereference scard directly and expect a card to be set, whereas the
        /// value-store and owner members below handle a null card.
        /// </summary>
        public GUID CardGuid
        {
            get
            {
                return scard.Guid;
            }
        }

        public CardData CardData
        {
            get
            {
                return scard.CardData;
            }
        }

        public SAbilities Abilities
        {
            get
            {
                return scard.Abilities;
            }
        }

        /// <summary>
        /// Recomputed on every read from the card's abilities and card data; nothing is cached
        /// here.
        /// </summary>
        public SCardAbility.Flags AbilityFlags
        {
            get
            {
                return Abilities.GetAbilityFlags(CardData);
            }
        }

        public int Lane
        {
            get
            {
                return lane;
            }
        }

        /// <summary>
        /// Negative lanes are shifted by Globals.RemovedLaneOffset so a removed enchantment still
        /// yields a lane value for lookups; non-negative lanes pass through unchanged.
        /// </summary>
        public int PreviousOrCurrentLane
        {
            get
            {
                if (lane < 0)
                {
                    return lane + Globals.RemovedLaneOffset;
                }
                return lane;
            }
        }

        public ActionTarget.Type ActionTargetType
        {
            get
            {
                return ActionTarget.Type.LaneEnchantment;
            }
        }

        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.BuildLaneEnchantment(this);
        }

        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            onAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// True exactly when a card is present; the two value-store properties return
        /// default(SValueStore) in the same no-card case.
        /// </summary>
        public bool ImplementsValuesStore
        {
            get
            {
                return scard != null;
            }
        }

        public SValueStore ValueStoreImmutable
        {
            get
            {
                if (scard == null)
                {
                    return default(SValueStore);
                }

                return scard.ValueStore;
            }
        }

        public SValueStore ValueStoreMutable
        {
            get
            {
                if (scard == null)
                {
                    return default(SValueStore);
                }

                return scard.ValueStoreMutable;
            }
        }

        public string Name
        {
            get
            {
                return scard.CardData.name;
            }
        }

        public SGame SGame
        {
            get
            {
                return sgame;
            }
        }

        public int TeamIndex {
            get
            {
                return controller;
            }
            set
            {
                controller = value;
            }
        }

        public STeam Team
        {
            get
            {
                return sgame.GetTeam(controller);
            }
        }

        /// <summary>
        /// Owner comes from the card and is -1 without one; the controller (TeamIndex) is stored
        /// separately and can differ.
        /// </summary>
        public int OwnerIndex
        {
            get
            {
                if (scard == null)
                {
                    return -1;
                }

                return scard.owner;
            }
        }

        /// <summary>
        /// Routes the call through this object's ISEntity view.
        /// </summary>
        public bool HasEffectFlag(CardEffectFlagSet flags)
        {
            return ((ISEntity)this).HasEffectFlag(flags);
        }

        /// <summary>
        /// Without a card, falls back to the shared default for that cache slot, indexed by the
        /// enum's integer value.
        /// </summary>
        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            if (scard == null)
            {
                return CardEffect.EffectCacheDefaults[(int)cacheIndex];
            }

            return scard.GetCachedValue(cacheIndex);
        }

        // The card's tags
        public HashSet<string> Tags {
            get { return SCard.Tags; }
        }

        public bool IsEphemeral
        {
            get { return scard.IsEphemeral; }
        }

        public bool IsPawn
        {
            get { return scard.IsPawn; }
        }

        /// <summary>
        /// Any negative lane, including the initial -1, counts as not alive.
        /// </summary>
        public bool IsAlive
        {
            get { return lane >= 0; }
        }

        /// <summary>
        /// Parameterless; Clone uses it and fills the fields directly, which skips setSCard and
        /// AddEntity.
        /// </summary>
        private SLaneEnchantment() { }

        /// <summary>
        /// iid must be assigned before setSCard, because setSCard stamps the card's ParentEntityIid
        /// from Iid; registration with the game comes last.
        /// </summary>
        public SLaneEnchantment(SGame sgame, IID iid, SCard scard, int teamIndex)
        {
            this.sgame = sgame;
            this.iid = iid;
            setSCard(scard);
            this.controller = teamIndex;
            sgame.AddEntity(iid, this);
        }

        /// <summary>
        /// Null-safe validity test: false for a null enchantment, otherwise the card's own
        /// validity.
        /// </summary>
        public static bool IsValid(SLaneEnchantment enchantment)
        {
            return enchantment != null && SCard.IsValid(enchantment.scard);
        }

        /// <summary>
        /// Keeps the card-to-parent link consistent: a replaced card has its ParentEntityIid reset
        /// to IID.Invalid before the new card is pointed at this enchantment.
        /// </summary>
        void setSCard(SCard value)
        {
            if (scard != null)
            {
                scard.ParentEntityIid = IID.Invalid;
            }

            scard = value;

            if (scard != null)
            {
                scard.ParentEntityIid = Iid;
            }
        }

        /// <summary>
        /// Copies the card first and returns null if that fails; the clone keeps the same iid,
        /// controller and lane, and is registered as a clone only when a target game is given. The
        /// cloned card is assigned directly, so setSCard does not run here.
        /// </summary>
        public SLaneEnchantment Clone(SGame sgame)
        {
            SCard cscard = scard.Clone(sgame);

            if (!XDebug.Verify(cscard != null, default(ParamGuard)))
            {
                return null;
            }

            SLaneEnchantment clone = new SLaneEnchantment();

            clone.sgame = sgame;
            clone.iid = iid;
            clone.scard = cscard;
            clone.controller = this.controller;
            clone.lane = lane;

            if (sgame != null)
            {
                sgame.AddEntityClone(this.iid, clone);
            }

            return clone;
        }

        /// <summary>
        /// Folds fields in a fixed order: iid unless IgnoreIid is set, then the card, then
        /// controller truncated to a byte, then lane as uint, so the initial lane -1 contributes
        /// 0xFFFFFFFF. Print keeps this order to reach the same value.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
            {
                crc = CRC32.Add((uint)iid, crc);
            }

            crc = scard.Checksum(crc, checksumFlags);

            crc = CRC32.Add((byte)controller, crc);

            crc = CRC32.Add((uint)lane, crc);

            return crc;
        }

        /// <summary>
        /// Mirrors Checksum step by step; each assignment inside the format arguments updates crc
        /// before its line is appended, so every printed hex value is the running checksum after
        /// that field.
        /// </summary>
        public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
        {
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
            {
                strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)iid, crc = CRC32.Add((uint)iid, crc));
            }

            crc = scard.Print(strb, crc, checksumFlags);

            strb.AppendFormat("controller: {0} [{1:x}]\n", controller, crc = CRC32.Add((byte)controller, crc));

            strb.AppendFormat("lane: {0} [{1:x}]\n", lane, crc = CRC32.Add((uint)lane, crc));

            return crc;
        }

        /// <summary>
        /// Every value the deferred callback needs is read into locals now and the abilities are
        /// cloned, so the presentation sees this moment's state rather than whatever the simulation
        /// holds when the sequence runs.
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            int playerIndex = GetPlayerIdx(sgame);

            IID cardIid = SCard.Iid;
            CardData cardData = SCard.CardData;
            IID enchantmentIid = Iid;
            int lane = Lane;
            CardFlags cardFlags = SCard.Flags;
            SAbilities laneAbilities = Abilities.Clone();
            BurnState burnState = SCard.BurnState;
            uint revealed = SCard.revealed;
            uint revealedStealth = SCard.revealedStealth;

            // Deferred visual build: create and initialise a card view, mark it in play but
            // inactive, register it with the card tracker, attach it to the player's lane, then
            // overwrite its abilities with the snapshot.
            presentation.Sequence(enchantmentIid, 0, delegate {
                Player player = GameController.GetPlayer(playerIndex);
                Card card = Card.Instantiate(cardData);

                if (XDebug.Verify(player != null && card != null, default(ParamGuard)))
                {
                    card.Init(cardIid, cardData, burnState, playerIndex, cardFlags, revealed, revealedStealth, false, true);
                    card.SetState(CardState.InPlay);
                    card.SetActive(false);

                    GameController.TrackCard(
                        player.Index, playerIndex, card.Iid, card.CardGuid, card.BurnState,
                        card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);

                    LaneEnchantment enchantment = player.Enchant(enchantmentIid, card, player.GetLaneByIndex(lane));
                    if (XDebug.Verify(enchantment != null && enchantment.Card != null, default(ParamGuard)))
                    {
                        enchantment.Card.OverwriteAbilities(laneAbilities);
                    }
                }
            });
        }

        /// <summary>
        /// Shared notifier for ability changes: schedules the abilities-changed handling through
        /// SAbilities, and in presentation mode queues a property-channel update carrying a cloned
        /// ability set plus the added and removed condition-eval ability GUIDs for their effects.
        /// </summary>
        void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            // Takes the game from the context, not from the sgame field.
            SGame sgame = context.ActivationContext.sgame;

            SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation("LaneEnchantment.onAddOrRemoveAbilities"))
                {
                    IID laneEnchantmentIid = Iid;
                    SAbilities enchantmentAbilities = Abilities.Clone();
                    HashSet<GUID> addedConditionEvalAbilities = context.AddedConditionEvalAbilities;
                    HashSet<GUID> removedConditionEvalAbilities = context.RemovedConditionEvalAbilities;

                    presentation.Sequence(laneEnchantmentIid, PresentationChannel.Property, 0, delegate {
                        LaneEnchantment laneEnchantment = GameController.Instance.GetObject<LaneEnchantment>(laneEnchantmentIid);
                        if (XDebug.Verify(laneEnchantment != null, default(ParamGuard)))
                        {
                            if (laneEnchantment.Card != null)
                            {
                                laneEnchantment.OverwriteAbilities(enchantmentAbilities);

                                laneEnchantment.Card.OnAddOrRemoveAbilities(null);
                            }

                            CardAbilities.TryPlayConditionEvalAbilitiesFx(addedConditionEvalAbilities, laneEnchantment, true);
                            CardAbilities.TryPlayConditionEvalAbilitiesFx(removedConditionEvalAbilities, laneEnchantment, false);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Pattern shared by the ability mutators below: build a context, let the card make the
        /// change, and notify only when the card reports success; on false nothing is announced.
        /// </summary>
        public bool AddAbility(ref SActivationContext activationContext, SCardAbility ability)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.AddAbility(ability, ref context))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref context);

            return true;
        }

        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.RemoveAbility(abilityData, sourceIid, ref context))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref context);

            return true;
        }

        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.abilities.RemoveExpiredAbilities(mask, source, ref context))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref context);

            return true;
        }

        /// <summary>
        /// Overload with no specific source passes NullSEntity.Instance.
        /// </summary>
        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask)
        {
            return RemoveExpiredAbilities(ref activationContext, mask, NullSEntity.Instance);
        }

        public bool AddMovingIntoRangeAbilities(ref SActivationContext context)
        {
            AddOrRemoveAbilityContext addOrRemoveAbilityContext = new AddOrRemoveAbilityContext(ref context, this);

            if (!scard.abilities.AddMovingIntoRangeAbilities(ref addOrRemoveAbilityContext))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref addOrRemoveAbilityContext);

            return true;
        }


        /// <summary>
        /// These three return nothing; when the card's abilities report no change they return early
        /// without notifying.
        /// </summary>
        public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            onAddOrRemoveAbilities(ref context);
        }

        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            onAddOrRemoveAbilities(ref context);
        }

        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            // Sets this enchantment as the actor on the context before the sourced abilities are
            // removed.
            context.ActivationContext.sactor = this;

            if (!scard.abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            onAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Checks in order: ability alive, triggered by Activate, cost payable by this entity and
        /// by the player, and not already used this turn. Example: a once-per-turn ability with
        /// usedOnTurn 5 is refused while gs.Turn is 5 and, if the other checks pass, allowed at 6.
        /// </summary>
        public bool CanActivateAbility(SGame gs, SPlayer player, SCardAbility ability, int abilityIndex)
        {
            if (!ability.IsAlive)
            {
                return false;
            }

            if (!ability.IsTriggered(Trigger.Activate))
            {
                return false;
            }

            if (!CanPayAbilityCost(ability))
            {
                return false;
            }

            if (!player.CanPayAbilityCost(this, ability))
            {
                return false;
            }

            if (ability.OncePerTurn && ability.usedOnTurn == gs.Turn)
            {
                return false;
            }

            return true;
        }

        public bool CanPayAbilityCost(SCardAbility ability)
        {
            SCardAbilityCost cost = ability.Cost;

            return true;
        }

        /// <summary>
        /// Fires the own-turn or opponent-turn begin trigger, then removes abilities flagged to
        /// expire at the beginning of turn under the BeginPlayPhases trigger set; the return value
        /// is that removal's result.
        /// </summary>
        public bool BeginPlayPhase(SGame sgame, bool activeTurn)
        {
            if (activeTurn)
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
            }
            else
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));
            }

            SActivationContext activationContext = new SActivationContext(
                 sgame, this, TriggerSet.BeginPlayPhases, this);

            return RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
        }

        /// <summary>
        /// Same shape as BeginPlayPhase for the end of the phase, but the expiry result is
        /// discarded.
        /// </summary>
        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            if (isActiveTurn)
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndPlayPhase, this));
            }
            else
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this));
            }

            SActivationContext activationContext = new SActivationContext(
                sgame,                                                   //  sgame  :  SGame
                this,                                                    //  sactor :  ISEntity
                new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase),     //  trigger :  TriggerSet
                this                                                     //  source :  ISEntity
            );

            RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn);
        }

        /// <summary>
        /// Notifies unconditionally, unlike the public mutators, which notify only on a reported
        /// change.
        /// </summary>
        void removeInPlayAbilities(ref AddOrRemoveAbilityContext context)
        {
            scard.RemoveInPlayAbilities(ref context);

            OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Order matters: detach from the lane through the controlling player's team, strip in-play
        /// abilities, unregister the entity, then queue the visual return with abilities cloned
        /// after the strip. Always returns true.
        /// </summary>
        public bool ReturnFromPlay(SActivationContext activationContext)
        {
            activationContext.sgame.GetPlayer(GetPlayerIdx(activationContext.sgame)).Team.RemoveEnchantmentFromLane(this);

            // Always remove in-play abilities when the lane enchantment is removed from play
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);

            removeInPlayAbilities(ref context);

            activationContext.sgame.RemoveEntity(Iid);

            if (activationContext.sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation("LaneEnchantment.ReturnFromPlay"))
                {
                    IID iid = this.iid;
                    IID laneEnchantmentIid = Iid;
                    IID enchantmentCardIid = SCard.Iid;
                    SAbilities postReturnAbilities = Abilities.Clone();

                    presentation.Sequence(iid, 0f, 0, delegate {
                        LaneEnchantment laneEnchantment = GameController.Instance.GetObject<LaneEnchantment>(laneEnchantmentIid);
                        if (XDebug.Verify(laneEnchantment != null, default(ParamGuard)))
                        {
                            laneEnchantment.ReturnFromPlay(postReturnAbilities);
                        }
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Validates a loaded enchantment: card present and itself restored, iid not already
        /// registered, controller equal to the player's team, and the player's own lane at lane
        /// holding this exact object. The sgame field is set and the entity restored only after
        /// every check passes; any failure leaves it unregistered.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            if (!XDebug.Verify(scard != null, "Lane enchantment deserialization null scard", default(ParamGuard)))
            {
                return false;
            }

            // Passes the game's all-players revealed flags for both reveal arguments.
            if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
            {
                return false;
            }

            if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Lane enchantment deserialization Iid duplication", default(ParamGuard)))
            {
                return false;
            }

            if (!XDebug.Verify(controller == sgame.GetTeamIndex(splayer.Index), "Lane enchantment deserialization controller mismatch", default(ParamGuard)))
            {
                return false;
            }

            if (!XDebug.Verify(ReferenceEquals(splayer.OwnLanes.GetEnchantment(lane), this), "Lane enchantment deserialization lane mismatch", default(ParamGuard)))
            {
                return false;
            }

            this.sgame = sgame;

            sgame.RestoreEntity(Iid, this);

            return true;
        }

        /// <summary>
        /// Second phase forwards to the card and reports its result.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            if (!scard.OnAfterJsonDeserialize2Post(sgame, this))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Guards the GUID against a missing card and substitutes "(null)" for a null name.
        /// </summary>
        public override string ToString()
        {
            GUID guid = GUID.Invalid;
            if (SCard != null)
            {
                guid = SCard.Guid;
            }
            return string.Format("SLaneEnchantment({0}[{1}])@{2}", Name ?? "(null)", guid, Iid);
        }
    }
}
