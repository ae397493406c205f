/*
 * Returns the top card of the library of the player who owns the subexpression's entity, where the
 * top is the last index, Count - 1. With no player or an empty library, it builds an
 * SLibCardEntity holding IID.Invalid for that player index. A null entity gives null. It triggers
 * on Draw and targets cards of any relation.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyLibraryCardTop : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags => Trigger.Draw;

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Card) | TargetFlagPreset.AnyRelation;

		private EvalPropertyLibraryCardTop()
			: base(null)
		{
		}

		public EvalPropertyLibraryCardTop(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SPlayer player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
				if (player != null && player.library.Count > 0)
				{
					return player.library.GetLibCardEntity(player.library.Count - 1);
				}
				return new SLibCardEntity(context.sgame, entity.GetPlayerIdx(context.sgame), IID.Invalid, null, null);
			}
			return null;
		}
	}
}
