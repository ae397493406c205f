/*
 * Explicit decision kinds: None 0, Burn 1, Play 2, Act 3.
 */
namespace BrisaTec.Ccg {
	public enum AIDecisionType {
		None = 0,
		Burn = 1,
		Play = 2,
		Act = 3,
	}
}
