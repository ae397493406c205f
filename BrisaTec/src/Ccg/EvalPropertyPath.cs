/*
 * Returns a player's Path entity, taking the entity itself when it is an SPlayer and otherwise its
 * owner looked up by player index. A null entity or a missing player yields NullSEntity.Instance
 * rather than null.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyPath : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags => TriggerSet.None;

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyPath()
			: base(null)
		{
		}

		public EvalPropertyPath(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			SPlayer player = entity as SPlayer;
			if (player == null && entity != null)
			{
				player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
			}
			if (player == null)
			{
				return NullSEntity.Instance;
			}
			return player.Path;
		}
	}
}
