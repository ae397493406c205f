/*
 * A lerp toggle whose Alpha and Color read and write the assigned TextMeshPro text directly.
 * OnEnable looks up the MeshRenderer on that text after the base enable runs.
 */
using UnityEngine;

namespace BrisaTec.Ccg {

    public class LerpToggleTextMeshPro : LerpToggleTransformBase {

        public bool OutlineAlphaAffected = false;
        public float OutlineAlphaOn = 1f;
        public float OutlineAlphaOff;

        public bool OutlineColorAffected = false;
        public Color OutlineColorOn;
        public Color OutlineColorOff;

        public bool GlowColorAffected = false;
        public Color GlowColorOn;
        public Color GlowColorOff;

        public bool GlobalColorMultiplierAffected = false;
        public Color GlobalColorMultiplierOn;
        public Color GlobalColorMultiplierOff;

        public TMPro.TextMeshPro TextMeshPro;

        private MeshRenderer MeshRenderer;

        protected override void OnEnable() {
            base.OnEnable();
            // TextMeshPro must be assigned before the component is enabled, because it is
            // dereferenced here on every enable.
            MeshRenderer = TextMeshPro.GetComponent<MeshRenderer>();
        }

        protected override float Alpha {
            get {
                return TextMeshPro.alpha;
            }
            set {
                TextMeshPro.alpha = value;
            }
        }

        protected override Color Color {
            get {
                return TextMeshPro.color;
            }
            set {
                TextMeshPro.color = value;
            }
        }
    }
}
