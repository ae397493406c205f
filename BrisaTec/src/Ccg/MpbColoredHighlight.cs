/*
 * Highlight that colours a renderer through a material property block. It toggles its GameObject
 * like the base class and picks a colour from the UI data for the single flag it is shown with. It
 * then reapplies the colour and optional texture whenever either changes, on Start and on
 * inspector edits.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class MpbColoredHighlight : Highlight
    {
        public Color Color = Color.white;
        private Texture texture;

        public override void SetVisibleStyleFlag(HighlightStyleFlags highlightStyleFlags)
        {
            base.SetVisibleStyleFlag(highlightStyleFlags);
            // Zero bits means hidden, so the colour is left alone.
            if (EnumUtil.GetNumberOfBitsSet(highlightStyleFlags) == 0) return;

            // Only an exact single flag picks a colour, while Targeted or a combination of flags
            // leaves Color as it was.
            switch (highlightStyleFlags)
            {
                case HighlightStyleFlags.Actionable:
                    Color = GameDatabase.Instance.uiData.ActionableHighlightColor;
                    break;
                case HighlightStyleFlags.Burning:
                    Color = GameDatabase.Instance.uiData.BurningHighlightColor;
                    break;
                case HighlightStyleFlags.Casting:
                    Color = GameDatabase.Instance.uiData.CastingHighlightColor;
                    break;
                case HighlightStyleFlags.Selected:
                    Color = GameDatabase.Instance.uiData.SelectedHighlightColor;
                    break;
                case HighlightStyleFlags.Targetable:
                    Color = GameDatabase.Instance.uiData.TargetableHighlightColor;
                    break;
            }

            updateMaterialPropertyBlock();
        }

        public override Texture Texture
        {
            get { return texture; }
        }

        public override void SetTexture(Texture texture)
        {
            this.texture = texture;
            updateMaterialPropertyBlock();
        }

        public void Start()
        {
            updateMaterialPropertyBlock();
        }

        public void OnValidate()
        {
            if (isActiveAndEnabled)
                updateMaterialPropertyBlock();
        }

        private void updateMaterialPropertyBlock()
        {
            var tempMpb = TempObject.MaterialPropertyBlock;
            // The temporary block is shared, so it is cleared first to drop values left by earlier
            // users; without a texture only _Color is set.
            tempMpb.Clear();
            tempMpb.SetColor("_Color", Color);
            if (texture != null)
            {
                tempMpb.SetTexture("_MainTex", texture);
            }

            this.GetComponent<Renderer>().SetPropertyBlock(tempMpb);
        }
    }
}
