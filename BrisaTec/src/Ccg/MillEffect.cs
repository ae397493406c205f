/*
 * Mills a count of cards, read from the ability's value at effectIndex, from a targeted player's
 * library via SPlayer.MillCards.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class MillEffect : CardEffect
	{
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Player;
		
		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate MillEffect: invalid target type");
			}

			SPlayer targetPlayer = context.STarget as SPlayer;
			if (targetPlayer == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate MillEffect: invalid target player");
			}

			int count = ability.Values[effectIndex].EvaluateInteger(ref context);
			// The count is passed on unchecked; only MillCards' return decides the result, with
			// zero or less giving NoTargets.
			if (targetPlayer.MillCards(context.sgame, count) <= 0)
			{
				return new ActivationResult(ActivationResultType.NoTargets);
			}

			return new ActivationResult(ActivationResultType.Success);
		}
	}
}
