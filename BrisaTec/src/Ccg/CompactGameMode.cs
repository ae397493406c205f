/*
 * Five short game mode codes, Nil as the zero default.
 */
namespace BrisaTec.Ccg {
	public enum CompactGameMode {
		Nil,
		CAi,
		CHu,
		RAi,
		RHu,
	}
}
