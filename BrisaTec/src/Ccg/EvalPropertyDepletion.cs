/*
 * Returns the player's EmptyDrawDamage as its depletion value, for the player from its
 * subexpression. It reports PropertyChanged and takes its targets from the subexpression.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyDepletion : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyDepletion()
			: base(null)
		{
		}

		public EvalPropertyDepletion(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			// There is no separate null test. A null entity also fails this check, so a null
			// entity is logged the same way a non-player is.
			SPlayer player;
			// Only players have depletion; any other entity fails the check and reads as 0.
			if (XDebug.Verify((player = entity as SPlayer) != null, "Unable to get depletion of {0}", entity, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2275))
			{
				return player.EmptyDrawDamage;
			}
			return 0L;
		}
	}
}
