/*
 * Card locations, with None as the zero default value.
 */
namespace BrisaTec.Ccg {
	public enum CardLocation {
		None,
		Hand,
		Graveyard,
		Library,
	}
}
