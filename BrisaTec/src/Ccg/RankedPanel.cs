/*
 * Drives the ranked-play screen, a tabbed panel with four views: an overview of the player's
 * season standing, a ladder list, a recent-match list and a promotion screen, plus the shared
 * match panel used to join or leave the ranked queue. Show subscribes to ClientController events
 * and picks the starting tab. It then either builds the views at once in standalone mode or asks
 * the server for ranked info. update fills the overview and rebuilds the season, tier and league
 * dropdowns of both list tabs; each dropdown's change handler rebuilds the next one, ending in
 * getAndShowLadderData, which requests league data. The list renderers then draw only the visible
 * rows from a pool of reusable entries, with shared state kept in currentTab, currentTier,
 * currentLeague and currentScroll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;
using Caldavo;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The static instance field used by InstantiateAndShow and onBackClicked comes from the base
    /// class. Awake must run before Show, because Show indexes into the tab list that Awake fills.
    /// </summary>
    public class RankedPanel : XBandPanel<RankedPanel>
    {
        public RectTransform TabContainer;
        public XToggle OverviewButton;
        public XToggle LaddersButton;
        public XToggle ActionButton;
        public Transform PanelParent;
        public XPanel OverviewPanel;
        public Text SeasonName;
        public Text SeasonStart;
        public Text SeasonEnd;
        public Text SeasonWelcome;
        public Text LeagueName;
        public Text Rank;
        public Text RankPoints;
        public Text Record;
        public ScrollRect MedalsScroll;
        public XPanel LaddersPanel;
        public ProxyDropdown LaddersSeasons;
        public ProxyDropdown LaddersTiers;
        public ProxyDropdown LaddersLeagues;
        public ScrollRect LaddersScroll;
        public RankedLadderEntry LadderEntryPrefab;
        /// <summary>
        /// Vertical distance in pixels between ladder rows. It sets both the scroll content height
        /// (count × spacing) and each row's y position, so changing it also changes which rows
        /// count as visible in onLaddersScroll.
        /// </summary>
        public float LadderEntrySpacing = 25f;
        public XPanel ActionPanel;
        public ProxyDropdown ActionSeasons;
        public ProxyDropdown ActionTiers;
        public ProxyDropdown ActionLeagues;
        public ScrollRect ActionScroll;
        public RankedMatchEntry MatchEntryPrefab;
        public float ActionEntrySpacing = 25f;
        public MatchPanel MatchPanelInstance;
        public Sprite MovementEven;
        public Sprite MovementUp;
        public XPanel PromotionPanel;
        public TypogenicText PromotionText;
        public TypogenicText PromotionStatusText;
        public MatchHistoryContextMenu ContextMenu;
        public Text ErrorText;
        public Color ColorEven = new Color32(128, 128, 128, 255);
        public Color ColorUp = new Color32(63, 255, 61, 255);
        public Color ColorDown = new Color32(255, 0, 0, 255);
        public Color Background0 = Color.gray;
        public Color Background1 = Color.black;
        public Color GrayText = new Color32(179, 179, 179, 255);
        /// <summary>
        /// Localization key passed to MatchPanel.ShowIntro whenever the player is not in the ranked
        /// queue.
        /// </summary>
        private const string MatchIntro = "RankedMenu_Intro";
        private ToggleGroup tabsToggleGroup;
        private int currentSeasonDropdown;
        /// <summary>
        /// Tier of the ladder or match list in view. Values at or below RankTier.None, or at or
        /// above RankTier.Last, count as no tier and make every list renderer return early.
        /// </summary>
        private RankTier currentTier;
        /// <summary>
        /// Queue type this panel owns; IsMatchmaking and onMatchMakingDataChanged compare against
        /// it, so queue events for other match types are ignored.
        /// </summary>
        private MatchType matchType = MatchType.Ranked;
        public bool IsMatchmaking => ClientController.IsInstantiated && ClientController.Instance.MatchQueueMatchType == matchType;
        public bool AllowAiMatch => true;
        public bool AllowExpandedWindow => true;
        /// <summary>
        /// Row pools for the two virtualised lists. Rows are created on demand in the scroll
        /// handlers, reused by position and deactivated rather than destroyed when fewer are
        /// needed.
        /// </summary>
        private List<RankedLadderEntry> ladderEntries = new List<RankedLadderEntry>();
        private List<RankedMatchEntry> matchEntries = new List<RankedMatchEntry>();
        /// <summary>
        /// League whose ladder and matches are shown; DBID.Invalid means none is chosen, and the
        /// list renderers then draw nothing.
        /// </summary>
        private DBID currentLeague = DBID.Invalid;

        /// <summary>
        /// Captures enough state to rebuild this view later: the tab index, tier, league, the
        /// current tab's vertical scroll position and, if the player profile panel is open, that
        /// panel's own params. update consumes these values the next time it runs, restoring the
        /// scroll once through currentScroll and reopening the profile a frame later.
        /// </summary>
        public RankedPanelParams GetPanelParams()
        {
            float scroll = 0f;
            TabData tab = getTabData(currentTab);
            if (tab != null && tab.Scroll != null)
                scroll = tab.Scroll.verticalNormalizedPosition;
    
            ShowPlayerProfileParams playerProfilePanelParams = null;
            if (PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.IsActive())
                playerProfilePanelParams = PlayerProfileDetailsPanel.Instance.GetPanelParams();        
        
            return new RankedPanelParams(tabIndex, currentTier, currentLeague, scroll, playerProfilePanelParams);
        }

        /// <summary>
        /// One entry per tab. It holds the toggle that selects the tab (null for the promotion tab,
        /// which has no button), its panel, an optional scroll view whose position GetPanelParams
        /// saves, and a callback run each time the panel goes from hidden to shown.
        /// </summary>
        private class TabData
        {
            public XToggle Toggle;
            public XPanel Panel;
            public ScrollRect Scroll;
            public Action OnShow;
        };

        /// <summary>
        /// Tabs in the order Awake adds them: overview, ladders, action, promotion. tabIndex,
        /// GetPanelParams and Show all rely on this order, so a saved index maps back to the same
        /// tab.
        /// </summary>
        private List<TabData> tabs = new List<TabData>();

        private TabData getTabData(XToggle toggle)
        {
            return tabs.Find(ii => ii.Toggle == toggle);
        }

        private TabData getTabData(XPanel panel)
        {
            return tabs.Find(ii => ii.Panel == panel);
        }

        /// <summary>
        /// Position of currentTab in tabs, or 0 (the overview) when currentTab is null or not in
        /// the list, as before any tab has been set.
        /// </summary>
        private int tabIndex
        {
            get
            {
                int result = tabs.FindIndex(ii => ii.Panel == currentTab);
                if (result >= 0)
                    return result;
                return 0;
            }
        }

        /// <summary>
        /// Registers a tab that has a button. It labels the button's TextMeshPro text from the
        /// localization key, records the tab, and hooks the toggle so that only a switch to on
        /// selects the tab. It also hides the panel at once and puts the toggle into the shared
        /// toggle group. The first tab added is switched on and every later one off, so the
        /// overview button starts selected.
        /// </summary>
        private void addTab(string label, XToggle button, XPanel panel, ScrollRect scroll, Action onShow = null)
        {
            if (XDebug.Verify(button != null && panel != null))
            {
                TextMeshProUGUI text = button.gameObject.GetComponentInChildrenCreateProxies<TextMeshProUGUI>();
                if (XDebug.Verify(text != null))
                    text.text = Localization.Get(label);

                TabData data = new TabData();
                data.Toggle = button;
                data.Panel = panel;
                data.Scroll = scroll;
                data.OnShow = onShow;
                tabs.Add(data);
                // A toggle group also fires onValueChanged with false for the toggle being turned
                // off; the value check keeps that event from selecting a tab.
                button.onValueChanged.AddListener(value => { if (value) onTabClicked(button); });

                panel.Hide(true);

                if (XDebug.Verify(tabsToggleGroup != null))
                {
                    var toggle = button.GetComponent<Toggle>();
                    if (XDebug.Verify(toggle != null))
                        toggle.group = tabsToggleGroup;
                }

                button.isOn = tabs.Count == 1;
            }
        }

        /// <summary>
        /// Registers a tab without a button. It can only be reached through setTab, as
        /// tryInitiatePromotion does for the promotion panel.
        /// </summary>
        private void addTab(XPanel panel, Action onShow = null)
        {
            if (XDebug.Verify(panel != null))
            {
                TabData data = new TabData();
                data.Toggle = null;
                data.Panel = panel;
                data.OnShow = onShow;
                tabs.Add(data);
                panel.Hide(true);
            }
        }

        /// <summary>
        /// Each list's scroll event is pointed at its own row renderer after clearing any listeners
        /// set in the editor, so scrolling re-lays out only the visible rows. The toggle group is
        /// found from TabContainer before the tabs are added, because addTab assigns each toggle to
        /// it.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (XDebug.Verify(LaddersScroll != null))
            {
                InputNormalizer.Normalize(LaddersScroll, 1.0f);
                LaddersScroll.onValueChanged.RemoveAllListeners();
                LaddersScroll.onValueChanged.AddListener(onLaddersScroll);
            }

            if (XDebug.Verify(ActionScroll != null))
            {
                InputNormalizer.Normalize(ActionScroll, 1.0f);
                ActionScroll.onValueChanged.RemoveAllListeners();
                ActionScroll.onValueChanged.AddListener(onActionScroll);
            }

            if (XDebug.Verify(TabContainer != null))
                tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();

            addTab("RankedTabOverview", OverviewButton, OverviewPanel, null);
            addTab("RankedTabLadders", LaddersButton, LaddersPanel, LaddersScroll, onShowLaddersPanel);
            addTab("RankedTabAction", ActionButton, ActionPanel, ActionScroll, onShowActionPanel);
            // Added last and without a toggle, so the promotion panel sits at index 3 and never
            // appears among the tab buttons.
            addTab(PromotionPanel);
        }

        /// <summary>
        /// Drops the ClientController event subscriptions so a destroyed panel is not called back.
        /// </summary>
        protected override void OnDestroy()
        {
            cleanup();
            base.OnDestroy();
        }

        /// <summary>
        /// When a panel already exists, its params are stored before showing. When a new one is
        /// created, instance is still null, so the params can only be stored after the base call
        /// succeeds. update reads and clears panelParams whenever it next runs. The cast yields
        /// null for anything that is not RankedPanelParams, and null means default state.
        /// </summary>
        public static bool InstantiateAndShow(RankedPanel prefab, Transform parent, object rankedParams, bool pushed, bool immediate = false)
        {
            if (instance != null)
            {
                instance.panelParams = rankedParams as RankedPanelParams;
                return InstantiateAndShow(EPanel.Ranked, prefab, parent, pushed, immediate);
            }
            else if (InstantiateAndShow(EPanel.Ranked, prefab, parent, pushed, immediate))
            {
                instance.panelParams = rankedParams as RankedPanelParams;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each subscription is removed before it is added, so repeated Show calls leave one
        /// handler each. A pending promotion takes precedence over the saved tab. Otherwise the
        /// saved tab index is clamped to the tab list (7 becomes 3, -1 becomes 0), its toggle is
        /// switched on when it has one, and the tab is shown immediately.
        /// </summary>
        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

            ClientController.Instance.RankingUpdated -= onRankingUpdated;
            ClientController.Instance.RankingUpdated += onRankingUpdated;

            if (!tryInitiatePromotion())
            {
                int tabIndex = XMath.Clamp((panelParams != null ? panelParams.Tab : 0), 0, tabs.Count-1);        
                if (tabs[tabIndex].Toggle != null)
                    tabs[tabIndex].Toggle.isOn = true;
                setTab(tabs[tabIndex], true);
            }

            if (XDebug.Verify(ContextMenu != null))
                ContextMenu.Hide(true);

            // In standalone mode the views are built now. Online, the match panel starts with
            // status or intro text and ranked info is requested; the public OnReceiveSeasonData is
            // the entry point that runs update from outside.
            if (ClientController.Instance.IsStandAlone)
            {
                update();
            }
            else
            {
                // null stands in place of clickEnterQueue, so entering the queue is wired up only
                // by updateOverview once the level and deck checks pass.
                MatchPanelInstance.Init(matchType, null, onBackClicked, cancelMatch, AllowAiMatch, AllowExpandedWindow);
                MatchPanelInstance.Show(true);
                if (IsMatchmaking)
                    onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
                else
                    MatchPanelInstance.ShowIntro(MatchIntro);
        
                if (ClientController.Instance.IsLoggedIn)
                    ClientController.Instance.Send(new GetRankedInfo_ClFe(0, ClientController.Instance.SeasonInfoSequenceId, DBID.Invalid));
            }
        }

        /// <summary>
        /// Re-checks promotion whenever ClientController reports a ranking change while the panel
        /// is subscribed.
        /// </summary>
        private void onRankingUpdated(object sender, EventArgs args)
        {
            tryInitiatePromotion();
        }

        /// <summary>
        /// A player who has a ranking whose rank tier differs from the tier of their league must
        /// join a new league. In that case the promotion tab is forced and its coroutines are
        /// started. The true result tells Show to skip the normal tab selection.
        /// </summary>
        private bool tryInitiatePromotion()
        {
            int season = ClientController.Instance.CurrentSeason;
            bool hasRanking = Ranking.HasRanking(ClientController.Instance.Ranking, season);
            RankTier rankTier = Ranking.GetRankTier(ClientController.Instance.Ranking, season);
            RankTier leagueTier = Ranking.GetLeagueTier(ClientController.Instance.Ranking, season);
            if (hasRanking && rankTier != leagueTier)
            {
                setTab(getTabData(PromotionPanel), true);
                initPromotion();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unsubscribes before the base hide so no ClientController event reaches the panel while
        /// it is hidden.
        /// </summary>
        public override void Hide(bool immediate = false)
        {
            cleanup();
            base.Hide(immediate);
        }

        /// <summary>
        /// Reads Instance only when IsInstantiated, so cleanup also works from OnDestroy when no
        /// controller exists.
        /// </summary>
        private void cleanup()
        {
            if (ClientController.IsInstantiated)
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;

            if (ClientController.IsInstantiated)
                ClientController.Instance.RankingUpdated -= onRankingUpdated;
        }

        /// <summary>
        /// Both list tabs share one loader; getAndShowLadderData works out from currentTab which
        /// set of dropdowns to read.
        /// </summary>
        private void onShowLaddersPanel()
        {
            getAndShowLadderData();
        }

        private void onShowActionPanel()
        {
            getAndShowLadderData();
        }

        /// <summary>
        /// Returns the option at the dropdown's selected index, cast to T. It returns null when the
        /// dropdown is missing, has no options, has a value past the end, or holds an option of
        /// another type. Callers treat null as nothing selected.
        /// </summary>
        private T getCurrentOption<T>(Dropdown dropdown) where T : Dropdown.OptionData
        {
            if (!XDebug.Verify(dropdown != null))
                return null;

            if (dropdown.options == null || dropdown.options.Count == 0 || !XDebug.Verify(dropdown.value < dropdown.options.Count))
                return null;
        
            T option = dropdown.options[dropdown.value] as T;
            if (!XDebug.Verify(option != null))
                return null;

            return option;
        }

        /// <summary>
        /// Each flag is set once the matching initialize method has filled a dropdown. The flags
        /// are shared by the ladder and action dropdown sets and are never cleared, so after the
        /// first fill of either set they stay true.
        /// </summary>
        private bool initializedSeasonsDropdown;
        private bool initializedLeaguesDropdown;
        private bool initializedTiersDropdown;

        /// <summary>
        /// End point of the dropdown cascade. It reads the league dropdown of the visible list tab,
        /// makes that league and its tier current, and records the league on the selected tier
        /// option so a later league rebuild for that tier sorts it first. Standalone mode renders
        /// from local data right away. When logged in, it asks the server for that tier and league,
        /// passing the cached sequence id for the league; rows are then drawn through
        /// OnReceiveLeagueData.
        /// </summary>
        private void getAndShowLadderData()
        {
            Dropdown seasonsDropdown = null;
            Dropdown tierDropdown = null;
            Dropdown leagueDropdown = null;

            if (currentTab == LaddersPanel)
            {
                seasonsDropdown = LaddersSeasons.Instance;
                tierDropdown = LaddersTiers.Instance;
                leagueDropdown = LaddersLeagues.Instance;
            }
            else if (currentTab == ActionPanel)
            {
                seasonsDropdown = ActionSeasons.Instance;
                tierDropdown = ActionTiers.Instance;
                leagueDropdown = ActionLeagues.Instance;
            }
            else
            {
                return;
            }

            // Returns until all three dropdowns have been filled at least once, because the league
            // option read below would otherwise be missing.
            if (!initializedSeasonsDropdown)
            {
                return;
            }

            if (!initializedLeaguesDropdown)
                return;

            if (!initializedTiersDropdown)
                return;

            LeagueOption leagueOption = getCurrentOption<LeagueOption>(leagueDropdown);
            if (!XDebug.Verify(leagueOption != null))
                return;

            // We always use the tier and league that are in view, not the Ranking's tier and league
            RankTier tier = leagueOption.Tier;
            currentLeague = leagueOption.LeagueId;

            TierOption tierOption = getCurrentOption<TierOption>(tierDropdown);
            // Only the selected tier option is updated; other tier options keep whatever league
            // they last held.
            if (tierOption != null)
                tierOption.LeagueId = currentLeague;

            if (ClientController.Instance.IsStandAlone)
            {
                updateLadderOrActionData();
            }
            else if (ClientController.Instance.IsLoggedIn)
            {
                uint sequenceId = ClientController.Instance.GetLeagueSequenceId(currentLeague);
                ClientController.Instance.Send(new GetRankedInfo_ClFe(0, ClientController.Instance.SeasonInfoSequenceId, sequenceId, tier, currentLeague));
            }
        }

        /// <summary>
        /// Public entry points: season data rebuilds everything through update, while league data
        /// only redraws the list of the current tab.
        /// </summary>
        public void OnReceiveSeasonData()
        {
            update();
        }

        public void OnReceiveLeagueData()
        {
            updateLadderOrActionData();
        }

        /// <summary>
        /// Does nothing while the overview or promotion tab is showing.
        /// </summary>
        private void updateLadderOrActionData()
        {
            if (currentTab == LaddersPanel)
            {
                updateLadderData();
            }
            else if (currentTab == ActionPanel)
            {
                updateActionData();
            }
        }
        
        /// <summary>
        /// Time.time after which Update may refresh the selected-deck text again.
        /// </summary>
        float nextUpdate = 0;
        /// <summary>
        /// Seconds between selected-deck refreshes, between promotion dot-animation steps, and
        /// between league checks in updatePromotionMessages.
        /// </summary>
        const float UpdateInterval = 0.25f;
        /// <summary>
        /// Handles of the two promotion coroutines; each coroutine sets its own handle back to null
        /// when it ends.
        /// </summary>
        Coroutine promotionTextUpdate;
        Coroutine promotionMessageUpdate;
        /// <summary>
        /// Response token of the pending ranked queue request; 0 means no handler is registered.
        /// </summary>
        ulong matchToken = 0;
        /// <summary>
        /// Normalized scroll position to restore on the next list draw; any negative value means
        /// none is pending. Each list draw resets it to -1 after use.
        /// </summary>
        float currentScroll = 0;
        /// <summary>
        /// Current promotion status line and the 0–2 step of its dot animation, both used by
        /// replaceDots.
        /// </summary>
        string lookingText;
        int dotCount;
        RankedPanelParams panelParams;
    
        /// <summary>
        /// Keyboard copy is checked every frame; the deck text is refreshed only every
        /// UpdateInterval seconds, and only while the panel is active.
        /// </summary>
        void Update()
        {
            updateKeyboardInput();

            if (IsActive() && Time.time > nextUpdate)
            {
                updateSelectedDeck();
                nextUpdate = Time.time + UpdateInterval;
            }
        }

        /// <summary>
        /// Ctrl+C while the pointer is over a match row copies that match's localized id text to
        /// the system clipboard, logs it and plays a UI sound as feedback.
        /// </summary>
        void updateKeyboardInput()
        {
            if (InputController.IsControlC && selectedRankedMatchEntryId != DBID.Invalid)
            {
                string matchId = Localization.GetFormatted("MatchId", selectedRankedMatchEntryId.GetHostAndIncrementor());
                XDebug.Log(matchId);
                GUIUtility.systemCopyBuffer = matchId;
                MSound sound = AudioData.Instance.UiOptionsClose;
                if (sound != null)
                    sound.Play2D();
            }
        }

        /// <summary>
        /// Builds the context menu for a player row. Social options need a player who is someone
        /// else, is not a mob, and a social manager that exists; challenge also needs CanChallenge.
        /// Block and unblock exclude each other through IsBlocking. Follow is offered only when the
        /// player is neither blocked nor followed, while unfollow depends only on following. Watch
        /// is listed only when the player is in a game; Profile is always listed.
        /// </summary>
        public void OnClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
        {
            if (!XDebug.Verify(playerEntry != null && clickedTransform != null && ContextMenu != null))
                return;

            DBID accountId = playerEntry.Id;

            bool isWatchable = playerEntry.GameId != DBID.Invalid;
            bool isViewable = true;
            bool isSocialOptionsEnabled = accountId != ClientController.Instance.AccountId && !playerEntry.IsMob && ClientController.Instance.Social != null;
            bool isClickAllowed = isSocialOptionsEnabled && ClientSocialManager.Instance.CanChallenge(accountId);
            bool isBlockable = isSocialOptionsEnabled && !ClientController.Instance.Social.IsBlocking(accountId);
            bool isUnblockable = isSocialOptionsEnabled && ClientController.Instance.Social.IsBlocking(accountId);
            bool isFollowable = isSocialOptionsEnabled && isBlockable && !ClientController.Instance.Social.IsFollowing(accountId);
            bool isUnfollowable = isSocialOptionsEnabled && ClientController.Instance.Social.IsFollowing(accountId);
            
            // Each menu entry is a localization key, the action run with the clicked context, and
            // whether the entry is enabled.
            List<STuple<string, Action<MatchEntryContext>, bool>> options = new List<STuple<string, Action<MatchEntryContext>, bool>>();
            if (isWatchable)
                options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Watch", (MatchEntryContext e) => onClickContextWatch(e, accountId), isWatchable));
            options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Profile", onClickContextProfile, isViewable));
            if (isClickAllowed)
                options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Challenge", ctx => ClientSocialManager.Instance.ConfirmChallenge(accountId, act => onClickContextSocialAction(ctx, act)), true));
            if (isFollowable)
                options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Follow", ctx => onClickContextSocialAction(ctx, SocialAction.Follow), true));
            if (isUnfollowable)
                options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unfollow", ctx => onClickContextSocialAction(ctx, SocialAction.Unfollow), true));
            if (isBlockable)
                options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Block", ctx => ClientSocialManager.Instance.ConfirmBlock(accountId, () => onClickContextSocialAction(ctx, SocialAction.Block)), true));
            if (isUnblockable)
                options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unblock", ctx => onClickContextSocialAction(ctx, SocialAction.Unblock), true));
            ContextMenu.Show(clickedTransform.position, playerEntry, options);
        }

        void onClickContextWatch(MatchEntryContext entry, DBID pov)
        {
            WatchMatch(entry, pov);
        }

        /// <summary>
        /// Requests a replay of the entry's game. The handler registered under the returned token
        /// passes a Replay reply to ClientController with pov as the viewpoint account; errors and
        /// other messages only fail a debug check. Nothing is sent in standalone mode or when
        /// logged out.
        /// </summary>
        internal void WatchMatch(MatchEntryContext entry, DBID pov)
        {
            if (!ClientController.Instance.IsStandAlone && ClientController.Instance.IsLoggedIn && XDebug.Verify(entry != null))
            {
                ulong replayToken = ClientController.Instance.RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                {
                    switch (untypedResponse.EMessage)
                    {
                        case EMessage.Replay:
                            ClientController.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, pov);
                            break;
                        case EMessage.Error:
                            ErrorMessage error = untypedResponse as ErrorMessage;
                            string errorText = (error == null) ? "Cast error" : error.Error;
                            XDebug.Verify(false, "Error={0}", errorText);
                            break;
                        default:
                            XDebug.Verify(false, "Unexpected response");
                            break;
                    }
                });
                ClientController.Instance.Send(new Replay_ClFe(replayToken, entry.GameId));
            }
        }

        /// <summary>
        /// Saves this panel's state on the panel stack before opening the profile, so returning
        /// restores the tab, league and scroll position.
        /// </summary>
        void onClickContextProfile(MatchEntryContext entry)
        {
            PlayerEntryContext playerEntry = entry as PlayerEntryContext;
            if (XDebug.Verify(playerEntry != null))
            {
                ClientController.Instance.PanelStack.SetValue(EPanel.Ranked, GetPanelParams());        
                MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(playerEntry, "MatchHistoryPanel", true));
            }
        }

        /// <summary>
        /// Refused in standalone mode. Otherwise the player's name, id and picture are passed to
        /// the social manager along with the current UTC time.
        /// </summary>
        void onClickContextSocialAction(MatchEntryContext entry, SocialAction action)
        {
            if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
                return;

            PlayerEntryContext playerEntry = entry as PlayerEntryContext;
            if (!XDebug.Verify(playerEntry != null))
                return;

            ClientSocialManager.Instance.PerformSocialAction(action, playerEntry.Name, playerEntry.Id, playerEntry.Pic, DateTime.UtcNow);
        }
    
        /// <summary>
        /// Orders seasons by their Index, ascending.
        /// </summary>
        private int compareSeasonOption(Dropdown.OptionData a, Dropdown.OptionData b)
        {
            SeasonOption aa = a as SeasonOption;
            SeasonOption bb = b as SeasonOption;
            return aa.Season.Index.CompareTo(bb.Season.Index);
        }

        /// <summary>
        /// Orders tiers by RankTier value, ascending, so the first option is the lowest tier.
        /// </summary>
        private int compareTierOption(Dropdown.OptionData a, Dropdown.OptionData b)
        {
            TierOption aa = a as TierOption;
            TierOption bb = b as TierOption;
            if (aa.Tier < bb.Tier)
                return -1;
            else if (aa.Tier > bb.Tier)
                return 1;
            return 0;
        }

        /// <summary>
        /// Fills a tier dropdown with one sorted option per tier of the season and hooks
        /// onValueChange. If currentTier is a real tier, its option is selected. When that index is
        /// already the selected value, the handler is called directly; otherwise setting the value
        /// triggers it, so the cascade continues either way. Without a current tier, the first
        /// (lowest) tier becomes current and the handler runs for index 0.
        /// </summary>
        private void initializeTiersDropdown(SeasonInfo seasonInfo, ProxyDropdown dropdown, UnityAction<int> onValueChange)
        {
            if (XDebug.Verify(dropdown != null && seasonInfo.Tiers != null && seasonInfo.Tiers.Count > 0))
            {
                List<Dropdown.OptionData> datas = new List<Dropdown.OptionData>();
                foreach (var kvp in seasonInfo.Tiers)
                    datas.Add(new TierOption(kvp.Key));

                datas.Sort(compareTierOption);

                if (XDebug.Verify(datas != null && datas.Count > 0))
                {
                    dropdown.Instance.ClearOptions();
                    dropdown.Instance.AddOptions(datas);
                    dropdown.SetValueChanged(onValueChange);
                    initializedTiersDropdown = true;

                    if (currentTier > RankTier.None && currentTier < RankTier.Last)
                    {
                        int tabTierIndex = datas.FindIndex(ii => (ii as TierOption).Tier == currentTier);

                        if (tabTierIndex == dropdown.Value)
                            onValueChange(tabTierIndex);
                        else
                            dropdown.Value = tabTierIndex;
                    }
                    else
                    {
                        currentTier = (datas[0] as TierOption).Tier;
                        onValueChange(0);
                    }
                }
            }
        }

        /// <summary>
        /// Puts the league equal to current first, then sorts the rest by displayed name. For
        /// example, with current B and names C, A, B, the order is B, A, C.
        /// </summary>
        private int compareLeagueOption(Dropdown.OptionData a, Dropdown.OptionData b, DBID current)
        {
            LeagueOption aa = a as LeagueOption;
            LeagueOption bb = b as LeagueOption;
            if (aa.LeagueId == current)
                return -1;
            if (bb.LeagueId == current)
                return 1;
            return String.Compare(aa.text, bb.text);
        }

        /// <summary>
        /// Rebuilds the league dropdown for the tier selected in tiersDropdown, sorting the league
        /// last recorded on that tier option to the top. It then selects currentLeague by id, or
        /// index 0 when there is none. onValueChange is called directly when the index is
        /// unchanged, so the cascade still reaches getAndShowLadderData.
        /// </summary>
        private void initializeLeaguesDropdown(SeasonInfo seasonInfo, ProxyDropdown tiersDropdown, ProxyDropdown leagueDropdown, UnityAction<int> onValueChange)
        {
            TierOption tierOption = getCurrentOption<TierOption>(tiersDropdown.Instance);
            if (!XDebug.Verify(tierOption != null))
                return;

            RankTier tier = tierOption.Tier;
            DBID leagueId = tierOption.LeagueId;

            SeasonInfo.TierInfo tierInfo = seasonInfo.GetTier(tier);
            if (!XDebug.Verify(tierInfo != null && tierInfo.Leagues != null && tierInfo.Leagues.Count > 0))
                return;

            List<Dropdown.OptionData> leagues = new List<Dropdown.OptionData>();
            foreach (var kvp in tierInfo.Leagues)
                leagues.Add(new LeagueOption(seasonInfo, tier, kvp.Key, kvp.Value.Name));

            leagues.Sort((a, b) => compareLeagueOption(a, b, leagueId));

            leagueDropdown.Instance.ClearOptions();
            leagueDropdown.Instance.AddOptions(leagues);
            leagueDropdown.SetValueChanged(onValueChange);

            initializedLeaguesDropdown = true;

            int index = 0;
            if (currentLeague != DBID.Invalid)
                index = leagues.FindIndex(a => (a as LeagueOption).LeagueId == currentLeague);

            if (leagueDropdown.Value == index)
                onValueChange(index);
            else
                leagueDropdown.Value = index;
        }

        /// <summary>
        /// Lists every season in the world database, sorted by Index. The season whose Dbid matches
        /// the current season info is labelled with the localized Active text instead of its name.
        /// </summary>
        private void initializeSeasonsDropdown(SeasonInfo currentSeasonInfo, ProxyDropdown seasonsDropdown, UnityAction<int> onValueChange)
        {
            List<Dropdown.OptionData> seasonOptions = new List<Dropdown.OptionData>();
            foreach (var kvp in MTSingleton<WorldDatabase>.Instance.seasondb.bydbid)
                seasonOptions.Add(new SeasonOption(kvp.Value, kvp.Value.Dbid == currentSeasonInfo.Dbid ? Localization.Get("Active") : kvp.Value.Name));

            seasonOptions.Sort((a, b) => compareSeasonOption(a, b));

            seasonsDropdown.Instance.ClearOptions();
            seasonsDropdown.Instance.AddOptions(seasonOptions);
            seasonsDropdown.SetValueChanged(onValueChange);

            initializedSeasonsDropdown = true;

            // After the rebuild, the dropdown's value still points at an index. The season at that
            // index is found again by Dbid and reselected; index 0 is used when nothing is
            // selected. Either the direct call or the value change starts the season handler.
            int optionIndex = 0;
            SeasonOption currentSeason = getCurrentOption<SeasonOption>(seasonsDropdown.Instance);
            if (currentSeason != null)
                optionIndex = seasonOptions.FindIndex(ii => (ii as SeasonOption).Season.Dbid == currentSeason.Season.Dbid);

            if (seasonsDropdown.Value == optionIndex)
                onValueChange(optionIndex);
            else
                seasonsDropdown.Value = optionIndex;
        }

        /// <summary>
        /// Starts the ladder-tab dropdown cascade: season, then tier, then league, then data.
        /// Skipped until season info exists.
        /// </summary>
        private void updateLadders()
        {
            SeasonInfo seasonInfo = ClientController.Instance.SeasonInfo;
            if (seasonInfo == null)
                return;

            initializeSeasonsDropdown(seasonInfo, LaddersSeasons, changeLadderSeason);
        }

        /// <summary>
        /// Sizes the ladder content to count × LadderEntrySpacing. It then restores a pending saved
        /// scroll position once, or otherwise scrolls to the player's own row, and draws the
        /// visible rows. It returns early while the viewport has no height, when another tab is
        /// showing, or when the tier or league is unset.
        /// </summary>
        private void updateLadderData()
        {
            if (!XDebug.Verify(LaddersScroll != null && LadderEntryPrefab != null))
                return;

            if (LaddersScroll.viewport.rect.height <= 0f)
                return;

            if (currentTab != LaddersPanel)
                return;

            if (currentTier <= RankTier.None || currentTier >= RankTier.Last || currentLeague == DBID.Invalid)
                return;

            LeagueInfo league = ClientController.Instance.GetLeagueData(currentLeague);
            int count = (league != null && league.Ladder != null) ? league.Ladder.Count : 0;
            LaddersScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, count * LadderEntrySpacing);

            if (currentScroll >= 0f)
            {
                LaddersScroll.verticalNormalizedPosition = currentScroll;
                currentScroll = -1;
            }
            else
            {
                scrollLadderToMe(league);
            }

            onLaddersScroll(Vector2.zero);
        }

        /// <summary>
        /// Places the player's own ladder entry near the top of the view. Normalized position 1 is
        /// the top, so row index 10 of 40 gives 1 − 10/40 = 0.75. The scroll is left alone when the
        /// player is not on the ladder.
        /// </summary>
        private void scrollLadderToMe(LeagueInfo league)
        {
            if (league == null || league.Ladder == null)
                return;

            LeagueInfo.LadderEntry myEntry = league.FindLadderEntry(ClientController.Instance.AccountId);
            if (myEntry == null)
                return;

            int index = league.Ladder.IndexOf(myEntry);
            if (index < 0)
                index = 0;

            if (XDebug.Verify(LaddersScroll != null))
                LaddersScroll.verticalNormalizedPosition = 1f - index / (float)league.Ladder.Count;
        }

        /// <summary>
        /// Positions a row at x 0 and the given y. Callers pass −index × spacing, so rows stack
        /// downward from the top of the content.
        /// </summary>
        private static void setAnchoredPosition(Transform transform, float y)
        {
            RectTransform rectTransform = transform.GetComponent<RectTransform>();
            if (XDebug.Verify(rectTransform != null))
                rectTransform.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>
        /// Draws only the rows near the viewport, where top is how far the content has scrolled.
        /// With spacing 25, top 100 and a 300-pixel viewport, first = max(0, 4 − 1) = 3 and last =
        /// min(count − 1, 16 + 2) = 18. Rows 3 to 18 are drawn, with one row of margin above and
        /// two below. When the league or its ladder is missing, count is 0, last is −1, and every
        /// pooled row is hidden.
        /// </summary>
        private void onLaddersScroll(Vector2 value)
        {
            if (!XDebug.Verify(LaddersScroll != null && LadderEntryPrefab != null))
                return;

            if (LaddersScroll.viewport.rect.height <= 0f)
                return;

            if (currentTab != LaddersPanel)
                return;

            if (currentTier <= RankTier.None || currentTier >= RankTier.Last || currentLeague == DBID.Invalid)
                return;

            LeagueInfo league = ClientController.Instance.GetLeagueData(currentLeague);
            int count = (league != null && league.Ladder != null) ? league.Ladder.Count : 0;
            // Uses the league's own tier when its data is present, falling back to the tier chosen
            // in the dropdowns.
            RankTier tier = league != null ? league.Tier : currentTier;

            float top = LaddersScroll.content.anchoredPosition.y;
            float bottom = top + LaddersScroll.viewport.rect.height;
            int first = XMath.Max(0, (int)(top / LadderEntrySpacing) - 1);
            int last = XMath.Min(count - 1, (int)(bottom / LadderEntrySpacing) + 2);

            // Pool rows are assigned in order: existing rows first, new instances when the pool
            // runs out, and leftover rows are deactivated.
            int entryIndex = 0;
            int index = first;
            for (; index <= last && entryIndex < ladderEntries.Count; index++, entryIndex++)
            {
                RankedLadderEntry entry = ladderEntries[entryIndex];
                entry.gameObject.SetActive(true);
                entry.SetData(this, index, tier, league.Ladder[index]);
                setAnchoredPosition(entry.transform, -index * LadderEntrySpacing);
            }

            for (; index <= last; index++, entryIndex++)
            {
                RankedLadderEntry entry = Instantiate(LadderEntryPrefab, LaddersScroll.content);
                entry.SetData(this, index, tier, league.Ladder[index]);
                setAnchoredPosition(entry.transform, -index * LadderEntrySpacing);
                ladderEntries.Add(entry);
                entry.gameObject.SetActive(true);
            }

            for (; entryIndex < ladderEntries.Count; entryIndex++)
                ladderEntries[entryIndex].gameObject.SetActive(false);
        }

        /// <summary>
        /// Same flow as updateLadderData for the match list, except that without a saved position
        /// the list starts at the top (normalized 1) rather than at the player's own entry.
        /// </summary>
        private void updateActionData()
        {
            if (!XDebug.Verify(ActionScroll != null && MatchEntryPrefab != null))
                return;

            if (ActionScroll.viewport.rect.height <= 0f)
                return;

            if (currentTab != ActionPanel)
                return;

            if (currentTier <= RankTier.None || currentTier >= RankTier.Last || currentLeague == DBID.Invalid)
                return;

            LeagueInfo league = ClientController.Instance.GetLeagueData(currentLeague);
            int count = (league != null && league.Matches != null) ? league.Matches.Count : 0;
            ActionScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, count * ActionEntrySpacing);

            if (currentScroll >= 0f)
            {
                ActionScroll.verticalNormalizedPosition = currentScroll;
                currentScroll = -1;
            }
            else
            {
                ActionScroll.verticalNormalizedPosition = 1f;
                currentScroll = -1;
            }

            onActionScroll(Vector2.zero);
        }

        /// <summary>
        /// Finds the most recent match, by Time, that includes the player and scrolls so it sits
        /// near the top, using index 0 when the player has no match. With 5 matches and the
        /// player's latest at index 2, the position is 1 − 2/5 = 0.6.
        /// </summary>
        private void scrollActionToMe(LeagueInfo league)
        {
            if (league == null || league.Matches == null)
                return;

            int myIndex = -1;
            for (int ii = 0; ii < league.Matches.Count; ii++)
            {
                RnkMatchEntry match = league.Matches[ii];
                for (int jj = 0; jj < match.Players.Length; jj++)
                {
                    if (match.Players[jj].Id == ClientController.Instance.AccountId && (myIndex == -1 || match.Time > league.Matches[myIndex].Time))
                    {
                        myIndex = ii;
                        break;
                    }
                }
            }

            if (myIndex < 0)
                myIndex = 0;

            if (XDebug.Verify(ActionScroll != null))
                ActionScroll.verticalNormalizedPosition = (float)(1.0 - myIndex / (double)league.Matches.Count);
        }

        /// <summary>
        /// Match-list counterpart of onLaddersScroll. It uses the same visible-range arithmetic
        /// with ActionEntrySpacing and the same reuse, create and hide pass over matchEntries.
        /// </summary>
        private void onActionScroll(Vector2 value)
        {
            if (!XDebug.Verify(ActionScroll != null && MatchEntryPrefab != null))
                return;

            if (ActionScroll.viewport.rect.height <= 0f)
                return;

            if (currentTab != ActionPanel)
                return;

            if (currentTier <= RankTier.None || currentTier >= RankTier.Last || currentLeague == DBID.Invalid)
                return;

            LeagueInfo league = ClientController.Instance.GetLeagueData(currentLeague);
            RankTier tier = league != null ? league.Tier : currentTier;
            int count = (league != null && league.Matches != null) ? league.Matches.Count : 0;

            float top = ActionScroll.content.anchoredPosition.y;
            float bottom = top + ActionScroll.viewport.rect.height;
            int first = XMath.Max(0, (int)(top / ActionEntrySpacing) - 1);
            int last = XMath.Min(count - 1, (int)(bottom / ActionEntrySpacing) + 2);

            int entryIndex = 0;
            int index = first;
            for (; index <= last && entryIndex < matchEntries.Count; index++, entryIndex++)
            {
                RankedMatchEntry entry = matchEntries[entryIndex];
                entry.gameObject.SetActive(true);
                entry.SetData(this, index, tier, league.Matches[index]);
                setAnchoredPosition(entry.transform, -index * ActionEntrySpacing);
            }

            for (; index <= last; index++, entryIndex++)
            {
                RankedMatchEntry entry = Instantiate(MatchEntryPrefab, ActionScroll.content);
                entry.SetData(this, index, tier, league.Matches[index]);
                setAnchoredPosition(entry.transform, -index * ActionEntrySpacing);
                matchEntries.Add(entry);
                entry.gameObject.SetActive(true);
            }

            for (; entryIndex < matchEntries.Count; entryIndex++)
                matchEntries[entryIndex].gameObject.SetActive(false);
        }

        /// <summary>
        /// Hover tracking for the Ctrl+C copy in updateKeyboardInput.
        /// </summary>
        public void OnPointerEnter(RankedMatchEntry rankedMatchEntry, PointerEventData eventData)
        {
            selectedRankedMatchEntryId = rankedMatchEntry.GameId;
        }

        public void OnPointerExit(RankedMatchEntry rankedMatchEntry, PointerEventData eventData)
        {
            // Clears only when leaving the row still recorded, so entering a new row before the
            // old row's exit event does not lose the new selection.
            if (selectedRankedMatchEntryId == rankedMatchEntry.GameId)
                selectedRankedMatchEntryId = DBID.Invalid;
        }

        /// <summary>
        /// Season change handler shared by both tabs. It records the selected season's Index, then
        /// rebuilds the tier dropdown from ClientController's current SeasonInfo, passing along the
        /// same tab's tier handler.
        /// </summary>
        private void changeSeasonDropdown(int arg, ProxyDropdown seasonDropdown, ProxyDropdown tierDropdown, UnityAction<int> onChange)
        {
            SeasonInfo seasonInfo = ClientController.Instance.SeasonInfo;
            if (seasonInfo == null)
                return;

            SeasonOption seasonOption = getCurrentOption<SeasonOption>(seasonDropdown.Instance);
            if (seasonOption != null)
                currentSeasonDropdown = seasonOption.Season.Index;

            initializeTiersDropdown(seasonInfo, tierDropdown, onChange);
        }

        /// <summary>
        /// Makes the selected tier current when it is a real tier and tints both the tier and
        /// league captions with that tier's rank colour, then rebuilds the league list. A missing
        /// or invalid selection keeps the previous currentTier.
        /// </summary>
        private void changeTierDropdown(int arg, ProxyDropdown tierDropdown, ProxyDropdown leagueDropdown, UnityAction<int> onChange)
        {
            SeasonInfo seasonInfo = ClientController.Instance.SeasonInfo;
            if (seasonInfo == null)
                return;

            TierOption tierOption = getCurrentOption<TierOption>(tierDropdown.Instance);
            if (tierOption != null && tierOption.Tier > RankTier.None && tierOption.Tier < RankTier.Last)
            {
                currentTier = tierOption.Tier;
                tierDropdown.Instance.captionText.color = Ranking.GetRankColor(currentTier);
                leagueDropdown.Instance.captionText.color = Ranking.GetRankColor(currentTier);
            }

            initializeLeaguesDropdown(seasonInfo, tierDropdown, leagueDropdown, onChange);
        }

        /// <summary>
        /// The Ladder and Action handlers bind each shared dropdown method to their own tab's
        /// dropdowns and next-step handler, so the two cascades never cross.
        /// </summary>
        private void changeLadderSeason(int arg)
        {
            changeSeasonDropdown(arg, LaddersSeasons, LaddersTiers, changeLadderTier);
        }

        private void changeActionSeason(int arg)
        {
            changeSeasonDropdown(arg, ActionSeasons, ActionTiers, changeActionTier);
        }

        private void changeLadderTier(int arg)
        {
            changeTierDropdown(arg, LaddersTiers, LaddersLeagues, changeLadderLeague);
        }

        private void changeActionTier(int arg)
        {
            changeTierDropdown(arg, ActionTiers, ActionLeagues, changeActionLeague);
        }

        private void changeLadderLeague(int arg)
        {
            getAndShowLadderData();
        }

        private void changeActionLeague(int arg)
        {
            getAndShowLadderData();
        }

        /// <summary>
        /// Starts the action-tab cascade in the same way updateLadders does for the ladder tab.
        /// </summary>
        private void updateAction()
        {
            SeasonInfo seasonInfo = ClientController.Instance.SeasonInfo;
            if (seasonInfo == null)
                return;

            initializeSeasonsDropdown(seasonInfo, ActionSeasons, changeActionSeason);
        }

        /// <summary>
        /// Fills the overview: season name, dates and welcome text, then the player's league, rank
        /// code, points and record for the current season. Rank colours are applied only for a real
        /// tier, so an unranked player keeps whatever colours the labels already have.
        /// </summary>
        void updateOverview()
        {
            // *** Overview
            SeasonInfo seasonInfo = ClientController.Instance.SeasonInfo;
            if (seasonInfo == null)
                return;
            
            if (XDebug.Verify(SeasonName != null && seasonInfo.Name != null))
                SeasonName.text = seasonInfo.Name;

            if (XDebug.Verify(SeasonStart != null && seasonInfo.Start != DateTime.MinValue))
                SeasonStart.text = seasonInfo.Start.ToString(Localization.Get("SeasonDateFmt"));

            // DateTime.MaxValue as the end date shows the localized TBD text instead of a date.
            if (XDebug.Verify(SeasonEnd != null && seasonInfo.End != DateTime.MinValue))
                SeasonEnd.text = seasonInfo.End != DateTime.MaxValue ? seasonInfo.End.ToString(Localization.Get("SeasonDateFmt")) : Localization.Get("TBD");

            if (XDebug.Verify(!String.IsNullOrEmpty(seasonInfo.Welcome)))
                updateRulesText(seasonInfo.Welcome);
            
            // *** League
            int season = ClientController.Instance.CurrentSeason;
            Ranking ranking = ClientController.Instance.Ranking;
            bool hasRanking = Ranking.HasRanking(ranking, season);
            RankTier rankTier = hasRanking ? ranking.GetRankTier(season) : RankTier.None;
            
            if (XDebug.Verify(LeagueName != null))
            {
                string leagueName = Localization.Get("unassigned");
                if (hasRanking)
                {
                    leagueName = ranking.GetLeagueName(ClientController.Instance.SeasonInfo, season);

                    if (rankTier > RankTier.None && rankTier < RankTier.Last)
                        LeagueName.color = Ranking.GetRankColor(rankTier);
                }
                LeagueName.text = leagueName;
            }
            
            if (XDebug.Verify(Rank != null))
            {
                Rank.text = hasRanking ? ranking.GetRankCode(season) : Localization.Get("unranked");
                if (rankTier > RankTier.None && rankTier < RankTier.Last)
                    Rank.color = Ranking.GetRankColor(rankTier);
            }

            if (XDebug.Verify(RankPoints != null))
            {
                RankPoints.text = Ranking.GetRankPointsShort(ranking, season);
                if (rankTier > RankTier.None && rankTier < RankTier.Last)
                    RankPoints.color = Ranking.GetRankColor(rankTier);
            }
            
            if (XDebug.Verify(Record != null))
            {
                Record.text = Ranking.GetRecordText(ranking, season);
                if (rankTier > RankTier.None && rankTier < RankTier.Last)
                    Record.color = Ranking.GetRankColor(rankTier);
            }
            
            // While the promotion tab is showing, the match panel is left alone. Otherwise the
            // level requirement is checked before the deck, so a player failing both sees the
            // level message. In either failure, the match panel is set up without clickEnterQueue
            // and shows the intro, so the queue cannot be joined from it.
            if (currentTab != PromotionPanel)
            {    
                bool hasRequiredLevel = ClientController.Instance.PlayerLevel >= Globals.RankedUnlockLevel;
                bool isDeckValid = ClientController.Instance.IsEquippedDeckUsable;
                if (!hasRequiredLevel || !isDeckValid)
                {
                    if (XDebug.Verify(ErrorText != null))
                    {
                        if (!hasRequiredLevel)
                        {
                            ErrorText.gameObject.SetActive(true);
                            ErrorText.text = Localization.GetFormatted("Ranked_InvalidLevel", Globals.RankedUnlockLevel);
                        }
                        else if (!isDeckValid)
                        {
                            ErrorText.gameObject.SetActive(true);
                            ErrorText.text = Localization.Get("Ranked_InvalidDeck");
                        }
                        else
                        {
                            ErrorText.gameObject.SetActive(false);
                        }
                    }

                    MatchPanelInstance.Init(matchType, null, onBackClicked, cancelMatch, AllowAiMatch, AllowExpandedWindow);
                    MatchPanelInstance.ShowIntro(MatchIntro);
                }
                else
                {
                    if (XDebug.Verify(ErrorText != null))
                        ErrorText.gameObject.SetActive(false);

                    // Both checks passed: queueing is enabled, and a queue already in progress
                    // shows its status rather than the intro.
                    MatchPanelInstance.Init(matchType, clickEnterQueue, onBackClicked, cancelMatch, AllowAiMatch, AllowExpandedWindow);            
                    if (IsMatchmaking)
                        onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
                    else
                        MatchPanelInstance.ShowIntro(MatchIntro);
                }
            }
        }

        /// <summary>
        /// Fills the season welcome text. Reward previews for a win and for a loss supply the
        /// amounts, a colour (highlight when capped, lowlight otherwise), and optional emblem and
        /// card snippets. A snippet is empty when the cost is 0 or the daily count is negative.
        /// formatStr receives ten arguments in this order: win amount, win reward, win colour, lose
        /// amount, lose reward, lose colour, win emblems, win cards, lose emblems, lose cards.
        /// </summary>
        void updateRulesText(string formatStr)
        {
            if (XDebug.Verify(SeasonWelcome != null && formatStr != null))
            {        
                GameSettings gameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;
                GameDatabase.UIData uiData = GameDatabase.UiData;
                
                int rewardWin;
                bool winCapped;
                int winAmount, winCost, winDaily;
                BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Ranked, ClientController.Instance.PlayerData, true, out rewardWin, out winCapped, out winAmount, out winCost, out winDaily);
                Color32 colorWin = winCapped ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
                string winEmblems = winCost > 0 ? Localization.GetFormatted("RulesEmblem18", winCost) : "";
                string winCards = (winDaily >= 0) ? Localization.GetFormatted("RulesSingleCard18", winDaily, gameSettings.DailyWinRewards) : "";

                int rewardLose;
                bool loseCapped;
                int loseAmount, loseCost, loseDaily;
                BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Ranked, ClientController.Instance.PlayerData, false, out rewardLose, out loseCapped, out loseAmount, out loseCost, out loseDaily);
                Color32 colorLose = loseCapped ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
                string loseEmblems = loseCost > 0 ? Localization.GetFormatted("RulesEmblem18", loseCost) : "";
                string loseCards = (loseDaily >= 0) ? Localization.GetFormatted("RulesSingleCard18", loseDaily, gameSettings.DailyWinRewards) : "";

                SeasonWelcome.text = Localization.Format(formatStr, winAmount, rewardWin, colorWin.ToHtmlColorString(), loseAmount, rewardLose, colorLose.ToHtmlColorString(),
                                                                    winEmblems, winCards, loseEmblems, loseCards);
            }
        }

        /// <summary>
        /// True when the string ends in three dots; strings shorter than three characters never
        /// match.
        /// </summary>
        private bool endsWithEllipses(string str)
        {
            return str.Length >= 3 && String.Compare(str, str.Length - 3, "...", 0, 3) == 0;
        }

        /// <summary>
        /// Animates a trailing ellipsis at a constant length by replacing the last two characters
        /// with dotCount extra dots and 2 − dotCount spaces. For "Wait..." the steps are "Wait.. ",
        /// "Wait...", "Wait.  ", then they repeat, since dotCount cycles 1, 2, 0.
        /// </summary>
        private string replaceDots(string str)
        {
            dotCount = (dotCount + 1) % 3;
            return str.Substring(0, str.Length - 2) + "..".Substring(0, dotCount) + "  ".Substring(0, 2 - dotCount);
        }

        /// <summary>
        /// Runs only while the promotion tab is current. Every UpdateInterval seconds it steps the
        /// dot animation if the status line ends in an ellipsis, and it clears its own handle when
        /// it stops.
        /// </summary>
        private IEnumerator updatePromotionText()
        {
            while (currentTab == PromotionPanel)
            {
                if ((lookingText != null && endsWithEllipses(lookingText)))
                    PromotionStatusText.Text = replaceDots(lookingText);
                yield return new WaitForSeconds(UpdateInterval);
            }
            promotionTextUpdate = null;
        }

        private DBID selectedRankedMatchEntryId;
    
        /// <summary>
        /// Shows the deck text MatchPanel reports for the current queue state, or clears it when
        /// none is reported.
        /// </summary>
        private void updateSelectedDeck()
        {
            string result;
            if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out result))
                MatchPanelInstance.SetSelectedDeckText(result);
            else
                MatchPanelInstance.SetSelectedDeckText(null);
        }

        /// <summary>
        /// A league is valid once the player has a ranking and their rank tier equals their league
        /// tier, which is the opposite of the condition that starts a promotion.
        /// </summary>
        private bool hasValidLeague()
        {
            Ranking ranking = ClientController.Instance.Ranking;
            int season = ClientController.Instance.CurrentSeason;
            bool hasRanking = Ranking.HasRanking(ranking, season);
            RankTier rankTier = Ranking.GetRankTier(ranking, season);
            RankTier leagueTier = Ranking.GetLeagueTier(ranking, season);
            return hasRanking && rankTier == leagueTier;
        }

        /// <summary>
        /// Scripted promotion sequence. It shows the looking text, waits a second, sends the
        /// join-league request and waits another second, then polls hasValidLeague every
        /// UpdateInterval until the ranking has caught up. It then names the new league, shows the
        /// joined text, rebuilds all views and returns to the overview tab, switching that tab's
        /// button on so the toggles match.
        /// </summary>
        private IEnumerator updatePromotionMessages()
        {
            PromotionStatusText.Text = lookingText = Localization.Get("PromotionLooking");

            yield return new WaitForSeconds(1.0f);

            sendJoinLeague();

            yield return new WaitForSeconds(1.0f);

            while (!hasValidLeague())
                yield return new WaitForSeconds(UpdateInterval);

            PromotionStatusText.Text = lookingText = Localization.GetFormatted("PromotionJoining", ClientController.Instance.Ranking.GetLeagueName(ClientController.Instance.SeasonInfo, ClientController.Instance.CurrentSeason));
            yield return new WaitForSeconds(1.0f);

            PromotionStatusText.Text = lookingText = Localization.Get("PromotionJoined");
            yield return new WaitForSeconds(0.5f);

            update();
            OverviewButton.isOn = true;
            setTab(getTabData(OverviewPanel), true);

            promotionMessageUpdate = null;
        }

        /// <summary>
        /// Back action: clears the main-menu load-in modal state held for this panel instance.
        /// </summary>
        void onBackClicked()
        {
            ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, instance);
        }

        /// <summary>
        /// Only when the panel is active, and after any coin-limit warning is accepted, a new
        /// response token is taken, matchResponseFromServer is registered under it, and the ranked
        /// queue is joined with that token. Declining the warning does nothing.
        /// </summary>
        void clickEnterQueue()
        {
            if (IsActive())
                ShowCoinLimitWarningIfNeeded(MatchType.Ranked, MainMenu2.Instance.LoadInPanelParent,
                    continueAnyway =>
                    {
                        if (continueAnyway)
                        {
                            matchToken = ClientController.Instance.GetResponseToken();
                            ClientController.Instance.RegisterMessageHandler(this, matchToken, (NetMessage u, ResponseTable.CallbackContext i) => { matchResponseFromServer(u, i); });
                            ClientController.Instance.JoinMatchmakingQueue(MatchType.Ranked, matchToken);
                        }
                    });
        }

        private void sendJoinLeague()
        {
            // Register the view for the result of this action
            ulong token = ClientController.Instance.GetResponseToken();
            // The lambda captures token so handleJoinLeagueResponse can register itself again
            // under the same one.
            ClientController.Instance.RegisterMessageHandler(this, token, (NetMessage r, ResponseTable.CallbackContext i) => { handleJoinLeagueResponse(token, r); });
            ClientController.Instance.Send(new JoinLeague_ClFe(token));
        }

        /// <summary>
        /// A JoinRanked reply that carries a league rebuilds the views. One without a league
        /// re-registers the handler on the same token to wait for another reply, but only while the
        /// promotion tab still shows; otherwise the reply is dropped. Any other message type marks
        /// the promotion as failed and unregisters the token.
        /// </summary>
        void handleJoinLeagueResponse(ulong token, NetMessage untypedResponse)
        {
            XDebug.Log("Received join league response:{0}", untypedResponse);

            EMessage eMessage = untypedResponse.EMessage;
            if (eMessage == EMessage.JoinRanked)
            {
                JoinLeague_FeCl response = untypedResponse as JoinLeague_FeCl;
                if (XDebug.Verify(response != null))
                {
                    if (response.League != DBID.Invalid)
                    {
                        update();
                        return;
                    }

                    if (currentTab == PromotionPanel)
                    {
                        ClientController.Instance.RegisterMessageHandler(this, token, (r, i) => handleJoinLeagueResponse(token, r));
                        return;
                    }
                }
            }
            else
            {
                XDebug.Verify(false, "Unexpected response");
                PromotionStatusText.Text = Localization.Get("Failed!");
                ClientController.Instance.UnregisterMessageHandler(token);
            }
        }

        /// <summary>
        /// Names the tier the player now ranks in, then starts the dot animation and the message
        /// sequence, handing each coroutine handle to SafeStartSingleCoroutine by ref.
        /// </summary>
        private void initPromotion()
        {
            if (XDebug.Verify(PromotionText != null))
            {
                RankTier leaguePlayingIn = Ranking.GetRankTier(ClientController.Instance.Ranking, ClientController.Instance.CurrentSeason);        
                PromotionText.Text = Localization.GetFormatted("PromotionText", Ranking.GetTierName(leaguePlayingIn));        
            }

            if (XDebug.Verify(PromotionStatusText != null))
            {
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref promotionTextUpdate, updatePromotionText());
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref promotionMessageUpdate, updatePromotionMessages());
            }
        }

        /// <summary>
        /// Previews the reward for a win and for a loss and hands the larger of the two to
        /// CoinLimitWarning. Its callback receives whether to continue; the match type is a
        /// parameter rather than this panel's own.
        /// </summary>
        public static void ShowCoinLimitWarningIfNeeded(MatchType matchType, Transform parent, Action<bool> callback)
        {
            int rewardWin;
            bool winCapped;
            int winAmount, winCost, winDaily;
            BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, matchType, ClientController.Instance.PlayerData, true, out rewardWin, out winCapped, out winAmount, out winCost, out winDaily);
            
            int rewardLose;
            bool loseCapped;
            int loseAmount, loseCost, loseDaily;
            BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, matchType, ClientController.Instance.PlayerData, false, out rewardLose, out loseCapped, out loseAmount, out loseCost, out loseDaily);

            CoinLimitWarning.ShowIfNeeded(Math.Max(rewardWin, rewardLose), parent, callback);
        }

        /// <summary>
        /// Registers matchResponseFromServer again under the current token; a token of 0 means the
        /// queue was cancelled, so nothing is registered.
        /// </summary>
        void reregisterMatchHandler()
        {
            if (matchToken != 0)
                ClientController.Instance.RegisterMessageHandler(this, matchToken, (u, i) => { matchResponseFromServer(u, i); });
        }

        /// <summary>
        /// Leaves the queue only when it is this panel's match type, then drops the response
        /// handler and resets the token to 0. It also runs when the server replies with an error.
        /// </summary>
        void cancelMatch()
        {
            if (IsMatchmaking)
                ClientController.Instance.CancelMatchQueue();

            if (matchToken != 0)
            {
                ClientController.Instance.UnregisterMessageHandler(matchToken);
                matchToken = 0;
            }
        }

        /// <summary>
        /// Ignores events for other match types. Otherwise it refreshes the deck text and passes
        /// the event and the current queue state to the match panel.
        /// </summary>
        void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
        {
            if (eventMatchType != matchType)
                return;

            string result;
            if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out result))
                MatchPanelInstance.SetSelectedDeckText(result);
            else
                MatchPanelInstance.SetSelectedDeckText(null);

            MatchPanelInstance.OnMatchMakingDataChanged(matchMakingEvent, IsMatchmaking);
        }

        /// <summary>
        /// An error reply cancels the queue. A JoinRanked reply shows its status text with a Cancel
        /// button wired to cancelMatch, and rebuilds the views when it carries a league. It then
        /// registers the handler again on matchToken, so later replies for the queue still arrive
        /// here. Other message types are ignored.
        /// </summary>
        void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            switch (untypedResponse.EMessage)
            {
                case EMessage.Error:
                    cancelMatch();
                    break;

                case EMessage.JoinRanked:
                    if (XDebug.Verify(MatchPanelInstance != null))
                    {
                        JoinLeague_FeCl response = untypedResponse as JoinLeague_FeCl;
                        if (XDebug.Verify(response != null))
                        {
                            if (response.Status != null)
                                MatchPanelInstance.SetMessageText(response.Status, 0.5f, false, false, "Cancel", cancelMatch, null, null);

                            if (response.League != DBID.Invalid)
                                update();
                        }
                        reregisterMatchHandler();
                    }
                    break;
            }
        }

        /// <summary>
        /// Panel of the tab on screen, null until setTab first runs. The list renderers, loaders
        /// and promotion coroutines compare against it to decide whether to act.
        /// </summary>
        XPanel currentTab;

        /// <summary>
        /// OnShow runs only on a hidden-to-shown transition, so selecting the visible tab again
        /// does not reload its data.
        /// </summary>
        private void showTab(TabData tabData, bool immediate)
        {
            if (tabData.Panel && !tabData.Panel.IsActive())
            {
                tabData.Panel.Show(immediate);
                if (tabData.OnShow != null)
                    tabData.OnShow();
            }
        }

        private void hideTab(TabData tabData, bool immediate)
        {
            if (tabData.Panel.IsActive())
                tabData.Panel.Hide(immediate);
        }

        /// <summary>
        /// Shows the chosen tab and hides every other one. currentTab is set before showing, so
        /// OnShow callbacks already see the new tab.
        /// </summary>
        private void setTab(TabData tab, bool immediate)
        {
            foreach (var ii in tabs)
            {
                if (ii == tab)
                {
                    currentTab = ii.Panel;
                    showTab(ii, immediate);
                }
                else
                {
                    hideTab(ii, immediate);
                }
            }
        }

        /// <summary>
        /// Ignores toggles that do not belong to a registered tab.
        /// </summary>
        void onTabClicked(XToggle toggle, bool immediate = false)
        {
            TabData tab = getTabData(toggle);
            if (tab != null)
                setTab(tab, immediate);
        }

        /// <summary>
        /// Rebuilds the whole panel. Saved params from InstantiateAndShow win and are cleared after
        /// one use; otherwise tier and league come from the player's ranking for the current season
        /// and no scroll is restored. A saved open profile is reopened on the next frame, after
        /// this panel's state is pushed onto the panel stack again. It ends by redrawing the
        /// overview and restarting both dropdown cascades.
        /// </summary>
        private void update()
        {
            ModalStates.Instance.Clear(ModalState.ContextMenu);

            if (panelParams != null)
            {
                currentTier = panelParams.Tier;
                currentLeague = panelParams.League;
                currentScroll = panelParams.ScrollPos;
                if (panelParams.PlayerProfilePanelParams != null)
                {
                    ShowPlayerProfileParams capturePlayerProfilePanelParams = panelParams.PlayerProfilePanelParams;
                    DoNextFrame(() => 
                    {
                        ClientController.Instance.PanelStack.SetValue(EPanel.Ranked, GetPanelParams());        
                        MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, capturePlayerProfilePanelParams);
                    });
                }
                panelParams = null;
            }
            else if (ClientController.Instance.Ranking != null)
            {
                currentTier = ClientController.Instance.Ranking.GetRankTier(ClientController.Instance.CurrentSeason);
                currentLeague = ClientController.Instance.Ranking.GetLeague(ClientController.Instance.CurrentSeason);
                currentScroll = -1;
            }

            updateOverview();
            updateLadders();
            updateAction();
        }

        /// <summary>
        /// Turns a past UTC time into a coarse localized age, checking thresholds from the largest
        /// down. 800 days gives years with 800/365 = 2, 400 days the single-year text, 90 days
        /// gives 90/30 = 3 months, and 45 days the single-month text; days, hours and minutes
        /// follow. DateTime.MinValue returns the localized current key, or null without one. A time
        /// in the future falls through to the one-minute text.
        /// </summary>
        internal static String getAgeString(DateTime last, String current = null)
        {
            if (last == DateTime.MinValue)
                return current != null ? Localization.Get(current) : null;
            
            TimeSpan diff = DateTime.UtcNow - last;
            if (diff.TotalDays >= (365*2))
                return Localization.GetFormatted("ageinyears", (int)diff.TotalDays/365);
            if (diff.TotalDays >= 365)
                return Localization.Get("ageinyear");
            if (diff.TotalDays >= 60)
                return Localization.GetFormatted("ageinmonths", (int)diff.TotalDays/30);
            if (diff.TotalDays >= 30)
                return Localization.Get("ageinmonth");
            if (diff.TotalDays >= 2)
                return Localization.GetFormatted("ageindays", (int)diff.TotalDays);
            if (diff.TotalDays >= 1)
                return Localization.Get("ageinday");
            if (diff.TotalHours >= 2)
                return Localization.GetFormatted("ageinhours", (int)diff.TotalHours);
            if (diff.TotalHours >= 1)
                return Localization.Get("ageinhour");
            if (diff.TotalMinutes >= 2)
                return Localization.GetFormatted("ageinminutes", (int)XMath.Max(1.0, diff.TotalMinutes));
            return Localization.Get("ageinminute");
        }

        /// <summary>
        /// Dropdown entry carrying the season it stands for; the shown text is the given name.
        /// </summary>
        private class SeasonOption : Dropdown.OptionData
        {
            public SeasonData Season;
            public string Name;

            public SeasonOption(SeasonData season, string name)
            {
                Season = season;
                Name = name;
                base.text = name;
            }
        }

        /// <summary>
        /// Dropdown entry for a tier. LeagueId starts invalid and is later set by
        /// getAndShowLadderData to the league last shown in that tier.
        /// </summary>
        private class TierOption : Dropdown.OptionData
        {
            public RankTier Tier;
            public DBID LeagueId;

            public TierOption(RankTier tier)
            {
                Tier = tier;
                LeagueId = DBID.Invalid;
                base.text = Ranking.GetTierName(tier);
            }
        }

        /// <summary>
        /// Dropdown entry for a league, shown by name, with "???" when the name is null.
        /// </summary>
        private class LeagueOption : Dropdown.OptionData
        {
            public RankTier Tier;
            public DBID LeagueId;

            public LeagueOption(SeasonInfo seasonInfo, RankTier tier, DBID id, string name)
            {
                Tier = tier;
                LeagueId = id;
                base.text = name != null ? name : "???";
            }
        }
    }
}
