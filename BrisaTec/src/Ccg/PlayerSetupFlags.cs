using System;

namespace BrisaTec.Ccg {
/// <summary>
/// different settings to exclude from a match
/// this flags MUST match the player account data flags
/// </summary>
[Flags]
public enum PlayerSetupFlags {
    /// <summary>
    /// Per the summary these bits must line up with the account flags, yet here Developer is bit 0
    /// and QMode bit 1.
    /// </summary>
    Developer = 1 << 0,
    QMode = 1 << 1,
}
}
