/*
 * Projects a glow sprite onto the battle surface at the point where a ray from the emitter hits
 * it, and fades the glow in and out. Each frame, Update first runs updateColor, which advances
 * both the on/off fade and the colour cross-fade, and then moves the sprite. Changing IsOn
 * reactivates the object so that Update keeps running until the fade ends, and updateColor
 * deactivates the object once it is fully off.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class Underglow : MonoBehaviour
	{
		public Transform Emitter;

		public SpriteRenderer Glow;

		public float OnTransitionSeconds;

		private Transform Surface;

		public Color Color
		{
			get => this.Glow.color;
			// The setter restarts the cross-fade with zero length, so the next updateColor keeps
			// this colour and does not resume an older fade.
			set
			{
				this.Glow.color = value;
				this.CrossFade(value, 0f);
			}
		}

		private float isOnProportion;

		private bool isOn;

		public bool IsOn
		{
			get { return this.isOn; }
			set
			{
				if (this.isOn != value)
				{
					this.isOn = value;
					float on = this.isOn ? 1.0f : 0.0f;
					if (this.isOnProportion != on)
					{
						this.updateColor();
						this.SetActive(true);
					}
				}
			}
		}

		public void SetActive(bool active)
		{
			this.gameObject.SetActive(active);
		}

		private Color startColor;
		private Color targetColor;

		private float colorStartTime;
		private float colorOverSeconds;

		public void CrossFade(Color newColor, float overSeconds)
		{
			this.startColor = this.Color;
			this.colorStartTime = Time.time;
			this.targetColor = newColor;
			this.colorOverSeconds = overSeconds;
		}

		void Start()
		{
			var gameController = SceneSingleton<GameController>.Instance;
			this.Surface = gameController.BattleMat;
		}

		private void updateColor()
		{
			// on/off
			float onpm = this.isOn ? 1f : -1f;
			float on = this.isOn ? 1f : 0f;
			if (this.OnTransitionSeconds != 0f)
			{
				// The fade moves by deltaTime/OnTransitionSeconds each frame; with 0.5 s and 0.1 s
				// frames it steps 0.2, so it takes five frames.
				this.isOnProportion = Mathf.Clamp01(this.isOnProportion + Time.deltaTime / this.OnTransitionSeconds * onpm);
			}
			else
			{
				this.isOnProportion = on;
			}
			if (Mathf.Approximately(this.isOnProportion, on))
			{
				this.isOnProportion = on;
				if (!this.isOn)
				{
					this.SetActive(false);
				}
			}

			// This is the elapsed fraction of the cross-fade, which Color.Lerp clamps to 1 once it
			// is over; a zero length jumps straight to the target.
			float agestep = this.colorOverSeconds != 0f ? (Time.time - this.colorStartTime) / this.colorOverSeconds : 1f;
			var blended = Color.Lerp(this.startColor, this.targetColor, agestep);
			blended.a *= this.isOnProportion;

			this.Glow.color = blended;
		}

		private void Update()
		{
			this.updateColor();

			var pos = this.Surface.position;
			// special padding to handle z-fighting with the surface
			pos.y += 0.06f;
			Plane plane = new Plane(this.Surface.rotation * Vector3.up, pos);
			var ray = new Ray(this.Emitter.position, this.Emitter.rotation * Vector3.forward);
			float distanceToRayHit;
			if (plane.Raycast(ray, out distanceToRayHit))
			{
				this.Glow.transform.position = ray.GetPoint(distanceToRayHit);
			}
		}
	}
}
