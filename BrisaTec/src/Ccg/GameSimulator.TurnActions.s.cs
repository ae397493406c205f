/*
 * Handles turn-level game actions for the card game simulator: attacking a player, moving or
 * swapping creatures between lanes, discarding, ending the turn, conceding, retrying and forcing a
 * pending decision. Each handler first resolves the acting player through
 * GetActingPlayerAndCheckTurn, which checks the player index and whether this action type is
 * allowed in the current turn and phase. It then validates the action against SGame state and
 * mutates that state. When the Presentation is active, it schedules callbacks that replay captured
 * values onto scene objects later. Handlers return null on success or an error string, and ending
 * a turn moves from soft-ready through hard end, phase closing, hand-limit discards and
 * FinalizeEndTurn.
 */
using BrisaTec.Util;
using Caldavo;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static BrisaTec.Util.XMath;

namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        /// <summary>
        /// Resolves an attack aimed at the opposing player through a lane, after the caller has
        /// validated the attacker. Stealth is revealed first, then pre-combat effects are applied,
        /// the attack wind-up is presented, and only then ResolveCombat runs. Returns null on
        /// success or an error string; a returned error leaves the attack action unconsumed.
        /// </summary>
        private static string ResolveAttackPlayer(SGame sgame, SPlayer splayer, SCreature attacker, ActionTarget target, Presentation presentation)
        {
            // Picks the other team: index 0 maps to 1 and any other index maps to 0, so this
            // assumes exactly two teams.
            var team = sgame.GetTeam(splayer.TeamIndex == 0 ? 1 : 0);
            if (team == null)
            {
                return "invalid Attack action: invalid team.";
            }

            // For this target kind, target.index is read as a lane number and reused for lane
            // checks, defender lookup and the presentation callback.
            var lane = target.index;
            if (!attacker.CanAttackLane(sgame, team.TeamIndex, lane))
            {
                return "invalid Attack action: attacker cannot target defender";
            }

            // The defending player index is looked up now, in the simulation, because the
            // presentation callback later resolves the scene player from this index.
            var defendingPlayerIndex = STeam.GetDefendingPlayer(sgame, splayer.Index, lane);

            // The attack action is consumed only after both validation checks pass.
            attacker.ConsumeAttackAction();

            var attackLanes = GetAttackLanes(attacker, team, target.index);
            var context = new CombatContext(sgame, splayer, attacker, team, target.index, attackLanes);

            List<SCreature> revealedCreatures = null;
            tryRevealCreatureStealth(sgame, attacker, ref revealedCreatures);
            resolveCombatPrepareDefenders(sgame, ref context, ref revealedCreatures);

            if (presentation.IsActive && revealedCreatures is not null)
            {
                var maxStealthLength = 0f;
                foreach (var revealedCreature in revealedCreatures)
                {
                    // Reveal presentations are not chained. Only the longest reveal length is
                    // kept, for example reveals of 0.4 and 0.7 seconds give 0.7.
                    maxStealthLength = XMath.Max(maxStealthLength, Creature.PresentStealthCreatureReveal(sgame, revealedCreature, presentation));

                }
                
                // Moves the presentation clock past the longest reveal, so the attack wind-up
                // scheduled below starts after all reveals.
                presentation.IncrementCurrentTime(maxStealthLength);
            }

            // Pre-combat effects run before the presentation buffs are calculated, so the animated
            // attack power includes them.
            context.ResolvePreCombatAttack();
            presentation.MergeChildren();
            context.CalculatePresentationAtackBuffs();

            if (presentation.IsActive)
            {
                // Displayed power is base plus modifier, for example 3 plus 2 shows 5. The bonus
                // indicator is shown only when the modifier is positive.
                var animationAttackPower = context.PresentationAttack + context.PresentationAttackModifier;
                var animationAttackBonus = context.PresentationAttackModifier > 0;
                // These values are read before ResolveCombat changes the simulation, and the
                // delayed callback applies them instead of reading the simulation when it runs.
                var attackerIid = attacker.Iid;
                var attackerFlags = attacker.flags;
                var attackerPresFlags = attacker.GetPresentationFlags(sgame);
                var attackerStdActions = attacker.StandardActions;
                var attackerMoveActions = attacker.MoveActions;
                var beginAttackLength = Combat.GetAttackPlayerTime(animationAttackPower);

                presentation.Sequence(attackerIid, PresentationChannel.All, begin: 0, 
                    length: beginAttackLength, action: () =>
                {
                    var defendingPlayer = GameController.GetPlayer(defendingPlayerIndex);
                    var attackerCreature = SceneSingleton<GameController>.Instance.GetObject<Creature>(attackerIid);
                    // The callback runs later against scene objects. If the player or creature is
                    // gone, the whole visual update is skipped.
                    if (XDebug.Verify(defendingPlayer is not null && attackerCreature is not null))
                    {
                        var animationTimeSeconds = Combat.BeginAttackPlayer(attackerCreature, defendingPlayer, animationAttackPower, lane);
                        // BeginAttackPlayer returns its real animation length. A mismatch with the
                        // precomputed length only logs a warning, and the schedule is not
                        // corrected.
                        if (!animationTimeSeconds.Approximately(beginAttackLength))
                        {
                            XDebug.LogWarning("ResolveAttackPlayer() - unexpected attack animation length");
                        }

                        attackerCreature.Flags = attackerFlags;
                        attackerCreature.PresentationFlags = attackerPresFlags;
                        attackerCreature.StandardActions = attackerStdActions;
                        attackerCreature.MoveActions = attackerMoveActions;
                        attackerCreature.Controller.UpdateCreatureActionIndicators();
                        attackerCreature.SetAttackBuff(animationAttackPower, animationAttackBonus);
                        FxUtil.Play(attackerCreature.CardData?.AttackFx, attackerCreature);
                    }
                });

                // Combat presentation scheduled by ResolveCombat starts after the wind-up has
                // finished.
                presentation.SetCurrentTime(beginAttackLength);
            }

            //resume the action after begin time
            context.ResolveCombat();

            // Any accepted attack passes the player to cancelSoftEndTurn, just as accepted moves
            // and swaps do.
            cancelSoftEndTurn(sgame, splayer, presentation);

            return null;
        }

        /// <summary>
        /// Runs the stealth reveal for every defender gathered in the combat context, adding any
        /// revealed defender to the shared list after the attacker.
        /// </summary>
        private static void resolveCombatPrepareDefenders(SGame sgame, ref CombatContext context, ref List<SCreature> revealedCreatures)
        {
            foreach (var defenderContext in context.defenders)
            {
                tryRevealCreatureStealth(sgame, defenderContext.Defender, ref revealedCreatures);
            }
        }

        /// <summary>
        /// Breaks stealth on a creature that has stealth and has not already broken it. The
        /// creature is marked broken, the BreakStealth trigger fires, and the creature is added to
        /// the lazily created list.
        /// </summary>
        private static void tryRevealCreatureStealth(SGame sgame, SCreature creature, ref List<SCreature> revealedCreatures)
        {
            if (creature is not null && creature.HasStealth && !creature.HasBrokenStealth)
            {
                // RevealStealthAll is skipped when the creature is already revealed to every
                // player, meaning its flags already equal AllPlayersRevealedFlags.
                if (creature.RevealedStealth != sgame.AllPlayersRevealedFlags)
                {
                    creature.RevealStealthAll(sgame);
                }
                
                creature.HasBrokenStealth = true;
                SAbilities.TriggerAbilities(new SActivationContext(sgame, creature, Trigger.BreakStealth, creature));
                XList.GetAndCreateIfNull(ref revealedCreatures).Add(creature);
            }

        }

        /// <summary>
        /// Moves one of the acting player's creatures into an empty lane on its own team. Checks
        /// run in order: player, team, creature, ability to move, lane control, range, then
        /// occupancy. The first failing check returns its message and changes nothing.
        /// </summary>
        private static string ApplyMoveAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer is null)
            {
                return "invalid Move action: invalid acting player";
            }

            var steam = sgame.GetTeam(splayer.TeamIndex);
            if (steam is null)
            {
                return "invalid Move action: invalid team";
            }

            var creature = GetTargetCreature(splayer, action.actor);
            if (creature is null)
            {
                return "invalid Move action: invalid creature";
            }

            if (!creature.CanMove(sgame))
            {
                return "invalid Move action: creature cannot move";
            }

            // A null result from GetTargetLaneIdx means the target does not name a lane. It is
            // rejected together with lanes the player cannot control.
            var dstLane = GetTargetLaneIdx(splayer, action.Target);
            if (!dstLane.HasValue || !steam.CanControl(sgame, splayer.Index, dstLane.Value))
            {
                return "invalid Move action: invalid target lane";
            }

            var srcLane = creature.lane;
            // The distance must be at least 1 and at most the move range. For example, moving from
            // lane 1 to lane 3 with range 1 gives a distance of 2 and is rejected.
            var laneDiff = Math.Abs(dstLane.Value - srcLane);
            if (laneDiff == 0 || laneDiff > creature.GetMoveRange(sgame))
            {
                return "invalid Move action: target lane is not in range";
            }

            if (steam.GetCreatureFromLane(dstLane.Value) is not null)
            {
                return "invalid Move action: target lane occupied";
            }

            // The creature is removed from its old lane before it is added to the new one. srcLane
            // was saved first because creature.lane changes.
            steam.RemoveCreatureFromLane(creature);
            steam.AddCreatureToLane(creature, dstLane.Value);
            // The move action is consumed after the board change and before the Move trigger, so
            // abilities fired by the trigger see the action already spent.
            creature.ConsumeMoveAction();

            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyMoveAction";

                // Every value the delayed callback needs, including the lane entity iids, is read
                // here while the simulation still matches this step.
                var playerIndex = splayer.Index;
                var creatureIid = creature.Iid;
                var srcLaneIid = steam.GetLaneEntity(srcLane).Iid;
                var dstLaneIid = steam.GetLaneEntity(dstLane.Value).Iid;
                var creatureFlags = creature.flags;
                var creaturePresFlags = creature.GetPresentationFlags(sgame);
                var creatureStandardActions = creature.StandardActions;
                var creatureMoveActions = creature.MoveActions;
                var laneLine = creature.GetLaneLine();

                var animLength = GameDatabase.UiData.CreatureMoveSeconds;
                var totalLength = animLength + GameDatabase.UiData.CreatureSettleAfterMoveSeconds;

                // Both lanes' Property channels are blocked for the move plus settle time, keeping
                // other lane property animations from overlapping the move.
                presentation.Block(srcLaneIid, PresentationChannel.Property, begin: 0, length: totalLength);
                presentation.Block(dstLaneIid, PresentationChannel.Property, begin: 0, length: totalLength);
                presentation.Sequence(creatureIid, PresentationChannel.Position, begin: 0, length: totalLength, action: () =>
                {
                    var player = GameController.GetPlayer(playerIndex);
                    var scr = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
                    if (XDebug.Verify(player is not null && scr is not null && scr.CanBeControlledBy(player)))
                    {
                        // The source scene lane comes from the scene creature's current lane,
                        // while the destination comes from the simulated dstLane.
                        var srcGcLane = player.GetLaneByIndex(scr.Lane);
                        var dstGcLane = player.GetLaneByIndex(dstLane.Value);
                        player.RemoveCreatureFromLane(scr);

                        scr.Flags = creatureFlags;
                        scr.PresentationFlags = creaturePresFlags;
                        scr.StandardActions = creatureStandardActions;
                        scr.MoveActions = creatureMoveActions;

                        FxRoot moveFx;
                        // The effect depends on the signed lane step: +1 moves right, -1 moves
                        // left, and any other distance, such as 2 lanes, uses the teleport effect.
                        switch (dstGcLane.Index - srcGcLane.Index)
                        {
                            case 1:
                                moveFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveRightFxDefault;
                                break;
                            case -1:
                                moveFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveLeftFxDefault;
                                break;
                            default:
                                moveFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveTeleportFxDefault;
                                break;
                        }

                        scr.MoveToLane(srcGcLane, dstGcLane, laneLine, animLength, moveFx);
                    }
                });
            }

            // Move abilities fire after the presentation is scheduled and receive both the source
            // lane and the destination lane.
            SAbilities.TriggerAbilities(new SActivationContext(sgame, creature, Trigger.Move, 
                creature, srcLane, dstLane.Value));

            // MovedThisTurn is set only after the Move trigger, so abilities fired by that trigger
            // still see the previous value.
            creature.MovedThisTurn = true;

            XDebug.Verify(true);
            cancelSoftEndTurn(sgame, splayer, presentation);
            return null;
        }

        /// <summary>
        /// Swaps two of the acting player's creatures between their lanes. Both must be able to
        /// move, be controlled by the player, sit in the lanes the action names, and have the lane
        /// distance within both creatures' move ranges. Both creatures spend a move action.
        /// </summary>
        private static string ApplySwapMoveAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer is null)
            {
                return "invalid SwapMove action: invalid acting player";
            }

            var steam = sgame.GetTeam(splayer.TeamIndex);
            if (steam is null)
            {
                return "invalid SwapMove action: invalid team";
            }

            var sourceCreature = GetTargetCreature(splayer, action.actor);
            if (sourceCreature is null)
            {
                return "invalid SwapMove action: invalid actor";
            }

            if (!sourceCreature.CanMove(sgame))
            {
                return "invalid SwapMove action: actor cannot move";
            }

            var targetCreature = GetTargetCreature(splayer, action.Target);
            if (targetCreature is null)
            {
                return "invalid SwapMove action: invalid target";
            }

            if (!targetCreature.CanMove(sgame))
            {
                return "invalid SwapMove action: target cannot move";
            }

            if (!targetCreature.CanBeControlledBy(sgame, splayer.Index))
            {
                return "target is not controlled by player";
            }

            // The actor's lane index from the action must be a valid, controllable lane and must
            // also equal the creature's real lane. A stale client view therefore fails with
            // "unexpected lane".
            var sourceLane = action.actor.index;
            if (!steam.lanes.IsValidIdx(sourceLane) || !steam.CanControl(sgame, splayer.Index, sourceLane))
            {
                return "invalid SwapMove action: illegal lane index for actor";
            }

            var sourceLaneExpected = sourceCreature.lane;
            if (sourceLane != sourceLaneExpected)
            {
                return "invalid SwapMove action: actor was in unexpected lane";
            }

            var targetLane = action.Target.index;
            if (!steam.lanes.IsValidIdx(targetLane) || !steam.CanControl(sgame, splayer.Index, targetLane))
            {
                return "invalid SwapMove action: illegal lane index for target";
            }

            var targetLaneExpected = targetCreature.lane;
            if (targetLane != targetLaneExpected)
            {
                return "invalid SwapMove action: target was in unexpected lane";
            }

            // The distance must be within both ranges. For example, lanes 0 and 2 with ranges 2
            // and 1 give a distance of 2, which exceeds 1, so the swap is rejected.
            var laneDiff = Math.Abs(sourceLane - targetLane);
            if (laneDiff == 0
                || laneDiff > sourceCreature.GetMoveRange(sgame)
                || laneDiff > targetCreature.GetMoveRange(sgame))
            {
                return "invalid Move action: target lane is not in range";
            }

            // Both creatures are removed before either is added, so neither destination lane still
            // holds the other creature when the additions happen.
            steam.RemoveCreatureFromLane(sourceCreature);
            steam.RemoveCreatureFromLane(targetCreature);

            steam.AddCreatureToLane(sourceCreature, targetLane);
            steam.AddCreatureToLane(targetCreature, sourceLane);

            sourceCreature.ConsumeMoveAction();
            targetCreature.ConsumeMoveAction();

            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplySwapMove";

                var playerIndex = splayer.Index;
                var srcCreatureIid = sourceCreature.Iid;
                var tgtCreatureIid = targetCreature.Iid;
                var srcLaneIid = steam.GetLaneEntity(sourceLane).Iid;
                var dstLaneIid = steam.GetLaneEntity(targetLane).Iid;
                var srcCreatureFlags = sourceCreature.flags;
                var tgtCreatureFlags = targetCreature.flags;
                var srcMoveActions = sourceCreature.MoveActions;
                var srcCreaturePresFlags = sourceCreature.GetPresentationFlags(sgame);
                var tgtCreaturePresFlags = targetCreature.GetPresentationFlags(sgame);
                var srcCreatureStandardActions = sourceCreature.StandardActions;
                var tgtCreatureStandardActions = targetCreature.StandardActions;
                var tgtMoveActions = targetCreature.MoveActions;
                var srcLaneLine = sourceCreature.GetLaneLine();
                var tgtLaneLine = targetCreature.GetLaneLine();

                var animLength = GameDatabase.UiData.CreatureMoveSeconds;
                var totalLength = animLength + GameDatabase.UiData.CreatureSettleAfterMoveSeconds;

                presentation.Block(srcLaneIid, PresentationChannel.Property, begin: 0, length: totalLength);
                presentation.Block(dstLaneIid, PresentationChannel.Property, begin: 0, length: totalLength);
                // The target creature's Position channel is blocked, while a single sequence keyed
                // on the source creature animates both creatures.
                presentation.Block(tgtCreatureIid, PresentationChannel.Position, begin: 0, length: totalLength);
                presentation.Sequence(srcCreatureIid, PresentationChannel.Position, begin: 0, length: totalLength, action: () =>
                {
                    var player = GameController.GetPlayer(playerIndex);
                    var srcScr = SceneSingleton<GameController>.Instance.GetObject<Creature>(srcCreatureIid);
                    var tgtScr = SceneSingleton<GameController>.Instance.GetObject<Creature>(tgtCreatureIid);
                    if (XDebug.Verify(player is not null && srcScr is not null && tgtScr is not null
                        && srcScr.CanBeControlledBy(player) && tgtScr.CanBeControlledBy(player)))
                    {
                        var srcGcLane = player.GetLaneByIndex(sourceLane);
                        var dstGcLane = player.GetLaneByIndex(targetLane);
                        player.RemoveCreatureFromLane(srcScr);
                        player.RemoveCreatureFromLane(tgtScr);

                        srcScr.Flags = srcCreatureFlags;
                        tgtScr.Flags = tgtCreatureFlags;
                        srcScr.PresentationFlags = srcCreaturePresFlags;
                        tgtScr.PresentationFlags = tgtCreaturePresFlags;
                        srcScr.StandardActions = srcCreatureStandardActions;
                        tgtScr.StandardActions = tgtCreatureStandardActions;
                        srcScr.MoveActions = srcMoveActions;
                        tgtScr.MoveActions = tgtMoveActions;

                        FxRoot moveFx;
                        FxRoot swapFx;
                        // The source creature passes over and the target passes under in the
                        // opposite direction. A step of +1 sends the source right and the target
                        // left. Distances other than ±1 use the teleport effect for both.
                        switch (dstGcLane.Index - srcGcLane.Index)
                        {
                            case 1:
                                moveFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveSwapOverRightFxDefault;
                                swapFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveSwapUnderLeftFxDefault;
                                break;
                            case -1:
                                moveFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveSwapOverLeftFxDefault;
                                swapFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveSwapUnderRightFxDefault;
                                break;
                            default:
                                moveFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveTeleportFxDefault;
                                swapFx = GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureMoveTeleportFxDefault;
                                break;
                        }

                        srcScr.MoveToLane(srcGcLane, dstGcLane, srcLaneLine, animLength, moveFx);
                        tgtScr.MoveToLane(dstGcLane, srcGcLane, tgtLaneLine, animLength, swapFx);
                    }
                });
            }

            // A Move trigger fires for each creature with its own from and to lanes. The source
            // creature's trigger fires first.
            SAbilities.TriggerAbilities(new SActivationContext(sgame, sourceCreature, Trigger.Move, sourceCreature, sourceLane, targetLane));
            SAbilities.TriggerAbilities(new SActivationContext(sgame, targetCreature, Trigger.Move, targetCreature, targetLane, sourceLane));

            sourceCreature.MovedThisTurn = true;
            targetCreature.MovedThisTurn = true;

            XDebug.Verify(true);
            cancelSoftEndTurn(sgame, splayer, presentation);
            return null;
        }

        /// <summary>
        /// Returns true when every player whose turn it is has EndTurnReady set. It is also true
        /// when no player is on turn.
        /// </summary>
        private static bool checkSoftEnd(SGame sgame)
        {
            foreach (var player in sgame.players)
            {
                if (player.IsCurrentTurn && !player.EndTurnReady)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when every current-turn player has reached EndTurnStage.Hard or a later
        /// stage in the enum order.
        /// </summary>
        private static bool checkHardEnd(SGame sgame)
        {
            foreach (var player in sgame.players)
            {
                if (player.IsCurrentTurn && player.EndTurnStage < EndTurnStage.Hard)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles player-chosen discards. Only the end-of-turn form, where value0 is 0, is
        /// accepted, and only once all current-turn players are soft-ready. The discard may not go
        /// below the hand maximum, and the EndTurn phase starts once every current-turn player is
        /// within the limit.
        /// </summary>
        private static string ApplyDiscard(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyDiscard";
            }

            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer is null)
            {
                return "invalid Discard action: invalid acting player";
            }

            var isEndOfTurn = action.value0 == 0L;
            if (action.targets is null || action.targets.Length == 0)
            {
                return "invalid Discard action: missing card targets";
            }

            if (isEndOfTurn)
            {
                if (!checkSoftEnd(sgame))
                {
                    return "invalid Discard action: all active players must be in soft end state";
                }

                // The hand may not be left below the maximum. For example, with a hand of 9 and a
                // maximum of 7, discarding 2 leaves 7 and is allowed, while discarding 3 leaves 6
                // and is rejected.
                if (splayer.HandCount - action.targets.Length < splayer.HandCountMax)
                {
                    return "invalid Discard action: can't discard to less than hand max";
                }
            }
            else
            {
                return "non-end of turn discards are NYI";
            }

            var discardResult = discard(sgame, splayer, action.targets, presentation);
            if (discardResult is not null)
            {
                return $"invalid Discard action: {discardResult}";
            }

            // All current-turn players are checked, not just this one, so the phase moves to
            // EndTurn only after the last over-limit player has discarded.
            if (isEndOfTurn)
            {
                var allTurnPlayersAtHandLimit = true;
                foreach (var player in sgame.players)
                {
                    if (player.IsCurrentTurn && player.HandCount > player.HandCountMax)
                    {
                        allTurnPlayersAtHandLimit = false;
                    }
                }

                if (allTurnPlayersAtHandLimit)
                {
                    sgame.GamePhase = GamePhaseT.EndTurn;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes each targeted card from hand by iid. The card is revealed to all players,
        /// Discard abilities fire, and then the card is deleted if ephemeral or sent to the
        /// graveyard otherwise. If one iid is not in hand, it returns at that card, and cards
        /// already handled stay discarded.
        /// </summary>
        private static string discard(SGame sgame, SPlayer splayer, ActionTarget[] cardTargets, Presentation presentation)
        {
            foreach (var cardTarget in cardTargets)
            {
                if (!splayer.TryRemoveCardFromHand(cardTarget.iid, out var removedCard))
                {
                    return "invalid card iid";
                }

                // The reveal happens before the Discard trigger fires, so abilities see a revealed
                // card.
                removedCard.RevealAll(sgame);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, splayer, Trigger.Discard, removedCard));

                if (removedCard.IsEphemeral)
                {
                    sgame.RemoveEntity(removedCard.Iid);
                }
                else
                {
                    splayer.SendCardToGraveyard(sgame, removedCard);
                }

                if (presentation.IsActive)
                {
                    var playerIndex = splayer.Index;
                    var cardIid = removedCard.iid;
                    var uiData = GlobalSingleton<GameDatabase>.Instance.uiData;
                    var animLength = uiData.GraveyardAddTimeSec;

                    // Each card gets its own sequence on the player, starting at 0 and lasting
                    // GraveyardAddTimeSec.
                    presentation.Sequence(splayer.Iid, begin: 0, length: animLength, action: () =>
                    {
                        var player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(player is not null))
                        {
                            player.Discard(SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid));
                        }

                        SceneSingleton<GameController>.Instance.UpdateActionIndicators();
                    });
                }
            }

            return null;
        }

        /// <summary>
        /// Forces every current-turn player down to their hand limit with random discards.
        /// hardEndTurn calls it just before EndTurn.
        /// </summary>
        public static void DiscardCurrentTurnPlayersToHandLimit(SGame sgame, Presentation presentation)
        {
            foreach (var player in sgame.players)
            {
                if (player.IsCurrentTurn)
                {
                    discardToHandLimit(sgame, player, presentation);
                }
            }
        }

        /// <summary>
        /// Discards random cards until the hand equals HandCountMax. For example, a hand of 9 with
        /// a maximum of 7 gives 2 discards: indices 0 to 8 are shuffled with sgame.rng and the
        /// first 2 are taken.
        /// </summary>
        private static void discardToHandLimit(SGame sgame, SPlayer splayer, Presentation presentation)
        {
            var discardsRequired = splayer.hand.Count - splayer.HandCountMax;
            if (discardsRequired <= 0)
            {
                return;
            }

            // Generate fills the array from the post-incremented counter, giving 0, 1, 2, and so
            // on, which produces a permutation of hand positions after the shuffle.
            var handIndices = new int[splayer.hand.Count];
            var incrementor = 0;
            handIndices.Generate(() => incrementor++);

            handIndices.Shuffle(sgame.rng);

            // All targets are built from the hand before any card is removed. discard looks cards
            // up by iid, so earlier removals do not affect later targets.
            var targets = new ActionTarget[discardsRequired];
            for (var i = 0; i < targets.Length; ++i)
            {
                var handIndex = handIndices[i];
                targets[i] = ActionTarget.BuildCard(splayer.hand[handIndex]);
            }

            // Every target comes from the current hand, so this discard is expected to succeed. A
            // failure is only reported through XDebug.Verify.
            XDebug.Verify(discard(sgame, splayer, targets, presentation) is null);
        }

        /// <summary>
        /// Routes an end-turn request. Puzzle matches use their own handler, and the others choose
        /// a soft end or a hard end from value0.
        /// </summary>
        private static string ApplyEndTurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer is null)
            {
                return "invalid End Turn action: invalid acting player";
            }

            if (sgame.MatchType == MatchType.Puzzle)
            {
                return Puzzle.ApplyEndTurnAction(sgame, action, presentation, isLocalUIAction);
            }

            // A value0 of 0 gives 0 + 1 = 1 and selects the soft end. A value0 of 1 gives 2 and
            // falls through to the hard end.
            var isSoftEnd = (int)(action.value0 + 1uL) == 1;
            if (isSoftEnd)
            {
                return performSoftEndTurn(sgame, splayer, presentation, isLocalUIAction);
            }

            return hardEndTurn(sgame, splayer, presentation, isLocalUIAction);
        }

        /// <summary>
        /// Marks the player as ready to end. If that makes all current-turn players soft-ready, the
        /// end is presented, but the turn is not advanced here.
        /// </summary>
        private static string performSoftEndTurn(SGame sgame, SPlayer splayer, Presentation presentation, bool isLocalUIAction)
        {
            splayer.EndTurnStage = EndTurnStage.Ready;
            return checkAndPresentHardEnd(sgame, presentation);
        }

        /// <summary>
        /// Runs once all current-turn players are soft-ready. Only four-player games switch to the
        /// EndTurn phase here, and the scene end-turn is presented with the turn number captured
        /// now. It returns null in every case.
        /// </summary>
        private static string checkAndPresentHardEnd(SGame sgame, Presentation presentation)
        {
            if (checkSoftEnd(sgame))
            {
                if (sgame.GameSetup.IsFourPlayer)
                {
                    sgame.GamePhase = GamePhaseT.EndTurn;
                }

                if (presentation.IsActive)
                {
                    var turn = sgame.Turn;
                    presentation.Sequence(IID.Invalid, begin: 0, action: () =>
                    {
                        SceneSingleton<GameController>.Instance.EndTurnAll(turn);
                    });
                }
            }

            return null;
        }

        /// <summary>
        /// Marks this player as hard-ended. Until every current-turn player is hard-ended, it only
        /// presents the end and returns. The last one closes open phases, discards to the hand
        /// limit, runs EndTurn, and finalizes unless a pending step has changed the phase.
        /// </summary>
        private static string hardEndTurn(SGame sgame, SPlayer splayer, Presentation presentation, bool isLocalUIAction)
        {
            var currentTurn = sgame.Turn;

            splayer.EndTurnStage = EndTurnStage.Hard;

            if (!checkHardEnd(sgame))
            {
                if (presentation.IsActive)
                {
                    presentation.Sequence(IID.Invalid, begin: 0, action: () =>
                    {
                        SceneSingleton<GameController>.Instance.EndTurnAll(currentTurn);
                    });                    
                }
                return null;
            }            

            var eojError = closeOpenPhases(sgame, isLocalUIAction);
            if (eojError is not null)
            {
                return eojError;
            }

            if (sgame.GamePhase == GamePhaseT.GameOver || sgame.Turn != currentTurn)
            {
                //end phase may have resulted in the game ending
                return null;
            }

            sgame.GamePhase = GamePhaseT.EndTurn;
            DiscardCurrentTurnPlayersToHandLimit(sgame, presentation);

            var endTurnError = EndTurn(sgame, presentation, isLocalUIAction);
            if (endTurnError is not null)
            {
                return $"invalid End Turn action: failed to end turn: {endTurnError}";
            }

            // A phase other than EndTurn here means EndTurn left work pending, so finalizing is
            // skipped for now.
            if (sgame.GamePhase != GamePhaseT.EndTurn)
            {
                return null;
            }

            return FinalizeEndTurn(sgame, isLocalUIAction);
        }

        /// <summary>
        /// Completes a turn: open phases are closed again, the scene is notified when running with
        /// presentation, and, if every player is still alive, the game moves to the next turn and
        /// BeginTurn runs.
        /// </summary>
        public static string FinalizeEndTurn(SGame sgame, bool isLocalUIAction)
        {            
            // Phases are closed again here because this public method can also be reached outside
            // hardEndTurn.
            var eojError = closeOpenPhases(sgame, isLocalUIAction);
            if (eojError is not null)
            {
                return eojError;
            }

            if (sgame.IsPresentation)
            {
                SceneSingleton<GameController>.Instance.OnEndTurn();
                // A separate presentation is built for the turn-ended callback. Its zero length
                // means it adds no time to the schedule.
                using (var p = Presentation.Build(sgame, "FinalizeEndTurn"))
                {
                    if (p.IsActive)
                    {
                        p.Sequence(Globals.GameIid, PresentationChannel.All, begin: 0.0f, length: 0.0f, action: () =>
                        {
                            SceneSingleton<GameController>.Instance.OnTurnEndedPresentation();
                        });
                    }
                }
            }

            // When any player is dead, the turn is not advanced and BeginTurn does not run.
            if (sgame.AreAllPlayersAlive())
            {
                sgame.NextTurn();

                var beginTurnError = BeginTurn(sgame, true);
                if (beginTurnError is not null)
                {
                    return $"invalid End Turn action: failed to begin turn: {beginTurnError}";
                }
            }

            return null;

        }

        /// <summary>
        /// Keeps hard-closing the current phase state until it is null or no longer requires a
        /// close. Returns the first error from HardClose.
        /// </summary>
        private static string closeOpenPhases(SGame sgame, bool isLocalUIAction)
        {
            // The loop ends only when HardClose replaces or clears CurrentPhaseState, or reports
            // an error.
            while (sgame.CurrentPhaseState is not null && sgame.CurrentPhaseState.RequiresClose)
            {
                var err = sgame.CurrentPhaseState.HardClose(sgame, isLocalUIAction);
                if (err is not null)
                {
                    return err;
                }
            }

            return null;
        }

        /// <summary>
        /// Ends the game for the acting player by setting their health to 0. When presentation is
        /// active, it first shows a concede emote and then delays the health change by
        /// ConcedeHealthDelay.
        /// </summary>
        private static string ApplyConcedeAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer is null)
            {
                return "invalid Concede action: invalid acting player";
            }

            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyConcedeAction";

                var playerIndex = splayer.Index;
                var group = sgame.MatchType == MatchType.Puzzle ? "PuzzleConcede" : "ConcedeEmote";
                // value0 is passed to GetWeighted along with the emote group, and puzzle matches
                // use the PuzzleConcede group.
                var emote = Localization.GetWeighted(group, (int)action.value0);
                var emoteLength = Player.CalculateEmoteDisplaySec(emote);
                presentation.Sequence(splayer.Iid, PresentationChannel.Emote, begin: 0, length: emoteLength, action: () =>
                {
                    GlobalSingleton<AudioData>.Instance.GameplayConcede?.Play2D();
                    var player = GameController.GetPlayer(playerIndex);
                    if (XDebug.Verify(player is not null))
                    {
                        player.Emote(emote);
                    }
                });

                // Setting the time after the emote moves the health-change presentation later by
                // ConcedeHealthDelay.
                presentation.SetCurrentTime(GlobalSingleton<GameDatabase>.Instance.uiData.ConcedeHealthDelay);
            }

            splayer.SetHealth(sgame, splayer, 0);
            return null;
        }

        /// <summary>
        /// Restarts a puzzle: it shows a PuzzleConcede emote, sets sgame.Retry, and drops the
        /// player to 0 health. Any other match type is rejected before the player lookup.
        /// </summary>
        private static string ApplyRetryAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if (sgame.MatchType != MatchType.Puzzle)
            {
                return "invalid Retry action: invalid game mode";
            }

            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer is null)
            {
                return "invalid Retry action: invalid acting player";
            }

            if (presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyRetryAction";

                var playerIndex = splayer.Index;
                var group = "PuzzleConcede";
                var emote = Localization.GetWeighted(group, (int)action.value0);
                var emoteLength = Player.CalculateEmoteDisplaySec(emote);
                presentation.Sequence(splayer.Iid, PresentationChannel.Emote, begin: 0, length: emoteLength, action: () =>
                {
                    var player = GameController.GetPlayer(playerIndex);
                    if (XDebug.Verify(player is not null))
                    {
                        player.Emote(emote);
                    }
                });

                presentation.SetCurrentTime(GlobalSingleton<GameDatabase>.Instance.uiData.ConcedeHealthDelay);
            }

            // Retry is set before the health drops to 0, so it is already true when SetHealth
            // runs.
            sgame.Retry = true;
            splayer.SetHealth(sgame, splayer, 0);
            return null;
        }

        /// <summary>
        /// Closes the current pending phase state once on the player's behalf. Unlike
        /// closeOpenPhases, it does not loop, so a following state that also requires a close stays
        /// open.
        /// </summary>
        private static string ApplyForceDecision(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            var splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer is null)
            {
                return "invalid ForceDecision action: invalid acting player";
            }

            if (sgame.CurrentPhaseState is null || !sgame.CurrentPhaseState.RequiresClose)
            {
                return "invalid ForceDecision action: invalid current phase state";
            }

            var err = sgame.CurrentPhaseState.HardClose(sgame, isLocalUIAction);
            if (err is not null)
            {
                return err;
            }

            return null;
        }

        /// <summary>
        /// Returns the largest StartingHandSize among the players, or 0 when there are no players.
        /// </summary>
        private static int getMaxStartingHandSize(SGame sgame)
        {
            var max = 0;
            foreach (var p in sgame.players)
            {
                if (p.StartingHandSize > max)
                {
                    max = p.StartingHandSize;
                }
            }

            return max;
        }

        /// <summary>
        /// Returns the acting player only when the actor's player index is within sgame.players and
        /// CanPerform allows this action type now. In every other case it returns null, and callers
        /// turn that into an "invalid acting player" error.
        /// </summary>
        public static SPlayer GetActingPlayerAndCheckTurn(SGame sgame, GameAction action)
        {
            if (action.actor.PlayerIdx < 0 || action.actor.PlayerIdx >= sgame.players.Count)
            {
                return null;
            }
            
            if (!CanPerform(sgame, action))
            {
                return null;
            }

            return sgame.players[action.actor.PlayerIdx];
        }

        /// <summary>
        /// Decides whether an action type is allowed right now from turn ownership, the game phase
        /// and the current phase state. Concede is always allowed, Retry is allowed only in
        /// puzzles, and decision-style actions are allowed only when the phase state approves them.
        /// </summary>
        private static bool CanPerform(SGame sgame, GameAction action)
        {
            switch (action.type)
            {
                case GameAction.Type.Concede:
                    return true;

                case GameAction.Type.Retry:
                    return sgame.MatchType == MatchType.Puzzle;

                case GameAction.Type.ForceDecision:
                    return PhaseStateCanPerform(sgame, action);

                case GameAction.Type.ActivateTriggeredAbility:
                case GameAction.Type.DivinationChoice:
                case GameAction.Type.ShuffleHandCardsIntoLibrary:
                case GameAction.Type.DiscardEffect:
                    return PhaseStateCanPerform(sgame, action);

                case GameAction.Type.EndTurn:
                    return sgame.IsPlayersTurn(action.actor.PlayerIdx);

                case GameAction.Type.Discard:
                    if (!sgame.IsPlayersTurn(action.actor.PlayerIdx))
                    {
                        return false;
                    }

                    // During the EndTurn phase, only end-of-turn discards, where value0 is 0, are
                    // allowed. Any other value is refused.
                    if (action.value0 != 0uL && sgame.GamePhase == GamePhaseT.EndTurn)
                    {
                        return false;
                    }
                    return true;

                case GameAction.Type.NoActionOutOfTurn:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.CastSpellOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn:
                    // Out-of-turn plays require the PlayCardOutOfTurn phase and approval from the
                    // phase state. Whose turn it is does not matter for them.
                    if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn)
                    {
                        return false;
                    }
                    return PhaseStateCanPerform(sgame, action);

                // All remaining action types are blocked during the EndTurn phase and otherwise
                // require the actor's own turn.
                default:
                    if (sgame.GamePhase == GamePhaseT.EndTurn)
                    {
                        return false;
                    }
                    return sgame.IsPlayersTurn(action.actor.PlayerIdx);
            }            
        }

        /// <summary>
        /// Returns false when there is no current phase state or it is not a BasePhaseState.
        /// Otherwise the decision is delegated to the phase state's CanPerform.
        /// </summary>
        private static bool PhaseStateCanPerform(SGame sgame, GameAction action)
        {
            var basePhaseState = sgame.CurrentPhaseState as BasePhaseState;
            if (basePhaseState is null)
            {
                return false;
            }
            return basePhaseState.CanPerform(sgame, action);
        }
    }
}
