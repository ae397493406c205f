/*
 * Writes a long into an entity's value store under Key and returns the value written. A evaluates
 * to the entity and B to the value. Invalid terms, a null entity or a failed ImplementsValuesStore
 * check return 0 with nothing written.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalStoreEntityValueStoreLong : EvalBinOpBase<ISEntity, long, long>
	{
		[SerializeToJson]
		private string Key;

		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.A.TargetFlags;

		private EvalStoreEntityValueStoreLong()
			: base(null, null)
		{
		}

		public EvalStoreEntityValueStoreLong(IEval<ISEntity> subexpression, string key, IEval<long> b)
			: base(subexpression, b)
		{
			this.Key = key;
		}

		public override long Evaluate(ref SActivationContext context)
		{
			// This is checked before either term is evaluated, so neither A nor B runs when a term
			// or the key is missing.
			if (A == null || B == null || string.IsNullOrEmpty(Key))
			{
				XDebug.LogWarning("EvalStoreEntityValueStoreLong() invalid terms", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2242);
				return 0L;
			}
			ISEntity sentity = A.Evaluate(ref context);
			if (sentity != null && XDebug.Verify(sentity.ImplementsValuesStore, "EvalStoreEntityValueStoreLong() entity doesn't implement value store", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2247))
			{
				SValueStore valueStoreMutable = sentity.ValueStoreMutable;
				// B is evaluated only after the store is confirmed, so its side effects happen
				// only when a write follows.
				long value = B.Evaluate(ref context);
				valueStoreMutable[Key] = value;
				return value;
			}
			return 0L;
		}
	}
}
