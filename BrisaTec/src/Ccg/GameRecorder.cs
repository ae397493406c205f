/*
 * Drives replay and spectating of recorded games through a lazily created singleton, and reports
 * whether play is live. BeginReplay resets state, validates a recorded GameHistory against the
 * server game setup and stores it. Each Update then feeds the next recorded action to
 * GamePerformer once isTimeToAct allows, until GameController's own history has caught up.
 * AddHistory appends spectated actions as they arrive. The speed setting indexes parallel tables
 * of action delay and game speed, and pausing switches TimeScale between 1 and that game speed.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;
using System.Linq;

namespace BrisaTec.Ccg
{
	// Complete record of the state of a game.
	public class GameRecorder
	{
		private static GameRecorder instance = null;
		private ReplayType replayType;
		private ReplaySpeed replaySpeed;
		private GameHistory history;
		private float lastTime;
		private bool paused;

		private const int defaultSpeedSetting = 2;

		private int speed;
		/// <summary>
		/// Indexed by speed setting 0 to 4 together with gameSpeeds and ReplaySpeedText; the
		/// default setting 2 gives a 0.5s delay and game speed 1.
		/// </summary>
		private static readonly float[] actionDelays = { 2f, 1f, 0.5f, 0.5f, 0.25f };
		private static readonly float[] gameSpeeds = { 1f, 1f, 1f, 1.5f, 2f };
		public static readonly string[] ReplaySpeedText = { "ReplaySpeed_Slowest", "ReplaySpeed_Slow", "ReplaySpeed_Normal", "ReplaySpeed_Fast", "ReplaySpeed_Fastest"};

		private float timeScale = 1;
		public float TimeScale
		{
			get
			{
				return timeScale;
			}
			set
			{
				timeScale = value;
				ClientController.UpdateTimeScale();
			}
		}

		public static GameRecorder Instance { get
			{
				if (instance == null)
				{
					instance = new GameRecorder();
				}
				return instance;
			}
		}

		public static bool IsInstantiated { get { return instance != null; } }

		public GameHistory History { get { return history; } }

		private bool broadcastEnded = false;
		private int broadcastEndedMarqueeId = -1;

		public void Reset()
		{
			// TimeScale goes back to 1 only when leaving a replay; every player is then made local
			// again.
			if (replayType == ReplayType.Replay)
				TimeScale = 1;
			replayType = ReplayType.Live;
			replaySpeed = ReplaySpeed.Original;
			history = null;
			lastTime = 0;
			paused = false;
			speed = defaultSpeedSetting;
			broadcastEnded = false;
			broadcastEndedMarqueeId = -1;
			foreach (Player player in GameController.Instance.Players)
			{
				player.SetLocal(true);
			}
		}

		private GameRecorder()
		{
		}

		/// <summary>
		/// These check IsInstantiated first, so reading them never creates the instance and they
		/// report false or 0 without one.
		/// </summary>
		public static bool IsLive { get { return IsInstantiated && Instance.replayType == ReplayType.Live; } }
		public static bool IsReplay { get { return IsInstantiated && Instance.replayType == ReplayType.Replay; } }
		public static bool IsSpectator { get { return IsInstantiated && Instance.replayType == ReplayType.Spectate; } }
		public static bool IsPaused { get { return IsInstantiated && Instance.paused; } }

		public static int MinSpeedSetting { get { return 0; } }
		public static int MaxSpeedSetting { get { return IsInstantiated ? actionDelays.Length - 1 : 0; } }

		public static int SpeedSetting
		{
			get
			{
				return IsInstantiated ? Instance.speed : 0;
			}
			set
			{
				if (!IsInstantiated)
					return;

				// Out-of-range values are clamped, so 7 becomes 4; the new game speed applies at
				// once only in an unpaused replay.
				Instance.speed = XMath.Clamp(value, 0, actionDelays.Length - 1);

				if (IsReplay && !IsPaused)
				{
					Instance.TimeScale = gameSpeeds[Instance.speed];
				}
			}
		}

		public static float GameSpeed { get { return IsInstantiated ? gameSpeeds[Instance.speed] : 0; } }

		// Begins replay of an existing game. Copies game setup from server game state.
		// Returns null if game setup does not match (abort replay if null).
		// Returns client game state to be passed to GameController.Initialize() if successful.
		public SGame BeginReplay(SGame sgame, GameHistory history, ReplayType replayType, ReplaySpeed replaySpeed, int targetGameActionIndex, int replayToTurn, DBID localController, bool ignoreChecksums = false)
		{
			if (sgame == null)
				return null;

			// Initialize state
			Reset();
			// History is cut at replayToTurn before validation; if validation returns null, the
			// recorder stays in the live state set by Reset.
			history.TruncateAtNode(replayToTurn);

			// Copy game setup from server game state.
			SGame cgame = GameRecord.Validate(sgame.GameSetup, history, localController, targetGameActionIndex, ignoreChecksums);
			if (cgame == null)
				return null;

			this.history = history;
			this.replayType = replayType;
			this.replaySpeed = replaySpeed;
			lastTime = Time.time;
			GamePerformer.ResetEffectInvocationBase();

			XDebug.Log("Begin Replay. {0} nodes in history.", history != null ? history.Count : 0);

			return cgame;
		}

		public static void SetPause(bool value)
		{
			if (!IsInstantiated || !IsReplay)
				return;

			Instance.paused = value;

			if (value == true)
			{
				Instance.TimeScale = 1f;
			}
			else
			{
				Instance.TimeScale = gameSpeeds[Instance.speed];
			}
		}

		/// <summary>
		/// Paces replay by one of three rules chosen by replaySpeed, restarting the clock in
		/// lastTime each time it returns true. Fast allows an action every 0.25s. Short waits for
		/// the presentation queue to empty and then for the speed setting's delay. Any other speed
		/// reproduces the recorded gaps between actions.
		/// </summary>
		private bool isTimeToAct(int index)
		{
			if (!GameController.IsInstantiated || !GameController.Instance.HasTurnBegun)
				return false;

			if (paused)
				return false;

			var elapsed = Time.time - lastTime;

			if (replaySpeed == ReplaySpeed.Fast && elapsed > 0.25f)
			{
				lastTime = Time.time;
				return true;
			}

			if (replaySpeed == ReplaySpeed.Short)
			{
				if (!GamePerformer.Instance.PresentationQueueEmpty)
				{
					// Below setting 2 the clock restarts while presentations run, so the delay
					// counts from when they finish; at 2 and above it counts from the last action.
					if(speed < 2)
						lastTime = Time.time;
					return false;
				}

				float newDelay = speed >= 0 && speed < actionDelays.Length ? actionDelays[speed] : 0.5f;

				if (elapsed < newDelay)
					return false;

				lastTime = Time.time;
				return true;
			}

			int time = history.GameAction(index).Time;
			// Recorded Time values are milliseconds, so actions at 4000 and 5500 give a 1.5s
			// delay; the first action waits its own full time.
			float delay = ((index == 0) ? time : (time - (float) history.GameAction(index - 1).Time)) / 1000;

			if (elapsed >= delay)
			{
				lastTime = Time.time;
				return true;
			}
			return false;
		}

		private Player getPlayerForAction(GameAction action)
		{
			return GameController.GetPlayer(action.actor.PlayerIdx);
		}

		public void Update()
		{
			if (IsLive)
				return;

			if (!XDebug.Verify(GameController.IsInstantiated && GameController.Instance.History != null))
			{
				Reset();
				return;
			}

			// The count of actions GameController has already applied is the index of the next
			// recorded action to replay.
			var actionIndex = GameController.Instance.History.GameActionCount;

			if (history != null && history.GameActionCount > actionIndex)
			{
				// Resync when we haven't applied all replayed actions to UI
				if (!isTimeToAct(actionIndex))
					return;

				///////////////////////////////////////
				// Apply next action and pass it locally

				var player = getPlayerForAction(history.GameAction(actionIndex).Action);

				// Failure to perform action shouldn't happen.
				if (!XDebug.Verify(player != null))
				{
					XDebug.LogError("Aborting replay with null player.");
					exitError();
					return;
				}

				var node = history.GameAction(actionIndex);

				// A non-null result from Perform counts as an error; the recorded checksums are
				// passed along with the action.
				if (GamePerformer.Instance.Perform(player, node.Action, false, false, node.PreChecksum, node.PostChecksum) != null)
				{
					XDebug.LogError("Aborting replay because of a GamePerformer error.");
					exitError();
					return;
				}
			}
			else if (IsReplay && ClientController.Instance.IsStandAlone)
			{
				// All recorded actions are applied, so a stand-alone replay returns to live.
				Reset();
			}
			else if (IsSpectator && broadcastEnded && broadcastEndedMarqueeId < 0)
			{
				// Storing the marquee id keeps it from being shown again on later frames.
				broadcastEndedMarqueeId = GameController.Instance.Marquee.Display("Broadcast Ended", TextAnchor.MiddleCenter, GameDatabase.Instance.uiData.MarqueeHintColor, float.PositiveInfinity);
			}
		}

		private void exitError()
		{
			GameDialog.ShowOk("InternalError", GameController.Instance.ExitGameAfterFade);
		}

		public void StopReplay()
		{
			if (IsReplay)
			{
				XDebug.Log("Stop replay");
				Reset();
			}
		}

		public void EndBroadcast()
		{
			if (IsSpectator)
			{
				broadcastEnded = true;
			}
		}

		public void AddHistory(int index, DBID accountId, GameAction action, uint preChecksum, uint postChecksum)
		{
			if (history == null)
			{
				history = new GameHistory();
			}

			// Only the next index in sequence is appended; duplicate or out-of-order indices fail
			// the check and are dropped.
			if (XDebug.Verify(index == history.GameActionCount))
			{
				history.Add(0, accountId, action, preChecksum, postChecksum);
			}
		}
	}
}
