/*
 * Cast error codes, None at zero as the default.
 */
namespace BrisaTec.Ccg {
	public enum CastError {
		None,
		InternalError,
		OwnerCantPlay,
		AnotherPlayerIsMakingADecision,
	}
}
