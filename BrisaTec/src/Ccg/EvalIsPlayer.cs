/*
 * Yields 1 when the subexpression's entity is an SPlayer and 0 for any other entity, null
 * included, as a long.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalIsPlayer : EvalUnaryBase<ISEntity, long>
	{
		/// <summary>
		/// Re-evaluated on PropertyChanged, while the target flags are inherited unchanged from the
		/// subexpression.
		/// </summary>
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalIsPlayer()
			: base(null)
		{
		}

		public EvalIsPlayer(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			int result;
			if (!(base.Subexpression.Evaluate(ref context) is SPlayer))
			{
				result = 0;
			}
			else
			{
				result = 1;
			}
			return result;
		}
	}
}
