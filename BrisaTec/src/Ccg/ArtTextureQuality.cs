namespace BrisaTec.Ccg {
	/// <summary>
	/// _Count is 2, the number of real entries above it; it must stay last.
	/// </summary>
	public enum ArtTextureQuality {
		/// <summary>
		/// The index for the Low Quality resolution.
		/// </summary>
		Low,

		/// <summary>
		/// The index for the Default Resolution.
		/// </summary>
		Default,

		/// <summary>
		/// Internal indicator for how many art resolutions are available.
		/// </summary>
		_Count,
	}
}
