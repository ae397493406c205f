/*
 * Scripts the opponent for a two-round tutorial match. Think turns the shared turn counter into a
 * round number and returns one fixed action per call. In each round it burns the first hand card
 * while a burn is available. In round 2 it then summons that same slot's card with Yellow mana,
 * and otherwise ends the turn. Any other round, or a tutorial that was inactive at construction,
 * yields GameAction.Invalid.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg {
	public class AIStoryTutorial01 : ScriptAI {

		bool tutorialActive = false;


		public AIStoryTutorial01(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed) {

			// Read only once here, so the tutorial starting or stopping after construction does
			// not change what Think returns.
			tutorialActive = TutorialController.IsActive();
		}

		protected override GameAction Think(SGame sgame) {
			var splayer = sgame.GetPlayer(PlayerIndex);
			var team = splayer.Team;

			var oap = sgame.GetOppositePlayerIndex(PlayerIndex);
			var op = sgame.GetPlayer(oap);
			var oteam = op.Team;

			// Integer division gives a round number shared by both seats: with two players, Turn 0
			// and 1 map to round 1, and Turn 2 and 3 to round 2.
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
						var idx = 0;
						var cardFortune = splayer.GetCardInHand(idx);
						if (XDebug.Verify(cardFortune != null))
							return GameAction.BuildBurn(cardFortune);
					}
					return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);


				case 2:

					if( splayer.IsBurnActionAvailable ) {
						var idx = 0;
						var cardBrood = splayer.GetCardInHand(idx);
						if (XDebug.Verify(cardBrood != null))
							return GameAction.BuildBurn(cardBrood);
					} else if (splayer.mana[(int)ManaType.Yellow] > 0) {
						var idx = 0;
						var cardBrood = splayer.GetCardInHand(idx);

						int targetLane = 3;
						// Takes the lane of the first creature the opponent has; if the opponent
						// has none, the default lane 3 stays.
						foreach (var creature in op.Lanes.Creatures) {
							targetLane = creature.lane;
							break;
						}

						if (XDebug.Verify(splayer.CanSummonInLane(cardBrood, targetLane)))
							return GameAction.BuildSummon(cardBrood, splayer.TeamIndex, targetLane);

					}

					return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);





			}
			return GameAction.Invalid;
		}

	}
}
