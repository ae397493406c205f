/*
 * Emote categories from Greeting 0; Count, kept last, equals 12.
 */
namespace BrisaTec.Ccg {
	public enum EmoteClass {
		Greeting = 0,
		Win,
		Lose,
		Praise,
		Diss,
		Thanks,
		Oops,
		Threaten,
		Boast,
		GoodGame,
		PlayAgain,
		Thinking,
		Count // must be last
	}
}
