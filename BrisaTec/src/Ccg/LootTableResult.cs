/*
 * Outcome of a loot table operation: success, a non-unique result, or internal error.
 */
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public enum LootTableResult
    {
        Success,
        NotUnique,
        InternalError,
    }
}
