/*
 * Button bit flags: Cancel is 32 >> 4 = 2, up to HardClose 32.
 */
using System;

namespace BrisaTec.Ccg {
	[Flags]
	public enum CardWheelControlFlags {
		None = 0,
		Ok = 1,
		Cancel = 32 >> 4,
		Custom0 = 32 >> 3,
		Custom1 = 32 >> 2,
		Custom2 = 32 >> 1,
		HardClose = 32,
	}
}
