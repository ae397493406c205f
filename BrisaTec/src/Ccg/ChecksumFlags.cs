/*
 * Checksum option bits: IgnoreIid is 1, ForceRecalculate is 2.
 */
using System;

namespace BrisaTec.Ccg {
	[Flags]
	public enum ChecksumFlags {
		None = 0,
		IgnoreIid = 1,
		ForceRecalculate = 1 << 1,
	}
}
