/*
 * Returns the guid value from the card data of the subexpression's entity, cast to long. It
 * returns 0 when the entity or its card data is null.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyGuid : EvalUnaryBase<ISEntity, long>
	{
		/// <summary>
		/// No triggers are declared, and the target flags pass through unchanged.
		/// </summary>
		public override TriggerSet TriggerFlags => TriggerSet.None;

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyGuid()
			: base(null)
		{
		}

		public EvalPropertyGuid(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				CardData cardData = entity.CardData;
				if (cardData != null)
				{
					return (long)cardData.guid.value;
				}
			}
			return 0L;
		}
	}
}
