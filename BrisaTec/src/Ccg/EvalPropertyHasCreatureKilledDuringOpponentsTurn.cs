/*
 * Yields 1 if the player from its subexpression has HasCreaturedKilledDuringOpponentsTurn set, and
 * 0 otherwise. It reports Death as its trigger, and its targets are fixed to creatures.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyHasCreatureKilledDuringOpponentsTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.Death);

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature);

		private EvalPropertyHasCreatureKilledDuringOpponentsTurn()
			: base(null)
		{
		}

		public EvalPropertyHasCreatureKilledDuringOpponentsTurn(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SPlayer player;
				// Only players carry this flag; any other entity fails the check and reads as 0.
				if (XDebug.Verify((player = entity as SPlayer) != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2326))
				{
					return player.HasCreaturedKilledDuringOpponentsTurn ? 1 : 0;
				}
				// A non-player gives 0 after only the single failed check, with no second message
				// naming the entity.
				return 0L;
			}
			// A null entity gives 0 without any check running.
			return 0L;
		}
	}
}
