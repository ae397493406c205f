/*
 * Sets the alpha of text, canvas groups and renderers. The renderer variants write a per-renderer
 * material property block, so shared materials are left unchanged. The shader property IDs are
 * resolved once in static fields. The property-block helpers reuse
 * TempObject.MaterialPropertyBlock and read the renderer's current block first, so values already
 * in it survive the write.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public static class AlphaUtil
    {
        public static readonly int ColorId = Shader.PropertyToID("_Color");
        public static readonly int GlobalMultiplierColorId = Shader.PropertyToID("_GlobalMultiplierColor");
        public static readonly int GlobalMultiplierAlphaId = Shader.PropertyToID("_GlobalMultiplierAlpha");

        public static void SetAlpha(TMPro.TextMeshPro text, float alpha)
        {
            if (text != null)
            {
                text.alpha = alpha;
            }
        }

        public static void SetAlpha(CanvasGroup canvasGroup, float alpha)
        {
            canvasGroup.alpha = alpha;
        }

        public static void SetAlpha(Renderer renderer, float alpha)
        {
            setAlphaForColorProperty(renderer, ColorId, alpha);
        }

        public static void SetTypogenicAlphaNoOutlines(TypogenicText typogenicText, float alpha)
        {
            var c = typogenicText.ColorTopLeft;
            c.a = alpha;
            typogenicText.ColorTopLeft = c;
        }

        public static void SetTypogenicMultiplierColorAlpha(MeshRenderer meshRenderer, float alpha)
        {
            setAlphaForColorProperty(meshRenderer, GlobalMultiplierColorId, alpha);
        }

        public static void SetTypogenicMultiplierAlpha(MeshRenderer meshRenderer, float alpha)
        {
            var materialPropertyBlock = TempObject.MaterialPropertyBlock;
            meshRenderer.GetPropertyBlock(materialPropertyBlock);
            // Sets only the float multiplier, and any colour entries already in the block are
            // kept.
            materialPropertyBlock.SetFloat(GlobalMultiplierAlphaId, alpha);
            meshRenderer.SetPropertyBlock(materialPropertyBlock);
        }

        private static void setAlphaForColorProperty(Renderer renderer, int propertyId, float alpha)
        {
            if (renderer == null)
            {
                return;
            }

            var materialPropertyBlock = TempObject.MaterialPropertyBlock;
            renderer.GetPropertyBlock(materialPropertyBlock);

            Color color;

            // the Vector4 branch handles the case on mobile where TypogenicTextMeshRenderer
            // uses the vertex color for text color
            Vector4 propertyValue = materialPropertyBlock.GetVector(propertyId);
            // A property not set in the block reads as zero, so the material's colour is used
            // instead. A block colour of exactly transparent black is treated the same way.
            if (propertyValue != Vector4.zero)
            {
                color = propertyValue;
            }
            else
            {
                color = renderer.sharedMaterial.GetColor(propertyId);
            }

            // Only alpha changes; RGB keeps whatever came from the block or the material.
            color.a = alpha;

            materialPropertyBlock.SetColor(propertyId, color);
            renderer.SetPropertyBlock(materialPropertyBlock);
        }
    }
}
