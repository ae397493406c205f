/*
 * Places a generated card, chosen by a GUID from the ability's value, into one player-modifier
 * slot of a player, either as a dry run for targeting checks or for real. CanTarget and Activate
 * both go through InternalActivate, which checks the slot, the player, the GUID and the card data
 * and returns an error before any state changes. Only when perform is true does it create the
 * SCard and SPlayerModifier, handling an already occupied slot by stacking a same-card modifier or
 * destroying a different one. In presentation mode it then queues the visual steps that build the
 * card view, attach it to the slot and play the awaken effect.
 */
using UnityEngine;

using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    internal class GrantPlayerModifier : CardEffect
    {
        /// <summary>
        /// Only player-modifier slots are valid targets, for a player of any relation.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.PlayerModifierSlot; } }

        /// <summary>
        /// Runs the whole activation path with perform false, so a slot is targetable exactly when
        /// a real activation would return no error.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate(ref context, ability, effectIndex, perform: false).Error == null;
        }

        /// <summary>
        /// Shared by CanTarget and Activate. Every validation return comes before the perform
        /// block, so a dry run and a real run reject the same inputs.
        /// </summary>
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            SPlayerModifierSlot sslot = context.STarget as SPlayerModifierSlot;
            if (sslot == null) return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot");
            SPlayer splayer = context.sgame.GetPlayer(sslot.GetPlayerIdx(context.sgame));
            if (splayer == null) return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid player");

            // The index must lie in [0, PlayerModifiersMax); with a maximum of 3, only 0, 1 and 2
            // pass.
            if (sslot.SlotIndex < 0 || sslot.SlotIndex >= splayer.PlayerModifiersMax)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot index");

            // The effect's value at effectIndex is evaluated as a GUID naming the card data of the
            // modifier to grant.
            GUID playerModifierGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
            if (!playerModifierGuid.IsValid)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid player modifier guid");

            CardData playerModifierData = MTSingleton<CardDatabase>.Instance.GetCardData(playerModifierGuid);
            if (playerModifierData == null)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: unknown player modifier");

            int slotIndex = sslot.SlotIndex;
            // For StackingArtifact cards the same card may only sit in the targeted slot. The loop
            // skips nulls and other cards, accepts the first match if it is in this slot, and
            // errors if it is in any other slot.
            bool replaceExistingIfSameCardAndAllowed = playerModifierData.EffectFlags.HasFlags(CardEffectFlag.StackingArtifact);
            if (replaceExistingIfSameCardAndAllowed)
            {
                foreach (var existingPlayerMod in splayer.PlayerModifiers)
                {
                    if (existingPlayerMod == null || existingPlayerMod.CardData != playerModifierData) continue;
                    if (existingPlayerMod.SlotIndex == slotIndex) break;
                    else return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot");
                }
            }

            if (slotIndex >= 0 && sslot.SlotIndex != slotIndex)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: unexpected slot");

            // The result is built before the perform block, so stealth-reveal information is
            // carried in both dry and real runs.
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
            if (perform)
            {
                // The modifier is backed by a new generated card owned by the slot's player, made
                // unburnable and revealed with RevealAll.
                var scard = new SCard(context.sgame, playerModifierGuid, splayer.Index, CardFlags.Generated, allowInvalidCardGUID: false, addToGame: true);
                scard.BurnState = BurnState.Unburnable;
                scard.RevealAll(context.sgame);
                SPlayerModifier newPlayerModifier = null;
                List<SPlayerModifier.PlayerModifierToDestroy> playerModsToDestroy = null;
                bool isFree = false;
                // The occupant is kept outside the branches because the presentation code later
                // checks it to decide whether to sequence its destruction.
                SPlayerModifier existingPlayerModifier = splayer.GetPlayerModifier(slotIndex);
                if (existingPlayerModifier != null)
                {
                    // Stacking only applies when the occupant has the same card GUID. The flag is
                    // narrowed here and read again in presentation to tell the two branches apart.
                    replaceExistingIfSameCardAndAllowed = replaceExistingIfSameCardAndAllowed && existingPlayerModifier.CardGuid == playerModifierData.guid;
                    if (replaceExistingIfSameCardAndAllowed)
                    {
                        // swap effects
                        newPlayerModifier = new SPlayerModifier(context.sgame, scard, slotIndex);
                        // The old modifier is not destroyed but becomes the new one's SubEntity.
                        // Its slot entry is cleared before the new modifier is installed, and
                        // HasAction is copied so stacking keeps the slot's action state.
                        newPlayerModifier.SubEntity = existingPlayerModifier;
                        splayer.PlayerModifiers[slotIndex] = null;
                        splayer.SetPlayerModifier(context.sgame, newPlayerModifier, slotIndex);

                        newPlayerModifier.HasAction = existingPlayerModifier.HasAction;
                    }
                    else
                    {
                        // new effect will be in same slot, but not same card, destroy old effect, then use new effect in open slot if any
                        if (existingPlayerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier)
                            isFree = true;
                        // isFree is set when the occupant's action target type is not
                        // PlayerModifier. playerModsToDestroy collects what was destroyed for the
                        // presentation sequence, and any error aborts activation.
                        string err = GameSimulator.SimulateDestroyPlayerModifier(context.sgame, existingPlayerModifier, isFree, true, ref playerModsToDestroy);
                        if (err != null) return new ActivationResult(ActivationResultType.Error, err);

                        // After the destroy, the new modifier goes to whatever slot
                        // GetOpenPlayerModifierSlotIndex returns, which can differ from the
                        // targeted slot.
                        slotIndex = splayer.GetOpenPlayerModifierSlotIndex();
                    }
                }
                // Reached when the slot was empty or its occupant was destroyed above.
                if (newPlayerModifier == null)
                {
                    newPlayerModifier = new SPlayerModifier(context.sgame, scard, slotIndex);
                    splayer.SetPlayerModifier(context.sgame, newPlayerModifier, slotIndex);
                }

                // Presentation steps are queued only when the game is in presentation mode. The
                // ids, flags and reveal masks are copied into locals so the deferred callbacks use
                // the values from this point.
                using (var pres = Presentation.Build(context.sgame, "GrantArtifact.InternalActivate"))
                {
                    if (context.sgame.IsPresentation)
                    {
                        var playerModIid = newPlayerModifier.Iid;
                        var cardIid = scard.Iid;
                        int playerIndex = splayer.Index;
                        BurnState burnState = scard.BurnState;
                        var flags = scard.Flags;
                        uint revealed = scard.revealed, revealedStealth = scard.revealedStealth;

                        // Only in the destroy branch: the old modifier's removal is sequenced
                        // alongside the new one's creation.
                        if (existingPlayerModifier != null && !replaceExistingIfSameCardAndAllowed)
                        {
                            // destroy existing (in current slot) at same time as creating new (in new slot)
                            PlayerModifier.SequenceDestroyPlayerModifier(context.sgame, playerIndex, playerModsToDestroy, isFree, pres);
                        }

                        // Both visual steps use the same 0.1-second delay on all channels, keyed
                        // on the card and modifier ids.
                        float delay = 0.1f;
                        pres.Block(cardIid, PresentationChannel.All, 0, delay);
                        // Builds the card view: a path-card prefab when UsePathCard is set,
                        // otherwise a regular Card initialised with burn state and reveal masks.
                        // The view is set in play, deactivated and set up, and each failed Verify
                        // ends the callback early.
                        pres.Sequence(playerModIid, PresentationChannel.All, 0, delay, () =>
                        {
                            bool valid = SceneSingleton<GameController>.Instance.Players.IsValidIdx(playerIndex);
                            if (!XDebug.Verify(valid)) return;

                            Player player = GameController.GetPlayer(playerIndex);
                            if (!XDebug.Verify(player != null)) return;
                            if (!XDebug.Verify(player.GetPlayerModifierSlot(sslot.SlotIndex) != null)) return;

                            BaseCard card;
                            if (playerModifierData.UsePathCard)
                            {
                                card = PathCard.Instantiate();
                                if (XDebug.Verify(card != null))
                                {
                                    card.Init(cardIid, playerModifierData, playerIndex, flags, true);
                                }
                            }
                            else
                            {
                                Card newCard = Card.Instantiate(playerModifierData);
                                card = newCard;
                                if (XDebug.Verify(newCard != null))
                                {
                                    newCard.Init(cardIid, playerModifierData, burnState, playerIndex, flags, revealed, revealedStealth, false, true);
                                }
                            }
                            if (XDebug.Verify(card != null))
                            {
                                card.SetState(CardState.InPlay);
                                card.SetActive(false);
                                card.Setup();
                            }
                        });

                        // Attaches the modifier view to the slot index actually used, which after
                        // a destroy may be the open slot.
                        PlayerModifier.SequenceAddPlayerModifier(playerModIid, cardIid, splayer, slotIndex, pres);

                        pres.Block(cardIid, PresentationChannel.All, 0, delay);
                        // Plays the card's AwakenFx on the modifier once both objects can be found
                        // by iid.
                        pres.Sequence(playerModIid, 0, () =>
                        {
                            var card = BrisaTec.Util.SceneSingleton<GameController>.Instance.GetObject <BaseCard>(cardIid);
                            var playerModifier = BrisaTec.Util.SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>(playerModIid);
                            if (XDebug.Verify(card != null && playerModifier != null))
                                FxUtil.Play(card.CardData.AwakenFx, playerModifier);
                        });
                    }
                }
            }
            // Success is set in dry and real runs alike once every check above has passed.
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Real activation, the same path as CanTarget with perform true.
        /// </summary>
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, perform: true);
        }

    }
}
