/*
 * Explicit values: None 0, Attack 1, Health 2.
 */
namespace BrisaTec.Ccg {
	public enum DynamicValueType {
		None = 0,
		Attack = 1,
		Health = 2,
	}
}
