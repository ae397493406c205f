namespace BrisaTec.Ccg {
	/// <summary>
	/// Ordered from lowest to highest sample count.
	/// </summary>
	public enum AntiAliasLevelT {

		/// <summary>
		/// anti-aliasing is disabled.
		/// </summary>
		Disabled,

		/// <summary>
		/// MSAA x2
		/// </summary>
		MSAAx2,

		/// <summary>
		/// MSAA x4
		/// </summary>
		MSAAx4,
	}
}
