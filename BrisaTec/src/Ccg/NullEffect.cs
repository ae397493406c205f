/*
 * Changes nothing in the game and only reports whether a target exists, with stealth set from the
 * ability's revealed flags or, without an ability, the all-players flags.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class NullEffect : CardEffect
	{		
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.None;

	    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			// null effect, simply succeed if there's at least one target

			ActivationResult result = new ActivationResult(ActivationResultType.Success);

			CardEffect.InitializeActivationResultStealth(ref result, context.sactor, ability != null ? ability.revealedStealth : context.sgame.AllPlayersRevealedFlags);

			// For example, TargetCount 1 with a singular STarget equal to NullSEntity.Instance
			// gives NoTargets.
			if (context.TargetCount == 0 || (context.IsSingularTarget && (context.STarget == null || context.STarget == NullSEntity.Instance)))
			{
				result.NoTargets = true;
			}
			else
			{
				result.Success = true;
				result.NoTargets = false;
			}

	        return result;
	    }
	}
}
