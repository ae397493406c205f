/*
 * Scripts the opponent for a four-round tutorial match, finding cards in hand by fixed card GUIDs.
 * Each Think call returns one action in a set priority: burn a chosen card while a burn is
 * available, then attack or summon, then end the turn. TrySummonBlocker places a creature in or
 * beside an opposing creature's lane. TryAttackNoLurkerBlocker attacks creatures that fail the
 * Lurking check before it attacks the player. Outside rounds 1 to 4, or when the tutorial was
 * inactive at construction, Think returns GameAction.Invalid.
 */
using System;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class AIStoryTutorial02 : ScriptAI {

		static readonly GUID StrigoiPupCardGuid			= new GUID(501535519090742263UL);
		static readonly GUID HellionCardGuid			= new GUID(822085162858791767UL);
		static readonly GUID IgnitionCardGuid			= new GUID(343709281869802715UL);
		static readonly GUID ScruffyVampireCardGuid		= new GUID(602516263119843307UL);

		/// <summary>
		/// Lane for the round-1 Strigoi Pup summon; round 2 attacks with whatever creature sits in
		/// this lane.
		/// </summary>
		const int summonLaneIndex = 3;
		const int summonLaneIndex2 = 4;

		bool tutorialActive = false;


		public AIStoryTutorial02(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed) {

			// Captured once at construction; Think returns Invalid on every call if the tutorial
			// was not active then.
			tutorialActive = TutorialController.IsActive();
		}

		protected override GameAction Think(SGame sgame) {
			var splayer = sgame.GetPlayer(PlayerIndex);
			var team = splayer.Team;

			var oap = sgame.GetOppositePlayerIndex(PlayerIndex);
			var op = sgame.GetPlayer(oap);
			var oteam = op.Team;

			// With two players, Turn 0 and 1 give round 1, Turn 2 and 3 give round 2, and Turn 6
			// and 7 give round 4.
			var turn = sgame.Turn / sgame.players.Count + 1;

			if (!XDebug.Verify(splayer != null))
				return GameAction.Invalid;
			if (!XDebug.Verify(op != null))
				return GameAction.Invalid;

			if (false == tutorialActive)
				return GameAction.Invalid;

			switch(turn) {
				case 1:
					if( splayer.IsBurnActionAvailable ) {

						// Round 1 burns the Hellion; once burning is no longer available and
						// Yellow mana remains, the Strigoi Pup is summoned into lane 3.
						var cardFortune = splayer.hand.Find((SCard card)=> { return card.CardGuid == HellionCardGuid; });

						if (XDebug.Verify(cardFortune!=null))
							return GameAction.BuildBurn(cardFortune);
					} else if (splayer.mana[(int)ManaType.Yellow] > 0) {

						var cardBrood = splayer.hand.Find((SCard card) => { return card.CardGuid == StrigoiPupCardGuid; });

						if (XDebug.Verify(cardBrood != null)) {
							int targetLane = summonLaneIndex;
							if (XDebug.Verify(splayer.CanSummonInLane(cardBrood, targetLane)))
								return GameAction.BuildSummon(cardBrood, splayer.TeamIndex, targetLane);
						}
					}
					return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);


				case 2:

					{

						if( splayer.IsBurnActionAvailable ) {
							var cardFortune = splayer.hand.Find((SCard card) => { return card.CardGuid == HellionCardGuid; });

							if (XDebug.Verify(cardFortune != null))
								return GameAction.BuildBurn(cardFortune);
						}

						SCreature attackingCreature = team.GetCreatureFromLane(summonLaneIndex);
						// ActingPlayer is set to this AI before CanAttack, so the check runs with
						// this player acting; the assignment stays on the shared game after Think
						// returns.
						sgame.ActingPlayer = PlayerIndex;
						if( attackingCreature != null && attackingCreature.CanAttack(sgame)) {

							// For an attacker in lane 3 this looks at opponent lanes 3, then 2,
							// then 4; if all three are empty, the attack goes at the opponent
							// player through lane 3.
							SCreature attackTarget = oteam.GetCreatureFromLane(attackingCreature.lane);
							if (attackTarget == null)
								attackTarget = oteam.GetCreatureFromLane(attackingCreature.lane-1);
							if (attackTarget == null)
								attackTarget = oteam.GetCreatureFromLane(attackingCreature.lane+1);

							if (attackTarget != null)
								return	GameAction.BuildAttack(attackingCreature, ActionTarget.BuildCreature(attackTarget));
							return GameAction.BuildAttack(attackingCreature, ActionTarget.BuildPlayer(op, attackingCreature.lane));
						}

						if (splayer.mana[(int)ManaType.Yellow] > 0) {
							// If any opposing creature is on board, a Pup, Hellion or Scruffy
							// Vampire is summoned near it, with no fallback to other creatures; if
							// there is none, the Ignition card is cast at the opponent player when
							// it is in hand.
							var opCreature = op.Lanes.Creatures.FirstOrDefault();
							if (opCreature != null ) {
								var blockerAction = TrySummonBlocker(splayer, op, false);
								if (blockerAction != GameAction.Invalid)
									return blockerAction;
							} else {
								var cardFortune = splayer.hand.Find((SCard card) => { return card.CardGuid == IgnitionCardGuid; });

								if( cardFortune != null ) {
									return GameAction.BuildCastSpell( cardFortune, new ActionTarget[1] { op.BuildActionTarget() } );
								}
							}

						}


						return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
					}

				case 3:
					{
						if( splayer.IsBurnActionAvailable ) {
							var oppCard = splayer.hand.Find((SCard card) => { return card.CardGuid == HellionCardGuid; });

							if (XDebug.Verify(oppCard != null))
								return GameAction.BuildBurn(oppCard);
						}
						// From round 3 on, the priority is blocker first, then an attack, then end
						// turn, so the attack only comes once no blocker can be summoned.
						GameAction blockerAction = TrySummonBlocker(splayer, op, true);
						if (blockerAction != GameAction.Invalid)
							return blockerAction;
						GameAction attackAction = TryAttackNoLurkerBlocker(sgame, splayer, op);
						if (attackAction != GameAction.Invalid)
							return attackAction;
						return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);

					}

				case 4:
					{

						if( splayer.IsBurnActionAvailable ) {
							// Round 4 burns the first hand card that is not the Scruffy Vampire,
							// so that card stays in hand for TrySummonBlocker.
							var oppCard = splayer.hand.Find((SCard card) => { return card.CardGuid != ScruffyVampireCardGuid; });

							if (XDebug.Verify(oppCard != null))
								return GameAction.BuildBurn(oppCard);
						}
						GameAction blockerAction = TrySummonBlocker(splayer, op, true);
						if (blockerAction != GameAction.Invalid)
							return blockerAction;
						GameAction attackAction = TryAttackNoLurkerBlocker(sgame, splayer, op);
						if (attackAction != GameAction.Invalid)
							return attackAction;
						return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);

					}

			}
			return GameAction.Invalid;
		}



		/// <summary>
		/// True when the creature's ThreatensLane reports Lurking for the lane of any creature
		/// owned by that creature's opponent. TryAttackNoLurkerBlocker passes an opposing creature,
		/// so the lanes checked are this AI's own creatures' lanes.
		/// </summary>
		private bool isCreatureThreateningLurker(SGame sgame, SCreature screature) {
			var opPlayer = sgame.GetOppositePlayer(screature.GetPlayerIdx(sgame));
			foreach (SCreature opCreature in opPlayer.Lanes.Creatures) {
				if (screature.ThreatensLane(sgame, opCreature.TeamIndex, opCreature.Lane) == ThreatenResult.Lurking)
					return true;
			}
			return false;
		}

		/// <summary>
		/// First pass: the first ready attacker that can reach an opposing creature whose lurking
		/// check is false attacks that creature. Second pass: the first ready attacker that can
		/// reach the player through its own lane attacks the player. Invalid means neither pass
		/// found an attack.
		/// </summary>
		private GameAction TryAttackNoLurkerBlocker(SGame sgame, SPlayer splayer, SPlayer opponent) {
			sgame.ActingPlayer = splayer.Index;
			SLanes lanes = splayer.Lanes;
			foreach( SCreature attacker in lanes.Creatures) {
				sgame.ActingPlayer = splayer.Index;
				if (attacker != null && attacker.CanAttack(sgame)) {
					foreach( SCreature target in opponent.Lanes.Creatures) {
						if (attacker.CanAttackLane(sgame, target.GetTeamIndex(sgame), target.lane)) {
							if( isCreatureThreateningLurker(sgame, target) == false ) {
								return GameAction.BuildAttack(attacker, ActionTarget.BuildCreature(target));
							}
						}
					}
				}
			}
			foreach( SCreature attacker in splayer.Lanes.Creatures) {
				if (attacker != null && attacker.CanAttack(sgame)) {
					if( attacker.CanAttackPlayerThroughLane(sgame, opponent.TeamIndex, attacker.lane )) {
						return GameAction.BuildAttack(attacker, ActionTarget.BuildPlayer(opponent, attacker.lane));
					}
				}
			}
			return GameAction.Invalid;
		}


		/// <summary>
		/// Acts only with Yellow mana. Card choice goes in this order: Strigoi Pup, Hellion,
		/// Scruffy Vampire, each only if no creature with that GUID is already in this player's
		/// lanes. With allowAnyCreature, it then takes the first creature card whose cost can be
		/// paid.
		/// </summary>
		private GameAction TrySummonBlocker(SPlayer splayer, SPlayer opponent, bool allowAnyCreature) {
			if( splayer.mana[(int)ManaType.Yellow] > 0) {
				SCard cardBrood = null;

				//prefer creatures on board to buff it
				var stringoiPupCount = splayer.Lanes.Creatures.Count((SCreature creature) => { return creature.CardGuid == StrigoiPupCardGuid; });
				if (cardBrood == null && stringoiPupCount < 1)
					cardBrood = splayer.hand.Find( (SCard card) => { return card.CardGuid == StrigoiPupCardGuid; });

				var hellionCount = splayer.Lanes.Creatures.Count((SCreature creature) => { return creature.CardGuid == HellionCardGuid; });
				if (cardBrood == null && hellionCount < 1)
					cardBrood = splayer.hand.Find((SCard card) => { return card.CardGuid == HellionCardGuid; });

				var scruffyVampireCount = splayer.Lanes.Creatures.Count((SCreature creature) => { return creature.CardGuid == ScruffyVampireCardGuid; });
				if( cardBrood == null && scruffyVampireCount < 1 )
					cardBrood = splayer.hand.Find((SCard card) => { return card.CardGuid == ScruffyVampireCardGuid; });

				if (cardBrood == null && allowAnyCreature) {
					//fallback to whatever creature that is cheap
					cardBrood = splayer.hand.Find((SCard card) => card.CardData.type == CardType.Creature && splayer.CanPayCastingCost(card));
				}

				if( cardBrood != null ) {

					// Opposing creatures are visited in enumeration order, and for each one its
					// own lane, then the lane below, then the lane above are tried; an opposing
					// creature in lane 2 gives lanes 2, 1, 3.
					foreach( var opCreature in opponent.Lanes.Creatures ) {
						var targetLane = opCreature.Lane;
						if( splayer.CanSummonInLane( cardBrood, targetLane ) ) {
							return GameAction.BuildSummon(cardBrood, splayer.TeamIndex, targetLane);
						}
						targetLane = opCreature.Lane-1;
						if (splayer.CanSummonInLane(cardBrood, targetLane)) {
							return GameAction.BuildSummon(cardBrood, splayer.TeamIndex, targetLane);
						}
						targetLane = opCreature.Lane+1;
						if (splayer.CanSummonInLane(cardBrood, targetLane)) {
							return GameAction.BuildSummon(cardBrood, splayer.TeamIndex, targetLane);
						}
					}
				}
			}

			// Invalid covers no mana, no eligible card, no opposing creature, or no lane accepting
			// the summon; Think then moves on to attacking or ending the turn.
			return GameAction.Invalid;
		}

	}
}
