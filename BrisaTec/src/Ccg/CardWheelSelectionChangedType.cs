/*
 * Three kinds of selection change: add, remove or reset.
 */
namespace BrisaTec.Ccg {
	public enum CardWheelSelectionChangedType {
		Add,
		Remove,
		Reset
	}
}
