/*
 * Yields 1 if the creature from its subexpression has MovedThisTurn set, and 0 otherwise. It
 * reports Move as its trigger. Its targets are fixed to creatures under any relation instead of
 * coming from the subexpression.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyMovedThisTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => Trigger.Move;

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature) | TargetFlagPreset.AnyRelation;

		private EvalPropertyMovedThisTurn()
			: base(null)
		{
		}

		public EvalPropertyMovedThisTurn(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SCreature creature;
				// Only creatures track movement; any other entity fails twice and reads as 0.
				if (XDebug.Verify((creature = entity as SCreature) != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2450))
				{
					return creature.MovedThisTurn ? 1 : 0;
				}
				// This second check's message names the entity that was not a creature.
				XDebug.Verify(condition: false, "Failed to get MovedThisTurn for sentity: {0}", entity, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2456);
			}
			// A null entity reaches here with no check logged.
			return 0L;
		}
	}
}
