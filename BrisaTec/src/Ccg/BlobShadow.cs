using UnityEngine;

namespace BrisaTec.Ccg
{
/// <summary>
/// Class to handle a dynamic blob shadow.  Useful for shadows
/// that need to go through a fade in or out time.
/// 
/// Use a simple blob shadow and this will cover all cases from shadowing a
/// moving character to a directional light being repositioned to a face-forward
/// sun.
/// </summary>
public class BlobShadow : MonoBehaviour, ISerializationCallbackReceiver
{
	public Transform LightSource;
	public Transform ShadowCaster;
	public LerpToggle Shadow;

	public Vector3 SurfacePosition;
	public Vector3 SurfaceNormal;

	/// <summary>
	/// Rebuilt from SurfaceNormal and SurfacePosition by UpdateSurface; edits to those fields take
	/// effect only after it runs.
	/// </summary>
	Plane surface;

	/// <summary>
	/// Accessor for the state of the shadow (on/off control.)
	/// </summary>
	public bool IsOn
	{
		get
		{
			return Shadow.IsOn;
		}

		set
		{
			Shadow.IsOn = value;

			// if we're turning on, reactivate active shadow calculations
			if (value)
			{
				// Only turning on re-enables here; turning off leaves Update running until the
				// fade completes.
				enabled = true;
			}
		}
	}

	/// <summary>
	/// Build a surface plane to project onto.
	/// </summary>
	public void UpdateSurface()
	{
		surface = new Plane(SurfaceNormal, SurfacePosition);
	}

	void OnEnable()
	{
		Shadow.OnLerpComplete += OnLerpComplete;
	}

	void OnDisable()
	{
		Shadow.OnLerpComplete -= OnLerpComplete;
	}

	void OnDestroy()
	{
		// Removing a handler that is not subscribed does nothing, so unsubscribing again after
		// OnDisable is harmless.
		Shadow.OnLerpComplete -= OnLerpComplete;
	}

	private void Start()
	{
		// potentially redundant to OnAfterDeserialize, but safe to compute again
		UpdateSurface();
	}

	void Update()
	{
		// compute the needed projection
		Vector3 rayDirection = ShadowCaster.position - LightSource.position;
		Ray ray = new Ray(LightSource.position, rayDirection);
		float distance;
		// If the ray misses the plane, for example when it runs parallel or away from it, the
		// shadow keeps its last position.
		if (surface.Raycast(ray, out distance))
		{
			// set the new shadow position
			Shadow.transform.position = ray.GetPoint(distance);
		}
	}

	void OnLerpComplete(object sender, LerpCompleteArgs args)
	{
		// when we're done fading shadows out, disable the shadow processing.
		if (!args.IsOn)
		{
			// Stopping Update once the fade-out ends avoids per-frame raycasts for a hidden
			// shadow.
			enabled = false;
		}
	}

	public void OnBeforeSerialize()
	{
	}

	public void OnAfterDeserialize()
	{
		// Unity has thrown away value types when custom serialized, so
		// we have the plane again.
		UpdateSurface();
	}
}
}
