/*
 * Shows the player's social lists (following, followers, blocked, plus a guild tab) as switchable
 * tabs, each backed by a scroll list that creates rows only for the visible window. Show keeps one
 * shared Instance: the first call instantiates it from the prefab and runs initialize, which
 * registers the tabs and defers scroll-listener hookup and first-tab selection to the next frame;
 * later calls reuse it and restore the saved tab through setup. Selecting a tab sets currentTab
 * and runs that tab's OnShow, which fetches filtered, sorted data from the client social service,
 * sizes the scroll content and lays out rows through onScroll. Clicking a player opens a context
 * menu built from the Can* checks, whose actions go to ClientSocialManager. Hide fades the panel
 * out, raising Closing before the fade and Closed once it finishes.
 */
namespace BrisaTec.Ccg
{
	using BrisaTec.Util;
	using System;
	using System.Collections.Generic;
	using TMPro;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.Events;
	using UnityEngine.UI;

	public class CommunityPanel : XPanel
	{
		/// <summary>
		/// Fade toggle for the whole panel; IsOn true fades in, false fades out, and IsActive
		/// treats the panel as hidden as soon as it is off.
		/// </summary>
		public LerpToggleBase CanvasGroupLerpToggle;
		public RectTransform TabContainer;
		public XToggle FollowingButton;
		public XToggle FollowersButton;
		public XToggle BlockingButton;
		public XToggle GuildButton;

		public XPanel FollowingPanel;
		public XPanel FollowersPanel;
		public XPanel BlockingPanel;
		public XPanel GuildPanel;

		public ScrollRect FollowingScroll;
		public ScrollRect FollowersScroll;
		public ScrollRect BlockingScroll;
		public ScrollRect GuildScroll;

		public ProxyInputField FollowingFilterInputField;
		public ProxyInputField FollowersFilterInputField;
		public ProxyInputField BlockingFilterInputField;
		public ProxyButton FollowingFindPlayerButton;
		public ProxyButton BlockingFindPlayerButton;

		public FindPlayerDialog FindPlayerDialogPrefab;
		public CommunityFriendEntry FriendEntryPrefab;
		public CommunityRelationEntry RelationEntryPrefab;
		public Sprite FavoriteOff;
		public Sprite FavoriteOn;
		public SocialContextMenu ContextMenu;

		/// <summary>
		/// Height in pixels of one row; content height is count * EntrySpacing and row i sits at y
		/// = -i * EntrySpacing, so 10 rows give 340 pixels of content.
		/// </summary>
		public float EntrySpacing = 34.0f;

		/// <summary>
		/// The single shared panel created by Show; a second Show reuses it rather than
		/// instantiating again.
		/// </summary>
		public static CommunityPanel Instance;
		public event EventHandler Closing;
		public event EventHandler Closed;

		/// <summary>
		/// Ties a tab's toggle, panel and scroll view to its callbacks: OnShow runs when the panel
		/// goes from hidden to shown, UpdateData runs from the public UpdateData.
		/// </summary>
		class TabData
		{
			public XToggle Button;
			public XPanel Panel;
			public ScrollRect Scroll;
			public Action OnShow;
			public Action UpdateData;
		}
		/// <summary>
		/// Kept in addTab order; the position in this list is the tab index stored in and read from
		/// CommunityPanelParams.
		/// </summary>
		List<TabData> tabs = new List<TabData>();
		/// <summary>
		/// Panel of the selected tab; updateData and onScroll return early for any other panel, so
		/// only the visible list is fetched and laid out.
		/// </summary>
		XPanel currentTab;
		/// <summary>
		/// Pending vertical normalized scroll position; the first updateData that gets past its
		/// checks applies it and sets it to -1, meaning nothing is pending.
		/// </summary>
		float currentScroll = 1.0f;

		/// <summary>
		/// Each data list is refilled in place by its get*Data method; each entries list is a pool
		/// of row objects reused by onScroll, where pool slot j shows data row personIndexBegin +
		/// j.
		/// </summary>
		List<ClientSocialFriend> followingData = new List<ClientSocialFriend>();
		List<CommunityFriendEntry> followingEntries = new List<CommunityFriendEntry>();
		List<ClientSocialFriend> followersData = new List<ClientSocialFriend>();
		List<CommunityFriendEntry> followersEntries = new List<CommunityFriendEntry>();
		List<ClientSocialRelation> blockingData = new List<ClientSocialRelation>();
		List<CommunityRelationEntry> blockingEntries = new List<CommunityRelationEntry>();

		/// <summary>
		/// Lower-cased filter text, so the name filter compares against a lower-case string; empty
		/// when the field is blank.
		/// </summary>
		string FollowingFilterText
		{
			get
			{
				return getFilterText(FollowingFilterInputField);
			}
		}

		string FollowersFilterText
		{
			get
			{
				return getFilterText(FollowersFilterInputField);
			}
		}

		string BlockingFilterText
		{
			get
			{
				return getFilterText(BlockingFilterInputField);
			}
		}

		/// <summary>
		/// Taken from TabContainer's parent chain in Awake; addTab puts every tab toggle into it so
		/// only one tab is on at a time.
		/// </summary>
		ToggleGroup tabsToggleGroup;

		/// <summary>
		/// Handle passed by reference to SafeDoNextFrame for the deferred scroll-rect setup.
		/// </summary>
		Coroutine delayedInitialize;

		/// <summary>
		/// Set by Show and consumed by setup, which clears it so the saved tab is restored only
		/// once per Show.
		/// </summary>
		CommunityPanelParams panelParams;

		/// <summary>
		/// Created on first use of each find-player button and reused on later clicks.
		/// </summary>
		FindPlayerDialog findPlayerDialogFollow;
		FindPlayerDialog findPlayerDialogBlock;

		// INIT
		protected override void Awake()
		{
			// Typing in a filter refetches that list; the refetch does nothing unless its tab is
			// the current one.
			ProxyInputField.VerifySetValueChangedHandler(FollowingFilterInputField, delegate(string filterText) {
				updateFollowingData();
			});
			ProxyInputField.VerifySetValueChangedHandler(FollowersFilterInputField, delegate(string filterText) {
				updateFollowersData();
			});
			ProxyInputField.VerifySetValueChangedHandler(BlockingFilterInputField, delegate(string filterText) {
				updateBlockingData();
			});

			// Show activates the instance before calling initialize, so this lookup has run by the
			// time addTab needs the toggle group.
			if (XDebug.Verify(TabContainer != null))
			{
				tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
			}
		}

		public static bool IsInstantiated
		{
			get
			{
				return Instance != null;
			}
		}

		/// <summary>
		/// Returns null only when there is no live instance and the prefab is null; otherwise
		/// returns the instance, faded in. A new instance picks up panelParams later when Start
		/// calls setup, while a reused one applies them at once.
		/// </summary>
		public static CommunityPanel Show(CommunityPanel prefab, Transform parent, CommunityPanelParams panelParams)
		{
			if (!Instance.ExistsInScene())
			{
				if (!XDebug.Verify(prefab != null))
				{
					return null;
				}

				Instance = UnityEngine.Object.Instantiate(prefab, parent, false);
				Instance.panelParams = panelParams;
				Instance.SetActive(true);
				Instance.initialize();

				if (XDebug.Verify(Instance.CanvasGroupLerpToggle != null))
				{
					Instance.CanvasGroupLerpToggle.IsOn = true;
				}

				return Instance;
			}

			Instance.panelParams = panelParams;
			Instance.SetActive(true);
			Instance.setup();
			Instance.CanvasGroupLerpToggle.IsOn = true;
			return Instance;
		}

		/// <summary>
		/// On a new instance Start runs after Show has stored panelParams, so setup can select the
		/// requested tab.
		/// </summary>
		protected override void Start()
		{
			base.Start();

			setup();
		}

		// GET
		public CommunityPanelParams GetPanelParams()
		{
			float currentScroll = 0.0f;
			TabData tabData = getTabData(currentTab);
			if (tabData != null && tabData.Scroll != null)
			{
				currentScroll = tabData.Scroll.verticalNormalizedPosition;
			}

			return new CommunityPanelParams(tabIndex, currentScroll);
		}

		// HIDE
		public override void Hide(bool immediate = false)
		{
			// Any find-player dialog this panel opened is closed first, whether or not the panel
			// is visible.
			ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

			// Already hidden or fading out: no events are raised, and an immediate hide only
			// finishes the running fade by snapping it to 0.
			if (!IsActive())
			{
				if (immediate && !CanvasGroupLerpToggle.IsLerpComplete)
				{
					CanvasGroupLerpToggle.SnapTo(0.0f);
				}
				return;
			}
			// Closing is raised before the fade starts, while the panel still reports itself
			// active.
			if (Closing != null)
			{
				Closing(this, EventArgs.Empty);
			}

			if (!immediate)
			{
				CanvasGroupLerpToggle.IsOn = false;
			}
			else
			{
				CanvasGroupLerpToggle.SnapTo(0.0f);
			}

			// Setup anonymous handler for completion of the hide action; we remove this afterward (it fires once per call to Hide)
			EventHandler<LerpCompleteArgs> closedHandler = null;
			closedHandler = delegate(object sender, LerpCompleteArgs args)
			{
				if (!args.IsOn)
				{
					CanvasGroupLerpToggle.OnLerpComplete -= closedHandler;
					closedHandler = null;
					if (Closed != null)
					{
						Closed(this, EventArgs.Empty);
					}
				}
			};

			// Raise Closed once after the hide action has completed
			CanvasGroupLerpToggle.AddOnCompleteHandlerAndCallIfComplete(closedHandler);
		}

		// INITIALIZE
		void initialize()
		{
			// Tab order, and so the tab indices, is Following 0, Followers 1, Blocked 2, Guild 3;
			// setup clamps a saved index into this range.
			addTab("Social_Following", FollowingButton, FollowingPanel, FollowingScroll, onShowFollowingPanel, updateFollowingData);
			addTab("Social_Followers", FollowersButton, FollowersPanel, FollowersScroll, onShowFollowersPanel, updateFollowersData);
			addTab("Social_Blocked", BlockingButton, BlockingPanel, BlockingScroll, onShowBlockingPanel, updateBlockingData);
			addTab("Social_Guild", GuildButton, GuildPanel, GuildScroll, onShowGuildPanel, updateGuildData);

			// The guild tab is listed but cannot be selected, and its show and update callbacks
			// are empty.
			GuildButton.interactable = false;

			ProxyButton.VerifySetButtonClickHandler(FollowingFindPlayerButton, onClickFindPlayerFollow);
			ProxyButton.VerifySetButtonClickHandler(BlockingFindPlayerButton, onClickFindPlayerBlock);

			// Scroll listeners are attached one frame later, and that deferred step also selects
			// the first tab.
			this.SafeDoNextFrame(ref delayedInitialize, delayedInitializeScrollRect);
		}

		void setup()
		{
			if (panelParams != null)
			{
				// Out-of-range saved tabs are clamped, for example 7 with four tabs becomes 3 and
				// -1 becomes 0; the tab switch is immediate, without animation.
				int tabIndex = XMath.Clamp(panelParams.Tab, 0, tabs.Count - 1);
				setTab(tabs[tabIndex], true);
				panelParams = null;
			}
		}

		void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}

		// ACTIVE
		public override bool IsActive()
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

		/// <summary>
		/// Row check for the follow dialog: a row is interactable only when CanFollow passes, and
		/// its status text gives the reason, with blocking taking precedence over already
		/// following. The method always returns true.
		/// </summary>
		bool findPlayerSelectFollow(NameIdPair player, out bool interactable, out string statusText)
		{
			interactable = CanFollow(player.AccountId);

			if (GlobalSingleton<ClientController>.Instance.Social.IsBlocking(player.AccountId))
			{
				statusText = Localization.Get("SocialError_Blocking");
			}
			else if (GlobalSingleton<ClientController>.Instance.Social.IsFollowing(player.AccountId))
			{
				statusText = Localization.Get("SocialError_AlreadyFollowing");
			}
			else
			{
				statusText = string.Empty;
			}

			return true;
		}

		void onClickFindPlayerFollow()
		{
			// Closes any open find-player dialog first, so only one is registered at a time.
			ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

			if (!XDebug.Verify(IsInstantiated))
			{
				return;
			}
			if (!XDebug.Verify(SceneSingleton<OverlayCamera>.IsInstantiated))
			{
				return;
			}
			if (!XDebug.Verify(SceneSingleton<OverlayCamera>.Instance.Canvas != null))
			{
				return;
			}

			// The dialog is parented to the overlay canvas and initialized once with its title,
			// action label, selection callback, the All and Online sources, and the row check
			// above.
			if (findPlayerDialogFollow == null)
			{
				Transform parent = SceneSingleton<OverlayCamera>.Instance.Canvas.transform;
				findPlayerDialogFollow = UnityEngine.Object.Instantiate(FindPlayerDialogPrefab, parent, false);
				findPlayerDialogFollow.Init(Localization.Get("FindPlayerDialog_Title"), Localization.Get("ContextMenu_Follow"), onFindPlayerSelectFollow,
					new List<FindPlayerDialog.FindPlayerSource>() { FindPlayerDialog.FindPlayerSource.All, FindPlayerDialog.FindPlayerSource.Online }, findPlayerSelectFollow);
			}
			findPlayerDialogFollow.Show();
			// Registering the modal with a hide delegate lets a later Clear of this state close
			// the dialog.
			ModalStates.Instance.Set(ModalState.FindPlayerDialog, this, delegate () { findPlayerDialogFollow.Hide(); } );
		}

		void onFindPlayerSelectFollow(NameIdPair nameId)
		{
			// Picking a player closes the dialog, then sends Follow directly through
			// onClickContextSocialAction.
			ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
			onClickContextSocialAction(nameId.AccountId, SocialAction.Follow);
		}

		/// <summary>
		/// Row check for the block dialog: rows are interactable only when CanBlock passes, and
		/// already-blocked players show a status message.
		/// </summary>
		bool findPlayerSelectBlock(NameIdPair player, out bool interactable, out string statusText)
		{
			interactable = CanBlock(player.AccountId);

			if (GlobalSingleton<ClientController>.Instance.Social.IsBlocking(player.AccountId))
			{
				statusText = Localization.Get("SocialError_AlreadyBlocking");
			}
			else
			{
				statusText = string.Empty;
			}

			return true;
		}

		void onClickFindPlayerBlock()
		{
			ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

			if (!XDebug.Verify(IsInstantiated))
			{
				return;
			}
			if (!XDebug.Verify(SceneSingleton<OverlayCamera>.IsInstantiated))
			{
				return;
			}
			if (!XDebug.Verify(SceneSingleton<OverlayCamera>.Instance.Canvas != null))
			{
				return;
			}

			if (findPlayerDialogBlock == null)
			{
				Transform parent = SceneSingleton<OverlayCamera>.Instance.Canvas.transform;
				findPlayerDialogBlock = UnityEngine.Object.Instantiate(FindPlayerDialogPrefab, parent, false);
				findPlayerDialogBlock.Init(Localization.Get("FindPlayerDialog_Title"), Localization.Get("ContextMenu_Block"), onFindPlayerSelectBlock,
					new List<FindPlayerDialog.FindPlayerSource>() { FindPlayerDialog.FindPlayerSource.All, FindPlayerDialog.FindPlayerSource.Online }, findPlayerSelectBlock);
			}

			findPlayerDialogBlock.Show();
			ModalStates.Instance.Set(ModalState.FindPlayerDialog, this, delegate () { findPlayerDialogBlock.Hide(); } );
		}

		/// <summary>
		/// Unlike the context menu's Block, which goes through ConfirmBlock, a selection here sends
		/// Block without a confirmation step.
		/// </summary>
		void onFindPlayerSelectBlock(NameIdPair nameId)
		{
			ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
			onClickContextSocialAction(nameId.AccountId, SocialAction.Block);
		}

		// UPDATE DATA
		void onShowFollowingPanel()
		{
			// Only the following list is drawn with its favorite control enabled, through canFav
			// true.
			onShowPanel(FollowingPanel, FollowingScroll, true, FriendEntryPrefab, followingData, followingEntries, getFollowingData, setFriendEntry);
		}

		void onShowFollowersPanel()
		{
			onShowPanel(FollowersPanel, FollowersScroll, false, FriendEntryPrefab, followersData, followersEntries, getFollowersData, setFriendEntry);
		}

		void onShowBlockingPanel()
		{
			onShowPanel(BlockingPanel, BlockingScroll, false, RelationEntryPrefab, blockingData, blockingEntries, getBlockingData, setRelationEntry);
		}

		void onShowGuildPanel()
		{
		}

		void onShowPanel<T, U>(XPanel panel, ScrollRect scrollRect, bool canFav, T entryPrefab, List<U> data, List<T> entriesCache, Action<List<U>> getData, Action<T, U, int, bool> setData) where T : MonoBehaviour
		{
			updateData(panel, scrollRect, canFav, entryPrefab, data, entriesCache, getData, setData);
		}

		/// <summary>
		/// Refetches one list and lays it out; the update*Data and onShow* methods reach this
		/// through onShowPanel.
		/// </summary>
		void updateData<T, U>(XPanel panel, ScrollRect scrollRect, bool canFav, T entryPrefab, List<U> data, List<T> entriesCache, Action<List<U>> getData, Action<T, U, int, bool> setData) where T : MonoBehaviour
		{
			if (!XDebug.Verify(panel != null && scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
			{
				return;
			}

			// With no viewport height, no rows can be placed, so the call returns without
			// fetching.
			if (scrollRect.viewport.rect.height <= 0.0f)
			{
				return;
			}

			if (currentTab != panel)
			{
				return;
			}

			getData(data);
			// Content height covers every row even though only visible rows exist; 25 rows at 34
			// pixels give 850 pixels, which keeps the scrollbar range correct.
			scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.Count * EntrySpacing);
			// The pending scroll is applied after resizing, so the normalized position maps onto
			// the new content height.
			if (currentScroll >= 0.0f)
			{
				scrollRect.verticalNormalizedPosition = currentScroll;
				currentScroll = -1.0f;
			}
			// A zero delta is passed; onScroll reads the position from the content itself.
			onScroll(panel, scrollRect, entryPrefab, data, entriesCache, setData, canFav, Vector2.zero);
		}

		void updateFollowingData()
		{
			onShowPanel(FollowingPanel, FollowingScroll, true, FriendEntryPrefab, followingData, followingEntries, getFollowingData, setFriendEntry);
		}

		void updateFollowersData()
		{
			onShowPanel(FollowersPanel, FollowersScroll, false, FriendEntryPrefab, followersData, followersEntries, getFollowersData, setFriendEntry);
		}

		void updateBlockingData()
		{
			onShowPanel(BlockingPanel, BlockingScroll, false, RelationEntryPrefab, blockingData, blockingEntries, getBlockingData, setRelationEntry);
		}

		void updateGuildData()
		{
		}

		/// <summary>
		/// Refreshes only the selected tab; the Verify fails when no tab has been selected yet.
		/// </summary>
		public void UpdateData()
		{
			TabData tabData = getTabData(currentTab);
			if (!XDebug.Verify(tabData != null))
			{
				return;
			}

			if (tabData.UpdateData != null)
			{
				tabData.UpdateData();
			}
		}

		string getFilterText(ProxyInputField proxyInputField)
		{
			// Returns an empty string when the field is null or blank, so the name filter receives
			// an empty filter.
			if (XDebug.Verify(proxyInputField != null) && !string.IsNullOrEmpty(proxyInputField.Text))
			{
				return proxyInputField.Text.ToLowerInvariant();
			}
			return string.Empty;
		}

		void getFollowingData(List<ClientSocialFriend> data)
		{
			if (GlobalSingleton<ClientController>.Instance.Social != null)
			{
				// The filter is read into a local, so the lambda filters every name against the
				// same text.
				string filter = FollowingFilterText;
				GlobalSingleton<ClientController>.Instance.Social.GetFollowingData(data, (string name) => ClientSocial.DefaultNameFilter(name, filter), ClientSocial.DefaultSortFriend);
			}
			else
			{
				// Without a social service the list is emptied, and the layout then hides every
				// pooled row.
				data.Clear();
			}
		}

		void getFollowersData(List<ClientSocialFriend> data)
		{
			if (GlobalSingleton<ClientController>.Instance.Social != null)
			{
				string filter = FollowersFilterText;
				GlobalSingleton<ClientController>.Instance.Social.GetFollowersData(data, (string name) => ClientSocial.DefaultNameFilter(name, filter), ClientSocial.DefaultSortFriend);
			}
			else
			{
				data.Clear();
			}
		}

		void getBlockingData(List<ClientSocialRelation> data)
		{
			if (GlobalSingleton<ClientController>.Instance.Social != null)
			{
				string filter = BlockingFilterText;
				GlobalSingleton<ClientController>.Instance.Social.GetBlockingData(data, (string name) => ClientSocial.DefaultNameFilter(name, filter), ClientSocial.DefaultSortRelation);
			}
			else
			{
				data.Clear();
			}
		}

		/// <summary>
		/// Lays out only the rows near the viewport, reusing pooled entries.
		/// </summary>
		void onScroll<T, U>(XPanel panel, ScrollRect scrollRect, T entryPrefab, List<U> data, List<T> entriesCache, Action<T, U, int, bool> setData, bool canFav, Vector2 value) where T : MonoBehaviour
		{
			if (!XDebug.Verify(panel != null && scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
			{
				return;
			}

			if (scrollRect.viewport.rect.height <= 0.0f)
			{
				return;
			}

			if (currentTab != panel)
			{
				return;
			}

			int count = data.Count;
			int personIndexBegin;
			int personIndexEnd;

			// The content's y offset is how far the list is scrolled down from the top; bottom
			// adds one viewport height.
			float top = scrollRect.content.anchoredPosition.y;
			float bottom = top + scrollRect.viewport.rect.height;
			// One row of margin above and two below the visible range. With top 100, viewport 300
			// and spacing 34: begin is 100/34 = 2, minus 1, so 1; bottom 400/34 = 11, plus 2, so
			// 13; rows 1 to 13 are drawn if the list is long enough. With an empty list end is -1
			// and no rows are drawn.
			personIndexBegin = XMath.Max(0, (int)(top / EntrySpacing) - 1);
			personIndexEnd = XMath.Min(count - 1, (int)(bottom / EntrySpacing) + 2);

			int i = personIndexBegin;
			int j = 0;
			// First fills existing pool slots, in order.
			for (; i <= personIndexEnd && j < entriesCache.Count; i++, j++)
			{
				var entry = entriesCache[j];
				setData(entry, data[i], i, canFav);
			}
			// Runs only when the pool is smaller than the window; new rows are added to the pool
			// and kept for later scrolls.
			for (; i <= personIndexEnd; i++, j++)
			{
				var entry = UnityEngine.Object.Instantiate(entryPrefab, scrollRect.content);
				setData(entry, data[i], i, canFav);
				entriesCache.Add(entry);
			}
			// Leftover pool slots are hidden rather than destroyed, so the pool only grows.
			for (; j < entriesCache.Count; j++)
			{
				entriesCache[j].gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Registered as the scroll listener in delayedInitializeScrollRect.
		/// </summary>
		void onFollowingScroll(Vector2 value)
		{
			onScroll(FollowingPanel, FollowingScroll, FriendEntryPrefab, followingData, followingEntries, setFriendEntry, true, value);
		}

		void onFollowersScroll(Vector2 value)
		{
			onScroll(FollowersPanel, FollowersScroll, FriendEntryPrefab, followersData, followersEntries, setFriendEntry, false, value);
		}

		void onBlockingScroll(Vector2 value)
		{
			onScroll(BlockingPanel, BlockingScroll, RelationEntryPrefab, blockingData, blockingEntries, setRelationEntry, false, value);
		}

		/// <summary>
		/// Re-activates the entry, since onScroll may have hidden it; index 3 is placed at y = -102
		/// with the default spacing.
		/// </summary>
		void setFriendEntry(CommunityFriendEntry entry, ClientSocialFriend data, int ii, bool showFav)
		{
			entry.gameObject.SetActive(true);
			entry.SetData(data, showFav);
			setAnchoredPosition(entry.transform, -ii * EntrySpacing);
		}

		void setRelationEntry(CommunityRelationEntry entry, ClientSocialRelation data, int ii, bool showFav)
		{
			entry.gameObject.SetActive(true);
			entry.SetData(data);
			setAnchoredPosition(entry.transform, -ii * EntrySpacing);
		}

		/// <summary>
		/// Sets y only and forces x to 0; a transform without a RectTransform fails the Verify and
		/// is left in place.
		/// </summary>
		static void setAnchoredPosition(Transform transform, float y)
		{
			RectTransform rectTransform = transform.GetComponent<RectTransform>();
			if (XDebug.Verify(rectTransform != null))
			{
				rectTransform.anchoredPosition = new Vector2(0.0f, y);
			}
		}

		/// <summary>
		/// Deferred part of initialize: connects the three scroll listeners, then selects the first
		/// tab immediately.
		/// </summary>
		void delayedInitializeScrollRect()
		{
			delayedInitializeScrollRect(FollowingScroll, onFollowingScroll);
			delayedInitializeScrollRect(FollowersScroll, onFollowersScroll);
			delayedInitializeScrollRect(BlockingScroll, onBlockingScroll);
			if (XDebug.Verify(tabs.Count > 0))
			{
				TabData firstTab = tabs[0];
				if (firstTab != null)
				{
					setTab(firstTab, true);
				}
			}
		}

		void delayedInitializeScrollRect(ScrollRect scrollRect, UnityAction<Vector2> onScroll)
		{
			if (XDebug.Verify(scrollRect != null))
			{
				InputNormalizer.Normalize(scrollRect, 1.0f);
				// Clearing the listeners first stops repeated calls from stacking duplicate
				// handlers; it also drops any listeners set elsewhere.
				scrollRect.onValueChanged.RemoveAllListeners();
				scrollRect.onValueChanged.AddListener(onScroll);
			}
		}

		TabData getTabData(XPanel panel)
		{
			// Returns the first tab whose panel matches, or null when none does, including when
			// currentTab is null.
			return tabs.Find(delegate (TabData ii) { return ii.Panel == panel; });
		}

		int tabIndex
		{
			get
			{
				// Falls back to 0 when no tab is current.
				int tab = tabs.FindIndex(delegate (TabData ii) { return ii.Panel == currentTab; });
				return tab >= 0 ? tab : 0;
			}
		}

		/// <summary>
		/// Tabs with a null button or panel are skipped and never enter the list, which shifts the
		/// indices of later tabs.
		/// </summary>
		void addTab(string label, XToggle button, XPanel panel, ScrollRect scroll, Action onShow = null, Action updateData = null)
		{
			if (XDebug.Verify(button != null && panel != null))
			{
				TextMeshProUGUI text = GameObjectUtil.GetComponentInChildrenCreateProxies<TextMeshProUGUI>(button.gameObject);
				if (XDebug.Verify(text != null))
				{
					text.text = Localization.Get(label);
				}

				TabData tabData = new TabData();
				tabData.Button = button;
				tabData.Panel = panel;
				tabData.Scroll = scroll;
				tabData.OnShow = onShow;
				tabData.UpdateData = updateData;
				tabs.Add(tabData);

				// Reacts only when the toggle turns on; turn-off callbacks from the toggle group
				// switching tabs are ignored.
				button.onValueChanged.AddListener(delegate (bool value) { if (value) setTab(tabData, false); } );
				panel.Hide(true);

				if (XDebug.Verify(tabsToggleGroup != null))
				{
					Toggle tabToggle = button.GetComponent<Toggle>();
					if (XDebug.Verify(tabToggle != null))
					{
						tabToggle.group = tabsToggleGroup;
					}
				}

				// Only the first tab added starts switched on.
				button.isOn = (tabs.Count == 1);
			}
		}

		void showTab(TabData tabData, bool immediate)
		{
			// OnShow runs only when the panel goes from hidden to shown, so reselecting the
			// visible tab does not refetch.
			if (tabData.Panel && !tabData.Panel.IsActive())
			{
				tabData.Panel.Show(immediate);
				if (tabData.OnShow != null)
				{
					tabData.OnShow();
				}
			}
		}

		void hideTab(TabData tabData, bool immediate)
		{
			if (tabData.Panel.IsActive())
			{
				tabData.Panel.Hide(immediate);
			}
		}

		void setTab(TabData tab, bool immediate)
		{
			foreach (TabData tab_ in tabs)
			{
				if (tab_ == tab)
				{
					// currentTab is set before showTab, so the OnShow-driven updateData passes its
					// current-tab check.
					currentTab = tab_.Panel;
					showTab(tab_, immediate);
					continue;
				}
				hideTab(tab_, immediate);
			}
		}

		public bool IsMob(DBID accountId)
		{
			return accountId.IsMob;
		}

		public bool CanSocialize(DBID accountId)
		{
			// Self, mobs, and having no social service all rule out social actions; the && order
			// keeps the Can* methods below from calling Social when it is null.
			return (accountId != GlobalSingleton<ClientController>.Instance.AccountId) && !IsMob(accountId) && GlobalSingleton<ClientController>.Instance.Social != null;
		}

		public bool CanBlock(DBID accountId)
		{
			return (CanSocialize(accountId) && !GlobalSingleton<ClientController>.Instance.Social.IsBlocking(accountId));
		}

		public bool CanUnblock(DBID accountId)
		{
			return (CanSocialize(accountId) && GlobalSingleton<ClientController>.Instance.Social.IsBlocking(accountId));
		}

		public bool CanFollow(DBID accountId)
		{
			// Follow needs a social target that is neither blocked nor already followed.
			return (CanSocialize(accountId) && !GlobalSingleton<ClientController>.Instance.Social.IsBlocking(accountId) && !GlobalSingleton<ClientController>.Instance.Social.IsFollowing(accountId));
		}

		public bool CanUnfollow(DBID accountId)
		{
			return (CanSocialize(accountId) && GlobalSingleton<ClientController>.Instance.Social.IsFollowing(accountId));
		}

		public void OnClickPlayer(DBID accountId, RectTransform clickedTransform, PointerEventData data)
		{
			if (!XDebug.Verify(accountId != DBID.Invalid && clickedTransform != null && ContextMenu != null))
			{
				return;
			}

			// Every entry is a localization key, a callback taking the account id, and a
			// visibility flag; Profile is always the first entry and always shown.
			bool showProfile = true;
			bool canSocialize = CanSocialize(accountId);
			bool showWatch = canSocialize && GlobalSingleton<ClientSocialManager>.Instance.CanWatch(accountId);
			bool showAcceptChallenge = canSocialize && GlobalSingleton<ClientSocialManager>.Instance.CanAcceptChallenge(accountId);
			bool showDeclineChallenge = canSocialize && GlobalSingleton<ClientSocialManager>.Instance.CanDeclineChallenge(accountId);
			// Challenge is offered only when there is no incoming challenge to accept or decline;
			// Cancel is offered only when Challenge is not.
			bool showChallenge = canSocialize && !showAcceptChallenge && !showDeclineChallenge && GlobalSingleton<ClientSocialManager>.Instance.CanChallenge(accountId);
			bool showCancelChallenge = canSocialize && GlobalSingleton<ClientSocialManager>.Instance.CanCancelChallenge(accountId);
			bool showBlock = CanBlock(accountId);
			bool showUnblock = CanUnblock(accountId);
			bool showFollow = CanFollow(accountId);
			bool showUnfollow = CanUnfollow(accountId);

			List<STuple<string, Action<DBID>, bool>> list = new List<STuple<string, Action<DBID>, bool>>();
			list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Profile", onClickContextProfile, showProfile));
			if (showWatch)
			{
				list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Watch", onClickContextWatch, true));
			}
			if (showAcceptChallenge)
			{
				MatchType matchType; bool isInvite; bool otherFlag;
				// The accept and decline labels switch between invite and challenge wording; if
				// the challenge info lookup fails, that entry is left out.
				if (XDebug.Verify(GlobalSingleton<ClientSocialManager>.Instance.TryGetChallengeInfo(accountId, out matchType, out isInvite, out otherFlag)))
				{
					list.Add(new STuple<string, Action<DBID>, bool>(isInvite ? "ContextMenu_AcceptInvite" : "ContextMenu_AcceptChallenge", onClickAcceptChallenge, true));
				}
			}
			if (showDeclineChallenge)
			{
				MatchType matchType; bool isInvite; bool otherFlag;
				if (XDebug.Verify(GlobalSingleton<ClientSocialManager>.Instance.TryGetChallengeInfo(accountId, out matchType, out isInvite, out otherFlag)))
				{
					list.Add(new STuple<string, Action<DBID>, bool>(isInvite ? "ContextMenu_DeclineInvite" : "ContextMenu_DeclineChallenge", onClickDeclineChallenge, true));
				}
			}
			if (showChallenge)
			{
				list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Challenge", delegate(DBID acctid)
				{
					// The challenge goes through ConfirmChallenge, which supplies the action that
					// is then sent.
					GlobalSingleton<ClientSocialManager>.Instance.ConfirmChallenge(acctid, delegate(SocialAction act)
					{
						onClickContextSocialAction(acctid, act);
					});
				}, true));
			}
			else if (showCancelChallenge)
			{
				list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_CancelChallenge", onClickCancelChallenge, true));
			}
			if (showFollow)
			{
				list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Follow", delegate (DBID acctid) { onClickContextSocialAction(acctid, SocialAction.Follow); }, true));
			}
			if (showUnfollow)
			{
				list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Unfollow", delegate (DBID acctid) { onClickContextSocialAction(acctid, SocialAction.Unfollow); }, true));
			}
			if (showBlock)
			{
				list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Block", delegate(DBID acctid)
				{
					// Block first asks for confirmation through ConfirmBlock and sends Block only
					// from its callback.
					GlobalSingleton<ClientSocialManager>.Instance.ConfirmBlock(acctid, delegate ()
					{
						onClickContextSocialAction(acctid, SocialAction.Block);
					});
				}, true));
			}
			if (showUnblock)
			{
				list.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Unblock", delegate (DBID acctid) { onClickContextSocialAction(acctid, SocialAction.Unblock); }, true));
			}

			// The menu is anchored at the world-space center of the clicked row.
			ContextMenu.Show(clickedTransform.TransformPoint(clickedTransform.rect.center), accountId, list);
		}

		/// <summary>
		/// Does nothing when the social manager does not exist or has no context for the player.
		/// </summary>
		void onClickContextProfile(DBID accountId)
		{
			if (!GlobalSingleton<ClientSocialManager>.IsInstantiated)
			{
				return;
			}

			PlayerEntryContext context = GlobalSingleton<ClientSocialManager>.Instance.GetPlayerEntryContext(accountId);
			if (!XDebug.Verify(context != null))
			{
				return;
			}

			int tab = tabIndex;
			float currentScroll = tabs[tab].Scroll != null ? tabs[tab].Scroll.verticalNormalizedPosition : 0.0f;
			// Saves this panel's tab and scroll on the panel stack under the Community entry, then
			// opens the profile panel.
			GlobalSingleton<ClientController>.Instance.PanelStack.SetValue(EPanel.Community, new CommunityPanelParams(tabIndex, currentScroll));
			SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(context, "MatchHistoryPanel", true));
		}

		void onClickContextWatch(DBID dbid)
		{
			GlobalSingleton<ClientSocialManager>.Instance.WatchMatch(dbid);
		}

		void onClickAcceptChallenge(DBID dbid)
		{
			GlobalSingleton<ClientSocialManager>.Instance.AcceptChallenge(dbid);
		}

		void onClickDeclineChallenge(DBID dbid)
		{
			GlobalSingleton<ClientSocialManager>.Instance.DeclineChallenge(dbid);
		}

		void onClickCancelChallenge(DBID accountId)
		{
			// Cancelling needs a current challenge that includes this account, and is refused in
			// stand-alone mode.
			if (!XDebug.Verify(!GlobalSingleton<ClientController>.Instance.IsStandAlone))
			{
				return;
			}

			ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
			if (!XDebug.Verify(social.CurrentChallenge != null))
			{
				return;
			}
			if (!XDebug.Verify(social.CurrentChallenge.ContainsOther(accountId)))
			{
				return;
			}

			string dataCenter; GUID clientGuid; long gameClientId;
			GlobalSingleton<ClientSocialManager>.Instance.Lookup(accountId, out dataCenter, out clientGuid, out gameClientId);
			DBID matchGroupId = social.CurrentChallenge.MatchGroupId;
			// The cancel carries the current challenge's match group id and MatchType.None, sent
			// to the data center and client found by Lookup.
			GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(SocialAction.CancelChallenge,
				dataCenter, accountId, clientGuid, DateTime.UtcNow, MatchType.None, matchGroupId);
		}

		/// <summary>
		/// Shared path for follow, unfollow, block, unblock and confirmed challenges: the target's
		/// data center and client are looked up, then the action is sent with the current UTC time.
		/// It is refused in stand-alone mode.
		/// </summary>
		void onClickContextSocialAction(DBID accountId, SocialAction action)
		{
			if (!XDebug.Verify(!GlobalSingleton<ClientController>.Instance.IsStandAlone))
			{
				return;
			}

			string dataCenter; GUID clientGuid; long gameClientId;
			GlobalSingleton<ClientSocialManager>.Instance.Lookup(accountId, out dataCenter, out clientGuid, out gameClientId);
			GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(action, dataCenter, accountId, clientGuid, DateTime.UtcNow);
		}
	}
}
