using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The 7 colors matter
    /// </summary>
    public enum ManaType
    {
        /// <summary>
        /// Values double as array indexes, 0 through 6.
        /// </summary>
        Blue = 0,
        Yellow = 1,
        Red = 2,
        Green = 3,
        Orange = 4,
        Purple = 5,
        /// <summary>
        /// Clear is a real color but is never counted in mana costs.
        /// </summary>
        Clear = 6, // not included in mana-costs

        /// <summary>
        /// Count is the number of colors, not a color; keep it last.
        /// </summary>
        Count = 7,
    }
}
