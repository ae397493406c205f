/*
 * Struct pairing a long Threshold with a reward currency and amount.
 */
namespace BrisaTec.Ccg {
	public struct AchievementLevelSpec {
		public long Threshold;
		public Currency RewardCurrency;
		public int RewardAmount;
	}
}
