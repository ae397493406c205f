/*
 * Lane positions fixed explicitly: Left 0, Middle 1, Right 2.
 */
namespace BrisaTec.Ccg {
	public enum FxLaneConstraintType {
		Left = 0,
		Middle = 1,
		Right = 2,
	}
}
