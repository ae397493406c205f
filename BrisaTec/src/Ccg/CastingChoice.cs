/*
 * Casting side choice: None 0, Left 1, Right 2.
 */
namespace BrisaTec.Ccg {
	public enum CastingChoice {
		None,
		Left,
		Right,
	}
}
