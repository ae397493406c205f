/*
 * Drives an AudioReverbFilter on this object toward reverb presets. When the filter is already on,
 * it cross-fades from the filter's live settings; when it is off, it jumps straight to the preset.
 * Each SetReverb call starts one coroutine, which snapshots the filter into current and lerps
 * every field toward next on each frame.
 */
using System.Collections;
using UnityEngine;
namespace Caldavo {
    public class MHeadReverb : MonoBehaviour {
        AudioReverbFilter reverb;
        BoxCollider transitionTrigger;
        MReverbPreset current = new MReverbPreset();
        MReverbPreset next = new MReverbPreset();
        /// <summary>
        /// Fade length in seconds. At 60 frames per second, a full fade takes about 120 frames.
        /// </summary>
        float transitionTime = 2f;
        void Awake() {
            reverb = gameObject.GetComponent<AudioReverbFilter>();
            if (reverb == null) {
                reverb = gameObject.AddComponent<AudioReverbFilter>();
            }
            // The filter starts off, so the first preset is applied instantly rather than faded
            // in.
            reverb.enabled = false;
            transitionTrigger = GetComponent<BoxCollider>();
            if (transitionTrigger == null && MConfig.VerboseLogging) {
                Debug.LogWarning("No \"BoxCollider\" attached to MHeadReverb GameObject!");
            }
        }
        public void SetReverb(MReverbPreset preset) {
            if (preset == null) {
                // A null preset switches the filter off, and the next preset then applies
                // instantly.
                reverb.enabled = false;
                return;
            }
            // Each call stops any earlier fade first, so a second zone entered mid-fade
            // continues from the live filter values with a single coroutine.
            StopAllCoroutines();
            StartCoroutine(ReverbTransition(preset));
        }
        IEnumerator ReverbTransition(MReverbPreset input) {
            current.Set(reverb);
            // next holds a reference to the caller's preset, not a copy, so the fade reads that
            // preset's fields as they are on each frame.
            next = input;
            if (reverb.enabled) {
                // Progress starts at one frame's delta, so the first frame already moves toward
                // the target.
                float elapsed = MTimer.DeltaTime;
                float progress = elapsed / transitionTime;
                do {
                    SetProgress(progress);
                    elapsed += MTimer.DeltaTime;
                    progress = elapsed / transitionTime;
                    yield return MYielders.EndOfFrame;
                } while (progress < 1f);
                // Lands exactly on the target, because the last step inside the loop is always
                // applied with progress below 1.
                SetProgress(1f);
            } else {
                SetProgress(1f);
                reverb.enabled = true;
            }
        }
        void SetProgress(float time) {
            reverb.room = Mathf.Lerp(current.room, next.room, time);
            reverb.roomHF = Mathf.Lerp(current.roomHF, next.roomHF, time);
            reverb.roomLF = Mathf.Lerp(current.roomLF, next.roomLF, time);
            reverb.decayTime = Mathf.Lerp(current.decayTime, next.decayTime, time);
            reverb.decayHFRatio = Mathf.Lerp(current.decayHFRatio, next.decayHFRatio, time);
            reverb.reflectionsLevel = Mathf.Lerp(current.reflectionsLevel, next.reflectionsLevel, time);
            reverb.reflectionsDelay = Mathf.Lerp(current.reflectionsDelay, next.reflectionsDelay, time);
            reverb.reverbLevel = Mathf.Lerp(current.reverbLevel, next.reverbLevel, time);
            reverb.reverbDelay = Mathf.Lerp(current.reverbDelay, next.reverbDelay, time);
            reverb.hfReference = Mathf.Lerp(current.hfReference, next.hfReference, time);
            reverb.lfReference = Mathf.Lerp(current.lfReference, next.lfReference, time);
            reverb.diffusion = Mathf.Lerp(current.diffusion, next.diffusion, time);
            reverb.density = Mathf.Lerp(current.density, next.density, time);
        }
    }
}
