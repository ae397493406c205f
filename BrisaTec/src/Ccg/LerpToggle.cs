/*
 * Drives the transform and one colour from the blend proportion that LerpToggleBase supplies. Each
 * channel whose Affected flag is set moves from its Off value at proportion 0 to its On value at
 * proportion 1. Subclasses decide where the colour is stored.
 */
using UnityEngine;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Blends the transform's position, rotation and scale and a colour between their off and on values.
    /// </summary>
    public abstract class LerpToggle : LerpToggleBase {

        public bool PositionAffected;
        public Vector3 PositionOn;
        public Vector3 PositionOff;

        public bool RotationAffected;
        public Quaternion RotationOn = Quaternion.identity;
        public Quaternion RotationOff = Quaternion.identity;

        public bool ScaleAffected;
        public Vector3 ScaleOn = Vector3.one;
        public Vector3 ScaleOff = Vector3.one;

        public bool ColorAffected;
        public Color ColorOn = Color.white;
        public Color ColorOff = Color.white;

        protected virtual Vector3 Position { get { return transform.position; } set { transform.position = value; } }
        protected virtual Quaternion Rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        protected virtual Vector3 LocalScale { get { return transform.localScale; } set { transform.localScale = value; } }
        protected abstract Color Color { get; set; }

        /// <summary>Turns a toggle that may be missing on, lerping when animate is set and snapping otherwise.</summary>
        public static void TryEnable(LerpToggle toggle, bool isOn, bool animate) {
            if (toggle == null) return;
            // Without animate, SnapTo jumps straight to proportion 1 for on and 0 for off.
            if (animate) toggle.IsOn = isOn;
            else toggle.SnapTo(isOn ? 1f : 0f);
        }

        protected override void UpdateAffected() {
            // The proportion is read once, so every channel uses the same value; for example, p =
            // 0.25 with PositionOff (0,0,0) and PositionOn (4,0,0) gives (1,0,0).
            var p = ConversionProportion;
            if (PositionAffected) Position = Vector3.Lerp(PositionOff, PositionOn, p);
            // Slerp rather than a plain lerp keeps the rotation turning along the arc between the
            // two orientations.
            if (RotationAffected) Rotation = Quaternion.Slerp(RotationOff, RotationOn, p);
            if (ScaleAffected) LocalScale = Vector3.Lerp(ScaleOff, ScaleOn, p);
            if (ColorAffected) Color = Color.Lerp(ColorOff, ColorOn, p);
        }
    }
}
