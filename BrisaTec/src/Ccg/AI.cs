/*
 * Runs the search for a local AI player and performs the move it picks. Each frame,
 * UpdatePlayPhase checks that the player may act, starts a search on a cloned game state, waits
 * until it is ready, performs its best action, then calls Abort so the next frame searches again
 * from the new state. A search runs either as a coroutine in 20 ms slices or on one long-lived
 * worker thread. The worker is woken by an auto-reset event and reads a parameter block written
 * under a lock. Per-move statistics are summed and logged at game end.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg;

public class AI : MonoBehaviour, IEndPlayPhaseHandler, IEventSystemHandler, IEndGameHandler
{
    /// <summary>
    /// Hand-off block from the main thread to the worker. beginThink writes it under the lock, and
    /// thinkThreadFn copies and clears it, so each request runs at most once.
    /// </summary>
    private struct ThinkParams
    {
        public SAIBase SAi;

        public long ThinkTime;

        public long MinCount;

        public CancellationToken CancellationToken;
    }

    public bool useWorkerThread = false;

    private const long thinkTimeSlice = 20L;

    private Player myPlayer;

    private AIConverser converser;

    private Thread thinkThread;

    /// <summary>
    /// Read by the worker after each wake. It is set only when stopThinkThread is asked to end the
    /// thread, and it makes the worker loop exit.
    /// </summary>
    private volatile bool abortThinkThreadFlag;

    private ThinkParams thinkParams;

    /// <summary>
    /// Each Set releases exactly one WaitOne on the worker. Between requests the worker blocks
    /// here.
    /// </summary>
    private AutoResetEvent thinkThreadEvent = new AutoResetEvent(initialState: false);

    private CancellationTokenSource thinkCancellationTokenSource;

    private IEnumerator thinkCoroutine;

    private SAIBase sai;

    private Stopwatch turnThinkTimer = new Stopwatch();

    /// <summary>
    /// History.Count when the current search began. If the history grows during a search, that
    /// search is working on a stale state and is aborted.
    /// </summary>
    private int thinkActionCount;

    /// <summary>
    /// Pre-incremented for each search, so successive searches get different seeds; the first is 2.
    /// </summary>
    private ulong rngseed = 1uL;

    private long movesTaken;

    private long maxMemoryUsedForMove;

    private long totalThinkTime;

    private long totalMovesConsidered;

    private long totalFirstMovesImproved;

    /// <summary>
    /// Created lazily for the Monte Carlo types and kept across searches. OnPerformedAction keeps
    /// feeding it actions.
    /// </summary>
    private SAILongTermMemory longtermMemory;

    private AIData aiData => myPlayer.SetupData.AIData ?? AIData.Default;

    public void Awake()
    {
        myPlayer = GetComponent<Player>();
    }

    /// <summary>
    /// Cancelling the token stops any running search. Only with abortThread is the worker also
    /// flagged and woken, so it can leave WaitOne and end, and Join blocks until it has. Otherwise
    /// the thread stays parked for reuse.
    /// </summary>
    private void stopThinkThread(bool abortThread)
    {
        if (thinkCancellationTokenSource != null)
        {
            thinkCancellationTokenSource.Cancel();
            thinkCancellationTokenSource = null;
        }
        if (abortThread)
        {
            abortThinkThreadFlag = true;
            thinkThreadEvent.Set();
            if (thinkThread != null)
            {
                thinkThread.Join();
                thinkThread = null;
            }
        }
    }

    public void OnDestroy()
    {
        stopThinkThread(abortThread: true);
    }

    /// <summary>
    /// A converser is attached only for setup data that names a valid mob GUID, and an existing
    /// component is reused. The converser == null check makes repeated calls do nothing.
    /// </summary>
    public void Init()
    {
        if (myPlayer.SetupData != null && myPlayer.SetupData.mobGuid != GUID.Invalid && converser == null)
        {
            converser = GetComponent<AIConverser>();
            if (converser == null)
            {
                converser = base.gameObject.AddComponent<AIConverser>();
            }
            if (XDebug.Verify(converser != null))
            {
                converser.Init(myPlayer, myPlayer.SetupData.mobGuid);
            }
        }
    }

    public void Update()
    {
        if (!GameRecorder.IsLive)
        {
            return;
        }
        UpdatePlayPhase();
    }

    public void OnDisable()
    {
        Abort();
    }

    private void UpdatePlayPhase()
    {
        // If any precondition fails, any search in progress is dropped.
        if (!GameRecorder.IsLive || !myPlayer.IsAi || !myPlayer.IsLocal || !GameController.IsGameValid || !SceneSingleton<GameController>.Instance.SGame.IsGameOn || !SceneSingleton<GameController>.Instance.HasTurnBegun || !SceneSingleton<GameController>.Instance.SGame.CanPerformAnyAction(myPlayer.Index) || !TutorialController.CanThinkAI() || GlobalSingleton<ClientController>.Instance.IsSceneChanging)
        {
            Abort();
            return;
        }
        if (IsThinking)
        {
            if (thinkActionCount != SceneSingleton<GameController>.Instance.History.Count)
            {
                Abort();
            }
            return;
        }
        if (sai == null)
        {
            // Nothing has happened since the last search and the player is ready to end the turn,
            // so no new search is started.
            if (thinkActionCount == SceneSingleton<GameController>.Instance.History.Count && myPlayer.EndTurnReady)
            {
                return;
            }
            thinkActionCount = SceneSingleton<GameController>.Instance.History.Count;
            beginThink();
            return;
        }
        // Reaching here means the search has finished. The running timer marks the first frame
        // after completion, so statistics are added once per search.
        if (turnThinkTimer.IsRunning)
        {
            turnThinkTimer.Stop();
            movesTaken++;
            maxMemoryUsedForMove = Math.Max(maxMemoryUsedForMove, sai.MaxMemory);
            totalThinkTime += sai.TimeSpent;
            totalMovesConsidered += sai.MovesConsidered;
            totalFirstMovesImproved += sai.FirstMovesImproved;
        }
        if (sai != null && sai.ThinkError != null)
        {
            XDebug.LogWarning("AI ending turn prematurely due to think error: {0}", sai.ThinkError);
        }
        // With no best action the search is dropped; a new one starts next frame unless the
        // end-turn guard above stops it.
        GameAction action = ((sai == null || !sai.HasBestAction) ? GameAction.Invalid : sai.BestAction);
        if (action.type == GameAction.Type.Invalid)
        {
            Abort();
            return;
        }
        // sai is kept here, so the same action is tried again each frame until the client is
        // standalone or connected.
        if (!GlobalSingleton<ClientController>.Instance.IsStandAlone && !GlobalSingleton<ClientController>.Instance.IsConnected)
        {
            return;
        }
        // After the move, Abort clears sai. The history count has changed, so the next frame
        // starts a fresh search on the new state.
        GamePerformer.Instance.Perform(myPlayer, action, true, false, 0u, 0u, false, (int)sai.MovesConsidered);
        if (!SceneSingleton<GameController>.Instance.SGame.IsGameOn)
        {
            Abort();
            return;
        }
        // Seconds are converted to ms, for example 2.5 s gives 2500 ms, and compared with
        // AIThinkThreshold. Both branches abort, and only the log differs.
        if ((long)(SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() * 1000f) <= aiData.AIThinkThreshold)
        {
            XDebug.Log("AI ending turn prematurely due to running out of time.");
            Abort();
        }
        else
        {
            Abort();
        }
    }

    /// <summary>
    /// This cancels the token but leaves the worker thread alive. The stopwatch is stopped, not
    /// reset.
    /// </summary>
    public void Abort()
    {
        sai = null;
        stopThinkThread(abortThread: false);
        if (thinkCoroutine != null)
        {
            StopCoroutine(thinkCoroutine);
            thinkCoroutine = null;
        }
        turnThinkTimer.Stop();
    }

    public void OnEndPlayPhase()
    {
        Abort();
    }

    public void OnEndGame(int winnerIndex)
    {
        Abort();
        if (totalThinkTime > 0)
        {
            // totalThinkTime is treated as milliseconds. For example, 45000 over 30 moves logs
            // 45.00 s and 1.50 s per move. Memory is divided by 1024 twice to give MB.
            double totalThinkSeconds = totalThinkTime / 1000f;
            XDebug.Log("Player {0} TotalThinkTime: {1:F2} s, MaxMemoryUseForMove {2} MB\nMovesTaken: {3}, Time/Move: {4:F2} s, MovesConsidered/Sec: {5}, FirstMovesImproved: {6}\n", myPlayer.Index, totalThinkSeconds, maxMemoryUsedForMove / 1024 / 1024, movesTaken, totalThinkSeconds / movesTaken, (long)(totalMovesConsidered / totalThinkSeconds), totalFirstMovesImproved);
        }
    }

    /// <summary>
    /// The search gets its own clone of the game, marked as neither a preview nor omniscient. Monte
    /// Carlo types share the long-term memory. An unknown type logs an error and returns null.
    /// </summary>
    private SAIBase buildAi()
    {
        SGame gameState = SceneSingleton<GameController>.Instance.SGame.Clone(true, true, myPlayer.Index, false);
        gameState.IsPreview = false;
        gameState.IsNonOmniscient = true;
        switch (aiData.aiType)
        {
        case AIType.MonteCarlo:
        case AIType.Default:
            if (longtermMemory == null)
            {
                longtermMemory = new SAILongTermMemory();
            }
            return new SAI2(aiData, gameState, myPlayer.Index, ++rngseed, longtermMemory);
        case AIType.MonteCarloExperimental:
            if (longtermMemory == null)
            {
                longtermMemory = new SAILongTermMemory();
            }
            return new SAI3(aiData, gameState, myPlayer.Index, ++rngseed, longtermMemory);
        case AIType.Tutorial01:
            return new AITutorial01(aiData, gameState, myPlayer.Index, ++rngseed);
        case AIType.StoryTutorial01:
            return new AIStoryTutorial01(aiData, gameState, myPlayer.Index, ++rngseed);
        case AIType.StoryTutorial02:
            return new AIStoryTutorial02(aiData, gameState, myPlayer.Index, ++rngseed);
        case AIType.StoryTutorial03:
            return new AIStoryTutorial03(aiData, gameState, myPlayer.Index, ++rngseed);
        case AIType.StoryTutorial04:
            return new AIStoryTutorial04(aiData, gameState, myPlayer.Index, ++rngseed);
        default:
            XDebug.LogError("Invalid AIType: {0}.", aiData.aiType);
            return null;
        }
    }

    /// <summary>
    /// True only while the runner for the active mode exists and the search is not yet ready. A
    /// parked worker thread alone does not count.
    /// </summary>
    public bool IsThinking
    {
        get
        {
            if (useWorkerThread)
            {
                if (thinkThread != null && sai != null)
                {
                    return !sai.IsReady;
                }
                return false;
            }
            if (thinkCoroutine != null && sai != null)
            {
                return !sai.IsReady;
            }
            return false;
        }
    }

    public void OnPerformedAction(GameAction action, SGame gs)
    {
        if (longtermMemory != null)
        {
            longtermMemory.OnPerformedAction(myPlayer.Index, action, gs);
        }
    }

    /// <summary>
    /// The budget is the remaining turn time in ms minus AIThinkTimeEndTurnBuffer. With no
    /// fixedCount, thinkTime is the smaller of that and AIThinkTime. AIThinkMin applies only if the
    /// full AIThinkTime fits. For example, 10 s left, a 1000 ms buffer and AIThinkTime 3000 give
    /// 9000, so thinkTime is 3000 with AIThinkMin. With 2 s left the budget is 1000, so thinkTime
    /// is 1000 with minCount 0. A fixedCount removes the time limit and becomes the minimum count.
    /// </summary>
    private void beginThink(long fixedCount = 0L)
    {
        if (!XDebug.Verify(!IsThinking))
        {
            return;
        }
        sai = buildAi();
        long remainingTime = (long)(SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() * 1000f);
        remainingTime -= aiData.AIThinkTimeEndTurnBuffer;
        long thinkTime = ((fixedCount == 0L) ? Math.Min(remainingTime, aiData.AIThinkTime) : long.MaxValue);
        long minCount = ((fixedCount != 0L) ? fixedCount : ((remainingTime >= aiData.AIThinkTime) ? aiData.AIThinkMin : 0));
        if (useWorkerThread)
        {
            turnThinkTimer.Start();
            // Cancels the previous request's token before a new one is issued.
            stopThinkThread(abortThread: false);
            thinkCancellationTokenSource = new CancellationTokenSource();
            lock (this)
            {
                thinkParams.SAi = sai;
                thinkParams.ThinkTime = thinkTime;
                thinkParams.MinCount = minCount;
                thinkParams.CancellationToken = thinkCancellationTokenSource.Token;
            }
            // The full parameter set is published before the event wakes the worker.
            Thread.MemoryBarrier();
            thinkThreadEvent.Set();
            // The thread is created once and reused for later searches.
            if (thinkThread == null)
            {
                thinkThread = new Thread(thinkThreadFn);
                thinkThread.Start();
            }
        }
        else
        {
            turnThinkTimer.Start();
            thinkCoroutine = sai.ThinkCoroutine(thinkTime, minCount, 20L);
            StartCoroutine(thinkCoroutine);
        }
    }

    private void thinkThreadFn()
    {
        while (true)
        {
            thinkThreadEvent.WaitOne();
            if (abortThinkThreadFlag)
            {
                break;
            }
            ThinkParams localThinkParams;
            lock (this)
            {
                localThinkParams = thinkParams;
                // Clearing the block means a wake with no new request, such as the shutdown Set,
                // finds SAi null and runs nothing.
                thinkParams = default(ThinkParams);
            }
            if (localThinkParams.SAi != null)
            {
                // Think runs synchronously on this thread until it finishes or its token is
                // cancelled.
                localThinkParams.SAi.Think(localThinkParams.ThinkTime, localThinkParams.MinCount, localThinkParams.CancellationToken);
            }
        }
    }
}
