/*
 * Shows one player's or mob's profile: name, level, ranks, wins, collection progress, and a
 * horizontally swiped strip of middle pages with matching tabs. Instantiate keeps at most one live
 * instance in the static instance field. InstantiateAndShow either shows the existing instance at
 * once, or creates a hidden one and defers show into onStart, which runs when Unity starts the
 * object. show runs initialize once, then UpdateProfileData fills every element, rebuilds the
 * visible pages, and asks the server for match history when none is cached. Swipes and tab clicks
 * set a source, target and time window that Update tweens each frame. The three vertical lists
 * reuse pooled entries, and a static history stack with a static link code drives the Back button
 * and the account-link buttons.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Base;
using Caldavo;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A MonoBehaviour panel reached through the static Instance, InstantiateAndShow and
	/// HideIfVisible members; the public Show override throws, so every display goes through the
	/// private show with a profile. Page indices anywhere in the class refer to activePanels, the
	/// visible pages only, and all horizontal positions are ScrollRect normalized values from 0
	/// (first page) to 1 (last scroll stop).
	/// </summary>
	public class PlayerProfileDetailsPanel : XPanel
	{
		/// <summary>
		/// Null before Instantiate has run and again after OnDestroy, so callers that cannot be
		/// sure should test IsInstantiated first.
		/// </summary>
		public static PlayerProfileDetailsPanel Instance
		{
			get
			{
				return PlayerProfileDetailsPanel.instance;
			}
		}

		public static bool IsInstantiated
		{
			get
			{
				return PlayerProfileDetailsPanel.instance != null;
			}
		}

		/// <summary>
		/// The EPanel id this instance was opened under; BrowsePlayerProfile and
		/// onBackButtonClicked reopen that same id through the main menu when a profile must be
		/// fetched again.
		/// </summary>
		public EPanel Panel
		{
			get
			{
				return this.panel;
			}
		}

		/// <summary>
		/// True only when a profile is loaded and its id equals the signed-in account id;
		/// UpdateProfileData uses it to decide visibility of settings, status, account, logout,
		/// language and reward pages.
		/// </summary>
		public bool IsMe
		{
			get
			{
				return this.profile != null && this.profile.Id == GlobalSingleton<ClientController>.Instance.AccountId;
			}
		}

		/// <summary>
		/// False with no profile loaded, so an empty panel is treated as a real player by the
		/// visibility rules.
		/// </summary>
		public bool IsMob
		{
			get
			{
				return this.profile != null && this.profile.IsMob;
			}
		}

		/// <summary>
		/// Gives 0 when no profile has been set yet rather than reading through a null reference.
		/// </summary>
		public int Level
		{
			get
			{
				if (this.profile == null)
				{
					return 0;
				}
				return this.profile.Level;
			}
		}

		/// <summary>
		/// Builds the parameters that would reopen the panel in its present state: profile id,
		/// current page name and the live match history vertical position.
		/// </summary>
		public ShowPlayerProfileParams GetPanelParams()
		{
			// With no profile loaded it falls back to the signed-in account id, so an empty panel
			// reopens on the player's own profile.
			DBID dbid = (this.profile != null) ? this.profile.Id : GlobalSingleton<ClientController>.Instance.AccountId;
			// Without a match history scroll the saved position is 1, the top of the list in
			// ScrollRect vertical terms.
			float pageScrollPos = (this.MatchHistoryScroll != null) ? this.MatchHistoryScroll.verticalNormalizedPosition : 1f;
			return new ShowPlayerProfileParams(dbid, false, this.curPageName, pageScrollPos, this.profile);
		}

		/// <summary>
		/// Awake runs on the freshly instantiated object before any show, so tabsToggleGroup is
		/// ready by the time setupMiddlePanels assigns tabs to it.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			if (XDebug.Verify(this.TabContainer != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 196))
			{
				// GetComponentInParent searches TabContainer itself and then its parents, so the
				// group may sit on the container or higher; every visible tab is later put in this
				// group so only one is on at a time.
				this.tabsToggleGroup = this.TabContainer.GetComponentInParent<ToggleGroup>();
			}
		}

		/// <summary>
		/// By the time Start runs, Awake has found the toggle group; for a new instance onStart
		/// holds the deferred show from InstantiateAndShow, which therefore runs only after
		/// base.Start.
		/// </summary>
		protected override void Start()
		{
			if (XDebug.Verify(this.MiddlePanelScroll != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 205))
			{
				// Runs before base.Start so the scroll is normalized before any base start-up
				// work.
				InputNormalizer.Normalize(this.MiddlePanelScroll, 1f);
			}
			base.Start();
			// onStart is cleared before it is invoked, so it runs once even if it causes Start
			// logic to re-enter.
			if (this.onStart != null)
			{
				Action action = this.onStart;
				this.onStart = null;
				action();
			}
		}

		protected override void OnDestroy()
		{
			// At shutdown the controller singleton may be gone, and asking for its Instance then
			// is avoided by this check.
			if (GlobalSingleton<ClientController>.IsInstantiated)
			{
				// The handlers are unregistered here only while the controller still exists, since
				// it may be torn down first at shutdown.
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.LinkOAuthProviderBrowserLinked, new MessageResponseTable.MessageHandler(this.onAccountLinked));
				// Both handlers registered in initialize are removed here, so a destroyed panel no
				// longer receives match history replies or link notifications.
				GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetMatchHistory, new MessageResponseTable.MessageHandler(this.onRetrieveMatchHistory));
			}
			base.OnDestroy();
			// Clearing the static reference last makes IsInstantiated false, so the next
			// InstantiateAndShow builds a new panel; the static history and link code survive.
			PlayerProfileDetailsPanel.instance = null;
		}

		/// <summary>
		/// Runs every frame: keyboard shortcuts are checked first, then the horizontal snap tween
		/// set up by OnEndDrag or onClickTab advances while refreshScrollPosition is true.
		/// </summary>
		private void Update()
		{
			this.updateKeyboardInput();
			if (!this.refreshScrollPosition || this.MiddlePanelScroll == null)
			{
				return;
			}
			// Normalized progress of the snap tween. A zero-length tween (end <= begin) completes
			// at once, which avoids dividing by zero.
			float t = (this.scrollEndTime > this.scrollBeginTime) ? XMath.Clamp<float>((Time.time - this.scrollBeginTime) / (this.scrollEndTime - this.scrollBeginTime), 0f, 1f) : 1f;
			// Example: source 0, target 0.5, begin 2.0 s and end 2.8 s; at Time.time 2.4, t is 0.5
			// and the position becomes 0.25, and from 2.8 s on t is clamped to 1 and the position
			// is 0.5.
			this.MiddlePanelScroll.horizontalNormalizedPosition = Mathf.Lerp(this.scrollSource, this.scrollTarget, t);
			// Once the tween lands, the tab highlight follows the page, and the panel stack
			// remembers the page so a re-show can return to it.
			if (t >= 1f)
			{
				this.refreshScrollPosition = false;
				// updateTabs reports true only when the highlighted tab actually changes, so
				// landing on the page already highlighted plays no sound.
				if (this.updateTabs())
				{
					GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor?.Play2D(0f, -1f, 1f, 0f);
				}
				if (this.profile != null)
				{
					// The saved entry carries the current page name with a match history position
					// of 0, unlike GetPanelParams, which reads the live MatchHistoryScroll
					// position.
					GlobalSingleton<ClientController>.Instance.PanelStack.SetValue(EPanel.PlayerProfileDetails, new ShowPlayerProfileParams(this.profile.Id, false, this.curPageName, 0f, this.profile));
				}
			}
		}

		/// <summary>
		/// True when the page nearest the scroll position has the given GameObject name; the bounds
		/// check keeps an empty activePanels list from throwing.
		/// </summary>
		private bool isCurrentPanel(string name)
		{
			int curPage = this.getCurPage();
			// string.Compare returning 0 means the names match exactly, case included.
			return curPage >= 0 && curPage < this.activePanels.Count && string.Compare(this.activePanels[curPage].gameObject.name, name) == 0;
		}

		/// <summary>
		/// Called from Update each frame; it does nothing unless the copy shortcut is down and a
		/// match entry is hovered.
		/// </summary>
		private void updateKeyboardInput()
		{
			// Ctrl+C copies the id of the match under the pointer. The id is set and cleared by
			// OnPointerEnter and OnPointerExit.
			if (InputController.IsControlC && this.selectedMatchHistoryId != DBID.Invalid)
			{
				// The copied text is whatever the MatchId localization format produces from the
				// id's host and incrementor, not the raw DBID value.
				string text = Localization.GetFormatted("MatchId", new object[]
				{
					this.selectedMatchHistoryId.GetHostAndIncrementor()
				});
				XDebug.Log(text, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 276);
				// The same text is logged and placed on the system clipboard, then a short sound
				// confirms the copy.
				GUIUtility.systemCopyBuffer = text;
				GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D(0f, -1f, 1f, 0f);
			}
		}

		/// <summary>
		/// Safe to call on every show because of the initialized guard; it must run after Awake,
		/// since setupMiddlePanels later relies on tabsToggleGroup found there.
		/// </summary>
		public void initialize()
		{
			// Button handlers and message registrations are made once per instance. show calls
			// this on every display.
			if (this.initialized)
			{
				return;
			}
			// Logout is handled by onLogoutButtonClicked, which hands the flow to the main menu
			// and disables this panel until a dialog closes.
			ProxyButton.VerifySetButtonClickHandler(this.LogoutButton, new UnityAction(this.onLogoutButtonClicked));
			ProxyButton.VerifySetButtonClickHandler(this.LinkToObvaBexButton, new UnityAction(this.onLinkToObvaBexButtonClicked));
			// The lambdas are evaluated on each click, so the URL is built with whatever LinkCode
			// holds at that moment, not the code present at initialization.
			ProxyButton.VerifySetOpenUrl(this.LinkToGoogleButton, () => this.GetOAuthLinkUrl(OAuthProvider.Google));
			ProxyButton.VerifySetOpenUrl(this.LinkToFacebookButton, () => this.GetOAuthLinkUrl(OAuthProvider.Facebook));
			// The portrait button opens the portrait selector; UpdateProfileData makes it
			// interactable only on one's own profile in the main menu.
			XButton.VerifySetClickAction(this.PortraitButton, new UnityAction(this.onProfilePortraitButtonClicked));
			ProxyButton.VerifySetButtonClickHandler(this.EditNameButton, new UnityAction(this.onEditNameButtonClicked));
			if (XDebug.Verify(this._Portrait != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 334))
			{
				// The Portrait component is turned off here, while UpdateProfileData still feeds
				// its portraitImage through Portrait.SetupArt.
				this._Portrait.enabled = false;
			}
			ProxyButton.VerifySetButtonClickHandler(this.BackButton, new UnityAction(this.onBackButtonClicked));
			// Same readiness test as setupMiddlePanels, minus the tab count check; all of
			// viewport, content and a non-empty MiddlePanels array are needed before the pager is
			// set up.
			bool hasMiddlePanels = this.MiddlePanelScroll != null && this.MiddlePanelScroll.viewport != null && this.MiddlePanelScroll.content != null && this.MiddlePanels != null && this.MiddlePanels.Length != 0;
			if (XDebug.Verify(hasMiddlePanels, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 341))
			{
				// Panel names are the keys used by isMiddlePanelActive, getMiddlePanelTabName and
				// the saved page name, so the prefab order and names must match these five checks.
				XDebug.Verify(this.MiddlePanels.Length == 5, "PlayerProfileDetailsPanel: Unexpected MiddlePanels length", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 344);
				// These checks only verify the prefab; a failing one does not stop the rest of
				// initialization.
				XDebug.Verify(this.MiddlePanels[0] != null && string.Compare(this.MiddlePanels[0].gameObject.name, "CollectionPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 0 to be 'CollectionPanel'", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 345);
				XDebug.Verify(this.MiddlePanels[1] != null && string.Compare(this.MiddlePanels[1].gameObject.name, "MatchHistoryPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 0 to be 'MatchHistoryPanel'", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 347);
				XDebug.Verify(this.MiddlePanels[2] != null && string.Compare(this.MiddlePanels[2].gameObject.name, "LorePanel") == 0, "PlayerProfileDetailsPanel: Expected panel 0 to be 'LorePanel'", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 349);
				XDebug.Verify(this.MiddlePanels[3] != null && string.Compare(this.MiddlePanels[3].gameObject.name, "PlayerLevelPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 0 to be 'PlayerLevelPanel'", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 351);
				XDebug.Verify(this.MiddlePanels[4] != null && string.Compare(this.MiddlePanels[4].gameObject.name, "MaatPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 0 to be 'MaatPanel'", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 353);
				// The pager gets a reference to this panel; the drag callbacks OnBeginDrag, OnDrag
				// and OnEndDrag are public for such use.
				this.MiddlePanelScroll.Init(this);
				// With all tween fields still zero, the next Update finds end not after begin, so
				// t is 1 at once and the position lerps to 0, the first page.
				this.refreshScrollPosition = true;
				// Destroys any entries already under the match history content and empties the
				// pool, so the first profile starts from a clean list.
				this.clearMatchHistory();
				// 1 is the top of the list in ScrollRect vertical terms; UpdateProfileData
				// overwrites it with its scrollPos argument on every show.
				this.targetMatchHistoryScrollPos = 1f;
				// Replies to the GetMatchHistoryMessage_ClFe request sent in UpdateProfileData
				// arrive in onRetrieveMatchHistory through this registration; OnDestroy removes
				// it.
				GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetMatchHistory, new MessageResponseTable.MessageHandler(this.onRetrieveMatchHistory));
			}
			// This runs even when the middle scroll is misconfigured, so account linking still
			// works.
			GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.LinkOAuthProviderBrowserLinked, new MessageResponseTable.MessageHandler(this.onAccountLinked));
			// Set last, after every registration, so a second call returns early and does not
			// register the handlers twice.
			this.initialized = true;
		}

		/// <summary>
		/// Which pages show: collection and match history for players, lore for computer opponents,
		/// and level and Maat rewards only on the signed-in player's own profile.
		/// </summary>
		private static bool isMiddlePanelActive(string name, bool isMob, bool isMe)
		{
			if (name != null)
			{
				if (name == "CollectionPanel")
				{
					return !isMob;
				}
				if (name == "MatchHistoryPanel")
				{
					return !isMob;
				}
				if (name == "LorePanel")
				{
					return isMob;
				}
				if (name == "PlayerLevelPanel")
				{
					return isMe && !isMob;
				}
				if (name == "MaatPanel")
				{
					return isMe && !isMob;
				}
			}
			// Any other name, including null, logs an error and hides the page.
			XDebug.LogError("Unexpected middle panel", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 380);
			return false;
		}

		/// <summary>
		/// Maps a middle page's GameObject name to the localization key used for its tab label; an
		/// unknown name logs an error and returns an empty key.
		/// </summary>
		private static string getMiddlePanelTabName(string name)
		{
			if (name != null)
			{
				if (name == "CollectionPanel")
				{
					return "Title_Collection";
				}
				if (name == "MatchHistoryPanel")
				{
					return "Title_MatchHistory";
				}
				if (name == "LorePanel")
				{
					return "Title_Lore";
				}
				if (name == "PlayerLevelPanel")
				{
					return "Title_LevelRewards";
				}
				if (name == "MaatPanel")
				{
					return "Title_MaatRewards";
				}
			}
			XDebug.LogError("Unexpected middle panel", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 394);
			return string.Empty;
		}

		/// <summary>
		/// Rebuilds activePanels and activeTabs for the current profile, lays the visible pages out
		/// left to right, sizes the content to their total width, then labels and wires each
		/// visible tab.
		/// </summary>
		private void setupMiddlePanels(bool isMob, bool isMe)
		{
			// Stricter than initialize: MiddleTabs must have the same length as MiddlePanels,
			// because tab i is shown and hidden together with page i.
			bool hasMiddlePanelsAndTabs = this.MiddlePanelScroll != null && this.MiddlePanelScroll.viewport != null && this.MiddlePanelScroll.content != null && this.MiddlePanels != null && this.MiddlePanels.Length != 0 && this.MiddleTabs.Length == this.MiddlePanels.Length;
			if (XDebug.Verify(hasMiddlePanelsAndTabs, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 401))
			{
				// Both lists are cleared first so a profile switch, for example from a player to a
				// mob, drops pages that are no longer visible.
				this.activePanels.Clear();
				this.activeTabs.Clear();
				this.panelCount = 0;
				float x = 0f;
				// Panels are laid out side by side in MiddlePanels order. Inactive ones add no
				// width and get no entry in activePanels or activeTabs, so indices into those
				// lists count visible pages only.
				for (int i = 0; i < this.MiddlePanels.Length; i++)
				{
					RectTransform rectTransform = this.MiddlePanels[i];
					XToggle tab = this.MiddleTabs[i];
					bool isActive = PlayerProfileDetailsPanel.isMiddlePanelActive(rectTransform.gameObject.name, isMob, isMe);
					// Every page, hidden or not, is placed at the running x; a hidden page shares
					// its position with the next visible one but is not drawn.
					rectTransform.anchoredPosition = new Vector2(x, 0f);
					MonoBehaviourUtil.SetGameObjectActive(rectTransform, isActive);
					MonoBehaviourUtil.SetGameObjectActive(tab, isActive);
					// activeSelf is read back after SetGameObjectActive, so the lists follow the
					// object's real state rather than the requested one.
					if (rectTransform.gameObject.activeSelf)
					{
						// Example: three visible pages 400 wide are placed at x = 0, 400 and 800,
						// and the content ends up 1200 wide.
						x += rectTransform.rect.width;
						this.activePanels.Add(rectTransform);
						this.activeTabs.Add(tab);
						this.panelCount++;
					}
				}
				// Only the horizontal size changes; the vertical size stays as set in the prefab.
				this.MiddlePanelScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, x);
				// Horizontal swiping is disabled when there is only one visible page.
				this.MiddlePanelScroll.horizontal = (this.panelCount > 1);
				for (int j = 0; j < this.activeTabs.Count; j++)
				{
					XToggle activeTab = this.activeTabs[j];
					if (XDebug.Verify(activeTab != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 430))
					{
						// GetComponentInChildren checks the tab itself and then its active
						// children, and returns the first TextMeshProUGUI found.
						TextMeshProUGUI tabLabel = activeTab.GetComponentInChildren<TextMeshProUGUI>();
						if (XDebug.Verify(tabLabel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 433))
						{
							// j indexes activeTabs and activePanels in step, so the label names
							// the page this tab scrolls to.
							tabLabel.text = Localization.Get(PlayerProfileDetailsPanel.getMiddlePanelTabName(this.activePanels[j].gameObject.name));
						}
						int index = j;
						// This adds a listener on every setup call without removing earlier ones,
						// so repeated setups stack listeners on the same toggle. index is copied
						// so each closure keeps its own value.
						activeTab.onValueChanged.AddListener(delegate(bool value)
						{
							// Only an 'on' change counts, so the tab being turned off by the
							// toggle group is ignored.
							if (value && this.ignoreToggle == 0)
							{
								// onClickTab receives the position in activeTabs, which is also
								// the page index in activePanels.
								this.onClickTab(index);
							}
						});
						if (XDebug.Verify(this.tabsToggleGroup != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 440))
						{
							// Joining the toggle group turns the previously highlighted tab off
							// when this one turns on, which is why the listener ignores value
							// false.
							activeTab.group = this.tabsToggleGroup;
						}
					}
				}
			}
		}

		private string GetOAuthLinkUrl(OAuthProvider oauthProvider)
		{
			// The LinkCode may be null here. updateLinkedOAuthProviderButton keeps the button
			// disabled until one arrives.
			return this.GetOAuthLinkUrl(oauthProvider, PlayerProfileDetailsPanel.LinkCode);
		}

		public string GetOAuthLinkUrl(OAuthProvider oauthProvider, string linkCode)
		{
			// Building the URL also opens the "log in with browser" dialog, so this runs each time
			// a link button opens its URL.
			this.onLinkToOAuthProviderClicked(oauthProvider);
			// The base path ends with '?', and the key-value pairs appended below form its query
			// string.
			string baseUrl = HttpUtil.PrefixWithHttpOrHttpsIfMissing(SiteConfig.Instance.GetWebsiteUrl("/Account/ExternalAccountLink?"));
			StringBuilder stringBuilder = new StringBuilder();
			// LinkCode goes first and OAuthProvider second; the provider is sent as its enum name,
			// for example Google.
			HttpUtil.AppendUrlKeyValue(stringBuilder, "LinkCode", linkCode);
			HttpUtil.AppendUrlKeyValue(stringBuilder, "OAuthProvider", oauthProvider.ToString());
			// Concatenating the StringBuilder uses its ToString, joining the base URL and the
			// query pairs.
			return baseUrl + stringBuilder;
		}

		/// <summary>
		/// Refreshes the three link buttons from PlayerData.LinkedOAuthProviders and the current
		/// LinkCode; it is called after a profile is shown, when a link code arrives, and after a
		/// link finishes. The Rhino provider is shown on LinkToObvaBexButton.
		/// </summary>
		public void UpdateLinkedOAuthProviders()
		{
			this.updateLinkedOAuthProviderButton(OAuthProvider.Google, this.LinkToGoogleButton, "LinkedToGoogle");
			this.updateLinkedOAuthProviderButton(OAuthProvider.Facebook, this.LinkToFacebookButton, "LinkedToFacebook");
			this.updateLinkedOAuthProviderButton(OAuthProvider.Rhino, this.LinkToObvaBexButton, "LinkedToObvaBex");
		}

		/// <summary>
		/// Truth table for the button: linked gives not interactable; unlinked with a LinkCode
		/// gives interactable; unlinked without a LinkCode gives not interactable. A null provider
		/// set counts as nothing linked.
		/// </summary>
		private void updateLinkedOAuthProviderButton(OAuthProvider oauthProvider, ProxyButton button, string linkedTextKey)
		{
			if (XDebug.Verify(button != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 488))
			{
				HashSet<OAuthProvider> linkedOAuthProviders = GlobalSingleton<ClientController>.Instance.PlayerData.LinkedOAuthProviders;
				bool isLinked = linkedOAuthProviders != null && linkedOAuthProviders.Contains(oauthProvider);
				if (isLinked)
				{
					// The text is only set when linked; an unlinked button keeps its current text
					// and is never switched back here.
					button.Text = linkedTextKey;
				}
				// A provider that is already linked shows its linked label and cannot be pressed
				// again.
				button.Instance.Interactable = (!isLinked && PlayerProfileDetailsPanel.LinkCode != null);
			}
		}

		/// <summary>
		/// Creates the single panel instance hidden and records the panel id, modal state and
		/// deferred start action; returns false when prefab or parent is missing.
		/// </summary>
		public static bool Instantiate(PlayerProfileDetailsPanel prefab, Transform parent, EPanel panel, ModalState modalState, Action onStart = null)
		{
			// A second call reuses the existing instance, and prefab, parent and onStart are then
			// ignored.
			if (PlayerProfileDetailsPanel.instance == null)
			{
				// A missing prefab or parent returns false without creating anything, so
				// InstantiateAndShow also returns false.
				if (!XDebug.Verify(prefab != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 505))
				{
					return false;
				}
				if (!XDebug.Verify(parent != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 506))
				{
					return false;
				}
				// The clone is parented under parent.transform; Unity runs Start later, so the
				// fields set below, onStart among them, are in place when Start reads them.
				PlayerProfileDetailsPanel.instance = UnityEngine.Object.Instantiate<PlayerProfileDetailsPanel>(prefab, parent.transform);
				PlayerProfileDetailsPanel.instance.panel = panel;
				PlayerProfileDetailsPanel.instance.modalState = modalState;
				PlayerProfileDetailsPanel.instance.onStart = onStart;
				// profile starts null, so IsMe, IsMob and Level read as false, false and 0 until
				// show supplies one.
				PlayerProfileDetailsPanel.instance.profile = null;
				// The instance starts hidden. show runs from onStart once Unity calls Start,
				// because initialize needs Awake to have run.
				PlayerProfileDetailsPanel.instance.Hide(true);
			}
			// True whenever an instance exists, whether created just now or reused from before.
			return XDebug.Verify(PlayerProfileDetailsPanel.instance != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 520);
		}

		/// <summary>
		/// Opens the panel for profile, creating it if needed. clearHistory wipes the static browse
		/// stack first. The callback handed to SetModalStateForPanel calls HideIfVisible(true),
		/// whose hide also clears the history. page and scrollPos reach UpdateProfileData
		/// unchanged.
		/// </summary>
		public static bool InstantiateAndShow(PlayerProfileDetailsPanel prefab, Transform parent, EPanel panel, ModalState modalState, bool clearHistory, PlayerProfileData profile, bool pushed = false, bool immediate = false, string page = null, float scrollPos = 1f)
		{
			if (clearHistory)
			{
				PlayerProfileDetailsPanel.history.Clear();
			}
			if (PlayerProfileDetailsPanel.IsInstantiated)
			{
				// For an existing instance, the modal state is set first and the profile is shown
				// now. A new instance is shown from Start instead.
				ClientController.SetModalStateForPanel(panel, modalState, PlayerProfileDetailsPanel.instance, pushed, delegate()
				{
					// This delegate is the only hide path given to the controller; it passes
					// popped as true.
					PlayerProfileDetailsPanel.HideIfVisible(true);
				});
				// panel and modalState are overwritten, so one existing instance can be reopened
				// under a different panel id or modal state.
				PlayerProfileDetailsPanel.Instance.panel = panel;
				PlayerProfileDetailsPanel.Instance.modalState = modalState;
				// For an existing instance the profile is shown at once, in the same frame.
				PlayerProfileDetailsPanel.Instance.show(profile, page, scrollPos, immediate);
				return true;
			}
			// The closure captures the show arguments and runs them from Start, once the new
			// object is alive.
			if (!PlayerProfileDetailsPanel.Instantiate(prefab, parent, panel, modalState, delegate()
			{
				PlayerProfileDetailsPanel.Instance.show(profile, page, scrollPos, immediate);
			}))
			{
				return false;
			}
			// Start runs only on an active object, so activating the hidden instance is what lets
			// the deferred show happen.
			PlayerProfileDetailsPanel.Instance.gameObject.SetActive(true);
			// The modal state is set after activation; for a new instance this happens before
			// show, which waits for Start.
			ClientController.SetModalStateForPanel(panel, modalState, PlayerProfileDetailsPanel.instance, pushed, delegate()
			{
				PlayerProfileDetailsPanel.HideIfVisible(true);
			});
			return true;
		}

		/// <summary>
		/// The modal state is cleared or suppressed even when the panel is already inactive; only
		/// the hide itself is skipped for an inactive panel. popped is passed to both steps.
		/// </summary>
		public static void HideIfVisible(bool popped)
		{
			if (PlayerProfileDetailsPanel.instance != null)
			{
				ClientController.ClearOrSuppressModalStateForPanel(PlayerProfileDetailsPanel.instance.modalState, PlayerProfileDetailsPanel.instance, popped);
				if (PlayerProfileDetailsPanel.instance.IsActive())
				{
					PlayerProfileDetailsPanel.instance.hide(popped);
				}
			}
		}

		public override void Show(bool immediate = false)
		{
			// Showing requires a profile; use InstantiateAndShow.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Plays the transition sound, forgets the browse history only when popped, then hides
		/// through the base class.
		/// </summary>
		private void hide(bool popped)
		{
			GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D(0f, -1f, 1f, 0f);
			if (popped)
			{
				// Popping the panel off the stack forgets the browse history.
				PlayerProfileDetailsPanel.history.Clear();
			}
			base.Hide(false);
		}

		/// <summary>
		/// initialize must come before UpdateProfileData, because the tab handlers, the pager Init
		/// and the match history registration are made there.
		/// </summary>
		private void show(PlayerProfileData profile, string page = null, float scrollPos = 1f, bool immediate = false)
		{
			this.initialize();
			base.Show(immediate);
			// A null profile hides the account panel and leaves the rest of the panel unchanged.
			if (!XDebug.Verify(profile != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 589))
			{
				// With a null profile the panel is still shown, with the account panel hidden and
				// the rest left as it was.
				if (XDebug.Verify(this.AccountPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 591))
				{
					this.AccountPanel.gameObject.SetActive(false);
				}
				return;
			}
			// All profile-dependent content, pages and lists are filled here.
			this.UpdateProfileData(profile, page, scrollPos);
			if (XDebug.Verify(this.ContextMenu != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 600))
			{
				// A context menu opened on the previous profile's match history is closed so it
				// does not linger over new content.
				this.ContextMenu.Hide(true);
			}
		}

		public void UpdateProfileData(PlayerProfileData profile, string page, float scrollPos = 1f)
		{
			// Captured before profile is replaced. It is true when re-showing the same, already
			// visible profile, and in that case the reward lists keep their scroll position
			// instead of jumping to the first unclaimed reward.
			bool reshowingSameProfile = this.IsActive() && this.profile != null && this.profile.Id == profile.Id;
			// profile is replaced before any field is filled, because IsMe, IsMob and the rank and
			// win helpers all read this.profile.
			this.profile = profile;
			// The history stack is dropped whenever the signed-in player's own profile is shown,
			// so Back from there always closes the panel.
			if (this.IsMe)
			{
				PlayerProfileDetailsPanel.history.Clear();
			}
			// The trailing numbers on the verifySet calls are only the ids printed in the warning
			// when an element is missing.
			this.verifySetText(this.NameField, profile.Name, 64608232);
			// Account ids are hidden for mobs; verifySetActive then returns false and the text is
			// left unfilled.
			if (this.verifySetActive(this.AccountIdText, !this.IsMob, 64608233))
			{
				this.AccountIdText.text = Localization.GetFormatted("AccountId", new object[]
				{
					profile.Id.value
				});
			}
			this.verifySetText(this.LevelValue, profile.Level.ToString(), 64608234);
			// getCurrentRank, getHighestRank, getCurrentSeasonWins and getLadderWins read
			// this.profile, which was assigned above.
			this.verifySetText(this.CurrentRankValue, this.getCurrentRank(), 64608235);
			this.verifySetText(this.HighestRankValue, this.getHighestRank(), 64608236);
			this.verifySetText(this.CareerWinsValue, profile.Wins.ToString(), 64608237);
			this.verifySetText(this.SeasonWinsValue, this.getCurrentSeasonWins().ToString(), 64608238);
			this.verifySetText(this.LadderWinsValue, this.getLadderWins().ToString(), 64608239);
			Ranking ranking = profile.Ranking;
			// Renown shows the ranking's MMR, or 0 with no ranking, which is the case for profiles
			// made by GenerateMobProfileData.
			this.verifySetText(this.RenownValue, ((ranking != null) ? ranking.MMR : 0).ToString(), 64608240);
			this.verifySetText(this.MaatValue, profile.Maat.ToString(), 64608241);
			if (this.FavoriteCardValue != null)
			{
				CardData cardData = null;
				// Falls back to a fixed card when the favourite is unset or not found in the
				// database.
				if (profile.FavoriteCard != GUID.Invalid)
				{
					// A favourite id that the database does not know gives null and falls through
					// to the fixed card below.
					cardData = MTSingleton<CardDatabase>.Instance.GetCardData(profile.FavoriteCard, "");
				}
				if (cardData == null)
				{
					cardData = MTSingleton<CardDatabase>.Instance.GetCardData(new GUID(71156249580506694UL), "");
				}
				if (XDebug.Verify(cardData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 641))
				{
					// The card's name field is used as the localization key for the displayed
					// title.
					this.FavoriteCardValue.text = Localization.Get(cardData.name);
				}
			}
			if (XDebug.Verify(this.ExperienceBar != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 647))
			{
				if (!this.IsMob)
				{
					this.ExperienceBar.gameObject.SetActive(true);
					int currentValue;
					int maximumValue;
					// The database turns the level and total XP into a current and maximum value
					// for the bar; mob profiles hide the bar instead.
					MTSingleton<WorldDatabase>.Instance.GetPlayerLevelProgress(profile.Level, profile.XP, out currentValue, out maximumValue);
					this.ExperienceBar.CurrentValue = currentValue;
					this.ExperienceBar.MaximumValue = maximumValue;
				}
				else
				{
					this.ExperienceBar.gameObject.SetActive(false);
				}
			}
			if (XDebug.Verify(this._Portrait != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 663))
			{
				// The portrait art comes from profile.Pic on every show, so switching profiles
				// replaces it.
				Portrait.SetupArt(this._Portrait.portraitImage, profile.Pic, false, 1f);
			}
			// The portrait is editable only on one's own profile with the main menu scene loaded,
			// because the click handler opens the selector through MainMenu2.
			XButton.VerifySetButtonInteractable(this.PortraitButton, this.IsMe && SceneSingleton<MainMenu2>.IsInstantiated);
			if (XDebug.Verify(this.EditNameButton != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 668))
			{
				// The edit-name button is hidden and made non-interactive for every profile here.
				ProxyButton.VerifySetButtonActive(this.EditNameButton, false);
				ProxyButton.VerifySetButtonInteractable(this.EditNameButton, false);
			}
			// The four values are read by index: 0 common, 1 uncommon, 2 rare and 3 mythic, one
			// per progress bar, for the Core set only.
			float[] collectionCompletionPercent = PlayerProfileData.GetCollectionCompletionPercent(CardSet.Core, profile.Cards);
			if (XDebug.Verify(collectionCompletionPercent != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 681))
			{
				this.verifySetCompletionProportion(this.CollectionProgressCommon, collectionCompletionPercent[0], 64618240);
				this.verifySetCompletionProportion(this.CollectionProgressUncommon, collectionCompletionPercent[1], 64618241);
				this.verifySetCompletionProportion(this.CollectionProgressRare, collectionCompletionPercent[2], 64618242);
				this.verifySetCompletionProportion(this.CollectionProgressMythic, collectionCompletionPercent[3], 64618243);
			}
			if (XDebug.Verify(this.SettingsPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 689))
			{
				// Settings show on one's own profile and status on anyone else's, so exactly one
				// of the two panels is active.
				this.SettingsPanel.gameObject.SetActive(this.IsMe);
			}
			if (XDebug.Verify(this.StatusPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 694))
			{
				this.StatusPanel.gameObject.SetActive(!this.IsMe);
			}
			// Online status applies only to other real players; one's own profile and mobs hide
			// it.
			if (this.verifySetActive(this.OnlineStatus, !this.IsMe && !this.IsMob, 64618244))
			{
				// The Online and Offline keys are localized, and the colours come from the
				// inspector fields OnlineTextColor and OfflineTextColor.
				this.OnlineStatus.text = Localization.Get(profile.Online ? "Online" : "Offline");
				this.OnlineStatus.color = (profile.Online ? this.OnlineTextColor : this.OfflineTextColor);
			}
			// Back appears when there is history to return to, or on another player's profile,
			// where it closes the panel.
			bool visibility = PlayerProfileDetailsPanel.history.Count > 0 || !this.IsMe;
			// Example: one's own profile with an empty history hides Back; any other profile, or
			// one's own reached through browsing, shows it.
			ProxyButton.VerifySetButtonActive(this.BackButton, visibility);
			// The same condition as showLogoutButton below, so the account panel and the logout
			// button appear together.
			bool showAccountPanel = this.IsMe && SceneSingleton<MainMenu2>.IsInstantiated && GlobalSingleton<ClientController>.Instance.IsLoggedIn;
			if (XDebug.Verify(this.AccountPanel != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 708))
			{
				// The account panel is also hidden when profile is null, on the early return in
				// show.
				this.AccountPanel.gameObject.SetActive(showAccountPanel);
			}
			// Link buttons and link codes apply only to one's own profile in the main menu, and
			// never in stand-alone mode.
			if (!GlobalSingleton<ClientController>.Instance.IsStandAlone && this.IsMe && SceneSingleton<MainMenu2>.IsInstantiated)
			{
				this.UpdateLinkedOAuthProviders();
				// The link code is refetched when absent or older than 30 minutes. Link buttons
				// stay non-interactive until a code arrives.
				if (PlayerProfileDetailsPanel.LinkCode == null || DateTime.UtcNow >= PlayerProfileDetailsPanel.LinkCodeTime + TimeSpan.FromMinutes(30.0))
				{
					// The reply reaches onLinkOAuthBrowserLinkCodeReceived, which stores the code
					// and time. Example: a code 29 minutes old is reused, while at 30 minutes or
					// more a new one is requested.
					GlobalSingleton<ClientController>.Instance.LinkOAuthBrowser(new Action<XResult<string>>(this.onLinkOAuthBrowserLinkCodeReceived));
				}
			}
			// The notifications button is hidden for every profile, and the language button is
			// shown on one's own profile but never made interactive here.
			this.verifySetActive(this.NotificationsButton, false, 64618246);
			if (this.verifySetActive(this.LanguageButton, this.IsMe, 64618247))
			{
				ProxyButton.VerifySetButtonInteractable(this.LanguageButton, false);
			}
			bool showLogoutButton = this.IsMe && SceneSingleton<MainMenu2>.IsInstantiated && GlobalSingleton<ClientController>.Instance.IsLoggedIn;
			// verifySetActive returns the requested state, so the logout button is made
			// interactable only when it is also shown.
			if (this.verifySetActive(this.LogoutButton, showLogoutButton, 64618248))
			{
				ProxyButton.VerifySetButtonInteractable(this.LogoutButton, showLogoutButton);
			}
			// For another player's profile both reward initializers return at once, leaving the
			// reward lists as they were. For one's own profile they are rebuilt; the scroll target
			// is skipped only when re-showing the same visible profile.
			this.initPlayerLevelPanel(this.IsMe, !reshowingSameProfile);
			this.initMaatPanel(this.IsMe, !reshowingSameProfile);
			// Pages are rebuilt after the reward lists are filled; updateTabs then highlights the
			// tab nearest the current scroll position.
			this.setupMiddlePanels(profile.IsMob, this.IsMe);
			this.updateTabs();
			if (profile.IsMob && profile.MobGuid != GUID.Invalid)
			{
				if (XDebug.Verify(this.LoreText != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 748))
				{
					string loreKey = null;
					MobData mobData = MTSingleton<WorldDatabase>.Instance.TryGetMob(profile.MobGuid);
					if (mobData != null)
					{
						loreKey = mobData.Lore;
					}
					// An empty or missing lore key gives empty text without a lookup; a profile
					// without a MobGuid leaves the previous lore text as it is.
					this.LoreText.text = (string.IsNullOrEmpty(loreKey) ? "" : Localization.TryGet(loreKey));
				}
			}
			// Stored before the history branch, because onRetrieveMatchHistory restores this
			// position when it draws, whether now or when the reply arrives.
			this.targetMatchHistoryScrollPos = scrollPos;
			// Cached history, or a computer opponent (which has none), is drawn straight away.
			// Otherwise the server is asked and onRetrieveMatchHistory draws the reply.
			if (profile.MatchHistory != null || this.IsMob)
			{
				// Passing null means there is no new message, so only the cached list is drawn; a
				// mob with no cached history clears the list instead.
				this.onRetrieveMatchHistory(null);
			}
			else if (XDebug.Verify(GlobalSingleton<ClientController>.Instance.IsLoggedIn, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 765))
			{
				// Only sent when logged in; the reply is matched to the shown profile by id in
				// onRetrieveMatchHistory.
				GlobalSingleton<ClientController>.Instance.Send(new GetMatchHistoryMessage_ClFe(profile.Id));
			}
			if (XDebug.Verify(this.MiddlePanelScroll != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 770) && page != null)
			{
				// The page scroll waits a frame in the coroutine, because content width and the
				// active panels are only settled after layout.
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.scrollPageCoroutine, this.doScrollToPage(page));
			}
			// The sound plays on every successful show, including a re-show of the same profile.
			GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D(0f, -1f, 1f, 0f);
		}

		/// <summary>
		/// Labels the button from the current sign-up flag and binds its click handler again; the
		/// labels are localization keys because LocalizeText is set.
		/// </summary>
		private void UpdateNotificationsButton()
		{
			if (XDebug.Verify(this.NotificationsButton != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 781))
			{
				this.NotificationsButton.LocalizeText = true;
				this.NotificationsButton.Text = (GlobalSingleton<ClientController>.Instance.PlayerData.IsSignedUpForMobileNotifications ? "NotificationsOn" : "NotificationsOff");
				this.NotificationsButton.SetButtonClickHandler(new UnityAction(this.OnNotificationsButtonClicked));
			}
		}

		/// <summary>
		/// Toggles the mobile notification sign-up on the server and disables the button until the
		/// callback runs.
		/// </summary>
		private void OnNotificationsButtonClicked()
		{
			if (XDebug.Verify(this.NotificationsButton != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 792))
			{
				this.NotificationsButton.Interactable = false;
				// The request asks for the opposite of the current flag.
				GlobalSingleton<ClientController>.Instance.SetIsSignedUpForMobileNotifications(!GlobalSingleton<ClientController>.Instance.PlayerData.IsSignedUpForMobileNotifications, delegate(string error)
				{
					// The callback ignores its error argument and decides from the flag as it then
					// stands; local notifications are cleared only when the player ends up signed
					// out.
					if (!GlobalSingleton<ClientController>.Instance.PlayerData.IsSignedUpForMobileNotifications)
					{
						GlobalSingleton<LocalNotificationController>.Instance.ClearNotifications();
					}
					this.UpdateNotificationsButton();
					this.NotificationsButton.Interactable = true;
				});
			}
		}

		/// <summary>
		/// Jumps straight to a page by name after one frame, without the tween; an unknown name
		/// makes getPageIndex log and return -1, and nothing moves.
		/// </summary>
		private IEnumerator doScrollToPage(string page)
		{
			yield return null;
			int pageIndex = this.getPageIndex(page);
			if (pageIndex >= 0)
			{
				// The position is set directly, so refreshScrollPosition is not involved here.
				this.MiddlePanelScroll.horizontalNormalizedPosition = this.getScrollTarget(pageIndex);
				this.updateTabs();
			}
			yield break;
		}

		/// <summary>
		/// Sets a vertical normalized position one frame after being started, giving layout a frame
		/// to apply the content height set just before.
		/// </summary>
		private IEnumerator doScrollVert(ScrollRect scroll, float position)
		{
			yield return null;
			scroll.verticalNormalizedPosition = position;
			yield break;
		}

		/// <summary>
		/// A missing progress bar is logged with verifyId rather than throwing, so the other bars
		/// still fill.
		/// </summary>
		private void verifySetCompletionProportion(PlayerProfilePanelCollectionRarityProgress collectionProgress, float proportionComplete, int verifyId)
		{
			if (collectionProgress != null)
			{
				collectionProgress.ProportionComplete = proportionComplete;
				return;
			}
			XDebug.LogWarning<int>("collectionProgress is null. VerifyID: {0}", verifyId, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 838);
		}

		/// <summary>
		/// Reads the latest ranking entry and turns its rp into a rank code through Ranking's tier
		/// and level helpers; a missing profile or ranking gives the localized unranked text.
		/// </summary>
		private string getCurrentRank()
		{
			string result = Localization.Get("unranked");
			if (this.profile == null || this.profile.Ranking == null)
			{
				return result;
			}
			int season;
			DBID leagueId;
			int rp;
			// The rank is shown only when the latest ranking entry is from the current season;
			// otherwise it reads 'unranked'.
			this.profile.Ranking.GetLatestInfo(out season, out leagueId, out rp);
			// Example: a latest entry from the previous season gives unranked even when its rp is
			// high.
			if (season == GlobalSingleton<ClientController>.Instance.CurrentSeason)
			{
				result = Ranking.GetRankCode(Ranking.GetRankTierFromRP(rp), Ranking.GetRankLevelFromRP(rp));
			}
			return result;
		}

		/// <summary>
		/// Gives the rank code for the best HighestRP across every ranking entry, or unranked when
		/// there are no entries.
		/// </summary>
		private string getHighestRank()
		{
			string result = Localization.Get("unranked");
			// Unlike getCurrentRank, this reads profile without a null check, so it needs a
			// profile to be set.
			if (this.profile.Ranking != null && this.profile.Ranking.Data != null && this.profile.Ranking.Data.Count > 0)
			{
				// Example: entries with HighestRP 120, 340 and 90 give 340; entries that are all 0
				// or below leave 0, still shown as a rank code.
				int highestRP = 0;
				using (List<Ranking.Node>.Enumerator enumerator = this.profile.Ranking.Data.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Ranking.Node node = enumerator.Current;
						// The peak is the largest HighestRP over all seasons, starting from 0.
						highestRP = Math.Max(highestRP, node.HighestRP);
					}
				}
				result = Ranking.GetRankCode(Ranking.GetRankTierFromRP(highestRP), Ranking.GetRankLevelFromRP(highestRP));
			}
			return result;
		}

		/// <summary>
		/// Wins in the current season, from the W field of the matching ranking entry.
		/// </summary>
		private int getCurrentSeasonWins()
		{
			int result = 0;
			if (this.profile.Ranking != null && this.profile.Ranking.Data != null && this.profile.Ranking.Data.Count > 0)
			{
				using (List<Ranking.Node>.Enumerator enumerator = this.profile.Ranking.Data.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Ranking.Node node = enumerator.Current;
						// Takes the wins of the first entry for the current season; with no such
						// entry it returns 0.
						if (node.Season == GlobalSingleton<ClientController>.Instance.CurrentSeason)
						{
							result = node.W;
							break;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Total wins across every ranking entry, all seasons together. Example: seasons with 5, 12
		/// and 0 wins give 17.
		/// </summary>
		private int getLadderWins()
		{
			int wins = 0;
			if (this.profile.Ranking != null && this.profile.Ranking.Data != null && this.profile.Ranking.Data.Count > 0)
			{
				using (List<Ranking.Node>.Enumerator enumerator = this.profile.Ranking.Data.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Ranking.Node node = enumerator.Current;
						wins += node.W;
					}
				}
			}
			return wins;
		}

		/// <summary>
		/// Sets the element's active state and returns the requested state; a missing element logs
		/// a warning with verifyId and returns false, so the caller skips filling it.
		/// </summary>
		private bool verifySetActive(MonoBehaviour component, bool value, int verifyId)
		{
			if (component != null)
			{
				component.gameObject.SetActive(value);
				// Returns the requested state, so callers can fill content only when the element
				// is shown.
				return value;
			}
			XDebug.LogWarning<int>("Component is null. VerifyID: {0}", verifyId, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 919);
			return false;
		}

		/// <summary>
		/// Also activates the element, so a text hidden for a previous profile reappears once it is
		/// given a value.
		/// </summary>
		private void verifySetText(Text textUi, string text, int verifyId)
		{
			if (textUi != null)
			{
				textUi.gameObject.SetActive(true);
				textUi.text = text;
				return;
			}
			XDebug.LogWarning<int>("Text element is null. VerifyID: {0}", verifyId, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 934);
		}

		/// <summary>
		/// Changes only the colour; a missing element logs a warning with verifyId.
		/// </summary>
		private void verifySetTextColor(Text textUi, Color color, int verifyId)
		{
			if (textUi != null)
			{
				textUi.color = color;
				return;
			}
			XDebug.LogWarning<int>("Text element is null. VerifyID: {0}", verifyId, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 947);
		}

		/// <summary>
		/// Opens a text input dialog prefilled with the current name, limited in length and
		/// characters, with OK and Cancel buttons.
		/// </summary>
		private void onEditNameButtonClicked()
		{
			if (!XDebug.Verify(this.IsMe, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 954))
			{
				return;
			}
			TextInputDialogConfig textInputDialogConfig = new TextInputDialogConfig();
			textInputDialogConfig.Prompt = Localization.Get("InputPlayerName");
			textInputDialogConfig.InputInitialValue = this.profile.Name;
			// At most 15 characters, and only the characters allowed by playerNameValidateChar.
			// The full name rules are checked when OK is pressed.
			textInputDialogConfig.InputCharacterLimit = 15;
			// playerNameValidateChar runs on each typed character and can drop it.
			textInputDialogConfig.InputCharValidate = new InputField.OnValidateInput(this.playerNameValidateChar);
			textInputDialogConfig.ButtonConfigs.Add(new ButtonConfig
			{
				ButtonText = Localization.Get("OK"),
				OnClick = delegate()
				{
					string playerName = TextInputDialog.Instance.Input.Instance.text;
					// ValidatePlayerName gives localization keys for every rule the name breaks,
					// checked against the client's chat filter.
					IEnumerable<string> enumerable = AccountDataShared.ValidatePlayerName(BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ChatFilter, playerName);
					List<string> list = new List<string>();
					foreach (string key in enumerable)
					{
						list.Add(Localization.Get(key));
					}
					// All messages are joined with newlines into one OK dialog. The input dialog
					// stays open, so the player can correct the name and press OK again.
					if (list.Count > 0)
					{
						GameDialog.ShowOk(string.Join("\n", list.ToArray()), null);
						return;
					}
					// Only a name that passes validation closes the input dialog, using the token
					// held by its config, and shows a ChangingName progress dialog.
					TextInputDialog.Hide(textInputDialogConfig.Token);
					int changingNameToken = GameDialog.Show(Localization.Get("ChangingName"), 0f, -1f);
					BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ChangePlayerName(playerName, delegate(NetMessage untypedResponse)
					{
						// The progress dialog closes on every reply, before the reply type is
						// checked.
						GameDialog.Hide(changingNameToken);
						if (untypedResponse is SuccessMessage)
						{
							// On success only the on-screen name changes; profile.Name is not
							// updated here.
							this.NameField.text = playerName;
							return;
						}
						// An ErrorMessage reply only closes the progress dialog; any other unknown
						// type is logged and shown as an internal error.
						if (!(untypedResponse is ErrorMessage))
						{
							XDebug.LogWarning<NetMessage>("Unhandled response: {0}", untypedResponse, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1002);
							GameDialog.ShowOk(Localization.Get("InternalError"), null);
						}
					});
				}
			});
			textInputDialogConfig.AddCancelButton();
			TextInputDialog.Show(textInputDialogConfig);
		}

		private char playerNameValidateChar(string text, int charIndex, char ch)
		{
			// Allowed characters are ASCII letters, digits, space and the listed punctuation.
			// Example: '.' and accented letters are dropped.
			if ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".IndexOf(ch) < 0)
			{
				// Returning '\0' tells the InputField to drop the typed character.
				return '\0';
			}
			return ch;
		}

		/// <summary>
		/// Opens the portrait selector through the main menu; it only acts on one's own profile,
		/// and does nothing outside the main menu scene.
		/// </summary>
		private void onProfilePortraitButtonClicked()
		{
			if (!XDebug.Verify(this.IsMe, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1027))
			{
				return;
			}
			if (SceneSingleton<MainMenu2>.IsInstantiated)
			{
				SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.PortraitSelect, false, null);
			}
		}

		/// <summary>
		/// Unlike the Google and Facebook buttons, this one opens a menu panel instead of a browser
		/// URL.
		/// </summary>
		private void onLinkToObvaBexButtonClicked()
		{
			SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.LinkRegisterRhinoAccountPanel, false, null);
		}

		/// <summary>
		/// Shows a cancellable "log in with browser" dialog and keeps its token, so onAccountLinked
		/// or the Cancel button can close it.
		/// </summary>
		private void onLinkToOAuthProviderClicked(OAuthProvider oauthProvider)
		{
			if (!XDebug.Verify(this.IsMe, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1046))
			{
				return;
			}
			string text = Localization.Get("OAuthLoginWithBrowser");
			string buttonText = Localization.Get("Cancel");
			// Showing a new dialog replaces the stored token.
			this.LoginWithBrowserDialogToken = GameDialog.Show(text, buttonText, new Action<int>(this.onLoginWithBrowserCancel), 0f, -1f);
		}

		/// <summary>
		/// Cancel only closes the dialog here; the LinkCode stays as it is.
		/// </summary>
		private void onLoginWithBrowserCancel(int dialogToken)
		{
			this.hideLoginWithBrowserDialog();
		}

		/// <summary>
		/// Callback for the link code request started in UpdateProfileData; the buttons are
		/// refreshed whatever the result.
		/// </summary>
		private void onLinkOAuthBrowserLinkCodeReceived(XResult<string> linkCodeXResult)
		{
			if (linkCodeXResult.IsFaulted)
			{
				XDebug.LogWarning<XResultError>("Failed to get oauth link code: {0}", linkCodeXResult.Error, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1067);
				// A failure clears the code, which makes every unlinked link button
				// non-interactive until a later show fetches a new one.
				PlayerProfileDetailsPanel.LinkCode = null;
			}
			else
			{
				// LinkCodeTime records when the code arrived, for the 30-minute refresh check in
				// UpdateProfileData.
				PlayerProfileDetailsPanel.LinkCode = linkCodeXResult.Result;
				PlayerProfileDetailsPanel.LinkCodeTime = DateTime.UtcNow;
			}
			this.UpdateLinkedOAuthProviders();
		}

		/// <summary>
		/// Hides the browser dialog by its stored token, then resets the token to 0.
		/// </summary>
		private void hideLoginWithBrowserDialog()
		{
			GameDialog.Hide(this.LoginWithBrowserDialogToken);
			this.LoginWithBrowserDialogToken = 0;
		}

		/// <summary>
		/// Handler for the server notice that the browser-side link finished, registered in
		/// initialize.
		/// </summary>
		private void onAccountLinked(NetMessage untypedMessage)
		{
			if (!XDebug.Verify(untypedMessage is LinkOAuthProviderBrowserLinked_FeCl, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1091))
			{
				return;
			}
			// Closes the dialog opened by onLinkToOAuthProviderClicked before the buttons are
			// refreshed.
			this.hideLoginWithBrowserDialog();
			// Once an account is linked the code is dropped, so a new one is needed before linking
			// another provider.
			PlayerProfileDetailsPanel.LinkCode = null;
			// The refresh reads PlayerData.LinkedOAuthProviders, so the newly linked provider
			// shows its linked label once that set contains it.
			this.UpdateLinkedOAuthProviders();
		}

		/// <summary>
		/// Handles a local Google sign-in result: success sends the returned code to LinkOAuth with
		/// a cancellation token, and each failure code shows its own localized OK dialog.
		/// </summary>
		private void onLoggedInWithGoogleLocally(LoginWithGoogleResult result)
		{
			switch (result.ErrorCode)
			{
			case LoginWithGoogleResultErrorCode.Success:
			{
				// The token source is created even without the main menu; then no cancel modal is
				// shown and nothing cancels it.
				CancellationTokenSource cancel = new CancellationTokenSource();
				if (SceneSingleton<MainMenu2>.IsInstantiated)
				{
					SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_AccountLinking"), true);
					EventHandler<CancelModalPanelClosedEventArgs> onClosed = null;
					// The handler removes itself before cancelling, so it fires only once per
					// linking attempt.
					onClosed = delegate(object sender, CancelModalPanelClosedEventArgs args)
					{
						// The handler unsubscribes before cancelling, so a later close of the
						// shared cancel modal does not cancel this attempt again.
						CancelModalPanel.Instance.Closed -= onClosed;
						cancel.Cancel();
					};
					CancelModalPanel.Instance.Closed += onClosed;
				}
				OAuthProvider oauthProvider = OAuthProvider.Google;
				// The result goes to onOAuthLinked, which also closes the cancel modal.
				GlobalSingleton<ClientController>.Instance.LinkOAuth(oauthProvider, result.Code, cancel.Token, new Action<XResult>(this.onOAuthLinked));
				return;
			}
			case LoginWithGoogleResultErrorCode.NetworkError:
				GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_NetworkError"), null);
				return;
			case LoginWithGoogleResultErrorCode.Timeout:
				GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_Timeout"), null);
				return;
			case LoginWithGoogleResultErrorCode.SignInCancelled:
				GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_Cancelled"), null);
				return;
			case LoginWithGoogleResultErrorCode.SignInFailed:
				GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_SignInFailed"), null);
				return;
			case LoginWithGoogleResultErrorCode.InternalError:
			// Both internal error codes share one message; unknown codes below are logged and get
			// the same message.
			case LoginWithGoogleResultErrorCode.CcgInternalError:
				GameDialog.ShowOk(Localization.Get("InternalError"), null);
				return;
			default:
				XDebug.LogWarning<LoginWithGoogleResultErrorCode>("Unhandled login result: {0}", result.ErrorCode, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1143);
				GameDialog.ShowOk(Localization.Get("InternalError"), null);
				return;
			}
		}

		/// <summary>
		/// Closes the cancel modal, refreshes the link buttons, then shows the server's error text
		/// used as a localization key, or the success message.
		/// </summary>
		private void onOAuthLinked(XResult result)
		{
			if (SceneSingleton<MainMenu2>.IsInstantiated)
			{
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel, true, false);
			}
			this.UpdateLinkedOAuthProviders();
			string text;
			if (result.IsFaulted)
			{
				text = Localization.Get(result.Error.ErrorMsg);
			}
			else
			{
				text = Localization.Get("MainMenu_AccountLinked");
			}
			GameDialog.ShowOk(text, null);
		}

		/// <summary>
		/// Starts logout through the main menu on one's own profile only.
		/// </summary>
		private void onLogoutButtonClicked()
		{
			if (!XDebug.Verify(this.IsMe, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1172))
			{
				return;
			}
			// The whole panel is made non-interactive so nothing can be pressed while the logout
			// flow runs.
			this.Interactable = false;
			// The panel is re-enabled when a game dialog closes, which covers the logout
			// confirmation being cancelled.
			ModalStates.Instance.Changed += this.onModalStatesChangedDuringLogoutPanel;
			// MainMenu2.Instance is used without an IsInstantiated check; the button is only shown
			// when the main menu exists.
			SceneSingleton<MainMenu2>.Instance.OnClickLogoutButton();
		}

		/// <summary>
		/// Only a GameDialog state being cleared re-enables the panel; setting that state and
		/// changes to other modal states are ignored.
		/// </summary>
		private void onModalStatesChangedDuringLogoutPanel(object sender, ModalStateChangedArgs args)
		{
			if (args.State == ModalState.GameDialog && !args.Set)
			{
				this.Interactable = true;
			}
		}

		/// <summary>
		/// Puts the highlight on the tab of the page nearest the scroll position and reports
		/// whether the highlight moved.
		/// </summary>
		private bool updateTabs()
		{
			bool result = false;
			if (XDebug.Verify(this.activeTabs != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1195))
			{
				int curPage = this.getCurPage();
				// getCurPage never returns below 0, so only the upper bound and the tab itself are
				// checked.
				if (XDebug.Verify(curPage < this.activeTabs.Count && this.activeTabs[curPage] != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1198))
				{
					// Returns true only when the highlighted tab actually changed; callers use
					// this to play the transition sound once.
					result = !this.activeTabs[curPage].isOn;
					// ignoreToggle keeps the tab listener from treating this programmatic isOn
					// change as a click, which would start another scroll. The finally block keeps
					// the counter balanced if setting isOn throws.
					try
					{
						// ignoreToggle is a counter rather than a flag, so nested calls stay
						// suppressed until the outermost one finishes.
						this.ignoreToggle++;
						this.activeTabs[curPage].isOn = true;
					}
					finally
					{
						this.ignoreToggle--;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Stops any running snap tween so it does not fight the finger, and records when and where
		/// the drag began for the fast-swipe test in OnEndDrag.
		/// </summary>
		public void OnBeginDrag(PointerEventData eventData)
		{
			this.refreshScrollPosition = false;
			this.beginDragTime = Time.time;
			this.beginDragPos = eventData.position;
		}

		/// <summary>
		/// Finds the visible page whose start is nearest the horizontal scroll position; returns 0
		/// when the pager or page list is missing or empty.
		/// </summary>
		private int getCurPage()
		{
			if (!XDebug.Verify(this.MiddlePanelScroll && this.activePanels != null && this.activePanels.Count > 0, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1226))
			{
				return 0;
			}
			// Scrollable width, floored at 1 so the division below never divides by zero when the
			// content fits inside the viewport.
			float scrollableWidth = XMath.Max<float>(1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);
			// Starting at -1 with the largest float means the first page always becomes the first
			// candidate.
			int result = -1;
			float nearestDistance = float.MaxValue;
			float pageStart = 0f;
			for (int i = 0; i < this.activePanels.Count; i++)
			{
				// The current page is the one whose left edge, as a normalized offset, is nearest
				// the scroll position. Example: panels 400 wide, viewport 400, content 1200 gives
				// a scrollable width of 800; at position 0.5 the page starts are 0, 0.5 and 1, so
				// page 1 is chosen.
				float distance = XMath.Abs(pageStart / scrollableWidth - this.MiddlePanelScroll.horizontalNormalizedPosition);
				// A strict comparison keeps the earlier page on a tie.
				if (distance < nearestDistance)
				{
					nearestDistance = distance;
					result = i;
				}
				// pageStart adds the widths of visible pages only, matching the layout built in
				// setupMiddlePanels.
				pageStart += this.activePanels[i].rect.width;
			}
			// result is -1 only when the loop never runs; the Verify above already returns 0 for
			// an empty list.
			return XMath.Max<int>(0, result);
		}

		/// <summary>
		/// The name of the page nearest the scroll position, or null with no pages; history entries
		/// and panel-stack entries store this as the page.
		/// </summary>
		private string curPageName
		{
			get
			{
				int curPage = this.getCurPage();
				if (!XDebug.Verify(curPage >= 0 && curPage < this.activePanels.Count, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1254))
				{
					return null;
				}
				return this.activePanels[curPage].gameObject.name;
			}
		}

		/// <summary>
		/// Searches visible pages only, so a saved page hidden for this profile, such as LorePanel
		/// on a player, logs an error and gives -1.
		/// </summary>
		private int getPageIndex(string name)
		{
			if (!XDebug.Verify(this.activePanels != null, "PlayerProfileDetailsPanel: activePanels is null", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1266))
			{
				return -1;
			}
			for (int i = 0; i < this.activePanels.Count; i++)
			{
				if (string.Compare(this.activePanels[i].gameObject.name, name) == 0)
				{
					return i;
				}
			}
			XDebug.LogError("PlayerProfileDetailsPanel: Failed to find page:" + name, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1277);
			return -1;
		}

		/// <summary>
		/// Gives the normalized horizontal position of a page's start. Example: three 400-wide
		/// pages in a 400-wide viewport (scrollable 800) give 0, 0.5 and 1; a negative or too large
		/// index gives 0.
		/// </summary>
		private float getScrollTarget(int page)
		{
			if (page < 0)
			{
				return 0f;
			}
			// The floor of 1 keeps the division defined when all content fits in the viewport;
			// every target is then 0, clamped.
			float scrollableWidth = XMath.Max<float>(1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);
			float pageStart = 0f;
			for (int i = 0; i < this.activePanels.Count; i++)
			{
				if (this.activePanels[i].gameObject.activeSelf)
				{
					if (i == page)
					{
						// Same normalization as getCurPage, so scrolling to a page and reading the
						// page back agree. Clamped because the last pages can start past the
						// scrollable width.
						return XMath.Clamp<float>(pageStart / scrollableWidth, 0f, 1f);
					}
					pageStart += this.activePanels[i].rect.width;
				}
			}
			return 0f;
		}

		/// <summary>
		/// Steps delta pages from the current one, clamped to the visible range, and returns false
		/// when the clamp leaves it on the same page, for example delta +1 on the last page.
		/// </summary>
		public bool ScrollPage(int delta)
		{
			if (!XDebug.Verify(this.activePanels != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1309))
			{
				return false;
			}
			int curPage = this.getCurPage();
			// With no pages, the range 0 to -1 is passed to the clamp.
			int targetPage = XMath.Clamp<int>(curPage + delta, 0, this.activePanels.Count - 1);
			if (targetPage == curPage)
			{
				return false;
			}
			// onClickTab sets up the tween and plays the page sound; the move itself happens over
			// later Update calls.
			this.onClickTab(targetPage);
			// Normalized distance is turned back into pixels so the tween duration depends on
			// travel distance at ScrollSpeed pixels per second. A ScrollSpeed of zero or less
			// falls back to 1000.
			return true;
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			// Hands the position back to the tween in Update as soon as the finger lifts.
			this.refreshScrollPosition = true;
			int pageStep = 0;
			// A quick swipe (within FastSwipeTimeThreshold seconds and at least
			// FastSwipeDistanceThreshold pixels) moves one page against the drag direction.
			// Otherwise the scroll snaps to the nearest page.
			if (Time.time - this.beginDragTime <= this.FastSwipeTimeThreshold)
			{
				// Only horizontal travel counts; vertical movement during the drag is ignored.
				float dragDeltaX = eventData.position.x - this.beginDragPos.x;
				if (XMath.Abs(dragDeltaX) >= this.FastSwipeDistanceThreshold)
				{
					// Dragging right (positive dx) reveals the previous page, so it steps -1.
					pageStep = ((dragDeltaX > 0f) ? -1 : 1);
				}
			}
			// The tween starts from where the content was left, so the snap continues smoothly
			// from the release point.
			this.scrollSource = this.MiddlePanelScroll.horizontalNormalizedPosition;
			// Example: on page 1 of 3, a quick drag with dx -50 gives pageStep +1 and a target of
			// page 2; a slow drag keeps pageStep 0 and snaps to the nearest page.
			this.scrollTarget = this.getScrollTarget(XMath.Clamp<int>(this.getCurPage() + pageStep, 0, this.activePanels.Count - 1));
			// The normalized distance is converted back to pixels with the same scrollable width
			// used by getScrollTarget.
			float scrollableWidth = XMath.Max<float>(1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);
			float scrollDistance = XMath.Abs(this.scrollTarget - this.scrollSource) * scrollableWidth;
			this.scrollBeginTime = Time.time;
			// Duration = pixel distance / speed. Example: 0.5 of an 800px scroll is 400px, which
			// at 500 px/s takes 0.8 s.
			this.scrollEndTime = this.scrollBeginTime + scrollDistance / ((this.ScrollSpeed > 0f) ? this.ScrollSpeed : 1000f);
		}

		/// <summary>
		/// While dragging, the highlighted tab follows the nearest page live, and the minor sound
		/// plays each time that page changes.
		/// </summary>
		public void OnDrag(PointerEventData eventData)
		{
			if (this.updateTabs())
			{
				GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor?.Play2D(0f, -1f, 1f, 0f);
			}
		}

		/// <summary>
		/// Same tween setup as OnEndDrag, but aimed at index; called by the tab listeners and by
		/// ScrollPage.
		/// </summary>
		private void onClickTab(int index)
		{
			this.refreshScrollPosition = true;
			this.scrollSource = this.MiddlePanelScroll.horizontalNormalizedPosition;
			// The index is clamped to the visible pages, so an out-of-range value lands on the
			// first or last page.
			this.scrollTarget = this.getScrollTarget(XMath.Clamp<int>(index, 0, this.activePanels.Count - 1));
			float scrollableWidth = XMath.Max<float>(1f, this.MiddlePanelScroll.content.rect.width - this.MiddlePanelScroll.viewport.rect.width);
			float scrollDistance = XMath.Abs(this.scrollTarget - this.scrollSource) * scrollableWidth;
			this.scrollBeginTime = Time.time;
			// Clicking the tab of the page already shown gives a distance of 0, so end equals
			// begin and Update finishes the tween in one frame.
			this.scrollEndTime = this.scrollBeginTime + scrollDistance / ((this.ScrollSpeed > 0f) ? this.ScrollSpeed : 1000f);
			GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor?.Play2D(0f, -1f, 1f, 0f);
		}

		/// <summary>
		/// Builds the list of levels that carry rewards for one's own profile, sizes the scroll
		/// content to fit them, fills the visible slugs, and when setvpos is set scrolls to the
		/// first unclaimed reward.
		/// </summary>
		private void initPlayerLevelPanel(bool isMe, bool setvpos = true)
		{
			if (!XDebug.Verify(this.PlayerLevelScroll != null && this.PlayerLevelScroll.viewport != null && this.PlayerLevelScroll.content != null && this.PlayerLevelSlugPrefab != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1372))
			{
				return;
			}
			if (!isMe)
			{
				return;
			}
			// A new list is built on each call, so rewards follow the current database contents.
			this.rewardLevels = new List<PlayerLevelData>();
			int firstUnclaimed = -1;
			// Scans levels 1 to MaxPlayerLevel-1 and keeps only levels that carry rewards.
			// firstUnclaimed becomes the list index of the first reward that is not yet claimed; a
			// null claimed set counts as nothing claimed.
			for (int i = 1; i < MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel; i++)
			{
				// Levels come from the world database one by one; a missing entry fails the check
				// and is skipped.
				PlayerLevelData playerLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(i);
				if (XDebug.Verify(playerLevelData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1386) && playerLevelData.Rewards != null && playerLevelData.Rewards.Count > 0)
				{
					this.rewardLevels.Add(playerLevelData);
					// ClaimedLevelRewards.Get is indexed by the level number, not by the position
					// in rewardLevels.
					if (firstUnclaimed < 0 && (GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards == null || !GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards.Get(playerLevelData.Level)))
					{
						firstUnclaimed = this.rewardLevels.Count - 1;
					}
				}
			}
			// Content height = padding + count * (slug height + spacing), never less than the
			// viewport, so a short list still fills the view.
			float contentHeight = this.PlayerLevelPadding.top + this.PlayerLevelPadding.bottom + this.rewardLevels.Count * (this.getSlugHeight(this.PlayerLevelScroll, this.playerLevelSlugs, this.PlayerLevelSlugPrefab) + this.PlayerLevelSpacing);
			// From now on scrolling calls onPlayerLevelScroll, which refreshes slugs without
			// forcing data. Example for the height above: padding 10 and 10, 20 rewards, slug 50
			// and spacing 10 give 20 + 20 × 60 = 1220.
			this.PlayerLevelScroll.ScrollHandler = new UnityAction<Vector2>(this.onPlayerLevelScroll);
			contentHeight = XMath.Max<float>(this.PlayerLevelScroll.viewport.rect.height, contentHeight);
			this.PlayerLevelScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
			// A forced refresh, so every visible slug gets the new data even when its index is
			// unchanged.
			this.RefreshPlayerLevelScroll();
			// Needs at least two rewards, because the formula below divides by count - 1.
			if (setvpos && XDebug.Verify((this.rewardLevels.Count > 1), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1403))
			{
				firstUnclaimed = XMath.Clamp<int>(firstUnclaimed, 0, this.rewardLevels.Count - 1);
				// Vertical normalized position has 1 at the top. Example: 11 rewards with the
				// first unclaimed at index 3 gives (11-3)/10 = 0.8.
				this.targetPlayerLevelScrollPos = (this.rewardLevels.Count - firstUnclaimed) / (float)(this.rewardLevels.Count - 1);
				// Example: with 11 rewards and the first unclaimed at index 0, the target is 11/10
				// = 1.1, clamped to 1, the top.
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.scrollVertCoroutine, this.doScrollVert(this.PlayerLevelScroll, XMath.Clamp<float>(this.targetPlayerLevelScrollPos, 0f, 1f)));
			}
		}

		/// <summary>
		/// Returns the row height of a reward slug, or 0 when none can be measured, which leaves
		/// the list with a content height of padding plus spacing per row.
		/// </summary>
		private float getSlugHeight(NestedScrollRect scrollrect, List<BaseRewardSlug> slugs, BaseRewardSlug prefab)
		{
			// Height is measured from an existing slug. If there is none, one prefab instance is
			// created and pooled, so it is later reused as a visible slug.
			BaseRewardSlug baseRewardSlug = scrollrect.content.GetComponentInChildren<BaseRewardSlug>();
			// A slug anywhere under the content is measured first, so no prefab is created once
			// one exists.
			if (baseRewardSlug == null)
			{
				if (!XDebug.Verify(slugs != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1419))
				{
					return 0f;
				}
				if (slugs.Count == 0)
				{
					// The created slug is added to the pool, so refreshRewardScroll reuses it as a
					// visible row.
					baseRewardSlug = UnityEngine.Object.Instantiate<BaseRewardSlug>(prefab, scrollrect.content);
					slugs.Add(baseRewardSlug);
				}
				else
				{
					baseRewardSlug = slugs[0];
				}
			}
			if (!XDebug.Verify(baseRewardSlug != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1433))
			{
				return 0f;
			}
			RectTransform component = baseRewardSlug.GetComponent<RectTransform>();
			if (!XDebug.Verify(component != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1438))
			{
				return 0f;
			}
			// The measured height is the RectTransform's rect height, which spacing is added to by
			// callers to get the row height.
			return component.rect.height;
		}

		/// <summary>
		/// Places a row at y; x is always reset to 0.
		/// </summary>
		private static void setAnchoredPosition(Transform transform, float y)
		{
			RectTransform component = transform.GetComponent<RectTransform>();
			if (XDebug.Verify(component != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1450))
			{
				component.anchoredPosition = new Vector2(0f, y);
			}
		}

		/// <summary>
		/// A forced refresh of the level list; the delegate casts each pooled slug to
		/// PlayerLevelSlug and gives it the level at its index and a reference to this panel.
		/// </summary>
		public void RefreshPlayerLevelScroll()
		{
			this.refreshRewardScroll(this.PlayerLevelScroll, this.PlayerLevelSlugPrefab, this.playerLevelSlugs, (this.rewardLevels != null) ? this.rewardLevels.Count : 0, this.PlayerLevelPadding, this.PlayerLevelSpacing, true, delegate(BaseRewardSlug slug, int index)
			{
				PlayerLevelSlug playerLevelSlug = slug as PlayerLevelSlug;
				if (XDebug.Verify(playerLevelSlug != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1463))
				{
					playerLevelSlug.SetData(this, index, this.rewardLevels[index]);
				}
			});
		}

		/// <summary>
		/// The same forced refresh for the Maat list, feeding each MaatRewardSlug the Maat entry at
		/// its index.
		/// </summary>
		public void RefreshMaatRewardScroll()
		{
			this.refreshRewardScroll(this.MaatRewardsScroll, this.MaatRewardSlugPrefab, this.maatRewardSlugs, (this.maatRewards != null) ? this.maatRewards.Count : 0, this.MaatRewardPadding, this.MaatRewardSpacing, true, delegate(BaseRewardSlug slug, int index)
			{
				MaatRewardSlug maatRewardSlug = slug as MaatRewardSlug;
				if (XDebug.Verify(maatRewardSlug != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1477))
				{
					maatRewardSlug.SetData(this, index, this.maatRewards[index]);
				}
			});
		}

		/// <summary>
		/// Scroll callback for the level list; unforced, so slugs whose index did not change keep
		/// their data.
		/// </summary>
		private void onPlayerLevelScroll(Vector2 value)
		{
			this.refreshRewardScroll(this.PlayerLevelScroll, this.PlayerLevelSlugPrefab, this.playerLevelSlugs, (this.rewardLevels != null) ? this.rewardLevels.Count : 0, this.PlayerLevelPadding, this.PlayerLevelSpacing, false, delegate(BaseRewardSlug slug, int index)
			{
				PlayerLevelSlug playerLevelSlug = slug as PlayerLevelSlug;
				if (XDebug.Verify(playerLevelSlug != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1491))
				{
					playerLevelSlug.SetData(this, index, this.rewardLevels[index]);
				}
			});
		}

		/// <summary>
		/// Scroll callback for the Maat list, registered in initMaatPanel; unforced like the level
		/// one.
		/// </summary>
		private void onMaatRewardScroll(Vector2 value)
		{
			this.refreshRewardScroll(this.MaatRewardsScroll, this.MaatRewardSlugPrefab, this.maatRewardSlugs, (this.maatRewards != null) ? this.maatRewards.Count : 0, this.MaatRewardPadding, this.MaatRewardSpacing, false, delegate(BaseRewardSlug slug, int index)
			{
				MaatRewardSlug maatRewardSlug = slug as MaatRewardSlug;
				if (XDebug.Verify(maatRewardSlug != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1505))
				{
					maatRewardSlug.SetData(this, index, this.maatRewards[index]);
				}
			});
		}

		/// <summary>
		/// Shared windowed renderer for the two reward lists: only rows near the viewport get a
		/// slug, pooled slugs are reused in order, new ones are created when the pool runs short,
		/// and the rest are hidden.
		/// </summary>
		private void refreshRewardScroll(NestedScrollRect scrollrect, BaseRewardSlug prefab, List<BaseRewardSlug> slugs, int count, RectOffset padding, float spacing, bool forceRefresh, Action<BaseRewardSlug, int> setData)
		{
			if (!XDebug.Verify(scrollrect != null && prefab != null && slugs != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1516))
			{
				return;
			}
			// Refreshing is skipped while the panel is inactive; Instantiate is not used on hidden
			// layouts.
			if (!base.isActiveAndEnabled)
			{
				// An inactive panel is left as it is; the next active refresh fills it.
				return;
			}
			if (!XDebug.Verify((count > 0), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1525))
			{
				return;
			}
			// The code treats the content's anchored y as how far the list is scrolled down from
			// the top.
			float y = scrollrect.content.anchoredPosition.y;
			Rect rect = scrollrect.viewport.rect;
			float viewportBottom = y + rect.height;
			// Each row is one slug height plus spacing; the first row starts after the top
			// padding.
			float rowHeight = this.getSlugHeight(scrollrect, slugs, prefab) + spacing;
			// Visible window of item indices, padded by one row above and two below so slugs are
			// placed before they scroll into view. Example: y=250, top=10, row=60 gives (240/60)-1
			// = 3 as the first index, clamped to [0, count-1].
			int firstIndex = XMath.Clamp<int>((int)((y - padding.top) / rowHeight) - 1, 0, count - 1);
			// Example: y=250, viewport 300, bottom padding 10, row 60 gives (560/60)+2 = 11,
			// clamped to count - 1.
			int lastIndex = XMath.Clamp<int>((int)((viewportBottom + padding.bottom) / rowHeight) + 2, 0, count - 1);
			int i = 0;
			// Slugs are reused in pool order, and slug i is reassigned to item j. setData runs
			// only when the index changes, unless forceRefresh is set.
			int j = firstIndex;
			// Window indices and pool positions advance together, so pool slot i shows item
			// firstIndex + i.
			while (j <= lastIndex)
			{
				if (i < slugs.Count)
				{
					BaseRewardSlug baseRewardSlug = slugs[i];
					if (!baseRewardSlug.gameObject.activeSelf)
					{
						baseRewardSlug.gameObject.SetActive(true);
					}
					// A slug keeps its data when it already shows item j, which makes plain
					// scrolling cheap.
					if (baseRewardSlug.Index != j || forceRefresh)
					{
						setData(baseRewardSlug, j);
					}
					// Items are laid out bottom-up, so index 0 sits at the top. Example: count=10,
					// j=0, row=60, bottom=5 gives y = 5 + 9.5*60 = 575.
					PlayerProfileDetailsPanel.setAnchoredPosition(baseRewardSlug.transform, padding.bottom + (count - (float)j - 0.5f) * rowHeight);
					// Row j's centre is (count - j - 0.5) rows above the bottom padding, so item 0
					// sits at the top.
					j++;
					i++;
				}
				else
				{
					// The pool grows only when more rows are visible than slugs exist, and new
					// slugs are kept for reuse.
					BaseRewardSlug newSlug = UnityEngine.Object.Instantiate<BaseRewardSlug>(prefab, scrollrect.content);
					if (!newSlug.gameObject.activeSelf)
					{
						newSlug.gameObject.SetActive(true);
					}
					if (newSlug.Index != j || forceRefresh)
					{
						setData(newSlug, j);
					}
					PlayerProfileDetailsPanel.setAnchoredPosition(newSlug.transform, padding.bottom + (count - (float)j - 0.5f) * rowHeight);
					slugs.Add(newSlug);
					j++;
					i++;
				}
			}
			// Pooled slugs beyond the visible window are deactivated rather than destroyed, so a
			// later scroll can reuse them.
			while (i < slugs.Count)
			{
				// Slugs past the window stay in the pool but inactive.
				BaseRewardSlug spareSlug = slugs[i];
				if (spareSlug.gameObject.activeSelf)
				{
					spareSlug.gameObject.SetActive(false);
				}
				i++;
			}
		}

		/// <summary>
		/// Builds the Maat reward list for one's own profile from entries 1 to MaxMaatIndex-1 that
		/// carry rewards, sizes the content, fills the visible slugs and, with setvpos, scrolls the
		/// list.
		/// </summary>
		private void initMaatPanel(bool isMe, bool setvpos = true)
		{
			if (!XDebug.Verify(this.MaatRewardsScroll != null && this.MaatRewardsScroll.viewport != null && this.MaatRewardsScroll.content != null && this.MaatRewardSlugPrefab != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1577))
			{
				return;
			}
			if (!isMe)
			{
				return;
			}
			// A new list on each call, as in initPlayerLevelPanel.
			this.maatRewards = new List<PlayerMaatData>();
			int firstUnclaimed = -1;
			for (int i = 1; i < MTSingleton<WorldDatabase>.Instance.MaxMaatIndex; i++)
			{
				PlayerMaatData playerMaatData = MTSingleton<WorldDatabase>.Instance.GetPlayerMaatData(i);
				if (XDebug.Verify(playerMaatData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1591) && playerMaatData.Rewards != null && playerMaatData.Rewards.Count > 0)
				{
					this.maatRewards.Add(playerMaatData);
				}
			}
			float contentHeight = this.MaatRewardPadding.top + this.MaatRewardPadding.bottom + this.maatRewards.Count * (this.getSlugHeight(this.MaatRewardsScroll, this.maatRewardSlugs, this.MaatRewardSlugPrefab) + this.MaatRewardSpacing);
			// Later scrolling calls onMaatRewardScroll, which refreshes without forcing data.
			this.MaatRewardsScroll.ScrollHandler = new UnityAction<Vector2>(this.onMaatRewardScroll);
			contentHeight = XMath.Max<float>(this.MaatRewardsScroll.viewport.rect.height, contentHeight);
			this.MaatRewardsScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
			this.RefreshMaatRewardScroll();
			// Needs at least two entries, because the position formula divides by count - 1.
			if (setvpos && XDebug.Verify((this.maatRewards.Count > 1), default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1608))
			{
				firstUnclaimed = XMath.Clamp<int>(firstUnclaimed, 0, this.maatRewards.Count - 1);
				// firstUnclaimed is never set above -1 here, so it clamps to 0 and the result is
				// count/(count-1), over 1, which the clamp below pins to the top.
				this.targetMaatRewardScrollPos = (this.maatRewards.Count - firstUnclaimed) / (float)(this.maatRewards.Count - 1);
				// Shares scrollVertCoroutine with the level panel, so starting this one stops a
				// pending level-panel scroll started earlier in the same show.
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref this.scrollVertCoroutine, this.doScrollVert(this.MaatRewardsScroll, XMath.Clamp<float>(this.targetMaatRewardScrollPos, 0f, 1f)));
			}
		}

		/// <summary>
		/// Destroys every child of the match history content, shrinks the content to the viewport
		/// height, and empties the entry pool.
		/// </summary>
		private void clearMatchHistory()
		{
			if (XDebug.Verify(this.MatchHistoryScroll != null && this.MatchHistoryScroll.viewport != null && this.MatchHistoryScroll.content != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1621))
			{
				while (this.MatchHistoryScroll.content.childCount > 0)
				{
					Transform child = this.MatchHistoryScroll.content.GetChild(0);
					// Destroy takes effect at the end of the frame, so detaching first is what
					// makes childCount drop and the loop end.
					child.SetParent(null);
					UnityEngine.Object.Destroy(child.gameObject);
				}
				// The empty content is sized to the viewport, so nothing is left to scroll.
				this.MatchHistoryScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, this.MatchHistoryScroll.viewport.rect.height);
			}
			// The pool is cleared even when the scroll reference is missing, so no destroyed
			// entries are reused later.
			this.matchHistorySlugs.Clear();
		}

		/// <summary>
		/// Serves both as the server reply handler and as the direct redraw path: a reply updates
		/// the shown profile's cached MatchHistory, then the list is sized and drawn from that
		/// cache.
		/// </summary>
		private void onRetrieveMatchHistory(NetMessage untypedMessage)
		{
			if (untypedMessage != null)
			{
				GetMatchHistoryMessage_FeCl getMatchHistoryMessage_FeCl = untypedMessage as GetMatchHistoryMessage_FeCl;
				// Replies for a profile other than the one now shown are ignored, because
				// navigation may have moved on before the reply arrived.
				if (XDebug.Verify(getMatchHistoryMessage_FeCl != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1641) && getMatchHistoryMessage_FeCl.Account == this.profile.Id)
				{
					// A reply for the shown profile without a match history leaves the old cache
					// in place.
					if (XDebug.Verify(getMatchHistoryMessage_FeCl.MatchHistory != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1643))
					{
						this.profile.MatchHistory = getMatchHistoryMessage_FeCl.MatchHistory;
					}
				}
			}
			// this.profile is read without a null check, so a reply arriving before any profile is
			// shown throws here or in the id comparison above.
			MatchHistory matchHistory = this.profile.MatchHistory;
			if (matchHistory == null)
			{
				// A missing history clears the list, which is how mobs end up with an empty page.
				this.clearMatchHistory();
				return;
			}
			bool hasMatchHistoryScroll = this.MatchHistoryScroll != null && this.MatchHistoryScroll.viewport != null && this.MatchHistoryScroll.content != null && this.MatchHistoryEntryPrefab != null;
			if (!XDebug.Verify(hasMatchHistoryScroll, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1656))
			{
				return;
			}
			// Example: padding 10 and 10, 30 matches, entry 50 and spacing 10 give 20 + 30 × 60 =
			// 1820, raised to the viewport height if that is larger.
			float contentHeight = this.MatchHistoryPadding.top + this.MatchHistoryPadding.bottom + matchHistory.Count * (this.getMatchHistorySlugHeight() + this.MatchHistorySpacing);
			contentHeight = XMath.Max<float>(this.MatchHistoryScroll.viewport.rect.height, contentHeight);
			this.MatchHistoryScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
			this.MatchHistoryScroll.ScrollHandler = new UnityAction<Vector2>(this.onMatchHistoryScroll);
			// Restores the saved vertical position before the slugs are placed, so the first
			// refresh fills the right window.
			this.MatchHistoryScroll.verticalNormalizedPosition = XMath.Clamp<float>(this.targetMatchHistoryScrollPos, 0f, 1f);
			// A forced refresh, so every visible entry shows this profile's matches even when
			// indices are unchanged.
			this.refreshMatchHistoryScroll(true);
		}

		/// <summary>
		/// Returns the row height of a match entry, creating and pooling one from the prefab when
		/// none exists.
		/// </summary>
		private float getMatchHistorySlugHeight()
		{
			MatchHistoryEntry matchHistoryEntry = this.MatchHistoryScroll.content.GetComponentInChildren<MatchHistoryEntry>();
			if (matchHistoryEntry == null)
			{
				if (!XDebug.Verify(this.matchHistorySlugs != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1677))
				{
					return 0f;
				}
				if (this.matchHistorySlugs.Count == 0)
				{
					matchHistoryEntry = UnityEngine.Object.Instantiate<MatchHistoryEntry>(this.MatchHistoryEntryPrefab, this.MatchHistoryScroll.content);
					this.matchHistorySlugs.Add(matchHistoryEntry);
				}
				else
				{
					matchHistoryEntry = this.matchHistorySlugs[0];
				}
			}
			if (!XDebug.Verify(matchHistoryEntry != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1691))
			{
				return 0f;
			}
			RectTransform component = matchHistoryEntry.GetComponent<RectTransform>();
			if (!XDebug.Verify(component != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1696))
			{
				return 0f;
			}
			return component.rect.height;
		}

		/// <summary>
		/// Scroll callback; unforced, so entries that still show the same index keep their data.
		/// </summary>
		private void onMatchHistoryScroll(Vector2 value)
		{
			this.refreshMatchHistoryScroll(false);
		}

		/// <summary>
		/// Same windowed pooling as refreshRewardScroll, applied to the matches in the order given
		/// by GetSortedByTime; entries get the replay option only while the main menu scene exists.
		/// </summary>
		private void refreshMatchHistoryScroll(bool forceRefresh)
		{
			if (!XDebug.Verify(this.profile != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1713))
			{
				return;
			}
			if (this.profile.MatchHistory == null)
			{
				return;
			}
			List<MatchEntry> sortedByTime = this.profile.MatchHistory.GetSortedByTime();
			int count = sortedByTime.Count;
			if (count <= 0)
			{
				return;
			}
			bool canReplay = SceneSingleton<MainMenu2>.IsInstantiated;
			float y = this.MatchHistoryScroll.content.anchoredPosition.y;
			Rect rect = this.MatchHistoryScroll.viewport.rect;
			float viewportBottom = y + rect.height;
			float rowHeight = this.getMatchHistorySlugHeight() + this.MatchHistorySpacing;
			int firstIndex = XMath.Clamp<int>((int)((y - this.MatchHistoryPadding.top) / rowHeight) - 1, 0, count - 1);
			int lastIndex = XMath.Clamp<int>((int)((viewportBottom + this.MatchHistoryPadding.bottom) / rowHeight) + 2, 0, count - 1);
			int i = 0;
			float bottomOffset = this.MatchHistoryPadding.bottom;
			rect = this.MatchHistoryScroll.viewport.rect;
			float height = rect.height;
			// The same content height as onRetrieveMatchHistory, before the viewport floor is
			// applied.
			float contentHeight = this.MatchHistoryPadding.top + this.MatchHistoryPadding.bottom + sortedByTime.Count * (this.getMatchHistorySlugHeight() + this.MatchHistorySpacing);
			// A short list is pushed down by the spare viewport height so entries start at the top
			// rather than the bottom.
			if (contentHeight < height)
			{
				// Example: viewport 600, padding 10 and 10, three entries with 60-pixel rows gives
				// 200, so 400 is added and the first row sits at 410 + 2.5 × 60 = 560, near the
				// top.
				bottomOffset += height - contentHeight;
			}
			int j = firstIndex;
			while (j <= lastIndex)
			{
				if (i < this.matchHistorySlugs.Count)
				{
					MatchHistoryEntry matchHistoryEntry = this.matchHistorySlugs[i];
					if (!matchHistoryEntry.gameObject.activeSelf)
					{
						matchHistoryEntry.gameObject.SetActive(true);
					}
					if (matchHistoryEntry.Index != j || forceRefresh)
					{
						// The profile id is passed to every entry together with its match.
						matchHistoryEntry.SetData(this, j, this.profile.Id, sortedByTime[j], canReplay, false);
					}
					PlayerProfileDetailsPanel.setAnchoredPosition(matchHistoryEntry.transform, bottomOffset + (count - (float)j - 0.5f) * rowHeight);
					j++;
					i++;
				}
				else
				{
					MatchHistoryEntry newEntry = UnityEngine.Object.Instantiate<MatchHistoryEntry>(this.MatchHistoryEntryPrefab, this.MatchHistoryScroll.content);
					if (!newEntry.gameObject.activeSelf)
					{
						newEntry.gameObject.SetActive(true);
					}
					if (newEntry.Index != j || forceRefresh)
					{
						newEntry.SetData(this, j, this.profile.Id, sortedByTime[j], canReplay, false);
					}
					PlayerProfileDetailsPanel.setAnchoredPosition(newEntry.transform, bottomOffset + (count - (float)j - 0.5f) * rowHeight);
					this.matchHistorySlugs.Add(newEntry);
					j++;
					i++;
				}
			}
			// Entries past the visible window stay pooled but inactive, ready for the next scroll.
			while (i < this.matchHistorySlugs.Count)
			{
				MatchHistoryEntry spareEntry = this.matchHistorySlugs[i];
				if (spareEntry.gameObject.activeSelf)
				{
					spareEntry.gameObject.SetActive(false);
				}
				i++;
			}
		}

		/// <summary>
		/// The hovered match becomes the target of the copy shortcut in updateKeyboardInput.
		/// </summary>
		public void OnPointerEnter(MatchHistoryEntry matchHistoryEntry, PointerEventData eventData)
		{
			this.selectedMatchHistoryId = matchHistoryEntry.GameId;
		}

		public void OnPointerExit(MatchHistoryEntry matchHistoryEntry, PointerEventData eventData)
		{
			// Cleared only when leaving the entry that set it, so entering a new entry before the
			// old exit arrives keeps the new id.
			if (this.selectedMatchHistoryId == matchHistoryEntry.GameId)
			{
				this.selectedMatchHistoryId = DBID.Invalid;
			}
		}

		/// <summary>
		/// Switches the panel to another player's profile in place, pushing the current one onto
		/// the history stack first.
		/// </summary>
		public void BrowsePlayerProfile(PlayerEntryContext playerEntry)
		{
			if (!XDebug.Verify(playerEntry != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1800))
			{
				return;
			}
			// Browsing to the profile already shown does nothing and adds no history entry.
			if (this.profile.Id == playerEntry.Id)
			{
				return;
			}
			string curPageName = this.curPageName;
			// The current profile is pushed before the lookup, so Back returns here. A profile
			// seen within 90 s (RefreshTime in ms) is reused from history instead of being fetched
			// again.
			PlayerProfileDetailsPanel.history.Add(new PlayerProfileDetailsPanel.HistoryNode(this.profile, curPageName, this.MatchHistoryScroll.verticalNormalizedPosition));
			// FindIndex returns the oldest matching entry. Example: a profile visited 30 s ago
			// (30000 ms < 90000) is shown from that entry with its saved scroll position, but on
			// the current page.
			int historyIndex = PlayerProfileDetailsPanel.history.FindIndex((PlayerProfileDetailsPanel.HistoryNode node) => node.Profile.Id == playerEntry.Id);
			if (historyIndex >= 0 && XTime.Milliseconds - PlayerProfileDetailsPanel.history[historyIndex].Profile.Time < PlayerProfileDetailsPanel.RefreshTime)
			{
				this.UpdateProfileData(PlayerProfileDetailsPanel.history[historyIndex].Profile, curPageName, PlayerProfileDetailsPanel.history[historyIndex].ScrollPos);
				return;
			}
			if (SceneSingleton<MainMenu2>.IsInstantiated)
			{
				// Otherwise the main menu reopens this panel id with parameters built from the
				// entry and the current page; without the main menu nothing opens, though the
				// history entry was already pushed.
				SceneSingleton<MainMenu2>.Instance.ShowPanel(this.panel, false, new ShowPlayerProfileParams(playerEntry, curPageName, false));
			}
		}

		private void onBackButtonClicked()
		{
			// With no history left, Back closes the panel by clearing its modal state.
			if (PlayerProfileDetailsPanel.history.Count == 0)
			{
				ModalStates.Instance.Clear(this.modalState, PlayerProfileDetailsPanel.instance);
				return;
			}
			// The newest entry is taken from the end of the list, so history works as a stack:
			// BrowsePlayerProfile pushes and Back pops.
			PlayerProfileDetailsPanel.HistoryNode historyNode = PlayerProfileDetailsPanel.history[PlayerProfileDetailsPanel.history.Count - 1];
			PlayerProfileDetailsPanel.history.RemoveAt(PlayerProfileDetailsPanel.history.Count - 1);
			// A history entry older than 90 s is reopened through the menu so it is fetched fresh.
			// Its stored data is passed along as the fallback.
			if (XTime.Milliseconds - historyNode.Profile.Time < PlayerProfileDetailsPanel.RefreshTime)
			{
				this.UpdateProfileData(historyNode.Profile, historyNode.Page, historyNode.ScrollPos);
				return;
			}
			if (SceneSingleton<MainMenu2>.IsInstantiated)
			{
				// Without the main menu nothing reopens, and the popped entry is gone regardless.
				SceneSingleton<MainMenu2>.Instance.ShowPanel(this.panel, false, new ShowPlayerProfileParams(historyNode.Profile.Id, false, historyNode.Page, historyNode.ScrollPos, historyNode.Profile));
			}
		}

		/// <summary>
		/// Builds and shows the context menu for a player clicked in the match history; each item
		/// is a localization key, an action, and whether it is enabled.
		/// </summary>
		public void OnClickMatchHistoryPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
		{
			if (!XDebug.Verify(playerEntry != null && clickedTransform != null && this.ContextMenu != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1847))
			{
				return;
			}
			DBID id = playerEntry.Id;
			// Watch is always listed but enabled only when the entry has a game id and the main
			// menu exists; every other item is enabled.
			bool canWatch = playerEntry.GameId != DBID.Invalid && SceneSingleton<MainMenu2>.IsInstantiated;
			// Social actions apply only to other real players while the social service exists.
			// Block and unblock exclude each other, and follow is offered only when the player is
			// not blocked.
			bool canUseSocial = id != GlobalSingleton<ClientController>.Instance.AccountId && !playerEntry.IsMob && GlobalSingleton<ClientController>.Instance.Social != null;
			// Example: a followed, unblocked player gets Unfollow and Block; a blocked player who
			// is not followed gets Unblock and no Follow; Challenge appears whenever CanChallenge
			// allows it.
			bool canChallenge = canUseSocial && GlobalSingleton<ClientSocialManager>.Instance.CanChallenge(id);
			bool canBlock = canUseSocial && !GlobalSingleton<ClientController>.Instance.Social.IsBlocking(id);
			bool canUnblock = canUseSocial && GlobalSingleton<ClientController>.Instance.Social.IsBlocking(id);
			bool canFollow = canUseSocial && canBlock && !GlobalSingleton<ClientController>.Instance.Social.IsFollowing(id);
			bool canUnfollow = canUseSocial && GlobalSingleton<ClientController>.Instance.Social.IsFollowing(id);
			List<STuple<string, Action<MatchEntryContext>, bool>> list = new List<STuple<string, Action<MatchEntryContext>, bool>>();
			list.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Watch", delegate(MatchEntryContext e)
			{
				// The watch item passes the clicked player's id as the replay point of view.
				this.onClickContextWatch(e, id);
			}, canWatch));
			list.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Profile", new Action<MatchEntryContext>(this.onClickContextProfile), true));
			if (canChallenge)
			{
				list.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Challenge", delegate(MatchEntryContext ctx)
				{
					// Challenge and Block go through a confirmation first; Follow, Unfollow and
					// Unblock act at once.
					GlobalSingleton<ClientSocialManager>.Instance.ConfirmChallenge(id, delegate(SocialAction act)
					{
						this.onClickContextSocialAction(ctx, act);
					});
				}, true));
			}
			if (canFollow)
			{
				list.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Follow", delegate(MatchEntryContext ctx)
				{
					this.onClickContextSocialAction(ctx, SocialAction.Follow);
				}, true));
			}
			if (canUnfollow)
			{
				list.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unfollow", delegate(MatchEntryContext ctx)
				{
					this.onClickContextSocialAction(ctx, SocialAction.Unfollow);
				}, true));
			}
			if (canBlock)
			{
				list.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Block", delegate(MatchEntryContext ctx)
				{
					GlobalSingleton<ClientSocialManager>.Instance.ConfirmBlock(id, delegate
					{
						this.onClickContextSocialAction(ctx, SocialAction.Block);
					});
				}, true));
			}
			if (canUnblock)
			{
				list.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unblock", delegate(MatchEntryContext ctx)
				{
					this.onClickContextSocialAction(ctx, SocialAction.Unblock);
				}, true));
			}
			// The menu is placed at the clicked element's world position.
			this.ContextMenu.Show(clickedTransform.position, playerEntry, list);
		}

		/// <summary>
		/// Forwards to the public method with the same arguments, for use as a delegate.
		/// </summary>
		private void onClickContextWatch(MatchEntryContext matchEntry, DBID pov)
		{
			this.OnClickContextWatch(matchEntry, pov);
		}

		/// <summary>
		/// Asks the server for the replay of the entry's game; a missing entry or game id stops it,
		/// and nothing is sent when not logged in.
		/// </summary>
		public void OnClickContextWatch(MatchEntryContext matchEntry, DBID pov)
		{
			if (!XDebug.Verify(matchEntry != null && matchEntry.GameId != DBID.Invalid, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1908))
			{
				return;
			}
			if (XDebug.Verify(GlobalSingleton<ClientController>.Instance.IsLoggedIn, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1925))
			{
				// The response handler is registered first, so its serial number can go in the
				// replay request and the reply is routed back here with the chosen point of view.
				ulong messageSerialNumber = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, delegate(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
				{
					// A Replay reply goes to HandleReplayMessage with pov; an Error reply fails a
					// verify with its text, and any other type fails as unexpected.
					EMessage eMessage = untypedResponse.EMessage;
					if (eMessage != EMessage.Error)
					{
						if (eMessage == EMessage.Replay)
						{
							GlobalSingleton<ClientController>.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, pov);
							return;
						}
					}
					else
					{
						ErrorMessage errorMessage = untypedResponse as ErrorMessage;
						string value = (errorMessage == null) ? "Cast error" : errorMessage.Error;
						XDebug.Verify<string>(false, "Error={0}", value, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1940);
						return;
					}
					XDebug.Verify(false, "Unexpected response", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1944);
				});
				// The request carries the serial number from the registration above, plus the game
				// id.
				GlobalSingleton<ClientController>.Instance.Send(new Replay_ClFe(messageSerialNumber, matchEntry.GameId));
			}
		}

		/// <summary>
		/// An entry that is not a PlayerEntryContext arrives as null and is rejected by
		/// BrowsePlayerProfile's check.
		/// </summary>
		private void onClickContextProfile(MatchEntryContext entry)
		{
			this.BrowsePlayerProfile(entry as PlayerEntryContext);
		}

		/// <summary>
		/// Social actions are refused in stand-alone mode and for entries that are not players; the
		/// current UTC time is passed with the action.
		/// </summary>
		private void onClickContextSocialAction(MatchEntryContext entry, SocialAction action)
		{
			if (!XDebug.Verify(!GlobalSingleton<ClientController>.Instance.IsStandAlone, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1961))
			{
				return;
			}
			PlayerEntryContext playerEntryContext = entry as PlayerEntryContext;
			if (!XDebug.Verify(playerEntryContext != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1966))
			{
				return;
			}
			GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(action, playerEntryContext.Name, playerEntryContext.Id, playerEntryContext.Pic, DateTime.UtcNow);
		}

		public static PlayerProfileData GenerateMobProfileData(PlayerEntryContext playerEntry)
		{
			if (!XDebug.Verify(playerEntry != null && playerEntry.IsMob, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 1976))
			{
				return null;
			}
			PlayerProfileData playerProfileData = new PlayerProfileData
			{
				Id = playerEntry.Id,
				Name = playerEntry.LocalizedName,
				Pic = playerEntry.Portrait,
				MobGuid = playerEntry.MobGuid
			};
			int level = 1;
			// The level comes from the mob database when known. Otherwise a negative RP value
			// carries the level, negated. Failing both, it is 1.
			MobData mobData = MTSingleton<WorldDatabase>.Instance.TryGetMob(playerEntry.Pic);
			// The mob lookup uses playerEntry.Pic rather than MobGuid. Example: an unknown mob
			// with RP -7 gets level 7, and one with RP 0 or more gets level 1.
			if (mobData != null)
			{
				level = mobData.Level;
			}
			else if (playerEntry.RP < 0)
			{
				level = -playerEntry.RP;
			}
			playerProfileData.Level = level;
			int xp = 0;
			// XP is set to the threshold for that level, so the experience bar reads as the start
			// of the level.
			PlayerLevelData playerLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level);
			// Without level data for that level, XP stays 0.
			if (playerLevelData != null)
			{
				xp = playerLevelData.Experience;
			}
			playerProfileData.XP = xp;
			playerProfileData.Maat = 0;
			playerProfileData.Wins = 0;
			playerProfileData.Ranking = null;
			return playerProfileData;
		}

		/// <summary>
		/// Builds a mob profile from an in-game player, taking the level straight from its setup
		/// data.
		/// </summary>
		public static PlayerProfileData GenerateMobProfileData(Player player)
		{
			if (!XDebug.Verify(player != null && player.IsMob && player.SetupData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\GameUi\\PlayerProfileDetailsPanel.cs", 2013))
			{
				return null;
			}
			PlayerProfileData playerProfileData = new PlayerProfileData();
			// Built from an in-game player, so there is no account id.
			playerProfileData.Id = DBID.Invalid;
			// Name, portrait and MobGuid come from the player and its setup data.
			playerProfileData.Name = player.Name;
			playerProfileData.Pic = player.SetupData.portrait;
			playerProfileData.MobGuid = player.SetupData.mobGuid;
			playerProfileData.Level = player.SetupData.Level;
			int xp = 0;
			PlayerLevelData playerLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(playerProfileData.Level);
			if (playerLevelData != null)
			{
				xp = playerLevelData.Experience;
			}
			playerProfileData.XP = xp;
			playerProfileData.Maat = 0;
			playerProfileData.Wins = 0;
			playerProfileData.Ranking = null;
			return playerProfileData;
		}

		/// <summary>
		/// The Text fields below are filled by UpdateProfileData through verifySetText; a missing
		/// one logs a warning and the rest still fill.
		/// </summary>
		public Text NameField;

		public Text AccountIdText;

		public Text LevelValue;

		public Text CurrentRankValue;

		public Text HighestRankValue;

		public Text CareerWinsValue;

		public Text SeasonWinsValue;

		public Text LadderWinsValue;

		public Text RenownValue;

		public Text MaatValue;

		public Text FavoriteCardValue;

		/// <summary>
		/// The four rarity bars receive indices 0 to 3 of the Core set completion array.
		/// </summary>
		public PlayerProfilePanelCollectionRarityProgress CollectionProgressCommon;

		public PlayerProfilePanelCollectionRarityProgress CollectionProgressUncommon;

		public PlayerProfilePanelCollectionRarityProgress CollectionProgressRare;

		public PlayerProfilePanelCollectionRarityProgress CollectionProgressMythic;

		public RectTransform AccountPanel;

		public RectTransform SettingsPanel;

		public RectTransform StatusPanel;

		public Text OnlineStatus;

		/// <summary>
		/// Shown when there is history to go back to or on another player's profile.
		/// </summary>
		public ProxyButton BackButton;

		public ProgressBar ExperienceBar;

		public ProxyButton LinkToGoogleButton;

		public ProxyButton LinkToFacebookButton;

		public ProxyButton LinkToObvaBexButton;

		public ProxyButton LogoutButton;

		public ProxyButton EditNameButton;

		public ProxyButton NotificationsButton;

		public ProxyButton LanguageButton;

		public PortraitSelectionUi PortraitSelectionUiPrefab;

		public Portrait _Portrait;

		public XButton PortraitButton;

		/// <summary>
		/// The horizontal pager that holds MiddlePanels; initialize passes this panel to its Init.
		/// </summary>
		public PlayerProfileDetailsPanelMiddleScroll MiddlePanelScroll;

		public Text LoreText;

		public RectTransform TabContainer;

		/// <summary>
		/// Must match MiddlePanels in length and order, since tab i is shown, labelled and wired
		/// together with page i.
		/// </summary>
		public XToggle[] MiddleTabs;

		/// <summary>
		/// Widths of the visible pages set the pager's content width and each page's start
		/// position.
		/// </summary>
		public RectTransform[] MiddlePanels;

		public MatchHistoryContextMenu ContextMenu;

		public NestedScrollRect MatchHistoryScroll;

		/// <summary>
		/// Only top and bottom are read, for the content height, the visible window and row
		/// placement.
		/// </summary>
		public RectOffset MatchHistoryPadding;

		public float MatchHistorySpacing;

		public MatchHistoryEntry MatchHistoryEntryPrefab;

		public NestedScrollRect PlayerLevelScroll;

		public RectOffset PlayerLevelPadding;

		public float PlayerLevelSpacing;

		public PlayerLevelSlug PlayerLevelSlugPrefab;

		public NestedScrollRect MaatRewardsScroll;

		public RectOffset MaatRewardPadding;

		public float MaatRewardSpacing;

		public MaatRewardSlug MaatRewardSlugPrefab;

		public Sprite RewardCoin;

		public Sprite RewardPack;

		public Sprite RewardEssence;

		public Sprite RewardCardback;

		public RectTransform TooltipParent;

		public UITooltip prefabRewardCoinTooltip;

		public UITooltip prefabRewardEssenceTooltip;

		public RewardTooltip prefabRewardPackTooltip;

		public RewardTooltip prefabRewardWildTooltip;

		public RewardTooltip prefabRewardRelicTooltip;

		public RewardTooltipRaw prefabRewardPortraitTooltip;

		public RewardTooltipRaw prefabRewardCardbackTooltip;

		/// <summary>
		/// Seconds; a release within this time of OnBeginDrag can count as a fast swipe.
		/// </summary>
		public float FastSwipeTimeThreshold = 0.4f;

		/// <summary>
		/// Pixels of horizontal travel a fast swipe needs.
		/// </summary>
		public float FastSwipeDistanceThreshold = 10f;

		/// <summary>
		/// Pixels per second for snap tweens; zero or less falls back to 1000.
		/// </summary>
		public float ScrollSpeed = 500f;

		public float ShortNameWidth = 110f;

		public float LongNameWidth = 156f;

		public Color GrayText = Color.gray;

		public Color TieTextColor = Color.gray;

		public Color LoseTextColor = Color.red;

		public Color WinTextColor = Color.green;

		public Color OnlineTextColor = Color.blue;

		public Color OfflineTextColor = Color.gray;

		public Color PlayerLevelSlugBackground0 = Color.black;

		public Color PlayerLevelSlugBackground1 = Color.gray;

		public Color PlayerLevelSlugRewardSocket0 = Color.gray;

		public Color PlayerLevelSlugRewardSocket1 = Color.black;

		public Color MaatRewardSlugBackground0 = Color.black;

		public Color MaatRewardSlugBackground1 = Color.gray;

		public Color MaatRewardSlugRewardSocket0 = Color.gray;

		public Color MaatRewardSlugRewardSocket1 = Color.black;

		public float RewardWidthCount = 70f;

		public float RewardWidthNoCount = 30f;

		/// <summary>
		/// Set by Instantiate and cleared in OnDestroy; the static members reach the panel through
		/// it.
		/// </summary>
		private static PlayerProfileDetailsPanel instance = null;

		/// <summary>
		/// Static, so the browse history outlives a destroyed and recreated panel until it is
		/// cleared.
		/// </summary>
		private static List<PlayerProfileDetailsPanel.HistoryNode> history = new List<PlayerProfileDetailsPanel.HistoryNode>();

		/// <summary>
		/// Static, so a code fetched on one panel instance serves the next, until it ages past 30
		/// minutes or is cleared by a failed fetch or a completed link.
		/// </summary>
		private static string LinkCode = null;

		/// <summary>
		/// UTC time the current code arrived; MinValue until the first code.
		/// </summary>
		private static DateTime LinkCodeTime = DateTime.MinValue;

		private EPanel panel = EPanel.PlayerProfileDetails;

		/// <summary>
		/// The modal state the panel is registered under; Back and HideIfVisible clear it.
		/// </summary>
		private ModalState modalState = ModalState.MainMenuLoadInPanel;

		private PlayerProfileData profile;

		private bool initialized;

		/// <summary>
		/// Token of the open "log in with browser" dialog, reset to 0 when it is hidden.
		/// </summary>
		private int LoginWithBrowserDialogToken;

		/// <summary>
		/// Screen position where the drag began, compared with the release position in OnEndDrag.
		/// </summary>
		private Vector2 beginDragPos = Vector2.zero;

		/// <summary>
		/// True while Update drives the snap tween; OnBeginDrag clears it, and Update clears it
		/// once the tween lands.
		/// </summary>
		private bool refreshScrollPosition;

		private float beginDragTime;

		/// <summary>
		/// scrollSource and scrollTarget are normalized horizontal positions; scrollBeginTime and
		/// scrollEndTime are Time.time seconds.
		/// </summary>
		private float scrollSource;

		private float scrollTarget;

		private float scrollBeginTime;

		private float scrollEndTime;

		/// <summary>
		/// The vertical position restored when match history is drawn, set from each show's
		/// scrollPos.
		/// </summary>
		private float targetMatchHistoryScrollPos;

		private float targetPlayerLevelScrollPos;

		private float targetMaatRewardScrollPos;

		/// <summary>
		/// Visible pages only, in layout order; every page index in this class refers to this list.
		/// </summary>
		private List<RectTransform> activePanels = new List<RectTransform>();

		/// <summary>
		/// Tabs paired one-to-one with activePanels.
		/// </summary>
		private List<XToggle> activeTabs = new List<XToggle>();

		private ToggleGroup tabsToggleGroup;

		/// <summary>
		/// Id of the hovered match entry, or DBID.Invalid when none is hovered.
		/// </summary>
		private DBID selectedMatchHistoryId;

		/// <summary>
		/// Pool of match entries under MatchHistoryScroll.content, reused by
		/// refreshMatchHistoryScroll and emptied by clearMatchHistory.
		/// </summary>
		private List<MatchHistoryEntry> matchHistorySlugs = new List<MatchHistoryEntry>();

		/// <summary>
		/// The deferred show set by Instantiate; Start clears it before calling it.
		/// </summary>
		private Action onStart;

		/// <summary>
		/// Age in milliseconds after which a cached history profile is fetched again (90 s).
		/// </summary>
		private const long RefreshTime = 90000L;

		/// <summary>
		/// Count of visible pages; setupMiddlePanels uses it to allow horizontal scrolling only
		/// when above 1.
		/// </summary>
		private int panelCount;

		/// <summary>
		/// Levels with rewards, in level order, for one's own profile; null until
		/// initPlayerLevelPanel runs.
		/// </summary>
		private List<PlayerLevelData> rewardLevels;

		private List<PlayerMaatData> maatRewards;

		/// <summary>
		/// Holds the running doScrollToPage, so starting a new one stops the previous.
		/// </summary>
		private Coroutine scrollPageCoroutine;

		/// <summary>
		/// Shared by both reward lists, so starting one list's vertical scroll stops the other's
		/// pending one.
		/// </summary>
		private Coroutine scrollVertCoroutine;

		private List<BaseRewardSlug> playerLevelSlugs = new List<BaseRewardSlug>();

		private List<BaseRewardSlug> maatRewardSlugs = new List<BaseRewardSlug>();

		/// <summary>
		/// Above 0 while updateTabs sets isOn itself, which makes the tab listeners ignore the
		/// change.
		/// </summary>
		private int ignoreToggle;

		/// <summary>
		/// One back step: the profile that was shown, its page name and its match history vertical
		/// position; Profile.Time is checked against RefreshTime to decide between reuse and
		/// reopening.
		/// </summary>
		private struct HistoryNode
		{
			public HistoryNode(PlayerProfileData profile, string page, float scrollpos)
			{
				this.Profile = profile;
				this.Page = page;
				this.ScrollPos = scrollpos;
			}

			public PlayerProfileData Profile;

			public string Page;

			public float ScrollPos;
		}
	}
}
