/*
 * Lets the acting player take control of enemy player modifiers. If the acting player already has
 * a slot for the modifier's card, control changes at once; otherwise a PillagePhaseState is pushed
 * so the player can pick a slot. ActivatePhaseState checks the pending state, clears it and
 * presents it. PresentReplacementChoices queues a UI prompt whose chosen slot becomes a Pillage
 * GameAction. The public ApplyPillageAction checks that action against the current phase state,
 * changes the controller and pops the phase state. CanTarget runs the same targeting logic with
 * perform false.
 */
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PillageEffect : CardEffect
	{
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.Enemy | TargetFlag.PlayerModifier;

		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			// Success is only set inside the target loop, so an empty target list makes CanTarget
			// false even without an error.
			ActivationResult result = InternalActivate(ref context, ability, 0, false);
			return result.Error == null && result.Success;
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, effectIndex, true);
		}
		
		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
		{
			if (context.sgame == null || context.sgame.IsGameOver)
			{
				return new ActivationResult(ActivationResultType.GameOver);
			}

			SPlayer actingPlayer = context.ActingPlayer;
			if (actingPlayer == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate PillageEffect: invalid activating player");
			}
			
			// Starts as NoTargets and is flipped for each processed target, so no targets leaves
			// it NoTargets.
			ActivationResult result = new ActivationResult(ActivationResultType.NoTargets);
			CardEffect.InitializeActivationResultStealth(ref result, context.sactor, ability);
			
			foreach (ISEntity entity in context.GetTargets())
			{
				SPlayerModifier starget = entity as SPlayerModifier;
				if (starget == null)
				{
					// A target that is not a player modifier returns a fresh Error result,
					// replacing what has been built up so far.
					return new ActivationResult(ActivationResultType.Error, "simulate PillageEffect: invalid player modifier");
				}

				TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);
				
				if (perform)
				{
					// If the acting player already has the artifact type (Song or Pet) then do an immediate replacement
					// instead of going through the phase state (which will then prompt the player to choose the same)
					int slotIndex = actingPlayer.GetCastPlayerModifierSlotIndex(starget.SCard);
					// A negative index means the acting player has no matching slot, so the choice
					// is deferred to the phase state.
					if (slotIndex >= 0)
					{
						using (Presentation phaseStatePresentation = Presentation.Build(context.sgame, nameof(PillageEffect) + ".ActivatePhaseState"))
						{
							ApplyPillageAction(actingPlayer, starget, slotIndex, phaseStatePresentation);
						}
					}
					else
					{
						// The phase state stores the acting player, the source actor's IID and the
						// target's IID; ActivatePhaseState and ApplyPillageAction look these up
						// again by IID.
						PillagePhaseState phaseState = new PillagePhaseState(context.sgame.GenerateIID(), actingPlayer, context.sactor.Iid, entity.Iid);
						context.sgame.PushPhaseState(phaseState);
					}
				}

				result.NoTargets = false;
				result.Success = true;
			}
			
			return result;
		}

		/// <summary>
		/// Returns null on success or an error string; it requires the current phase state to be a
		/// pending PillagePhaseState whose player, source and target still resolve.
		/// </summary>
		public static string ActivatePhaseState(SGame sgame)
		{
			PillagePhaseState phaseState = sgame.CurrentPhaseState as PillagePhaseState;
			if (phaseState == null)
			{
				return "Null phase state";
			}

			if (!phaseState.Pending)
			{
				return "Expected PhaseState to be pending";
			}

			SPlayer actingPlayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
			if (actingPlayer == null)
			{
				return "Failed to find acting player";
			}
			
			ISEntity source = sgame.GetEntity(phaseState.SourceIid);
			if (source == null)
			{
				return "Failed to find source";
			}

			SPlayerModifier targetModifier = sgame.GetEntity<SPlayerModifier>(phaseState.TargetPlayerModifierIid);
			if (targetModifier == null)
			{
				return "Failed to find target player modifier";
			}
			
			// Pending is cleared before presenting, so a second call on the same state returns an
			// error.
			phaseState.Pending = false;
			
			// If running in Presentation, present the PhaseState and display the UI
			if (sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(sgame, nameof(PillageEffect) + ".ActivatePhaseState"))
				{
					phaseState.Present(sgame, presentation);
				}
			}

			return null;
		}

		/// <summary>
		/// At playback the sequence exits early on game over, on a hidden acting-player UI, or when
		/// not live; otherwise it shows the artifact slot prompt.
		/// </summary>
		public static void PresentReplacementChoices(SGame sgame, Presentation presentation, PillagePhaseState phaseState)
		{
			// We don't want the ability to choose to play out any time between the logic and the prompt because it will confuse the UI
			presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, 0, 1, () =>
			{
				if (GameController.Instance.SGame.GamePhase == GamePhaseT.GameOver)
					return;
				
				if (!GameController.GetPlayer(phaseState.actingPlayerIndex).IsUiVisible)
					return;
					
				// If we're playing back the log, don't pop up this UI
				if (!GameRecorder.IsLive)
					return;

				Entity source = GameController.Instance.TryGetObject<Entity>(phaseState.SourceIid);
				Player actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
				PlayerModifier targetModifier = GameController.Instance.GetObject<PlayerModifier>(phaseState.TargetPlayerModifierIid);

				// Falls back to the acting player as the prompt's source when the source visual is
				// not found.
				IEntity sourceEntity = actingPlayer;

				if (source != null)
					sourceEntity = source.IEntity;
				
				if (XDebug.Verify(sourceEntity != null))
				{
					if (XDebug.Verify(targetModifier != null))
					{
						// An out-of-turn decision timer is set only when it is not the acting
						// player's turn and the turn timer is running.
						if (!actingPlayer.IsCurrentTurn && GameController.Instance.IsTurnTimerActive())
							actingPlayer.SetDecisionTimer((float)ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
						
						TargetingController.Instance.GetArtifactCastTarget(actingPlayer, sourceEntity, targetModifier.CardData,
							target => { OnArtifactReplacementTarget(target, sgame, phaseState); });
					}
				}
			});
		}

		/// <summary>
		/// Turns the chosen slot into a Pillage action with the source card as actor, the modifier
		/// as target and the slot index as the value that ApplyPillageAction later reads as value0.
		/// </summary>
		private static void OnArtifactReplacementTarget(IEntity target, SGame sgame, PillagePhaseState phaseState)
		{
			SCard source = sgame.GetEntity<SCard>(phaseState.SourceIid);
			SPlayerModifier targetModifier = sgame.GetEntity<SPlayerModifier>(phaseState.TargetPlayerModifierIid);
			
			PlayerModifierSlot modifierSlot = target as PlayerModifierSlot;
			if (XDebug.Verify(modifierSlot != null))
			{
				if (XDebug.Verify(source != null))
				{
					if (XDebug.Verify(targetModifier != null))
					{
						GameAction action = GameAction.BuildPillage(source.BuildActionTarget(), targetModifier.BuildActionTarget(), modifierSlot.SlotIndex);
						GamePerformer.Instance.Perform(GameController.GetPlayer(phaseState.actingPlayerIndex), action);
					}
				}
			}
		}

		/// <summary>
		/// Checks run in order: phase is Pillage, the current state is a PillagePhaseState, the
		/// actor exists and matches the stored source, the target matches the stored modifier, and
		/// the acting player passes the turn check. The first failure's message is returned; null
		/// means the pillage was applied.
		/// </summary>
		public static string ApplyPillageAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (presentation.IsActive)
			{
				presentation.DebugDesc = "ApplyPillageAction";
			}

			if (sgame.GamePhase != GamePhaseT.Pillage)
			{
				return $"Pillage action not allowed in GamePhase {sgame.GamePhase}.";
			}

            PhaseState phaseState = sgame.CurrentPhaseState;
			if (phaseState == null)
			{
				return "PhaseStates is null or empty.";
			}

			PillagePhaseState pillagePhaseState = phaseState as PillagePhaseState;
			if (pillagePhaseState == null)
			{
				return "Expected PillagePhaseState state.";
			}

			// Get acting player
			if (sgame.GetEntity(action.actor.iid) == null)
			{
				return "invalid Pillage action: invalid actor";
			}
            if (action.actor.iid != pillagePhaseState.SourceIid)
            {
                return "invalid Pillage action: actor doesn't match phase state";
            }

            if (action.Target.iid != pillagePhaseState.TargetPlayerModifierIid)
            {
                return "Unexpected target player modifier";
            }
			
			SPlayer actingPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
			if (actingPlayer == null)
			{
                return "invalid Pillage action: invalid acting player";
			}

			// Get target player modifier
			SPlayerModifier targetModifier = sgame.GetEntity<SPlayerModifier>(action.Target.iid);
			if (targetModifier == null)
			{
				return "invalid targetPlayerModifier";
			}
			
			// Cause the pending phase state to present before applying the pillage since the replacement will discard the
			// pending phase state.
			if (presentation.IsActive)
			{
				// Must precede the replacement, which discards the pending phase state (see
				// comment above).
				pillagePhaseState.PresentPreEndPhaseState(presentation);
			}

            ApplyPillageAction(actingPlayer, targetModifier, (int)action.value0, presentation);
			
			if (presentation.IsActive)
			{
				Player uiActingPlayer = GameController.GetPlayer(actingPlayer.Index);

				if (XDebug.Verify(uiActingPlayer != null))
				{
					uiActingPlayer.CancelDecisionTimer();
				}
			}

			// Popping the phase state after the change ends the Pillage prompt.
			sgame.PopPhaseState();

			return null;
		}

		private static string ApplyPillageAction(SPlayer newSController, SPlayerModifier starget, int slotIndex, Presentation presentation)
		{
			// Out-of-range slot indices are rejected before the controller change; otherwise
			// ChangeController's result string is returned.
			if (!newSController.PlayerModifierSlots.IsValidIdx(slotIndex))
			{
				return "invalid slot index";
			}

			return starget.ChangeController(newSController, slotIndex);
		}
	}
}
