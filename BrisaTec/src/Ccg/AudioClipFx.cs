/*
 * Plays the AudioSource required on the same object from its beginning when the effect starts, and
 * stops it when the effect stops.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [RequireComponent(typeof(AudioSource))]
    public class AudioClipFx : FxNode
    {
        private AudioSource audioSource;

        protected override bool OnInitializeNode()
        {
            if (audioSource != null)
            {
                if (audioSource.clip == null)
                {
                    XDebug.LogWarning("Null audio clip: {0}", audioSource.gameObject.name);
                    // Returning false reports failed initialization when the source has no clip.
                    return false;
                }

                // A looping source gets an intrinsic duration of -1; otherwise it gets the clip
                // length, e.g. a 2.5 s one-shot clip gives 2.5.
                IntrinsicDuration = audioSource.loop ? -1 : audioSource.clip.length;
            }

            return true;
        }

        public void Awake()
        {
            audioSource = GetComponent<AudioSource>();
        }

        protected override void OnStartFx()
        {
            if (audioSource != null)
            {
                audioSource.time = 0;
                audioSource.Play();
            }
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if (audioSource != null)
            {
                audioSource.Stop();
            }

            return true;
        }
    }
}
