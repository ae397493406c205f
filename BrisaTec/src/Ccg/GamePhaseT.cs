/*
 * Twelve game phases numbered 0 to 11; None is the default.
 */
namespace BrisaTec.Ccg {
	public enum GamePhaseT {
		None,
		Play,
		EndTurn,
		Divination,
		DivinationAndDraw,
		DrawCardAndShuffle,
		ActivateTargetedAbility,
		GameOver,
		Pillage,
		DiscardEffect,
		DefyDeath,
		PlayCardOutOfTurn
	}
}
