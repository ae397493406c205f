/*
 * Runs the client side of one card battle scene as a scene-wide singleton. Start reads the scene
 * parameters to choose a new game, a replay, a spectated game or a resumed live game. It maps
 * setup player slots onto the Player and Team components under this object and builds three game
 * states: the previous one, the synchronised one that actions advance, and a non-omniscient
 * preview clone that the UI reads through SGame. Each frame, Update checks the resolution, slow
 * motion, the turn timer, input and the performer. The class also keeps the IID-to-entity
 * registry, turn-timer pause bookkeeping, play-again bits, pending input actions and keyed
 * effects, and its handlers are attached in Start and detached in OnDestroy.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Caldavo;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// The inspector references below are set in the scene. Many methods wrap them in XDebug.Verify
  /// and skip their work, rather than stopping, when a reference is missing.
  /// </summary>
  public class GameController : SceneSingleton<GameController>, BrisaTec.Util.ILinkedChildren
  {
    public GameObject battleMat;
    public Marquee marquee;
    public Marquee ErrorMessage;
    public Transform screenCanvas;
    public Transform MidBoardTarget;
    public ZoomTarget zoomTarget1v1;
    public ZoomTarget zoomTarget2v2;
    public CardTarget summonTarget;
    public CardWheel CardWheel;
    public EscapeMenu EscapeMenu;
    public Canvas FrontPortraitCanvas;
    public Canvas BackPortraitCanvas;
    public float SummonLocalDz;
    public Transform BattleMat;
    public Transform CreatureSpringAnchorParent;
    public Transform CreaturePersistentFxParent;
    public Intro IntroController;
    public StorySequencePlayer StoryController;
    public WinLoseController WinLoseController;
    public Hints Hints;
    public VisualHistory VisualHistory;
    public CardTracker CardTracker;
    public RectTransform LoadInPanelParent;
    public CastingChoicePanel CastingChoicePanel;
    public XPanel MatchIdPanel;
    public Text MatchIdText;
    public ReplayUi ReplayUi;
    public GameObject SocialNotification1v1;
    public GameObject SocialNotification2v2;
    public TextMeshProUGUI YourTurnChangeText;
    public TextMeshProUGUI OpponentsTurnChangeText;
    public Animator TurnChangeAnimator;
    public RectTransform TopBarPanel;
    public GameObject Clock;
    public GameObject BatteryIndicator;
    public RectTransform DeclineActionPanelTarget1v1;
    public RectTransform DeclineActionPanelTarget2v2;

    /// <summary>
    /// Filled by connectPlayerAndTeamObjects so that index 0 is always the front player's team and
    /// index 1 is the other team. The index is therefore relative to the viewer, not to the order
    /// of the Team components in the hierarchy.
    /// </summary>
    private List<Team> teams = new List<Team>();
    /// <summary>
    /// Indexed by setup player index. Each entry is the child Player component picked by
    /// getComponentIndexFromPlayerSetupIndex, so list index and component slot differ whenever the
    /// front player is not setup slot 0.
    /// </summary>
    private List<Player> players = new List<Player>();
    /// <summary>
    /// Read and written through the static IsActive property. ExitGame and a failed reconnect clear
    /// it, and ScheduleForDestruction ignores objects while it is false.
    /// </summary>
    private bool isActive = false; // Controls whether the controller can do any operations

    /// <summary>
    /// Determines whether the game results have been received from the server.
    /// </summary>
    public bool ReceivedGameResults
    {
      // Returns the backing field, which Start resets to false for every new scene.
      get
      {
        return receivedGameResults;
      }
      set
      {
        // Setting true notifies WinLoseController on every assignment, even when the value was
        // already true; setting false only stores the value.
        receivedGameResults = value;
        if (receivedGameResults && WinLoseController != null)
        {
          WinLoseController.OnGameResultsReceived();
        }
      }
    }

    private bool receivedGameResults = false;
    /// <summary>
    /// Created lazily by recordDailyMissionsInProgressAtStart, and only when at least one
    /// incomplete mission exists. Otherwise it stays null, which is why the progress handler and
    /// GetRewards both check for null.
    /// </summary>
    private Dictionary<GUID, DailyMissionProgress> DailyMissionsProgress;

    /// <summary>
    /// previousSgame holds the state from before the last SetNextGameState, synchedSgame is the
    /// state that actions advance, and previewSgame is a preview clone flagged non-omniscient that
    /// the SGame property exposes. initGameState and SetNextGameState replace all three together.
    /// </summary>
    [NonSerialized] public SGame previousSgame;
    [NonSerialized] public SGame synchedSgame;
    [NonSerialized] public SGame previewSgame;

    /// <summary>
    /// Created or handed over in Start on every path. GetBeginTurnTime walks it backwards to time
    /// the current turn, and SetNextGameState saves each new state into it.
    /// </summary>
    [NonSerialized] public GameHistory History;

    [NonSerialized] public GameMetrics Metrics;
    /// <summary>
    /// RemoveEntity takes an IID out of this set at the same moment it leaves the entity registry.
    /// </summary>
    public HashSet<IID> PendingDestruction = new HashSet<IID>();
    public GamePerformer gamePerformer;
    /// <summary>
    /// Rebuilt by getGameSetup from the setup seed, so two runs with the same seed draw the same
    /// sequence.
    /// </summary>
    public Rng RandomNumberGenerator;

    /// <summary>
    /// Width, height and aspect are cached in Start. detectResolutionChange compares the live
    /// screen values against them each frame and refreshes the cache after notifying handlers.
    /// </summary>
    int resolutionWidth;
    int resolutionHeight;
    float aspect;
    /// <summary>
    /// Maps a caller-chosen key to a running persistent effect. At most one effect is kept per key,
    /// and the first one added wins.
    /// </summary>
    private Dictionary<string, FxRoot> FxLookup = new Dictionary<string, FxRoot>();
    /// <summary>
    /// Dialog id returned by GameDialog.Show; 0 means no disconnect dialog is showing.
    /// </summary>
    private int disconnectDialog = 0;
    /// <summary>
    /// Pending delayed show of the disconnect dialog. hideDisconnectDialog stops it so that a quick
    /// reconnect never shows the dialog.
    /// </summary>
    private Coroutine disconnectDialogCoroutine;
    /// <summary>
    /// Seconds the client waits after losing its connection before showing the Disconnected dialog.
    /// </summary>
    private const float reconnectDialogDelay = 3.0f;
    private ReplayType replayType;

    /// <summary>
    /// Actions that arrive before startGame runs are buffered here and performed in arrival order
    /// once the game begins. The list is then set to null, so AddBeforeGameAction fails its Verify
    /// and drops any later action.
    /// </summary>
    private List<BufferedAction> BeforeGameStartActions = new List<BufferedAction>();

    public event System.EventHandler OnBeginTurnEvent;
    public event System.EventHandler<BurnEventArgs> OnBurnedEvent;
    /// <summary>
    /// Registry from instance id to scene entity, kept by AddEntity and RemoveEntity.
    /// Dictionary.Add throws on a duplicate key, so an IID must be removed before it can be
    /// registered again.
    /// </summary>
    Dictionary<IID, IEntity> objectsByIID = new Dictionary<IID, IEntity>();
    /// <summary>
    /// Objects queued by ScheduleForDestruction and destroyed in first-in, first-out order when
    /// ProcessDestroyQueue is called.
    /// </summary>
    Queue<GameObject> destroyQueue = new Queue<GameObject>();
    HashSet<IID> destroyedEntities = new HashSet<IID>();

    private float timeScale = 1.0f;
    /// <summary>
    /// Each assignment, including the per-frame writes from updateSloMo, immediately asks
    /// ClientController to apply the new scale.
    /// </summary>
    public float TimeScale { get { return timeScale; } set { timeScale = value; ClientController.UpdateTimeScale(); } }

    /// <summary>
    /// Set by BeginSloMo. While true, updateSloMo ramps TimeScale down, using beginSloMoTime as the
    /// start of the ramp.
    /// </summary>
    private bool beginSloMo = false;
    private float beginSloMoTime = 0.0f;

    /// <summary>
    /// DateTime.MinValue means the current player is not paused for a disconnect. Any other value
    /// is the UTC moment the disconnect pause began, and GetTurnTimeElapsed counts the running span
    /// from it.
    /// </summary>
    private DateTime disconnectedTurnTimerTimestamp = DateTime.MinValue;

    private List<GameObject> links = new List<GameObject>();
    public List<GameObject> Links { get { return links; } }

    /// <summary>
    /// Reads false when no instance exists. The setter is silently ignored in that case, so static
    /// callers need no instance check of their own.
    /// </summary>
    public static bool IsActive
    {
      get
      {
        return IsInstantiated && Instance.isActive;
      }
      set
      {
        if (IsInstantiated)
          Instance.isActive = value;
      }
    }

    public bool IsLive { get { return replayType == ReplayType.Live; } }
    public bool IsReplay { get { return replayType == ReplayType.Replay; } }
    public bool IsSpectator { get { return replayType == ReplayType.Spectate; } }

    public bool ShowCastingArrows { get { return true; } }

    public List<Team> Teams { get { return teams; } }
    public List<Player> Players { get { return players; } }
    public int PlayerCount { get { return players.Count; } }
    /// <summary>
    /// Taken from the scene parameters in connectPlayerAndTeamObjects. BackPlayerIdx is derived
    /// from it as the opposite player, and both are index positions in the players list.
    /// </summary>
    public int FrontPlayerIdx { get; private set; }
    public Player FrontPlayer { get { return players[FrontPlayerIdx]; } }
    public int BackPlayerIdx { get; private set; }
    public Player BackPlayer { get { return players[BackPlayerIdx]; } }
    public uint AllPlayersRevealedFlags { get { return SGame.AllPlayersRevealedFlags; } }
    /// <summary>
    /// True from OnBeginTurnPresentation until OnEndTurn. It gates the turn-timer expiry check and
    /// CanPerformNormalTurnActions, so nothing is timed out between turns.
    /// </summary>
    public bool HasTurnBegun { get; private set; }
    public ModalState ModalInputState { get { return ModalStates.Instance.Mode; } }

    /// <summary>
    /// IsFourPlayer is false while no valid preview game exists, so during early setup this falls
    /// back to the one-versus-one target.
    /// </summary>
    public static ZoomTarget ZoomTarget
    {
      get
      {
        return Instance.IsFourPlayer ? Instance.zoomTarget2v2 : Instance.zoomTarget1v1;
      }
    }

    /// <summary>
    /// Start of the pause that applies while a non-current player has a decision to make;
    /// DateTime.MinValue means that pause is not running. checkTurnTimerPaused banks the running
    /// span into endTurnPauseTime when the pause ends.
    /// </summary>
    private DateTime turnTimerPausedTimestamp = DateTime.MinValue;

    public SGame PreviousSGame { get { return previousSgame; } }
    public SGame SynchedSGame { get { return synchedSgame; } }

    /// <summary>
    /// The preview state is the last of the three states to be assigned, so a non-null preview
    /// means initGameState or SetNextGameState has completed.
    /// </summary>
    public static bool IsGameValid { get { return IsInstantiated && (Instance.previewSgame != null); } }
    public SGame SGame { get { return previewSgame; } }

    public GameSetup GameSetup { get; private set; }

    public PlayerSetup FrontPlayerSetup
    {
      get
      {
        Player fp = FrontPlayer;
        if (fp == null)
          return null;
        return fp.SetupData;
      }
    }

    /// <summary>
    /// Reads the synchronised state rather than the preview, and is false until startGame has
    /// advanced it past BeginGame.
    /// </summary>
    public bool IsGameStarted { get { return synchedSgame != null &&
                                             synchedSgame.IsGameStarted; } }
    public MatchType MatchType { get { return previewSgame.GameSetup.MatchType; } }

    /// <summary>
    /// Returns null only when there is no instance or list. The index itself is not range-checked,
    /// so callers must pass a valid setup index.
    /// </summary>
    public static Player GetPlayer(int index)
    {
      if (!IsInstantiated || Instance.players == null)
        return null;
      return Instance.players[index];
    }

    public static Team GetTeam(int teamIndex)
    {
      if (!IsInstantiated || Instance.teams == null)
        return null;
      return Instance.teams[teamIndex];
    }

    public Marquee Marquee { get { return marquee; } }
    public RectTransform DeclineActionPanelTarget { get { return IsFourPlayer ? DeclineActionPanelTarget2v2 : DeclineActionPanelTarget1v1; } }

    /// <summary>
    /// Picks the root for the current mode. initSocialNotification destroys the root for the other
    /// mode during Start.
    /// </summary>
    public SocialNotification SocialNotification
    {
      get
      {
        GameObject root = (IsFourPlayer ? SocialNotification2v2 : SocialNotification1v1);
        return root == null ? null : root.GetComponentInChildrenCreateProxies<SocialNotification>();
      }
    }

    public bool IsPlayersTurn(int playerIndex)
    {
      return SGame.IsPlayersTurn(playerIndex);
    }

    public Relation GetRelation(int player1, int player2)
    {
      return SGame.GetRelation(player1, player2);
    }

    public Relation GetRelation(ISEntity player1, ISEntity player2)
    {
      return SGame.GetRelation(player1, player2);
    }

    public int GetPlayerIndex(DBID accountId)
    {
      return SGame.GetPlayer(accountId);
    }

    public int GetOppositePlayerIndex(int player)
    {
      return SGame.GetOppositePlayerIndex(player);
    }

    public Player GetOppositePlayer(int player)
    {
      return GetPlayer(GetOppositePlayerIndex(player));
    }

    public int GetAlliedPlayerIndex(int player)
    {
      return SGame.GetAlliedPlayerIndex(player);
    }

    public Player GetAlliedPlayer(int player)
    {
      return GetPlayer(GetAlliedPlayerIndex(player));
    }

    /// <summary>
    /// Composes two lookups: first the opponent of the given player, then that opponent's ally.
    /// </summary>
    public int GetOppositeAllyPlayerIndex(int player)
    {
      return SGame.GetAlliedPlayerIndex(GetOppositePlayerIndex(player));
    }

    public Player GetOppositeAllyPlayer(int player)
    {
      return GetPlayer(GetOppositeAllyPlayerIndex(player));
    }

    /// <summary>
    /// Set from outside this class. Space and Shift-Enter act on this player, and SecondaryPlayer
    /// is derived from it.
    /// </summary>
    public Player CurrentInViewPlayer { get; set; }

    /// <summary>
    /// Captures all of the in-game rewards for the match so that they can be displayed in the summary screens.
    /// </summary>
    private Rewards Rewards { get; set; }

    public bool IsDecisionPending { get { return SGame.IsDecisionPending; } }

    /// <summary>
    /// When non-null, it replaces the default zoom handling of the scroll wheel entirely.
    /// </summary>
    public Action<float> OnScrollWheel { get; set; }

    /// <summary>
    /// Start resets this to false for each scene.
    /// </summary>
    public bool DontExpectResults { get; set; }

    public bool IsSinglePlayer { get { return GameSetup.GetPlayerCountFromMatchType(MatchType) <= 1; } }
    public bool IsMultiPlayer { get { return GameSetup.GetPlayerCountFromMatchType(MatchType) > 1; } }
    /// <summary>
    /// Reads the synchronised state rather than the preview, so it is false until a synchronised
    /// state with a setup exists.
    /// </summary>
    public bool IsVsHuman { get { return synchedSgame != null && synchedSgame.GameSetup != null && synchedSgame.GameSetup.IsMultiplayer; } }
    public bool IsFourPlayer { get { return IsGameValid && SGame.GameSetup.IsFourPlayer; } }
    public bool UseTrueClientServer { get { return IsGameValid && SGame.GameSetup.UseTrueClientServer; } }

    /// <summary>
    /// Bit ii is set when setup slot ii wants a rematch. Example: slots 0 and 2 agree, so the mask
    /// is 0b101 and PlayAgainCount returns 2.
    /// </summary>
    private uint playAgain = 0;
    public int PlayAgainCount { get { return BitMath.CountSetBits(playAgain); } }

    private uint present = 0;
    /// <summary>
    /// Start sets every bit for PlayerCount players. Example: with 4 players, (1&lt;&lt;4)-1 = 15 =
    /// 0b1111, and EveryonePresent holds only while all four bits remain set.
    /// </summary>
    public bool EveryonePresent { get { return present == ((1 << PlayerCount) - 1); } }

    //-------------------------------------------------------------
    GameSetup getGameSetup(bool replay, bool reload)
    {
      // The setup comes from the scene parameters on every path. A null setup fails Verify and
      // returns null before any seed or generator work is done.
      GameSetup gameSetup = GlobalSingleton<CombatSceneParameters>.Instance.GameSetup;

      if (replay || reload)
      {
        if (!XDebug.Verify(gameSetup != null))
          return null;
      }
      else
      {
        // New games, with neither replay nor reload set, also load the scenario script once and
        // draw a seed when none is set yet. Replays and reloads keep the setup exactly as
        // recorded.
        if (!XDebug.Verify(gameSetup != null))
          return null;

        // Load the scenario JSON, if we haven't already and if there is one given for this game
        if (gameSetup.Scenario == null && !string.IsNullOrEmpty(gameSetup.ScenarioScript))
        {
          // Runs only when no Scenario is attached yet and a script name is given, so a setup that
          // already carries a Scenario is not reloaded.
          gameSetup.Scenario = Json.FromJsonResouceFile<ScenarioScript>(gameSetup.ScenarioScript, true, Json.OptionFlags.PerformVersioning);
        }

        // Establish a random seed.. anytime that reload is not set..
        if (gameSetup.rngSeed == 0)
          gameSetup.rngSeed = GlobalSingleton<ClientController>.Instance.Rng.GenerateUint(1000000u);
      }

      // The generator is rebuilt from the setup seed on every path, so a replay or reload carrying
      // the recorded seed produces the same random sequence as the run that recorded it.
      RandomNumberGenerator = new Rng((uint)gameSetup.rngSeed);

      return gameSetup;
    }

    //-------------------------------------------------------------
    int getComponentIndexFromPlayerSetupIndex(GameSetup gameSetup, int ii)
    {
      // Maps setup slot ii to the Player component slot that shows it. Free-for-all rotates the
      // slots so the front player lands on component 0: with 2 players and front 1, slot 1 goes to
      // 0 and slot 0 goes to 1. Two-headed giant depends only on the front player's team
      // (FrontPlayerIdx/2). On team 0, slots 0,1,2,3 go to components 0,2,1,3; on team 1, they go
      // to 1,3,0,2.
      switch (gameSetup.gameMode)
      {
        case GameMode.FreeForAll:
        default:
          break;

        case GameMode.TwoHeadedGiant:
          switch (ii)
          {
            case 0:
              return (FrontPlayerIdx / 2 != 0) ? 1 : 0;
            case 1:
              return (FrontPlayerIdx / 2 != 0) ? 3 : 2;
            case 2:
              return (FrontPlayerIdx / 2 != 0) ? 0 : 1;
            case 3:
            default:
              break;
          }

          return (FrontPlayerIdx / 2 != 0) ? 2 : 3;
      }

      return (FrontPlayerIdx + ii) % gameSetup.players.Count;
    }

    //-------------------------------------------------------------
    private int getPlayerSetupIndexFromComponentIndex(GameSetup gameSetup, int ii)
    {
      // Mapping from component slot back to setup slot. For two-headed giant it inverts the table
      // above: on team 1, components 0,1,2,3 give setup slots 2,0,3,1, matching setup 0→1, 1→3,
      // 2→0 and 3→2. Free-for-all applies the same rotation as the forward mapping.
      switch (gameSetup.gameMode)
      {
        case GameMode.FreeForAll:
        default:
          break;

        case GameMode.TwoHeadedGiant:
          switch (ii)
          {
            case 0:
              return (FrontPlayerIdx / 2 != 0) ? 2 : 0;
            case 1:
              return (FrontPlayerIdx / 2 != 0) ? 0 : 2;
            case 2:
              return (FrontPlayerIdx / 2 != 0) ? 3 : 1;
            case 3:
            default:
              break;
          }

          return (FrontPlayerIdx / 2 != 0) ? 1 : 3;
      }

      return (FrontPlayerIdx + ii) % gameSetup.players.Count;
    }

    /// <summary>
    /// visualIndex is a component slot. It is bounds-checked against the player count before being
    /// turned into a setup index.
    /// </summary>
    public static Player GetPlayerByVisualIndex(GameSetup gameSetup, int visualIndex)
    {
      if (!IsInstantiated || Instance.players == null || Instance.players.Count <= visualIndex)
        return null;
      return Instance.players[Instance.getPlayerSetupIndexFromComponentIndex(gameSetup, visualIndex)];
    }
    //-------------------------------------------------------------
    void connectPlayerAndTeamObjects(GameSetup gameSetup)
    {
      // FrontPlayerIdx is assigned first because both slot-mapping helpers read it. This method
      // must therefore run before anything indexes players or teams.
      FrontPlayerIdx = GlobalSingleton<CombatSceneParameters>.Instance.PlayerIndex;
      BackPlayerIdx = SGame.GetOppositePlayerIndex(gameSetup, FrontPlayerIdx);

      Player[] playersFound = transform.GetComponentsInChildren<Player>();
      players.Clear();

      // The scene must hold at least as many Player children as the setup has players; Verify only
      // logs, and the loop below still indexes by the mapped slot.
      XDebug.Verify(gameSetup.players.Count <= playersFound.Length);

      int i;
      for (i = 0; i < gameSetup.players.Count; i++)
      {
        // players[i] becomes the component mapped from setup slot i, so later lookups by setup
        // index land on the right visual seat.
        int idx = getComponentIndexFromPlayerSetupIndex(gameSetup, i);
        playersFound[idx].gameObject.SetActive(true);
        XDebug.Log("Mapping player {0} to component {1}", i, playersFound[idx].gameObject.name);
        players.Add(playersFound[idx]);
      }

      //Deactivate any extra player objects we don't need in this game.
      for (; i < playersFound.Length; i++)
      {
        // Component slots from the setup's player count upward are switched off. They are left
        // over whenever the scene holds more Player children than this game uses.
        playersFound[i].gameObject.SetActive(false);
      }

      Team[] teamsFound = transform.GetComponentsInChildren<Team>();
      XDebug.Verify(teamsFound.Length == 2);
      teams.Clear();
      // In four-player games, setup indices 0 and 1 are one side and 2 and 3 the other; otherwise
      // index 0 alone is one side. Example: four players with front 3 gives 3 < 2 false, so
      // teams[0] is the second Team component.
      int splitIndex = gameSetup.IsFourPlayer ? 2 : 1;
      teams.Add(teamsFound[FrontPlayerIdx < splitIndex ? 0 : 1]);
      teams.Add(teamsFound[FrontPlayerIdx < splitIndex ? 1 : 0]);
    }

    //-------------------------------------------------------------
    void setupLocalPlayer()
    {
      // Copies the grace period, bonus time and both banked pause spans from the scene parameters
      // into the local player and this controller. Start calls it for new and resumed live games,
      // not for replays or spectating.
      Player player = GetPlayer(GlobalSingleton<CombatSceneParameters>.Instance.PlayerIndex);
      player.DisconnectedGracePeriodRemaining = GlobalSingleton<CombatSceneParameters>.Instance.PlayerDisconnectedGracePeriodRemaining;
      player.EndTurnBonusTime = GlobalSingleton<CombatSceneParameters>.Instance.PlayerEndTurnBonusTime;
      disconnectedEndTurnPauseTime = GlobalSingleton<CombatSceneParameters>.Instance.ResumeDisconnectedEndTurnPauseTime;
      endTurnPauseTime = GlobalSingleton<CombatSceneParameters>.Instance.ResumeEndTurnPauseTime;
    }

    //-------------------------------------------------------------
    private void setupGameModeDependentUI(GameSetup gameSetup)
    {
      // Counts players directly instead of using IsFourPlayer, because no preview game exists yet
      // when Start calls this, and that property would read false.
      bool isFourPlayer = gameSetup.players.Count == 4;

      if (XDebug.Verify(FrontPortraitCanvas != null) && isFourPlayer)
      {
        CameraDistanceScalar distanceScalar = FrontPortraitCanvas.GetComponentInChildren<CameraDistanceScalar>();
        if (XDebug.Verify(distanceScalar != null))
        {
          distanceScalar.UpdateCameraPosition();
        }
      }

      if (XDebug.Verify(BackPortraitCanvas != null) && isFourPlayer)
      {
        SafeAreaFitter safeAreaFitter = BackPortraitCanvas.GetComponentInChildren<SafeAreaFitter>();
        if (XDebug.Verify(safeAreaFitter != null))
        {
          // Adds a fixed 80 to the back canvas top margin and keeps the other three margins as
          // they are.
          safeAreaFitter.SetMargin(new Margin(
            safeAreaFitter.Margin.Left, 
            safeAreaFitter.Margin.Right, 
            safeAreaFitter.Margin.Top + 80, 
            safeAreaFitter.Margin.Bottom));
        }
      }
    }

    //-------------------------------------------------------------
    void showIntro(SGame sgame)
    {
      // The mission's intro story plays first only for a valid mission that is not being retried.
      // Either way the chain ends in showIntro(startGame), so the game begins when the intro
      // finishes.
      if (!GlobalSingleton<CombatSceneParameters>.Instance.IsStoryModeMissionRetry && sgame.GameSetup.MissionGuid != GUID.Invalid)
        showStory(sgame.GameSetup.MissionGuid, StoryTriggerEvent.Intro, () => showIntro(startGame));
      else
        showIntro(startGame);
    }

    #region Unity Game Loop functions
    public DBID GetLocalController(GameSetup gameSetup)
    {
      // Live games return the front player's account. Replays and spectating return DBID.Invalid,
      // since Start sets replayType before any call here.
      if (!IsLive || !XDebug.Verify(gameSetup != null && FrontPlayerIdx < gameSetup.players.Count))
        return DBID.Invalid;
      return gameSetup.players[FrontPlayerIdx].id;
    }

    public Player LocalPlayer
    {
      get
      {
        // Spectators have no local player, even though FrontPlayer is still set for them.
        if (IsSpectator)
          return null;
        return FrontPlayer;
      }
    }

    //-------------------------------------------------------------
    public void Start()
    {
      // Start builds the whole scene state in a fixed order. Caches, handlers and replayType come
      // first, then the path chosen from the scene parameters, then hints, tutorial, notifications
      // and the presence mask.
      ClientController.ApplicationInitialize();

      // Removing before adding keeps one subscription even if the handler is still attached from
      // an earlier instance.
      GlobalSingleton<ClientController>.Instance.BeforeSceneLoad -= onBeforeSceneLoad;
      GlobalSingleton<ClientController>.Instance.BeforeSceneLoad += onBeforeSceneLoad;

      ModalStates.Instance.HardReset();

      // The screen is kept awake during the match; OnDestroy restores the system setting.
      Screen.sleepTimeout = SleepTimeout.NeverSleep;

      // Indicates that the scene is ready and fully loaded, and facilitates a transition in from a fade.
      SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();

      isActive = true;
      gamePerformer = new GamePerformer();
      resolutionWidth = Screen.width;
      resolutionHeight = Screen.height;
      // Seeds the values that detectResolutionChange compares against each frame, and
      // positionTargets lays out the zoom targets for the current size.
      aspect = Camera.main.aspect;
      positionTargets();

      Rewards = null;
      DontExpectResults = false;

      beginSloMo = false;
      beginSloMoTime = 0.0f;

      destroyedEntities.Clear();

      ClientController.UpdateTimeScale();

      Metrics = new GameMetrics();
      // Snapshots daily mission values now, so GetRewards can later report only what changed
      // during this match.
      recordDailyMissionsInProgressAtStart();

      registerMessageHandlers();

      receivedGameResults = false;

      // Must be set before hideReplayUi and GetLocalController, both of which read it through
      // IsReplay and IsLive.
      replayType = GlobalSingleton<CombatSceneParameters>.Instance.ReplayType;

      hideReplayUi();

      // A null SGame in the scene parameters means a brand new game. Otherwise a state was handed
      // over for a replay, a spectated game or a resumed live game.
      if (GlobalSingleton<CombatSceneParameters>.Instance.SGame == null)
      {
        // New-game order matters: setup first, then the player mapping (which needs
        // FrontPlayerIdx), then the local player settings, then the mode-specific UI, and the
        // SGame only after that.
        GameSetup = getGameSetup(false, false);
        connectPlayerAndTeamObjects(GameSetup);
        setupLocalPlayer();
        setupGameModeDependentUI(GameSetup);

        SGame sgame = new SGame(GameSetup, false);
        GameSimulator.SetupGame(sgame, GetLocalController(sgame.GameSetup), false);
        initGameBoard(GameSetup);
        initGameState(sgame);

        // The recorder and an empty history restart here, so the new match records from its first
        // action.
        GameRecorder.Instance.Reset();
        History = new GameHistory();
        History.Init(0);

        Metrics.BeginGame(sgame);
        GlobalSingleton<ClientController>.Instance.EnterGame(GameSetup);
        // The story and intro chain ends in startGame, which advances the state and performs any
        // buffered actions.
        showIntro(sgame);
      }
      else
      {
        if (GlobalSingleton<CombatSceneParameters>.Instance.ReplayType != ReplayType.Live)
        {
          GameSetup = getGameSetup(true, false);
          connectPlayerAndTeamObjects(GameSetup);
          setupGameModeDependentUI(GameSetup);

          SGame sgame = GlobalSingleton<CombatSceneParameters>.Instance.SGame;
          // Each handed-over state and history is cleared from the scene parameters, so a later
          // scene load cannot reuse it.
          GlobalSingleton<CombatSceneParameters>.Instance.SGame = null;

          initGameBoard(GameSetup);

          GameHistory history = GlobalSingleton<CombatSceneParameters>.Instance.History;
          GlobalSingleton<CombatSceneParameters>.Instance.History = null;

          ReplayType replayType = GlobalSingleton<CombatSceneParameters>.Instance.ReplayType;
          ReplaySpeed replaySpeed = GlobalSingleton<CombatSceneParameters>.Instance.ReplaySpeed;
          int targetGameActionIndex = GlobalSingleton<CombatSceneParameters>.Instance.TargetGameActionIndex;
          int replayToTurn = GlobalSingleton<CombatSceneParameters>.Instance.ReplayToTurn;
          bool ignoreChecksums = GlobalSingleton<CombatSceneParameters>.Instance.IgnoreChecksums;

          DBID accountId = GetLocalController(GameSetup);

          // A negative target means replaying to the end of the recorded history, or to 0 when
          // there is no history. Example: a history of 42 actions gives 42.
          int replayUntilGameActionIndex = targetGameActionIndex;
          if (replayUntilGameActionIndex < 0)
            replayUntilGameActionIndex = (history != null ? history.GameActionCount : 0);

          // BeginReplay returns the state to present. A null result falls through to the error
          // dialog, which exits the game.
          sgame = GameRecorder.Instance.BeginReplay(sgame, history, replayType, replaySpeed, replayUntilGameActionIndex, replayToTurn, accountId, ignoreChecksums);
          if (XDebug.Verify(sgame != null))
          {
            if (replayType == ReplayType.Replay)
            {
              // With no target index or no history, the replay restarts from a fresh SGame built
              // from the replay's setup and plays the intro, just like a new game.
              if (targetGameActionIndex < 0 || history == null)
              {
                sgame = new SGame(sgame.GameSetup, false);
                GameSimulator.SetupGame(sgame, accountId, false);
                initGameState(sgame);
                History = new GameHistory();
                History.Init(0);

                showIntro(sgame);
              }
              else
              {
                // Otherwise the replay jumps straight to the target. The history is cloned up to
                // targetGameActionIndex, the visual history is filled from it, and the game
                // resumes without the intro.
                initGameBoard(GameSetup);
                sgame.IsSimulation = false;

                GameSimulator.SetupGame(sgame, accountId, true);
                initGameState(sgame);
                History = history.Clone(targetGameActionIndex);
                History.Init(0);

                if (XDebug.Verify(VisualHistory != null))
                {
                  VisualHistory.Populate(GameSetup, History);
                }
                GameSimulator.ResumeGame(sgame);

                showReplayUi();
              }
            }
            else if (XDebug.Verify(replayType == ReplayType.Spectate))
            {
              initGameBoard(GameSetup);
              sgame.IsSimulation = false;

              GameSimulator.SetupGame(sgame, accountId, true);
              initGameState(sgame);
              // A spectated game with no history starts from an empty one; otherwise it is cloned
              // to the target index.
              History = history == null ? new GameHistory() : history.Clone(targetGameActionIndex);
              History.Init(0);

              if (XDebug.Verify(VisualHistory != null))
              {
                VisualHistory.Populate(GameSetup, History);
              }
              GameSimulator.ResumeGame(sgame);
            }
          }
          else
          {
            GameDialog.Show(Localization.Get("ReplayError"), Localization.Get("OK"), delegate (int tok) { ExitGame(); });
          }
        }
        else
        {
          // Live resume path, taken when a live state is handed over after a reload. The reload
          // flag keeps the recorded seed and scenario untouched.
          GameSetup = getGameSetup(false, true);
          connectPlayerAndTeamObjects(GameSetup);
          setupLocalPlayer();
          setupGameModeDependentUI(GameSetup);

          SGame sgame = GlobalSingleton<CombatSceneParameters>.Instance.SGame;
          sgame.IsSimulation = false;
          GlobalSingleton<CombatSceneParameters>.Instance.SGame = null;

          initGameBoard(GameSetup);

          GameSimulator.SetupGame(sgame, GetLocalController(sgame.GameSetup), true);
          // The handed-over history is reused so turn timing continues. Init receives
          // ResumeTurnTimeOffset before the scene parameter is cleared.
          History = GlobalSingleton<CombatSceneParameters>.Instance.History == null ? new GameHistory() : GlobalSingleton<CombatSceneParameters>.Instance.History;
          History.Init(GlobalSingleton<CombatSceneParameters>.Instance.ResumeTurnTimeOffset);
          GlobalSingleton<CombatSceneParameters>.Instance.History = null;

          GameRecorder.Instance.Reset();
          Metrics.BeginGame(sgame);

          initGameState(sgame);

          if (XDebug.Verify(VisualHistory != null))
          {
            VisualHistory.Populate(sgame.GameSetup, History);
          }
          GameSimulator.ResumeGame(sgame);

          // For a resumed game the pregame action queue is flushed here, because startGame never
          // runs on this path.
          GlobalSingleton<ClientController>.Instance.EnterGame(GameSetup);
          GlobalSingleton<ClientController>.Instance.FlushPregameActionQueue();
        }
      }

      // ========= Tutorial related ========
      if (!GlobalSingleton<ClientController>.Instance.IsMob)                  // no hints for mobile Tutorial...
      {
        // Hints start only when the Hints component is present and the client has hint data.
        if (XDebug.Verify(Hints != null) && GlobalSingleton<ClientController>.Instance.SHints != null)
          Hints.Init(marquee);
      }

      SceneSingleton<TutorialController>.Instance.Init();

      initSocialNotification();
      initBatteryIndicator();

      initSpecialEvents();

      // Marks every seat as present. Example: 2 players give (1<<2)-1 = 3.
      present = (uint)((1 << PlayerCount) - 1);
    }

    private void initBatteryIndicator()
    {
      // Visibility follows showBatteryIndicator, which starts false.
      if (XDebug.Verify(BatteryIndicator != null && Clock != null))
        BatteryIndicator.SetActive(showBatteryIndicator);
    }

    private void initSocialNotification()
    {

      // Only the root for the current mode survives. The other is destroyed so that only one
      // notification panel exists in the scene.
      GameObject socialNotificationToDestroy = IsFourPlayer ? SocialNotification1v1 : SocialNotification2v2;
      GameObject socialNotification = IsFourPlayer ? SocialNotification2v2 : SocialNotification1v1;

      if (XDebug.Verify(socialNotificationToDestroy != null))
      {
        Destroy(socialNotificationToDestroy);
      }

      if (XDebug.Verify(socialNotification != null))
      {
        SocialNotification t = socialNotification.GetComponentInChildrenCreateProxies<SocialNotification>();
        if (XDebug.Verify(t != null))
        {
          t.Initialize();
        }
      }
    }

    //-------------------------------------------------------------
    public override void OnDestroy()
    {
      // OnDestroy undoes Start: the sleep setting is restored, the scene-load handler is detached
      // and the message handlers are unregistered. ClientController is checked first because it
      // may already be gone at teardown.
      Screen.sleepTimeout = SleepTimeout.SystemSetting;

      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.BeforeSceneLoad -= onBeforeSceneLoad;
      }

      unregisterMessageHandlers();

      base.OnDestroy();
    }

    //-------------------------------------------------------------
    /// <summary>
    /// This callback is called once per frame.
    /// </summary>
    private void Update()
    {
      // The resolution check runs even before a game exists; everything after it needs a preview
      // state.
      detectResolutionChange();

      if (SGame == null)
        return;

      updateSloMo();

      checkTurnTimer();
      // Feeds the music controller the seconds left and the pause state, so its warning follows
      // the same timer the expiry check uses.
      GlobalSingleton<AudioData>.Instance.MusicController.UpdateTimerWarning(GetTurnTimeRemaining(), IsTurnTimerPaused());

      handleInput();
      gamePerformer.Update();
    }

    private void checkTurnTimer()
    {
      // Only live games in progress are timed, and only after the turn presentation has begun.
      if (GameRecorder.IsLive && IsGameValid && SGame.IsGameOn && HasTurnBegun)
      {
        // The turn number is captured once. If ending one player's turn advances the game, the
        // loop stops instead of ending turns for the next turn's players.
        int turn = SGame.Turn;
        foreach (Player p in Players)
        {
          if (SGame.Turn != turn)
            break;
          // A local current player who can still act, has not already been timed out, and has no
          // time left gets ended with the Timer stage. The stage check stops this from repeating
          // on later frames.
          if (p.IsLocal && p.IsCurrentTurn && SGame.CanPerformAnyAction(p.Index) &&
              p.EndTurnStage != EndTurnStage.Timer && GetTurnTimeRemaining() <= 0.0f)
          {
            if (p.IsUiEnabled)
            {
              // Open casting, targeting and dragging states are cleared before the forced end, so
              // no half-finished interaction survives into the next turn.
              SoftReset(SoftResetStyle.EndTurn);
            }
            p.EndTurn(EndTurnStage.Timer);
          }
        }
      }
    }
    #endregion

    //-------------------------------------------------------------
    #region Message handling functions

    private void registerMessageHandlers()
    {
      // Every subscription here must have a matching removal in unregisterMessageHandlers, which
      // OnDestroy calls.
      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.OnDisconnect += onDisconnect;
        GlobalSingleton<ClientController>.Instance.OnReconnectFailed += onReconnectFailed;
        GlobalSingleton<ClientController>.Instance.OnReconnectSuccess += onReconnectSuccess;
        GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.Disconnect, onDisconnectOther);
        GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.ReconnectOther, onReconnectOther);
        GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.DailyMissionProgressUpdate, onDailyMissionProgressUpdate);
      }
    }

    //-------------------------------------------------------------
    private void unregisterMessageHandlers()
    {
      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.OnDisconnect -= onDisconnect;
        GlobalSingleton<ClientController>.Instance.OnReconnectFailed -= onReconnectFailed;
        GlobalSingleton<ClientController>.Instance.OnReconnectSuccess -= onReconnectSuccess;
        GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.Disconnect, onDisconnectOther);
        GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.ReconnectOther, onReconnectOther);
        GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.DailyMissionProgressUpdate, onDailyMissionProgressUpdate);
      }
    }

    #endregion

    /// <summary>
    /// Story. show.
    /// </summary>
    /// <param name="missionGuid">Mission unique id.</param>
    /// <param name="storyTriggerEvent">Story trigger event.</param>
    /// <param name="action">Action.</param>
    void showStory(GUID missionGuid, StoryTriggerEvent storyTriggerEvent, System.Action action)
    {
      // Without a story controller, the continuation runs at once so the intro and game start
      // still follow.
      if (XDebug.Verify(StoryController != null))
      {
        StoryController.Show(missionGuid, storyTriggerEvent, action, true);
      }
      else if (action != null)
      {
        action();
      }
    }

    /// <summary>
    /// Show the specified action.
    /// </summary>
    /// <param name="action">Action.</param>
    void showIntro(System.Action action)
    {
      if (XDebug.Verify(IntroController != null))
      {
        // IntroController.Show is handed startGame as its continuation.
        IntroController.Show(action);
      }
      // Music stops without fading, then restarts in battle mode for whoever's turn it is.
      GlobalSingleton<AudioData>.Instance.MusicController.Stop(0.0f);
      updateMusicMode(false);
    }

    void hideReplayUi()
    {
      // Replays keep their replay UI; every other mode hides it during Start.
      if (IsReplay)
        return;

      if (XDebug.Verify(ReplayUi != null))
      {
        ReplayUi.Hide(true);
      }
    }

    void showReplayUi()
    {
      // Only replays show the replay UI; startGame and the mid-replay path in Start both call
      // this.
      if (!IsReplay)
        return;

      if (XDebug.Verify(ReplayUi != null))
      {
        ReplayUi.Show(false);
      }
    }

    /// <summary>
    /// Starts play from the synchronised state. A validation clone flagged IsValidateAction and a
    /// commands clone both run BeginGame, the commands clone becomes the next synchronised state
    /// through SetNextGameState, and then buffered pregame actions are performed in arrival order.
    /// </summary>
    void startGame()
    {
      SGame commandsSgame = synchedSgame.Clone(false, false);

      SGame validationSgame = synchedSgame.Clone(true, false);
      validationSgame.IsValidateAction = true;

      GameSimulator.BeginGame(validationSgame);
      GameSimulator.BeginGame(commandsSgame);

      SetNextGameState(commandsSgame);
      showReplayUi();

      XDebug.Log("Starting game {0}", commandsSgame.GameId);

      foreach (GameController.BufferedAction action in BeforeGameStartActions)
      {
        GamePerformer.Instance.Perform(action.Player, action.GameAction, false, false, action.PreChecksum, action.PostChecksum);
      }
      // Clearing the buffer to null marks the game as started. AddBeforeGameAction then rejects
      // any further action.
      BeforeGameStartActions = null;

      GlobalSingleton<ClientController>.Instance.FlushPregameActionQueue();

      Caldavo.MSound sound = GlobalSingleton<AudioData>.Instance.GameplayMatchstartDecksDown;
      // The match-start sound plays at the front player's library position.
      sound?.Play(FrontPlayer.Library.transform.position);

      // start combat ambience
      Caldavo.MSound ambient = GlobalSingleton<AudioData>.Instance.GameplayCombatSceneAmbient;
      ambient?.Play2D();
    }

    void updateMusicMode(bool endGamePresentation)
    {
      // At game end the music is Win when the front player is alive and Lose otherwise. During
      // play it is Friendly on the front player's turn and Enemy on anyone else's.
      MusicController.BattleModeT mode = endGamePresentation ? (
        SGame.IsPlayerAlive(FrontPlayerIdx) ? MusicController.BattleModeT.Win : MusicController.BattleModeT.Lose) : (
        IsPlayersTurn(FrontPlayerIdx) ? MusicController.BattleModeT.Friendly : MusicController.BattleModeT.Enemy);
      GlobalSingleton<AudioData>.Instance.MusicController.PlayBattle(mode);
    }

    public void AddBeforeGameAction(Player player, GameAction action, uint preChecksum, uint postChecksum)
    {
      // Accepted only before startGame has run; after that the buffer is null and the action is
      // dropped with a Verify log.
      if (XDebug.Verify(BeforeGameStartActions != null))
        BeforeGameStartActions.Add(new BufferedAction(player, action, preChecksum, postChecksum));
    }

    /// <summary>
    /// Initialize the game board
    /// </summary>
    void initGameBoard(GameSetup setup)
    {
      if (XDebug.Verify(battleMat != null))
      {
        MeshRenderer r = battleMat.GetComponent<MeshRenderer>();
        if (XDebug.Verify(r != null))
        {
          // A four-player game loads the same texture name with a 2v2 suffix.
          string path = "Board/background_warmBronze";
          if (setup.IsFourPlayer)
            path += "2v2";
          r.material.mainTexture = GlobalSingleton<AssetBundleLoader>.Instance.Load<Texture2D>(path);
          r.enabled = true;
        }
      }
    }

    /// <summary>
    /// Initialize the game state
    /// </summary>
    /// <param name="gameState"></param>
    void initGameState(SGame gameState)
    {
      // No previous state exists after initialisation. The preview is a fresh clone flagged as
      // preview and non-omniscient.
      previousSgame = null;
      synchedSgame = gameState;
      previewSgame = synchedSgame.Clone(true, false);
      previewSgame.IsPreview = true;
      previewSgame.IsNonOmniscient = true;
    }

    //-------------------------------------------------------------
    /// <summary>
    /// Set the next game state object. We do not update the locked state here.
    /// This method update the preview board accordingly.
    /// </summary>
    /// <param name="nextGameState">Next game state. We use this state to initialize the preview board.</param>
    public void SetNextGameState(SGame nextGameState)
    {
      // The outgoing state becomes previousSgame, which AddVisualHistory uses. The new state is
      // saved into History before the preview is recloned from it.
      previousSgame = synchedSgame;
      synchedSgame = nextGameState;
      synchedSgame.SaveState(History);

      previewSgame = synchedSgame.Clone(true, false);
      previewSgame.IsPreview = true;
      previewSgame.IsNonOmniscient = true;
    }

    //-------------------------------------------------------------
    public void OnBeginTurn()
    {
      // A disconnect pause left over from the previous turn is dropped, then the pauses are
      // re-evaluated for the new current player.
      disconnectedTurnTimerTimestamp = DateTime.MinValue;
      checkTurnTimerPaused();
    }

    //-------------------------------------------------------------
    DateTime GetBeginTurnTime()
    {
      // The turn start time is found from the newest EndTurn node by taking the nearest game
      // action before it. Example: nodes [action at 5000 ms, EndTurn, action at 9000 ms] give
      // BeginTime + 5000 ms. With no such pair, the history's own BeginTime is used.
      for (int ii = History.Count - 1; ii >= 0; ii--)
      {
        if (History[ii].NodeType == GameHistory.NodeType.EndTurn)
        {
          for (int jj = ii - 1; jj >= 0; jj--)
          {
            GameHistory.GameActionNode gameActionNode = History[jj] as GameHistory.GameActionNode;
            if (gameActionNode != null)
              return XTime.TimestampMillisecondsToDateTime(History.BeginTime + gameActionNode.Time);
          }
        }
      }
      return XTime.TimestampMillisecondsToDateTime(History.BeginTime);
    }

    //-------------------------------------------------------------
    public void OnBeginTurnPresentation(bool resumeGame)
    {
      // Setting HasTurnBegun here is what enables the expiry check and normal turn actions.
      // Handlers, the display, the event and metrics then follow.
      HasTurnBegun = true;
      gameObject.ExecuteInChildren<IBeginPlayPhaseHandler>(null, (x, y) => x.OnBeginPlayPhase(resumeGame));
      RefreshDisplay();
      OnBeginTurnEvent?.Invoke(this, EventArgs.Empty);
      Metrics.BeginTurn(SGame, true);

      GlobalSingleton<PerformanceTracker>.Instance.BeginWatch();
      updateMusicMode(false);
    }

    //-------------------------------------------------------------
    public void OnApplyAction()
    {
      checkTurnTimerPaused();
    }

    /// <summary>
    /// Pause time banked during the current turn, which GetTurnTimeElapsed subtracts. OnEndTurn
    /// zeroes both spans, while server aux info and resume parameters overwrite them.
    /// </summary>
    private System.TimeSpan disconnectedEndTurnPauseTime;
    private System.TimeSpan endTurnPauseTime;

    //-------------------------------------------------------------
    public void OnEndTurn()
    {
      // Clears the turn flag and all pause bookkeeping, so the next turn's timer starts with
      // nothing banked.
      HasTurnBegun = false;
      disconnectedEndTurnPauseTime = System.TimeSpan.Zero;
      endTurnPauseTime = System.TimeSpan.Zero;
      turnTimerPausedTimestamp = DateTime.MinValue;
    }

    //-------------------------------------------------------------
    public void OnTurnEndedPresentation()
    {
      // Presentation teardown for a finished turn: music, hints, tutorial, marquee, end-play-phase
      // handlers, a soft reset, metrics, and the timing watch labelled with the turn number.
      updateMusicMode(false);
      Hints.OnTurnEnded();
      TutorialController.OnEndTurn();

      marquee.CancelAll();
      gameObject.ExecuteInChildren<IEndPlayPhaseHandler>(null, (x, y) => x.OnEndPlayPhase());
      SoftReset(SoftResetStyle.EndTurn);
      Metrics.EndTurn(SGame, false);

      string label = string.Format("Turn: {0}", SGame.Turn);
      GlobalSingleton<PerformanceTracker>.Instance.EndWatch(label);
    }

    //-------------------------------------------------------------
    public enum SoftResetStyle
    {
      EndTurn,
      EndGame,
      CardWheel
    }

    //-------------------------------------------------------------
    public void SoftReset(SoftResetStyle style)
    {
      // The styles build on each other. Every style clears the casting, targeting, creature and
      // gallery states; CardWheel and EndGame also clear card dragging; only EndGame clears card
      // zoom.
      if (style == SoftResetStyle.EndTurn || style == SoftResetStyle.EndGame || style == SoftResetStyle.CardWheel)
      {
        // The card wheel is hard-closed only when it reports that it should close on a soft reset.
        if (CardWheel != null && CardWheel.CloseOnSoftReset())
        {
          CardWheel.HardClose();
        }

        ModalStates.Instance.Clear(ModalState.OneStageCast);
        ModalStates.Instance.Clear(ModalState.TwoStageCast);
        ModalStates.Instance.Clear(ModalState.Targeting);
        ModalStates.Instance.Clear(ModalState.TargetingDarken);
        ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
        ModalStates.Instance.Clear(ModalState.CreatureDragging);
        ModalStates.Instance.Clear(ModalState.Gallery);
      }

      if (style == SoftResetStyle.EndGame || style == SoftResetStyle.CardWheel)
      {
        ModalStates.Instance.Clear(ModalState.CardDragging);
      }

      if (style == SoftResetStyle.EndGame)
      {
        ModalStates.Instance.Clear(ModalState.CardZoom);
      }
    }

    //-------------------------------------------------------------
    public void RefreshDisplay()
    {
      foreach (Player p in players)
      {
        p.RefreshDisplay();
      }
    }

    //-------------------------------------------------------------
    public void UpdateActionIndicators()
    {
      foreach (Player p in players)
      {
        p.UpdatePlayerModifierActionIndicators();
      }

      foreach (Team t in teams)
      {
        t.UpdateCreatureActionIndicators();
      }
    }

    //-------------------------------------------------------------
    public void DisplayStartGameMarquee(float displayTime)
    {
      // Live games show you-first or opponent-first text. Replays and spectating name the first
      // player, plus their ally in four-player games, or show empty text when either player is
      // missing. Both turn texts get the same string, and this marquee also sets the BetweenTurns
      // modal state.
      bool frontPlayerGoesFirst = IsPlayersTurn(FrontPlayerIdx);
      ModalStates.Instance.Set(ModalState.BetweenTurns);

      string text;
      if (GameRecorder.IsLive)
      {
        text = frontPlayerGoesFirst ? Localization.Get("YouGoFirst") : Localization.Get("OpponentGoesFirst");
      }
      else if (IsFourPlayer)
      {
        Player first = frontPlayerGoesFirst ? FrontPlayer : BackPlayer;
        Player firstAlly = first != null ? GetAlliedPlayer(first.Index) : null;
        text = first != null && firstAlly != null ? Localization.GetFormatted("2PlayersGoFirst", first.Name, firstAlly.Name) : "";
      }
      else
      {
        string firstPlayerName = frontPlayerGoesFirst ? FrontPlayer.Name : BackPlayer.Name;
        text = Localization.GetFormatted("PlayerGoesFirst", firstPlayerName);
      }
      YourTurnChangeText.text = text;
      OpponentsTurnChangeText.text = text;

      // The animator trigger depends on whether the front player has the current turn, not on the
      // text chosen above.
      string trigger = FrontPlayer.IsCurrentTurn ? "YourTurn" : "OpponentTurn";
      TurnChangeAnimator.SetTrigger(trigger);
    }

    public void DisplayBeginTurnMarquee(float displayTime)
    {
      // Chooses text the same way as the start-game marquee but with turn strings, and leaves the
      // modal state unchanged.
      bool frontPlayerGoesFirst = IsPlayersTurn(FrontPlayerIdx);

      string text;
      if (GameRecorder.IsLive)
      {
        text = frontPlayerGoesFirst ? Localization.Get("YourTurn") : Localization.Get("OpponentsTurn");
      }
      else if (IsFourPlayer)
      {
        Player first = frontPlayerGoesFirst ? FrontPlayer : BackPlayer;
        Player firstAlly = first != null ? GetAlliedPlayer(first.Index) : null;
        text = first != null && firstAlly != null ? Localization.GetFormatted("2PlayersTurn", first.Name, firstAlly.Name) : "";
      }
      else
      {
        string firstPlayerName = frontPlayerGoesFirst ? FrontPlayer.Name : BackPlayer.Name;
        text = Localization.GetFormatted("PlayersTurn", firstPlayerName);
      }
      YourTurnChangeText.text = text;
      OpponentsTurnChangeText.text = text;

      string trigger = FrontPlayer.IsCurrentTurn ? "YourTurn" : "OpponentTurn";
      TurnChangeAnimator.SetTrigger(trigger);
    }

    //-------------------------------------------------------------
    public void DisplayError(string text)
    {
      // The error sound plays even for empty text. Only a non-empty message is shown, and pending
      // messages are cancelled first so the newest error replaces them.
      Caldavo.MSound sound = GlobalSingleton<AudioData>.Instance.GameplayError;
      sound?.Play2D();

      if (!string.IsNullOrEmpty(text))
      {
        ErrorMessage.CancelAll();
        ErrorMessage.Display(
          text,
          TextAnchor.MiddleCenter,
          GameDatabase.UiData.MarqueeErrorColor, GameDatabase.UiData.ErrorMessageTime, false, -1, Marquee.EntryBehavior.FadeIn, Marquee.ExitBehavior.FadeOut);
      }
    }

    //-------------------------------------------------------------
    /// <summary>
    /// Displays the instruction.
    /// </summary>
    /// <returns>The identifier for the message. Pass this to HideInstruction to remove the instruction manually.</returns>
    /// <param name="text">Text.</param>
    /// <param name="duration">Duration.</param>
    public int DisplayInstruction(string text, float duration = float.MaxValue)
    {
      // The default duration of float.MaxValue keeps the instruction up until HideInstruction is
      // called with the returned id.
      return marquee.Display(
        text,
        TextAnchor.MiddleCenter,
        GameDatabase.UiData.MarqueeHintColor, duration, false, -1, Marquee.EntryBehavior.FadeIn, Marquee.ExitBehavior.FadeOut);
    }

    //-------------------------------------------------------------
    /// <summary>
    /// Hides the hint.
    /// </summary>
    /// <param name="id">Identifier. The identifier returned by a call to DisplayInstruction.</param>
    public void HideInstruction(int id)
    {
      // id is a local copy, so whatever Cancel writes back through ref never reaches the caller's
      // variable.
      marquee.Cancel(ref id);
    }

    //-------------------------------------------------------------
    private void positionTargets()
    {
      if (XDebug.Verify(zoomTarget1v1 != null))
      {
        // The x position follows the aspect ratio, while y and z are kept. Example: 1920x1080
        // gives 0.40 × 1.778 − 1 ≈ −0.289.
        zoomTarget1v1.transform.position = new Vector3(0.40f * Screen.width / Screen.height - 1.0f,
          zoomTarget1v1.transform.position.y,
          zoomTarget1v1.transform.position.z);
      }

      if (XDebug.Verify(zoomTarget2v2 != null))
      {
        zoomTarget2v2.transform.position = new Vector3(0.40f * Screen.width / Screen.height - 1.0f,
          zoomTarget2v2.transform.position.y,
          zoomTarget2v2.transform.position.z);
      }
    }


    public static void AddEntity(IEntity obj)
    {
      // Entities with an invalid IID are never registered. A second registration of the same IID
      // throws from Dictionary.Add.
      if (IsInstantiated && obj.Iid != IID.Invalid)
      {
        Instance.objectsByIID.Add(obj.Iid, obj);
      }
    }

    public static void RemoveEntity(IID iid)
    {
      if (IsInstantiated)
      {
        // Casting arrows tied to the entity are cancelled before it leaves the registry and the
        // pending-destruction set. Removing an unknown IID does nothing.
        TargetingController.Instance.CancelCastingArrows(iid);
        Instance.PendingDestruction.Remove(iid);
        Instance.objectsByIID.Remove(iid);
      }
    }

    /// <summary>
    /// Returns null both when the IID is unknown and when the stored entity is not a T.
    /// </summary>
    public T GetObject<T>(IID iid) where T : MonoBehaviour
    {
      IEntity obj = null;
      objectsByIID.TryGetValue(iid, out obj);
      return obj as T;
    }

    public T TryGetObject<T>(IID iid) where T : MonoBehaviour
    {
      // Returns before the lookup for an invalid IID. Otherwise the result is the same as
      // GetObject.
      if (iid == IID.Invalid)
        return default(T);

      IEntity obj = null;
      objectsByIID.TryGetValue(iid, out obj);
      if (obj == null)
        return default(T);

      return obj as T;
    }

    public IEntity GetEntity(ISEntity sentity)
    {
      IEntity obj = null;
      // Unlike TryGetEntity, a null entity or invalid IID is logged through Verify; both return
      // null in that case.
      if (XDebug.Verify(sentity != null && sentity.Iid != IID.Invalid))
        objectsByIID.TryGetValue(sentity.Iid, out obj);
      return obj;
    }

    public IEntity TryGetEntity(ISEntity sentity)
    {
      IEntity obj = null;
      if (sentity != null && sentity.Iid != IID.Invalid)
        objectsByIID.TryGetValue(sentity.Iid, out obj);
      return obj;
    }

    public TEntity TryGetEntity<TEntity>(ISEntity sentity) where TEntity : class, IEntity
    {
      return TryGetEntity(sentity) as TEntity;
    }

    /// <summary>
    /// A live view of the registry's values. Adding or removing entities while enumerating it
    /// throws.
    /// </summary>
    public System.Collections.Generic.IEnumerable<IEntity> Entities { get { return objectsByIID.Values; } }

    private void detectResolutionChange()
    {
      // Skipped when there is no main camera, since aspect is read from it.
      if (Camera.main == null)
        return;

      if (Screen.width != resolutionWidth || Screen.height != resolutionHeight || Camera.main.aspect != aspect)
      {
        // Handlers are notified before the cache is updated, and the cache update keeps the same
        // change from firing again next frame.
        OnResolutionChange();
        gameObject.ExecuteInChildren<IResolutionChangeHandler>(null, (x, y) => x.OnResolutionChange());
        resolutionWidth = Screen.width;
        resolutionHeight = Screen.height;
        aspect = Camera.main.aspect;
      }
    }


    //-------------------------------------------------------------
    public void OnResolutionChange()
    {
      positionTargets();
    }


    //-------------------------------------------------------------
    public void NotifySettingsChange()
    {
      gameObject.ExecuteInChildren<ISettingsChangeHandler>(null, (x, y) => x.OnSettingsChange());
    }


    //-------------------------------------------------------------
    public Player SecondaryPlayer
    {
      get
      {
        Player player = CurrentInViewPlayer;
        if (player == null)
          return null;

        // The ally of the player in view, or null when no player is in view.
        return GetAlliedPlayer(player.Index);
      }
    }

    //-------------------------------------------------------------
    public static void SwitchViewpoint(int playerIndex)
    {
      if (IsInstantiated)
      {
        // Only available outside live play. It rebuilds the state at the current action and
        // reloads the scene from the chosen player's seat.
        if (!XDebug.Verify(Instance.SGame != null && GameRecorder.IsInstantiated && !GameRecorder.IsLive))
          return;

        GameSetup gameSetup = Instance.SGame.GameSetup;
        if (!XDebug.Verify(gameSetup != null))
          return;
        if (playerIndex < 0 || playerIndex >= gameSetup.players.Count)
          return;
        DBID accountId = gameSetup.players[playerIndex].id;
        if (!XDebug.Verify(accountId != DBID.Invalid))
          return;

        GameHistory gameHistory = GameRecorder.Instance.History;
        if (!XDebug.Verify(gameHistory != null && gameHistory.Count >= 0))
          return;
        // Targets the last action applied so far, never below 0. Example: 10 actions in History
        // gives index 9.
        int gameActionIndex = XMath.Max(0, Instance.History.GameActionCount - 1);

        // The recorded history is validated up to that index without an account filter. On failure
        // the effect invocation base is reset and the viewpoint stays unchanged.
        SGame replaySgame = GameRecord.Validate(gameSetup, gameHistory, DBID.Invalid, gameActionIndex, false);
        if (!XDebug.Verify(replaySgame != null))
        {
          GamePerformer.ResetEffectInvocationBase(Instance.SGame);
          return;
        }

        // Reloading the combat scene with the chosen account makes that player the front player,
        // through the scene parameters Start reads.
        GlobalSingleton<ClientController>.Instance.ReloadCombatScene(GlobalSingleton<ClientController>.Instance.ReplayType, replaySgame, gameHistory, accountId, gameActionIndex);
      }
    }

    //-------------------------------------------------------------
    public bool CanJumpBack
    {
      get
      {
        if (!XDebug.Verify(Instance.SGame != null) || !GameRecorder.IsInstantiated || !GameRecorder.IsReplay)
          return false;

        if (!XDebug.Verify(Instance.SGame.GameSetup != null))
          return false;

        if (!XDebug.Verify(GameRecorder.Instance.History != null && Instance.History.Count >= 0))
          return false;

        // In replay mode, jumping back is allowed once the local history holds any node.
        return XMath.Max(0, Instance.History.Count) > 0;
      }
    }

    //-------------------------------------------------------------
    public bool CanJumpForward
    {
      get
      {
        if (!XDebug.Verify(Instance.SGame != null) || !GameRecorder.IsInstantiated || !GameRecorder.IsReplay)
          return false;

        if (!XDebug.Verify(Instance.SGame.GameSetup != null))
          return false;

        GameHistory gameHistory = GameRecorder.Instance.History;
        if (!XDebug.Verify(gameHistory != null && Instance.History.Count >= 0))
          return false;

        // Forward is allowed while the local history count is more than one below the recorder's
        // full history count.
        return XMath.Max(0, Instance.History.Count) < (gameHistory.Count - 1);
      }
    }

    //-------------------------------------------------------------
    public void JumpTimeline(float delta)
    {
      if (IsInstantiated)
      {
        if (!XDebug.Verify(Instance.SGame != null) || !GameRecorder.IsInstantiated || !GameRecorder.IsReplay)
          return;

        GameSetup gameSetup = Instance.SGame.GameSetup;
        if (!XDebug.Verify(gameSetup != null))
          return;

        DBID accountId = Instance.FrontPlayer.AccountId;
        GameHistory gameHistory = GameRecorder.Instance.History;
        if (!XDebug.Verify(gameHistory != null && gameHistory.GameActionCount >= 0))
          return;

        int gameActionIndex = XMath.Max(0, Instance.History.GameActionCount);
        // delta is turned into whole action steps by dividing by 0.333 and truncating toward zero,
        // then clamped to the recorded range. Examples: 1.0 moves 3 forward, −0.5 moves 1 back,
        // and 0.2 reloads at the same index.
        gameActionIndex = XMath.Clamp(gameActionIndex + (int)(delta / 0.333f), 0, gameHistory.GameActionCount);

        SGame replaySgame = GameRecord.Validate(gameSetup, gameHistory, DBID.Invalid, gameActionIndex, false);
        if (!XDebug.Verify(replaySgame != null))
        {
          GamePerformer.ResetEffectInvocationBase(Instance.SGame);
          return;
        }

        // Always reloads as a replay, from the front player's seat.
        GlobalSingleton<ClientController>.Instance.ReloadCombatScene(ReplayType.Replay, replaySgame, gameHistory, accountId, gameActionIndex);
      }
    }

    //-------------------------------------------------------------
    private void checkCheatAndDebugKeys()
    {
    }

    //-------------------------------------------------------------
    Card RaycastCard()
    {
      RaycastHit hit;
      // Casts up to 1000 units from the mouse and accepts a Card on the hit object or any of its
      // parents.
      if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, 1000.0F))
      {
        Card card = hit.transform.GetComponentInParent<Card>();
        if (card != null)
          return card;
      }

      return null;
    }

    public bool IsCreatureDragging()
    {
      // True only when the creature-dragging state has an actor and that actor is a Creature.
      return ModalStates.Instance.GetActorForState(ModalState.CreatureDragging) is Creature;
    }

    public Creature GetDraggingCreature()
    {
      if (!IsCreatureDragging())
        return null;
      return ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureDragging);
    }

    public void EnqueueCombatFx(float delay, FxRoot fx, FxParams fxParams)
    {
      // The coroutine runs on this controller, so it stops if this object is destroyed or disabled
      // before the delay passes. WaitForSeconds counts scaled game time.
      StartCoroutine(CombatFxDelayed(delay, fx, fxParams));
    }

    private IEnumerator CombatFxDelayed(float delay, FxRoot fx, FxParams fxParams)
    {
      yield return new WaitForSeconds(delay);
      fx.StartFx(fxParams);
    }

    //-------------------------------------------------------------
    private void defaultScrollWheelHandler(float value)
    {
      SelectionController currentSelection = SelectionController.FrontPlayer;
      if (currentSelection == null)
        return;

      // Scrolling down unzooms and scrolling up zooms, each only when the front player's selection
      // allows it; zero does nothing.
      if (value < 0)
      {
        if (currentSelection.CanBeUnzoomed())
        {
          currentSelection.Unzoom();
        }
      }
      else if (value > 0)
      {
        if (currentSelection.CanBeZoomed())
        {
          currentSelection.Zoom();
        }
      }
    }

    //-------------------------------------------------------------
    private void CheckScrollWheelZoom()
    {
      if (!IsGameStarted)
        return;

      float value = Input.GetAxis("Mouse ScrollWheel");

      if (value != 0)
      {
        // A registered handler replaces the default zoom behaviour instead of running alongside
        // it.
        if (OnScrollWheel != null)
        {
          OnScrollWheel(value);
        }
        else
        {
          defaultScrollWheelHandler(value);
        }
      }
    }

    //-------------------------------------------------------------
    private void SelectNext(int dir)
    {
      // dir is −1 or +1. A creature steps through its lane, a card through its visual container,
      // and any other selection is ignored.
      var currentSelection = SelectionController.FrontPlayer.SelectedObject;

      if (currentSelection is Creature)
      {
        Creature creature = currentSelection as Creature;
        if (creature.lane != null)
        {
          creature.lane.SelectNext(dir);
        }
      }
      else if (currentSelection is Card)
      {
        Card card = currentSelection as Card;
        var container = card.VisualContainer;
        if (container != null)
        {
          container.SelectNext(dir);
        }
      }
    }

    //-------------------------------------------------------------
    private void checkControllerInput()
    {
      if (!IsGameStarted)
        return;
    }

    //-------------------------------------------------------------
    private void checkKeyboardAndMouseInput()
    {
      if (Input.GetKeyUp(KeyCode.Escape))
      {
        // Try to escape out of modal states first
        if (!ModalStates.TryEscape())
        {
          // If there were no modal states to back out of, bring up the escape menu
          EscapeMenu.ToggleEscapeMenu();
        }
      }

      SelectionController currentSelection = SelectionController.FrontPlayer;
      // Z tries, in order, zooming the selection, clicking the full-screen overlay, and unzooming,
      // and performs only the first that applies.
      if (Input.GetKeyDown(KeyCode.Z))
      {
        if (currentSelection.CanBeZoomed())
        {
          currentSelection.Zoom();
        }
        else if (SceneSingleton<FullScreenOverlay>.Instance.IsClickEnabled)
        {
          SceneSingleton<FullScreenOverlay>.Instance.Click();
        }
        else if (currentSelection.CanBeUnzoomed())
        {
          currentSelection.Unzoom();
        }
      }

      if (Input.GetKeyDown(KeyCode.LeftArrow))
      {
        SelectNext(-1);
      }

      if (Input.GetKeyDown(KeyCode.RightArrow))
      {
        SelectNext(1);
      }

      // Summon a card (Spacebar)
      if (Input.GetKeyDown(KeyCode.Space))
      {
        // Space first dismisses card zoom. Otherwise the in-view player's selected card is cast
        // with no modifier, or burned with Shift, but not while a two-stage cast is open.
        if (ModalStates.Instance.IsActive(ModalState.CardZoom))
        {
          ModalStates.Instance.Clear(ModalState.CardZoom);
        }
        else if (CurrentInViewPlayer != null && CurrentInViewPlayer.Hand != null && CurrentInViewPlayer.Hand.IsInteractionAllowed && !ModalStates.Instance.IsActive(ModalState.TwoStageCast))
        {
          Card card = CurrentInViewPlayer.Hand.FrontPlayerSelectedCard;
          if (card != null)
          {
            if (!InputController.IsAnyModifier && card.CanBeCast())
            {
              card.CastFromUi();
            }
            else if (InputController.IsShiftModifier && card.CanBeBurned())
            {
              card.BurnFromUi();
            }
          }
        }
      }

      // End the turn (Shift-Enter)
      if (Input.GetKeyDown(KeyCode.Return) && InputController.IsShiftModifier && CanEndTurn())
      {
        // Ending the turn goes through the end-turn button's click handler, so the keyboard takes
        // the same path as a mouse click.
        Player player = GetPlayer(CurrentInViewPlayer.Index);
        if (XDebug.Verify(player != null && player.endTurnButton != null))
        {
          player.endTurnButton.OnButtonClick();
        }
      }

      // In replays and spectating, Ctrl+Shift with 1 to 4 switches the viewpoint to setup players
      // 0 to 3.
      if (GameRecorder.IsInstantiated && !GameRecorder.IsLive)
      {
        bool shift = InputController.IsShiftModifier;
        bool ctrl = InputController.IsControlModifier;

        if (Input.GetKeyDown(KeyCode.Alpha1) && ctrl && shift) SwitchViewpoint(0);
        if (Input.GetKeyDown(KeyCode.Alpha2) && ctrl && shift) SwitchViewpoint(1);
        if (Input.GetKeyDown(KeyCode.Alpha3) && ctrl && shift) SwitchViewpoint(2);
        if (Input.GetKeyDown(KeyCode.Alpha4) && ctrl && shift) SwitchViewpoint(3);
      }
    }

    //-------------------------------------------------------------
    private void handleInput()
    {
      // Input is ignored while the application lacks focus.
      if (Application.isFocused)
      {
        checkCheatAndDebugKeys();
        checkKeyboardAndMouseInput();
        checkControllerInput();
        CheckScrollWheelZoom();
      }
    }

    private void hideDisconnectDialog()
    {
      // Hides any shown dialog, resets the id, and stops a queued delayed show, so a dialog cannot
      // appear after the connection has returned.
      GameDialog.Hide(disconnectDialog);
      disconnectDialog = 0;

      MonoBehaviourUtil.SafeStopCoroutine(this, ref disconnectDialogCoroutine);
    }

    private void onDisconnect()
    {
      hideDisconnectDialog();

      // The Disconnected dialog appears only after reconnectDialogDelay seconds, and a reconnect
      // within that time cancels it.
      disconnectDialogCoroutine = MonoBehaviourUtil.DoAfterDelay(this, reconnectDialogDelay,
                                                                 delegate
                                                                 {
                                                                   disconnectDialog = GameDialog.Show(Localization.Get("Disconnected"));
                                                                 });

      // Every player seat controlled by this client's account is marked disconnected, since one
      // account can hold more than one seat.
      foreach (Player p in Players)
      {
        if (p.AccountId == GlobalSingleton<ClientController>.Instance.AccountId)
        {
          p.OnConnectionStateChange(false);
        }
      }

      checkTurnTimerPaused();
    }

    private void onReconnectFailed(string error)
    {
      hideDisconnectDialog();

      // The only button deactivates this controller and returns to the main menu.
      disconnectDialog = GameDialog.Show(Localization.Get("ReconnectFailed"), Localization.Get("ReconnectExit"),
                                         delegate(int ii)
                                         {
                                           IsActive = false;
                                           GlobalSingleton<ClientController>.Instance.LoadMainMenu();
                                         });
    }

    private void onReconnectSuccess(ReconnectResponseMessage message)
    {
      hideDisconnectDialog();
      // Server aux info is applied first, then the server's grace period and bonus time for this
      // account's seats, and the pauses are re-evaluated last so they see the reconnected state.
      updateGameAuxInfo(message.GameAuxInfo);

      foreach (Player p in Players)
      {
        if (p.AccountId == GlobalSingleton<ClientController>.Instance.AccountId)
        {
          p.DisconnectedGracePeriodRemaining = (float)message.PlayerGameAuxInfo.DisconnectedGracePeriodRemaining.TotalSeconds;
          p.EndTurnBonusTime = (float)message.PlayerGameAuxInfo.EndTurnBonusTime.TotalSeconds;
          p.OnConnectionStateChange(true);
        }
      }

      checkTurnTimerPaused();
    }

    private void resyncGame(ReconnectResponseMessage message)
    {
      // Compares the server's turn value with the local history count. When the server is ahead,
      // recorded remote actions are performed if their index equals the local count. When the
      // server is behind, local actions from that point are sent again with their checksums.
      if (message.Turn > History.Count)
      {
        GameRecord record = message.GameRecord;
        if (XDebug.Verify(record != null && record.History != null && record.History.GameActionCount > 0))
        {
          for (int ii = 0; ii < record.History.GameActionCount; ++ii)
          {
            GameHistory.GameActionNode gameActionNode = record.History.GameAction(ii);

            // Half-ass check that the game actions are appended at the end...
            if (XDebug.Verify(gameActionNode.Index == History.Count))
            {
              GameAction action = gameActionNode.Action;
              Player player = GetPlayer(action.actor.PlayerIdx);
              if (XDebug.Verify(player != null && !player.IsLocal))
              {
                GamePerformer.Instance.Perform(player, action, false, false, gameActionNode.PreChecksum, gameActionNode.PostChecksum);
              }
            }
          }
        }
      }
      else if (message.Turn < History.Count)
      {
        for (int ii = message.Turn; ii < History.GameActionCount; ++ii)
        {
          GameHistory.GameActionNode gameActionNode = History.GameAction(ii);

          GameAction action = gameActionNode.Action;
          int playerIndex = GetPlayerIndex(gameActionNode.AccountId);
          Player player = GetPlayer(playerIndex);
          if (XDebug.Verify(player != null && player.IsLocal))
          {
            GlobalSingleton<ClientController>.Instance.SendGameAction(ii, playerIndex, action, gameActionNode.PreChecksum, gameActionNode.PostChecksum, gameActionNode.MovesConsidered);
          }
        }
      }
    }

    private void updateGameAuxInfo(GameAuxInfo gameAuxInfo)
    {
      // Aux info for a different turn is ignored, so stale pause spans never overwrite the current
      // turn's.
      if (XDebug.Verify(SGame != null) && SGame.turn == gameAuxInfo.Turn)
      {
        disconnectedEndTurnPauseTime = gameAuxInfo.DisconnectedEndTurnPauseTime;
        endTurnPauseTime = gameAuxInfo.EndTurnPauseTime;
      }
    }

    private void onDisconnectOther(NetMessage untypedMessage)
    {
      // Ignored once this controller has left the scene or is disabled. The player is matched by
      // display name, and the server's remaining grace period is copied before the pause check.
      if (this.ExistsInScene() && isActiveAndEnabled)
      {
        var message = untypedMessage as DisconnectMessage_FeCl;
        if (XDebug.Verify(message != null))
        {
          if (IsGameValid)
            updateGameAuxInfo(message.GameAuxInfo);

          Player player = Players.First(p => p.Name == message.Player.Name);
          if (player != null)
          {
            player.DisconnectedGracePeriodRemaining = (float)message.DisconnectedGracePeriodRemaining.TotalSeconds;
            player.OnConnectionStateChange(false);
            checkTurnTimerPaused();
          }
        }
      }
    }

    private void onReconnectOther(NetMessage untypedMessage)
    {
      // Handled like onDisconnectOther, but it marks the named player connected and keeps the
      // grace period unchanged.
      if (this.ExistsInScene() && isActiveAndEnabled)
      {
        var message = untypedMessage as ReconnectOtherMessage_FeCl;
        if (XDebug.Verify(message != null))
        {
          if (IsGameValid)
            updateGameAuxInfo(message.GameAuxInfo);

          Player player = Players.First(p => p.Name == message.Player.Name);
          if (player != null)
          {
            player.OnConnectionStateChange(true);
            checkTurnTimerPaused();
          }
        }
      }
    }

    private void recordDailyMissionsInProgressAtStart()
    {
      CDailyMissionCollection dailyMissionCollection = GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
      if (dailyMissionCollection != null)
      {
        foreach (CDailyMission mission in dailyMissionCollection.DailyAndBreadcrumbMissions)
        {
          // Start and end both begin at the current value; GetRewards reports a mission only if
          // end moves or it completes. A duplicate GUID would throw from Dictionary.Add.
          if (mission.Guid != GUID.Invalid && !mission.IsComplete)
          {
            if (DailyMissionsProgress == null)
              DailyMissionsProgress = new Dictionary<GUID, DailyMissionProgress>();
            DailyMissionsProgress.Add(mission.Guid, new DailyMissionProgress()
                                                 {
                                                   ProgressStart = mission.CurrentValue,
                                                   ProgressEnd = mission.CurrentValue
                                                 });
          }
        }
      }
    }

    private void onDailyMissionProgressUpdate(NetMessage untypedMessage)
    {
      DailyMissionProgressUpdate_FeCl message = untypedMessage as DailyMissionProgressUpdate_FeCl;
      // Only missions recorded at the start of the match are updated; progress for any other GUID
      // is dropped.
      if (XDebug.Verify(message != null) && DailyMissionsProgress != null && DailyMissionsProgress.ContainsKey(message.DailyMissionGuid))
      {
        DailyMissionProgress progress = DailyMissionsProgress[message.DailyMissionGuid];
        progress.ProgressEnd = message.Progress;
        progress.IsComplete = message.IsComplete;
      }
    }

    public void DisableHints()
    {
      // Hints are switched off, and any marquee text already showing is cancelled.
      if (XDebug.Verify(Hints != null))
        Hints.Enabled = false;
      marquee.CancelAll();
    }

    private bool showBatteryIndicator = false;

    public float GetTurnTimeRemaining()
    {
      float turnTimeBase, turnTimeBonus, turnTimeBonusMax;
      // Remaining time is base plus banked bonus minus elapsed, floored at 0. Example: base 60,
      // bonus 15 and 70 elapsed give 5. With no timer it returns a large fixed 1000, so checks for
      // time left pass.
      if (GetTurnTimeInfo(SGame.CurrentPlayerIdx, out turnTimeBase, out turnTimeBonus, out turnTimeBonusMax))
      {
        float turnTimeMax = turnTimeBase + turnTimeBonus;
        return XMath.Max(0.0f, turnTimeMax - GetTurnTimeElapsed());
      }
      return 1000.0f;
    }

    public float GetTurnTimeElapsed()
    {
      // Elapsed time is wall-clock time since the turn began, minus every pause.
      DateTime beginTurnTime = GetBeginTurnTime();

      float secondsDisconnectOrPause = 0.0f;
      // While a disconnect pause runs, its live span plus the banked span is capped at the game
      // setting's maximum; otherwise only the banked span counts.
      if (disconnectedTurnTimerTimestamp != DateTime.MinValue)
      {
        TimeSpan timeDisconnected = DateTime.UtcNow - disconnectedTurnTimerTimestamp + disconnectedEndTurnPauseTime;
        secondsDisconnectOrPause += (float)XMath.Min(timeDisconnected, GlobalSingleton<ClientController>.Instance.GameSettings.DisconnectedEndTurnPauseTimeMax).TotalSeconds;
      }
      else
      {
        secondsDisconnectOrPause += (float)disconnectedEndTurnPauseTime.TotalSeconds;
      }
      secondsDisconnectOrPause += (float)endTurnPauseTime.TotalSeconds;

      // A running decision pause counts up to now, on top of the banked decision pause.
      if (turnTimerPausedTimestamp != DateTime.MinValue)
      {
        secondsDisconnectOrPause += (float)(DateTime.UtcNow - turnTimerPausedTimestamp).TotalSeconds;
      }

      // Example: began 100 s ago, 10 s banked for disconnects, 5 s banked and 3 s running for
      // decisions, giving 100 − 18 = 82 s.
      return Mathf.Max(0.0f, (float)(DateTime.UtcNow - beginTurnTime).TotalSeconds - secondsDisconnectOrPause);
    }

    public bool IsTurnTimerActive()
    {
      return HasTurnTimer(SGame.CurrentPlayerIdx);
    }

    public bool IsTurnTimerPaused()
    {
      // True while either pause, disconnect or decision, is running.
      return disconnectedTurnTimerTimestamp != DateTime.MinValue || turnTimerPausedTimestamp != DateTime.MinValue;
    }

    public bool HasTurnTimer(int playerIndex)
    {
      // Timers apply only to live games in progress, for players whose setup turn time is
      // positive.
      if (!IsGameValid || !IsLive || !SGame.IsGameOn)
        return false;

      SPlayer player = SGame.GetPlayer(playerIndex);
      if (!XDebug.Verify(player != null) || player.SetupData == null || player.SetupData.TurnTime <= 0)
        return false;

      return true;
    }

    public bool GetTurnTimeInfo(int playerIndex, out float turnTimeBase, out float turnTimeBonus, out float turnTimeBonusMax)
    {
      Player player = GetPlayer(playerIndex);
      if (!IsGameValid || !IsLive || !SGame.IsGameOn || !XDebug.Verify(player != null) || player.SetupData == null)
      {
        turnTimeBase = 0;
        turnTimeBonus = 0;
        turnTimeBonusMax = 0;
        return false;
      }

      // A turn time of zero means no timer, and all three outputs are zeroed.
      int turnTime = player.SetupData.TurnTime;
      if (turnTime == 0)
      {
        turnTimeBase = 0;
        turnTimeBonus = 0;
        turnTimeBonusMax = 0;
        return false;
      }

      turnTimeBase = turnTime;
      turnTimeBonus = player.EndTurnBonusTime;
      // The bonus cap scales with base turn time. Example: a multiplier of 2 with a 60 s turn
      // gives 120.
      turnTimeBonusMax = GlobalSingleton<ClientController>.Instance.GameSettings.EndTurnTimeBankMultiplier * turnTime;

      return true;
    }

    public bool CanEndTurn()
    {
      // Only live games in the Play phase can end a turn from the UI.
      if (!GameRecorder.IsLive || !IsGameValid || !SGame.IsGameOn || SGame.GamePhase != GamePhaseT.Play)
        return false;

      // True when at least one current-turn player is at the Ready stage and has the UI enabled.
      Predicate<Player> pred = p => (p.IsCurrentTurn && p.EndTurnStage == EndTurnStage.Ready && p.IsUiEnabled);
      return Algorithm.Count(Players, pred) > 0;
    }

    public void EndTurn(int playerIndex)
    {
      // Only a local player in a live game in progress can end a turn here.
      if (!GameRecorder.IsLive || !SGame.IsGameOn)
        return;

      Player p = GetPlayer(playerIndex);
      if (!XDebug.Verify(p != null) || !p.IsLocal)
        return;

      // Queued input actions run before the turn ends, so their effects land in the turn that
      // queued them.
      TriggerAllPendingInputActions(playerIndex);

      if (p.IsLocal && p.IsUiEnabled)
      {
        SoftReset(SoftResetStyle.EndTurn);
      }

      p.EndTurn(EndTurnStage.Ready);
    }

    public void EndTurnAll(int turn)
    {
      foreach (Player p in Players)
      {
        // The turn is compared on each pass, so once one EndTurnAll advances the game the rest of
        // the players are left alone.
        if (SGame.Turn != turn)
          break;
        if (p.IsLocal && p.IsCurrentTurn)
        {
          p.EndTurnAll();
        }
      }
    }

    private void checkTurnTimerPaused()
    {
      // Does nothing unless the current player has a live turn timer.
      if (!HasTurnTimer(SGame.CurrentPlayerIdx))
        return;

      bool shouldEndTurnPause = false;

      // Check if a player whose turn it isn't still has a decision to make
      bool shouldEndTurnPauseDueToDecision = false;
      // Outside the normal play phase, the clock pauses while any player whose turn it isn't can
      // still act.
      if (SGame.IsGameOn && !SGame.IsNormalPlayGamePhase)
      {
        foreach (SPlayer player in SGame.players)
        {
          if (!player.IsCurrentTurn && SGame.CanPerformAnyAction(player.Index))
          {
            shouldEndTurnPauseDueToDecision = true;
            break;
          }
        }
      }
      shouldEndTurnPause |= shouldEndTurnPauseDueToDecision;

      // Process end-turn pause-due-to-a-decision-being-decided
      bool endTurnPauseDueToDecisionIsPaused = turnTimerPausedTimestamp != DateTime.MinValue;
      // When the decision pause ends, its span is banked into endTurnPauseTime and the timestamp
      // is cleared. When it should start, the timestamp is set. Example: a pause started at t and
      // ended at t+4 s banks 4 s.
      if (endTurnPauseDueToDecisionIsPaused && !shouldEndTurnPause)
      {
        endTurnPauseTime += DateTime.UtcNow - turnTimerPausedTimestamp;
        turnTimerPausedTimestamp = DateTime.MinValue;
      }
      else if (!endTurnPauseDueToDecisionIsPaused && shouldEndTurnPause)
      {
        turnTimerPausedTimestamp = DateTime.UtcNow;
      }

      // Check if current player is disconnected
      bool isCurrentPlayerDisconnected = false;
      // Checks whether any current-turn seat has lost its connection; checkTurnTimer and
      // CanPerformNormalTurnActions depend on this pause.
      foreach (Player p in players)
      {
        if (p.IsCurrentTurn && !p.IsConnected)
        {
          isCurrentPlayerDisconnected = true;
          break;
        }
      }

      // Disconnected end turn pause
      bool endTurnPauseDueToDisconnectIsPaused = disconnectedTurnTimerTimestamp != DateTime.MinValue;
      // A disconnect pause is banked and capped at the setting's maximum when the player returns,
      // and started when the current player drops.
      if (endTurnPauseDueToDisconnectIsPaused && !isCurrentPlayerDisconnected)
      {
        disconnectedEndTurnPauseTime += DateTime.UtcNow - disconnectedTurnTimerTimestamp;
        disconnectedEndTurnPauseTime = XMath.Min(disconnectedEndTurnPauseTime, GlobalSingleton<ClientController>.Instance.GameSettings.DisconnectedEndTurnPauseTimeMax);
        disconnectedTurnTimerTimestamp = DateTime.MinValue;
      }
      else if (!endTurnPauseDueToDisconnectIsPaused && isCurrentPlayerDisconnected)
      {
        disconnectedTurnTimerTimestamp = DateTime.UtcNow;
      }
    }

    //-------------------------------------------------------------
    public void RaiseOnBurned(Player player, Card card)
    {
      // Listeners get the player and the card's burn value, then the tutorial and hints are told
      // about the burn.
      if (OnBurnedEvent != null)
      {
        OnBurnedEvent(this, new BurnEventArgs(player, card.CardData.burn));
      }

      TutorialController.OnBurnEnd(player, card);

      Hints.OnBurned();
    }

    public void BeginSloMo()
    {
      // updateSloMo reads this start time on later frames.
      beginSloMo = true;
      beginSloMoTime = Time.time;
    }


    //-------------------------------------------------------------
    void updateSloMo()
    {
      if (beginSloMo)
      {
        float durationSloMoBegin = 0.1f;
        // Ramps TimeScale from 1 to 0.5 over 0.1 s of Time.time, then holds 0.5. Example: 0.05 s
        // in gives v = 0.5 and TimeScale 0.75.
        float v = XMath.Clamp((Time.time - beginSloMoTime) / durationSloMoBegin, 0, 1.0f);
        TimeScale = Mathf.Lerp(1.0f, 0.5f, v);
        if (v >= 1.0f)
        {
          beginSloMo = false;
          beginSloMoTime = 0.0f;
          TimeScale = 0.5f;
        }
      }
    }

    //-------------------------------------------------------------
    public void OnEndGame(int winnerIndex)
    {
      // The presentation ends in order: music, soft reset, turn state, end-game handlers, client
      // notice, tutorial, win-lose screen, metrics, and finally a recorder reset.
      updateMusicMode(true);
      SoftReset(SoftResetStyle.EndGame);
      OnEndTurn();

      gameObject.ExecuteInChildren<IEndGameHandler>(null, (x, y) => x.OnEndGame(winnerIndex));

      GlobalSingleton<ClientController>.Instance.OnGameEnd();

      TutorialController.OnEndGame();

      if (XDebug.Verify(WinLoseController != null))
      {
        WinLoseController.WinLose(winnerIndex);
      }

      Metrics.EndGame(SGame, winnerIndex);
      GameRecorder.Instance.Reset();
    }

    public void PlayAgain(int playerIndex, bool value)
    {
      if (!XDebug.Verify(IsGameValid))
        return;

      GameSetup gameSetup = GameSetup;
      // playerIndex must be a valid setup slot; its controller account decides which bits change.
      if (!XDebug.Verify(gameSetup != null && gameSetup.players != null && playerIndex < gameSetup.players.Count))
        return;

      DBID controller = gameSetup.players[playerIndex].controller;
      // Every slot held by that account is set or cleared together, so an account holding two
      // seats votes for both. Example: slots 1 and 3 agreeing sets 0b1010.
      for (int ii = 0; ii < gameSetup.players.Count; ++ii)
      {
        if (gameSetup.players[ii].controller == controller)
        {
          if (value)
            playAgain |= 1u << ii;
          else
            playAgain &= ~(1u << ii);
        }
      }

      if (XDebug.Verify(WinLoseController != null))
      {
        WinLoseController.HandlePlayAgain(BitMath.CountSetBits(playAgain), PlayerCount, EveryonePresent);
      }
    }

    public void HandleExitGame(DBID accountId)
    {
      if (!IsGameValid)
        return;

      GameSetup gameSetup = GameSetup;
      if (!XDebug.Verify(gameSetup != null && gameSetup.players != null))
        return;

      // Clears the play-again bits of every slot held by the leaving account. The presence mask is
      // left unchanged.
      for (int ii = 0; ii < gameSetup.players.Count; ++ii)
      {
        if (gameSetup.players[ii].controller == accountId)
        {
          playAgain &= ~(1u << ii);
        }
      }

      if (XDebug.Verify(WinLoseController != null))
      {
        WinLoseController.HandlePlayAgain(BitMath.CountSetBits(playAgain), PlayerCount, EveryonePresent);
      }
    }

    public void ExitGame()
    {
      IsActive = false;
      GlobalSingleton<ClientController>.Instance.LoadLastScene();
    }

    private void onBeforeSceneLoad(System.Object sender, SceneLoadArgs sceneLoadArgs)
    {
      foreach (Player player in Players)
      {
        // AIs are aborted before the next scene loads, so they stop acting on this scene's
        // objects.
        if (player.AI != null)
          player.AI.Abort();
      }

      // Cancel (ie. destroy) any paths for this scene, otherwise they'll get destroyed
      // on next StartAnimPath in the scene being loaded, since paths aren't cleaned
      // up by Next().
      foreach (AnimPath path in FindObjectsOfType<AnimPath>())
      {
        // Only paths in the combat scene are cancelled, leaving paths in other loaded scenes
        // untouched.
        if (path.gameObject.scene.name == "combat")
          path.Cancel(false);
      }
    }

    public void Retry()
    {
      // The mission GUID is captured before teardown, for use in the exit callback.
      var puzzleGuid = SGame.GameSetup.MissionGuid;

      // End any ongoing animations.
      const int winnerIndex = 1;
      updateMusicMode(true);
      SoftReset(SoftResetStyle.EndGame);
      OnEndTurn();

      gameObject.ExecuteInChildren<IEndGameHandler>(null, (x, y) => x.OnEndGame(winnerIndex));

      GlobalSingleton<ClientController>.Instance.OnGameEnd();

      TutorialController.OnEndGame();

      Metrics.EndGame(SGame, winnerIndex);
      GameRecorder.Instance.Reset();

      GlobalSingleton<ClientController>.Instance.SendExitGame((msg, t) =>
                                                              {
                                                                if (XDebug.Verify(puzzleGuid != GUID.Invalid))
                                                                {
                                                                  GlobalSingleton<ClientController>.Instance.BeginPuzzleGame(puzzleGuid);
                                                                }
                                                              });
    }

    public void ReceiveReward(Rewards rewards)
    {
      // Rewards merge into those already held. A null on either side keeps the existing non-null
      // set. Example: null then R1 gives R1, and R1 then null keeps R1.
      if (Rewards != null && rewards != null)
      {
        Rewards.Merge(rewards);
      }
      else
      {
        Rewards = Rewards == null ? rewards : Rewards;
      }
    }

    public Rewards GetRewards()
    {
      // Builds a fresh result holding only missions that changed or completed this match, then
      // merges in the rewards received during play.
      Rewards retVal = new Rewards();

      if (DailyMissionsProgress != null)
      {
        foreach (KeyValuePair<GUID, DailyMissionProgress> progressEntry in DailyMissionsProgress)
        {
          if (progressEntry.Value.ProgressStart != progressEntry.Value.ProgressEnd || progressEntry.Value.IsComplete)
          {
            retVal.AddDailyMissionProgress(progressEntry.Key, progressEntry.Value.ProgressStart, progressEntry.Value.ProgressEnd, progressEntry.Value.IsComplete);
          }
        }
      }

      retVal.Merge(Rewards);

      return retVal;
    }

    public void AddVisualHistory(DBID accountId, GameAction action)
    {
      if (!XDebug.Verify(VisualHistory != null))
        return;

      // Uses the state from before the latest SetNextGameState, so the tile shows the board the
      // action was taken on.
      VisualHistory.AddTile(PreviousSGame, accountId, action);
    }

    public void ScheduleForDestruction(GameObject obj)
    {
      // Ignored while inactive. Queued objects wait until ProcessDestroyQueue is called.
      if (!IsActive)
        return;
      destroyQueue.Enqueue(obj);
    }

    public void ProcessDestroyQueue()
    {
      while (destroyQueue.Count > 0)
      {
        Destroy(destroyQueue.Dequeue());
      }
    }

    /// <summary>
    /// −1 means the layer mask has not been looked up yet; it is resolved on first use.
    /// </summary>
    int dragGuideLayerMask = -1;
    const string dragGuideLayerName = "DragGuides";
    /// <summary>
    /// Turns a screen point into a drag position that hovers above a drag guide if the ray hits
    /// one, or else above the battle mat. The height moves toward the target at a capped speed, so
    /// cards rise and settle smoothly. If the ray misses the plane, the outputs stay at zero and
    /// up.
    /// </summary>
    public void DragScreenPosToWorldPos(Vector3 screenPos, Vector3 previousPosition, out Vector3 worldPos, out Vector3 worldNormal)
    {
      worldPos = Vector3.zero;
      worldNormal = Vector3.up;

      var ray = Camera.main.ScreenPointToRay(screenPos);
      // The origin moves to the camera position while the direction is kept, so distances along
      // the ray are measured from the camera.
      ray.origin = Camera.main.transform.position;

      if (dragGuideLayerMask == -1)
      {
        dragGuideLayerMask = (1 << LayerMask.NameToLayer(dragGuideLayerName));
      }

      RaycastHit result;
      // Triggers count as hits, so drag-guide colliders can be trigger volumes.
      bool isHit = Physics.Raycast(ray, out result, float.PositiveInfinity, dragGuideLayerMask, QueryTriggerInteraction.Collide);
      var reference = isHit ? result.transform : BattleMat.transform;
      var plane = new Plane(reference.up, reference.position);

      float targetHeight = isHit ? GameDatabase.UiData.CardDragHeightAboveDragGuide : GameDatabase.UiData.CardDragHeightAboveBattleMat;
      float prevDistance = plane.GetDistanceToPoint(previousPosition);
      float distanceDifference = targetHeight - prevDistance;
      float targetChangeInHeight = distanceDifference / Time.deltaTime;
      // Example: target 0.5, previous 0.2, speed cap 1 and delta time 0.1 wants a rate of 3, which
      // is clamped to 1, so the height changes by 0.1 to 0.3.
      float clampedTargetChangeInHeight = Mathf.Clamp(Mathf.Abs(targetChangeInHeight), 0, GameDatabase.UiData.CardDragHeightChangeSpeed) * Mathf.Sign(targetChangeInHeight);
      float change = clampedTargetChangeInHeight * Time.deltaTime;
      float updatedHeightFromGuide = prevDistance + change;
      float distanceOut = 0.0f;
      if (!plane.Raycast(ray, out distanceOut))
      {
        return;
      }

      // Use the angle between the raycast and the plane's normal to position the card properly above a normallized ground
      var theta = (Vector3.Angle(ray.direction, plane.normal) - 90.0f) * Mathf.Deg2Rad;
      // theta is the ray's angle below the plane. Backing up height / sin(theta) along the ray
      // lifts the point exactly the wanted height. Example: 120° to the normal gives theta 30°, so
      // it backs up 2 × height.
      var hyp = updatedHeightFromGuide / Mathf.Sin(theta);
      var position = ray.GetPoint(distanceOut - hyp);

      worldPos = position;
      worldNormal = plane.normal;
    }

    public void ExitGameAfterFade()
    {
      // stop all sound
      GlobalSingleton<AudioData>.Instance.MusicController.Stop(GlobalSingleton<AudioData>.Instance.MusicFadeOutTime);

      // stop combat ambience
      Caldavo.MSound ambient = GlobalSingleton<AudioData>.Instance.GameplayCombatSceneAmbient;
      // Music and ambience fade over the same MusicFadeOutTime, then combat ends and ExitGame
      // returns to the last scene.
      ambient?.Stop(Caldavo.MUtil.StopMode.all, GlobalSingleton<AudioData>.Instance.MusicFadeOutTime);

      GlobalSingleton<ClientController>.Instance.EndCombat();
      ExitGame();  // When the quit is confirmed, return to the last lobby scene that was loaded
    }

    public bool ForEachPlayerUntilSuccess(Func<Player, bool> action, bool respectSecondaryPlayerKeyModifier = true)
    {
      // Offers the action to each local human player who can take normal turn actions, and stops
      // at the first that returns true.
      foreach (Player player in Players)
      {
        if (player.IsLocal && !player.IsAi)
        {
          if (CanPerformNormalTurnActions(player.Index))
          {
            // handle secondary players
            if (respectSecondaryPlayerKeyModifier && SGame.IsFourPlayer && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && player.Index % 2 == 0)
            {
              continue;
            }

            if (action(player))
            {
              return true;
            }
          }
        }
      }

      return false;
    }

    public static bool CanPerformNormalTurnActions(int playerIndex)
    {
      // Also requires time left. With no timer, GetTurnTimeRemaining returns 1000, so this check
      // passes.
      return IsGameValid && Instance.HasTurnBegun && Instance.SGame.CanPerformNormalTurnActions(playerIndex) && Instance.GetTurnTimeRemaining() > 0;
    }

    public static int GetActiveController(IEntity entity)
    {
      if (!IsInstantiated)
        return -1;
      SGame sgame = Instance.SGame;
      // In two-headed giant, lane entities in lane 6 get a controller chosen from the team pair;
      // any other lane or entity type keeps its owner index.
      switch (sgame.GameMode)
      {
        case GameMode.TwoHeadedGiant:
          ActionTarget.Type type = entity.ActionTargetType;
          if (type == ActionTarget.Type.LaneEnchantment || type == ActionTarget.Type.Creature || type == ActionTarget.Type.Lane)
          {
            if (entity.Lane != 6)
            {
              return entity.PlayerIdx;
            }

            // The secondary player is taken to sit at the primary's index + 1.
            int idx = sgame.GetPrimaryPlayerIndex(entity.PlayerIdx);
            Player primary = GetPlayer(idx);
            Player secondary = GetPlayer(idx + 1);
            bool isPrimaryLocal = primary.IsLocal && !primary.IsAi;
            if (secondary.IsLocal && !secondary.IsAi)
            {
              // When both partners are local humans, Control selects the secondary player. When
              // only the secondary is a local human, it gets control; otherwise the primary does.
              return isPrimaryLocal ? (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) ? secondary.Index : primary.Index : secondary.Index;
            }
            return primary.Index;
          }
          return entity.PlayerIdx;

        default:
          return entity.PlayerIdx;
      }
    }

    internal static Player getActiveController(ActionTarget.Type type, int owner, int team, int lane)
    {
      if (!IsInstantiated)
        return null;

      GameMode gameMode = Instance.SGame.GameMode;
      switch (gameMode)
      {
        case GameMode.TwoHeadedGiant:
          // In two-headed giant, lanes below 6 map to player team×2 and lanes above 6 to team×2+1.
          // Lane 6 uses the same local-human and Control choice as GetActiveController.
          if (XDebug.Verify(type == ActionTarget.Type.Creature || type == ActionTarget.Type.LaneEnchantment || type == ActionTarget.Type.Lane))
          {
            if (lane < 6)
              return GetPlayer(team * 2);
            else if (lane > 6)
              return GetPlayer((team * 2) + 1);
            else
            {
              int idx = team * 2;
              Player primary = GetPlayer(idx);
              Player secondary = GetPlayer(idx + 1);
              bool isPrimaryLocal = primary.IsLocal && !primary.IsAi;
              if (secondary.IsLocal && !secondary.IsAi)
              {
                return isPrimaryLocal ? (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) ? secondary : primary : secondary;
              }
              return primary;
            }
          }
          return GetPlayer(owner);

        default:
          // In other modes, the team value is used directly as the player index.
          return GetPlayer(team);
      }
    }

    public bool CanBeControlledBy(Player player, int controller, int lane)
    {
      GameMode gameMode = SGame.GameMode;
      switch (gameMode)
      {
        case GameMode.TwoHeadedGiant:
          // In two-headed giant, controller is a team index. Example: player 3 with controller 1
          // is refused below lane 6, which needs index 2, and accepted above lane 6 and at lane 6.
          if (controller != (player.Index / 2))
            return false;

          if (lane < 6)
            return player.Index == (controller * 2);
          else if (lane > 6)
            return player.Index == (controller * 2) + 1;
          else
            return true;
        default:
          return controller == player.Index;
      }
    }

    public void ChangedShadowQuality()
    {
      foreach (Team t in teams)
      {
        t.ChangedShadowQuality();
      }
    }

    public void DestroyTempGraveyardCards()
    {
      foreach (Player p in Players)
      {
        p.Graveyard.DestroyTempCards();
      }
    }

    public void CancelPendingInputAction(int playerIndex, Action action)
    {
      if (playerPendingInputActions != null)
      {
        // Removes the delegate by equality; if it is not queued, nothing changes.
        if (XDebug.Verify(playerIndex >= 0 && playerIndex < playerPendingInputActions.Count))
          playerPendingInputActions[playerIndex].Remove(action);
      }
    }

    public void AddPendingInputAction(int playerIndex, Action action)
    {
      if (playerPendingInputActions == null)
      {
        // The per-player lists are created on first use and sized to the player count at that
        // moment.
        playerPendingInputActions = new List<List<Action>>();
        for (int ii = 0; ii < players.Count; ++ii)
        {
          playerPendingInputActions.Add(new List<Action>());
        }
      }

      if (XDebug.Verify(playerPendingInputActions != null && playerIndex >= 0 && playerIndex < playerPendingInputActions.Count))
      {
        List<Action> actions = playerPendingInputActions[playerIndex];
        // Re-adding an action moves it to the end of the list, and Verify logs that it was already
        // queued.
        XDebug.Verify(!actions.Remove(action));
        actions.Add(action);
      }
    }

    public void TriggerPendingInputAction(int playerIndex, Action action)
    {
      if (!XDebug.Verify(action != null))
        return;

      if (XDebug.Verify(playerPendingInputActions != null && playerIndex >= 0 && playerIndex < playerPendingInputActions.Count))
      {
        // The action is removed before it runs, so it fires at most once per queued entry.
        if (XDebug.Verify(playerPendingInputActions[playerIndex].Remove(action)))
          action();
      }
    }

    public void TriggerAllPendingInputActions(int playerIndex)
    {
      if (playerPendingInputActions != null)
      {
        if (XDebug.Verify(playerPendingInputActions != null && playerIndex >= 0 && playerIndex < playerPendingInputActions.Count))
        {
          var actions = playerPendingInputActions[playerIndex];
          // Runs the queued actions in the order they were added, then empties the player's list.
          foreach (var action in actions)
            action();
          actions.Clear();
        }
      }
    }

    private List<List<Action>> playerPendingInputActions;

    public void AddKeyedPersistentFx(string key, FxRoot fxPrefab, Entity source = null, Entity target = null, int intensity = 0)
    {
      if (!XDebug.Verify(!string.IsNullOrEmpty(key) && fxPrefab != null))
        return;
      // While a key is present, later requests for it are ignored, even with a different prefab.
      if (FxLookup != null && FxLookup.ContainsKey(key))
        return;
      var fx = FxRoot.PlayFromPrefab(fxPrefab, new FxParams(source, target, intensity));
      if (XDebug.Verify(fx != null))
        FxLookup.Add(key, fx);
    }

    public void RemoveKeyedPersistentFx(string key)
    {
      if (!XDebug.Verify(!string.IsNullOrEmpty(key)))
        return;
      FxRoot fx;
      if (!FxLookup.TryGetValue(key, out fx))
        return;
      // The entry is removed before the effect is stopped, so the key is free again once the call
      // returns.
      FxLookup.Remove(key);
      fx.StopFx();
    }

    public void RemoveKeyedPersistentFx(Predicate<string> predicate)
    {
      if (!XDebug.Verify(predicate != null))
        return;
      // Matching keys are collected first, because the dictionary cannot be modified while it is
      // being enumerated.
      List<string> cleanupKeys = null;
      foreach (var entry in FxLookup)
      {
        if (predicate(entry.Key))
        {
          XList.GetAndCreateIfNull(ref cleanupKeys);
          cleanupKeys.Add(entry.Key);
        }
      }
      if (cleanupKeys != null)
      {
        foreach (var key in cleanupKeys)
        {
          FxRoot fx;
          if (FxLookup.TryGetValue(key, out fx))
          {
            FxLookup.Remove(key);
            fx.StopFx();
          }
        }
      }
    }

    private void initSpecialEvents()
    {
      DateTime serverTime = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
      // Uses server time rather than device time, and spawns the event prefab at the origin during
      // a fixed three-day window each year.
      if (serverTime.Month == 3 && serverTime.Day >= 16 && serverTime.Day <= 18)
      {
        GameObject fallingCloversPrefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>("SpecialEvents/StPatricks/FallingClovers");
        if (XDebug.Verify(fallingCloversPrefab != null))
        {
          XDebug.Verify(Instantiate(fallingCloversPrefab, Vector3.zero, Quaternion.identity) != null);
        }
      }
    }

    public static void TrackCard(int ownerIndex, int controllerIndex, IID iid, GUID cardGuid, BurnState burnState, CardFlags flags, uint revealed, CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange)
    {
      if (IsInstantiated)
      {
        GameController gameController = GameController.Instance;
        // Does nothing when there is no instance or no card tracker assigned.
        if (gameController.CardTracker != null)
        {
          gameController.CardTracker.TrackCard(ownerIndex, controllerIndex, iid, cardGuid, burnState, flags, revealed, zone);
        }
      }
    }

    /// <summary>
    /// An immutable record of a pregame action, its player and its checksums, held until startGame
    /// performs it.
    /// </summary>
    public class BufferedAction
    {
      public readonly Player Player;
      public readonly GameAction GameAction;
      public readonly uint PreChecksum;
      public readonly uint PostChecksum;

      public BufferedAction(Player player, GameAction gameAction, uint preChecksum, uint postChecksum)
      {
        Player = player;
        GameAction = gameAction;
        PreChecksum = preChecksum;
        PostChecksum = postChecksum;
      }
    }
  }

}
