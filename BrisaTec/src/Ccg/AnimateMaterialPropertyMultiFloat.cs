/*
 * Writes two animatable float fields into a renderer's shader properties through a
 * MaterialPropertyBlock, so the material asset itself is left unchanged. Awake turns the property
 * names into ids and seeds the last-written values with NaN. OnEnable and every Update call
 * updateMaterial, which passes each changed value through updateValue into one lazily fetched
 * block. The block is applied to the renderer only when at least one value changed.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimateMaterialPropertyMultiFloat : MonoBehaviour 
    {
        public string Name0;
        public float Value0;

        private int shaderPropertyId0;
        private float lastValue0;

        public string Name1;
        public float Value1;

        private int shaderPropertyId1;
        private float lastValue1;

        private Renderer myRenderer;

        protected virtual void Awake() 
        {
            myRenderer = GetComponent<Renderer>();
            // An empty name gives id 0, which updateValue treats as no property, so that slot is
            // skipped.
            shaderPropertyId0 = string.IsNullOrEmpty(Name0) ? 0 : Shader.PropertyToID(Name0);
            // NaN never equals any float, so the first update always writes the value.
            lastValue0 = float.NaN;
            shaderPropertyId1 = string.IsNullOrEmpty(Name1) ? 0 : Shader.PropertyToID(Name1);
            lastValue1 = float.NaN;
        }

        /// <summary>
        /// The block is passed by ref so the first slot that changes fetches it, filled with the
        /// renderer's current overrides, and the second slot reuses it; when no slot changes it
        /// stays null.
        /// </summary>
        private void updateValue(int shaderPropertyId, float value, ref float lastValue, ref MaterialPropertyBlock materialPropertyBlock) 
        {
            if( shaderPropertyId != 0 && lastValue != value )
            {
                if (materialPropertyBlock == null) 
                {
                    materialPropertyBlock = Util.TempObject.MaterialPropertyBlock;
                    myRenderer.GetPropertyBlock(materialPropertyBlock);
                }
                materialPropertyBlock.SetFloat(shaderPropertyId, value);
                lastValue = value;
            }
        }

        private void OnEnable()
        {
            updateMaterial();
        }

        public void Update()
        {
            updateMaterial();
        }

        private void updateMaterial() 
        {
            MaterialPropertyBlock materialPropertyBlock = null;
            updateValue(shaderPropertyId0, Value0, ref lastValue0, ref materialPropertyBlock);
            updateValue(shaderPropertyId1, Value1, ref lastValue1, ref materialPropertyBlock);
            // A null block means neither value changed, so the renderer is not touched this frame.
            if (materialPropertyBlock != null)
            {
                myRenderer.SetPropertyBlock(materialPropertyBlock);
            }
        }
    }
}
