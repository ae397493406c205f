using UnityEngine;

namespace BrisaTec.Ccg
{
    // Handles the shader animation. The animator animates
    // a float over time through the provided min and max.
    public class AnimatorBehaviourTypogenicShader : StateMachineBehaviour
    {
        public TypogenicText Text;
        [Range(0f, 1f)]
        public float ThicknessInitial;
        [Range(0f, 1f)]
        public float ThicknessFinal;
        public Material FinalMaterial;
        // Material with its animated values
        private Material finalMaterial;
        private Material animatingMaterial;

        /// <summary>
        /// Static, so every instance shares the one property id.
        /// </summary>
        private static int ParamThickness;

        private void OnEnable()
        {
            ParamThickness = Shader.PropertyToID("Thickness");
        }

        // Instances the material. We need to pre-create an instance
        // so that we can restore the shader material later.
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            MeshRenderer meshRenderer = Text.gameObject.GetComponent<MeshRenderer>();
            finalMaterial = FinalMaterial;
            if (finalMaterial != null)
            {
                // A separate copy, so the final material can replace it on exit and the copy can
                // be destroyed.
                animatingMaterial = new Material(meshRenderer.material);
                meshRenderer.material = animatingMaterial;
            }
            else
            {
                animatingMaterial = meshRenderer.material;
            }
        }

        // Lerp the value
        // Note that the float value that is lerped might exceed 0-1. This should be handled by the clamp functions.
        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // normalizedTime goes past 1 on looping states. Mathf.Lerp clamps, so the thickness
            // holds at ThicknessFinal.
            float lerpedVal = Mathf.Lerp(ThicknessInitial, ThicknessFinal, stateInfo.normalizedTime);
            animatingMaterial.SetFloat(ParamThickness, lerpedVal);
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            MeshRenderer meshRenderer = Text.gameObject.GetComponent<MeshRenderer>();
            // If there was a final material specified, set the renderer to use that
            if (finalMaterial != null)
            {
                // Without a final material the renderer keeps the animated values as they stood
                // when the state was exited.
                meshRenderer.material = finalMaterial;
                Destroy(animatingMaterial);
            }
        }

    }
}
