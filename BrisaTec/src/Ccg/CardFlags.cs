/*
 * Bit flags: Phantom is 1, Generated is 2; None means neither.
 */
using System;

namespace BrisaTec.Ccg {
	[Flags]
	public enum CardFlags {
		None = 0,
		Phantom = 1,
		Generated = 1 << 1,
	}
}
