/*
 * Visual is 1, Logical is 2, Both is their union 3.
 */
using System;

namespace BrisaTec.Ccg {
	[Flags]
	public enum ContainerFlags {
		Visual = 1,
		Logical = 1 << 1,
		Both = Visual | Logical,
	}
}
