/*
 * Scrolls a texture's offset on one of this object's materials at a steady per-second rate.
 */
using UnityEngine;

public class ScrollingUVs_Layers : MonoBehaviour
{
    public int materialIndex;

    public Vector2 uvAnimationRate = new Vector2(1.0f, 0.0f);
    public string textureName = "_MainTex";

    Vector2 uvOffset = Vector2.zero;
    Renderer myRenderer;

    public void Awake()
    {
        myRenderer = GetComponent<Renderer>();
    }
    void Update()
    {
        // The offset grows by the rate times the frame time, so a rate of (1,0) moves one unit per
        // second.
        uvOffset += (uvAnimationRate * Time.deltaTime);
        if (myRenderer != null)
        {
            myRenderer.materials[materialIndex].SetTextureOffset(textureName, uvOffset);
        }
    }
}
