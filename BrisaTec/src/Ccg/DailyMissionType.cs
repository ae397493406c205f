/*
 * Three mission types; Breadcrumb is zero and the default value.
 */
namespace BrisaTec.Ccg {
	public enum DailyMissionType {
		Breadcrumb,
		Daily,
		Elite,
	}
}
