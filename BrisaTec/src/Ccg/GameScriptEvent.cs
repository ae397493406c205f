/*
 * Script event kinds; only None is fixed at 0, the rest follow implicitly.
 */
namespace BrisaTec.Ccg {
	public enum GameScriptEvent {
		None = 0,
		BeginGame,
		EndGame,
		WinMatch,
		BeginPlayPhase,
		EndPlayPhase,

		/// <summary>
		/// Burn is 6; inserting any member above shifts it and every later value.
		/// </summary>
		Burn,
		PlayCard,
		Summon,
		PreCombatAttack,
		DealDamage,
		DealCombatDamageToPlayer,
		DealCombatDamageToCreature,
		TakeDamage,
		TakeCombatDamage,
		HealthGained,
		HealthLost,
		Death,
		CastSpell,
		CombatKill,
		NonCombatKill,
		SelectionChanged,
		BeginDrag,
		EndDrag,
		UniqueCards,

		CompleteDailyMission,
		WinLastGauntlet,

		BuyPack,
		OpenPack,

		EditDeck,
		CompleteMission,
	}
}
