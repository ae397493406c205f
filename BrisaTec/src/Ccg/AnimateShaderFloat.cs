/*
 * Base for components that write Value into one float shader property on a material the subclass
 * provides, writing only when Value changes. Subclasses that override OnEnable must call
 * base.OnEnable so the property id is set before Update runs.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public abstract class AnimateShaderFloat : MonoBehaviour
    {
        public string ShaderProperty;
        public float Value;

        private int ShaderPropertyId;

        protected abstract Material AnimatingMaterial { get; }

        protected virtual void OnEnable()
        {
            ShaderPropertyId = Shader.PropertyToID(ShaderProperty);
        }

        /// <summary>
        /// NaN makes the first Update always write the value.
        /// </summary>
        private float lastValue = float.NaN;
        public void Update()
        {
            if (lastValue != Value)
            {
                AnimatingMaterial.SetFloat(ShaderPropertyId, Value);
                lastValue = Value;
            }
        }
    }
}
