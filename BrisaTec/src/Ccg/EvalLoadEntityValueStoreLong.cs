/*
 * Reads a long from the value store of the entity its subexpression yields, using the key given at
 * construction. It reports PropertyChanged as its trigger and takes its targets from the
 * subexpression. A null entity, an entity without a value store and a key that is not present each
 * give 0.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalLoadEntityValueStoreLong : EvalUnaryBase<ISEntity, long>
	{
		/// <summary>
		/// Store key, serialized to JSON with the node so that a loaded node reads the same slot.
		/// </summary>
		[SerializeToJson]
		private string Key;

		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalLoadEntityValueStoreLong()
			: base(null)
		{
		}

		public EvalLoadEntityValueStoreLong(IEval<ISEntity> subexpression, string key)
			: base(subexpression)
		{
			this.Key = key;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity sentity = base.Subexpression.Evaluate(ref context);
			// Entities without a value store fail the check and read as 0.
			if (sentity != null && XDebug.Verify(sentity.ImplementsValuesStore, "EvalLoadEntityValueStoreLong() entity doesn't implement value store", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2209))
			{
				// A key never stored reads as 0, the same as a stored 0.
				if (sentity.ValueStoreMutable.TryGetValue(Key, out long value))
				{
					return value;
				}
				return 0L;
			}
			// A null entity reaches here without running the value store check, so nothing is
			// logged for it.
			return 0L;
		}
	}
}
