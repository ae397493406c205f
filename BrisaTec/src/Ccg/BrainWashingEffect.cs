/*
 * Takes control of targeted enemy creatures and moves each one to the same lane index on the
 * acting player's side. InternalActivate serves both CanTarget, as a dry run, and Activate. For
 * each target it checks the acting player, team, creature state and lane before revealing stealth.
 * When performing, it then calls ChangeController and queues the lane-change animation.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class BrainWashingEffect : CardEffect
	{
		public override TargetFlagSet ValidTargetFlags
		{
			get { return TargetFlagPreset.Enemy | TargetFlag.Creature; }
		}

		/// <summary>
		/// Requires both no error and Success. Success is set only after a target passes every
		/// check, so an empty target list fails. The dry run always uses effect index 0.
		/// </summary>
		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			ActivationResult result = InternalActivate(ref context, ability, 0, false);
			return (result.Error == null) && result.Success;
		}

		/// <summary>
		/// A failing target returns a fresh result at once and drops the flags gathered from
		/// earlier targets. Those targets may already have changed controller when perform is true.
		/// </summary>
		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
		{
			SPlayer sownerPlayer = context.ActingPlayer;
			if (sownerPlayer == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: invalid activating player");
			}

			STeam sownerTeam = sownerPlayer.Team;
			if (sownerTeam == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: null team");
			}

			ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
			InitializeActivationResultStealth(ref result, context.sactor, ability);

			foreach (ISEntity target in context.GetTargets())
			{
				SCreature screature = target as SCreature;

				if (screature == null)
				{
					return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: invalid creature");
				}

				STeam screatureTeam = sownerPlayer.Team;
				if (screatureTeam == null)
				{
					return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: null team");
				}

				// A creature out of play or no longer alive reports Destroyed, not an error.
				if (!screature.IsInPlay(context.sgame) || !screature.IsAlive)
				{
					return new ActivationResult(ActivationResultType.Destroyed, null);
				}

				// The acting team's lane at the creature's lane index must be valid and empty. For
				// example, a creature in lane 2 can be taken only if the acting team has no
				// creature in its lane 2.
				int laneIndex = screature.Lane;
				if (!sownerTeam.lanes.IsValidIdx(laneIndex))
				{
					return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: invalid lane index");
				}

				if (sownerTeam.GetCreatureFromLane(laneIndex) != null)
				{
					return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: opposing lane must not have a creature in it");
				}

				TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, NullSEntity.Instance, null, perform);
				TryRevealStealthAndPresent(ref result, context.sgame, screature, NullSEntity.Instance, null, perform);

				if (perform)
				{
					// The old controller is read before ChangeController so that the animation can
					// remove the creature from that player's lane.
					SPlayer soldPlayer = context.sgame.GetPlayer(screature.GetPlayerIdx(context.sgame));
					screature.ChangeController(context.sgame, sownerPlayer, laneIndex);

					if (context.sgame.IsPresentation)
					{ using (Presentation p = Presentation.Build(context.sgame, "BrainWashingEffect"))
						{
							// Capture necessary values for deferred lambda execution to avoid allocation when not presenting
							IID creatureIid = screature.Iid;
							int oldPlayerIndex = soldPlayer.Index;
							int newPlayerIndex = sownerPlayer.index;
							int newTeamIndex = context.sgame.GetTeamIndex( newPlayerIndex );

							float animTime = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureBrainWashingTime;

							// Block calls are queued on both lane entities' Property channels at
							// time 0 with zero length, before the creature's sequence is queued on
							// all channels for CreatureBrainWashingTime.
							IID laneOneIid = screatureTeam.GetLaneEntity(laneIndex).Iid;
							p.Block(laneOneIid, PresentationChannel.Property, 0, 0);
							IID laneTwoIid = sownerTeam.GetLaneEntity(laneIndex).Iid;
							p.Block(laneTwoIid, PresentationChannel.Property, 0, 0);

							p.Sequence(creatureIid, PresentationChannel.All, 0, animTime, () =>
							{
								Creature gameObject = SceneSingleton<GameController>.Instance.TryGetObject<Creature>( creatureIid );
								Player oldPlayer = GameController.GetPlayer( oldPlayerIndex );
								Player newPlayer = GameController.GetPlayer( newPlayerIndex );

								if ( XDebug.Verify( gameObject != null && newPlayer != null ) )
								{
									Team newTeam = newPlayer.Team;
									if ( XDebug.Verify( newTeam != null ) )
									{
										Lane gameLane = newPlayer.Team.GetLaneByIndex( laneIndex );
										if ( XDebug.Verify( gameLane != null ) )
										{
											oldPlayer.RemoveCreatureFromLane( gameObject );
											gameObject.PlayRootMotionToLane( gameLane, animTime );
											gameObject.ChangeTeam( newTeamIndex, gameLane );
										}
									}
								}
							});
						}
					}
				}

				result.NoTargets = false;
				result.Success = true;
			}

			return result;
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, effectIndex, true);
		}
	}
}
