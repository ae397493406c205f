/*
 * Gives a target creature an extra standard or move action, either of a kind fixed when the effect
 * is built or, for Legacy, of a kind read from the ability's values. CanTarget and Activate share
 * InternalActivate, which runs every check in both modes but changes the creature and queues the
 * presentation only when perform is true, so a dry run reports the same errors as a real
 * activation.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
	public class GrantActionEffect : CardEffect
	{
        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }

		/// <summary>
		/// Legacy reads the action kind from the ability's values at activation time; Standard and
		/// Move fix it at construction.
		/// </summary>
		public enum GrantActionType
		{
			Legacy,
			Standard,
			Move,
		}

		GrantActionType ActionType;

		public GrantActionEffect(GrantActionType type)
		{
			ActionType = type;
		}

		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			// Dry run with perform false: nothing on the creature changes, so a non-null Error
			// here means Activate would fail the same way.
			return InternalActivate(ref context, ability, effectIndex, false).Error == null;
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, effectIndex, true);
		}

		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
		{
			// sanity
			if (context.STarget.ActionTargetType != ActionTarget.Type.Creature)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate GrantActionEffect: invalid target type");
			}

			SCreature creature = context.STarget as SCreature;
			if (creature == null)
			{
				// this should have failed game rule validation!
				return new ActivationResult(ActivationResultType.Error, "simulate GrantActionEffect: invalid target");
			}

			// A creature that left play or died before this effect resolved yields Destroyed
			// rather than Error.
			if (!creature.IsInPlay(context.sgame) || !creature.IsAlive)
			{
				// creature destroyed from other effects in the set
				return new ActivationResult(ActivationResultType.Destroyed);
            }

            // The stealth reveal result is built before the action switch and is what gets
            // returned on success; the error branches below discard it.
            ActivationResult ret = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

			switch (ActionType)
			{
				case GrantActionType.Legacy:
					// The value is indexed by effectIndex, not a fixed slot, so for effect 2 the
					// kind comes from Values[2]. Only 1 (standard) and 4 (move) are accepted; any
					// other number is an error even in a dry run.
					int type = ability.Values[effectIndex].EvaluateInteger(ref context);
					switch (type)
					{
						case 1:
							// Standard action
							if (perform)
							{
								creature.GrantStandardAction();
							}
							break;
						case 4:
							// Move action
							if (perform)
							{
								creature.GrantMoveAction();
							}
						    break;

						default:
							return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantActionEffect: invalid legacy action type: {0}", type));
				    }
					break;
				case GrantActionType.Standard:
					if (perform)
					{
						creature.GrantStandardAction();
					}
					break;
				case GrantActionType.Move:
					if (perform)
					{
						creature.GrantMoveAction();
					}
						break;

				default:
					return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantActionEffect: invalid action type: {0}", ActionType));
			    }

			if (context.sgame.IsPresentation & perform)
			{
				using (Presentation presentation = new Presentation("GrantAction"))
				{
					// The creature's state is copied to locals now so the delegate, which the
					// presentation runs later, shows the creature as it was after this grant even
					// if the simulation changes it afterwards.
					IID creatureIid = creature.Iid;
					SCreature.CreatureFlags creatureFlags = creature.flags;
					ushort standardActions = creature.StandardActions;
					ushort moveActions = creature.MoveActions;
					presentation.Sequence(creatureIid, PresentationChannel.Property, 0f, delegate
					{
						Creature presCreature = GameController.Instance.GetObject<Creature>(creatureIid);
						if (XDebug.Verify(presCreature != null))
						{
							presCreature.Flags = creatureFlags;
							presCreature.StandardActions = standardActions;
							presCreature.MoveActions = moveActions;
							presCreature.Controller.UpdateCreatureActionIndicators();
							presCreature.Controller.UpdatePlayerModifierActionIndicators();
						}
					});
				}
			}

			return ret;
		}
	}
}
