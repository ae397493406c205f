/*
 * Ten AI kinds numbered 0 to 9; Default is zero.
 */
namespace BrisaTec.Ccg {
	public enum AIType {
		Default,
		MonteCarlo,
		MonteCarloExperimental,
		Tutorial01,
		Tutorial02,
		Tutorial03,
		StoryTutorial01,
		StoryTutorial02,
		StoryTutorial03,
		StoryTutorial04
	}
}
