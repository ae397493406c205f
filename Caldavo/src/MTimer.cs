/*
 * Holds frame-timing values as shared statics. MManager.LateUpdate calls Update once a frame to
 * copy Unity's unscaled delta and time, and MManager.OnAudioConfigurationChange fills BufferSize
 * and BufferCount.
 */
using UnityEngine;
using System;

namespace Caldavo {
	public class MTimer {
		public static int BufferSize = 0;
		public static int BufferCount = 0;

		/// <summary>
		/// DeltaTime reads -1 until the first Update.
		/// </summary>
		private static float _deltaTime = -1f;
		public static double DspTime {
			get {
				return AudioSettings.dspTime;
			}
		}
		public static float DeltaTime {
			get {
				 return _deltaTime; 
			}
		}
		private static float _timeStamp;
		public static float Timestamp {
			get {
				return _timeStamp;
			}
			set{
				_timeStamp = value;
			}
		}
		public static string DateStamp {
			get {
				// Hour and minute are zero-padded to two digits; year, month and day are not.
				return DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "_" + (DateTime.Now.Hour < 10 ? "0" : "") + DateTime.Now.Hour + (DateTime.Now.Minute < 10 ? "0" : "") + DateTime.Now.Minute;
			}
		}

		public delegate float SyncTimer();
		public static SyncTimer SyncronizationTime;

		public static void Update(){
			_deltaTime = Time.unscaledDeltaTime;
			Timestamp = Time.unscaledTime;
		}
	}
}
