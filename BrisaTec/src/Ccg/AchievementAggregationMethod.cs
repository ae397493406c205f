/*
 * Two ways of aggregating achievement values, Sum or Max.
 */
namespace BrisaTec.Ccg {
	public enum AchievementAggregationMethod {
		Sum,
		Max
	}
}
