/*
 * Packs the target player's creatures and/or lane enchantments toward one end of that player's
 * lane range, leaving no gaps. The direction comes from a stored "CastingChoice" value and
 * defaults to Right. CanTarget and Activate share InternalActivate: with perform false it only
 * validates the player and team; with perform true it moves entities on the team at once through
 * TryMove and records each move. Move triggers then fire for every recorded move, and in
 * presentation mode each move is replayed as an animation that moves the matching visual.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	class MarchingOrdersEffect : CardEffect
	{
		/// <summary>
		/// Choose which lane occupants are compacted; when both are set, each kind keeps its own
		/// destination cursor.
		/// </summary>
		private bool includeCreatures;
		private bool includeEnchantments;

		public MarchingOrdersEffect(bool includeCreatures, bool includeEnchantments)
		{
			this.includeCreatures = includeCreatures;
			this.includeEnchantments = includeEnchantments;
		}
		
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Player;
		
		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			// With perform false nothing is moved, so targeting is decided only by whether
			// validation produced an error.
			return InternalActivate(ref context, ability, false).Error == null;
		}

		/// <summary>
		/// Describes one move that has already been applied, kept so triggers and animations run
		/// after every move is done.
		/// </summary>
		struct MoveContext
		{
			public readonly IID Iid;
			public readonly int LaneSrc;
			public readonly int LaneDst;

			public MoveContext(IID iid, int laneSrc, int laneDst)
			{
				Iid = iid;
				LaneSrc = laneSrc;
				LaneDst = laneDst;
			}
		}
		
		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, bool perform)
		{
			
			SPlayer targetPlayer = context.STarget as SPlayer;
			if (targetPlayer == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate MarchingOrders: invalid player");
			}

			STeam team = targetPlayer.Team;
			if (team == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate MarchingOrders: null team");
			}
			
			ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
			
			if (perform)
			{
				// Only a stored int that is a defined CastingChoice equal to Left switches to
				// Left; a missing store or key, a non-int value or any other value keeps Right.
				CastingChoice choice = CastingChoice.Right;

				if (context.ValueStore != null)
				{
					if (context.ValueStore.TryGetValue("CastingChoice", out var storedValue))
					{
						if (XDebug.Verify(storedValue is int))
						{
							int intChoice = (int) storedValue;
							if (Enum.IsDefined(typeof(CastingChoice), storedValue) && intChoice == (int)CastingChoice.Left)
							{
								choice = CastingChoice.Left;
							}
						}
					}
				}

				List<MoveContext> moves = new List<MoveContext>();

				targetPlayer.GetLaneIndexes(out int laneOurMin, out int laneOurMax);

				int increment;
				int first;
				int last;
				// Right walks from the highest lane down so entities pack toward the max end; Left
				// walks upward toward the min end. Example: lanes 0..3 with Right gives first 3,
				// last 0, increment -1, and the loop visits 3, 2, 1, 0.
				if (choice == CastingChoice.Right)
				{
					first = laneOurMax;
					last = laneOurMin;
					increment = -1;
				}
				else
				{
					first = laneOurMin;
					last = laneOurMax;
					increment = 1;
				}

				// Separate cursors let creatures and enchantments compact independently of each
				// other.
				int dstCreature = first;
				int dstLaneEnchant = first;
				
				// The loop ends when laneSrc steps one past last in the direction of travel, which
				// for Right over lanes 0..3 is -1.
				for (int laneSrc = first; laneSrc != last + increment; laneSrc += increment)
				{
					if (includeCreatures)
					{
						// Passing the team's lane methods as delegates lets the same TryMove logic
						// handle either kind of entity.
						TryMove(laneSrc, ref dstCreature, increment, moves, team.GetCreatureFromLane, team.RemoveCreatureFromLane, team.AddCreatureToLane);
					}

					if (includeEnchantments)
					{
						TryMove(laneSrc, ref dstLaneEnchant, increment, moves, team.GetEnchantmentFromLane, team.RemoveEnchantmentFromLane, team.AddEnchantmentToLane);
					}
				}

				// Triggers fire only after all moves are applied, so each Move trigger runs
				// against the final lane layout.
				foreach (MoveContext move in moves)
				{
					ISEntity entity = context.sgame.GetEntity(move.Iid);
					SAbilities.TriggerAbilities(new SActivationContext(context.sgame, entity, Trigger.Move, entity, move.LaneSrc, move.LaneDst));

					if (entity.ActionTargetType == ActionTarget.Type.Creature)
					{
						SCreature creature = entity as SCreature;
						if (creature != null)
						{
							creature.MovedThisTurn = true;
						}
					}
				}

				if (context.sgame.IsPresentation && moves.Count > 0)
				{
					using (Presentation presentation = Presentation.Build(context.sgame, "MarchingOrders.InternalActivate"))
					{
						int playerIndex = targetPlayer.Index;
						float animLength = 0.75f;
						foreach (MoveContext move in moves)
						{
							SLaneEntity entity = team.GetLaneEntity(move.LaneDst);
							presentation.Block(entity.Iid, PresentationChannel.Property, 0, 0);
							
							// At playback the lambda looks up the player by index and the visual
							// by IID, then re-seats it in the destination lane; creatures also get
							// the MovedThisTurn flag, and enchantments have their art rebuilt for
							// the new lane.
							presentation.Sequence(move.Iid, PresentationChannel.Position | PresentationChannel.Fx, 0, animLength, ()=>
							{
								if (GameController.Instance.Players.IsValidIdx(playerIndex))
								{
									Player player = GameController.GetPlayer(playerIndex);
									if (player != null)
									{
										MonoBehaviour moveTarget = GameController.Instance.TryGetObject<MonoBehaviour>(move.Iid);
										if (moveTarget is Creature creature)
										{
											player.RemoveCreatureFromLane(creature);
											player.AddCreatureToLane(creature, player.GetLaneByIndex(move.LaneDst), creature.GetLaneLine(), true);
											creature.Flags |= SCreature.CreatureFlags.MovedThisTurn;
										}
										else if (moveTarget is LaneEnchantment enchantment)
										{
											player.RemoveEnchantmentFromLane(enchantment);
											player.AddEnchantmentToLane(enchantment, player.GetLaneByIndex(move.LaneDst));
											enchantment.SetupArt(enchantment.CardData, player.GetLaneByIndex(move.LaneDst));
										}
									}
								}
								
							});
						}
					}
				}
			}

			result.Success = true;
			return result;
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, true);
		}
		
		/// <summary>
		/// Moves the entity in laneSrc to laneDst only when laneDst is empty. Example with Right
		/// over lanes 0..3 and creatures in lanes 3 and 1: source 3 finds lane 3 occupied by
		/// itself, stays, and the cursor moves to 2; source 2 is empty; source 1 moves to lane 2
		/// and the cursor moves to 1.
		/// </summary>
		private void TryMove<TSEntity>(int laneSrc, ref int laneDst, int dir, List<MoveContext> moves,
			Func<int , TSEntity> getFromLane, Action<TSEntity> removeFromLane, Action<TSEntity, int> addToLane) where TSEntity : ISEntity
		{
			TSEntity srcEntity = getFromLane(laneSrc);
			if (srcEntity != null)
			{
				if (getFromLane(laneDst) == null)
				{
					removeFromLane(srcEntity);
					addToLane(srcEntity, laneDst);
					moves.Add(new MoveContext(srcEntity.Iid, laneSrc, laneDst));
				}
				
				// The cursor advances whenever the source held an entity, even if it stayed put,
				// so an occupied destination is stepped over.
				laneDst = laneDst + dir;
			}
		}
	}
}
