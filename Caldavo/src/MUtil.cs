/*
 * Collects audio helpers: extension methods that trigger a playable through MCoreLogic and start
 * it at scheduledTime, enums for easing and voice handling, easing curves, semitone/pitch and
 * decibel/linear conversions, and creation of GameObjects that survive scene loads. Each
 * PlayScheduled variant returns null when the trigger yields no instance.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using Caldavo;

namespace Caldavo {
	public static class TimingExtension {
		public static MHandle PlayScheduled(this MPlayable obj, Transform parent, float fadeTime = -1, double scheduledTime = 0){
			var instance = MCoreLogic.Trigger(obj, parent, null);
			if(instance != null){
				return instance.PlayInternal(fadeTime, scheduledTime);
			}
			return null;
		}

		public static MHandle PlayScheduled2D(this MObject obj, float panning = 0f, float inputParameter=-1f, double scheduledTime = 0){
			// The 2D variant passes panning and the input parameter in fresh
			// MInstanceParameters(-1), while the MPlayable variant passes null parameters and
			// forwards fadeTime.
			var instance = MCoreLogic.Trigger2D(obj, new MInstanceParameters(-1) { Pan = panning, InputParameter = inputParameter });
			if(instance != null){
				return instance.PlayInternal(-1, scheduledTime);
			}
			return null;
		}

		public static MHandle PlayScheduled(this MObject obj, Transform parent, float inputParameter=-1f, double scheduledTime = 0){
			var instance = MCoreLogic.Trigger(obj, parent, new MInstanceParameters(-1) { InputParameter = inputParameter });
			if(instance != null){
				return instance.Play(-1, scheduledTime);
			}
			return null;
		}
	}

	public static class MUtil {
		public enum EasingCurve {
			linear, 
			easeInQuad, easeOutQuad, easeInOutQuad,
			easeInCubic, easeOutCubic, easeInOutCubic,
			easeInSine, easeOutSine, easeInOutSine,
			easeInExpo, easeOutExpo, easeInOutExpo, 
			/// <summary>
			/// IGNORE_END has no case in Ease, so easing with it returns -1.
			/// </summary>
			IGNORE_END = int.MaxValue
		}

		public enum VirtualizationBehaviour {
			StopIfNotLooping,
			Stop,
			Virtualize
		}

		public enum VoiceLimitBehaviour {
			None,
			IgnoreNew,
			VirtualizeNew,
			StopOldest,
			VirtualizeOldest,
		}

		public enum StopMode {
			oldest, youngest, all
		}

		public static Vector3 VectorZero = new Vector3(0, 0, 0);
		/// <summary>
		/// Copied once when MUtil's statics initialise; later assignments to MManager.Config do not
		/// change this field.
		/// </summary>
		public static MConfig Config = MManager.Config;

		/// <summary>
		/// Left-pads with zeros to three digits, so 7 gives "007" and 42 gives "042", while 100 or
		/// more is unchanged.
		/// </summary>
		public static string ObjectEnumeration(int count) {
			string number = string.Empty;
			string countAsString = count.ToString();
			if(count < 10) {
				number = "00";
			} else if(count < 100) {
				number = "0";
			}
			return number + countAsString;
		}

		/// <summary>
		/// A simple util to obtain all AudioSource components in the scene.
		/// </summary>
		/// <returns>The audio sources.</returns>
		public static AudioSource[] GetAudioSources() {
			return GameObject.FindObjectsOfType<AudioSource>();
		}

		/// <summary>
		/// Maps any value smoothly into (-1, 1): 0 gives 0, 1 gives about 0.707, and large values
		/// approach ±1.
		/// </summary>
		public static float Sigmoid(float value) {
			return value / Mathf.Sqrt(1 + value * value);
		}

		public static string[] GetEnumStrings(Type enumType) {
			return Enum.GetNames(enumType);
		}

		/// <summary>
		/// time is progress from 0 to 1, mapped from start to end; for example, easeInQuad with
		/// time 0.5, start 0 and end 10 gives 10 × 0.25 = 2.5.
		/// </summary>
		public static double Ease(EasingCurve curve, double time, double start=0, double end=1) {
			switch(curve){
				case EasingCurve.linear:	 return _linear	(start, end, time);

				case EasingCurve.easeInQuad: return _easeInQuad(start, end, time); 
				case EasingCurve.easeOutQuad: return _easeOutQuad(start, end, time);
				case EasingCurve.easeInOutQuad: return _easeInOutQuad(start, end, time);

				case EasingCurve.easeInCubic: return _easeInCubic(start, end, time);
				case EasingCurve.easeOutCubic: return _easeOutCubic(start, end, time); 
				case EasingCurve.easeInOutCubic: return _easeInOutCubic(start, end, time);

				case EasingCurve.easeInSine: return _easeInSine(start, end, time); 
				case EasingCurve.easeOutSine: return _easeOutSine(start, end, time);
				case EasingCurve.easeInOutSine: return _easeInOutSine(start, end, time);

				case EasingCurve.easeInExpo: return _easeInExpo(start, end, time); 
				case EasingCurve.easeOutExpo: return _easeOutExpo(start, end, time);
				case EasingCurve.easeInOutExpo: return _easeInOutExpo(start, end, time);
			}
			return -1;
		}

		#region EASING_IMPLEMENTATIONS

		private static double _linear(double start, double end, double value){
			return start + (end - start) * value;
		}

		private static double _easeInQuad(double start, double end, double value){
			end -= start;
			return end * value * value + start;
		}

		private static double _easeOutQuad(double start, double end, double value){
			end -= start;
			return -end * value * (value - 2) + start;
		}

		private static double _easeInOutQuad(double start, double end, double value){
			// Doubling time splits the curve into two halves: time 0.25 gives value 0.5 and a
			// result of start + 0.125 × range, and time 1 lands exactly on end.
			value /= 0.5;
			end -= start;
			if (value < 1) return end * 0.5 * value * value + start;
			value--;
			return -end * 0.5 * ((value) * (value - 2) - 1) + start;
		}

		private static double _easeInCubic(double start, double end, double value){
			end -= start;
			return end * value * value * value + start;
		}

		private static double _easeOutCubic(double start, double end, double value){
			// Shifting value by -1 makes time 0 give start and time 1 give end, since (-1)³ + 1 =
			// 0 and 0³ + 1 = 1.
			value--;
			end -= start;
			return end * (value * value * value + 1) + start;
		}

		private static double _easeInOutCubic(double start, double end, double value){
			value /= 0.5;
			end -= start;
			if (value < 1) return end * 0.5 * value * value * value + start;
			value -= 2;
			return end * 0.5 * (value * value * value + 2) + start;
		}

		private static double _easeInSine(double start, double end, double value){
			end -= start;
			return -end * Math.Cos(value * (Math.PI / 2)) + end + start;
		}

		private static double _easeOutSine(double start, double end, double value){
			end -= start;
			return end * Math.Sin(value * (Math.PI / 2)) + start;
		}
		
		private static double _easeInOutSine(double start, double end, double value){
			end -= start;
			return -end * 0.5 * (Math.Cos(Mathf.PI * value) - 1) + start;
		}

		private static double _easeInExpo(double start, double end, double value){
			end -= start;
			// At time 0 this gives start + range × 2^-10, about 0.001 of the range rather than
			// exactly start; time 1 gives end.
			return end * Math.Pow(2, 10 * (value - 1)) + start;
		}

		private static double _easeOutExpo(double start, double end, double value){
			end -= start;
			// Mirror of the ease-in: time 1 gives start + range × (1 − 2^-10), just short of end.
			return end * (-Math.Pow(2, -10 * value) + 1) + start;
		}

		private static double _easeInOutExpo(double start, double end, double value){
			value /= 0.5;
			end -= start;
			if (value < 1) return end * 0.5 * Math.Pow(2, 10 * (value - 1)) + start;
			value--;
			return end * 0.5 * (-Math.Pow(2, -10 * value) + 2) + start;
		}
		#endregion

		/// <summary>
		/// 2^(1/12), the frequency ratio of one equal-tempered semitone.
		/// </summary>
		private static float twelfthRootOfTwo = Mathf.Pow(2, 0.08333333333333f);

		/// <summary>
		/// Converts semitones to a pitch ratio: 12 gives 2.0 and -12 gives 0.5. The result is
		/// capped at 4, so anything above 24 semitones yields 4.
		/// </summary>
		public static float St2pitch(float st) {
			return Mathf.Clamp(Mathf.Pow(twelfthRootOfTwo, st), 0, 4);
		}

		/// <summary>
		/// Inverse of St2pitch without the cap, so pitch 2 gives 12 semitones.
		/// </summary>
		public static float Pitch2st(float pitch) {
			return Mathf.Log(pitch, twelfthRootOfTwo);
		}

		// helper functions

		public static float DecibelToLinear(float dB) {
			// Amplitude from decibels as 10^(dB/20) clamped to 0..1: -6 dB gives about 0.501, 0 dB
			// or above gives 1, and -80 dB or below gives 0.
			return dB > -80f ? Mathf.Clamp01(Mathf.Pow(10f, dB / 20f)) : 0f;
		}

		public static float LinearToDecibel(float linear) {
			// Inverse of DecibelToLinear, clamped to -80..0: 0.5 gives about -6.02 dB, and zero or
			// negative input gives -80.
			return linear > 0 ? Mathf.Clamp(20.0f * Mathf.Log10(linear), -80.0f, 0.0f) : -80.0f;
		}

		public static GameObject SpawnStaticGameObject(string name) {
			// DontDestroyOnLoad keeps the object across scene loads; MManager.CreateInstance uses
			// this for its manager object.
			var go = new GameObject(name);
			GameObject.DontDestroyOnLoad(go);
			return go;
		}
	}
}
