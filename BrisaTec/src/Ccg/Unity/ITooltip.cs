/*
 * A tooltip that fades in and out, with an OnFade callback taking a bool, and that can be offset
 * by a bias.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public interface ITooltip
    {
        Action<bool> OnFade { get; set; }
        void FadeIn();
        void FadeOut();
        void Destroy();
        void SetBias(Vector3 bias);
    }
}
