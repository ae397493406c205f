/*
 * Three burn states; Available is zero and the default value.
 */
namespace BrisaTec.Ccg {
	public enum BurnState {
		Available,
		Burned,
		Unburnable
	}
}
