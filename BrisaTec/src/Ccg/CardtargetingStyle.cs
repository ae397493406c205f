/*
 * Targeting styles; None is the zero default value.
 */
namespace BrisaTec.Ccg {
	public enum CardTargetingStyle {
		None,
		TargetingController,
		CardInHand,
		CardInGraveyard,
	}
}
