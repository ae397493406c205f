/*
 * Fades a TypogenicText by ConversionProportion. The base colour maps to the text's colour. Each
 * update lerps optional outline, glow and global multiplier shader colours between their Off and
 * On values on every material of the text's MeshRenderer. Each group has its own Affected flag, so
 * a group left off keeps whatever value the material holds.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

    public class LerpToggleTypogenic : LerpToggleTransformBase {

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

        public TypogenicText TypogenicText;

        private MeshRenderer MeshRenderer;

        protected override void OnEnable() {
            base.OnEnable();
            MeshRenderer = TypogenicText.GetComponent<MeshRenderer>();
        }

        /// <summary>
        /// The getter reads only the top-left corner colour. The setter passes a single colour to
        /// SetColor.
        /// </summary>
        protected override Color Color {
            get {
                return TypogenicText.ColorTopLeft;
            }
            set {
                TypogenicText.SetColor(value);
            }
        }

        protected override void UpdateAffected() {
            base.UpdateAffected();
            // OnEnable may have found no renderer, so it is looked up again here. If none is
            // found, the shader colours are left alone.
            if (MeshRenderer == null) {
                MeshRenderer = TypogenicText.GetComponent<MeshRenderer>();
            }
            if (MeshRenderer != null) {
                if (OutlineAlphaAffected && OutlineColorAffected) {
                    // For example, with alpha Off 0 and On 1, a proportion of 0.25 gives an
                    // outline alpha of 0.25, which is applied over the lerped outline colour.
                    var outlineAlpha = Mathf.Lerp(OutlineAlphaOff, OutlineAlphaOn, ConversionProportion);
                    var outlineColor = Color.Lerp(OutlineColorOff, OutlineColorOn, ConversionProportion);
                    outlineColor.a = outlineAlpha;
                    foreach (var material in MeshRenderer.materials) {
                        material.SetColor("_OutlineColor", outlineColor);
                    }
                }
                else if (OutlineAlphaAffected) {
                    // Alpha only: each material keeps its own outline RGB and receives just the
                    // lerped alpha.
                    var outlineAlpha = Mathf.Lerp(OutlineAlphaOff, OutlineAlphaOn, ConversionProportion);
                    foreach (var material in MeshRenderer.materials) {
                        var outlineColor = material.GetColor("_OutlineColor");
                        outlineColor.a = outlineAlpha;
                        material.SetColor("_OutlineColor", outlineColor);
                    }
                }
                else if (OutlineColorAffected) {
                    // Colour only: the lerped RGB is written with each material's existing outline
                    // alpha, which is re-read for each material inside the loop.
                    var outlineColor = Color.Lerp(OutlineColorOff, OutlineColorOn, ConversionProportion);
                    foreach (var material in MeshRenderer.materials) {
                        outlineColor.a = material.GetColor("_OutlineColor").a;
                        material.SetColor("_OutlineColor", outlineColor);
                    }
                }
                // This runs after the branches above and rewrites the outline with the lerped
                // colour, keeping the alpha just set.
                if (OutlineColorAffected) {
                    var outlineColor = Color.Lerp(OutlineColorOff, OutlineColorOn, ConversionProportion);
                    foreach (var material in MeshRenderer.materials) {
                        outlineColor.a = material.GetColor("_OutlineColor").a;
                        material.SetColor("_OutlineColor", outlineColor);
                    }
                }

                // The glow and global multiplier colours, alpha included, are overwritten on every
                // material on each update.
                if (GlowColorAffected) {
                    var glowColor = Color.Lerp(GlowColorOff, GlowColorOn, ConversionProportion);
                    foreach (var material in MeshRenderer.materials) {
                        material.SetColor("_GlowColor", glowColor);
                    }
                }

                if (GlobalColorMultiplierAffected) {
                    var globalColorMultiplier = Color.Lerp(GlobalColorMultiplierOff, GlobalColorMultiplierOn, ConversionProportion);
                    foreach (var material in MeshRenderer.materials) {
                        material.SetColor("_GlobalMultiplierColor", globalColorMultiplier);
                    }
                }
            }
        }
    }
}
