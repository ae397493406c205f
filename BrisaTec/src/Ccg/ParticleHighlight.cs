/*
 * Highlight that toggles its GameObject and applies a given texture to its particle renderer's
 * material and trail material. When the component is destroyed, it destroys the per-object
 * material copies this causes.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ParticleHighlight : Highlight
    {
        private Texture texture;
        private bool instanced = false;
        private bool instancedTrail = false;
        
        public override void SetVisibleStyleFlag(HighlightStyleFlags highlightStyleFlags)
        {
            gameObject.SetActive(highlightStyleFlags != HighlightStyleFlags.None);
        }

        public override Texture Texture
        {
            get { return texture; }
        }

        public override void SetTexture(Texture texture)
        {
            // A null texture is stored but leaves the materials unchanged.
            this.texture = texture;
            updateParticleTexture();
        }

        public void OnValidate()
        {
            // Reapplies the stored texture when the component is validated while active.
            if (isActiveAndEnabled)
                updateParticleTexture();
        }

        private void OnDestroy()
        {
            // Only copies made by updateParticleTexture are destroyed, and the renderer's
            // references are then cleared.
            if (instanced)
            {
                var particleRenderer = this.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null)
                {
                    if (particleRenderer.material != null)
                    {
                        Destroy(particleRenderer.material);
                        particleRenderer.material = null;
                    }

                    if (instancedTrail && particleRenderer.trailMaterial != null)
                    {
                        Destroy(particleRenderer.trailMaterial);
                        particleRenderer.trailMaterial = null;
                    }
                }
            }
        }

        private void updateParticleTexture()
        {
            if (texture != null)
            {
                var particleRenderer = this.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null)
                {
                    // Reading Renderer.material gives this renderer its own material copy, so the
                    // flag tells OnDestroy there is a copy to destroy.
                    instanced = true;
                    particleRenderer.material.mainTexture = texture;

                    if (particleRenderer.trailMaterial != null)
                    {
                        // The trail material is copied explicitly so that setting its texture does
                        // not change the shared asset.
                        particleRenderer.trailMaterial = Instantiate(particleRenderer.trailMaterial);
                        instancedTrail = true;
                        particleRenderer.trailMaterial.mainTexture = texture;
                    }
                }
            }
        }
    }
}
