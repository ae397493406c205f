using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Ordered by precedence (lower values are overriden by higher values in the Highlight system).
	/// </summary>
	[Flags]
	public enum HighlightStyleFlags {
		/// <summary>
		/// Higher bits win over lower ones when several highlights apply, so Targeted takes
		/// precedence.
		/// </summary>
		None = 0,
		Actionable = 1,
		Burning = 1 << 1,
		Casting = 1 << 2,
		Selected = 1 << 3,
		Targetable = 1 << 4,
		Targeted = 1 << 5,
	}
}
