using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
/// <summary>
/// Limits the camera viewports to an aspect range between MinRatio and MaxRatio by adding bars,
/// with an optional tiled background behind them.
/// </summary>
public class Letterbox : MonoBehaviour 
{
  List<Camera> cameras = new List<Camera>();
  public Camera LetterboxCamera;

  public RawImage Background;           // if not-null, this will serve as the letterbox background
  public Vector2 TileXY;

  public float MinRatio   = 5.0f / 4.0f;
  public float MaxRatio   = 25.0f / 9.0f;

  private float screenRatio;

  private Coroutine disableLetterboxCameraCoroutine;

  void Start () 
	{
		// Find all cameras:
		// We assume that any child cameras can be assigned a viewport and that the ordering of 
		// the Cameras in a hierarchy goes from furthest to closest (to the main 2d view).
		Camera[] foundCameras = MonoBehaviourUtil.FindObjectsOfType<Camera>(true).ToArray();
		foreach(Camera camera in foundCameras)
		{
			// Only cameras that render to the screen take part. Cameras found later are never
			// added.
			if( camera.transform != this.transform &&                                   // not the letterbox camera
          camera.targetTexture == null &&                                       // not rendering to a texture
          camera.transform.GetComponent<ImposterRenderer>() == null)            // not an imposter renderer
				cameras.Add(camera);
		}

    XDebug.Log(string.Format("Letterbox: {0} cameras found.", cameras.Count));
	}

	void Update () 
  {
    update();
  }

  private void update()
  {
    // With a zero-width screen, for example while minimized, the ratio is skipped so there is no
    // division by zero and the stored ratio is not corrupted.
    if (Screen.width == 0)
    {
      return;
    }

    // RectTransform.effectiveInsets can return NaN values, which can deadlock the store loader script,
    // so Screen.width/height is used instead.
    float effectiveRatio = Screen.width / (float)Screen.height;

    // Work is only done when the ratio has changed. The initial screenRatio of 0 forces a first
    // pass.
    if (XMath.Approximately(effectiveRatio, screenRatio))
      return;

    bool wasRatioInRange = screenRatio >= MinRatio && screenRatio <= MaxRatio;
    screenRatio = effectiveRatio;
    bool isRatioInRange = screenRatio >= MinRatio && screenRatio <= MaxRatio;

    // Test for when only letterbox background needs removing due to aspect ratio transition but the cameras' must stay setup for letterboxing
    //            => Just disable the background
    if ( wasRatioInRange && isRatioInRange )
    {
        // Disable background as we're no longer letterboxing
        enableBackground(false);
    }
    else if ( isRatioInRange ) 
    {    
      // Reset camera rect and disable the background (on X360, the rect modification causes the working resolution to change)
      updateCameras(new Rect(0.0f, 0.0f, 1.0f, 1.0f));
    }
    else
    {
      // Out of range, the background and letterbox camera turn on. The coroutine turns them off
      // again after one real second.
      enableBackground(true);

      // Start coroutine to disable the camera...and render texture with it, after one second so we can reduce frame-rate 
      //            to 0 and give back to the OS at no less than 1Hz (ie. once every second).
      MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref disableLetterboxCameraCoroutine, disableCoroutine());

      if (screenRatio < MinRatio)
      {
        // When we're at a 4:3 ratio, the aspect ratio is 0.75
        // Since 3 / 4 = 0.75, we can use this to determine how much the viewport shrinks relative to our 5:4 minimum.
        float screenViewRatio = screenRatio / MinRatio;
        float offsetY = (1.0f - screenViewRatio) / 2.0f;
        updateCameras(new Rect(0.0f, offsetY, 1.0f, screenViewRatio));
      }
      else 
      {
        // When we're past the maximum ratio, we have to handle an adjusted maximum ratio.
        // Fortunately, this calculation is essentially the same as the minimum ratio equation, but inverted.
        float screenViewRatio = MaxRatio / screenRatio;
        float offsetX = (1.0f - screenViewRatio) / 2.0f;

        updateCameras(new Rect(offsetX, 0, screenViewRatio, 1));
      }
    }
  }

  private IEnumerator disableCoroutine()
  {
    // Wait one second and disable the letterbox camera and its target texture.
    yield return new WaitForSecondsRealtime(1);

    // Disable
    enableBackground( false );
  }

  private void enableBackground( bool value )
  {
    if ( LetterboxCamera != null )
      LetterboxCamera.enabled = value;

    if ( Background != null )
    {
      MonoBehaviourUtil.SetGameObjectActive( Background, value );
      if ( value )
      {
        // resizes the background to the correct proportion
        // formula for tiling:
        //         <TileSize>            <screen pixels>
        // u,v = -------------   *   --------------------
        //         <TextureSize>       <Number of tiles>
        float numTilesX = XMath.Max( TileXY.x, 1.0f );
        float numTilesY = XMath.Max( TileXY.y, 1.0f );
        Background.uvRect = new Rect( 0.0f, 0.0f, Screen.width / numTilesX, Screen.height / numTilesY );

        // Turning the background on cancels any pending disable from an earlier change.
        MonoBehaviourUtil.SafeStopCoroutine(this, ref disableLetterboxCameraCoroutine);
      }
    }
  }

  private void updateCameras(Rect rect)
  {
    foreach (Camera camera in cameras)
      camera.rect = rect;
  }
}
}
