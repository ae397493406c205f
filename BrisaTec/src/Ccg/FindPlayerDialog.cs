/*
 * Lets the user pick one player from a list drawn from the current source tab, then reports the
 * pick through the callback given to Init. Init must run first: it rebuilds the tabs, stores the
 * callback and optional selector, and sets the flag that lets OnEnable refresh. Search-field edits
 * go through refreshData, which skips repeated filter text and, for the All and Online tabs,
 * delays the server request with a coroutine; the other tabs filter local social data at once.
 * Results pass through updateData into pooled entry objects laid out by a fixed stride, and
 * onScroll deactivates rows outside the viewport. Entries call SelectPlayer, which sets whether
 * the select button is interactable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
  public class FindPlayerDialog : XPanel
  {
    /// <summary>
    /// Returning false drops the player from the list; when it returns true, interactable and
    /// statusText set how that row is drawn.
    /// </summary>
    public delegate bool PlayerSelectDelegate(NameIdPair player, out bool interactable, out string statusText);

    /// <summary>
    /// Row record built in updateData from each NameIdPair and passed to setPlayerEntry.
    /// </summary>
    private struct PlayerDesc
    {
      public PlayerDesc(DBID accountId, string name, bool interactable, string status)
      {
        AccountId = accountId;
        Name = name;
        Interactable = interactable;
        Status = status;
      }

      public DBID AccountId;
      public string Name;
      public bool Interactable;
      public string Status;
    }

    public enum FindPlayerSource
    {
      All,
      Online,
      Followers,
      Following,
      Favorite,
      Guild,
    }

    public Toggle TabPrefab;
    public RectTransform TabContainer;
    /// <summary>
    /// Gap added below each entry's own height; see getEntrySpacing.
    /// </summary>
    public float PlayerScrollEntrySpacing = 2.0f;
    public ScrollRect PlayerScroll;
    public ProxyInputField SearchInputField;
    public ProxyButton SelectButton;
    public FindPlayerEntry PlayerEntryPrefab;
    public TextMeshProUGUI TitleText;
    public Text StatusText;

    /// <summary>
    /// Optional; when null, every player is kept as interactable with an empty status.
    /// </summary>
    private PlayerSelectDelegate selectorFunc;
    private ToggleGroup tabsToggleGroup;
    private Action<NameIdPair> onSelect;
    /// <summary>
    /// Tab toggles made by addTab; Init destroys and clears them before building new ones.
    /// </summary>
    private List<Toggle> Tabs = new List<Toggle>();
    /// <summary>
    /// Vertical stride between rows, computed once in Awake and used both for row positions and for
    /// the visibility window in onScroll.
    /// </summary>
    private float entrySpacing;
    /// <summary>
    /// Index i of playerEntries shows playerData[i] while i is below playerData.Count; cached
    /// entries past that are left over and get hidden by onScroll.
    /// </summary>
    private List<PlayerDesc> playerData = new List<PlayerDesc>();
    private List<FindPlayerEntry> playerEntries = new List<FindPlayerEntry>();
    
    /// <summary>
    /// Result cap sent with each server search request.
    /// </summary>
    private const int maxResults = 20;

    /// <summary>
    /// Stride is the prefab's RectTransform height plus PlayerScrollEntrySpacing, e.g. 40 + 2 = 42;
    /// if the prefab or its rect is missing, only the spacing is used.
    /// </summary>
    private float getEntrySpacing()
    {
      float entrySpacing = PlayerScrollEntrySpacing;
      if (Verify(PlayerEntryPrefab != null))
      {
        RectTransform rectTransform = PlayerEntryPrefab.GetComponent<RectTransform>();
        if (Verify(rectTransform))
        {
          entrySpacing += rectTransform.rect.height;
        }
      }
      return entrySpacing;
    }

    protected override void Awake()
    {
      entrySpacing = getEntrySpacing();

      // Set up handlers.
      ProxyInputField.VerifySetEndEditHandler(SearchInputField, onFilterTextEndEdit);
      ProxyInputField.VerifySetValueChangedHandler(SearchInputField, onFilterTextValueChanged);

      if (Verify(TabContainer != null))
      {
        // The ToggleGroup is found on the container or a parent, so the tabs added later become
        // mutually exclusive.
        tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
      }
      if (Verify(PlayerScroll != null))
      {
        PlayerScroll.onValueChanged.AddListener(onScroll);
      }
    }

    private void setStatusText(string text)
    {
      if (Verify(StatusText != null))
      {
        StatusText.text = text;
      }
    }

    private void addTab(string tabName, FindPlayerSource source)
    {    
      // Each tab is a clone of TabPrefab under TabContainer, and every TextMeshPro label in it
      // gets the tab name.
      Toggle tab = Instantiate(TabPrefab, TabContainer);
      Tabs.Add(tab);
      TextMeshProUGUI[] labels = tab.GetComponentsInChildren<TextMeshProUGUI>();
      foreach (var label in labels)
      {
        label.text = tabName;
      }
      // The toggle value is ignored, so the source is applied on both on and off transitions.
      tab.onValueChanged.AddListener((value) => onTabValueChanged(source));
      if (Verify(tabsToggleGroup != null))
      {
        Toggle toggle = tab.GetComponent<Toggle>();
        if (Verify(toggle != null))
        {
          toggle.group = tabsToggleGroup;
        }
      }

      // Only the first tab added is turned on, so the first source passed to Init starts as the
      // active one.
      tab.isOn = Tabs.Count == 1;
    }

    private string getTabLabel(FindPlayerSource source)
    {
      switch (source)
      {
        case FindPlayerSource.All: return Localization.Get("FindPlayerTabAll");
        case FindPlayerSource.Online: return Localization.Get("FindPlayerTabOnline");
        case FindPlayerSource.Following: return Localization.Get("FindPlayerTabFollowing");
        case FindPlayerSource.Followers: return Localization.Get("FindPlayerTabFollowers");
        case FindPlayerSource.Favorite: return Localization.Get("FindPlayerTabFavorite");
        case FindPlayerSource.Guild: return Localization.Get("FindPlayerTabGuild");
      }

      // Enum values with no case fall back to this placeholder label.
      return "---";
    }

    /// <summary>
    /// Can be called again to reuse the dialog, since old tabs are destroyed first; the select
    /// button starts non-interactable until a row is picked.
    /// </summary>
    public void Init(string titleText, string buttonText, Action<NameIdPair> onSelect, IEnumerable<FindPlayerSource> availableSources, PlayerSelectDelegate selector = null)
    {
      if (Verify(TitleText != null))
      {
        TitleText.text = titleText;
      }

      for (int i=0; i<Tabs.Count; i++)
      {
        Toggle tab = Tabs[i];
        MonoBehaviourUtil.SafeDestroyGameObject(ref tab);
      }
      Tabs.Clear();

      if (Verify(SelectButton != null))
      {
        SelectButton.Text = buttonText;
      }

      selectorFunc = selector;
      this.onSelect = onSelect;
      ProxyButton.VerifySetButtonClickHandler(SelectButton, onSelectButton);
      ProxyButton.VerifySetButtonInteractable(SelectButton, false);
      setStatusText(Localization.Get("FindPlayerStatusIdle"));

      foreach (var source in availableSources)
      {
        addTab(getTabLabel(source), source);
      }

      // Until this is set, OnEnable skips refreshing, since no tabs or callbacks exist yet.
      initialized = true;
    }

    public override void Show(bool immediate = false)
    {
      base.Show(immediate);

      if (Verify(SearchInputField != null))
      {
        // Puts keyboard focus in the search field so typing goes straight into the filter.
        SearchInputField.Instance.Select();
      }
    }

    protected override void OnEnable()
    {
      base.OnEnable();
      
      if (initialized)
      {
        // forceRefresh clears lastFilterText so the list reloads even when the filter text is
        // unchanged.
        refreshData(forceRefresh: true, immediate: false);
      }
    }

    /// <summary>
    /// Row currently marked selected; null means nothing is selected and the select button is
    /// disabled.
    /// </summary>
    private FindPlayerEntry currentSelectedPlayer;

    public void SelectPlayer(DBID accountId)
    {
      if (currentSelectedPlayer != null)
      {
        currentSelectedPlayer.SetSelected(false);
      }

      // Searches every pooled entry by account id; updateData passes DBID.Invalid here to clear
      // the selection before rows are rebuilt.
      currentSelectedPlayer = playerEntries.Find((entry) => accountId == entry.AccountId);
      if (currentSelectedPlayer != null)
      {
        currentSelectedPlayer.SetSelected(true);
      }
      ProxyButton.VerifySetButtonInteractable(SelectButton, currentSelectedPlayer != null);
    }

    private void onSelectButton()
    {
      if (Verify(currentSelectedPlayer != null))
      {
        // Reports the selected row's id and name to the Init callback; the dialog itself is not
        // hidden here.
        onSelect?.Invoke(new NameIdPair(currentSelectedPlayer.AccountId, currentSelectedPlayer.Name));
      }
    }

    /// <summary>
    /// Lowercased so that "Bob" and "bob" count as the same filter in refreshData's repeat check; a
    /// missing field or blank text gives an empty string.
    /// </summary>
    private string getFilterText(ProxyInputField proxyInputField)
    {
      if (Verify(proxyInputField != null) && !string.IsNullOrEmpty(proxyInputField.Text))
      {
        return proxyInputField.Text.ToLowerInvariant();
      }
      
      return string.Empty;
    }

    /// <summary>
    /// Null or empty input empties the list; the selection is cleared first because rebuilt rows
    /// may show different players.
    /// </summary>
    private void updateData(List<NameIdPair> inData)
    {
      // Clear selection.
      SelectPlayer(DBID.Invalid);

      // Populate source list.
      if (inData != null && inData.Count > 0)
      {
        if (selectorFunc != null)
        {
          playerData.Clear();
          // The loop variable shadows the playerData field, so the field is reached through this.
          foreach (var playerData in inData)
          {
            // A false return from the selector leaves the player out of playerData entirely.
            if (selectorFunc.Invoke(playerData, out bool interactable, out string statusText))
            {
              this.playerData.Add(new PlayerDesc(playerData.AccountId, playerData.Name, interactable, statusText));
            }
          }
        }
        else
        {
          playerData.Clear();
          foreach (var playerData in inData)
          {
            this.playerData.Add(new PlayerDesc(playerData.AccountId, playerData.Name, interactable: true, status: string.Empty));
          }
        }
      }
      else
      {
        playerData.Clear();
      }

      // Update actual object views.
      updateData(PlayerScroll, PlayerEntryPrefab, playerData, playerEntries, setPlayerEntry);
    }

    private void setPlayerEntry(FindPlayerEntry playerEntry, PlayerDesc playerDesc, int index)
    {
      playerEntry.SetData(owner: this, playerDesc.AccountId, playerDesc.Name, playerDesc.Interactable, playerDesc.Status);
    }

    /// <summary>
    /// Generic pooled list: cached entries are reused in order, new ones are instantiated only when
    /// data outgrows the cache, rows stack downward at y = -index * entrySpacing, and content
    /// height is set to data.Count * entrySpacing (10 rows at 42 give 420).
    /// </summary>
    private void updateData<T, U>(
        ScrollRect scrollRect,
        T entryPrefab,
        List<U> data,
        List<T> entriesCache,
        Action<T, U, int> setData) where T : MonoBehaviour
    {
      if (!Verify(
        scrollRect != null &&
        entryPrefab != null &&
        data != null &&
        entriesCache != null &&
        setData != null))
      {
        return;
      }

      int dataIndex = 0;
      int cacheIndex = 0;

      // Update existing items.
      while (dataIndex < data.Count && cacheIndex < entriesCache.Count)
      {
        T instance = entriesCache[cacheIndex];
        setData(instance, data[dataIndex], dataIndex);
        // With a stride of 42, the row at index 3 sits at y = -126.
        setAnchoredPosition(instance.transform, -dataIndex * entrySpacing);

        dataIndex++;
        cacheIndex++;
      }

      // Instantiate new items if needed.
      while (dataIndex < data.Count)
      {
        // New rows are parented to the scroll content and kept in the cache for later reuse.
        T instance = Instantiate(entryPrefab, scrollRect.content);
        setData(instance, data[dataIndex], dataIndex);
        setAnchoredPosition(instance.transform, -dataIndex * entrySpacing);
        entriesCache.Add(instance);

        dataIndex++;
        cacheIndex++;
      }

      // Active set can only shrink. Set empty entriesCache entries to inactive.
      scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.Count * entrySpacing);

      // Prime onScroll to hide inactive entries.
      onScroll(scrollRect, entryPrefab, data, entriesCache, setData, Vector2.zero);
    }

    /// <summary>
    /// Scroll listener added in Awake; the delta is passed on, but culling reads the content
    /// position instead.
    /// </summary>
    private void onScroll(Vector2 delta)
    {
      onScroll(PlayerScroll, PlayerEntryPrefab, playerData, playerEntries, setPlayerEntry, delta);
    }

    /// <summary>
    /// Rows are activated only inside the visible window plus a margin, found from how far the
    /// content is scrolled (content anchoredPosition.y).
    /// </summary>
    private void onScroll<T, U>(
        ScrollRect scrollRect,
        T entryPrefab,
        List<U> data,
        List<T> entriesCache,
        Action<T, U, int> setData,
        Vector2 value) where T : MonoBehaviour
    {
      if (!Verify(
        scrollRect != null &&
        entryPrefab != null &&
        data != null &&
        entriesCache != null &&
        setData != null))
      {
        return;
      }

      {
        float viewportHeight = scrollRect.viewport.rect.height;
        // A zero-height viewport (layout not yet built) leaves every row's active state unchanged.
        if (viewportHeight <= 0.0f)
        {
          return;
        }

        int numEntries = data.Count;
        float scrollY = scrollRect.content.anchoredPosition.y;
        float y0 = scrollY;
        float y1 = scrollY + viewportHeight;

        // Example: stride 42, scrollY 100, viewport 300 gives first = 100/42 - 1 = 1 and last =
        // 400/42 + 2 = 11 (capped at numEntries - 1), so rows 1 to 11 are active.
        int firstVisibleIndex = XMath.Max(0, (int)(y0 / entrySpacing) - 1);
        // With no data this is -1, so every cached row is hidden; in general, leftover cache
        // entries past data.Count always fall outside the window.
        int lastVisibleIndex = XMath.Min(numEntries - 1, (int)(y1 / entrySpacing) + 2);

        for (int i = 0; i < entriesCache.Count; i++)
        {
          T instance = entriesCache[i];
          bool active = (i >= firstVisibleIndex && i <= lastVisibleIndex);
          // SetActive is called only when the state actually changes.
          if (instance.gameObject.activeSelf != active)
          {
            instance.gameObject.SetActive(active);
          }
        }
      }
    }

    private static void setAnchoredPosition(Transform transform, float y)
    {
      // Only the vertical position is set; x is pinned to 0.
      RectTransform rectTransform = transform.GetComponent<RectTransform>();
      if (Verify(rectTransform != null))
      {
        rectTransform.anchoredPosition = new Vector2(x: 0.0f, y: y);
      }
    }

    private void onFindPlayerResponse(NetMessage untypedResponse)
    {
      // Handler for the server search reply: results are copied, sorted by name and shown, with
      // the no-results text when nothing survives the selector.
      var socialFindPlayerResults = untypedResponse as SocialFindPlayerResults_FeCl;
      if (Verify(socialFindPlayerResults != null))
      {
        List<NameIdPair> entries = new List<NameIdPair>(socialFindPlayerResults.Results);
        entries.Sort((a, b) => a.Name.CompareTo(b.Name));
        updateData(entries);
        setStatusText(playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
      }
    }

    /// <summary>
    /// Records the filter as lastFilterText so a repeat with the same text is skipped, and does
    /// nothing when social data is unavailable. Server tabs clear the list and search only for
    /// non-empty text; local tabs filter and sort immediately.
    /// </summary>
    private void doRefreshData(string filterText)
    {
      lastFilterText = filterText;

      ClientSocial social = ClientController.Instance.Social;
      if (social != null)
      {
        switch (currentSource)
        {
          case FindPlayerSource.All:
            updateData(null);
            if (!string.IsNullOrEmpty(filterText))
            {
              setStatusText(Localization.Get("FindPlayerStatusPending"));
              // The returned ticket ties the server reply to this dialog's handler and goes out
              // inside the request.
              ulong ticket = ClientController.Instance.RegisterMessageHandler(this, (untypedResponse, _) => onFindPlayerResponse(untypedResponse));
              ClientController.Instance.Send(new SocialFindPlayer_ClFe(ticket, filterText, maxResults, false));
            }
            else
            {
              setStatusText(Localization.Get("FindPlayerStatusIdle"));
            }
            break;

          case FindPlayerSource.Online:
            updateData(null);
            if (!string.IsNullOrEmpty(filterText))
            {
              setStatusText(Localization.Get("FindPlayerStatusPending"));
                ulong ticket = ClientController.Instance.RegisterMessageHandler(this, (untypedResponse, _) => onFindPlayerResponse(untypedResponse));
              // The last request argument is true here and false in the All case; that flag is the
              // only difference between the two tabs.
              ClientController.Instance.Send(new SocialFindPlayer_ClFe(ticket, filterText, maxResults, true));
            }
            else
            {
              setStatusText(Localization.Get("FindPlayerStatusIdle"));
            }
            break;

          case FindPlayerSource.Followers:
            {
              List<ClientSocialFriend> followers = new List<ClientSocialFriend>();
              // Local filtering matches each name against the filter with
              // ClientSocial.DefaultNameFilter and orders by DefaultSortFriend.
              social.GetFollowersData(followers, (name) => ClientSocial.DefaultNameFilter(name, filterText), ClientSocial.DefaultSortFriend);
              List<NameIdPair> followersNameId = followers.ConvertAll<NameIdPair>((entry) => new NameIdPair(entry.AccountId, entry.Name));
              updateData(followersNameId);
              setStatusText(playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
            }
            break;
            
          case FindPlayerSource.Following:
            {
              List<ClientSocialFriend> friends = new List<ClientSocialFriend>();
              social.GetFollowingData(friends, (name) => ClientSocial.DefaultNameFilter(name, filterText), ClientSocial.DefaultSortFriend);
              List<NameIdPair> friendsNameId = friends.ConvertAll<NameIdPair>((entry) => new NameIdPair(entry.AccountId, entry.Name));
              updateData(friendsNameId);
              setStatusText(playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
            }
            break;

          case FindPlayerSource.Favorite:
            {
              List<ClientSocialFriend> friends = new List<ClientSocialFriend>();
              social.GetFollowingData(friends, (name) => ClientSocial.DefaultNameFilter(name, filterText), ClientSocial.DefaultSortFriend);
              List<NameIdPair> friendsNameId = new List<NameIdPair>();
              // Favorite reuses the following list, keeping only friends marked IsFavorite.
              foreach (var friend in friends)
              {
                if (friend.IsFavorite)
                {
                  friendsNameId.Add(new NameIdPair(friend.AccountId, friend.Name));
                }
              }
              updateData(friendsNameId);
              setStatusText(playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
            }
            break;

          case FindPlayerSource.Guild:
            {
              List<ClientSocialFriend> guildMembers = new List<ClientSocialFriend>();
              List<NameIdPair> guildMembersData = guildMembers.ConvertAll<NameIdPair>((entry) => new NameIdPair(entry.AccountId, entry.Name));
              updateData(guildMembersData);
              setStatusText(playerData.Count > 0 ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
            }
            break;
        }
      }
    }

    /// <summary>
    /// Set by the tab listener; it holds the enum default, All, until a tab changes it.
    /// </summary>
    private FindPlayerSource currentSource;

    private void onTabValueChanged(FindPlayerSource source)
    {
      currentSource = source;
      // While inactive, the refresh is left to OnEnable.
      if (isActiveAndEnabled)
      {
        refreshData(forceRefresh: true, immediate: false);
      }
    }

    /// <summary>
    /// Pending delayed search; it is stopped on every refreshData so only the latest text is sent.
    /// </summary>
    private Coroutine delayedRequestResults;

    private IEnumerator delayedRefreshData(string filterText)
    {
      // Typing again within this second restarts the wait, so a burst of keystrokes sends one
      // request.
      yield return new WaitForSeconds(1.0f);
      doRefreshData(filterText);
    }

    /// <summary>
    /// Filter used by the last refresh; null makes the next refresh run whatever the text.
    /// </summary>
    private string lastFilterText;
    private bool initialized;

    private void refreshData (bool forceRefresh, bool immediate)
    {
      if (forceRefresh)
      {
        lastFilterText = null;
      }

      // Don't spam refresh when gaining and losing focus.
      string filterText = getFilterText(SearchInputField);
      // Example: the field loses focus with text already searched, so end-edit arrives with the
      // same filter and nothing is re-requested.
      if (lastFilterText != null && lastFilterText.Equals(filterText))
      {
        return;
      }

      // Only delay unbounded requests. Filter driven requests are responsive.
      MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedRequestResults);
      // End-edit passes immediate, sending at once; keystrokes on the All or Online tab wait for
      // the coroutine, while local tabs refresh right away.
      if (!immediate && (currentSource == FindPlayerSource.All || currentSource == FindPlayerSource.Online))
      {
        updateData(null);
        if (!string.IsNullOrEmpty(filterText))
        {
          setStatusText(Localization.Get("FindPlayerStatusPending"));
          MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref delayedRequestResults, delayedRefreshData(filterText));
        }
        else
        {
          setStatusText(Localization.Get("FindPlayerStatusIdle"));
        }
      }
      else
      {
        doRefreshData(filterText);
      }
    }

    private void onFilterTextEndEdit(string filterText)
    {
      // Finishing the edit skips the one-second delay.
      refreshData(forceRefresh: false, immediate: true);
    }

    private void onFilterTextValueChanged(string filterText)
    {
      // Each keystroke goes through the delayed path.
      refreshData(forceRefresh: false, immediate: false);
    }
  }
}
