/*
 * Defines a playable container asset: a list of items (clips or other audio objects) plus audio,
 * spatial, advanced and RTPC settings. It also holds the checks that decide whether a new trigger
 * or voice may start. CheckTrigger applies the cooldown and records the trigger time, while
 * CheckVoiceLimit and the HasReached and GetLimiting members compare the active voices and
 * instances against the advanced settings. GenerateVolume and GeneratePitch draw per-play values,
 * and Length and IsLooping walk nested playables with a flag that stops cycles. The four property
 * objects are copied to and from one-element arrays around serialization.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;

namespace Caldavo
{
	/// <summary>
	/// MPlayable (Container)
	/// </summary>
	[CreateAssetMenu(fileName = "MPlayable", menuName = "Caldavo/MPlayable (Container)", order = 3)]
	[Serializable]
	public class MPlayable : MObject
	{
		public int              DontRepeatLast;

		/// <summary>
		/// These flags are static, so they are shared by all playables and are not saved with any
		/// asset.
		/// </summary>
		public static bool      ViewPlayback = true;
		public static bool      ViewMusic    = true;
		public static bool      ViewList     = true;
		public static bool      ViewAudio    = false;
		public static bool      ViewSpatial  = false;
		public static bool      ViewAdvanaced  = false;
		public static bool      ViewRtpc  = false;

		/* Playback */
		public MPlayMode		Playmode = MPlayMode.Random;

		/* Playable items */
		[SerializeField]
		public List<MPlayableItem>	PItems = new List<MPlayableItem>();

		/// <summary>
		/// -1 marks a playable that has never passed CheckTrigger.
		/// </summary>
		[NonSerialized] private float	_lastTrigger = -1;
		[NonSerialized] public List<int>	LastPlayed = new List<int>();
		/// <summary>
		/// Set while Length or IsLooping reads a nested playable, so a playable reached again
		/// through its own items, directly or through others, is not read again.
		/// </summary>
		[NonSerialized] private bool	_readingNested;

		#region Unserialized Properties
		
		/// <summary>
		/// The four property objects live in these unserialized fields; OnBeforeSerialize and
		/// OnAfterDeserialize carry them through the arrays further down.
		/// </summary>
		[NonSerialized]
		private MAudioProp _audioProp;
		[NonSerialized]
		private MSpatialProp _spatialProp;
		[NonSerialized]
		private MAdvancedProp _advancedProp;
		[NonSerialized]
		private MRtpcProp _rtpcProp;


		public float LastTrigger
		{
			get
			{
				return _lastTrigger;
			}
		}

        /// <summary>
        /// Reading this property has a side effect: when it returns true, it stores the current
        /// MTimer timestamp as the last trigger. A random extra of 0 to RandomCooldown is drawn on
        /// each read. For example, a last trigger at 10, Cooldown 2 and a draw of 0.5 allow the
        /// next trigger from 12.5. Without AdvancedProp every read passes.
        /// </summary>
        public bool CheckTrigger
        {
            get
            {
                float now = MTimer.Timestamp;
                if (_lastTrigger == -1 || _advancedProp == null || now >= (_lastTrigger + _advancedProp.Cooldown + UnityEngine.Random.Range(0, _advancedProp.RandomCooldown)))
                {
                    _lastTrigger = now;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool CheckVoiceLimit
        {
            get
            {
                if (AdvancedProp != null)
                {
                    // MaxVoices 0 means no limit.
                    if (AdvancedProp.MaxVoices == 0 || activeVoices.Count < AdvancedProp.MaxVoices)
                    {
                        return true;
                    }
                    else
                    {
                        switch(this.AdvancedProp.VoiceLimitBehaviour)
                        {
                            case MUtil.VoiceLimitBehaviour.None:
                                return true;
                            case MUtil.VoiceLimitBehaviour.IgnoreNew:
                                return false;
                            // Stops the active voice with the smallest TimeStamp and admits the
                            // new one.
                            case MUtil.VoiceLimitBehaviour.StopOldest:
                                Voice oldest = null;
                                foreach(Voice voice in activeVoices.Elements)
                                {
                                    if(oldest == null || voice.TimeStamp < oldest.TimeStamp)
                                   {
                                        oldest = voice;
                                    }
                                }
                                if(oldest != null)
                                {
                                    oldest.Stop();
                                    return true;
                                }
                                return false;
                        }
                        // Behaviours without a case here, such as VirtualizeOldest, admit the new
                        // voice.
                        return true;
                    }
                }               
                else
                {
                    return true;
                }   
            }
        }

        
        /// <summary>
        /// True when the active voices fill MaxVoices and context is not already one of them. For
        /// example, MaxVoices 4 with 4 active voices gives false for an active context and true for
        /// a new one, and 5 active voices give true either way. No AdvancedProp, a MaxVoices of 0
        /// or less, or behaviour None never limit.
        /// </summary>
        public bool HasReachedVoiceLimit(Voice context)
        {   
            if (AdvancedProp == null || AdvancedProp.MaxVoices <= 0 || AdvancedProp.VoiceLimitBehaviour == MUtil.VoiceLimitBehaviour.None)
            {
                return false;
            }

            // return true if the number of active voices >= maximum allowed
            int size = AdvancedProp.MaxVoices - activeVoices.Count;
            if (size > 0 || (context != null && activeVoices.Contains(context) && size >= 0))
            {           
                return false;
            }
          
            return true;
        }

        /// <summary>
        /// Applies the same rule as HasReachedVoiceLimit to MaxInstances and activeInstances,
        /// without the behaviour check.
        /// </summary>
        public bool HasReachedInstanceLimit(Instance context)
        {
            if (AdvancedProp == null || AdvancedProp.MaxInstances <= 0)
            {
                return false;
            }

            // return true if the number of active instances >= maximum allowed
            int size = AdvancedProp.MaxInstances - activeInstances.Count;
            if (size > 0 || (activeInstances.Contains(context) && size >= 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts from compareTo and scans the active voices, treating a negative TimeStamp as now.
        /// For StopOldest and VirtualizeOldest it keeps the voice with the earliest timestamp; for
        /// other behaviours it keeps the latest. In both cases a later-listed voice wins ties. It
        /// returns compareTo itself when no active voice qualifies.
        /// </summary>
        internal Voice GetLimitingVoice(Voice compareTo)
        {   
            if (this == null || this.AdvancedProp == null || this.AdvancedProp.VoiceLimitBehaviour == MUtil.VoiceLimitBehaviour.None)
            {
                return null;
            }

            bool getHighest = this.AdvancedProp.VoiceLimitBehaviour == MUtil.VoiceLimitBehaviour.StopOldest || this.AdvancedProp.VoiceLimitBehaviour == MUtil.VoiceLimitBehaviour.VirtualizeOldest;
            Voice limiting = compareTo;
            float now = MTimer.Timestamp;

            for (int i = 0; i < activeVoices.Count; i++)
            {
                Voice voice = activeVoices[i];
                float voiceTs = voice.TimeStamp >= 0 ? voice.TimeStamp : now;
                float limitingTs = limiting.TimeStamp >= 0 ? limiting.TimeStamp : now;

                if (getHighest && voiceTs > limitingTs)
                {
                    continue;
                }

                if (getHighest || voiceTs >= limitingTs)
                {
                    limiting = voice;
                }
            }

            return limiting;
        }

        /// <summary>
        /// Starts from compareTo and returns the active instance with the largest Distance, keeping
        /// the earlier one on ties. It returns null when there is no AdvancedProp or the voice
        /// behaviour is None.
        /// </summary>
        internal Instance GetLimitingInstance(Instance compareTo)
        {
            if (this == null || this.AdvancedProp == null || this.AdvancedProp.VoiceLimitBehaviour == MUtil.VoiceLimitBehaviour.None)
            {
                return null;
            }

            Instance limiting = compareTo;
            double lowDist = limiting.Distance;
            
            for (int i = 0; i < activeInstances.Count; i++)
            {
                if (activeInstances[i].Distance > lowDist)
                {
                    limiting = activeInstances[i];
                    lowDist = limiting.Distance;
                }
            }

            return limiting;
        }

        /// <summary>
        /// Returns the per-play volume as a linear factor: AudioProp.Volume in decibels, optionally
        /// randomized, converted by MUtil.DecibelToLinear. Without AudioProp, 0 dB is converted.
        /// </summary>
        public float GenerateVolume
        {
            get
            {
                float db = 0.0f;

                if (AudioProp != null)
                {
                    db = AudioProp.Volume;

                    if (AudioProp.ParentOverride && AudioProp.RandomizeVolume && AudioProp.RandomVolumeRange != 0)
                    {
                        // Drawn from Volume to Volume + range, e.g. Volume -6 and range 3 give -6
                        // to -3 dB.
                        db = UnityEngine.Random.Range(AudioProp.Volume, AudioProp.Volume + AudioProp.RandomVolumeRange);
                    }
                }
                return MUtil.DecibelToLinear(db);
            }
        }

        public float GeneratePitch
        {
            get
            {
                float st = 0.0f;

                if (AudioProp != null)
                {
                    st = AudioProp.Pitch;

                    if (AudioProp.ParentOverride && this.AudioProp.RandomizePitch && this.AudioProp.RandomPitchRange != 0)
                    {
                        // Draws between RandomPitchRange and 0. For example, -2 gives an offset
                        // from -2 to 0, so Pitch 1 becomes -1 to 1 before MUtil.St2pitch.
                        st += UnityEngine.Random.Range(AudioProp.RandomPitchRange, 0f);
                    }
                }

                return MUtil.St2pitch(st);
            }
        }


        /// <summary>
        /// Total length of drawable contents
        /// </summary>
        public float Length
        {
            get
            {
                // Returns the longest item, not a sum: clips of 2 s and 3.5 s give 3.5. Items that
                // are neither clips nor playables count as 0, and an empty list gives 0.
                float longest = 0.0f;

                for (int i = 0; i < PItems.Count; ++i)
                {
                    float currentLength = 0.0f;
                    UnityEngine.Object content = PItems[i].Content;

                    if (content is AudioClip)
                    {
                        currentLength = (content as AudioClip).length;
                    }
                    else if (content is MPlayable && !ReferenceEquals(this, content) && !(content as MPlayable)._readingNested)
                    {
                        _readingNested = true;
                        currentLength = (content as MPlayable).Length;
                        _readingNested = false;
                    }

                    if (currentLength > longest)
                    {
                        longest = currentLength;
                    }
                }

                return longest;
            }
        }

        /// <summary>
        /// Reads AudioProp without a null check, so AudioProp must be set. Nested playables are
        /// checked recursively, each once along a path, so a playable that holds itself ends the check.
        /// </summary>
        public bool IsLooping
        {
            get
            {                
                // LOOPING CHECK
                if (AudioProp.Looping)
                {
                    return true;
                }
                
                // DEPENDANT MPLAYBLE ACTIONS CHECK
                for (int i = 0; i < PItems.Count; ++i)
                {                    
                    switch(PItems[i].Type)
                    {
                        case MPlayableType.MObject:
                            // Nested playables must have AudioProp set as well, since p.AudioProp
                            // is read directly.
                            MPlayable p = PItems[i].Content as MPlayable;

                            if (p == null)
                            {
                                continue;
                            }

                            // LOOPING CHECK
                            if (p.AudioProp.Looping)
                            {
                                return true;
                            }
                        
                            // RECURSIVE ENDLESS FOLLOW ACTION CHECK
                            if (p.AdvancedProp != null && p.AdvancedProp.FollowAction.Content == p)
                            {
                                return true;
                            }

                            /* RECURSIVE PLAYABLE ACTIONS CHECK
                             * 
                             * stacking multiple dependant playables which loop endlessly eventually returns true. 
                             * e.g. playable1(other playables) -> ... -> playable2(other playables) -> ... -> playable3(loop)
                            */
                            _readingNested = true;
                            bool nestedLooping = !p._readingNested && p.IsLooping;
                            _readingNested = false;
                            if(nestedLooping)
                            {
                                return true;
                            }
                          
                            break;

                        default:
                            break;
                    }
                }

                return false;
            }
        }


        public MAudioProp AudioProp { get => _audioProp; set => _audioProp = value; }
        public MSpatialProp SpatialProp { get => _spatialProp; set => _spatialProp = value; }
        public MAdvancedProp AdvancedProp { get => _advancedProp; set => _advancedProp = value; }
        public MRtpcProp RtpcProp { get => _rtpcProp; set => _rtpcProp = value; }

        #endregion


        #region Constructor
        /// <summary>
        /// New playables get AudioProp and SpatialProp, while AdvancedProp and RtpcProp stay null
        /// until assigned or deserialized. The checks above therefore handle a null AdvancedProp.
        /// </summary>
        public MPlayable()
		{	
			Playmode = MPlayMode.Random;
			AudioProp = new MAudioProp(){ ParentOverride = true };
            SpatialProp = new MSpatialProp(){ ParentOverride = true };
        }
		#endregion

		#region Serialization
		/// <summary>
		/// Each property is stored as a one-element array, or as null when the property is null.
		/// </summary>
		[SerializeField] protected MAudioProp[]		_audioPropArray;
		/// <summary>
		/// FormerlySerializedAs lets data saved under _spacialPropArray load into this field.
		/// </summary>
		[SerializeField][FormerlySerializedAs("_spacialPropArray")] protected MSpatialProp[]	_spatialPropArray;
		[SerializeField] protected MAdvancedProp[]	_advancedPropArray;
		[SerializeField] protected MRtpcProp[]		_rtpcPropArray;

		public override void OnBeforeSerialize()
		{
			base.OnBeforeSerialize();

			if (_audioProp != null)
			{
				_audioPropArray = new MAudioProp[] { _audioProp };
			}
			else
			{
				_audioPropArray = null;
			}

			if (_spatialProp != null)
			{
				_spatialPropArray = new MSpatialProp[] { _spatialProp };
			}
			else
			{
				_spatialPropArray = null;
			}
		
			if (_advancedProp != null)
			{
				_advancedPropArray = new MAdvancedProp[] { _advancedProp };
			}
			else
			{
				_advancedPropArray = null;
			}

			if (_rtpcProp != null)
			{
				_rtpcPropArray = new MRtpcProp[] { _rtpcProp };
			}
			else
			{
				_rtpcPropArray = null;
			}
		}

		/// <summary>
		/// An array that comes back null or empty leaves the current property, normally the
		/// constructor's value, in place.
		/// </summary>
		public override void OnAfterDeserialize()
		{
			base.OnAfterDeserialize();
			
			if (_audioPropArray != null && _audioPropArray.Length > 0)
			{
				_audioProp = _audioPropArray[0];
			}

			if (_spatialPropArray != null && _spatialPropArray.Length > 0)
			{
				_spatialProp = _spatialPropArray[0];
			}

			if (_advancedPropArray != null && _advancedPropArray.Length > 0)
			{
				_advancedProp = _advancedPropArray[0];
			}

			if (_rtpcPropArray != null && _rtpcPropArray.Length > 0)
			{
				_rtpcProp = _rtpcPropArray[0];
			}
		}
		#endregion
	}
}
