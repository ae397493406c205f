/*
 * Five currencies numbered 0 to 4; Gold is the default.
 */
namespace BrisaTec.Ccg {
	public enum Currency {
		Gold,
		Mythril,
		Essence,
		Emblem,
		RealMoney,
	}
}
