/*
 * Drains the game's trigger queue, dispatching each queued node by its type to the ability,
 * expiry, death or damage operation on the actor named in the node's context. Once the queue is
 * empty, it runs pending add-or-remove ability callbacks for creatures in ascending id order, then
 * goes back to draining whatever those callbacks queued. If the caller opts in, it then activates
 * a pending current phase state and repeats while that queues more triggers. A single guard counts
 * every dequeued node across all passes and aborts with an error string. A null result means
 * everything settled; a non-null string is an error from the guard or from an activated ability.
 */
using System;
using System.Linq;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public partial class GameSimulator {
		/// <summary>
		/// Process the trigger queue until it is empty.
		/// </summary>
		/// <param name="sgame">Sgame.</param>
		public static string ProcessTriggerQueue(SGame sgame, bool activatePendingPhaseStates = false) {
			// Counts nodes over the whole call, so the continue statements below never reset it.
			// Because the check is guard++ > 1000 and runs before each dequeue, nodes are dequeued
			// while guard is 0 through 1000, which is 1001 nodes. The check before a 1002nd node
			// aborts.
			int guard = 0;

			// Each pass drains the queue, then handles pending ability callbacks, then the phase
			// state. The loop only ends at the final break or at an error return.
			while (true) {

				// Handlers may enqueue more nodes while this runs, so the count is re-read on
				// every iteration rather than fixed up front.
				while (sgame.TriggerQueue.Count > 0) {

					//if the trigger queue gets too deep we suspect a loop
					if (guard++ > 1000) {
						// Lists every node still queued, using each node's string form, with a
						// trailing comma after each one (for example "A, B, "), for the diagnostic
						// below.
						var stringBuilder = new StringBuilder();
						foreach (var queuedNode in sgame.TriggerQueue) {
							stringBuilder.AppendFormat("{0}, ", queuedNode);
						}
						// Reports the suspected loop together with the queue contents before those
						// contents are discarded.
						XDebug.Verify(false, "Trigger queue recursion guard reached! Queue: {0}", stringBuilder.ToString());

						// Every remaining trigger is dropped without running, so the game is left
						// with an empty queue.
						sgame.TriggerQueue.Clear();
						// Uses the same non-null error channel as a failing ability, so callers
						// cannot tell the two apart except by the text.
						return "Trigger queue recursion guard reached";
					}

					// The node is removed before its handler runs. Anything the handler enqueues
					// therefore goes behind the nodes already waiting and is processed later in
					// this same inner loop.
					var node = sgame.TriggerQueue.Dequeue();

					// A node whose type matches no case here is dequeued and dropped silently,
					// with no effect and no warning.
					switch (node.type) {
						case TriggerQueueNode.Type.ActivateAbility: {
							// The as cast plus Verify means a node tagged ActivateAbility but of
							// the wrong class is reported and skipped rather than throwing.
							var ability = node as TriggerQueueNodeActivateAbility;
							if (XDebug.Verify(ability != null)) {
								// NOTE: Don't verify that each ability type succeeds because per card text they might fail (e.g. "Choose up to 1 charger..."). Design to handle this as part of the abilities.
								var error = ability.Activate();

								//it's possible that the abilities have been activated out of process before this method was called.
								if (error != null) {
									// Returning here leaves the rest of the queue, the pending
									// callbacks and the phase state untouched until a later call
									// to this method.
									return error;
								}
							}
						}
						break;
						case TriggerQueueNode.Type.SuppressedSourceAbilities: {
							// The three update-ability cases share the same node class and pass
							// its context by ref, so any changes SAbilities makes to the context
							// are written back into the node.
							var updateAbilities = node as TriggerQueueNodeUpdateAbilities;
							if (XDebug.Verify(updateAbilities != null)) {
								SAbilities.SuppressSourcedAbilities(ref updateAbilities.context, updateAbilities.Source, updateAbilities.AbilityGuids);
							}
						}
						break;
						case TriggerQueueNode.Type.UnsuppressSourcedAbilities: {
							var updateAbilities = node as TriggerQueueNodeUpdateAbilities;
							if (XDebug.Verify(updateAbilities != null)) {
								SAbilities.UnsuppressSourcedAbilities(ref updateAbilities.context, updateAbilities.Source, updateAbilities.AbilityGuids);
							}
						}
						break;
						case TriggerQueueNode.Type.RemoveSourcedAbilities: {
							var updateAbilities = node as TriggerQueueNodeUpdateAbilities;
							if (XDebug.Verify(updateAbilities != null)) {
								SAbilities.RemoveSourcedAbilities(ref updateAbilities.context, updateAbilities.Source, updateAbilities.AbilityGuids);
							}
						}
						break;
						case TriggerQueueNode.Type.UpdateConditionalEvalAbilities: {
							// Each actor-dispatch case checks the actor's declared target type
							// before casting. Actor types outside the listed branches only log a
							// warning, and the node is discarded.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									// Conditional-ability refresh is handled for creatures, player
									// modifiers and players only.
									sactor.UpdateConditionalAbilities(ref node.context);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
								var sactor = node.context.sactor as SPlayerModifier;
								if (XDebug.Verify(sactor != null)) {
									sactor.UpdateConditionalAbilities(ref node.context);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
								var sactor = node.context.sactor as SPlayer;
								if (XDebug.Verify(sactor != null)) {
									sactor.UpdateConditionalAbilities(ref node.context);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.UpdateConditionalEvalAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.AddMovingIntoRangeAbilities: {
							// Adding moving-into-range abilities is handled only for creatures and
							// lane enchantments.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.AddMovingIntoRangeAbilities(ref node.context);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								var sactor = node.context.sactor as SLaneEnchantment;
								if (XDebug.Verify(sactor != null)) {
									sactor.AddMovingIntoRangeAbilities(ref node.context);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.AddMovingIntoRangeAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities: {
							// The expiry cases differ only in the flag passed, which selects the
							// class of abilities to remove. The context's STarget is passed
							// alongside as the source the expiry is checked against.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								var sactor = node.context.sactor as SLaneEnchantment;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
								var sactor = node.context.sactor as SPlayerModifier;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
								var sactor = node.context.sactor as SCard;
								if (XDebug.Verify(sactor != null)) {
									// Cards take an AddOrRemoveAbilityContext built from the
									// node's context and the card itself, rather than the node
									// context directly as the other actor types do.
									var context = new AddOrRemoveAbilityContext(ref node.context, sactor);
									sactor.RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
								var sactor = node.context.sactor as SPlayer;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node.context.STarget);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities: {
							// Unoccupied-source expiry covers the same five actor types as the
							// leaves case above.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								var sactor = node.context.sactor as SLaneEnchantment;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
								var sactor = node.context.sactor as SPlayerModifier;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
								var sactor = node.context.sactor as SCard;
								if (XDebug.Verify(sactor != null)) {
									var context = new AddOrRemoveAbilityContext(ref node.context, sactor);
									sactor.RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
								var sactor = node.context.sactor as SPlayer;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node.context.STarget);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities: {
							// Out-of-range expiry is narrower than the other expiry cases: only
							// creatures and lane enchantments are handled, and cards, players and
							// modifiers fall through to the warning.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceOutOfRange, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								var sactor = node.context.sactor as SLaneEnchantment;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceOutOfRange, node.context.STarget);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities: {
							// Relation-changed expiry covers creatures, lane enchantments, player
							// modifiers, cards and players.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								var sactor = node.context.sactor as SLaneEnchantment;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
								var sactor = node.context.sactor as SPlayerModifier;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
								var sactor = node.context.sactor as SCard;
								if (XDebug.Verify(sactor != null)) {
									var context = new AddOrRemoveAbilityContext(ref node.context, sactor);
									sactor.RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
								var sactor = node.context.sactor as SPlayer;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node.context.STarget);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.ExpireTagRestrictedAbilities: {
							// Tag-restricted abilities are removed through the same expiry path,
							// selected by IsTagRestrictedAbility instead of an Expires flag.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.IsTagRestrictedAbility, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								var sactor = node.context.sactor as SLaneEnchantment;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.IsTagRestrictedAbility, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
								var sactor = node.context.sactor as SPlayerModifier;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.IsTagRestrictedAbility, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Card) {
								var sactor = node.context.sactor as SCard;
								if (XDebug.Verify(sactor != null)) {
									var context = new AddOrRemoveAbilityContext(ref node.context, sactor);
									sactor.RemoveExpiredAbilities(ref context, SCardAbility.Flags.IsTagRestrictedAbility, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
								var sactor = node.context.sactor as SPlayer;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.IsTagRestrictedAbility, node.context.STarget);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpireTagRestrictedAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.CheckPersistWhileEvalAbilities: {
							// PersistWhileEval abilities go through the same removal call for
							// creatures, lane enchantments and player modifiers, but not for cards
							// or players.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.PersistWhileEval, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								var sactor = node.context.sactor as SLaneEnchantment;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.PersistWhileEval, node.context.STarget);
								}
							} else if (node.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier) {
								var sactor = node.context.sactor as SPlayerModifier;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.PersistWhileEval, node.context.STarget);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.CheckPersistWhileEvalAbilities");
							}
						}
						break;
						case TriggerQueueNode.Type.FinalizeEnterPlay: {
							// Entering play is finalized for creatures only.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.FinalizeEnterPlay(ref node.context);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeEnterPlay");
							}
						}
						break;
						case TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay: {
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									// Passing true selects the death finalization that also
									// removes the creature from play; the FinalizeDeath case below
									// passes false for the same call.
									sactor.FinalizeDeath(ref node.context, true);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay");
							}
						}
						break;
						case TriggerQueueNode.Type.FinalizeDeath: {
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
								var sactor = node.context.sactor as SCreature;
								if (XDebug.Verify(sactor != null)) {
									sactor.FinalizeDeath(ref node.context, false);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeDeath");
							}
						}
						break;
						case TriggerQueueNode.Type.LeavePlay: {
							// For players, leaving play is handled as removal of abilities flagged
							// to expire when their source leaves.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.Player) {
								var sactor = node.context.sactor as SPlayer;
								if (XDebug.Verify(sactor != null)) {
									sactor.RemoveExpiredAbilities(ref node.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node.context.STarget);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.LeavePlay");
							}
						}
						break;
						case TriggerQueueNode.Type.Occupied: {
							// For lane enchantments, SAbilities.TriggerAbilities is called with
							// the node's context. The is check only guards the call; no cast is
							// needed because the context is passed as is.
							if (node.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
								if (XDebug.Verify(node.context.sactor is SLaneEnchantment)) {
									SAbilities.TriggerAbilities(node.context);
								}
							} else {
								XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.Occupied");
							}
						}
						break;
						case TriggerQueueNode.Type.DamageArtifacts: {
							var nodeDamageArtifacts = node as TriggerQueueNodeDamageArtifacts;
							// The damaged player comes from the context's STarget and the amount
							// from the node. Both casts must succeed, or nothing is dealt.
							var sPlayer = node.context.STarget as SPlayer;
							if (XDebug.Verify(nodeDamageArtifacts != null && sPlayer != null)) {
								sPlayer.DealDamageToArtifacts(node.context.sgame, nodeDamageArtifacts.Damage);
							}
						}
						break;
					}
				}

				// After the queue is empty, creatures whose ability sets changed get their
				// add-or-remove callbacks. Running these only once the queue is drained lets a
				// batch of changes settle first.
				if (sgame.PendingOnAddRemoveAbilities.Count > 0) {
					// Taking a snapshot and clearing the set before iterating means ids added by
					// the callbacks go into the now-empty set for the next pass, instead of into
					// the collection being looped over.
					var items = sgame.PendingOnAddRemoveAbilities.ToArray();
					// Sorting fixes the processing order. For example, pending ids {7, 3, 5} are
					// handled as 3, 5, 7, whatever order the pending collection holds them in.
					Array.Sort(items);
					sgame.PendingOnAddRemoveAbilities.Clear();

					foreach (var iid in items) {
						var sCard = sgame.GetEntity<SCreature>(iid);
						// Ids whose lookup gives no creature, and creatures no longer in play or
						// no longer alive, are skipped. Their pending callbacks are lost, since
						// the set was already cleared.
						if (sCard != null && sCard.IsInPlay(sgame) && sCard.IsAlive) {
							sCard.ProcessPendingOnAddOrRemoveAbilities(sgame);
						}
					}
					// Restarting the outer loop drains any triggers the callbacks queued and
					// re-checks the pending set, all before the phase state is considered.
					continue;
				}

				//after the queue has been emptied we check the current phase state and trigger it if it's pending
				var phaseState = sgame.CurrentPhaseState;
				// Activation requires both the caller's opt-in and a current phase state marked
				// Pending. With the default false, this method only drains the queue and runs
				// callbacks.
				if (activatePendingPhaseStates && phaseState != null && phaseState.Pending) {
					phaseState.Activate(sgame);

					//if this triggered more abilities make sure they get processed before the next phase state
					if (sgame.TriggerQueue.Count > 0) {
						// Another pass drains the newly queued triggers. If the phase state is
						// still Pending after that, it is activated again on that pass.
						continue;
					}
				}

				// Reached when the queue is empty, no callbacks are pending, and either no phase
				// state was activated or its activation queued nothing.
				break;
			}

			// Null tells the caller the queue drained fully, without hitting the guard or an
			// ability error.
			return null;
		}
	}

}
