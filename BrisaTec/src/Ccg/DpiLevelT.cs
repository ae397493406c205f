namespace BrisaTec.Ccg {
	/// <summary>
	/// Standard aims at 1080p; High renders sharper on higher-resolution displays.
	/// </summary>
	public enum DpiLevelT {
		/// <summary>
		/// dynamic resolution scaling is disabled.
		/// </summary>
		Disabled,

		/// <summary>
		/// Targets a 1080p screen resolution.
		/// </summary>
		Standard,

		/// <summary>
		/// Similar to standard, but with the goal to be sharper on higher-resolution displays.
		/// </summary>
		High,
	}
}
