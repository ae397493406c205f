/*
 * Resolves the player that controls an entity: a player is its own controller, and any other
 * entity is mapped through its player index to the game's player object. It triggers on
 * PropertyChanged and passes the subexpression's target flags through unchanged.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyController : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags;

		private EvalPropertyController()
			: base(null)
		{
		}

		public EvalPropertyController(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			SPlayer player = entity as SPlayer;
			if (player != null)
			{
				return player;
			}
			// A null subexpression result has no controller.
			if (entity == null)
			{
				return null;
			}
			return context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
		}
	}
}
