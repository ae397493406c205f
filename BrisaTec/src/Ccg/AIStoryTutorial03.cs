/*
 * Scripts the opponent for a three-round tutorial match built around the Stone Mother card. In
 * every round Think first burns the first hand card that is not the Stone Mother while a burn is
 * available. In round 3 it then tries to summon the Stone Mother through TrySummonBlocker. Once no
 * burn is left, rounds 1 and 2 and any other round return GameAction.Invalid rather than an
 * end-turn action.
 */
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class AIStoryTutorial03 : ScriptAI {

		static readonly GUID StoneMotherCardGuid		= new GUID(807180978756029077UL);

		bool tutorialActive = false;

		public AIStoryTutorial03(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed) {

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

			// With two players, Turn 0 and 1 give round 1, Turn 2 and 3 round 2, and Turn 4 and 5
			// round 3.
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

						var cardOrb = splayer.hand.Find((SCard card) => { return card.CardGuid != StoneMotherCardGuid; });

						if (XDebug.Verify(cardOrb!=null))
							return GameAction.BuildBurn(cardOrb);
					}
					return GameAction.Invalid;


				case 2:

					if( splayer.IsBurnActionAvailable ) {

						var cardOrb = splayer.hand.Find((SCard card) => { return card.CardGuid != StoneMotherCardGuid; });

						if (XDebug.Verify(cardOrb != null))
							return GameAction.BuildBurn(cardOrb);
					}
					return GameAction.Invalid;


				case 3:
					{
						if( splayer.IsBurnActionAvailable ) {
							var cardOrb = splayer.hand.Find((SCard card) => { return card.CardGuid != StoneMotherCardGuid; });

							if (XDebug.Verify(cardOrb != null))
								return GameAction.BuildBurn(cardOrb);
						}
						GameAction blockerAction = TrySummonBlocker(splayer, op);
						if (blockerAction != GameAction.Invalid)
							return blockerAction;
						return GameAction.Invalid;

					}
			}
			return GameAction.Invalid;
		}
		/// <summary>
		/// Summons the Stone Mother only with Yellow mana, only when one is in hand and none is
		/// already in this player's lanes. Lanes near opposing creatures are tried first: same
		/// lane, then below, then above. After that come the lanes directly beside each of this
		/// player's own creatures; an own creature in lane 2 offers lane 1, then lane 3.
		/// </summary>
		private GameAction TrySummonBlocker(SPlayer splayer, SPlayer opponent) {
			if( splayer.mana[(int)ManaType.Yellow] > 0) {
				SCard cardBrood = null;

				var stoneMotherCount = splayer.Lanes.Creatures.Count((SCreature creature) => { return creature.CardGuid == StoneMotherCardGuid; });
				if (cardBrood == null && stoneMotherCount < 1)
					cardBrood = splayer.hand.Find( (SCard card) => { return card.CardGuid == StoneMotherCardGuid; });

				if(cardBrood != null) {

					foreach (var opCreature in opponent.Lanes.Creatures ) {
						var targetLane	= opCreature.Lane;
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
					foreach (var friendlyCreature in splayer.Lanes.Creatures ) {
						var targetLane = friendlyCreature.Lane-1;
						if (splayer.CanSummonInLane(cardBrood, targetLane)) {
							return GameAction.BuildSummon(cardBrood, splayer.TeamIndex, targetLane);
						}
						targetLane = friendlyCreature.Lane+1;
						if (splayer.CanSummonInLane(cardBrood, targetLane)) {
							return GameAction.BuildSummon(cardBrood, splayer.TeamIndex, targetLane);
						}
					}

				}


			}

			return GameAction.Invalid;
		}
	}
}
