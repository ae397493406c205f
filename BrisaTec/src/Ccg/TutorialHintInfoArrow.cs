/*
 * Directions a tutorial hint's arrow can point, with None for no arrow.
 */
namespace BrisaTec.Ccg {
public enum TutorialHintInfoArrow {
	None,
	Up,
	Down,
	Left,
	Right,
}
}
