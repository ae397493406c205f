/*
 * Three focus states; Focused is zero and the default.
 */
namespace BrisaTec.Ccg {
	public enum ApplicationFocusState {
		Focused,
		Unfocused,
		Minimized
	}
}
