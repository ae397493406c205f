/*
 * Tutorial levels in sequence, with Uninitialized first to mark no level chosen.
 */
namespace BrisaTec.Ccg {
public enum TutorialLevel {
	Uninitialized,
	Attack,
	ManaAndSpells,
	Abilities,
	MultiColor,
	CombinationBattle,
}
}
