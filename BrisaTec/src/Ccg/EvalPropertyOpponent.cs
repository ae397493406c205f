/*
 * Maps the subexpression's entity to the player opposite its owner, using the entity's player
 * index and GetOppositePlayer. A null entity fails the Verify check and yields null. It triggers
 * on PropertyChanged and inherits the subexpression's target flags.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyOpponent : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyOpponent()
			: base(null)
		{
		}

		public EvalPropertyOpponent(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (XDebug.Verify(entity != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 1878))
			{
				return context.sgame.GetOppositePlayer(entity.GetPlayerIdx(context.sgame));
			}
			return null;
		}
	}
}
