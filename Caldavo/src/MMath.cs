/*
 * Numeric helpers in double precision, plus a level meter that turns a sample buffer into peak and
 * RMS values in decibels.
 */
using System;
using UnityEngine;

namespace Caldavo {
	/// <summary>
	/// Holds a peak and an RMS level, which GetVolumeMeasurement fills in decibels.
	/// </summary>
	public struct VolumeMeasurment {

		public VolumeMeasurment(float peak, float rms) {
			this.Peak = peak;
			this.Rms = rms;
		}

		public float Peak;
		public float Rms;

		public override string ToString() {
			return "{ Peak: " + Peak + "; RMS: " + Rms + "; }";
		}
	}

	public class MMath {
		/// <summary>
		/// Euclidean distance in double precision; the second point defaults to the origin.
		/// </summary>
		public static double DoubleDistance(double x1, double y1, double z1, double x2=0, double y2=0, double z2=0) {
			var x = x1 - x2;
			var y = y1 - y2;
			var z = z1 - z2;
			return System.Math.Sqrt(x*x + y*y + z*z);
		}

		public static double Clamp0(double value) {
			return Clamp(value, 0, double.MaxValue);
		}

		public static double Clamp(double value, double min, double max) {
			if(value < min) {
				return min;
			}
			if(value > max) {
				return max;
			}
			return value;
		}

		/// <summary>
		/// Maps value to 0..1 within [min, max], so value 15 with min 10 and max 30 gives 5 / 20 =
		/// 0.25. Values at or below min give 0 and values at or above max give 1; when max is not
		/// above min, any value above min gives 1.
		/// </summary>
		internal static float InverseLerp(double value, double min, double max){
			max = Clamp0(max - min);
			value = Clamp0(value - min);
			if (value <= 0) {
				return 0.0f;
			} else if (value >= max) {
				return 1.0f;
			}
			else {
				return (float)(value/max);
			}
		}

		/// <summary>
		/// Peak starts at 0, so only positive samples raise it, and RMS is the square root of the
		/// mean of squares. Both pass through LinearToDecibel, so results lie between -80 and 0.
		/// </summary>
		public static VolumeMeasurment GetVolumeMeasurement(ref float[] samples)   {
		    float peak = 0;
		    float rms = 0;
		    for (int i=samples.Length-1; i >= 0; i--)   {
		        if (samples[i] > peak)        {
		            peak = samples[i];
		        }
		        rms += samples[i] * samples[i];
		    }
		    var sqrt = Mathf.Sqrt(rms / samples.Length);
		    return new VolumeMeasurment(
		    	MUtil.LinearToDecibel(peak),
		    	MUtil.LinearToDecibel(sqrt)
		    );
		}

		public static float Clamp01LogError(float value){
			if(value < 0f || value > 1f){
				Debug.LogError("The value is clamped, but it was outside the range of  0 - 1 before clamping.");
			}
			return Mathf.Clamp01(value);
		}
	}
}
