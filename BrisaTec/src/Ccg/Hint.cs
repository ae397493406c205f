/*
 * Hint identifiers with explicit numbers 0 through 39, each one above the last, so values stay
 * fixed if lines move; None is 0 and therefore the default.
 */
namespace BrisaTec.Ccg {
	public enum Hint {
		None = 0,
		Zoom = 1,
		ZoomMinion = 2,
		ZoomEnchant = 3,
		ZoomSpell = 4,
		ZoomArtifact = 5,
		Burn = 6,
		BurnOnce = 7,
		BurnShuffle = 8,
		Summon = 9,
		SummonHaste = 10,
		SummonDefender = 11,
		Enchant = 12,
		CantPlayNoMana = 13,
		CantPlay = 14,
		CardHighlight = 15,
		PlayMinion = 16,
		CanAttackPlayer = 17,
		CanAttackLurker = 18, //can attack lurker, no other targets
		CanAttackDefender = 19,
		CanAttackMinion = 20,
		SummoningSickness = 21,
		ClearAttack = 22,
		EdgeLane = 23,
		BlockEnemy = 24, //block this enemy
		AnyBlocker = 25, //single blocker
		MultiBlocker = 26, //multi blocker please
		Move = 27,
		Combat = 28,
		PlayerLife = 29,
		Deckout = 30,
		HandMax = 31,
		SpentGem = 32,
		EphemeralZ = 33,
		Awaken = 34,
		Demise = 35,
		DeckEditor = 36,
		Power = 37,
		CastingCost = 38,
		DeckTracker = 39,
	}
}
