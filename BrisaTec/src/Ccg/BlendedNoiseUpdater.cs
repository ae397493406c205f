/*
 * Moves the shader's _T from 0 to 1 at BlendSpeed per second while two noise textures carry random
 * offsets. When t reaches 1, the second offset is copied into the first slot, a new second offset
 * is chosen, and t restarts at 0. All values go through the renderer's property block, and it also
 * runs in edit mode.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg;

[ExecuteInEditMode]
public class BlendedNoiseUpdater : MonoBehaviour
{
    private static readonly int shaderProp_Tex1 = Shader.PropertyToID("_Tex1");

    private static readonly int shaderProp_Tex2 = Shader.PropertyToID("_Tex2");

    private static readonly int shaderProp_Tex1ST = Shader.PropertyToID("_Tex1_ST");

    private static readonly int shaderProp_Tex2ST = Shader.PropertyToID("_Tex2_ST");

    private static readonly int shaderProp_T = Shader.PropertyToID("_T");

    public Renderer Renderer;

    public float BlendSpeed = 0.75f;

    public float MinDistance = 0.1f;

    private float t;

    private Vector2[] textureOffets = new Vector2[2];

    private void Start()
    {
        generateNewOffset(shaderProp_Tex1, shaderProp_Tex1ST, ref textureOffets[0]);
        generateNewOffset(shaderProp_Tex2, shaderProp_Tex2ST, ref textureOffets[1]);
        t = 0f;
        if (Renderer != null)
        {
            MaterialPropertyBlock materialPropertyBlock = BrisaTec.Util.TempObject.MaterialPropertyBlock;
            Renderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat(shaderProp_T, t);
            Renderer.SetPropertyBlock(materialPropertyBlock);
        }
    }

    private void Update()
    {
        // For example, a BlendSpeed of 0.75 completes one cycle in about 1.33 s.
        t += BlendSpeed * Time.deltaTime;
        if (t >= 1f)
        {
            // Any overshoot past 1 is discarded, so t restarts at exactly 0.
            t = 0f;
            textureOffets[0] = textureOffets[1];
            setTextureOffset(shaderProp_Tex1, shaderProp_Tex1ST, textureOffets[0]);
            generateNewOffset(shaderProp_Tex2, shaderProp_Tex2ST, ref textureOffets[1]);
        }
        if (Renderer != null)
        {
            MaterialPropertyBlock materialPropertyBlock = BrisaTec.Util.TempObject.MaterialPropertyBlock;
            Renderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat(shaderProp_T, t);
            Renderer.SetPropertyBlock(materialPropertyBlock);
        }
    }

    private void generateNewOffset(int texProperty, int texSTProperty, ref Vector2 textureOffset)
    {
        // The clamp keeps the accepted band (MinDistance, 1 - MinDistance) from inverting. For
        // example, 0.1 accepts distances between 0.1 and 0.9, and at 0.5 the band is empty.
        MinDistance = Mathf.Clamp(MinDistance, 0f, 0.5f);
        Vector2 oldOffset = textureOffset;
        Vector2 newOffset = Vector2.zero;
        // Up to three random tries. If none lands in the band, the last one is used anyway.
        for (int i = 0; i < 3; i++)
        {
            newOffset = new Vector2(UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f));
            float distance = Vector2.Distance(oldOffset, newOffset);
            if (distance > MinDistance && distance < 1f - MinDistance)
            {
                break;
            }
        }
        textureOffset = newOffset;
        setTextureOffset(texProperty, texSTProperty, textureOffset);
    }

    private void setTextureOffset(int texProperty, int texSTProperty, Vector2 textureOffset)
    {
        if (Renderer != null)
        {
            // The scale is taken from the shared material, so only the offset changes. It is
            // packed as the _ST vector (scale x, scale y, offset x, offset y).
            Vector2 textureScale = Renderer.sharedMaterial.GetTextureScale(texProperty);
            MaterialPropertyBlock materialPropertyBlock = BrisaTec.Util.TempObject.MaterialPropertyBlock;
            Renderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetVector(texSTProperty, new Vector4(textureScale.x, textureScale.y, textureOffset.x, textureOffset.y));
            Renderer.SetPropertyBlock(materialPropertyBlock);
        }
    }
}
