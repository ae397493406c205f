/*
 * Kinds of setting change: add, move, remove, replace, set and reset.
 */
namespace BrisaTec.Util {
	public enum SettingChangedType {
		Add,
		Move,
		Remove,
		Replace,
		Set,
		Reset,
	}
}
