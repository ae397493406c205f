/*
 * Writes Value to a named shader float through the renderer's property block on enable and in each
 * Update. It skips the write when the value has not changed. Reading the block first keeps other
 * overrides.
 */
using UnityEngine;

namespace BrisaTec.Ccg;

public class AnimateMaterialPropertyFloat : MonoBehaviour
{
    public string ShaderProperty;

    public float Value;

    private Renderer myRenderer;

    private int shaderPropertyId;

    /// <summary>
    /// NaN never equals anything, so the first call always writes.
    /// </summary>
    private float lastValue = float.NaN;

    protected virtual void Awake()
    {
        myRenderer = GetComponent<Renderer>();
        shaderPropertyId = Shader.PropertyToID(ShaderProperty);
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
        if (lastValue != Value)
        {
            MaterialPropertyBlock materialPropertyBlock = BrisaTec.Util.TempObject.MaterialPropertyBlock;
            myRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat(shaderPropertyId, Value);
            myRenderer.SetPropertyBlock(materialPropertyBlock);
            lastValue = Value;
        }
    }
}
