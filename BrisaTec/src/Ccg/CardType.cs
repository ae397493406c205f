namespace BrisaTec.Ccg {
	/// <summary>
	/// NumCardTypes equals Brand (5), so it counts the types before Brand; Invalid is -1 and lies
	/// outside that range.
	/// </summary>
	public enum CardType {
		Creature,
		Spell,
		LaneEnchantment,
		Artifact,

		/// <summary>
		/// Deprecated
		/// </summary>
		Item,
		Brand,

		/// <summary>
		/// Deprecated
		/// </summary>
		Path,

		/// <summary>
		/// Deprecated
		/// </summary>
		Power,

		Player,
		Wild,
		Event,

		NumCardTypes = Brand, //sans indirect types

		Invalid = -1
	}
}
