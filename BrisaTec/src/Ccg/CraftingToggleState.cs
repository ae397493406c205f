/*
 * Crafting toggle states: None, Unmake, Make, numbered 0 to 2.
 */
namespace BrisaTec.Ccg {
	public enum CraftingToggleState {
		None,
		Unmake,
		Make,
	}
}
