/*
 * Returns the number of creatures created this turn by the player from its subexpression, as a
 * long. It reports EnterPlay as its trigger. Its targets are fixed to creatures under any relation
 * instead of coming from the subexpression.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyCreaturesCreatedThisTurnCount : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => Trigger.EnterPlay;

		public override TargetFlagSet TargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Creature;

		private EvalPropertyCreaturesCreatedThisTurnCount()
			: base(null)
		{
		}

		public EvalPropertyCreaturesCreatedThisTurnCount(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SPlayer player;
				// Only players hold this count; any other entity fails twice and reads as 0, the
				// same as an empty turn.
				if (XDebug.Verify((player = entity as SPlayer) != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2386))
				{
					return player.CreaturesCreatedThisTurnCount;
				}
				// The extra check puts the entity in its message, so the log names the non-player
				// that was passed.
				XDebug.Verify(condition: false, "Failed to get CreaturesCreatedThisTurnCount for sentity: {0}", entity, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2392);
			}
			// A null entity returns 0 here without either check running.
			return 0L;
		}
	}
}
