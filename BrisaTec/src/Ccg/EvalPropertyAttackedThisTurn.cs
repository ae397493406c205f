/*
 * Yields 1 if the creature from its subexpression has attacked this turn by either of its two
 * attack flags, and 0 otherwise. It reports PostCombatAttack as its trigger. Its targets are fixed
 * to creatures under any relation instead of coming from the subexpression.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyAttackedThisTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => Trigger.PostCombatAttack;

		/// <summary>
		/// Targets are fixed here rather than taken from the subexpression.
		/// </summary>
		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature) | TargetFlagPreset.AnyRelation;

		private EvalPropertyAttackedThisTurn()
			: base(null)
		{
		}

		public EvalPropertyAttackedThisTurn(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SCreature creature;
				// Non-creature entities fail twice and read as 0.
				if (XDebug.Verify((creature = entity as SCreature) != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2418))
				{
					// Either kind of attack counts, so the result is 1 if the creature attacked by
					// any means this turn.
					return (!creature.AttackedThisTurn && !creature.AttackedThisTurnUsingStandard) ? 0 : 1;
				}
				// This second failed check names the entity in its message, so the log shows which
				// non-creature was passed.
				XDebug.Verify(condition: false, "Failed to get AttackedThisTurn for sentity: {0}", entity, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2424);
			}
			// A null entity reaches here with no check logged, unlike a non-creature.
			return 0L;
		}
	}
}
