/*
 * Makes the attached camera render a depth-and-normals texture, including in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RenderDepth : MonoBehaviour
{
    void OnEnable()
    {
        this.GetComponent<Camera>().depthTextureMode = DepthTextureMode.DepthNormals;
    }

}
