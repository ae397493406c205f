/*
 * Drives a matchmaking status panel. Callers queue status states, and Update shows them one at a
 * time with two buttons, a dot animation and a time readout. Init must run before ShowIntro: it
 * stores the caller's enter-queue, back and cancel callbacks, which the queued states use, and
 * binds the two preference toggles to saved player prefs. OnMatchMakingDataChanged reads
 * ClientController state and queues the matching status through queueStatusState. queueStatusState
 * changes the toggles and the Discord panel at once but sends text and buttons through the pending
 * queue. updatePendingMessages keeps each shown message up for its minimum time before the next
 * one replaces it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using BrisaTec.Util;
using UnityEngine.UI;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
    // XPanel launched from world UI objects for queueing/matchmaking
    public class MatchPanel : XPanel
    {
        // Main status text UI
        public Text Text;

        // Seconds text UI
        public Text TimeText;

        // Button that will compose the player to the queue for a game, or start the game if in matchmaking, or back
        //  out of a challenge if that is who they challenged
        public ProxyButton Button0;

        // Button that will back out of matchmaking, back out of a challenge, or allow starting
        public ProxyButton Button1;

        public GameObject DiscordPanel;
        public Text DiscordText;
        public XButton DiscordButton;

        public ProxyGameObject LoadingTipsProxy;
        private LoadingTipsController LoadingTipsController;

        public ProxyToggle AllowAiMatchToggle;
        public ProxyToggle AllowExpandedWindowToggle;

        public Text SelectedDeckText;
        public Text ErrorText;

        // Local instance of data
        private MatchType matchType;

        /// <summary>
        /// One queued status: its text, whether to animate dots or show the time, the label and
        /// click action for each button, and how many seconds it must stay up before the next
        /// queued message may replace it. A null button label hides that button when the message is
        /// shown.
        /// </summary>
        private class Pending
        {
            public bool ShowDots;
            public bool ShowTime;

            public string MessageText;

            public string Button0Text;
            public UnityAction OnButton0Click;

            public string Button1Text;
            public UnityAction OnButton1Click;

            public float MinTimeToDisplay;

            public Pending(string message, float minTimeToDisplay, bool showDots, bool showTime, string button0, UnityAction onClick0, string button1 = null, UnityAction onClick1 = null)
            {
                ShowDots = showDots;
                ShowTime = showTime;
                MessageText = message;

                MinTimeToDisplay = minTimeToDisplay;

                Button0Text = button0;
                OnButton0Click = onClick0;

                Button1Text = button1;
                OnButton1Click = onClick1;
            }
        };

        #region action
        /// <summary>
        /// Init builds these from the caller's callbacks and leaves them null when the caller
        /// passed none. The intro state's button runs clickEnterQueueAction, and cancelMatch
        /// forwards to clickCancelAction.
        /// </summary>
        UnityAction clickEnterQueueAction;
        UnityAction clickBackAction;
        UnityAction clickCancelAction;
        #endregion

        // Since the MessageText UI field is only set every UpdateInterval seconds but the message
        //  can come in immediately, allow a buffer
        Queue<Pending> pendingMessages = new Queue<Pending>();

        /// <summary>
        /// Status key stored by ShowIntro, so OnMatchMakingDataChanged can go back to the same
        /// intro text when the player is neither on deck nor in queue.
        /// </summary>
        string MatchIntro;

        const string MatchEnteringQueue = "Match_EnteringQueue";
        const string MatchLooking = "Match_Looking";
        const string MatchOnDeckUpdate = "Match_OnDeckUpdate";
        const string MatchOnDeckReady = "Match_OnDeckReady";
        protected const string MatchCanceled = "Match_Canceled";

        protected const string BackButtonText = "BACK";
        protected const string CancelButtonText = "CANCEL";
        protected const string EnterQueueButtonText = "ENTER";
        protected const string PlayButtonText = "PLAY";

        /// <summary>
        /// Text of the message currently on screen. Each newly dequeued message is compared with
        /// it, ignoring case, to detect a repeat.
        /// </summary>
        string messageText;

        // We don't support multiple buttons on the matchmaking panel so the button actions need to be reassignable
        UnityAction onButtonClickAction;

        protected override void Awake()
        {
            base.Awake();

            // The loading tips controller is looked up once here, and SetDiscordPanelActive
            // depends on it being found.
            if (XDebug.Verify(LoadingTipsProxy != null)) LoadingTipsController = LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();

            ProxyButton.VerifySetButtonClickHandler(Button0, onButtonClick);

            ProxyButton.VerifySetOpenUrl(DiscordButton, "https://discord.example/invite");
            UITextUtility.VerifySetText(DiscordText, Localization.Get("DiscordText"));

            // Both text fields and both buttons start empty and hidden until the first pending
            // message is dequeued.
            UITextUtility.VerifySetText(Text, string.Empty);
            UITextUtility.VerifySetText(ErrorText, string.Empty);

            ProxyButton.VerifySetButtonActive(Button0, false);
            ProxyButton.VerifySetButtonActive(Button1, false);
        }

        /// <summary>
        /// Null text is dropped. Otherwise the message is only queued and appears when
        /// updatePendingMessages reaches it, so the screen can lag several calls behind.
        /// </summary>
        public void SetMessageText(string text, float minTimeToDisplay, bool showDots, bool showTime, string button0Text = null, UnityAction onButton0Click = null, string button1Text = null, UnityAction onButton1Click = null)
        {
            if (XDebug.Verify(text != null))
            {
                pendingMessages.Enqueue(new Pending(text, minTimeToDisplay, showDots, showTime, button0Text, onButton0Click,
                    button1Text, onButton1Click));
            }
        }

        public void SetErrorText(string text)
        {
            UITextUtility.VerifySetText(ErrorText, text);
        }

        const float UpdateInterval = 0.25f;   // Update every 0.25 seconds
        float nextUpdate;

        /// <summary>
        /// Pending messages are checked every frame. The dot animation and time text refresh only
        /// every UpdateInterval seconds.
        /// </summary>
        protected void Update()
        {
            updatePendingMessages();

            if (Time.time > nextUpdate)
            {
                updateStatusDots();
                updateStatusTime();
                nextUpdate = Time.time + UpdateInterval;
            }
        }

        /// <summary>
        /// A null label hides the button and removes its handler. A label with a null action shows
        /// the button but not interactable, like the greyed ENTER during queueing.
        /// </summary>
        void initButton(ProxyButton button, string text, UnityAction action)
        {
            if (button != null)
            {
                if (text != null)
                {
                    button.Text = text;
                    ProxyButton.VerifySetButtonActive(button, true);
                    ProxyButton.VerifySetButtonClickHandler(button, action);
                    ProxyButton.VerifySetButtonInteractable(button, (action != null ? true : false));
                }
                else
                {
                    button.Text = "";
                    ProxyButton.VerifySetButtonActive(button, false);
                    ProxyButton.VerifySetButtonClickHandler(button, null);
                }
            }
        }


        /// <summary>
        /// Time.time before which no further pending message may be shown. Show and ShowIntro reset
        /// it to 0, so the next message appears on the next frame.
        /// </summary>
        float pendingTime = 0;
        // Minimum time in seconds to have the queue message stick around
        const float PendingBuffer = 0.5f;

        // If the minimum time to display the message does not apply (like the entered queue messages)
        //  we add a little buffer so it doesn't flash between messages during matchmaking
        void updatePendingMessages()
        {
            float now = Time.time;
            // At most one message is dequeued per frame, and only after the previous one's minimum
            // time has run out.
            if (pendingMessages.Count > 0 && now >= pendingTime)  // Make sure it doesn't just update immediately
            {
                Pending message = pendingMessages.Dequeue();

                // If we're getting two of the same messages, we can safely not refresh the timer
                // This happens at the start/end of the matchmaking process
                float minTimeToDisplay = message.MinTimeToDisplay;
                if (messageText != null && string.Compare(messageText, message.MessageText, true) == 0)
                {
                    minTimeToDisplay = 0;
                }
                messageText = message.MessageText;

                if (Text != null) Text.text = messageText;
                // Each message sets TimeText's visibility here. setTimeText writes to it only
                // while it is active.
                if (XDebug.Verify(TimeText != null)) TimeText.gameObject.SetActive(message.ShowTime);
                showDots = message.ShowDots;

                initButton(Button0, message.Button0Text, message.OnButton0Click);
                initButton(Button1, message.Button1Text, message.OnButton1Click);

                // Example: the entering-queue message has minTime 1.0, so if it is shown at
                // Time.time 10.0, a queued Looking message waits until 11.0. A message that
                // repeats the current text has its minimum dropped to 0, so the next message can
                // follow a frame later.
                pendingTime = now + minTimeToDisplay;
            }
        }

        bool showDots;
        void updateStatusDots()
        {
            if (!showDots) return;

            Text statusText = Text;
            if (!XDebug.Verify(statusText != null)) return;

            string text = statusText.text;
            // Cycles through one to three trailing dots. For example, "Looking" becomes
            // "Looking.", then "Looking..", then "Looking...", then drops two characters back to
            // "Looking." on the next tick. Each dequeued message resets the text to its own
            // dot-free text.
            statusText.text = text.EndsWith("...") ? text.Substring(0, text.Length - 2) : text + ".";
        }

        void updateStatusTime()
        {
            // While a match is on deck the value is MatchOnDeckExpiry, otherwise TimeInMatchQueue.
            // setTimeText treats either one as milliseconds.
            long timeInMatch = ClientController.Instance.IsMatchOnDeck ? ClientController.Instance.MatchOnDeckExpiry :
                ClientController.Instance.TimeInMatchQueue;

            setTimeText(timeInMatch);
        }

        /// <summary>
        /// Uses the match-selected deck when useMatchSelectedDeckId is set and that id is valid,
        /// otherwise the equipped digest's id if there is a digest. Returns false with empty text
        /// when neither gives a valid id. Returns true with the invalid-deck string when the deck
        /// has no name or is not usable.
        /// </summary>
        public static bool GetSelectedDeckText(bool useMatchSelectedDeckId, out string text)
        {
            DBID deckId = useMatchSelectedDeckId ? ClientController.Instance.MatchSelectedDeckId : DBID.Invalid;
            if(!deckId.IsValid && ClientController.Instance.EquippedDigest != null)
                deckId = ClientController.Instance.EquippedDigest.Dbid;
            if (deckId.IsValid)
            {
                string deckName = ClientController.Instance.DeckList.GetDeckName(deckId);
                if (string.IsNullOrEmpty(deckName) || !ClientController.Instance.IsDeckUsable(deckId))
                    text = Localization.Get("Match_SelectedDeckInvalid");
                else
                    text = Localization.GetFormatted("Match_SelectedDeck", deckName);
                
                return true;
            }
            
            text = string.Empty;
            return false;
        }

        public void SetSelectedDeckText(string text)
        {
            // Null or empty text hides the label, and null is written as an empty string.
            MonoBehaviourUtil.SetGameObjectActive(SelectedDeckText, !string.IsNullOrEmpty(text));
            UITextUtility.VerifySetText(SelectedDeckText, text != null ? text : string.Empty);
        }

        private void setTimeText(long milliseconds)
        {
            Text statusTimeText = TimeText;
            // Nothing is written while TimeText is inactive. A negative value hides it, and it
            // stays hidden until a later message with showTime turns it back on.
            if (XDebug.Verify(statusTimeText != null) && statusTimeText.gameObject.activeSelf)
            {
                if (milliseconds < 0)
                {
                    statusTimeText.gameObject.SetActive(false);
                }
                else
                {
                    TimeSpan time = TimeSpan.FromMilliseconds(milliseconds);

                    // e.g. 6:23
                    string format = @"m:ss";
                    // e.g. 1:10:42
                    if (time.Hours > 0) format = @"H:mm:ss";

                    // Formatting a DateTime built from the span's ticks lets the custom m:ss and
                    // H:mm:ss strings apply. For example, 383000 ms gives 6:23 and 4242000 ms
                    // gives 1:10:42.
                    DateTime date = new DateTime(time.Ticks);
                    statusTimeText.text = date.ToString(format);
                }
            }
        }

        /// <summary>
        /// Each call replaces the previous toggle handlers and callback wrappers. The toggle
        /// handlers capture this call's matchType.
        /// </summary>
        public void Init(MatchType matchType, Action clickEnterQueue, Action clickBack, Action clickCancel, bool enableAllowAiMatch, bool enableAllowExpandedWindow)
        {
            ProxyToggle.VerifySetActive(AllowAiMatchToggle, enableAllowAiMatch);
            if (XDebug.Verify(AllowAiMatchToggle != null))
            {
                // Clearing the handler first means that assigning isOn from the saved pref cannot
                // reach the previous handler. The new handler is attached only after the value is
                // loaded.
                AllowAiMatchToggle.SetValueChanged(null);
                AllowAiMatchToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowAiMatch(matchType);

                AllowAiMatchToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowAiMatch(matchType, allow);
                });
            }

            ProxyToggle.VerifySetActive(AllowExpandedWindowToggle, enableAllowExpandedWindow);
            if (XDebug.Verify(AllowExpandedWindowToggle != null))
            {
                AllowExpandedWindowToggle.SetValueChanged(null);
                AllowExpandedWindowToggle.isOn = ClientController.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);

                AllowExpandedWindowToggle.SetValueChanged((bool allow) =>
                {
                    ClientController.Instance.SetPlayerPrefs_AllowMatchExpandedWindow(matchType, allow);
                });
            }

            this.matchType = matchType;

            if (clickEnterQueue != null)
            {
                // Entering the queue first queues the entering-queue status and only then runs the
                // caller's callback, so that status sits ahead of anything the callback queues.
                // That status shows ENTER disabled and CANCEL wired to cancelMatch, and holds for
                // at least one second.
                this.clickEnterQueueAction = () =>
                {
                    queueStatusState(MatchEnteringQueue,
                        localize: true,
                        dots: false,
                        showTime: true,
                        enableDiscord: true,
                        enableMatchmakingPreferences: false,
                        minTime: 1.0f,
                        onActivate: null,
                        button1: EnterQueueButtonText,
                        action1: null,
                        button2: CancelButtonText,
                        action2: cancelMatch);
                    clickEnterQueue();
                };
            }
            else
            {
                this.clickEnterQueueAction = null;
            }

            if (clickBack != null)
            {
                this.clickBackAction = () => clickBack();
            }
            else
            {
                this.clickBackAction = null;
            }


            if (clickCancel != null)
            {
                this.clickCancelAction = () => clickCancel();
            }
            else
            {
                this.clickCancelAction = null;
            }
        }

        public override void Show(bool immediate = false)
        {
            base.Show(immediate);
            // Resetting pendingTime lets the first queued message show on the next Update instead
            // of waiting out a hold left over from before the panel was hidden.
            pendingTime = 0;
        }

        public void ShowIntro(string matchIntro)
        {
            // Dropping the queued messages and the hold time makes the intro replace whatever was
            // pending straight away.
            pendingMessages.Clear();
            pendingTime = 0;

            MatchIntro = matchIntro;

            queueStatusState(
                statusText: MatchIntro,
                localize: true,
                dots: false,
                showTime: false,
                enableDiscord: false,
                enableMatchmakingPreferences: true,
                minTime: 0.0f,
                onActivate: null,
                button1: EnterQueueButtonText,
                action1: clickEnterQueueAction);
        }

        // Adds the given status text to the pending message queue. The string is localized if it unless localized is set to false (i.e.
        //  if the string is already localized). We do it this way if we're displaying a format string with other strings like deck names which
        //  have also been localized
        void queueStatusState(string statusText, bool localize, bool dots, bool showTime,
            bool enableDiscord, bool enableMatchmakingPreferences, float minTime, Action<ProxyButton, ProxyButton> onActivate,
            string button1, UnityAction action1, string button2 = null, UnityAction action2 = null)
        {
            // Toggles and the Discord panel change immediately, while text and buttons go through
            // the pending queue, so they can briefly disagree with the message on screen.
            ProxyToggle.VerifySetInteractable(AllowAiMatchToggle, enableMatchmakingPreferences);
            ProxyToggle.VerifySetInteractable(AllowExpandedWindowToggle, enableMatchmakingPreferences);

            string text = (string.IsNullOrEmpty(statusText)) ? string.Empty : (localize) ? Localization.Get(statusText) : statusText;
            // Mapping: button2 and action2 drive Button0, and button1 and action1 drive Button1.
            // As a result, ENTER or PLAY lands on Button1 and CANCEL on Button0.
            SetMessageText(text, minTime, dots, showTime, button2, action2, button1, action1);

            SetDiscordPanelActive(enableDiscord);

            // Refreshes the time at once instead of waiting for the next tick. This only has an
            // effect if TimeText is already active.
            if (showTime)
                updateStatusTime();
        }

        void startMatch(ProxyButton button)
        {
            // Does nothing unless a match is on deck.
            if (ClientController.Instance.IsMatchOnDeck)
            {
                // If we're already ready, then we can't start the game by mashing the button
                ClientController.Instance.MatchReady(true);
                if (button != null) button.Instance.interactable = false;
            }
        }

        void cancelMatch()
        {
            // Forwards to the cancel callback given to Init. Without one, cancelling does nothing
            // here.
            if (clickCancelAction != null)
            {
                clickCancelAction();
            }
        }

        /// <summary>
        /// Handles the event first, then always queues a status for the current state. For
        /// Cancelled or ReturnToQueue this queues two messages: the canceled text, held for
        /// PendingBuffer seconds, and then the state message.
        /// </summary>
        public void OnMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, bool isMatchmaking)
        {
            switch (matchMakingEvent)
            {
                // When we cancel or restored from cancellation, both queue and overlay states update to the same state
                //  since cancelling changes the alert and restores the panel until it hits canceled
                case ClientController.MatchMakingEvent.ReturnToQueue:
                case ClientController.MatchMakingEvent.Cancelled:
                    queueStatusState(MatchCanceled,
                        localize: true,
                        dots: false,
                        showTime: false,
                        enableDiscord: false,
                        enableMatchmakingPreferences: false,
                        minTime: PendingBuffer,
                        onActivate: null,
                        button1: EnterQueueButtonText,
                        action1: null,
                        button2: CancelButtonText,
                        action2: cancelMatch);
                    break;

                case ClientController.MatchMakingEvent.MatchOnDeck:
                    // Marks the player ready automatically only when all of these hold:
                    // matchmaking is on, the panel is active, auto-ready is allowed, and the local
                    // player is not ready yet.
                    if (isMatchmaking && IsActive() && ClientController.Instance.MatchAllowAutoReady &&
                        !ClientController.Instance.MatchLocalPlayerReady)
                    {
                        ClientController.Instance.MatchReady(true);
                    }
                    break;
            }

            if (isMatchmaking && ClientController.Instance.IsMatchOnDeck)
            {
                // Since PLAY goes through a MatchOnDeckUpdate until ready now, we need to hide it at the first update
                UnityAction button1Action = null;
                // Once the local player is ready, PLAY gets no action and so shows as not
                // interactable.
                if (!ClientController.Instance.MatchLocalPlayerReady)
                {
                    button1Action = () => startMatch(Button1);
                }

                // Picks the ready or the update format and fills it with the ready count and the
                // player count. The result is already localized, hence localize: false below.
                string status = Localization.GetFormatted(ClientController.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate, 
                    ClientController.Instance.MatchReadyCount,
                    ClientController.Instance.MatchPlayerCount);

                // Held for at least UpdateInterval seconds, unless it repeats the text already
                // shown.
                queueStatusState(status,
                    localize: false,
                    dots: false,
                    showTime: true,
                    enableDiscord: false,
                    enableMatchmakingPreferences: false,
                    minTime: UpdateInterval,
                    onActivate: null,
                    button1: PlayButtonText,
                    action1: button1Action,
                    button2: CancelButtonText,
                    action2: cancelMatch);
            }
            else if (isMatchmaking && ClientController.Instance.InMatchQueue)
            {
                // While in queue, ENTER stays visible but disabled, CANCEL stays active, and the
                // preference toggles remain interactable.
                queueStatusState(MatchLooking,
                    localize: true,
                    dots: false,
                    showTime: true,
                    enableDiscord: true,
                    enableMatchmakingPreferences: true,
                    minTime: UpdateInterval,
                    onActivate: null,
                    button1: EnterQueueButtonText,
                    action1: null,
                    button2: CancelButtonText,
                    action2: cancelMatch);
            }
            else
            {
                // Not matchmaking, or neither on deck nor in queue: go back to the intro key
                // stored by ShowIntro, using the enter-queue action built in Init.
                queueStatusState(
                    statusText: MatchIntro,
                    localize: true,
                    dots: false,
                    showTime: false,
                    enableDiscord: false,
                    enableMatchmakingPreferences: true,
                    minTime: 0.0f,
                    onActivate: null,
                    button1: EnterQueueButtonText,
                    action1: clickEnterQueueAction);
            }
        }

        /// <summary>
        /// Button0's handler from Awake runs onButtonClickAction when it is set and otherwise hides
        /// the panel.
        /// </summary>
        void onButtonClick()
        {
            if (onButtonClickAction != null)
            {
                onButtonClickAction();
            }
            else
            {
                this.Hide();
            }
        }

        public void SetButtonInteractable(bool value)
        {
            ProxyButton.VerifySetButtonInteractable(Button0, value);
        }

        /// <summary>
        /// Sets the Discord panel's visibility and starts or stops the loading tips to match. The
        /// controller is called only when its IsShowing state differs from the requested one.
        /// </summary>
        public void SetDiscordPanelActive(bool active)
        {
            if (XDebug.Verify(DiscordPanel != null)) DiscordPanel.SetActive(active);

            if (XDebug.Verify(LoadingTipsController != null) && active != LoadingTipsController.IsShowing)
            {
                if (active) LoadingTipsController.ShowLoadingTips();
                else LoadingTipsController.HideLoadingTips();
            }
        }
    }
}
