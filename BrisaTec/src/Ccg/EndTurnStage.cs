/*
 * End turn stages: None 0, Ready 1, Hard 2, Timer 3.
 */
namespace BrisaTec.Ccg {
	public enum EndTurnStage {
		None,
		Ready,
		Hard,
		Timer,
	}
}
