/*
 * Two card sets; Core is zero and so the default.
 */
namespace BrisaTec.Ccg {
	public enum CardSet {
		Core,
		Test,
	}
}
