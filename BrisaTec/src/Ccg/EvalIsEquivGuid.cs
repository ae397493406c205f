/*
 * Filters the entity sequence from the subexpression, keeping each entity whose CardData.equiv
 * equals the stored Guid, in the order the sequence yields them.
 */
using System.Collections.Generic;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalIsEquivGuid : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
	{
		[SerializeToJson]
		private readonly GUID Guid;

		private EvalIsEquivGuid()
			: base(null)
		{
		}

		public EvalIsEquivGuid(IEval<IEnumerable<ISEntity>> subexpression, GUID guid)
			: base(subexpression)
		{
			this.Guid = guid;
		}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			return InternalEvaluate(base.Subexpression.Evaluate(ref context));
		}

		/// <summary>
		/// This is an iterator, so nothing is read until the caller enumerates the result, and each
		/// enumeration walks the subexpression's sequence again.
		/// </summary>
		private IEnumerable<ISEntity> InternalEvaluate(IEnumerable<ISEntity> entities)
		{
			foreach (ISEntity entity in entities)
			{
				if (entity.CardData.equiv == Guid)
				{
					yield return entity;
				}
			}
		}
	}
}
