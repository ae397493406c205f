/*
 * Moves the creature that stands in the actor's lane, on the targeted lane entity's team, into the
 * target's lane, then fires that creature's Move triggers and marks it as moved this turn.
 * CanTarget runs the same routine without performing it. The view replays the move after a short
 * animation.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    class PushyOniEffect : CardEffect
    {
        /// <summary>
        /// The target's team decides whose creature moves, and the target's lane is the
        /// destination.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Lane;
        
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate(ref context, ability, perform: false).Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, perform: true);
        }
        
        /// <summary>Tries to perform Pushy Oni effect.</summary>
        /// <param name="context">Effect context.</param>
        /// <param name="ability">The ability.</param>
        /// <returns>Returns the activation result; its error is set if failed to perform.</returns>
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability,  bool perform)
        {
            // Worked example: the actor is in lane 1 and the target is in lane 3 on team B, so
            // team B's creature in lane 1 moves to lane 3. With no creature in the source lane,
            // the effect fizzles instead of failing with an error.
            var starget = context.STarget as SLaneEntity;
            if(starget == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate PushyOni: invalid target");
            }
            var steam = context.sgame.GetTeam(starget.TeamIndex);
            if(steam == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate PushyOni: null team");
            }
            var srcLane = context.sactor.Lane;
            var targetSCretaure = steam.GetCreatureFromLane(srcLane);
            if(targetSCretaure == null)
            {
                return new ActivationResult(ActivationResultType.Fizzled);
            }
           
            // Reveal and presentation are prepared in both modes, and perform decides whether they
            // are applied. The result is marked Success in both modes.
            ActivationResult result = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
            if (perform)
            {
                int dstLane = starget.Lane;
                // The creature is removed before it is added, so it is never held in two lanes.
                // The Move trigger receives both lanes.
                steam.RemoveCreatureFromLane(targetSCretaure);
                steam.AddCreatureToLane(targetSCretaure, dstLane);
                SAbilities.TriggerAbilities(
                    new SActivationContext(context.sgame, 
                    targetSCretaure, 
                    Trigger.Move, 
                    targetSCretaure, 
                    srcLane,
                    dstLane)
                );
                targetSCretaure.MovedThisTurn = true;

                if (context.sgame.IsPresentation)
                {
                    using (var presentation = Presentation.Build(context.sgame, $"PushyOni.{nameof(InternalActivate)}"))
                    {
                        const float validAnimT = 0.75f;
                    
                        // Ids and the index are read now, so the queued callback finds view
                        // objects by id when it plays.
                        var targetIid = starget.Iid;
                        var creatureIid = targetSCretaure.Iid;
                        var playerIndex = targetSCretaure.GetPlayerIdx(context.sgame);
                        // The target's property channel is blocked while the creature's position
                        // and fx channels play the 0.75 second move.
                        presentation.Block(targetIid, PresentationChannel.Property, 0, 0);
                        presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Fx, 0, validAnimT, 
                            () =>
                            {
                                if (SceneSingleton<GameController>.Instance.Players.IsValidIdx(playerIndex))
                                {
                                    var player = GameController.GetPlayer(playerIndex);
                                    if(player != null)
                                    {
                                        var creature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(creatureIid);
                                        if(creature != null)
                                        {
                                            player.RemoveCreatureFromLane(creature);
                                            player.AddCreatureToLane(creature, player.GetLaneByIndex(dstLane), creature.GetLaneLine());
                                            creature.Flags |= SCreature.CreatureFlags.MovedThisTurn;
                                        }
                                    }
                                }
                            });
                    }
                }
            }

            result.Success = true;
            
            return result;
        }
    }
}
