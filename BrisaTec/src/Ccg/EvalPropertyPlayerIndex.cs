/*
 * Returns the player index of the entity from its subexpression, as reported by GetPlayerIdx for
 * the current game, widened to long. It reports PropertyChanged and takes its targets from the
 * subexpression.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyPlayerIndex : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyPlayerIndex()
			: base(null)
		{
		}

		public EvalPropertyPlayerIndex(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			// A null entity returns 0 with a warning, which cannot be told apart from a real index
			// of 0.
			if (entity != null)
			{
				// Any entity type is accepted. The index comes from the entity itself with no
				// player lookup, so it does not have to match an existing player.
				return entity.GetPlayerIdx(context.sgame);
			}
			XDebug.LogWarning("sentity is null", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 1959);
			return 0L;
		}
	}
}
