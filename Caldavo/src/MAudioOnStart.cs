/*
 * Plays the assigned audio event once when the component starts. When ApplyDistance is set, it
 * also passes the listener distance to the resulting handle every frame. Start caches the
 * transform and calls PlayAudioEvent, which chooses synced, 2D or positional playback and stores
 * the result in Handle. Update then calls Handle directly, so it relies on PlayAudioEvent having
 * produced a handle.
 */
using System;
using Caldavo.Extended;
using UnityEngine;

namespace Caldavo {
	public class MAudioOnStart : MonoBehaviour
    {
		public MObject AudioEvent;
		public bool Play2D = false;
		public bool ApplyDistance = false;
        public bool StartPaused = false;
        public bool SynchronizePlayback = false;
        private bool _hasStarted = false;
		protected Transform Transform = null;

        	// in decibels
		[Range(-80, 0)]
		public float VolumeAttenuation = 0;

		public MHandle Handle = null;

		void OnValidate()
		{
		}

		void Start()
		{
			// A second call returns at once, so this component never starts the event twice
			// through Start.
			if (this._hasStarted) {
				return;
			}
			this.Transform = this.gameObject.transform;
			this._hasStarted = true;

            PlayAudioEvent();
		}

		/// <summary>
		/// Updates after all Awake() and Start() were evaluated.
		/// </summary>
		protected virtual void Update()
		{
			if (this.ApplyDistance)
			{
                Handle.SetDistance(MListener.GetDistance(transform.position));
            }
		}

        public void PlayAudioEvent()
        {
            if (AudioEvent != null)
            {
                // The distance is -1 when ApplyDistance is off. VolumeAttenuation, in decibels,
                // becomes the instance Volume through MUtil.DecibelToLinear.
                float dist = this.ApplyDistance ? MListener.GetDistance(this.transform.position) : -1f;
                MInstanceParameters ip = new MInstanceParameters(-1f, dist) { Volume = MUtil.DecibelToLinear(VolumeAttenuation) };

                // Synced playback needs an MPlayable and takes precedence over everything else;
                // Play2D and StartPaused are not consulted on that path.
                if(SynchronizePlayback && AudioEvent is MPlayable)
                {
                    Handle = (AudioEvent as MPlayable).PlaySynced(transform, ip);
                }
                else
                {
                    if (this.Play2D)
                    {
                        // With StartPaused set, Trigger2D is called here (and Trigger below)
                        // instead of Play2D or Play, and its result is wrapped in a new MHandle.
                        if (!StartPaused)
                        {
                            Handle = AudioEvent.Play2D(ip);
                        }
                        else
                        {
                            Handle = new MHandle(AudioEvent.Trigger2D(ip));
                        }
                    }
                    else
                    {
                        if(!StartPaused)
                        {
                            Handle = AudioEvent.Play(this.transform, ip);
                        }
                        else
                        {
                            Handle = new MHandle(AudioEvent.Trigger(this.transform, ip));
                        }
                    }
                }
            }
        }
    }
}
