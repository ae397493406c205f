/*
 * Holds the serializable settings groups (advanced, audio, music, RTPC and spatial), each deriving
 * from MProperty and so carrying ParentOverride. It also defines MPlayableItem, the entries that
 * make up a playable's content, and modulation entries that pair an input parameter and an output
 * target with a curve. MPlayableItem keeps both a clip and an object reference, and Type chooses
 * which one Content returns. The Content setter and SetType keep the type and both references
 * consistent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;

namespace Caldavo
{	
	[Serializable]
	public class MAdvancedProp : MProperty
	{
		public byte					Priority = 128;
		/// <summary>
		/// 0 means no limit in MPlayable's voice checks; a MaxInstances of 0 or less likewise
		/// disables the instance limit.
		/// </summary>
		public int				    MaxVoices = 0;
		public int				    MaxInstances = 0;
		/// <summary>
		/// Minimum spacing between triggers in CheckTrigger, plus a random extra of up to
		/// RandomCooldown drawn on each check.
		/// </summary>
		public float				Cooldown = 0f;
		public float				RandomCooldown = 0f;
		/// <summary>
		/// With this default, CheckVoiceLimit admits new voices past MaxVoices, and
		/// GetLimitingVoice picks the oldest voice.
		/// </summary>
		public MUtil.VoiceLimitBehaviour	VoiceLimitBehaviour = MUtil.VoiceLimitBehaviour.VirtualizeOldest;
		public MUtil.VirtualizationBehaviour	VirtualizationBehaviour;
		public float				MinimumVolume = -80.0f;
		public float				FadeInTime = 0f;
		public float				FadeOutTime = 0f;
		public MUtil.EasingCurve	FadeInCurve;
		public MUtil.EasingCurve	FadeOutCurve;	
		public bool                 Lpf = false;
		public float				LpfFrequency = 22000f;
		public float				LpfQ = 1f;
		public bool					Hpf = false;
		public float				HpfFrequency = 10f;
		public float				HpfQ = 1f;
		[Range(0f, 360f)]
        public float				Spread = 0; 
        public bool					BypassFx = false;
		public bool                 BypassListenerFx = false;
		public bool					IgnoreListenerPause = false;
		public bool					IgnoreListenerVolume = false;

		/// <summary>
		/// FormerlySerializedAs lets data saved as liAction, and below as fAction, load into these
		/// fields.
		/// </summary>
		[FormerlySerializedAs("liAction")]
		public MPlayableItem		LeadInAction;
        [FormerlySerializedAs("fAction")]
        public MPlayableItem		FollowAction;
        public bool                 MusicTiming = false;
		public float				PlayOffsetTime = 0f;
		public bool                 OffsetPlayback = false;
		public float                PlayOffsetRange = 0f;
        public bool                 Reverse = false;
        public bool                 Occlusion = false;
		[Range(0f, 5f)]
		public float                DopplerLevel = 1f;
        [Range(0f, 1f)]
        public float				AffectVolume = 0f;
        [Range(0f, 1.1f)]
        public float				ReverbZoneMix = 1f;
        public float				MusicBPM = 120f;
        [Range(0.1f, 50f)]
        public float                OcclusionRadius = 2.0f;
        [Range(50, 400)]
        public int                  DetectionSize = 100;
        [Range(1, 5)]
        public int                  UpdateRate = 3;
    }
    
    [Serializable]
    public class MAudioProp : MProperty
    {
		public bool                 Looping = false;
		public float				Volume = 0f;
		public bool                 RandomizeVolume = false;
		public float				RandomVolumeRange = 0f; // in decibel
		public float				Pitch = 0f;
		public bool                 RandomizePitch = false;
		/// <summary>
		/// GeneratePitch draws an offset between this value and 0, so its sign sets the direction
		/// of the offset.
		/// </summary>
		public float				RandomPitchRange = 0f;
		public AudioMixerGroup 		MixerGroup = null;
    }

	[Serializable]
	public class MMusicProp : MProperty
	{
		public int Bpm = 140;
		public int Measure = 7;
	}

	[Serializable]
	public class MPlayableItem : IComparable<MPlayableItem>
	{
		public MPlayableType	Type;
		/// <summary>
		/// The Content setter keeps only one of these two references. Type, not which field is set,
		/// decides what Content returns.
		/// </summary>
		[SerializeField] internal AudioClip		_clip = null;
		[SerializeField] internal MObject       _object = null;
		[SerializeField]
		public List<MModulationItem>		Rtpc = new List<MModulationItem>();
		public float			Volume = 0;
		public int			    Weight = 1;
        public int				IntroBeats = 0;
		public int              PlayNext = -1;

		private string	name = "";
		public UnityEngine.Object Content
		{
			get
			{
				switch (Type)
				{
					case MPlayableType.AudioClip:
                        {
                            return _clip;
                        }
                    case MPlayableType.MObject:
						{
							return _object;
						}
					case MPlayableType.NONE:
					default:
						return null;
				}
			}
			// Sets Type, the matching reference and Name together. Null clears both references
			// quietly and sets Name to "NULL"; an unsupported type does the same and also logs an
			// error.
			set
			{
				if (value is AudioClip)
				{
					Type = MPlayableType.AudioClip;
					_clip = value as AudioClip;
					_object = null;
					Name = _clip.name;
				}
				else if (value is MObject)
				{
					Type = MPlayableType.MObject;
					_object = value as MObject;
					_clip = null;
					Name = _object.name;
				}
				else
				{
					if (value != null)
					{
						Debug.LogError("MPlayableItem does not support objects of type " + value.GetType());
					}
					Type = MPlayableType.NONE;
					_clip = null;
					_object = null;
					Name = "NULL";
				}
			}
		}

		/// <summary>
		/// Name of Content
		/// </summary>
		public string Name { get {return name;} internal set{name = value;} }

		/// <summary>
		/// Set type of actions and sounds
		/// </summary>
		/// <returns> set type</returns>
		public MPlayableType SetType()
		{
			// Rebuilds Type from the stored references through the Content setter. When both are
			// set, the clip wins and the object reference is dropped.
			if (_clip == null && _object == null)
			{
				Content = null;
			}
			else if (_clip == null)
			{
				Content = _object;
			}
			else
			{
				Content = _clip;
			}
			
			return Type;
		}

		/// <summary>
		/// Give length of clip or iterates through MPlayables list and returns the longest length.
		/// </summary>
		/// <returns>The lenth of sound</returns>
		public float length 
		{
			get{
					// Returns the clip length for clips, the nested playable's Length for object
					// items, and -1 for NONE.
					switch(Type)
					{
						case MPlayableType.AudioClip:
							return _clip.length;
						case MPlayableType.MObject:
							return (_object as MPlayable).Length;
						default:
							return -1;
					}
				}
		}
		

		public MPlayableItem(UnityEngine.Object input, float volume = 0, int weight = 1)
		{
			// Null or unsupported input returns without setting anything, leaving both references
			// null and Volume and Weight at 0 and 1 whatever was passed.
			if (input == null)
			{
				return;
			}
			if (input is MObject || input is AudioClip)
			{
				Content = input;
				Volume = volume;
				Weight = weight;
			}
		}
        public int CompareTo(MPlayableItem compared)
        {
            return this.Name.CompareTo(compared.Name);
        }

        /// <summary>
        /// Compares only Content, Volume, Weight and Name; Rtpc, IntroBeats and PlayNext are
        /// ignored. This overload does not replace object.Equals.
        /// </summary>
        public bool Equals(MPlayableItem item)
        {
            if (Content == item.Content && Volume == item.Volume && Weight == item.Weight && Name == item.Name)
                return true;

            return false;
        }

        public void Set(MPlayableItem copy)
        {
            if (copy == null)
                return;

			Type = copy.Type;
			_clip = copy._clip;
			_object = copy._object;
			// The Rtpc list is assigned by reference, so both items then share and change one
			// list.
			Rtpc = copy.Rtpc;
			name = copy.Name;
			Volume = copy.Volume;
			Weight = copy.Weight;
			IntroBeats = copy.IntroBeats;
			PlayNext = copy.PlayNext;
		}
	}

	[Serializable]
	public class MProperty
	{
		/// <summary>
		/// MPlayable's volume and pitch randomization apply only when this is true on its
		/// AudioProp.
		/// </summary>
		public bool ParentOverride = true;
	}

	[Serializable]
	public class MRtpcProp : MProperty
	{
		public List<MModulationItem> Items = new List<MModulationItem>();
	}

	[Serializable]
	public class MModulationItem
	{
		public MRtpcManager.Parameters Input;

		[SerializeField]
		private int _hash = 0;

		public MRtpcManager.Targets Output;
		public AnimationCurve Curve;

		/// <summary>
		/// Setting the name also stores its hash from MRtpcManager.GetHash. Both are serialized, so
		/// RtpcHash is available after loading without going through this setter.
		/// </summary>
		public string RtpcName { get => _rtpcName; 
			set 
			{ 
				RtpcHash = MRtpcManager.GetHash(value);
				_rtpcName = value;
			} 
		}

		public int RtpcHash { get => _hash; private set => _hash = value; }

		public bool TriggerOnly = true;

		/// <summary>
		/// Starts with a flat curve through (0, 0) and (1, 0).
		/// </summary>
		public MModulationItem()
		{
			Curve = new AnimationCurve();
			Curve.AddKey(0f, 0);
			Curve.AddKey(1f, 0);
		}

		/// <summary>
		/// Checks if this instance is equal to the given value
		/// </summary>
		/// <param name="compareTo">the item to compare with</param>
		public bool Equals(MModulationItem compareTo)
		{
			bool equals = this.TriggerOnly == compareTo.TriggerOnly && 
							this.Input == compareTo.Input && 
							this.Output == compareTo.Output && 
							this.Curve.Equals(compareTo.Curve);

			// The RTPC hash is compared only when Input is RTPC, so entries with other inputs
			// match regardless of their RTPC name.
			if(Input == MRtpcManager.Parameters.RTPC && RtpcHash != compareTo.RtpcHash)
            {
				equals = false;
            }

			return equals;
		}

		[SerializeField]
		private string _rtpcName = string.Empty;
	}


	[Serializable]
	public class MSpatialProp : MProperty
	{
		public MSpatialMode spatialMode = MSpatialMode.spatial;

		[Range(0f, 1f)]
		public float SpatialBlend = 1f; //default: spatial
		[Range(-1f, 1f)]
		public float Pan = 0f; 
		[Range(-1f, 1f)]
		public float PanDepth = 1f;
		public bool ForceToPoint = false;
		public double MinDistance = 1.0; //in meters
		public double MaxDistance = 50.0; //in meters
		public bool Hrtf = false;
		public MAttenuation.Rolloff RollOff;
		public AnimationCurve CustomRollOff = new AnimationCurve();
	}
}
