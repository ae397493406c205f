/*
 * Drives the daily missions screen. It builds mission tiles under DailyMissionParent, fills them
 * from the client's mission collection, and sends claim and reroll clicks to the server, whose
 * replies update the tiles. Show creates one shared instance on first use, activates it and fades
 * it in through CanvasGroupLerpToggle. Hide fades it out, and the lerp-complete callback raises
 * Closed and deactivates the object. The three fixed daily tiles last for the panel's lifetime,
 * while breadcrumb tiles are destroyed and rebuilt on each Reinitialize, which also runs whenever
 * player data arrives. Update refreshes the countdown every frame, asks for new missions once the
 * rewards day rolls over, and sets the reroll buttons; modal states record whether the panel is
 * open and whether a tile is focused.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class DailyMissionsPanel : MonoBehaviour
  {

    public BonusPoolMission BonusPoolMission;
    public DailySinglesMission DailySinglesMission;
    public WeeklyChestMission WeeklyChestMission;
    /// <summary>
    /// The three fixed tiles made in Initialize, in on-screen order after the reverse there, so
    /// index i pairs with the collection's daily mission i.
    /// </summary>
    private List<DailyMission> DailyMissions = new();
    /// <summary>
    /// Tiles for the collection's breadcrumb missions. Reinitialize replaces them all,
    /// AddBreadcrumbMission adds one and RemoveCompletedBreadCrumbMission removes one.
    /// </summary>
    private List<DailyMission> BreadcrumbMissions = new();
    public Text RewardsRefreshTimeText;
    public ScrollRect ScrollRect;
    public Transform DailyMissionParent;
    public LerpToggleBase CanvasGroupLerpToggle;
    public float DailyMissionAddToPanelAnimTime = 1f;
    public ProxyButton AchievementsButton;
    public ProxyButton LevelRewardsButton;
    public ProxyButton MaatRewardsButton;

    public event EventHandler Closing;
    public event EventHandler Closed;

    /// <summary>
    /// Set by Show; a destroyed or out-of-scene instance is replaced on the next Show call.
    /// </summary>
    public static DailyMissionsPanel Instance;
    public static bool IsInstantiated { get => (Instance != null); }

    public DateTime RewardsServerTime { get { return GlobalSingleton<ClientController>.Instance.ServerTimeUtc - TimeSpan.FromSeconds(1); } } //removing 1 second, because Countdown shows weird
    /// <summary>
    /// Start of the current rewards day, as the game settings compute it from the adjusted server
    /// time.
    /// </summary>
    public DateTime LastRewardsRefreshServerTime { get { return GlobalSingleton<ClientController>.Instance.GameSettings.GetLastRewardsRefreshTime(RewardsServerTime); } }
    public DateTime NextRewardsRefreshServerTime { get { return LastRewardsRefreshServerTime + TimeSpan.FromDays(1); } }
    /// <summary>
    /// Clamped at zero so the timer never shows a negative span. For example, with the next refresh
    /// at 00:00:00 and adjusted server time 23:59:30, this yields 30 seconds.
    /// </summary>
    public TimeSpan NextRewardsRefreshCountDown { get { var retCountDown = NextRewardsRefreshServerTime - RewardsServerTime; return retCountDown >= TimeSpan.Zero ? retCountDown : TimeSpan.Zero; } }

    /// <summary>
    /// Sibling slots: the bonus pool tile first, the daily singles tile second, and each daily or
    /// breadcrumb tile inserted at slot two, ahead of the tiles already there.
    /// </summary>
    private const int bonusPoolIndex = 0;
    private const int dailySinglesIndex = 1;
    private const int dailyMissionsIndex = 2;

    /// <summary>
    /// Token returned when a claim disables the gold counter's animation; handed back to re-enable
    /// it when the claim effect makes contact or when the panel is disabled.
    /// </summary>
    private int animatedNumberCounterToken;
    /// <summary>
    /// The tile currently shown alone, or null when all tiles are visible; unfocusFxn runs when
    /// that tile loses focus.
    /// </summary>
    private GameObject focusedTile;
    private Action unfocusFxn;

    private void Awake()
    {
      // Closing finishes through the lerp: onClosed runs when the fade ends and deactivates the
      // panel.
      if (XDebug.Verify(CanvasGroupLerpToggle != null, "CanvasGroupLerpToggle is null"))
      {
        CanvasGroupLerpToggle.OnLerpComplete += onClosed;
      }
    }

    public static DailyMissionsPanel Show(Transform parent)
    {
      // ExistsInScene catches a stale reference whose object has been destroyed, so a new panel is
      // instantiated under the given parent.
      if (Instance == null || !Instance.ExistsInScene())
      {
        Instance = GameObject.Instantiate<DailyMissionsPanel>(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionsPanel, parent, false);

        // Must activate before initialize because initialize could call show during a reinitialize and need this panel active for that.
        Instance.setActive(true);
        Instance.Initialize();
      }

      // Runs for both new and reused instances, so a hidden panel is reactivated before fading in.
      Instance.setActive(true);
      Instance.Show();
      return Instance;
    }

    private void setActive(bool active)
    {
      gameObject.SetActive(active);
    }

    /// <summary>
    /// Keeps the fixed tiles from being built, and the message handler from being registered, a
    /// second time.
    /// </summary>
    private bool HasStartedInitializing = false;
    public void Initialize()
    {
      if (!HasStartedInitializing)
      {
        HasStartedInitializing = true;

        BonusPoolMission.transform.SetSiblingIndex(bonusPoolIndex);
        DailySinglesMission.transform.SetSiblingIndex(dailySinglesIndex);
        WeeklyChestMission.transform.SetAsLastSibling();

        // Each new tile goes to slot two, ahead of those made before it. Creating A, B, C leaves
        // them on screen as C, B, A, so the list is reversed below to match that order.
        for (int i = 0; i < 3; ++i)
        {
          var dailyMission = GameObject.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
          dailyMission.transform.SetSiblingIndex(dailyMissionsIndex);
          dailyMission.Details.gameObject.SetActive(false);
          DailyMissions.Add(dailyMission);
        }

        DailyMissions.Reverse();

        // Every later player-data message rebuilds the tiles; the handler is unregistered in
        // OnDestroy.
        GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetPlayerData, onPlayerDataLoaded);

        // If missions haven't arrived yet, the tiles stay unfilled until the player-data message
        // triggers Reinitialize.
        if (GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
        {
          Reinitialize();
        }

        // The three shortcut buttons open main-menu panels, so each is shown only when the main
        // menu is in the scene.
        ProxyButton.VerifySetButtonActive(AchievementsButton, SceneSingleton<MainMenu2>.IsInstantiated);
        ProxyButton.VerifySetButtonClickHandler(AchievementsButton, onClickAchievements);

        ProxyButton.VerifySetButtonActive(LevelRewardsButton, SceneSingleton<MainMenu2>.IsInstantiated);
        ProxyButton.VerifySetButtonClickHandler(LevelRewardsButton, onClickLevelRewards);

        ProxyButton.VerifySetButtonActive(MaatRewardsButton, SceneSingleton<MainMenu2>.IsInstantiated);
        ProxyButton.VerifySetButtonClickHandler(MaatRewardsButton, onClickMaatRewards);
      }
    }

    /// <summary>
    /// Can run many times: the three fixed tiles are reused and refilled, while breadcrumb tiles
    /// are destroyed and recreated from the current collection.
    /// </summary>
    public void Reinitialize()
    {
      foreach (var breadcrumbMission in BreadcrumbMissions)
      {
        GameObject.Destroy(breadcrumbMission.gameObject);
      }
      BreadcrumbMissions.Clear();

      var dailyMissionCollection = GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
      if (XDebug.Verify(dailyMissionCollection != null))
      {
        if (dailyMissionCollection.BreadcrumbMissions is not null)
        {
          foreach (var missionState in dailyMissionCollection.BreadcrumbMissions)
          {
            var dailyMission = GameObject.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
            // Slot two puts breadcrumb tiles ahead of the three daily tiles, which were placed
            // there earlier.
            dailyMission.transform.SetSiblingIndex(dailyMissionsIndex);

            BreadcrumbMissions.Add(dailyMission);
            initializePanel(dailyMission, missionState);
          }
        }

        // Only the first three collection missions are shown. With a shorter collection, the check
        // fails and the remaining tiles keep their previous contents.
        for (int i = 0; i < 3; ++i)
        {
          if (XDebug.Verify(DailyMissions is not null))
          {
            if (XDebug.Verify(DailyMissions.IsValidIdx(i)))
            {
              if (XDebug.Verify(dailyMissionCollection.DailyMissions.IsValidIdx(i)))
              {
                initializePanel(DailyMissions[i], dailyMissionCollection.DailyMissions[i]);
              }
            }
          }
        }
      }
    }

    private void OnDestroy()
    {
      if (CanvasGroupLerpToggle != null)
      {
        CanvasGroupLerpToggle.OnLerpComplete -= onClosed;
      }

      // Skipped when no ClientController instance exists.
      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onPlayerDataLoaded);
      }
    }

    private void OnEnable()
    {
      // The open-panel modal state is set only once missions are loaded.
      if (GlobalSingleton<ClientController>.Instance.HasDailyMissionCollection)
      {
        ModalStates.Instance.Set(ModalState.DailyMission, null);
      }
    }

    private void OnDisable()
    {
      // Skipped while the application quits. Otherwise both modal states are cleared, and the gold
      // counter's animation is restored in case a claim disabled it.
      if (!ClientController.HasApplicationQuit)
      {
        ModalStates.Instance.Clear(ModalState.DailyMissionFocused, null);
        ModalStates.Instance.Clear(ModalState.DailyMission, null);
        if (SceneSingleton<TopBar>.IsInstantiated)
        {
          SceneSingleton<TopBar>.Instance.GoldCounter.ReenableAnimation(ref animatedNumberCounterToken);
        }
      }
    }

    /// <summary>
    /// Clearing the focused state runs its clear callback, which shows all tiles again.
    /// </summary>
    public void OnPointerClickBackground()
    {
      ModalStates.Instance.Clear(ModalState.DailyMissionFocused, null);
    }

    private void onDailyMissionFocusedCleared()
    {
      focusTile(null, null);
    }

    /// <summary>
    /// Clears any focus so every tile is visible, scrolls back to the start and starts the fade-in.
    /// </summary>
    private void Show()
    {
      ModalStates.Instance.Clear(ModalState.DailyMissionFocused, null);
      ScrollRect.horizontalNormalizedPosition = 0f;
      Instance.CanvasGroupLerpToggle.IsOn = true;
    }

    public void Hide(bool immediate = false)
    {
      ModalStates.Instance.Clear(ModalState.DailyMissionFocused, null);
      // A visible panel raises Closing and then fades out, or snaps to transparent when immediate
      // is set; onClosed then deactivates it.
      if (IsActive())
      {
        Closing?.Invoke(this, EventArgs.Empty);

        if (immediate)
        {
          CanvasGroupLerpToggle.SnapTo(0f);
        }
        else
        {
          CanvasGroupLerpToggle.IsOn = false;
        }
      }
      else
      {
        // A panel that is already fading out can still be made to finish its fade at once.
        if (immediate && !CanvasGroupLerpToggle.IsLerpComplete)
        {
          CanvasGroupLerpToggle.SnapTo(0f);
        }
      }
    }

    public void FocusTile(GameObject newFocusTile, Action newUnfocusFxn)
    {
      // Only one tile can be focused at a time; a request while one is focused fails the check and
      // does nothing.
      if (!XDebug.Verify(!ModalStates.Instance.IsActive(ModalState.DailyMissionFocused)))
      {
        return;
      }
      // Clearing this state later, from a background click, Show, Hide or OnDisable, calls
      // onDailyMissionFocusedCleared, which unfocuses the tile.
      ModalStates.Instance.Set(ModalState.DailyMissionFocused, null, onDailyMissionFocusedCleared);
      focusTile(newFocusTile, newUnfocusFxn);
    }

    private void focusTile(GameObject newFocusTile, Action newUnfocusFxn)
    {
      // Repeating the current target returns early, so the previous tile's unfocus callback
      // doesn't run twice.
      if (focusedTile == newFocusTile)
      {
        return;
      }
      if (unfocusFxn is not null)
      {
        unfocusFxn();
      }
      focusedTile = newFocusTile;
      unfocusFxn = newUnfocusFxn;
      // With a focused tile, every other child of the tile parent is hidden; with null, all
      // children are shown again.
      for (int i = 0; i < DailyMissionParent.childCount; ++i)
      {
        var child = DailyMissionParent.GetChild(i).gameObject;
        child.gameObject.SetActive(focusedTile == null || child == focusedTile);
      }
      // Centers the scroll view on the remaining tile.
      ScrollRect.horizontalNormalizedPosition = .5f;
    }

    private void Update()
    {
      RewardsRefreshTimeText.text = Localization.GetCountdownTimer("RewardsRefresh", NextRewardsRefreshCountDown);
      // The span is five seconds: a request is sent only when the stored request time is more than
      // five seconds old.
      var tenSeconds = TimeSpan.FromSeconds(5); // server updates mission data every ten seconds, just request more often than that
      var dailyMissionCollection = GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
      if (dailyMissionCollection == null)
      {
        return;
      }
      // A refresh is requested when any mission has an invalid Guid, the collection was last
      // refreshed before the current rewards day began, and the throttle time has passed. Storing
      // Now afterwards holds requests to about one per five seconds while those conditions last.
      if (dailyMissionCollection.DailyMissions.Count(dm => !dm.Guid.IsValid) > 0
        && dailyMissionCollection.LastDailyMissionsRefresh < LastRewardsRefreshServerTime
        && nextDailyMissionRequestTime < System.DateTime.Now - tenSeconds)
      {
        SDailyMissionCollection.RefreshDailyMissions();
        nextDailyMissionRequestTime = System.DateTime.Now;
      }

      // Every tile's reroll button follows the collection's single availability check.
      var rerollAvailable = GlobalSingleton<ClientController>.Instance.DailyMissionCollection.IsRerollAvailable(GlobalSingleton<ClientController>.Instance.GameSettings, GlobalSingleton<ClientController>.Instance.ServerTimeUtc);
      foreach (var dailyMission in DailyAndBreadcrumbMissions)
      {
        dailyMission.RerollButton.interactable = rerollAvailable;
      }
    }

    /// <summary>
    /// A panel that is fading out already has IsOn false, so it counts as inactive while still
    /// visible.
    /// </summary>
    public bool IsActive()
    {
      if (!gameObject.activeSelf)
      {
        return false;
      }

      if (!CanvasGroupLerpToggle.IsOn)
      {
        return false;
      }

      return true;
    }

    private void onPlayerDataLoaded(NetMessage unused)
    {
      Reinitialize();
    }

    private DateTime nextDailyMissionRequestTime = DateTime.MinValue;

    /// <summary>
    /// Only the end of a fade-out closes the panel; the end of a fade-in is ignored.
    /// </summary>
    private void onClosed(object sender, LerpCompleteArgs args)
    {
      if (args.IsOn == false)
      {
        Closed?.Invoke(this, EventArgs.Empty);

        setActive(false);
      }
    }

    /// <summary>
    /// Yields the daily tiles first, then the breadcrumbs, lazily, so neither list should change
    /// while this is enumerated.
    /// </summary>
    public IEnumerable<DailyMission> DailyAndBreadcrumbMissions
    {
      get
      {
        foreach (var dailyMission in DailyMissions)
        {
          yield return dailyMission;
        }
        foreach (var dailyMission in BreadcrumbMissions)
        {
          yield return dailyMission;
        }
      }
    }

    /// <summary>
    /// The null checks stop a tile that is initialized again, by Reinitialize or after a reroll,
    /// from getting a second handler.
    /// </summary>
    private void addHandlers(DailyMission dailyMission)
    {
      if (dailyMission.ClaimClicked is null)
      {
        dailyMission.ClaimClicked += onClaimClicked;
      }
      if (dailyMission.RerollClicked is null)
      {
        dailyMission.RerollClicked += onRerollClicked;
      }
    }
    private void removeHandlers(DailyMission dailyMission)
    {
      dailyMission.ClaimClicked -= onClaimClicked;
      dailyMission.RerollClicked -= onRerollClicked;
    }

    private void onRerollClicked(object untypedDailyMission, EventArgs unused)
    {
      var dailyMission = untypedDailyMission as DailyMission;
      if (XDebug.Verify(dailyMission != null, "Failed to cast {0} as DailyMission", untypedDailyMission))
      {
        showRerollConfirmation(dailyMission);
      }
    }

    private void onClaimClicked(object untypedDailyMission, EventArgs unused)
    {
      var dailyMission = untypedDailyMission as DailyMission;
      if (XDebug.Verify(dailyMission != null, "Failed to cast {0} as daily mission", untypedDailyMission))
      {
        claim(dailyMission);
      }
    }

    private void initializePanel(DailyMission dailyMission, CDailyMission missionState)
    {
      addHandlers(dailyMission);
      dailyMission.Initialize(missionState);
    }

    /// <summary>
    /// The confirmation opens under the main menu's load-in parent when there is one, and otherwise
    /// beside this panel. It receives this panel and the tile.
    /// </summary>
    private void showRerollConfirmation(DailyMission dailyMission)
    {
      var parent = transform.parent;
      if (SceneSingleton<MainMenu2>.IsInstantiated)
      {
        parent = SceneSingleton<MainMenu2>.Instance.LoadInPanelParent;
      }

      var confirmation = GameObject.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionRerollConfirmation, parent, false);
      confirmation.Initialize(this, dailyMission);
    }

    /// <summary>
    /// On success, the same tile is refilled with the state whose Guid the response names, and the
    /// current checksum is recorded as viewed.
    /// </summary>
    public void Reroll(DailyMission dailyMission)
    {
      GlobalSingleton<ClientController>.Instance.DailyMissionReroll(dailyMission.Guid, (NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext) =>
      {
        switch (untypedMessage)
        {
          case DailyMissionRerollResponse_FeCl rerollResponse:
            {
              var dailyMissionCollection = GlobalSingleton<ClientController>.Instance.DailyMissionCollection;
              if (XDebug.Verify(dailyMissionCollection != null))
              {
                var dailyMissionState = dailyMissionCollection.Get(rerollResponse.Mission.Guid);
                if (XDebug.Verify(dailyMission != null && dailyMissionState != null))
                {
                  initializePanel(dailyMission, dailyMissionState);
                }

                updateLastViewedChecksum();
              }
            }
            break;
          case ErrorMessage errorMessage:
            {
              // Error replies show the server's error in a dialog.
              GameDialog.Show(errorMessage.Error, Localization.Get("OK"));
            }
            break;
          default:
            {
              XDebug.Verify(false, "Unhandled reroll response: {0}", untypedMessage);
              GameDialog.Show("InternalError", Localization.Get("OK"));
            }
            break;
        }
      });
    }

    /// <summary>
    /// Gold rewards pass through the coin-limit warning first; the server claim is sent only if the
    /// player continues.
    /// </summary>
    private void claim(DailyMission dailyMission)
    {
      if (!XDebug.Verify(dailyMission != null))
      {
        return;
      }

      // IsClaiming stays true until the warning is declined or a server response of any kind
      // arrives.
      dailyMission.IsClaiming = true;

      // The warning gets the reward's gold, or 0 when the tile has no data, and calls back with
      // whether to go ahead.
      CoinLimitWarning.ShowIfNeeded(dailyMission.Data?.RewardGold ?? 0, SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent, (continueAnyway) =>
      {
        if (continueAnyway)
        {
          // Disables the gold counter's animation until onClaimFxContact or OnDisable re-enables
          // it with this token.
          animatedNumberCounterToken = SceneSingleton<TopBar>.Instance.GoldCounter.DisableAnimation();

          GlobalSingleton<ClientController>.Instance.ClaimDailyMissionReward(dailyMission.Guid, this, (NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext) =>
          {
            switch (untypedMessage)
            {
              case DailyMissionClaimResponse_FeCl claimResponse:
                {
                  if (!XDebug.Verify(dailyMission != null))
                  {
                    return;
                  }

                  // If a breadcrumb tile now has an invalid Guid, it is animated away; otherwise
                  // the claimed tile is redrawn.
                  if (!RemoveCompletedBreadCrumbMission())
                  {
                    dailyMission.UpdateDisplay();
                  }

                  // With no effect prefab the delay stays 0, so the gold counter is re-enabled
                  // right away.
                  var claimAnimLen = 0f;
                  var dailyMissionClaimFxPrefab = GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionReward;
                  if (dailyMissionClaimFxPrefab != null)
                  {
                    var fxParams = new FxParams(new FxEntity(dailyMission.GoldIcon));
                    claimAnimLen = FxRoot.PlayFromPrefab(dailyMissionClaimFxPrefab, fxParams).ContactTime;
                  }
                  else
                  {
                    XDebug.LogWarning("GameDatabase.DailyMissionReward is null.");
                  }

                  updateLastViewedChecksum();

                  this.DoAfterDelay(claimAnimLen, onClaimFxContact);
                }
                break;
              case ErrorMessage errorMessage:
                {
                  // The error is marked handled here and shown to the player as a localized
                  // dialog.
                  callbackContext.MarkMessageHandled();

                  GameDialog.ShowOk(Localization.Get(errorMessage.Error));
                }
                break;
              default:
                {
                  GameDialog.ShowOk(Localization.Get("InternalError"));
                  XDebug.LogError("Unhandled claim response: {0}", untypedMessage);
                }
                break;
            }
            dailyMission.IsClaiming = false;
          });
        }
        else
        {
          dailyMission.IsClaiming = false;
        }
      });
    }

    private void onClaimFxContact()
    {
      SceneSingleton<TopBar>.Instance.GoldCounter.ReenableAnimation(ref animatedNumberCounterToken);
    }

    /// <summary>
    /// Also updates the matching tile on the rewards screen when a RewardsController is in the
    /// scene.
    /// </summary>
    public void UpdateProgress(GUID guid)
    {
      updateProgress(guid, DailyAndBreadcrumbMissions);

      var rewardsController = SceneSingleton<RewardsController>.Instance;
      if (rewardsController.ExistsInScene())
      {
        updateProgress(guid, rewardsController.DailyMissions);
      }
    }

    /// <summary>
    /// Stops at the first tile whose Guid matches; a null sequence does nothing.
    /// </summary>
    private static void updateProgress(GUID guid, IEnumerable<DailyMission> dailyMissions)
    {
      if (dailyMissions is not null)
      {
        foreach (var dailyMission in dailyMissions)
        {
          if (dailyMission.Guid == guid)
          {
            dailyMission.UpdateProgress();

            break;
          }
        }
      }
    }

    /// <summary>
    /// Returns right after Remove, which removes at most one tile and ends the foreach before it
    /// continues over the changed list.
    /// </summary>
    public bool RemoveCompletedBreadCrumbMission()
    {
      foreach (var dailyMission in BreadcrumbMissions)
      {
        if (dailyMission.Guid == GUID.Invalid)
        {
          removeHandlers(dailyMission);
          dailyMission.AnimateDestroy();
          BreadcrumbMissions.Remove(dailyMission);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Adds one breadcrumb tile at slot two for a mission already in the collection.
    /// </summary>
    public void AddBreadcrumbMission(GUID guid)
    {
      var missionState = GlobalSingleton<ClientController>.Instance.DailyMissionCollection.Get(guid);
      if (XDebug.Verify(missionState is not null))
      {
        var dailyMission = GameObject.Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
        dailyMission.transform.SetSiblingIndex(dailyMissionsIndex);
        BreadcrumbMissions.Add(dailyMission);
        initializePanel(dailyMission, missionState);
      }

      // The checksum is updated even when the mission state can't be found.
      updateLastViewedChecksum();
    }

    /// <summary>
    /// Records the client's current missions checksum as the last one viewed.
    /// </summary>
    private void updateLastViewedChecksum()
    {
      GlobalSingleton<ClientController>.Instance.LastViewedDailyMissions = GlobalSingleton<ClientController>.Instance.CurrentDailyMissionsChecksum;
    }

    private void onClickAchievements()
    {
      if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
      {
        SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Achievements);
      }
    }

    /// <summary>
    /// Opens the player's own profile details on the panel named by the string; the Maat handler
    /// below does the same with its own panel name.
    /// </summary>
    private void onClickLevelRewards()
    {
      if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
      {
        var data = new ShowPlayerProfileParams(GlobalSingleton<ClientController>.Instance.AccountId, true, "PlayerLevelPanel");
        SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, data);
      }
    }

    private void onClickMaatRewards()
    {
      if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
      {
        var data = new ShowPlayerProfileParams(GlobalSingleton<ClientController>.Instance.AccountId, true, "MaatPanel");
        SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, data);
      }
    }
  }
}
