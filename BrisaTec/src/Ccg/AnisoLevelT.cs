namespace BrisaTec.Ccg {
	/// <summary>
	/// Selects how anisotropic filtering is applied to card textures.
	/// </summary>
	public enum AnisoLevelT {
		/// <summary>
		/// aniso is off.
		/// </summary>
		Disabled,
		/// <summary>
		/// aniso level is set per-texture.
		/// </summary>
		PerTexture,
		/// <summary>
		/// aniso is forced on.
		/// </summary>
		ForceOn,
	}
}
