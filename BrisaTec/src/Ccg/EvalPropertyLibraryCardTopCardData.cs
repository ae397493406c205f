/*
 * Works like the top-card lookup but returns the CardData of the library's last entry, at index
 * Count - 1, instead of an entity. A null entity, a missing player or an empty library returns
 * null. It triggers on Draw and targets cards of any relation.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyLibraryCardTopCardData : EvalUnaryBase<ISEntity, CardData>
	{
		public override TriggerSet TriggerFlags => Trigger.Draw;

		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Card) | TargetFlagPreset.AnyRelation;

		private EvalPropertyLibraryCardTopCardData()
			: base(null)
		{
		}

		public EvalPropertyLibraryCardTopCardData(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override CardData Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				SPlayer player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
				if (player != null && player.library.Count > 0)
				{
					return player.library[player.library.Count - 1].Data;
				}
			}
			return null;
		}
	}
}
