/*
 * Supplies AnimateShaderFloat with a material taken from a renderer. When FinalMaterial is set,
 * OnEnable gives the renderer its own copy to animate, and OnDisable puts FinalMaterial back and
 * destroys that copy. Otherwise the renderer's material is animated in place and left as it is.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AnimateRendererShaderFloat : AnimateShaderFloat
    {
        public Renderer Renderer;
        public Material FinalMaterial;

        private Material finalMaterial;
        private Material animatingMaterial;

        protected override Material AnimatingMaterial { get { return animatingMaterial; } }

        protected override void OnEnable()
        {
            // Without a renderer there is nothing to animate, so the component turns itself off
            // before the base resolves the property id.
            if (!XDebug.Verify(Renderer != null))
            {
                enabled = false;
                return;
            }
            
            base.OnEnable();

            // Cached so OnDisable acts on the value seen at enable time, even if the public field
            // changes in between.
            finalMaterial = FinalMaterial;
            if( finalMaterial != null )
            {
                animatingMaterial = new Material(Renderer.material);
                Renderer.material = animatingMaterial;
            } else
            {
                animatingMaterial = Renderer.material;
            }
        }

        public void OnDisable()
        {
            if (finalMaterial != null)
            {
                Renderer.material = finalMaterial;
                Destroy(animatingMaterial);
            }

            animatingMaterial = null;
            finalMaterial = null;
        }
    }
}
