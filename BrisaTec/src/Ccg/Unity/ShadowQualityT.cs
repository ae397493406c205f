/*
 * Shadow quality choices, from disabled at zero to high at two.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BrisaTec.Ccg
{
    public enum ShadowQualityT
    {
        Disabled = 0,
        Low = 1,
        High = 2
    }
}
