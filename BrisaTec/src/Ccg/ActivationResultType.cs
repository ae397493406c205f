/*
 * Bit flags for an activation outcome that combine by OR; no member has the value zero.
 */
using System;

namespace BrisaTec.Ccg {
	[Flags]
	public enum ActivationResultType {
		NoTargets = 0x1,
		Success = 0x2,
		Warded = 0x4,
		Invulnerable = 0x8,
		Blocked = 0x10,
		Zero = 0x20,
		Fizzled = 0x40,
		HasStealth = 0x80,
		IsAbilityRevealedToLocalPlayer = 0x8000000,
		GameOver = 0x10000000,
		CantTarget = 0x20000000,
		Destroyed = 0x40000000,
		/// <summary>
		/// Equals int.MinValue, the sign bit, so any value containing Error is negative.
		/// </summary>
		Error = -2147483648,
		DefaultFailed = Error | Destroyed | Fizzled,
		StealthFlagsMask = HasStealth | IsAbilityRevealedToLocalPlayer,
	}
}
