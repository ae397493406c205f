/*
 * Internal sort keys: StandardAction 0, MoveAction 1, Energy 2.
 */
namespace BrisaTec.Ccg {
	internal enum CreatureCyclingIconSortOrder {
		StandardAction,
		MoveAction,
		Energy,
	}
}
