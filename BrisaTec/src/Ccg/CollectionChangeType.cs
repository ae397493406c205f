/*
 * Five collection change kinds, numbered 0 to 4 by position.
 */
namespace BrisaTec.Ccg {
	public enum CollectionChangeType {
		Added,
		Removed,
		Moved,
		Replaced,
		Reset
	}
}
