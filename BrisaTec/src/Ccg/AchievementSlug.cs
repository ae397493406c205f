/*
 * Renders one achievement entry and drives the claim flow for its next reward. Initialize stores
 * the spec and player state and draws the title, instructions, stars, reward and progress, and
 * UpdateDisplay redraws from those same objects. ClaimReward passes a gold amount to the
 * coin-limit warning, then pauses the matching top-bar currency counter and asks the client
 * controller to claim. OnClaimed plays the claim effect, redraws, and resumes the counter with the
 * token saved in counterToken, so the top-bar number is held back until the effect starts.
 * OnDisable also hands that token back.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AchievementSlug : MonoBehaviour
    {
        public AchievementSpec AchievementSpec { get; private set; }
        public SAchievementState AchievementState { get; private set; }

        public Text Title;
        public Text Instructions;

        public Image RewardIcon;
        public Text RewardAmount;

        public Image[] Stars;

        public ProgressBar ProgressBar;
        public GameObject ProgressCanvasGroup;
        public ProxyButton ClaimButton;
        public GameObject RewardsAndStatusCanvasGroup;
        public GameObject CompleteCanvasGroup;

        public Image Background;
        public Color BackgroundColor;
        public Sprite BackgroundInProgress;
        public Sprite BackgroundComplete;

        public Sprite StarFilled;
        public Sprite StarEmpty;

        /// <summary>
        /// Holds the token returned by the top-bar counter's DisableAnimation. ReenableAnimation
        /// resumes the counter only when this token matches the counter's latest disable.
        /// </summary>
        private int counterToken;

        /// <summary>
        /// These accessors return neutral defaults until Initialize has supplied a state.
        /// </summary>
        public GUID Guid { get { return AchievementState == null ? GUID.Invalid : AchievementState.Guid; } }
        public long CurrentValue { get { return AchievementState == null ? 0 : AchievementState.Progress; } }
        public bool IsComplete { get { return AchievementState == null ? false : AchievementState.IsComplete; } }

        public void Initialize(AchievementSpec achievementSpec, SAchievementState achievementState)
        {
            AchievementSpec = achievementSpec;
            AchievementState = achievementState;

            if (XDebug.Verify(AchievementSpec != null, XDebug.Params) &&
                XDebug.Verify(AchievementState != null, XDebug.Params))
            {
                // Drawing is skipped when either argument is null, which leaves the prefab's
                // default content.
                UpdateDisplay();
            }
        }

        public void OnDisable()
        {
            // The counter is resolved from the current reward level, so if a claim is still
            // holding that counter, hiding the slug releases it. ReenableAnimation ignores the
            // token unless it is still the counter's latest.
            var counter = GetTopBarRewardCounter();

            if (counter != null)
            {
                counter.ReenableAnimation(ref counterToken);
            }
        }

        public void UpdateDisplay()
        {
            if (XDebug.Verify(AchievementState != null, XDebug.Params) &&
                XDebug.Verify(AchievementSpec != null, XDebug.Params))
            {
                Title.text = Localization.Get(AchievementSpec.Name);
                // Instructions show the threshold of the next unclaimed level, clamped to the last
                // level once all are claimed. With 3 levels and RewardClaimed 3, the index is
                // min(3, 2) = 2.
                Instructions.text = Localization.GetFormatted(AchievementSpec.Instructions, AchievementSpec.Levels[Math.Min(AchievementState.RewardClaimed, AchievementSpec.Levels.Length - 1)].Threshold);

                // stars
                if (Stars != null)
                {
                    for (int i = 0; i < Stars.Length; ++i)
                    {
                        // Fills one star per completed level. LevelCompleted 2 with 3 stars gives
                        // filled, filled, empty, and any count beyond the number of stars fills
                        // them all.
                        if (i < AchievementState.LevelCompleted)
                        {
                            Stars[i].sprite = StarFilled;
                        }
                        else
                        {
                            Stars[i].sprite = StarEmpty;
                        }
                    }
                }

                // RewardClaimed indexes the next level to claim. Once it reaches Levels.Length
                // every reward has been claimed, and the completed look is shown instead.
                if (AchievementState.RewardClaimed < AchievementSpec.Levels.Length)
                {
                    AchievementLevelSpec nextReward = AchievementSpec.Levels[AchievementState.RewardClaimed];

                    RewardIcon.sprite = GetCurrencyIcon(nextReward.RewardCurrency);
                    RewardAmount.text = nextReward.RewardAmount.ToString();

                    ProgressBar.CurrentValue = AchievementState.Progress;
                    // Progress is measured against the threshold of the next unclaimed level, not
                    // the highest completed one.
                    ProgressBar.MaximumValue = nextReward.Threshold;

                    RewardsAndStatusCanvasGroup.SetActive(true);
                    CompleteCanvasGroup.SetActive(false);

                    // The claim button replaces the progress bar only when no GameController
                    // instance exists and progress has reached the threshold. Otherwise the bar is
                    // shown.
                    if (!(GameController.Instance != null) && (ProgressBar.CurrentValue >= ProgressBar.MaximumValue))
                    {
                        ProgressCanvasGroup.SetActive(false);
                        ClaimButton.gameObject.SetActive(true);
                    }
                    else
                    {
                        ProgressCanvasGroup.SetActive(true);
                        ClaimButton.gameObject.SetActive(false);
                    }

                    Background.sprite = BackgroundInProgress;
                    Background.color = BackgroundColor;
                }
                else
                {
                    RewardsAndStatusCanvasGroup.SetActive(false);
                    CompleteCanvasGroup.SetActive(true);

                    Background.sprite = BackgroundComplete;
                    Background.color = Color.white;
                }
            }
        }

        public void ClaimReward()
        {
            if (XDebug.Verify(ClaimButton != null, XDebug.Params))
            {
                // Disabled immediately to block repeated claims. OnClaimed, or declining the warning, re-enables it.
                ClaimButton.Instance.interactable = false;
            }

            // Only gold rewards count toward the coin-limit check, so mythril and essence rewards
            // pass a delta of zero.
            int coinDelta = 0;
            if (AchievementState.RewardClaimed < AchievementSpec.Levels.Length)
            {
                AchievementLevelSpec nextReward = AchievementSpec.Levels[AchievementState.RewardClaimed];
                if (nextReward.RewardCurrency == Currency.Gold)
                {
                    coinDelta = nextReward.RewardAmount;
                }
            }

            // Continuing pauses the top-bar counter before the claim request goes out. Declining
            // only re-enables the button.
            CoinLimitWarning.ShowIfNeeded(coinDelta, MainMenu2.Instance?.LoadInPanelParent, (continueAnyway) =>
            {
                if (continueAnyway)
                {
                    var counter = GetTopBarRewardCounter();
                    if (counter != null)
                    {
                        // While the counter is paused, changes to its TargetValue are stored but
                        // not shown, and the number moves only once animation is re-enabled. If no
                        // matching ReenableAnimation ever comes, the counter's own 30-second
                        // default timeout turns animation back on.
                        counterToken = counter.DisableAnimation();
                    }

                    ClientController.Instance.ClaimAchievementReward(AchievementState.Guid, this, OnClaimed);
                }
                else if (ClaimButton != null)
                {
                    ClaimButton.Instance.interactable = true;
                }
            });
        }

        void OnClaimed(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            // The button is re-enabled for every response, success or not.
            if (XDebug.Verify(ClaimButton != null, XDebug.Params))
            {
                ClaimButton.Instance.interactable = true;
            }

            if (untypedResponse is SuccessMessage)
            {
                float claimFxDelay = 0f;
                FxRoot claimFxPrefab = GameDatabase.Instance.prefabs.AchievementClaimFx;
                if (claimFxPrefab != null)
                {
                    FxRoot claimFx = FxRoot.CreateFromPrefab(claimFxPrefab);
                    if (claimFx != null)
                    {
                        var fxParams = new FxParams();
                        fxParams.Source = new FxEntity(RewardIcon.gameObject);
                        claimFx.Initialize(fxParams);

                        claimFx.ContactTime = claimFxDelay;
                        claimFx.StartFx();
                    }
                    else
                    {
                        XDebug.LogWarning("failed to create fx from GameDatabase.AchievementClaimFx", XDebug.Params);
                    }
                }
                else
                {
                    XDebug.LogWarning("GameDatabase.AchievementClaimFx is null", XDebug.Params);
                }

                // The counter is looked up here, before UpdateDisplay redraws, and passed to the
                // delayed resume.
                AnimatedNumberCounter counter = GetTopBarRewardCounter();

                // Resumes the paused counter after claimFxDelay, so its number starts animating
                // once the effect has started.
                this.DoAfterDelay(claimFxDelay, () => OnClaimFx(counter));

                UpdateDisplay();
            }
            else if (!(untypedResponse is ErrorMessage))
            {
                // An ErrorMessage skips this branch and leaves the counter paused until its
                // timeout. Any other unexpected response resumes the counter here and logs a
                // warning.
                var counter = GetTopBarRewardCounter();
                if (counter != null)
                {
                    counter.ReenableAnimation(ref counterToken);
                }

                XDebug.LogWarning("Unhandled achievement claim response: {0}", untypedResponse, XDebug.Params);
            }
        }

        private void OnClaimFx(AnimatedNumberCounter counter)
        {
            if (counter != null)
            {
                counter.ReenableAnimation(ref counterToken);
            }
        }

        /// <summary>
        /// Returns null when no TopBar exists or every level is already claimed. It also returns
        /// null, with a logged warning, when the next reward uses a currency not handled here.
        /// Callers skip the counter when it is null.
        /// </summary>
        private AnimatedNumberCounter GetTopBarRewardCounter()
        {
            if (!TopBar.IsInstantiated)
            {
                return null;
            }

            AnimatedNumberCounter counter = null;

            if (AchievementSpec.Levels.IsValidIdx(AchievementState.RewardClaimed))
            {
                AchievementLevelSpec achievementLevelSpec = AchievementSpec.Levels[AchievementState.RewardClaimed];

                switch (achievementLevelSpec.RewardCurrency)
                {
                    case Currency.Gold:
                        counter = TopBar.Instance.GoldCounter;
                        break;
                    case Currency.Mythril:
                        counter = TopBar.Instance.PremiumCounter;
                        break;
                    case Currency.Essence:
                        counter = TopBar.Instance.EssenceCounter;
                        break;
                    default:
                        XDebug.LogWarning("Unhandled reward currency: {0}", achievementLevelSpec.RewardCurrency, XDebug.Params);
                        break;
                }
            }
            return counter;
        }

        /// <summary>
        /// Unknown currencies fall back to the placeholder icon instead of returning null.
        /// </summary>
        public static Sprite GetCurrencyIcon(Currency currency)
        {
            switch (currency)
            {
                case Currency.Gold:
                    return GameDatabase.Instance.uiData.GoldCurrencyIcon;
                case Currency.Mythril:
                    return GameDatabase.Instance.uiData.MythrilCurrencyIcon;
                case Currency.Essence:
                    return GameDatabase.Instance.uiData.EssenceCurrencyIcon;
                default:
                    return GameDatabase.Instance.uiData.PlaceholderCurrencyIcon;
            }
        }
    }
}
