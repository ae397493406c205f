using UnityEngine;
using UnityEngine.Rendering;

using BrisaTec;
using BrisaTec.Util;
using System.Collections.Generic;


/// <summary>
/// Renders one object through this GameObject's camera into a new Texture2D, which the caller owns.
/// </summary>
public class ImposterRenderer : SceneSingleton<ImposterRenderer>
{
  private static readonly string layerName = "RenderToTexture";


  private Camera myCamera;
  private int renderToTextureLayer;


  public override bool Awake()
  {
    if (!base.Awake()) { return false; }

    myCamera = GetComponent<Camera>();
    // Kept off so the camera draws only inside Render.
    myCamera.enabled = false;

    renderToTextureLayer = LayerMask.NameToLayer(layerName);
    return true;
  }


  /// <summary>
  /// renders the specified object and creates a texture from the rendering
  /// </summary>
  /// <param name="objectToRender">object to render</param>
  /// <param name="viewForward">world direction your viewer will start from</param>
  /// <param name="viewUp">world direction that is up</param>
  /// <param name="viewSize">width, height and depth visibility constraints in world space units</param>
  /// <param name="textureSizeX">width in pixels of the render target texture (power of 2 ideal, maximum of 4096)</param>
  /// <param name="textureSizeY">height in pixels of the render target texture (power of 2 ideal, maximum of 4096)</param>
  /// <param name="minTextureSize">min size of rendered texture in pixels (power of 4 ideal, maximum of 4096)</param>
  /// <returns>a camera-facing texture of the rendered object</returns>
  public Texture2D Render(GameObject objectToRender, Vector3 viewForward, Vector3 viewUp, 
    Vector3 viewSize, int textureSizeX, int textureSizeY, int minTextureSize = 0)
  {
    if (!XDebug.VerifyWarn(textureSizeX > 0 && textureSizeX <= 4096 && textureSizeY > 0 && textureSizeY <= 4096, 
      $"ImposterRenderer suspect texture size x={textureSizeX} y={textureSizeY}"))
    {
      // Zero or negative sizes cannot be rendered, so null is returned.
      if (textureSizeX <= 0 || textureSizeY <= 0) { return null; }
      // Halving both sides keeps the aspect, e.g. 8192x2048 becomes 4096x1024.
      while (textureSizeX > 4096 || textureSizeY > 4096) { textureSizeX /= 2; textureSizeY /= 2; }
      // A thin size can halve to zero, e.g. 8192x1 becomes 4096x0.
      if (textureSizeX <= 0 || textureSizeY <= 0) { return null; }
    }

    // sizeBucket stays 0 when minTextureSize is 0 or less, which turns off both throttling and timing
    // records.
    int sizeBucket = 0; if (minTextureSize > 0) 
    {
      int minsize = Mathf.Max(MIN_DIM, minTextureSize);
      // The bucket is the smaller side rounded up to a power of two, e.g. 300x200 gives 256. Once
      // 256 has THROTTLE slow renders, the size drops to 150x100 and the bucket to 128. Halving
      // stops when the bucket reaches minsize.
      sizeBucket = Mathf.NextPowerOfTwo(XMath.Min(textureSizeX, textureSizeY));
      while (sizeBucket > minsize && performance.TryGetValue(sizeBucket, out int slowRenders) && slowRenders >= THROTTLE)
      {
        textureSizeX /= 2; textureSizeY /= 2; sizeBucket /= 2;
      }
    }

    long renderStartTime = XTime.Milliseconds;
    myCamera.enabled = true;
    myCamera.clearFlags = CameraClearFlags.SolidColor;
    myCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
    // Only the temporary layer is drawn. The clear alpha of 0 leaves the surroundings transparent.
    myCamera.cullingMask = (1 << renderToTextureLayer);
    myCamera.orthographic = true;
    myCamera.nearClipPlane = 1f;
    myCamera.farClipPlane = 1000;
    myCamera.rect = new Rect(0f, 0f, 1f, 1f);

    // Place the camera just outside the object's depth along the view direction
    float distFromObject = viewSize.z / 2f + myCamera.nearClipPlane + 0.01f;
    // Example: a depth of 2 puts the camera 1 + 1 + 0.01 = 2.01 back, so the front of the object
    // lies past the near plane.
    transform.position = objectToRender.transform.position - (viewForward.normalized * distFromObject);

    // Look the same direction as the viewer
    // Up seems to be in there somewhere, so we pass both
    transform.LookAt(objectToRender.transform, viewUp);

    // Adjust to fit size
    myCamera.aspect = viewSize.x / viewSize.y;
    myCamera.orthographicSize = viewSize.y / 2f;

    // Switch the object layers to be rendered
    var objTransforms = objectToRender.GetComponentsInChildren<Transform>();
    var oldLayers = new int[objTransforms.Length];
    for (int i = 0; i < objTransforms.Length; i++)
    {
      GameObject currObj = objTransforms[i].gameObject;
      oldLayers[i] = currObj.layer;
      currObj.layer = renderToTextureLayer;
    }

    // Adjust scene lighting
    float originalAmbientIntensity = RenderSettings.ambientIntensity;
    AmbientMode originalAmbientMode = RenderSettings.ambientMode;
    Color originalAmbientLight = RenderSettings.ambientLight;
    float originalReflectionIntensity = RenderSettings.reflectionIntensity;
    bool originalFog = RenderSettings.fog;

    // Flat white ambient with no reflections or fog gives the same look anywhere. The originals
    // are restored after readback.
    RenderSettings.ambientIntensity = 1f;
    RenderSettings.ambientMode = AmbientMode.Flat;
    RenderSettings.ambientLight = Color.white;
    RenderSettings.reflectionIntensity = 0f;
    RenderSettings.fog = false;

    // Exclude all lights from rendering the texture
    foreach (Light light in FindObjectsOfType<Light>())
    {
      light.cullingMask &= ~(1 << renderToTextureLayer);
    }

    myCamera.targetTexture = RenderTexture.GetTemporary(textureSizeX, textureSizeY);
    myCamera.Render();
    // ReadPixels copies from RenderTexture.active, so the previous target must be put back before
    // release.
    RenderTexture previousRenderTexture = RenderTexture.active;
    RenderTexture.active = myCamera.targetTexture;

    Texture2D texture = new Texture2D(myCamera.targetTexture.width, myCamera.targetTexture.height);
    texture.anisoLevel = 1;
    texture.filterMode = FilterMode.Bilinear;
    texture.wrapMode = TextureWrapMode.Clamp;

    texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
    texture.Apply();

    RenderTexture.active = previousRenderTexture;
    RenderTexture.ReleaseTemporary(myCamera.targetTexture);
    myCamera.targetTexture = null;

    RenderSettings.ambientIntensity = originalAmbientIntensity;
    RenderSettings.ambientMode = originalAmbientMode;
    RenderSettings.ambientLight = originalAmbientLight;
    RenderSettings.reflectionIntensity = originalReflectionIntensity;
    RenderSettings.fog = originalFog;

    // Revert the render-to-texture objects to their original layer
    for (int i = 0; i < objTransforms.Length; i++)
    {
      GameObject currObj = objTransforms[i].gameObject;
      currObj.layer = oldLayers[i];
    }

    // Camera is off again
    myCamera.enabled = false;
    // Slow renders are counted under the bucket actually used, and the timing includes readback.
    if (sizeBucket > 0 && (XTime.Milliseconds - renderStartTime) > LONG_MSECS)
    {
      if (performance.TryGetValue(sizeBucket, out int count)) { performance[sizeBucket] = ++count; }
      else { performance.Add(sizeBucket, 1); }
    }
    return texture;
  }


  const int THROTTLE = 3;   // for images larger that MIN_DIM that we have rendered some time in the past, throttle back our resolution

  const int MIN_DIM = 128;  // minimum dimension (e.g. width) of texture we will render

  const long LONG_MSECS = 250;  // a render that takes longer than this is considered "long" for purposes of adaptive resolution

  /// <summary>
  /// Static, so all instances share these counts for the session; the counts only grow.
  /// </summary>
  static Dictionary<int, int> performance = new Dictionary<int, int>();
}
