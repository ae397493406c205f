/*
 * Returns the name from the card data of the subexpression's entity. When the entity or its card
 * data is null, it falls back to an empty string.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyDisplayName : EvalUnaryBase<ISEntity, string>
	{
		/// <summary>
		/// Declares no triggers, and the target flags are passed through from the subexpression.
		/// </summary>
		public override TriggerSet TriggerFlags => TriggerSet.None;

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyDisplayName()
			: base(null)
		{
		}

		public EvalPropertyDisplayName(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override string Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				CardData cardData = entity.CardData;
				if (cardData != null)
				{
					return cardData.name;
				}
			}
			return string.Empty;
		}
	}
}
