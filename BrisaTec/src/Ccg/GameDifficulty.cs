/*
 * Difficulty levels: None 0, Easy 1, Hard 2.
 */
namespace BrisaTec.Ccg {
	public enum GameDifficulty {
		None,
		Easy,
		Hard
	}
}
