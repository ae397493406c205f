/*
 * Welcome flow stages with explicit values zero through six, so their numeric order is fixed.
 */
namespace BrisaTec.Ccg {
	public enum WelcomeStage {
		Init = 0,
		EarlyAccess = 1,
		Begin = 2,
		Hearth = 3,
		Magic = 4,
		End = 5,
		Close = 6
	}
}
