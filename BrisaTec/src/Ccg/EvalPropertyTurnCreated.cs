/*
 * Returns the turn on which the creature from its subexpression was created, as a long. It
 * declares TriggerSet.None and TargetFlagPreset.None instead of following the subexpression's
 * targets.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyTurnCreated : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => TriggerSet.None;

		public override TargetFlagSet TargetFlags => TargetFlagPreset.None;

		private EvalPropertyTurnCreated()
			: base(null)
		{
		}

		public EvalPropertyTurnCreated(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SCreature creature;
				// Only creatures have a creation turn; other entities fail twice and read as 0,
				// like a null entity.
				if (XDebug.Verify((creature = entity as SCreature) != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2354))
				{
					return creature.TurnCreated;
				}
				// This second check's message names the entity that is not a creature.
				XDebug.Verify(condition: false, "Implement for entity: {0}", entity, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2360);
			}
			// Because null entities and non-creatures also give 0, a result of 0 cannot be told
			// apart from a creature whose TurnCreated is 0.
			return 0L;
		}
	}
}
