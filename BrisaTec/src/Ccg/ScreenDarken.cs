/*
 * Fades a UI Image's alpha between zero and the alpha it had at Awake, and deactivates the object
 * once a fade-out finishes. FadeIn and FadeOut set the endpoints and back-date startTime so the
 * fade resumes from the current alpha, and Update lerps over fadeTime.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class ScreenDarken : MonoBehaviour {
		public float fadeTime;
		Image image;
		Color onColor;
		Color endColor;
		Color startColor;
		float startTime;

		public void Awake() {
			image = transform.GetComponent<Image>();
			image.enabled = true;
			onColor = new Color(image.color.r, image.color.g, image.color.b, image.color.a);
			image.color = new Color(image.color.r, image.color.g, image.color.b, 0);
			gameObject.SetActive(false);
		}

		public void Update() {
			if (image.color != endColor) {
				// A fadeTime of zero or less jumps straight to the end colour.
				float t = (fadeTime > 0.0f ? XMath.Clamp((Time.time - startTime) / fadeTime, 0, 1) : 1);
				image.color = Color.Lerp(startColor, endColor, t);
				return;
			}

			if (endColor.a == 0.0f) {
				gameObject.SetActive(false);
			}
		}

		public void FadeIn() {
			gameObject.SetActive(true);
			endColor = onColor;
			startColor = onColor;
			startColor.a = 0.0f;
			// Example: onColor alpha 1, current alpha 0.4 and fadeTime 2 put the start 0.8 s back,
			// so t begins at 0.4.
			startTime = Time.time - (image.color.a * fadeTime);
		}

		public void FadeOut() {
			gameObject.SetActive(true);
			endColor = onColor;
			endColor.a = 0.0f;
			startColor = onColor;
			startTime = Time.time - ((onColor.a > 0.0f ? 1.0f - image.color.a / onColor.a : 0.0f) * fadeTime);
		}
	}
}
