/*
 * Seven draft pools, numbered 0 to 6 in declared order.
 */
namespace BrisaTec.Ccg {
	public enum DraftPool {
		Common,
		Uncommon,
		Rare,
		Path,
		Power,
		MobPath,
		MobPower,
	}
}
