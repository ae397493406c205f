/*
 * Brings a dead creature back onto the field, in the destination lane of the activation context. A
 * shared check requires a dead, controllable creature whose card has none of the secondary
 * ability's tags, and an empty lane on the context's team. Activate then takes the card out of the
 * acting player's graveyard and builds a new creature with a fresh IID in that lane. After that it
 * queues the view update, applies the secondary effect and the EnterPlay triggers, and schedules
 * FinalizeEnterPlay.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ReanimateEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => new TargetFlagSet(TargetFlag.Lane);

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            var canTarget = false;
            // The passed effect index is ignored: every Reanimate entry in the ability is checked,
            // and one passing entry is enough.
            for (var i = 0; i < ability.Data.effects.Length; ++i)
            {
                if (ability.Data.effects[i].effectType == CardEffect.Type.Reanimate)
                {
                    if (canTargetInternal(context, ability, i, out _).Error == null)
                    {
                        canTarget = true;
                    }
                }
            }
            return canTarget;
        }
        
        /// <summary>
        /// Returns Success when reanimation can happen and reports the lane through lane, which is
        /// set to -1 only when there is no acting player. The result types separate outcomes: Error
        /// for bad input, Destroyed when the card is gone or marked for banish, CantTarget for a
        /// living, tag-excluded or uncontrollable creature, and Blocked for an occupied lane.
        /// </summary>
        private ActivationResult canTargetInternal(SActivationContext context, SCardAbility ability, int effectIndex, out int lane)
        {
            var sactingPlayer = context.ActingPlayer;
            if (sactingPlayer == null)
            {
                lane = -1;
                return new ActivationResult(ActivationResultType.Error, $"{nameof(ReanimateEffect)}: null acting player");
            }
            
            // The destination comes from the context's dstLane, not from the target.
            lane = context.dstLane;
            if (context.STarget.ActionTargetType == ActionTarget.Type.Creature)
            {
                // destination lane must be a valid lane index
                if (lane < 0)
                {
                    return new ActivationResult(ActivationResultType.Error, $"{nameof(ReanimateEffect)}: target lane was invalid");
                }

                // destination lane must not be occupied by a creature
                var sduelingTargetCreature = context.STarget as SCreature;
                if (!XDebug.Verify(sduelingTargetCreature != null))
                {
                    return new ActivationResult(ActivationResultType.Error, $"{nameof(ReanimateEffect)}: unable to resolve target to creature");
                }
                if(!sduelingTargetCreature.HasCard || sduelingTargetCreature.IsMarkedForBanish)
                {
                    return new ActivationResult(ActivationResultType.Destroyed);
                }
                if(sduelingTargetCreature.IsAlive)
                {
                    // never able to reanimate a creature that hasn't died
                    return new ActivationResult(ActivationResultType.CantTarget);
                }
                // A card carrying any tag of the secondary ability cannot be reanimated. Having no
                // secondary ability, or no tags, means nothing is excluded.
                var secondaryAbility = ability.Data.effects[effectIndex].SecondaryAbility;
                if (secondaryAbility != null)
                {
                    var abilityTags = secondaryAbility.abilityTags;
                    if(abilityTags != null)
                    {
                        var targetTags = sduelingTargetCreature.SCard.Tags;
                        foreach (var abilityTag in abilityTags)
                        {
                            if (targetTags.Contains(abilityTag))
                            {
                                return new ActivationResult(ActivationResultType.CantTarget);
                            }
                        }
                    }
                }

                if (!sduelingTargetCreature.CanBeControlledBy(context.sgame, sactingPlayer.Index))
                {
                    return new ActivationResult(ActivationResultType.CantTarget);
                }
                
                // Occupancy is checked on the context's team. For example, dstLane 2 with a
                // creature already in lane 2 gives Blocked.
                var steam = context.Team;
                var sduelingCreature = steam.GetCreatureFromLane(lane);
                if (sduelingCreature != null)
                {
                    return new ActivationResult(ActivationResultType.Blocked);
                }
            }
            else
            {
                return new ActivationResult(ActivationResultType.Error, $"{nameof(ReanimateEffect)}: invalid target type");
            }
            
            return new ActivationResult(ActivationResultType.Success);
        }

        /// <summary>Tries to perform Reanimate effect.</summary>
        /// <param name="context">Effect context.</param>
        /// <param name="ability">The ability.</param>
        /// <returns>Returns the activation result; its error is set if failed to perform.</returns>
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            // The shared check runs again at activation time. The checks below repeat parts of it
            // and also reject a creature flagged Destroyed.
            var resanimateTargetCheck = canTargetInternal(context, ability, effectIndex, out int lane);
            if (resanimateTargetCheck.Error != null)
            {
                return resanimateTargetCheck;
            }
            
            var sactingPlayer = context.ActingPlayer;
            if (sactingPlayer == null)
            {
                return new ActivationResult(ActivationResultType.Error, $"{nameof(ReanimateEffect)}: null acting player");
            }
            
            var steam = context.Team;
            
            // get target to reanimate
            var sduelingCreature = context.STarget as SCreature;
            if (sduelingCreature == null)
            {
                return new ActivationResult(ActivationResultType.Error, $"{nameof(ReanimateEffect)}: target is null");
            }
            if(!sduelingCreature.HasCard || sduelingCreature.Destroyed || sduelingCreature.IsAlive || sduelingCreature.IsMarkedForBanish)
            {
                if (context.sgame.IsPresentation)
                {
                    XDebug.Log($"{nameof(ReanimateEffect)} failed to activate on {sduelingCreature} because creature is destroyed ({sduelingCreature.Destroyed}) or alive ({sduelingCreature.IsAlive}).");
                }
                return new ActivationResult(ActivationResultType.Destroyed);
            }
            var scard = sduelingCreature.SCard;

            if (steam.GetCreatureFromLane(lane) != null)
            {
                if (context.sgame.IsPresentation)
                {
                    XDebug.Log($"{nameof(ReanimateEffect)} failed to activate on {sduelingCreature} because lane is occupied by {steam.GetCreatureFromLane(lane)}.");
                }
                return new ActivationResult(ActivationResultType.Blocked);
            }

            // Reveal and presentation are always performed here, and this result is the one marked
            // Success at the end.
            var result = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget,null, true);

            // Remove SCard from graveyard and place onto field
            var splr = sactingPlayer;
            // The card leaves the acting player's graveyard and the dead creature releases it
            // before the card is reused. The graveyard belongs to the acting player, while the
            // lane belongs to the context's team.
            splr.Graveyard.Remove(context.sgame, scard);
            sduelingCreature.FinalizeRemoveCard(context.sgame);

            // Reveal this card to all players
            scard.RevealAll(context.sgame);
            
            // Trigger pre-enter effects
            string errMsg = SAbilities.TriggerAbilities(
                    new SActivationContext(context.sgame, scard, Trigger.PreEnterPlay, scard, context.srcLane, context.dstLane));
            // PreEnterPlay runs with the card as both actor and target, before the new creature
            // exists. An error message from it is returned as an Error result.
            if(errMsg != null)
            {
                return new ActivationResult(ActivationResultType.Error, $"simulate reanimate effect: invalid PreEnterPlay TriggerAbilities action: {errMsg}");
            }
            
            // Net new creatres get a unique iid now so we don't confuse with previous died creature that was re-used.
            var newIid = context.sgame.GenerateIID();
            // The new creature is bound to the context's team and flagged as entering play.
            var screature = new SCreature(context.sgame, newIid, scard, steam.TeamIndex);
            screature.IsEnteringPlay = true;

            // Update player count stats
            splr.CreaturesCreatedThisTurnCount++;
            
            // Add to the board
            steam.AddCreatureToLane(screature, lane);

            if (context.sgame.IsPresentation)
            {
                using (var presentation = new Presentation("Reanimiate"))
                {
                    // View values are snapshotted here, before the secondary effect and the
                    // EnterPlay triggers run, so the view creature starts with these stats. Flags
                    // are masked to those meant for presentation.
                    var playerIndex = splr.Index;
                    var teamIndex = steam.TeamIndex;
                    var oldIid = sduelingCreature.Iid;
                    var cardIid = scard.Iid;
                    var creatureLane = lane;
                    var laneLine = screature.GetLaneLine();
                    var attack = screature.Attack;
                    var curHealth = screature.CurHealth;
                    var maxHealth = screature.MaxHealth;
                    var revealed = screature.Revealed;
                    var revealedStealth = screature.RevealedStealth;
                    var isRevealedToOpposingTeam = SPlayer.IsRevealedToOpposingTeam(context.sgame, revealedStealth, playerIndex);
                    var flags = screature.flags & SCreature.CreatureFlags.PresentMask;
                    var presentationFlags = screature.GetPresentationFlags(context.sgame);
                    var standardActions = screature.StandardActions;
                    var moveActions = screature.MoveActions;
                    
                    presentation.Sequence(newIid, 0, () =>
                    {
                    });
                    // Queued on the dead creature's IID. The view removes the card from the
                    // graveyard, releases the old view creature if it still exists, and builds the
                    // new one in the same lane. An occupied view lane stops the callback.
                    presentation.Sequence(sduelingCreature.Iid,0,() =>
                    {
                        var player = GameController.GetPlayer(playerIndex);
                        if (!XDebug.Verify(player != null)) return;
                        var card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                        if (!XDebug.Verify(card != null)) return;
                        player.Graveyard.TryRemove(card);
                        var oldCreature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(oldIid);
                        if (oldCreature != null)
                        {
                            oldCreature.FinalizeRemoveCard();
                        }
                        if (!XDebug.Verify(player.Team.Lanes.GetCreature(creatureLane) == null)) return;
                        var creature = Creature.Instantiate();
                        if (!XDebug.Verify(creature != null)) return;
                        creature.Init(newIid, card, teamIndex, standardActions, moveActions, flags, presentationFlags, attack, curHealth, maxHealth);
                        player.AddCreatureToLane(creature, player.Team.Lanes.Get(creatureLane), laneLine);

                        creature.SetState(Creature.State.IdleInPlay);
                        creature.UpdateTargetableIfTargeting();
                        creature.SetReveal(revealed, revealedStealth, isRevealedToOpposingTeam);

                        // A card held in zoom is left as it is.
                        if (!card.ZoomLocked)
                        {
                            card.GoIdleInPlay();
                        }
                    });
                }
            }

            {
                // Trigger enter effects
                var secondaryContext = new SActivationContext(context.sgame, context.sactor, Trigger.EnterPlay,
                    screature, context.ValueStore);
                // The secondary effect runs as an EnterPlay, with the original actor and the new
                // creature as target. Its value store is copied back so later effects of the
                // ability see its values.
                var secondaryResult = CardEffect.ApplySecondaryEffect(this, ref secondaryContext, ability, effectIndex);
                if (secondaryResult.Error != null)
                {
                    return secondaryResult;
                }

                context.ValueStore = secondaryContext.ValueStore;

                // Trigger enter effects for card and played duel card
                errMsg = SAbilities.TriggerAbilities(
                    new SActivationContext(context.sgame, screature, Trigger.EnterPlay, screature));
                if (errMsg != null)
                {
                    return new ActivationResult(ActivationResultType.Error, errMsg);
                }

                // The creature's own EnterPlay triggers run after the secondary effect. Finishing
                // entry is scheduled on the trigger queue rather than done here, with no trigger
                // set and a null entity target.
                context.sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay,
                    new SActivationContext(context.sgame, screature, TriggerSet.None, NullSEntity.Instance));
            }

            result.Success = true;

            return result;
        }
    }
}
