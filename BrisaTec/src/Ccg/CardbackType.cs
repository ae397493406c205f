/*
 * Two cardback parts; Background is zero and the default.
 */
namespace BrisaTec.Ccg {
	public enum CardbackType {
		Background,
		Trim,
	}
}
