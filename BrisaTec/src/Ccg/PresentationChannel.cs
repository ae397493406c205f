/*
 * Bit flags for presentation channels, eleven single bits plus None and All.
 */
using System;

namespace BrisaTec.Ccg {
[Flags]
public enum PresentationChannel {
    None = 0x0,
    Marquee = 0x1,
    FocusCard = 0x2,
    PlayerHealth = 0x4,
    ManaBar = 0x8,
    Library = 0x10,
    Graveyard = 0x20,
    Emote = 0x40,
    PlayerModifiers = 0x80,
    Position = 0x100,
    Property = 0x200,
    Fx = 0x400,

    /// <summary>
    /// ~0 sets every bit, including bits no named channel uses.
    /// </summary>
    All = ~0x0,
}
}
