/*
 * Yields 1 if it is currently the turn of whoever owns the entity from its subexpression, and 0
 * otherwise. It first resolves the entity's player by index and asks IsPlayersTurn. If no player
 * is found, it falls back to a lane entity's TeamIndex and asks IsTeamsTurn. It reports
 * PropertyChanged and takes its targets from the subexpression.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyIsCurrentTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyIsCurrentTurn()
			: base(null)
		{
		}

		public EvalPropertyIsCurrentTurn(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			// Any entity with a player yields whether it is that player's turn.
			if (XDebug.Verify(entity != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2542) && XDebug.Verify(context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame)) != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2545))
			{
				// The player index is fetched again here rather than reused from the check above.
				return context.sgame.IsPlayersTurn(entity.GetPlayerIdx(context.sgame)) ? 1 : 0;
			}
			// Reached only when the entity is null or has no player; lane entities then report
			// whether it is their team's turn.
			SLaneEntity laneEntity = entity as SLaneEntity;
			// A null entity fails the null check both here and above, so it is logged twice before
			// returning 0. A non-null entity that has no player and is not a lane entity fails the
			// second check.
			if (XDebug.Verify(entity != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2552) && XDebug.Verify(laneEntity != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2553))
			{
				return context.sgame.IsTeamsTurn(laneEntity.TeamIndex) ? 1 : 0;
			}
			return 0L;
		}
	}
}
