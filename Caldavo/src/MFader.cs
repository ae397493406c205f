/*
 * Applies a linear volume fade to the audio passing through this GameObject's filter and reports
 * when the fade has finished. FadeIn or FadeOut set the fade window and start it.
 * OnAudioFilterRead, on the audio thread, scales each buffer and advances a frame counter; once
 * the fade is over it flags the callback, which Update runs on the main thread. ResetFader returns
 * everything to the idle state, which also ends the silence kept after a fade-out.
 */
using UnityEngine;

namespace Caldavo {
	public class MFader : MonoBehaviour {
		#region Fields

		private bool muteAfterFade = false;
		private int startSample = 0;
		private int fadeSamples = 0;
		private bool running = false;
		/// <summary>
		/// Stays false from FadeIn or FadeOut until ResetFader, so the finished-fade handling in
		/// OnAudioFilterRead runs only after a fade has been started.
		/// </summary>
		private bool initialized = true;
		private float fadeVolume = 1.0f;
		/// <summary>
		/// Written on the audio thread and read and cleared in Update, so it is volatile.
		/// </summary>
		private volatile bool callbackPending = false;
		private float start;
		private float end;
		MManager.Action callback;

		#endregion

		#region Properties

		public bool Running {
			get {
				return running;
			}
		}
		#endregion

		#region Methods

		public void FadeIn(float fadeTime, MManager.Action callback)
		{
			this.initialized = false;
			this.callbackPending = false;
			this.callback = callback;

			// The fade length is counted in frames: 0.5 s at 48000 Hz gives 24000.
			this.fadeSamples = (int)(fadeTime * AudioSettings.outputSampleRate);
			this.start = 0.0f;
			this.end = 1.0f;
			this.startSample = 0;

			this.muteAfterFade = false;
			this.running = true;
		}

		public void FadeOut(float fadeTime, MManager.Action callback)
		{
			this.initialized = false;
			this.callbackPending = false;
			this.callback = callback;

			this.fadeSamples = (int)(fadeTime * AudioSettings.outputSampleRate);
			this.start = 1.0f;
			this.end = 0.0f;
			this.startSample = 0;

			this.muteAfterFade = true;
			this.running = true;
		}

		public void ResetFader()
		{
			this.callback = null;
			this.startSample = 0;
			this.fadeSamples = 0;
			this.running = false;
			this.start = 0.0f;
			this.end = 0.0f;

			this.initialized = true;
			this.muteAfterFade = false;
			this.callbackPending = false;
		}

		void Update()
		{
			if (this.callbackPending) {
				this.callbackPending = false;
				MManager.Action pending = this.callback;
				this.callback = null;
				if (pending != null) {
					pending();
				}
			}
		}

		void OnAudioFilterRead(float[] buffer, int numChannels)
		{
			// Once the counter passes fadeSamples the fade stops. A zero fadeTime makes divFactor
			// infinite, so one buffer is scaled by the end level before this check stops the fade.
			if (this.startSample > this.fadeSamples || this.startSample < 0) {
				startSample = 0;
				this.running = false;
			}
			if (this.running) {
				float percent = 0;
				float divFactor = 1f / this.fadeSamples;
				for (int i = 0; i < buffer.Length; i++)
				{
					// The counter steps over frames, so every channel of a frame gets the same level.
					percent = (this.startSample + i / numChannels) * divFactor;
					if (percent < 1.0f)
					{
						this.fadeVolume = Mathf.Lerp(this.start, this.end, percent);
						buffer[i] *= Mathf.Clamp01(this.fadeVolume);
					}
					else
					{
						// Past the end the sample is scaled by the end level.
						buffer[i] *= this.end;
					}
				}
				// For example, a stereo buffer of 1024 samples advances the counter by 512 frames.
				this.startSample += buffer.Length / numChannels;
			}
			else
			{
				// After a fade the callback is run once from Update on the main thread; until
				// ResetFader, a fade-out also keeps the output silent.
				if (!this.initialized)
				{
					if (this.callback != null) {
						this.callbackPending = true;
					}
					if (this.muteAfterFade)
					{
						for (int i = 0; i < buffer.Length; i++)
						{
							buffer[i] = 0;
						}
					}
				}
			}
		}

		#endregion
	}
}
