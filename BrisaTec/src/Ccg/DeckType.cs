namespace BrisaTec.Ccg {
	/// <summary>
	/// Must be in sync with client/Declarations/custom_attributes.cs
	/// </summary>
	public enum DeckType {
		/// <summary>
		/// Explicit values, so the stored numbers stay fixed.
		/// </summary>
		Constructed = 0,
		Draft = 1,
	}
}
