/*
 * Turns a targeted creature into a different card, named by a GUID ability value, while the
 * creature entity itself stays in its lane. Activate checks the target and the new card data, then
 * snapshots the creature's health and ability list. It builds a transformation memento and fires
 * TransformBefore. It then swaps the SCard and either queues a visual swap built from copied
 * values or, during a reload populate, updates card tracking. Afterwards it re-adds the chosen
 * abilities, strips the rest from the old card, attaches the memento, removes the old card entity,
 * optionally restores health and fires TransformAfter. The constructor's KeepHealth and
 * KeepAbilities flags decide what carries over.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class TransformEffect: CardEffect {
        /// <summary>
        /// Both flags are stored in readonly fields, so each effect instance keeps one carry-over
        /// policy for its lifetime.
        /// </summary>
        public TransformEffect(bool keepHealth, bool keepAbilities) {
            KeepHealth = keepHealth;
            KeepAbilities = keepAbilities;
        }
        public override TargetFlagSet ValidTargetFlags {
            get {
                return new TargetFlagSet(TargetFlag.Creature);
            }
        }
        /// <summary>
        /// Only the target's type is checked here; the stricter checks on the card's type and lane
        /// happen in Activate.
        /// </summary>
        public override bool CanTarget(
            SActivationContext context,
            SCardAbility ability,
            int effectIndex,
            bool evaluateForTriggerScheduling) {
            return context.STarget.ActionTargetType == ActionTarget.Type.Creature;
        }
        public override ActivationResult Activate(
            ref SActivationContext context,
            SCardAbility ability,
            int effectIndex) {
            // A target that passes CanTarget but is not an SCreature yields an Error result rather
            // than an exception.
            SCreature screature = context.STarget as SCreature;
            if (screature == null) {
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid target creature");
            }
            // A dead creature is left untouched and reported as Destroyed.
            if (!screature.IsAlive) {
                return new ActivationResult(ActivationResultType.Destroyed, null);
            }
            GUID value = ability.Values[effectIndex].EvaluateGuid(ref context);
            CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(value, "TransformEffect::Activate");
            if (cardData == null) {
                return new ActivationResult(
                    ActivationResultType.Error,
                    string.Format(
                        "simulate TransformEffect: invalid transformed creature guid 0x{0:X}",
                        value.value));
            }
            // The replacement card must have the same card type as the creature's current card.
            if (cardData.type != screature.SCard.CardData.type) {
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: card transformation type mismatch.");
            }
            if (screature.lane < 0) {
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid lane index.");
            }
            // When the transformation goes ahead, this reveal result becomes Activate's final
            // return value.
            ActivationResult revealResult =
                CardEffect.InitializeAndTryRevealStealthAndPresent(
                    context.sgame,
                    context.sactor,
                    ability,
                    context.STarget,
                    null,
                    true);
            // Current health is read before the swap so that the KeepHealth step can restore it at
            // the end.
            int curHealth = screature.CurHealth;
            // This context is created before any ability is removed, so it collects every removal
            // for the single TryScheduleOnAbilitiesChanged call.
            AddOrRemoveAbilityContext addOrRemoveAbilityContext = new AddOrRemoveAbilityContext(ref context, screature);
            // This snapshot of the old card's abilities is what the carry-over loop iterates, even
            // after the SCard has been replaced.
            SCardAbility[] abilities = screature.Abilities.GetAbilities(screature.CardData);
            // Built before SetSCard so a fresh memento records the pre-transform card GUID; if a
            // memento already exists its values are reused, so in a chain A to B to C the memento
            // still holds A.
            SCardAbility memento =
                getOrCreateMemento(
                    context,
                    screature,
                    abilities,
                    ability,
                    effectIndex);
            // Fires while the old card is still attached to the creature.
            SAbilities.TriggerAbilities(
                new SActivationContext(
                    context.sgame,
                    context.sactor,
                    Trigger.TransformBefore,
                    screature));
            SCard newSCard = new SCard(context.sgame, value, screature.OwnerIndex, CardFlags.Generated, false, true);
            SCard oldSCard = screature.SCard;
            newSCard.RevealCardFaceToAllAndStealthToTeam(context.sgame);
            // The new card inherits the old card's burn state.
            newSCard.BurnState = oldSCard.BurnState;
            screature.SetSCard(context.sgame, newSCard);
            // Every value the deferred sequence needs is copied into locals now, so the visuals
            // show the state at this point and not whatever the simulation holds when the delegate
            // runs.
            if (context.sgame.IsPresentation) {
                using (Presentation presentation = new Presentation("TransformEffect")) {
                    SceneSingleton<GameController>.Instance.PendingDestruction.Add(oldSCard.Iid);
                    int owner = oldSCard.owner;
                    IID oldIid = oldSCard.iid;
                    GUID oldCardGuid = oldSCard.CardGuid;
                    BurnState oldCardBurnState = oldSCard.BurnState;
                    CardFlags oldCardFlags = oldSCard.Flags;
                    IID transformedCardIid = newSCard.Iid;
                    CardData transformedCardData = newSCard.CardData;
                    IID creatureIid = screature.Iid;
                    int attack = screature.Attack;
                    int presentedCurHealth = screature.CurHealth;
                    int maxHealth = screature.MaxHealth;
                    BurnState burnState = newSCard.BurnState;
                    CardFlags cardFlags = newSCard.Flags;
                    uint revealed = newSCard.revealed;
                    uint revealedStealth = newSCard.revealedStealth;
                    SCreature.CreatureFlags creatureFlags = screature.flags & SCreature.CreatureFlags.PresentMask;
                    Creature.PresentationFlag presentationFlags = screature.GetPresentationFlags(context.sgame);
                    ushort standardActions = screature.StandardActions;
                    ushort moveActions = screature.MoveActions;
                    // The abilities are cloned for the same reason: later changes to the
                    // simulation must not alter what is presented.
                    SAbilities creatureAbilities = screature.Abilities.Clone();
                    // After SetSCard, scard refers to the new card, so its property channel is the
                    // one being blocked.
                    presentation.Block(screature.scard.Iid, PresentationChannel.Property, 0f, 0f);
                    presentation.Sequence(creatureIid, 0f, delegate () {
                        Player player = GameController.GetPlayer(owner);
                        Creature creature = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
                        if (XDebug.Verify(creature != null && player != null)) {
                            Card card = Card.Instantiate(transformedCardData);
                            if (XDebug.Verify(card != null)) {
                                card.Init(transformedCardIid, transformedCardData, burnState, owner, cardFlags, revealed,
                                    revealedStealth, true, true);
                                card.SetState(CardState.InPlay);
                                card.SetActive(false);
                                BaseCard oldCard = creature.Card;
                                if (XDebug.Verify(oldCard != null)) {
                                    // The old card is tracked as Banished with all players' reveal
                                    // flags before its GameObject is destroyed.
                                    GameController.TrackCard(owner, owner, oldIid, oldCardGuid, oldCardBurnState,
                                        oldCardFlags, SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags,
                                        CardTracker.TrackedZone.Banished);
                                    UnityEngine.Object.Destroy(oldCard.gameObject);
                                }
                                // The new card is tracked as InPlay under the creature's current
                                // controller, which may differ from the owner.
                                GameController.TrackCard(owner, creature.Controller.Index,
                                    transformedCardIid, transformedCardData.guid,
                                    burnState, cardFlags,
                                    SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags,
                                    CardTracker.TrackedZone.InPlay);
                                creature.PresentationFlags = presentationFlags;
                                creature.SetCard(card);
                                creature.Attack = attack;
                                creature.SetHealth(presentedCurHealth, maxHealth);
                                creature.Flags = creatureFlags;
                                creature.StandardActions = standardActions;
                                creature.MoveActions = moveActions;
                                creature.OverwriteAbilities(creatureAbilities);
                                creature.SetupAttackHealthText();
                                creature.UpdateLaneLine();
                                creature.Team.UpdateCreatureActionIndicators();
                            }
                        }
                    });
                }
            } else if (context.sgame.IsPopulateOnReload) {
                // Reload populate updates only the card tracker, with no visuals, and mirrors the
                // Banished then InPlay order used in presentation.
                if (oldSCard != null) {
                    GameController.TrackCard(oldSCard.owner, oldSCard.owner, oldSCard.Iid, oldSCard.cardguid,
                        oldSCard.BurnState, oldSCard.Flags, context.sgame.AllPlayersRevealedFlags,
                        CardTracker.TrackedZone.Banished);
                }
                GameController.TrackCard(newSCard.owner, screature.GetPlayerIdx(context.sgame), newSCard.Iid, newSCard.cardguid,
                    newSCard.BurnState, newSCard.Flags, context.sgame.AllPlayersRevealedFlags,
                    CardTracker.TrackedZone.InPlay);
            }
            CardAbilityData sapModifier = MTSingleton<CardAbilityDatabase>.Instance.SapModifier;
            CardAbilityData transformationMemento = MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento;
            // Base abilities are never carried over. A non-base ability other than the memento is
            // re-added if KeepAbilities is set, or if it expires when its source leaves and that
            // source is some other entity. Otherwise only the sap modifier is kept, and only under
            // KeepHealth. Any ability that was not carried and has the AbilitySource flag is
            // removed from the old card.
            for (int i = 0; i < abilities.Length; i++) {
                bool carriedOver = false;
                SCardAbility scardAbility = abilities[i];
                // The old memento is skipped because a new one, reusing its values, is added after
                // the loop.
                if (scardAbility.IsNonBase && scardAbility.Data != transformationMemento) {
                    if (this.KeepAbilities || (scardAbility.ExpiresWhenSourceLeaves && scardAbility.Source != screature.Iid)) {
                        screature.AddAbility(ref context, scardAbility);
                        carriedOver = true;
                    } else {
                        if (this.KeepHealth && abilities[i].Data == sapModifier) {
                            screature.AddAbility(ref context, scardAbility);
                            carriedOver = true;
                        }
                    }
                }
                if (!carriedOver && (scardAbility.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0) {
                    oldSCard.Abilities.RemoveAbility(oldSCard.CardData, scardAbility, ref addOrRemoveAbilityContext);
                }
            }
            // The memento is null when the verification in getOrCreateMemento failed; the
            // transformation still completes without it.
            if (memento != null) {
                screature.AddAbility(ref context, memento);
            }
            // Called once, after all additions and removals, with the context that gathered them.
            SAbilities.TryScheduleOnAbilitiesChanged(ref addOrRemoveAbilityContext, screature);
            // The old card entity is removed only after its abilities have been stripped.
            context.sgame.RemoveEntity(oldSCard.Iid);
            // Base and temporary health are cleared and then incremented by the health captured
            // before the swap, so the creature keeps its pre-transform current health instead of
            // taking the new card's.
            if (this.KeepHealth) {
                screature.BaseHealth = 0;
                screature.TemporaryHealth = 0;
                screature.HealthIncrementBaseTemporary(context.sgame, curHealth);
                screature.SequenceHealthUpdate(context.sgame, false);
            }
            // Unlike TransformBefore, this trigger carries the activating context's ValueStore.
            SAbilities.TriggerAbilities(
                new SActivationContext(
                    context.sgame,
                    context.sactor,
                    Trigger.TransformAfter,
                    screature,
                    context.ValueStore));
            return revealResult;
        }
        /// <summary>
        /// Looks through the pre-transform abilities for the first memento and passes its values
        /// on, or passes null when none is found. Returns null if the memento data is missing or
        /// the target has no card.
        /// </summary>
        private SCardAbility getOrCreateMemento(
            SActivationContext context,
            SCreature target,
            SCardAbility[] oldAbilities,
            SCardAbility ability,
            int effectIndex) {
            SCardAbility result;
            if (!XDebug.Verify(MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento != null && target != null && target.HasCard)) {
                result = null;
            } else {
                AbilityValue[] values = null;
                CardAbilityData transformationMemento = MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento;
                if (oldAbilities != null) {
                    foreach (SCardAbility scardAbility in oldAbilities) {
                        if (scardAbility.Data == transformationMemento) {
                            values = scardAbility.Values;
                            break;
                        }
                    }
                }
                result = setupTransformMementoAbility(context, target, ability, effectIndex, values);
            }
            return result;
        }
        /// <summary>
        /// Builds the memento as a persistent, unsilenceable, non-base ability whose source is the
        /// acting entity. When no values are given, it allocates four slots and fills only slot 0,
        /// with the target's current card GUID.
        /// </summary>
        private SCardAbility setupTransformMementoAbility(
            SActivationContext context,
            SCreature target,
            SCardAbility ability,
            int effectIndex,
            AbilityValue[] values) {
            SCardAbility result;
            if (!XDebug.Verify(MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento != null && target != null && target.HasCard)) {
                result = null;
            } else {
                CardAbilityData transformationMemento = MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento;
                SCardAbility.Flags flags = SCardAbility.Flags.PersistOutOfPlay | SCardAbility.Flags.Unsilenceable |
                                  SCardAbility.Flags.NonBaseAbility;
                if (values == null) {
                    values = new AbilityValue[4];
                    // The GUID is stored as a long; because this runs before SetSCard, it is the
                    // card being replaced.
                    values[0] = new AbilityValue((long)target.SCard.CardGuid.value);
                }
                result = new SCardAbility(
                    transformationMemento,
                    ability.CardGuid,
                    null,
                    flags,
                    values,
                    context.sactor.Iid,
                    context.sgame.GenerateAbilityIid(flags, ability.Iid),
                    context.sgame.AllPlayersRevealedFlags);
            }
            return result;
        }

        /// <summary>
        /// When set, the pre-transform current health and the sap modifier survive the
        /// transformation.
        /// </summary>
        private readonly bool KeepHealth;

        /// <summary>
        /// When set, every non-base ability except the old memento is moved onto the transformed
        /// creature.
        /// </summary>
        private readonly bool KeepAbilities;
    }
}
