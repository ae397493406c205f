/*
 * Finds the lane enchantment tied to an entity's lane. A creature asks its owner's team for the
 * enchantment in its Lane, a lane enchantment returns itself, and a lane entity asks the team at
 * its TeamIndex. Any other non-null entity is reported through Verify, and every unmatched case
 * returns null.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyLaneEnchantment : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags => TriggerSet.None;

		public override TargetFlagSet TargetFlags => TargetFlagPreset.None;

		private EvalPropertyLaneEnchantment()
			: base(null)
		{
		}

		public EvalPropertyLaneEnchantment(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			// The casts are tried in this order and the first match wins, so a creature never
			// reaches the later checks.
			SCreature creature = entity as SCreature;
			if (creature != null)
			{
				return context.sgame.GetPlayer(creature.GetPlayerIdx(context.sgame)).Team.GetEnchantmentFromLane(creature.Lane);
			}
			SLaneEnchantment laneEnchantment = entity as SLaneEnchantment;
			if (laneEnchantment != null)
			{
				return laneEnchantment;
			}
			SLaneEntity laneEntity = entity as SLaneEntity;
			if (laneEntity != null)
			{
				return context.sgame.GetTeam(laneEntity.TeamIndex).GetEnchantmentFromLane(laneEntity.ISEntity.Lane);
			}
			// The check holds for null input, so only an unrecognized non-null entity is reported.
			XDebug.Verify(entity == null, "Failed to get lane enchantment of {0}", entity, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 1832);
			return null;
		}
	}
}
