/*
 * Drives a matchmaking panel whose subclasses supply the match type, the status text keys,
 * EnterQueue and clickBackCancel. Status changes are not applied directly: queueStatusState builds
 * a StatusState and enqueues it, and updateStatusStateQueue applies one state at a time, holding
 * each for its minTime before the next. Once the status queue has been checked, Update refreshes
 * the dots, the queue timer and the selected deck text every 0.25 seconds while the panel is
 * active. matchToken is shared by the queue methods: entering a queue sets it and registers a
 * reply handler under it, and cleanupMessageHandler unregisters that handler and zeroes it on
 * cancel or destroy.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using BrisaTec.Ccg;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    public abstract class CasualBasePanel<T> : XBandPanel<T> where T : CasualBasePanel<T>
    {
        protected const string MatchCanceled = "Match_Canceled";

        public Text MatchMakingText;
        public Text MatchMakingTime;
        public ProxyToggle AllowAiMatchToggle;
        public ProxyToggle AllowPlayerMatchToggle;
        public ProxyToggle AllowExpandedWindowToggle;
        public Text DiscordText;
        public Text SelectedDeckText;
        public XButton DiscordButton;
        public ProxyButton CancelButton;
        public ProxyButton OkButton;
        public Text RulesText;

        public ProxyGameObject LoadingTipsProxy;
        private LoadingTipsController LoadingTipsController;

        /// <summary>
        /// Status text keys for each matchmaking step; cancelMatch passes MatchMakingIntro with
        /// localize set, so it is looked up through Localization rather than shown as is.
        /// </summary>
        protected abstract string MatchMakingIntro { get; }
        protected abstract string EnteringQueue { get; }
        protected abstract string LookingForOpponent { get; }
        protected abstract string MatchMakingQueueUpdate { get; }
        protected abstract string MatchOnDeckUpdate { get; }
        protected abstract string MatchOnDeckReady { get; }

        protected abstract MatchType matchType { get; }
        public abstract bool IsMatchmaking { get; }

        protected abstract void EnterQueue();

        protected abstract void clickBackCancel();

        /// <summary>
        /// Reply token for the current queue request; zero means no handler is registered, which
        /// reregisterMatchHandler and cleanupMessageHandler both rely on.
        /// </summary>
        protected ulong matchToken { get; private set; }

        /// <summary>
        /// Pending status states, applied in arrival order; statusStateTime is the earliest
        /// Time.time at which the next one may be shown.
        /// </summary>
        Queue<StatusState> statusStateQueue = new Queue<StatusState>();
        float statusStateTime;
        bool showDots;
        /// <summary>
        /// Time.time after which the throttled refreshes in Update run again.
        /// </summary>
        float nextUpdate;
        const float UpdateInterval = 0.25f;

        /// <summary>
        /// Used as button labels in queueStatusState, which localizes them, so they act as
        /// localization keys.
        /// </summary>
        protected const string BackButtonText = "BACK";
        protected const string CancelButtonText = "CANCEL";
        protected const string EnterQueueButtonText = "ENTER";
        protected const string PlayButtonText = "PLAY";


        #region Monobehaviour Methods

        protected override void Awake()
        {
            base.Awake();

            if (XDebug.Verify(LoadingTipsProxy != null))
            {
                LoadingTipsController = LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();
            }

            initDiscordText();
        }

        protected override void OnDestroy()
        {
            cleanupMessageHandler();

            base.OnDestroy();
        }

        #endregion


        #region Base Panel Overrides

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            if (AllowAiMatchToggle != null)
            {
                // The handler is detached before isOn is loaded from the stored prefs, so loading
                // the value does not run a handler; the new handler is attached only afterwards.
                AllowAiMatchToggle.SetValueChanged(null);
                AllowAiMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
                AllowAiMatchToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowAiMatch(matchType, allow);
                });
            }

            if (AllowPlayerMatchToggle != null)
            {
                AllowPlayerMatchToggle.SetValueChanged(null);
                AllowPlayerMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowPlayerMatch(matchType);
                AllowPlayerMatchToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowPlayerMatch(matchType, allow);
                });
            }

            if (AllowExpandedWindowToggle != null)
            {
                AllowExpandedWindowToggle.SetValueChanged(null);
                AllowExpandedWindowToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
                AllowExpandedWindowToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowMatchExpandedWindow(matchType, allow);
                });
            }
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
        }

        #endregion


        #region Monobehaviour Updates

        void Update()
        {
            if (IsActive())
            {
                // The status queue is checked every frame so a state is shown as soon as its
                // predecessor's minTime has passed.
                updateStatusStateQueue();

                // Throttles the cosmetic refreshes: with UpdateInterval 0.25, an update at t=3.0
                // sets nextUpdate to 3.25, so the dots gain one step at most four times a second.
                if (Time.time > nextUpdate)
                {
                    updateStatusDots();
                    updateStatusTime();
                    updateSelectedDeck();

                    nextUpdate = Time.time + UpdateInterval;
                }
            }
        }

        #endregion


        /// <summary>
        /// Hook that cancelMatch calls before requeueing the intro state; does nothing unless
        /// overridden.
        /// </summary>
        protected virtual void init()
        {
        }


        #region Match Queue

        protected void enterMatchQueue(MatchType matchType, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            // A new token replaces any earlier one without unregistering it, so callers should
            // cancel first if a handler is still live.
            matchToken = ClientController.Instance.GetResponseToken();

            // In standalone mode no handler is registered; the callback goes only to
            // JoinMatchmakingQueue.
            if (!ClientController.Instance.IsStandAlone)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken, callback);
            }

            ClientController.Instance.JoinMatchmakingQueue(matchType, matchToken, callback);
        }

        protected void enterMatchQueueChallenge(MatchType matchType, DBID matchGroupId, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            matchToken = ClientController.Instance.GetResponseToken();

            if (!ClientController.Instance.IsStandAlone)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken, callback);
            }

            // Same token setup as enterMatchQueue, but the request is a QueueChallengeGame_ClFe
            // message carrying the token and matchGroupId.
            ClientController.Instance.Send(new QueueChallengeGame_ClFe( matchToken, matchGroupId));
        }

        /// <summary>
        /// Swaps the reply handler for the current token, e.g. when a later step needs a different
        /// callback; does nothing while matchToken is zero or in standalone mode.
        /// </summary>
        protected void reregisterMatchHandler(Action<NetMessage, ResponseTable.CallbackContext> handler)
        {
            // match token will be nonzero if op successful
            if (matchToken != 0 && !ClientController.Instance.IsStandAlone)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken, (untypedResponse, callbackContext) =>
                {
                    handler(untypedResponse, callbackContext);
                });
            }
        }

        void cleanupMessageHandler()
        {
            if (matchToken != 0)
            {
                // Checks IsInstantiated so teardown in OnDestroy does not go through
                // ClientController.Instance when no controller exists.
                if (ClientController.IsInstantiated)
                {
                    ClientController.Instance.UnregisterMessageHandler(matchToken);
                }

                // Zeroing the token makes a second cleanup and any later reregisterMatchHandler
                // call do nothing.
                matchToken = 0;
            }
        }

        /// <summary>
        /// Order matters: the server queue is left only while IsMatchmaking, the reply handler is
        /// dropped, the subclass resets itself, and only then is the intro state queued with the
        /// ENTER button wired to clickEnterQueue, the second button hidden and the preference
        /// toggles enabled.
        /// </summary>
        protected void cancelMatch()
        {
            if (IsMatchmaking)
            {
                ClientController.Instance.CancelMatchQueue();
            }

            cleanupMessageHandler();

            init();

            queueStatusState(MatchMakingIntro, true, false, false, false, true, 0.0f, null
                           , button1 : EnterQueueButtonText, action1 : clickEnterQueue
                           , button2 : null, action2 : null);


        }

        #endregion


        #region Status State Queue

        /// <summary>
        /// Applies at most one state per call; a state queued with minTime 2 shown at t=10 holds
        /// off the next one until t=12, even if it was queued at t=10.5.
        /// </summary>
        void updateStatusStateQueue()
        {
            if (statusStateQueue.Count > 0 && Time.time >= statusStateTime)
            {
                StatusState state = statusStateQueue.Dequeue();
                statusStateTime = Time.time + state.minTime;

                Text matchMakingText = MatchMakingText;
                Text matchMakingTime = MatchMakingTime;

                ProxyButton button1 = OkButton;
                ProxyButton button2 = CancelButton;

                if (XDebug.Verify(matchMakingText != null))
                {
                    matchMakingText.text = state.statusText;
                    // showDots is taken from the state only when the status text exists, since
                    // updateStatusDots animates that same text.
                    showDots = state.showDots;
                }
                if (XDebug.Verify(matchMakingTime != null))
                {
                    matchMakingTime.gameObject.SetActive(state.showTime);
                }

                if (DiscordButton != null)
                {
                    DiscordButton.gameObject.SetActive(state.enableDiscord);
                }

                if (XDebug.Verify(LoadingTipsController != null))
                {
                    // The loading tips follow enableDiscord and are shown or hidden only when
                    // their current visibility differs from it.
                    if (state.enableDiscord != LoadingTipsController.IsShowing)
                    {
                        if (state.enableDiscord)
                        {
                            LoadingTipsController.ShowLoadingTips();
                        }
                        else
                        {
                            LoadingTipsController.HideLoadingTips();
                        }
                    }
                }

                // Each state re-reads the stored prefs into the toggles and locks or unlocks them
                // with enableMatchmakingPreferences.
                if (AllowAiMatchToggle != null)
                {
                    ProxyToggle.VerifySetInteractable(AllowAiMatchToggle, state.enableMatchmakingPreferences);
                    AllowAiMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
                }

                if (AllowPlayerMatchToggle != null)
                {
                    ProxyToggle.VerifySetInteractable(AllowPlayerMatchToggle, state.enableMatchmakingPreferences);
                    AllowPlayerMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowPlayerMatch(matchType);
                }

                if (AllowExpandedWindowToggle != null) {
                    ProxyToggle.VerifySetInteractable(AllowExpandedWindowToggle, state.enableMatchmakingPreferences);
                    AllowExpandedWindowToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
                }

                // A null label hides the OK button; a label with a null action shows it but
                // disables it.
                if (state.button1 == null)
                {
                    if (button1 != null)
                    {
                        button1.gameObject.SetActive(false);
                    }
                }
                else
                {
                    if (XDebug.Verify(button1 != null))
                    {
                        button1.gameObject.SetActive(true);
                        button1.Text = state.button1;
                        button1.SetButtonClickHandler(state.action1);
                        button1.Interactable = state.action1 != null;
                    }
                }

                if (state.button2 == null)
                {
                    if (button2 != null)
                    {
                        button2.gameObject.SetActive(false);
                    }
                }
                else
                {
                    if (XDebug.Verify(button2 != null))
                    {
                        button2.gameObject.SetActive(true);
                        button2.Text = state.button2;
                        button2.SetButtonClickHandler(state.action2);
                        button2.Interactable = state.action2 != null;
                    }
                }

                // Runs after both buttons are configured, with the OK and cancel buttons, so it
                // can adjust them further.
                if (state.onActivate != null)
                {
                    state.onActivate(button1, button2);
                }
            }
        }

        /// <summary>
        /// Resetting statusStateTime to zero lets the next queued state show on its first check,
        /// ignoring the minTime of the state currently displayed.
        /// </summary>
        protected void flushStatusStateQueue()
        {
            statusStateQueue.Clear();
            statusStateTime = 0.0f;
        }

        /// <summary>
        /// statusText is localized only when localize is true, while non-null button labels are
        /// always localized; the state is queued and the queue checked at once, so it appears in
        /// this same call when nothing is waiting.
        /// </summary>
        protected void queueStatusState(string statusText, bool localize, bool dots, bool showTime, bool enableDiscord, bool enableMatchmakingPreferences, float minTime, System.Action<ProxyButton, ProxyButton> onActivate, string button1, UnityAction action1, string button2 = null, UnityAction action2 = null)
        {
            StatusState state = new StatusState();
            state.statusText = localize ? Localization.Get(statusText) : statusText;
            state.showTime = showTime;
            if (showTime)
            {
                // Refreshes the time text now, but only if the time text is already active.
                updateStatusTime();
            }
            state.showDots = dots;
            state.enableDiscord = enableDiscord;
            state.enableMatchmakingPreferences = enableMatchmakingPreferences;
            state.minTime = minTime;
            state.onActivate = onActivate;
            state.button1 = button1 == null ? null : Localization.Get(button1);
            state.button2 = button2 == null ? null : Localization.Get(button2);
            state.action1 = action1;
            state.action2 = action2;

            statusStateQueue.Enqueue(state);

            updateStatusStateQueue();
        }

        class StatusState
        {
            public string statusText;
            public bool showDots;
            public bool showTime;
            public bool enableDiscord;
            public bool enableMatchmakingPreferences;
            public System.Action<ProxyButton, ProxyButton> onActivate;
            public string button1;
            public UnityEngine.Events.UnityAction action1;
            public string button2;
            public UnityEngine.Events.UnityAction action2;
            public float minTime;
        }

        #endregion


        #region Status Updates

        void updateStatusDots()
        {
            if (showDots)
            {
                if (XDebug.Verify(MatchMakingText != null))
                {
                    string statusText = MatchMakingText.text;
                    // Cycles one to three dots: "Searching" becomes "Searching.", "Searching..",
                    // "Searching...", then Substring drops two characters back to "Searching." and
                    // the cycle repeats.
                    MatchMakingText.text = statusText.EndsWith("...") ? statusText.Substring(0, statusText.Length - 2) : statusText + ".";
                }
            }
        }

        void updateStatusTime()
        {
            if (timeTextEnabled)
            {
                // While a match is on deck the shown value is MatchOnDeckExpiry, otherwise
                // TimeInMatchQueue; both are passed to setTimeText as milliseconds.
                long time = ClientController.Instance.IsMatchOnDeck ?
                                     ClientController.Instance.MatchOnDeckExpiry :
                                     ClientController.Instance.TimeInMatchQueue;
                setTimeText(time);
            }
        }

        void updateSelectedDeck()
        {
            string deckText;
            // When no deck text is available, null is passed, which hides the deck label.
            if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out deckText))
            {
                setSelectedDeckText(deckText);
            }
            else
            {
                setSelectedDeckText(null);
            }
        }

        #endregion


        #region UI Updates

        /// <summary>
        /// False while the time text is hidden, so updateStatusTime does nothing until a state with
        /// showTime reactivates it.
        /// </summary>
        bool timeTextEnabled
        {
            get
            {
                Text time = MatchMakingTime;
                return time != null && time.gameObject.activeSelf;
            }
        }

        void setTimeText(long milliseconds)
        {
            Text matchMakingTime = MatchMakingTime;
            if (XDebug.Verify(matchMakingTime != null) && matchMakingTime.gameObject.activeSelf)
            {
                // A negative value hides the time text, which stays hidden until a later state
                // sets showTime.
                if (milliseconds < 0)
                {
                    matchMakingTime.gameObject.SetActive(false);
                }
                else
                {
                    // The span is turned into a DateTime so it can be formatted: 75000 ms gives
                    // "1:15", while 3725000 ms has one hour and gives "1:02:05".
                    TimeSpan span = TimeSpan.FromMilliseconds(milliseconds);

                    string format = "m:ss";
                    if (span.Hours > 0)
                    {
                        format = "H:mm:ss";
                    }

                    DateTime dt = new DateTime(span.Ticks);
                    matchMakingTime.text = dt.ToString(format);
                }
            }
        }

        void setSelectedDeckText(string text)
        {
            if (SelectedDeckText != null)
            {
                // Null or empty text hides the deck label as well as clearing it.
                MonoBehaviourUtil.SetGameObjectActive(SelectedDeckText, !string.IsNullOrEmpty(text));
                UITextUtility.VerifySetText(SelectedDeckText, text ?? string.Empty);
            }
        }

        void initDiscordText()
        {
            if (DiscordText != null && DiscordButton != null)
            {
                DiscordText.text = Localization.Get("DiscordText");
                ProxyButton.VerifySetOpenUrl(DiscordButton, @"https://discord.gg/example");
            }
        }

        #endregion

        protected void startMatch(ProxyButton button)
        {
            // Does nothing unless a match is on deck; otherwise sends MatchReady and disables the
            // pressed button so it cannot be clicked again.
            if (ClientController.Instance.IsMatchOnDeck)
            {
                ClientController.Instance.MatchReady();
                if (button != null)
                {
                    button.Instance.interactable = false;
                }
            }
        }

        protected void clickEnterQueue()
        {
            // EnterQueue runs only if the coin limit warning's callback reports that the player
            // chose to continue.
            RankedPanel.ShowCoinLimitWarningIfNeeded(matchType, MainMenu2.Instance.LoadInPanelParent, (continueAnyway) =>
            {
                if (continueAnyway)
                {
                    EnterQueue();
                }
            });
        }
    }
}
