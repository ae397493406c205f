/*
 * Displays one daily mission slot from a CDailyMission and reports claim, reroll and animate-out
 * events to its owner. Initialize stores the state and refreshes the display, firing the Update
 * animation when the state's checksum has changed. onMissionGuidChanged chooses one of three
 * layouts: a valid mission, an empty slot once missions are unlocked, or the locked notice.
 * UpdateIsClaimEnabled then swaps the progress bar for the claim button when a mission is
 * complete. A coroutine shows how many days remain until an empty slot refills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DailyMissionProgress
    {
        public long ProgressStart;
        public long ProgressEnd;

        public bool IsComplete;
    }

    public class DailyMission : MonoBehaviour
    {
        private static readonly int AnimatorParamShow = Animator.StringToHash("Show");
        private static readonly int AnimatorParamIn = Animator.StringToHash("In");
        private static readonly int AnimatorParamOut = Animator.StringToHash("Out");
        private static readonly int AnimatorParamDestroy = Animator.StringToHash("Destroy");
        private static readonly int AnimatorParamComplete = Animator.StringToHash("Complete");
        private static readonly int AnimatorParamUpdate = Animator.StringToHash("Update");

        /// <summary>
        /// Setting either flag recomputes the claim button through UpdateIsClaimEnabled; a claim is
        /// offered only while enabled, and the button stays non-interactable while IsClaiming is
        /// set.
        /// </summary>
        public bool IsClaimEnabled
        {
            get
            {
                return _IsClaimEnabled;
            }

            set
            {
                _IsClaimEnabled = value;
                UpdateIsClaimEnabled();
            }
        }

        public bool IsClaiming
        {
            get
            {
                return _IsClaiming;
            }

            set
            {
                _IsClaiming = value;
                UpdateIsClaimEnabled();
            }
        }

        private bool _IsClaimEnabled = true;
        private bool _IsClaiming = false;

        public GameObject NormalBorder;
        public GameObject GlowBorder;
        public CanvasGroup Details;
        public CanvasGroup AvailableIn;
        public Text Title;
        public Text Instructions;
        public ProgressBar Progress;
        public Text Reward;
        public Text AvailableInCountdown;
        public Button RerollButton;
        public ProxyButton ClaimButton;
        public Animator Animator;
        public GameObject GoldIcon;

        /// <summary>
        /// Raised by Claim, Reroll and OnAnimatedOut with this card as sender; each call checks for
        /// null first, so listeners are optional.
        /// </summary>
        public EventHandler ClaimClicked;
        public EventHandler RerollClicked;
        public EventHandler AnimatedOut;

        private CDailyMission state;

        /// <summary>
        /// Handle of the countdown coroutine; the coroutine sets it back to null when it ends.
        /// </summary>
        private Coroutine UpdateAvailableInCoroutine;

        /// <summary>
        /// Checksum of the last state passed to Initialize; 0 means no state yet.
        /// </summary>
        private uint lastChecksum;

        /// <summary>
        /// Falls back to GUID.Invalid when no state is set, so uninitialized cards look the same as
        /// empty slots.
        /// </summary>
        public GUID Guid
        {
            get
            {
                return state != null ? state.Guid : GUID.Invalid;
            }
        }

        /// <summary>
        /// Looks up the mission definition only for a valid GUID, otherwise null.
        /// </summary>
        public DailyMissionData Data
        {
            get
            {
                return state != null && state.Guid != GUID.Invalid ?
                    BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.Get(state.Guid, "") : null;
            }
        }

        public long CurrentValue
        {
            get
            {
                return state != null ? state.CurrentValue : 0;
            }
        }

        public bool IsValid
        {
            get
            {
                return Guid != GUID.Invalid;
            }
        }

        public bool IsComplete
        {
            get
            {
                return IsValid && state.IsComplete;
            }
        }

        public bool RerollButtonAvailable
        {
            get
            {
                return RerollButton.gameObject.activeSelf;
            }

            set
            {
                RerollButton.gameObject.SetActive(value);
            }
        }

        public void Initialize(CDailyMission state)
        {
            uint checksum = state.Checksum(0);
            // No Update animation on the first call, since lastChecksum is still 0; checksums 42
            // then 42 do nothing, while 42 then 57 trigger it. A state whose checksum is 0 is
            // treated like a first call.
            bool animateUpdate = lastChecksum != 0 && checksum != lastChecksum;
            lastChecksum = checksum;

            this.state = state;
            UpdateDisplay(animateUpdate);
        }

        /// <summary>
        /// Cards start with the normal border showing.
        /// </summary>
        private void Awake()
        {
            SetGlowBorder(false);
        }

        public void SetGlowBorder(bool value)
        {
            if (XDebug.Verify(NormalBorder != null))
            {
                NormalBorder.SetActive(!value);
            }

            if (XDebug.Verify(GlowBorder != null))
            {
                GlowBorder.SetActive(value);
            }
        }

        public void UpdateDisplay(bool animateUpdate = false)
        {
            // Coroutines can't start on an inactive object, so the countdown starts here only when
            // active and otherwise from OnEnable.
            if (gameObject.activeInHierarchy)
            {
                this.SafeStartSingleCoroutine(ref UpdateAvailableInCoroutine, doUpdateAvailableIn());
            }

            if (animateUpdate)
            {
                Animator.SetTrigger(AnimatorParamUpdate);
            }

            onMissionGuidChanged();
        }

        void OnEnable()
        {
            this.SafeStartSingleCoroutine(ref UpdateAvailableInCoroutine, doUpdateAvailableIn());
        }

        /// <summary>
        /// Runs on every UpdateDisplay and sets which children are visible from the slot's GUID and
        /// the unlock flag.
        /// </summary>
        private void onMissionGuidChanged()
        {
            if (Guid.IsValid)
            {
                if (XDebug.Verify(Data != null))
                {
                    Details.gameObject.SetActive(true);
                    Progress.gameObject.SetActive(true);
                    GoldIcon.gameObject.SetActive(true);
                    RerollButton.gameObject.SetActive(true);
                    ClaimButton.gameObject.SetActive(true);

                    Title.text = Localization.Get(Data.Name);
                    Instructions.text = Localization.GetFormatted(Data.Instructions, Data.Threshold);
                    // Overrides the activation above: rerolling is offered only for Daily
                    // missions.
                    RerollButtonAvailable = (Data.Type == DailyMissionType.Daily);

                    // Runs after everything was activated, because UpdateIsClaimEnabled inside it
                    // then hides either the claim button or the progress bar.
                    UpdateProgress();
                    Reward.text = Data.RewardGold.ToString();
                }
            }
            else
            {
                // Empty slot: once daily missions are unlocked only the details are hidden; before
                // that the locked title and text replace the other widgets.
                if (BrisaTec.Util.GlobalSingleton<ClientController>.Instance.HasPlayerData &&
                    BrisaTec.Util.GlobalSingleton<ClientController>.Instance.PlayerData.GetFlag(
                        PlayerDataStatusFlags.DailyMissionsUnlocked))
                {
                    Details.gameObject.SetActive(false);
                    Progress.gameObject.SetActive(true);
                    GoldIcon.gameObject.SetActive(true);
                    RerollButton.gameObject.SetActive(true);
                    ClaimButton.gameObject.SetActive(true);
                }
                else
                {
                    Details.gameObject.SetActive(true);
                    Progress.gameObject.SetActive(false);
                    GoldIcon.gameObject.SetActive(false);
                    RerollButton.gameObject.SetActive(false);
                    ClaimButton.gameObject.SetActive(false);

                    Title.text = Localization.Get("MainMenu_DailyMissionsLockedTitle");
                    Instructions.text = Localization.Get("MainMenu_DailyMissionsLocked");
                }
            }
        }

        public void UpdateProgress()
        {
            if (XDebug.Verify(Guid != GUID.Invalid && Data != null))
            {
                Progress.MaximumValue = Data.Threshold;
                // The bar is clamped to the threshold, so threshold 10 with value 14 shows 10 of
                // 10 and a negative value shows 0.
                Progress.CurrentValue = XMath.Clamp(CurrentValue, 0, Data.Threshold);
                UpdateIsClaimEnabled();
            }
        }

        private void UpdateIsClaimEnabled()
        {
            // A GameController instance in the scene means a match is running, and claiming is not
            // offered then.
            var gameController = BrisaTec.Util.SceneSingleton<GameController>.Instance;
            bool isInGame = gameController != null;

            // Claim replaces the progress bar only for a completed mission outside a game with
            // claiming enabled; every other case shows the progress bar and hides the claim
            // button.
            if (state != null && state.IsComplete && !isInGame && this.IsClaimEnabled)
            {
                ClaimButton.gameObject.SetActive(true);
                Progress.gameObject.SetActive(false);

                if (IsClaiming)
                {
                    ClaimButton.Interactable = false;
                }
                else
                {
                    ClaimButton.Interactable = true;
                }
            }
            else
            {
                ClaimButton.gameObject.SetActive(false);
                Progress.gameObject.SetActive(true);
            }
        }

        public void Claim()
        {
            ClaimClicked?.Invoke(this, EventArgs.Empty);
        }

        public void Reroll()
        {
            RerollClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Show, AnimateIn, AnimateOut and AnimateDestroy each reset the other three triggers
        /// first, so a trigger left pending cannot fire after the one just set.
        /// </summary>
        public void Show()
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            Animator.ResetTrigger(AnimatorParamIn);
            Animator.ResetTrigger(AnimatorParamOut);
            Animator.ResetTrigger(AnimatorParamDestroy);
            Animator.SetTrigger(AnimatorParamShow);
        }

        /// <summary>
        /// For an empty slot, counts the empty slots ahead of this one in the collection and adds a
        /// day for each to the panel's next refresh. Slots [valid, empty, this] give index 1, so
        /// the wait is the panel countdown plus one day. A slot holding a mission returns zero.
        /// </summary>
        public TimeSpan GetNextRefreshCountDown()
        {
            if (!Guid.IsValid)
            {
                var index = 0;

                for (int i = 0; i < BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionCollection.DailyMissions.Count; ++i)
                {
                    var mission = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.DailyMissionCollection.DailyMissions[i];

                    if (mission == state)
                    {
                        break;
                    }

                    if (!mission.Guid.IsValid)
                    {
                        ++index;
                    }
                }

                return DailyMissionsPanel.Instance.NextRewardsRefreshCountDown + TimeSpan.FromDays(index);
            }
            else
            {
                return TimeSpan.Zero;
            }
        }

        private IEnumerator doUpdateAvailableIn()
        {
            // Waits one fixed update before reading the state.
            yield return TempObject.WaitForFixedUpdate;

            // The countdown applies when the mission is not a Daily one or when daily missions are
            // unlocked; otherwise the label is hidden.
            if ((state != null && Data != null && Data.Type != DailyMissionType.Daily) ||
                    (BrisaTec.Util.GlobalSingleton<ClientController>.Instance.HasPlayerData &&
                    BrisaTec.Util.GlobalSingleton<ClientController>.Instance.PlayerData.GetFlag(
                        PlayerDataStatusFlags.DailyMissionsUnlocked)))
            {
                var countdown = GetNextRefreshCountDown();
                if (countdown > TimeSpan.Zero)
                {
                    AvailableIn.gameObject.SetActive(true);

                    while (countdown > TimeSpan.Zero)
                    {
                        // Days round up, so 1.2 days remaining reads as 2.
                        var days = (int)Math.Ceiling(countdown.TotalDays);
                        AvailableInCountdown.text = Localization.GetFormattedCount("DailyMissionDays", days);
                        yield return new WaitForSeconds(countdown.Milliseconds / 1000f);
                        // Recomputed on each pass, so the loop ends and the label hides once the
                        // countdown is no longer positive.
                        countdown = GetNextRefreshCountDown();
                    }
                }

                AvailableIn.gameObject.SetActive(false);
            }
            else
            {
                AvailableIn.gameObject.SetActive(false);
            }

            UpdateAvailableInCoroutine = null;
        }

        public void AnimateIn()
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            Animator.ResetTrigger(AnimatorParamShow);
            Animator.ResetTrigger(AnimatorParamOut);
            Animator.ResetTrigger(AnimatorParamDestroy);
            Animator.SetTrigger(AnimatorParamIn);
        }

        public void AnimateComplete()
        {
            Animator.SetTrigger(AnimatorParamComplete);
        }

        public void AnimateOut()
        {
            Animator.ResetTrigger(AnimatorParamShow);
            Animator.ResetTrigger(AnimatorParamIn);
            Animator.ResetTrigger(AnimatorParamDestroy);
            Animator.SetTrigger(AnimatorParamOut);
        }

        /// <summary>
        /// Deactivates the card before raising AnimatedOut, so listeners already see it inactive.
        /// </summary>
        public void OnAnimatedOut()
        {
            gameObject.SetActive(false);

            if (AnimatedOut != null)
            {
                AnimatedOut(this, EventArgs.Empty);
            }
        }

        public void AnimateDestroy()
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            Animator.ResetTrigger(AnimatorParamShow);
            Animator.ResetTrigger(AnimatorParamIn);
            Animator.ResetTrigger(AnimatorParamOut);
            Animator.SetTrigger(AnimatorParamDestroy);
        }

        public void OnAnimatedDestroy()
        {
            Destroy(gameObject);
        }
    }
}
