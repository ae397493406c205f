/*
 * Game modes fixed explicitly: FreeForAll 0, TwoHeadedGiant 1.
 */
namespace BrisaTec.Ccg {
	public enum GameMode {
		FreeForAll = 0,
		TwoHeadedGiant = 1
	}
}
