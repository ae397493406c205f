/*
 * Writes Value to a named shader colour through the renderer's property block, only when it
 * changes. Getting the block first keeps other overrides.
 */
using UnityEngine;

namespace BrisaTec.Ccg;

public class AnimateMaterialPropertyColor : MonoBehaviour
{
    public string ShaderProperty;

    public Color Value;

    private Renderer myRenderer;

    private int shaderPropertyId;

    /// <summary>
    /// Starts at an out-of-range colour so the first Update writes.
    /// </summary>
    private Color lastValue = new Color(-1f, -1f, -1f);

    protected virtual void Awake()
    {
        myRenderer = GetComponent<Renderer>();
        // The id is resolved once, so later changes to ShaderProperty have no effect.
        shaderPropertyId = Shader.PropertyToID(ShaderProperty);
    }

    public void Update()
    {
        if (lastValue != Value)
        {
            MaterialPropertyBlock materialPropertyBlock = BrisaTec.Util.TempObject.MaterialPropertyBlock;
            myRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetColor(shaderPropertyId, Value);
            myRenderer.SetPropertyBlock(materialPropertyBlock);
            lastValue = Value;
        }
    }
}
