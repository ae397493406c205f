/*
 * Answers 1 when the card behind an entity lies in its owning player's graveyard, and 0 otherwise.
 * The entity resolves to an SCard directly or through a creature's or lane enchantment's SCard,
 * and its owner comes from its player index. Any failed check returns 0.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Preserve]
	internal class EvalPropertyIsInGraveyard : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		/// <summary>
		/// Keeps only the relation bits of the subexpression's flags and then adds Graveyard,
		/// because &amp; binds tighter than |.
		/// </summary>
		public override TargetFlagSet TargetFlags => base.Subexpression.TargetFlags & TargetFlagPreset.AnyRelation | TargetFlag.Graveyard;

		private EvalPropertyIsInGraveyard()
			: base(null)
		{
		}

		public EvalPropertyIsInGraveyard(IEval<ISEntity> subexpression)
			: base(subexpression)
		{
		}

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity entity = base.Subexpression.Evaluate(ref context);
			if (XDebug.Verify(entity != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2578))
			{
				SCard card = entity as SCard;
				if (card == null)
				{
					SCreature creature = entity as SCreature;
					if (creature != null)
					{
						card = creature.SCard;
					}
				}
				// Tried only when neither earlier step produced a card.
				if (card == null)
				{
					SLaneEnchantment laneEnchantment = entity as SLaneEnchantment;
					if (laneEnchantment != null)
					{
						card = laneEnchantment.SCard;
					}
				}
				SPlayer player;
				// Both the owner and the card must be found, and && makes the card check run only
				// after the owner is found.
				if (XDebug.Verify((player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame))) != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2598) && XDebug.Verify(card != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameCore\\Eval.cs", 2599))
				{
					return player.Graveyard.Contains(card) ? 1 : 0;
				}
			}
			return 0L;
		}
	}
}
