/*
 * Four discard methods, numbered 0 to 3 in declared order.
 */
namespace BrisaTec.Ccg {
	public enum DiscardEffectMethod {
		Discard,
		Random,
		DiscarderChooses,
		DiscardeeChooses,
	}
}
