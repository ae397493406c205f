/*
 * Yields 1 if the creature from its subexpression has HasBrokenStealth set, and 0 otherwise. It
 * reports BreakStealth as its trigger and takes its targets from the subexpression.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyHasBrokenStealth : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.BreakStealth);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyHasBrokenStealth()
			: base(null)
		{
		}

		public EvalPropertyHasBrokenStealth(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			// Only creatures carry this flag; other entities log a warning and read as 0.
			if (entity != null)
			{
				SCreature creature = entity as SCreature;
				if (creature != null)
				{
					return creature.HasBrokenStealth ? 1 : 0;
				}
				// This node logs a warning naming the entity instead of failing a check, as
				// sibling nodes do.
				XDebug.LogWarning(string.Format("EvalPropertyHasBrokenStealth - Unhandled entity: {0}", entity), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2154);
			}
			// A null entity reaches here with nothing logged.
			return 0L;
		}
	}
}
