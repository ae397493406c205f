/*
 * Scripts the opponent for a tutorial match keyed on the raw game turn counter rather than a round
 * number. It acts only when that counter is 0, 2 or 4, and it does not check whether a tutorial is
 * active. Turn 0 burns or summons the first hand card into lane 0. Turn 2 burns, or attacks with
 * the lane-0 creature. Turn 4 summons a blocker through TeachBlocking once this player has lost
 * health.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg {
	public class AITutorial01 : ScriptAI {
		public AITutorial01(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed) {
		}

		protected override GameAction Think(SGame sgame) {
			var splayer = sgame.GetPlayer(PlayerIndex);
			var team = splayer.Team;

			var oap = sgame.GetOppositePlayerIndex(PlayerIndex);
			var op = sgame.GetPlayer(oap);
			var oteam = op.Team;

			if (!XDebug.Verify(splayer != null))
				return GameAction.Invalid;
			if (!XDebug.Verify(op != null))
				return GameAction.Invalid;

			// Any counter value other than 0, 2 or 4 falls through to GameAction.Invalid.
			switch(sgame.turn) {
				case 0:
					if( splayer.IsBurnActionAvailable ) {
						var idx = 0;
						var drop = splayer.GetCardInHand(idx);
						if (XDebug.Verify(drop != null))
							return GameAction.BuildBurn(drop);
					} else if (splayer.mana[(int)ManaType.Yellow] > 0) {
						var idx = 0;
						var cardStrigoi = splayer.GetCardInHand(idx);

						int targetLane = 0;

						if (XDebug.Verify(splayer.CanSummonInLane(cardStrigoi, targetLane)))
							return GameAction.BuildSummon(cardStrigoi, splayer.TeamIndex, targetLane);

					}

					return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);

				case 2:
					if( splayer.IsBurnActionAvailable ) {
						var idx = 0;
						var drop = splayer.GetCardInHand(idx);
						if (XDebug.Verify(drop != null))
							return GameAction.BuildBurn(drop);
					} else {

						SCreature attackingCreature = team.GetCreatureFromLane(0);
						sgame.ActingPlayer = PlayerIndex;
						if( attackingCreature != null && attackingCreature.CanAttack(sgame)) {

							// The player is attacked only when the opponent has no creature in
							// lane 0 or lane 1; if either lane holds one, no attack is built and
							// the turn ends.
							SCreature attackTarget = oteam.GetCreatureFromLane(0);
							if (attackTarget == null)
								attackTarget = oteam.GetCreatureFromLane(1);

							if (attackTarget == null) {
								return GameAction.BuildAttack(attackingCreature, ActionTarget.BuildPlayer(op, 0));
							}
						}


					}
					return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);

				case 4:
					// Below starting health, TeachBlocking places a blocker. At full health with a
					// creature still in lane 0, the switch breaks and Invalid is returned.
					if ( splayer.CurHealth < splayer.InitialHealth ) {
						return TeachBlocking( splayer, op );
					} else {
						var friend = team.GetCreatureFromLane(0);
						if (friend == null) {
							if ( splayer.IsBurnActionAvailable ) {
								var idx = 0;
								var drop = splayer.GetCardInHand(idx);
								if (XDebug.Verify(drop != null))
									return GameAction.BuildBurn(drop);
							}
							return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
						}

					}
					break;

			}
			return GameAction.Invalid;
		}


		/// <summary>
		/// Takes the first hand card and scans opponent lanes by index, summoning into the first
		/// index that holds an enemy creature and accepts the card on this player's side; with
		/// enemy creatures in lanes 1 and 3, lane 1 is tried first. An empty hand, or no lane that
		/// fits, ends the turn.
		/// </summary>
		GameAction TeachBlocking( SPlayer splayer, SPlayer opponent ) {

			int cardIndex = 0;
			if( splayer.HandCount > 0 ) {
				var card = splayer.GetCardInHand( cardIndex );

				STeam lanes = opponent.Team;
				for( int i=0; i<lanes.lanes.Count; ++i ) {
					var enemy = lanes.GetCreatureFromLane( i );
					if( enemy != null ) {
						if( splayer.CanSummonInLane( card, i ) ) {
							return GameAction.BuildSummon( card, splayer.TeamIndex, i );
						}
					}
				}
			}
			return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
		}

	}

}
