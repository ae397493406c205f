/*
 * Scripts the opponent for a tutorial match that acts only in its first round. Each Think call
 * returns one action: burn the first hand card that is not the Freki Scout while a burn is
 * available, then attack with the creature in lane 3, then summon the Freki Scout into lane 3 if
 * Yellow mana remains. Otherwise, and in every later round, it returns GameAction.Invalid.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg {
	public class AIStoryTutorial04 : ScriptAI {


		static readonly GUID FrekiScoutCardGuid			= new GUID(551509847956179085UL);

		/// <summary>
		/// The Freki Scout is summoned into this lane, and later in the same round the creature
		/// here is the one that attacks.
		/// </summary>
		const int FrekiScoutLaneIndex = 3;


		bool tutorialActive = false;

		public AIStoryTutorial04(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed) {

			tutorialActive = TutorialController.IsActive();
		}

		protected override GameAction Think(SGame sgame) {
			var splayer = sgame.GetPlayer(PlayerIndex);
			var team = splayer.Team;

			var oap = sgame.GetOppositePlayerIndex(PlayerIndex);
			var op = sgame.GetPlayer(oap);
			var oteam = op.Team;

			// With two players only Turn 0 and 1 give round 1, the single round handled below.
			var turn = sgame.Turn / sgame.players.Count + 1;

			if (!XDebug.Verify(splayer != null))
				return GameAction.Invalid;
			if (!XDebug.Verify(op != null))
				return GameAction.Invalid;

			if (false == tutorialActive)
				return GameAction.Invalid;

			switch(turn) {
				case 1:

					{
						if( splayer.IsBurnActionAvailable ) {
							var cardOrb = splayer.hand.Find((SCard card) => { return card.CardGuid != FrekiScoutCardGuid; });

							if (XDebug.Verify(cardOrb!=null))
								return GameAction.BuildBurn(cardOrb);
						}

						SCreature attackingCreature = team.GetCreatureFromLane(FrekiScoutLaneIndex);
						// ActingPlayer is set to this AI before CanAttack, so the attack check
						// runs for this player.
						sgame.ActingPlayer = PlayerIndex;
						if( attackingCreature != null && attackingCreature.CanAttack(sgame)) {

							// Targets the opposing creature in lane 3, then lane 2, then lane 4;
							// if none is there, the attack hits the opponent player through lane
							// 3.
							SCreature attackTarget = oteam.GetCreatureFromLane(attackingCreature.lane);
							if (attackTarget == null)
								attackTarget = oteam.GetCreatureFromLane(attackingCreature.lane-1);
							if (attackTarget == null)
								attackTarget = oteam.GetCreatureFromLane(attackingCreature.lane+1);

							if (attackTarget != null)
								return	GameAction.BuildAttack(attackingCreature, ActionTarget.BuildCreature(attackTarget));
							return GameAction.BuildAttack(attackingCreature, ActionTarget.BuildPlayer(op, attackingCreature.lane));
						}

						if( splayer.mana[(int)ManaType.Yellow] > 0) {
							var cardScout = splayer.hand.Find((SCard card) => { return card.CardGuid == FrekiScoutCardGuid; });

							if( XDebug.Verify(cardScout != null) ) {
								if( XDebug.Verify(splayer.CanSummonInLane(cardScout, FrekiScoutLaneIndex )) ) {
									return GameAction.BuildSummon(cardScout, splayer.TeamIndex, FrekiScoutLaneIndex);
								}

							}

						}


					}
					return GameAction.Invalid;

				default:
					return GameAction.Invalid;

			}
		}
	}
}
