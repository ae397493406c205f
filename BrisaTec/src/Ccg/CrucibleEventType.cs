/*
 * Four crucible event kinds; Gold is zero and the default.
 */
namespace BrisaTec.Ccg {
	public enum CrucibleEventType {
		Gold,
		Chest,
		OneOf,
		AllOf,
	}
}
