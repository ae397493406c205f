/*
 * Plain serializable value type holding four float insets, one per side (left, right, top,
 * bottom), set together by the constructor.
 */
using System;
using UnityEngine;

namespace BrisaTec
{
    [Serializable]
    public struct Margin
    {
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;

        public Margin(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }
}
