/*
 * Draws a rectangular outline through a line renderer and exposes the particle system's emission
 * as plain properties for other code to set. On enable it rebuilds the outline from the
 * RectTransform's rect and reapplies the width multiplier, which scales LineThickness into the
 * renderer's thickness.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Glowing border around a rect: the line renderer draws the outline and the particle system
    /// emits along it; buttons drive its width, emission rate and bursts.
    /// </summary>
    public class TouchableBorder : MonoBehaviour
    {
        public TouchableBorderLineRenderer LineRenderer;
        public ParticleSystem Particles;
        public float LineThickness = 2f;

        private float widthMultiplier = 1f;

        public float EmissionRate
        {
            // Reads and writes go through the emission module; without a particle system the rate
            // reads as 0 and writes are ignored.
            get { return Particles != null ? Particles.emission.rateOverTime.constant : 0f; }
            set { if (Particles != null) { var emission = Particles.emission; emission.rateOverTime = value; } }
        }

        public bool EmitParticles
        {
            get { return Particles != null && Particles.emission.enabled; }
            set { if (Particles != null) { var emission = Particles.emission; emission.enabled = value; } }
        }

        public float WidthMultiplier
        {
            get { return widthMultiplier; }
            // The renderer's thickness is LineThickness times the multiplier, so 2 and 1.5 give 3;
            // with no renderer, only the multiplier is stored.
            set { widthMultiplier = value; if (LineRenderer != null) LineRenderer.LineThickness = LineThickness * value; }
        }

        public void Burst(int count)
        {
            if (Particles != null) Particles.Emit(count);
        }

        private void OnEnable()
        {
            var rectTransform = transform as RectTransform;
            if (LineRenderer == null || rectTransform == null) return;
            var r = rectTransform.rect;
            // Five points in the rect's local space walk its corners and repeat the first corner,
            // which closes the outline.
            LineRenderer.Points = new List<Vector2> { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin), new Vector2(r.xMin, r.yMin) };
            // Reassigning the stored multiplier pushes the thickness to the renderer, which may
            // have been null when the multiplier was last set.
            WidthMultiplier = widthMultiplier;
        }
    }
}
