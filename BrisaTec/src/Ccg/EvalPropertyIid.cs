/*
 * Returns the instance id value of the subexpression's entity, or IID.Invalid's value for a null
 * entity. Unlike the card-data lookups, it never reads CardData.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyIid : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => TriggerSet.None;

		/// <summary>
		/// Reports no target flags rather than inheriting the subexpression's.
		/// </summary>
		public override TargetFlagSet TargetFlags => TargetFlagPreset.None;

		private EvalPropertyIid()
			: base(null)
		{
		}

		public EvalPropertyIid(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (entity != null)
			{
				return entity.Iid.value;
			}
			return IID.Invalid.value;
		}
	}
}
