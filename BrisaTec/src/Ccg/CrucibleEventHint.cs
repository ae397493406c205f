/*
 * Two hint values; None is zero and the default.
 */
namespace BrisaTec.Ccg {
	public enum CrucibleEventHint {
		None,
		Chest,
	}
}
