/*
 * Runs the scene's top bar: a nav button that is either Settings or Back, a localized title,
 * currency and booster counters, a bonus-pool bar, a battery indicator and a clock that ticks each
 * minute. Screens call the static Init, which activates the bar, wires the nav button and the
 * Escape callback, and shows or hides the currency panels. Showing the panels registers handlers
 * with ClientController for the inventory message and property changes. Hiding the panels or
 * destroying the bar unregisters those same handlers. Each counter jumps to the first value it
 * gets and animates toward later ones, and clicks on the panels lead to pack opening, the card
 * collection or the store.
 */
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
  public class TopBar : SceneSingleton<TopBar>
  {
    public RectTransform Background = null;
    public RectTransform SafeArea = null;
    public XButton SettingsButton = null;
    public XButton BackButton = null;
    public GameObject TitlePanel = null;
    public TypogenicText Title = null;
    public AnimatedNumberCounter BoosterCounter = null;
    public AnimatedNumberCounter EssenceCounter = null;
    public AnimatedNumberCounter GoldCounter = null;
    public AnimatedNumberCounter PremiumCounter = null;
    public GameObject BoosterIcon = null;
    public GameObject EssenceIcon = null;
    public GameObject GoldIcon = null;
    public GameObject PremiumIcon = null;
    public GameObject BoostersPanel = null;
    public GameObject EssencePanel = null;
    public GameObject GoldPanel = null;
    public GameObject PremiumPanel = null;
    public GameObject BonusPoolPanel = null;
    public GameObject BatteryIndicator = null;
    public BonusPoolProgressBar BonusPoolProgressBar = null;
    public Text ClockText = null;

    public CanvasGroup CanvasGroup = null;
    public float DefaultHeight = 38f;

    private bool showBatteryIndicator = false;
    /// <summary>
    /// Picks which of BackButton and SettingsButton is NavButton. TryPressBackButton acts only when
    /// this is Back.
    /// </summary>
    private NavButtonType navButtonType = NavButtonType.Settings;
    /// <summary>
    /// Stays false until the first init finishes, so that first call to ShowCurrencyPanel always
    /// runs its register-or-cleanup branch.
    /// </summary>
    private bool initialized = false;
    /// <summary>
    /// Replaced by each Init and called from Update when Escape is pressed.
    /// </summary>
    private Action onEscape = null;

    /// <summary>
    /// Each flag makes the first value a counter receives set DisplayValue directly, so the counter
    /// starts at that value instead of animating toward it. Later values only move TargetValue.
    /// </summary>
    private bool boostersInitialized = false;
    private bool essenceInitialized = false;
    private bool goldInitialized = false;
    private bool premiumInitialized = false;

    /// <summary>
    /// Show drives this toward 1 and Hide drives it toward 0.
    /// </summary>
    public LerpToggleBase LerpToggle = null;

    /// <summary>
    /// The CanvasGroup state also gates TryPressBackButton through Interactable.
    /// </summary>
    public void SetInteractable(bool value)
    {
      CanvasGroup.interactable = value;
    }

    public bool Interactable
    {
      get
      {
        return CanvasGroup.interactable;
      }
    }

    /// <summary>
    /// The clock coroutine is tied to this object and stops with it.
    /// </summary>
    public void Start()
    {
      ClientController.ApplicationInitialize();
      StartCoroutine(updateClock());
    }

    public void Show(bool immediate = false)
    {
      // If LerpToggle is missing, Verify fails and the bar stays as it is. When immediate is true,
      // it snaps without animation.
      if (XDebug.Verify(LerpToggle != null))
      {
        if (immediate)
        {
          LerpToggle.SnapTo(1f);
        }
        else
        {
          LerpToggle.LerpTo(1f);
        }
      }
    }

    public void Hide(bool immediate = false)
    {
      if (XDebug.Verify(LerpToggle != null))
      {
        if (immediate)
        {
          LerpToggle.SnapTo(0f);
        }
        else
        {
          LerpToggle.LerpTo(0f);
        }
      }
    }

    public void Update()
    {
      // The focus check keeps Escape presses from acting while the application is in the
      // background.
      if (Application.isFocused && Input.GetKeyDown(KeyCode.Escape))
      {
        onEscape?.Invoke();
      }
    }

    public override void OnDestroy()
    {
      // Handlers are removed before base teardown so ClientController stops calling into a
      // destroyed bar.
      CleanupHandlers();
      base.OnDestroy();
    }

    private void CleanupHandlers()
    {
      // During shutdown ClientController may already be gone, and then there is nothing to
      // unregister from.
      if (ClientController.IsInstantiated)
      {
        ClientController.Instance.MessageHandler.Unregister(EMessage.GetInventory, onInventoryRetrieved);
        ClientController.Instance.UnregisterPropertyChangeHandler(Property.Gold, onGoldChanged);
        ClientController.Instance.UnregisterPropertyChangeHandler(Property.Essence, onEssenceChanged);
        ClientController.Instance.UnregisterPropertyChangeHandler(Property.Mythril, onMythrilChanged);
        ClientController.Instance.UnregisterPropertyChangeHandler(Property.PveBonusEarnedToday, onPveBonusChanged);
        ClientController.Instance.UnregisterPropertyChangeHandler(Property.PvpBonusEarnedToday, onPvpBonusChanged);
        ClientController.Instance.UnregisterPropertyChangeHandler(Property.PersistentBonus, onPersistentBonusChanged);
      }
    }

    /// <summary>
    /// This is the static entry point for screens. If no TopBar instance exists, Verify fails and
    /// nothing is set up.
    /// </summary>
    public static void Init(string titleKey, bool showCurrencyPanel, NavButtonType navButtonType, UnityAction onNavButtonClick, Action onEscape)
    {
      if (XDebug.Verify(TopBar.IsInstantiated))
      {
        TopBar.Instance.init(titleKey, showCurrencyPanel, navButtonType, onNavButtonClick, onEscape);
      }
    }

    public static void SetNavButton(NavButtonType navButtonType, UnityAction onNavButtonClick)
    {
      if (XDebug.Verify(TopBar.IsInstantiated))
      {
        TopBar.Instance.setNavButton(navButtonType, onNavButtonClick);
      }
    }

    public static void SetNavButtonInteractable(bool value)
    {
      if (XDebug.Verify(TopBar.IsInstantiated))
      {
        TopBar.Instance.setNavButtonInteractable(value);
      }
    }

    public bool TryPressBackButton()
    {
      // The click is simulated with a null event. The method returns false when the bar isn't
      // interactable, the nav button is Settings, or BackButton is missing, so the caller can
      // handle the press itself.
      if (Interactable && (navButtonType == NavButtonType.Back) && (BackButton != null))
      {
        BackButton.OnPointerClick(null);
        return true;
      }

      return false;
    }

    /// <summary>
    /// This clicks whichever button NavButton currently picks, without checking interactable.
    /// </summary>
    public static void InvokeNavButton()
    {
      if (XDebug.Verify(TopBar.IsInstantiated))
      {
        TopBar.Instance.NavButton.OnPointerClick(null);
      }
    }

    /// <summary>
    /// If MainMenu2 is already in the scene, this switches it to the store. Otherwise it pushes
    /// MainMenu2 with "Store" and loads that scene. Nothing happens when the store menu isn't
    /// enabled.
    /// </summary>
    private void openStore()
    {
      if (MainMenu2.StoreMenuValidateEnabled())
      {
        if (MainMenu2.IsInstantiated)
        {
          MainMenu2.Instance.StoreMenuClick();
        }
        else
        {
          ClientController.Instance.PushScene("MainMenu2", "Store");
          ClientController.Instance.LoadLastScene();
        }
      }
    }

    public void OnClickBonusPool()
    {
      if (!ClientController.IsInstantiated)
        return;

      // The refresh time is computed from server UTC and then converted to local time. The "h:mm
      // tt" format shows it as, for example, 3:05 PM.
      DateTime currentTime = ClientController.Instance.ServerTimeUtc;
      DateTime lastRewardsRefreshTime = ClientController.Instance.GameSettings.GetLastRewardsRefreshTime(currentTime);
      DateTime localLastRewardTime = lastRewardsRefreshTime.ToLocalTime();

      GameDialog.ShowOk(
          Localization.GetFormatted("Hint_BonusPoolDetail",
              localLastRewardTime.ToString("h:mm tt"),
              ClientController.Instance.GameSettings.PveBonusPerDay,
              ClientController.Instance.GameSettings.PvpBonusPerDay), null);
    }

    public void OnClickPacks()
    {
      // With a non-empty inventory and pack opening not already open, the pack scene loads, but
      // only if its menu is enabled. Any other case opens the store.
      if (ClientController.Instance.HasInventory &&
        ClientController.Instance.Inventory.Count > 0 &&
        !ClientController.Instance.IsCurrentScene("PackOpening"))
      {
        if (MainMenu2.PacksMenuValidateEnabled())
        {
          ClientController.Instance.LoadScene("PackOpening");
        }
      }
      else
      {
        openStore();
      }
    }

    public void OnClickEssence()
    {
      // This doesn't reload the collection when the collection or deck editor is already showing.
      if (MainMenu2.CardsMenuValidateEnabled() &&
        !ClientController.Instance.IsCurrentScene("CardCollection") &&
        !ClientController.Instance.IsCurrentScene("DeckEditor"))
      {
        ClientController.Instance.ShowCardCollection();
      }
    }

    public void OnClickGold()
    {
      openStore();
    }

    public void OnClickMythril()
    {
      openStore();
    }

    private void init(string titleKey, bool showCurrencyPanel, NavButtonType navButtonType, UnityAction onNavButtonClick, Action onEscape)
    {
      // The object is activated first so its children can be set up.
      gameObject.SetActive(true);

      setNavButton(navButtonType, onNavButtonClick);
      setTitle(titleKey);
      // This call runs while initialized is still false on the first Init, which forces handler
      // registration or cleanup even if the panels already match the requested visibility.
      ShowCurrencyPanel(showCurrencyPanel);
      initBatteryIndicator();
      initialized = true;
      this.onEscape = onEscape;
    }

    private XButton NavButton
    {
      get
      {
        // Any value other than Back maps to SettingsButton.
        return (navButtonType == NavButtonType.Back) ? BackButton : SettingsButton;
      }
    }

    private void setNavButton(NavButtonType navButtonType, UnityAction onNavButtonClick)
    {
      if (XDebug.Verify(SettingsButton != null && BackButton != null))
      {
        // This must be stored before NavButton is read below, because NavButton depends on it.
        this.navButtonType = navButtonType;

        // reset the click event first in case it was set some other way
        SettingsButton.SetClickAction((UnityEngine.Events.UnityAction)null);
        BackButton.SetClickAction((UnityEngine.Events.UnityAction)null);

        // display the appropriate button
        BackButton.gameObject.SetActive(navButtonType == NavButtonType.Back);
        // A value that is neither Back nor Settings hides both buttons.
        SettingsButton.gameObject.SetActive(navButtonType == NavButtonType.Settings);

        // set the click event we want
        NavButton.SetClickAction(() =>
        {
          GlobalSingleton<AudioData>.Instance.UiBack?.Play2D();
          onNavButtonClick();
        });
      }
    }

    private void setNavButtonInteractable(bool value)
    {
      NavButton.interactable = value;
    }

    private void setTitle(string titleKey)
    {
      if (XDebug.Verify(Title != null))
      {
        // A null key hides the whole title panel. A non-null key only sets the text.
        if (titleKey == null)
        {
          if (XDebug.Verify(TitlePanel != null))
          {
            TitlePanel.gameObject.SetActive(false);
          }
        }
        else
        {
          Title.Text = Localization.Get(titleKey);
        }
      }
    }

    public void ShowCurrencyPanel(bool value)
    {
      // The branch runs only when visibility changes, judged by BoostersPanel, or before the first
      // init. Repeated calls with the same value don't register the handlers twice. If
      // BoostersPanel is null after init, the branch never runs.
      if (((BoostersPanel != null) && (BoostersPanel.gameObject.activeSelf != value)) ||
        !initialized)
      {
        if (value)
        {
          initCurrencyValues();
        }
        else
        {
          CleanupHandlers();
        }
      }

      // This is fixed at false, so BonusPoolPanel is hidden here and made non-interactable.
      bool showBonusPool = false;
      SetActiveIfNotNull(BonusPoolPanel, showBonusPool);
      SetActiveIfNotNull(BoostersPanel, value);
      SetActiveIfNotNull(EssencePanel, value);
      SetActiveIfNotNull(GoldPanel, value);
      SetActiveIfNotNull(PremiumPanel, value);

      Boolean enableBonusPool = showBonusPool;
      Boolean enableBoosters = true;
      Boolean enableEssence = true;
      Boolean enableGold = true;
      Boolean enablePremium = true;

      // During a draft, in a draft deck editor, or while a GameController exists, every currency
      // panel is made non-interactive.
      if (ClientController.Instance.IsCurrentScene("Draft") ||
        (DeckEditorUi.IsInstantiated && DeckEditorUi.Instance.IsDraft) ||
        GameController.IsInstantiated)
      {
        enableBoosters = false;
        enableEssence = false;
        enableGold = false;
        enablePremium = false;
      }

      // The essence panel opens the collection, so it is disabled where the collection or deck
      // editor is already open. For example, a non-draft DeckEditor leaves boosters, gold and
      // premium enabled and essence disabled.
      if (ClientController.Instance.IsCurrentScene("CardCollection") ||
        ClientController.Instance.IsCurrentScene("DeckEditor"))
      {
        enableEssence = false;
      }

      SetInteractableIfNotNull(BonusPoolPanel, enableBonusPool);
      SetInteractableIfNotNull(BoostersPanel, enableBoosters);
      SetInteractableIfNotNull(EssencePanel, enableEssence);
      SetInteractableIfNotNull(GoldPanel, enableGold);
      SetInteractableIfNotNull(PremiumPanel, enablePremium);
    }

    static void SetInteractableIfNotNull(GameObject gameObject, bool interactable)
    {
      if (gameObject != null)
      {
        // Only the first ProxyButton under the panel is changed. A panel without one is left
        // alone.
        ProxyButton proxyButton = gameObject.GetComponentInChildren<ProxyButton>();
        if (proxyButton != null)
        {
          ProxyButton.VerifySetButtonInteractable(proxyButton, interactable);
        }
      }
    }

    static void SetActiveIfNotNull(GameObject gameObject, bool isActive)
    {
      if (gameObject != null)
      {
        gameObject.SetActive(isActive);
      }
    }

    private void initBatteryIndicator()
    {
      if (XDebug.Verify(BatteryIndicator != null))
      {
        BatteryIndicator.SetActive(showBatteryIndicator);
      }
    }

    private void initCurrencyValues()
    {
      if (XDebug.Verify(BoosterCounter != null))
      {
        // The handler is registered before the request is sent so the reply is caught. A cached
        // inventory is applied at once instead.
        ClientController.Instance.MessageHandler.Register(EMessage.GetInventory, onInventoryRetrieved);

        if (ClientController.Instance.HasInventory)
        {
          onInventoryRetrieved(ClientController.Instance.Inventory);
        }
        else
        {
          ClientController.Instance.GetInventory(false);
        }
      }

      // Each property handler is registered only if its counter exists.
      if (XDebug.Verify(EssenceCounter != null))
      {
        ClientController.Instance.RegisterPropertyChangeHandler(Property.Essence, onEssenceChanged);
      }

      if (XDebug.Verify(GoldCounter != null))
      {
        ClientController.Instance.RegisterPropertyChangeHandler(Property.Gold, onGoldChanged);
      }

      if (XDebug.Verify(PremiumCounter != null))
      {
        ClientController.Instance.RegisterPropertyChangeHandler(Property.Mythril, onMythrilChanged);
      }

      if (XDebug.Verify(BonusPoolProgressBar != null))
      {
        ClientController.Instance.RegisterPropertyChangeHandler(Property.PveBonusEarnedToday, onPveBonusChanged);

        ClientController.Instance.RegisterPropertyChangeHandler(Property.PvpBonusEarnedToday, onPvpBonusChanged);

        ClientController.Instance.RegisterPropertyChangeHandler(Property.PersistentBonus, onPersistentBonusChanged);
      }
    }

    private void onGoldChanged(Property property, int value)
    {
      if (XDebug.Verify(GoldCounter != null))
      {
        if (!goldInitialized)
        {
          GoldCounter.DisplayValue = value;
          goldInitialized = true;
        }

        GoldCounter.TargetValue = value;
      }
    }

    private void onEssenceChanged(Property property, int value)
    {
      if (XDebug.Verify(EssenceCounter != null))
      {
        if (!essenceInitialized)
        {
          EssenceCounter.DisplayValue = value;
          essenceInitialized = true;
        }

        EssenceCounter.TargetValue = value;
      }
    }

    private void onMythrilChanged(Property property, int value)
    {
      if (XDebug.Verify(PremiumCounter != null))
      {
        if (!premiumInitialized)
        {
          PremiumCounter.DisplayValue = value;
          premiumInitialized = true;
        }

        PremiumCounter.TargetValue = value;
      }
    }

    private void onInventoryRetrieved(NetMessage untypedMessage)
    {
      // A reply of any other type fails Verify and is ignored.
      var message = untypedMessage as InventoryGetResponse_FeCl;
      if (XDebug.Verify(message != null))
      {
        onInventoryRetrieved(message.Inventory);
      }
    }

    private void onInventoryRetrieved(Inventory inventory)
    {
      // Replies that arrive once the bar is no longer in the scene are dropped.
      if (!this.ExistsInScene())
      {
        return;
      }

      if (XDebug.Verify(BoosterCounter != null) &&
        (inventory != null))
      {
        int boosters = 0;
        // This adds up the quantities of booster items only. For example, boosters of quantity 2
        // and 3 plus one non-booster item give 5.
        foreach (var item in inventory.Items)
        {
          if (Item.IsBooster(item.ItemTypeGuid))
          {
            boosters += item.Quantity;
          }
        }

        if (!boostersInitialized)
        {
          BoosterCounter.DisplayValue = boosters;
          boostersInitialized = true;
        }

        BoosterCounter.TargetValue = boosters;
      }
    }

    private void onPveBonusChanged(Property property, int value)
    {
      if (XDebug.Verify(BonusPoolProgressBar != null))
      {
        // The remaining PvE pool is the daily amount minus what was earned today, floored at 0.
        // For example, 300 per day with 120 earned gives 180, and 350 earned gives 0.
        int pveBonus = XMath.Max(ClientController.Instance.GameSettings.PveBonusPerDay - value, 0);
        BonusPoolProgressBar.PvePool = pveBonus;
      }
    }

    private void onPvpBonusChanged(Property property, int value)
    {
      if (XDebug.Verify(BonusPoolProgressBar != null))
      {
        // This uses the same rule as PvE, with the PvP daily amount.
        int pvpBonus = XMath.Max(ClientController.Instance.GameSettings.PvpBonusPerDay - value, 0);
        BonusPoolProgressBar.PvpPool = pvpBonus;
      }
    }

    private void onPersistentBonusChanged(Property property, int value)
    {
      if (XDebug.Verify(BonusPoolProgressBar != null))
      {
        // The persistent bonus is passed on unchanged.
        BonusPoolProgressBar.PersistentPool = value;
      }
    }

    private IEnumerator updateClock()
    {
      // Without a ClockText the coroutine ends at once.
      if (ClockText != null)
      {
        while (true)
        {
          ClockText.text = XTime.ShortLocalTimeString;

          DateTime currentTime = DateTime.Now;
          DateTime nextMinute = currentTime.AddMinutes(1);
          // This rounds down to the start of the next minute. For example, at 10:15:42.300 it adds
          // a minute to get 10:16:42.300, drops 42 s and then 300 ms to get 10:16:00.000, and
          // waits 17.7 s.
          nextMinute = nextMinute.AddSeconds(-nextMinute.Second);
          nextMinute = nextMinute.AddMilliseconds(-nextMinute.Millisecond);

          /** Wait until just after the start of the next minute. */
          yield return new WaitForSecondsRealtime(
              (float)((nextMinute - currentTime).TotalSeconds));
        }
      }
    }
  }
}
