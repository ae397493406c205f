/*
 * Maps the subexpression's entity to its card type, casting CardData.type through int to a long.
 * It declares PropertyChanged as its trigger and passes the subexpression's target flags through.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyCardType : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyCardType()
			: base(null)
		{
		}

		public EvalPropertyCardType(IEval<ISEntity> subexpression)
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
					return (int)cardData.type;
				}
			}
			// -1 marks a null entity or missing card data, which keeps that case apart from a type
			// whose int value is 0.
			return -1L;
		}
	}
}
