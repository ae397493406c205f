using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class TransformEffect: CardEffect {
        public TransformEffect(bool keepHealth, bool keepAbilities) {
            KeepHealth = keepHealth;
            KeepAbilities = keepAbilities;
        }
        public override TargetFlagSet ValidTargetFlags {
            get {
                return new TargetFlagSet(TargetFlag.Creature);
            }
        }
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
            SCreature screature = context.STarget as SCreature;
            bool flag = screature == null;
            if (flag) {
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid target creature");
            }
            bool flag2 = !screature.IsAlive;
            if (flag2) {
                // A dead target is reported as destroyed instead of as an error.
                return new ActivationResult(ActivationResultType.Destroyed, null);
            }
            GUID value = ability.Values[effectIndex].EvaluateGuid(ref context);
            CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(value, "TransformEffect::Activate");
            bool flag3 = cardData == null;
            if (flag3) {
                return new ActivationResult(
                    ActivationResultType.Error,
                    string.Format(
                        "simulate TransformEffect: invalid transformed creature guid 0x{0:X}",
                        value.value));
            }
            // The new card must be the same type as the old one, so a creature can only become
            // another creature.
            bool flag4 = cardData.type != screature.SCard.CardData.type;
            if (flag4) {
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: card transformation type mismatch.");
            }
            bool flag5 = screature.lane < 0;
            if (flag5) {
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid lane index.");
            }
            ActivationResult initializeAndTryRevealStealthAndPresent =
                CardEffect.InitializeAndTryRevealStealthAndPresent(
                    context.sgame,
                    context.sactor,
                    ability,
                    context.STarget,
                    null,
                    true);
            // Health is read before the card is swapped, because SetSCard and the ability changes
            // can alter it, and KeepHealth restores this value later.
            int curHealth = screature.CurHealth;
            AddOrRemoveAbilityContext addOrRemoveAbilityContext = new AddOrRemoveAbilityContext(ref context, screature);
            SCardAbility[] abilities = screature.Abilities.GetAbilities(screature.CardData);
            // The memento is built while the old card is still attached, so it captures that
            // card's guid before SetSCard replaces it.
            SCardAbility orCreateMemento =
                getOrCreateMemento(
                    context,
                    screature,
                    abilities,
                    ability,
                    effectIndex);
            // TransformBefore fires while the creature still carries its old card.
            SAbilities.TriggerAbilities(
                new SActivationContext(
                    context.sgame,
                    context.sactor,
                    Trigger.TransformBefore,
                    screature));
            // The new card is generated for the creature's owner, and it keeps the old card's burn
            // state.
            SCard scard = new SCard(context.sgame, value, screature.OwnerIndex, CardFlags.Generated, false, true);
            SCard scard2 = screature.SCard;
            scard.RevealCardFaceToAllAndStealthToTeam(context.sgame);
            scard.BurnState = scard2.BurnState;
            screature.SetSCard(context.sgame, scard);
            bool isPresentation = context.sgame.IsPresentation;
            if (isPresentation) {
                using (Presentation presentation = new Presentation("TransformEffect")) {
                    // The old card's view is marked for destruction now, because the sequenced
                    // delegate destroys its game object later.
                    SceneSingleton<GameController>.Instance.PendingDestruction.Add(scard2.Iid);
                    // Every value the presentation needs is captured here, because the delegate
                    // runs after the simulation has moved on and the state could be different by
                    // then.
                    int owner = scard2.owner;
                    IID oldIid = scard2.iid;
                    GUID oldCardGuid = scard2.CardGuid;
                    BurnState oldCardBurnState = scard2.BurnState;
                    CardFlags oldCardFlags = scard2.Flags;
                    IID transformedCardIid = scard.Iid;
                    CardData transformedCardData = scard.CardData;
                    IID creatureIid = screature.Iid;
                    int attack = screature.Attack;
                    int presentedCurHealth = screature.CurHealth;
                    int maxHealth = screature.MaxHealth;
                    BurnState burnState = scard.BurnState;
                    CardFlags cardFlags = scard.Flags;
                    uint revealed = scard.revealed;
                    uint revealedStealth = scard.revealedStealth;
                    SCreature.CreatureFlags creatureFlags = screature.flags & SCreature.CreatureFlags.PresentMask;
                    Creature.PresentationFlag presentationFlags = screature.GetPresentationFlags(context.sgame);
                    ushort standardActions = screature.StandardActions;
                    ushort moveActions = screature.MoveActions;
                    SAbilities creatureAbilities = screature.Abilities.Clone();
                    // The old card's property channel is blocked so that no other update can show
                    // it while the swap is being presented.
                    presentation.Block(screature.scard.Iid, PresentationChannel.Property, 0f, 0f);
                    presentation.Sequence(creatureIid, 0f, delegate () {
                        Player player = GameController.GetPlayer(owner);
                        Creature creature = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
                        bool hasCreatureAndPlayer = creature != null && player != null;
                        if (XDebug.Verify(hasCreatureAndPlayer)) {
                            Card card = Card.Instantiate(transformedCardData);
                            bool hasCard = card != null;
                            if (XDebug.Verify(hasCard)) {
                                card.Init(transformedCardIid, transformedCardData, burnState, owner, cardFlags, revealed,
                                    revealedStealth, true, true);
                                card.SetState(CardState.InPlay);
                                card.SetActive(false);
                                BaseCard oldCard = creature.Card;
                                bool hasOldCard = oldCard != null;
                                if (XDebug.Verify(hasOldCard)) {
                                    // The old card is tracked as banished, and the new card as in
                                    // play under the creature's current controller, which can
                                    // differ from its owner.
                                    GameController.TrackCard(owner, owner, oldIid, oldCardGuid, oldCardBurnState,
                                        oldCardFlags, SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags,
                                        CardTracker.TrackedZone.Banished);
                                    UnityEngine.Object.Destroy(oldCard.gameObject);
                                }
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
                bool flag7 = scard2 != null;
                if (flag7) {
                    GameController.TrackCard(scard2.owner, scard2.owner, scard2.Iid, scard2.cardguid,
                        scard2.BurnState, scard2.Flags, context.sgame.AllPlayersRevealedFlags,
                        CardTracker.TrackedZone.Banished);
                }
                // The controller index comes from the creature, not from the card's owner.
                GameController.TrackCard(scard.owner, screature.GetPlayerIdx(context.sgame), scard.Iid, scard.cardguid,
                    scard.BurnState, scard.Flags, context.sgame.AllPlayersRevealedFlags,
                    CardTracker.TrackedZone.InPlay);
            }
            CardAbilityData sapModifier = MTSingleton<CardAbilityDatabase>.Instance.SapModifier;
            CardAbilityData transformationMemento = MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento;
            for (int i = 0; i < abilities.Length; i++) {
                // Only non-base abilities are carried over; the existing transformation memento is
                // skipped here because a single merged memento is added after the loop.
                bool flag10 = false;
                SCardAbility scardAbility = abilities[i];
                bool flag11 = scardAbility.IsNonBase && scardAbility.Data != transformationMemento;
                if (flag11) {
                    // When KeepAbilities is off, an ability granted by another source that expires
                    // when that source leaves still stays on the creature, since its own source
                    // handles its removal.
                    bool flag12 = this.KeepAbilities || (scardAbility.ExpiresWhenSourceLeaves && scardAbility.Source != screature.Iid);
                    if (flag12) {
                        screature.AddAbility(ref context, scardAbility);
                        flag10 = true;
                    } else {
                        // With KeepHealth, the sap modifier is kept so that the health it changed
                        // stays consistent with the health restored below.
                        bool flag13 = this.KeepHealth && abilities[i].Data == sapModifier;
                        if (flag13) {
                            screature.AddAbility(ref context, scardAbility);
                            flag10 = true;
                        }
                    }
                }
                // An ability that this creature's old card was the source of, and that is not
                // carried over, is removed from the old card before that card leaves the game.
                bool flag14 = !flag10 && (scardAbility.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0;
                if (flag14) {
                    scard2.Abilities.RemoveAbility(scard2.CardData, scardAbility, ref addOrRemoveAbilityContext);
                }
            }
            bool flag15 = orCreateMemento != null;
            if (flag15) {
                screature.AddAbility(ref context, orCreateMemento);
            }
            // The ability-change notification is scheduled only once, after every add and remove
            // has been made.
            SAbilities.TryScheduleOnAbilitiesChanged(ref addOrRemoveAbilityContext, screature);
            // The old card entity is removed after its abilities have been stripped, because
            // RemoveAbility still reads it.
            context.sgame.RemoveEntity(scard2.Iid);
            bool keepHealth = this.KeepHealth;
            if (keepHealth) {
                // Base and temporary health are cleared and the saved health is added back, so
                // current health ends at the old value. For example, 3 of 5 health becomes 3
                // health on a card whose printed health is 7.
                screature.BaseHealth = 0;
                screature.TemporaryHealth = 0;
                screature.HealthIncrementBaseTemporary(context.sgame, curHealth);
                screature.SequenceHealthUpdate(context.sgame, false);
            }
            // TransformAfter passes the value store along, so triggers can read values from this
            // activation.
            SAbilities.TriggerAbilities(
                new SActivationContext(
                    context.sgame,
                    context.sactor,
                    Trigger.TransformAfter,
                    screature,
                    context.ValueStore));
            // The result from reveal and present is returned, so the caller sees that outcome and
            // not the success of the swap itself.
            return initializeAndTryRevealStealthAndPresent;
        }
        private SCardAbility getOrCreateMemento(
            SActivationContext context,
            SCreature target,
            SCardAbility[] oldAbilities,
            SCardAbility ability,
            int effectIndex) {
            // If the memento data, the target or its card is missing, null is returned, and no
            // memento is added.
            bool flag = !XDebug.Verify(MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento != null && target != null && target.HasCard);
            SCardAbility result;
            if (flag) {
                result = null;
            } else {
                AbilityValue[] values = null;
                CardAbilityData transformationMemento = MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento;
                // If the creature was already transformed, the existing memento's values are
                // reused, so the memento keeps recording the first card rather than the previous
                // transformed one.
                bool flag2 = oldAbilities != null;
                if (flag2) {
                    foreach (SCardAbility scardAbility in oldAbilities) {
                        bool flag3 = scardAbility.Data == transformationMemento;
                        if (flag3) {
                            values = scardAbility.Values;
                            break;
                        }
                    }
                }
                result = setupTransformMementoAbility(context, target, ability, effectIndex, values);
            }
            return result;
        }
        private SCardAbility setupTransformMementoAbility(
            SActivationContext context,
            SCreature target,
            SCardAbility ability,
            int effectIndex,
            AbilityValue[] values) {
            bool flag = !XDebug.Verify(MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento != null && target != null && target.HasCard);
            SCardAbility result;
            if (flag) {
                result = null;
            } else {
                CardAbilityData transformationMemento = MTSingleton<CardAbilityDatabase>.Instance.TransformationMemento;
                // The memento must persist out of play and cannot be silenced, so the record of
                // the earlier card outlives silencing and leaving play.
                SCardAbility.Flags flags = SCardAbility.Flags.PersistOutOfPlay | SCardAbility.Flags.Unsilenceable |
                                  SCardAbility.Flags.NonBaseAbility;
                // The memento is built from scratch only on the first transformation; slot 0 holds
                // the guid of the card being replaced, and the other three slots stay unset.
                bool flag2 = values == null;
                if (flag2) {
                    values = new AbilityValue[4];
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

        private readonly bool KeepHealth;

        private readonly bool KeepAbilities;
    }
}
