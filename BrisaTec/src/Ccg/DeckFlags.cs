using System;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Must be in sync with client/Declarations/custom_attributes.cs
	/// </summary>
	[Flags]
	public enum DeckFlags {
		None = 0,
		Precon = 1,
		Arena = 1 << 1,

		StandardLegal = 1 << 2,
		Gauntlet = 1 << 3,

		Phantom = 1 << 10,
		Featured = 1 << 11,

		/// <summary>
		/// StandardLegal | Phantom, which is 1028.
		/// </summary>
		LegalMask = StandardLegal | Phantom
	}
}
