/*
 * Positions for inserting into a library: top, bottom, or shuffled in.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public enum LibraryInsertTarget
    {
        Top,
        Bottom,
        Shuffle,
    }
}
