/*
 * Event arguments that pair a PointerEventType with the Unity PointerEventData it came from, both
 * fixed at construction.
 */
using System;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class PointerEventArgs : EventArgs
    {
        public readonly PointerEventType Type;
        public readonly PointerEventData Data;

        public PointerEventArgs(PointerEventType type, PointerEventData data)
        {
            Type = type;
            Data = data;
        }
    }
}
