/*
 * Node functions: none, or going to an area.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public enum NodeFunc
    {
        None,
        GoArea,
    }
}
