/*
 * Keeps a rolling one-minute history of frames per second, tracks memory use, and fills an
 * on-screen diagnostics panel with frame rate, memory and screen figures whenever that panel is
 * visible. Each frame, Update samples memory, folds the frame into one-second averages in the
 * history array and refreshes the panel while it is active. BeginWatch and EndWatch measure an
 * average frame rate across an interval and log it to the server. Each new memory high-water mark
 * is logged as a warning.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PerformanceTracker : GlobalSingleton<PerformanceTracker>
	{
		public GameObject Panel;

		public Text CurFps;
		public Text MinFps;
		public Text MaxFps;

		public Graph Graph;

		public Text CurMem;
		public Text MaxMem;

		public Text Resolution;
		public Text Settings;

		private float[] history;
		private float timeInPeriod;
		private float framesInPeriod;

		private float watchBegin;
		private int watchFrames;
		
		public static CreationParams GetCreationParams()
		{
			return new CreationParams()
			{
				AutoInstantiate = false,
				DefaultPrefab = GameDatabase.Instance.prefabs.PerformanceTracker,
			};
		}

		public override bool Awake()
		{
			if (!base.Awake()) { return false; }

			MemoryChecker.Initialize(200 * 1024 * 1024, 10 * 1024 * 1024);
			MemoryChecker.OnNewUsedMemoryHighwaterMark += Instance.onNewUsedMemoryHighwaterMark;

			// The history holds 60 one-second samples, oldest first, with the newest at the end.
			long seconds = Math.Max(60L, 1L);
            history = new float[seconds];
			for (int i = 0; i < history.Length; i++)
			{
				history[i] = 0;
			}
			timeInPeriod = 0;
			framesInPeriod = 0;

			watchBegin = Time.unscaledTime;

			return true;
		}

		public void Start()
		{
			if (Panel != null)
			{
				Panel.SetActive(false);
			}
		}

		public void SetVisible(bool visible)
		{
			if (XDebug.Verify(Panel != null))
			{
				Panel.SetActive(visible);

				if (Panel.activeSelf)
				{
					updatePanelData();
				}
			}
		}

		public bool IsVisible()
		{
			return Panel != null && Panel.activeSelf;
		}

		public void ToggleVisible()
		{
			SetVisible(!IsVisible());
		}

		private void updatePanelData()
		{
			// Fps numbers.
			float max = 0;
			float min = 0;
			foreach (float value in history)
			{
				max = XMath.Max(value, max);
				// Zero entries are unfilled slots, and min uses 0 to mean not yet set, so zeros
				// are skipped; for history [0, 0, 30, 45], max is 45 and min is 30.
				min = min <= 0 ? value : value <= 0 ? min : XMath.Min(value, min);
			}

			// Graph.
			if (XDebug.Verify(Graph != null))
			{
				Graph.UpdateData(history, 0, max);
				CanvasMesh canvasMesh = Graph.GetComponent<CanvasMesh>();
				if (canvasMesh)
				{
					canvasMesh.Reset();
				}
			}

			// Current FPS (display in integer). Also show frame timing in ms.
			if (XDebug.Verify(CurFps != null))
			{
				// The ms figure is the frame time of the newest sample: 50 fps shows as "50
				// (20.0ms)", and the 0.001 floor keeps a zero sample from dividing by zero.
				float fps = history[history.Length - 1];
				CurFps.text = string.Format("{0}<size=12> ({1}ms)</size>",
					fps.ToString("0"),
					(1000f / Mathf.Max(fps, 0.001f)).ToString("F1"));
			}

			// Max FPS.
			if (XDebug.Verify(MaxFps != null))
			{
				MaxFps.text = max.ToString("0");
			}

			// Min FPS.
			if (XDebug.Verify(MinFps != null))
			{
				MinFps.text = min.ToString("0");
			}

			// Memory.
			MemoryStats memoryStats = MemoryChecker.GetMemoryStats();

			if (XDebug.Verify(CurMem != null))
			{
				// Integer division gives whole mebibytes, so 157286400 bytes shows as 150.
				long mb = memoryStats.usedMemorySize / 1024 / 1024;
				CurMem.text = mb.ToString();
			}

			if (XDebug.Verify(MaxMem != null))
			{
				long mb = memoryStats.usedMemoryHighwaterMark / 1024 / 1024;
				MaxMem.text = mb.ToString();
			}

			// Screen.
			if (XDebug.Verify(Resolution != null))
			{
				Resolution.text = string.Format("{0} x {1} x {2} ({3}dpi)", 
					Screen.width, Screen.height, Screen.currentResolution.refreshRate, ScreenSizeCanvasScaler.EstimateViewportDpi());
			}
		}

		private void Update()
		{
			// Update memory stats.
			MemoryChecker.UpdateMemoryStats(context: SceneManager.GetActiveScene().name);

			// Update graph points.
			if (history != null)
			{
				timeInPeriod += Time.deltaTime;

				// Once more than a second has passed, the array shifts left by one and the frames
				// counted divided by the period's length become the newest sample; for example, 59
				// frames over 1.02 s give about 57.8.
				if (timeInPeriod > 1)
				{
					// Push data back one spot.
					for (int i = 1; i < history.Length; ++i)
					{
						history[i - 1] = history[i];
					}
					// Compute average frames per second.
					history[history.Length - 1] = (framesInPeriod / timeInPeriod);

					// Reset the measurement.
					timeInPeriod = 0;
					framesInPeriod = 0;
				}
				else
				{
					++framesInPeriod;
				}

				if (IsVisible())
				{
					updatePanelData();
				}
			}

			++watchFrames;
		}

		public void BeginWatch()
		{
			watchBegin = Time.unscaledTime;
			watchFrames = 0;
		}

		public void EndWatch(string context)
		{
			// Uses unscaled time, so Time.timeScale does not affect the interval; 600 frames over
			// 10 s logs 60.
			float seconds = Time.unscaledTime - watchBegin;
			float fps = watchFrames / seconds;

			ClientController.LogToServer(LogLevel.Info, "FPS for {0} = {1}, time = {2}, resolution = ({3}, {4})", 
				context, UnityEngine.Mathf.RoundToInt(fps), UnityEngine.Mathf.RoundToInt(seconds), Screen.width, Screen.height);
		}

		private void onNewUsedMemoryHighwaterMark(MemoryStats memoryStats)
		{
			ClientController.LogToServer(LogLevel.Warning, "New used memory highwater mark: {0} MB @ {1}", 
				memoryStats.usedMemoryHighwaterMark / 1024 / 1024,
				memoryStats.usedMemoryHighwaterContext == null ? "unknown" : memoryStats.usedMemoryHighwaterContext);
		}
	}
}
