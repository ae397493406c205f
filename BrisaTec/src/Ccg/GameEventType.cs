/*
 * Two game event kinds: HandCardSelect 0, HandCardMove 1.
 */
namespace BrisaTec.Ccg {
	public enum GameEventType {
		HandCardSelect,
		HandCardMove,
	}
}
