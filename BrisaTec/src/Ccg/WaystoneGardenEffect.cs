/*
 * Moves the acting entity's lane enchantment to the lane of the target, within the target's team.
 * CanTarget and Activate share InternalActivate: CanTarget runs it with perform false, so
 * targeting checks the same conditions that activation uses. When performing, it moves the
 * enchantment in the simulation, fires Move triggers, and, in presentation games, schedules the
 * matching client-side move.
 */
using UnityEngine;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	/// <summary>
	/// Moves your enchantments in the same lane to an empty lane.
	/// </summary>
	class WaystoneGardenEffect : CardEffect
	{
		public override TargetFlagSet ValidTargetFlags
		{
			get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; }
		}


		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			// The target is accepted unless the result carries an error, so a result that would
			// fizzle still counts as targetable.
			return (this.InternalActivate(ref context, ability, false).Error == null);
		}


		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return this.InternalActivate(ref context, ability, true);
		}


		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, bool perform)
		{
			if (context.STarget == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate WaystoneGarden: invalid target");
			}

			// The destination lane is taken from the target, and the team is the target's team
			// rather than the actor's.
			int dstLane = context.STarget.Lane;

			SGame sgame = context.sgame;
			STeam team = sgame.GetTeam(context.STarget.GetTeamIndex(sgame));
			if (team == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate WaystoneGarden: null team");
			}

			SLaneEntity dstLaneEntity = team.GetLaneEntity(dstLane);
			if (dstLaneEntity == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate WaystoneGarden: failed to get lane");
			}

			// The source lane is taken from the acting entity.
			int srcLane = context.sactor.Lane;

			SLaneEnchantment srcEnchantment = team.GetEnchantmentFromLane(srcLane);
			if (srcEnchantment == null)
			{
				// The effect fizzles when the source lane has no enchantment or the destination
				// lane already holds one.
				return new ActivationResult(ActivationResultType.Fizzled, null);
			}

			if (team.GetEnchantmentFromLane(dstLane) != null)
			{
				return new ActivationResult(ActivationResultType.Fizzled, null);
			}

			ActivationResult activationResult = CardEffect.InitializeAndTryRevealStealthAndPresent(
						context.sgame, context.sactor, ability, context.STarget, null, perform);

			if (perform)
			{
				// Removing before adding keeps the enchantment from being in two lanes at once;
				// Move triggers then see both the source and destination lanes.
				team.RemoveEnchantmentFromLane(srcEnchantment);
				team.AddEnchantmentToLane(srcEnchantment, dstLane);

				SAbilities.TriggerAbilities(new SActivationContext(
							context.sgame,
							srcEnchantment,
							Trigger.Move,
							srcEnchantment,
							srcLane,
							dstLane));

				// Update presentation.
				if (context.sgame.IsPresentation)
				{
					using (Presentation presentation = Presentation.Build(context.sgame, "WaystoneGarden.InternalActivate"))
					{
						// The position and effects sequence for the enchantment lasts 0.75
						// seconds.
						float delayDuration = 0.75f;

						IID targetIid = dstLaneEntity.Iid;
						IID enchantmentIid = srcEnchantment.Iid;
						int playerIndex = srcEnchantment.GetPlayerIdx(context.sgame);

						// cannot view lane updates during this time as we chunk Updates inappropiately between state update and presentation states
						// that means we can't view the lane in motion otherwise it'd be showing states halfway between both lanes, which would be wrong
						// so lane state/update/presentation is blocked here.
						presentation.Block(targetIid, PresentationChannel.Property, 0, 0f);

						// The callback runs later and captures only ids and indices, so it looks
						// the client objects up again and does nothing if the player or the
						// enchantment can no longer be found.
						presentation.Sequence(enchantmentIid, PresentationChannel.Position | PresentationChannel.Fx, 0f, delayDuration, () =>
						{
							if (GameController.Instance.Players.IsValidIdx(playerIndex))
							{
								var targetPlayer = GameController.GetPlayer(playerIndex);
								if (targetPlayer != null)
								{
									var enchantment = GameController.Instance.TryGetObject<LaneEnchantment>(enchantmentIid);
									if (enchantment != null)
									{
										targetPlayer.RemoveEnchantmentFromLane(enchantment);
										targetPlayer.AddEnchantmentToLane(enchantment, targetPlayer.GetLaneByIndex(dstLane));
									}
								}
							}
						});
					}
				}
			}

			// Success is set in both the checking and the performing runs once the fizzle checks
			// have passed.
			activationResult.Success = true;
			return activationResult;
		}
	}
}
