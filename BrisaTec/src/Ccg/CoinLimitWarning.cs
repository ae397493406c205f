/*
 * Shows a warning before an action that would push the player's gold above Globals.MaxGold, and
 * otherwise lets the action go ahead at once. ShowIfNeeded decides whether the popup is needed and
 * creates it. Init and Show set it up, and the Okay or Cancel click reports the choice back
 * through the stored callback. The player can snooze the warning by having a future timestamp
 * saved in PlayerPrefs. Static helpers work out the most gold a loot table or a reward set can
 * grant, so callers can pass that as the delta.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using BrisaTec.Util;
using BrisaTec.Ccg;
using D = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    using Text = UnityEngine.UI.Text;

    public class CoinLimitWarning : XPanel
    {
        public ProxyToggle HideForDaysToggle;
        public ProxyToggle HideForeverToggle;
        public ProxyButton OkayButton;
        public ProxyButton CancelButton;
        public Text Text;

        /// <summary>
        /// Set once in Init and called at most once, with true for Okay and false for Cancel.
        /// </summary>
        private Action<bool> Callback;
        /// <summary>
        /// Set after the first Okay, Cancel or modal dismiss, so repeated clicks don't fire the
        /// callback again or clear the modal state twice.
        /// </summary>
        private bool IsDismissed;

        // Member var value is a long string of the millisecond timestamp at which to re-show
        private const string PlayerPrefsHideKey = "CoinLimitWarningHide";

        #region Static Interface

        // Static convenience function
        public static void ShowIfNeeded(int goldDelta, Transform parent, Action<bool> callback)
        {
            // A missing or unparsable value leaves hideUntil at DateTime.MinValue, so the warning
            // counts as never snoozed.
            var hideString = PlayerPrefs.GetString(PlayerPrefsHideKey);
            var hideUntil = DateTime.MinValue;
            if (hideString != null)
            {
                long millis;
                if (long.TryParse(hideString, out millis))
                {
                    hideUntil = XTime.TimestampMillisecondsToDateTime(millis);
                }
            }

            var now = DateTime.UtcNow;
            var playerGoldPreDelta = GlobalSingleton<ClientController>.Instance.PlayerData.Gold;

            // Both conditions are needed to show the popup, for example 9,800 gold plus a delta of
            // 500 against a cap of 10,000. A snoozed warning or a total within the cap skips the
            // popup.
            if (now > hideUntil && playerGoldPreDelta + goldDelta > Globals.MaxGold)
            {
                var warning = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CoinLimitWarning, parent);
                warning.Init(callback);
                warning.Show();
            }
            else
            {
                // When no popup is shown, the caller is told to proceed (true) right away instead
                // of waiting for a click.
                if (callback != null)
                {
                    callback(true);
                }
            }
        }

        #endregion // Static Interface

        private void Init(Action<bool> callback)
        {
            Callback = callback;

            if (D.Verify(Text != null))
            {
                // A player already at or over the cap gets the "Max" wording. Otherwise the text
                // says this reward would overflow. Both are formatted with current gold and the
                // cap.
                var key = GlobalSingleton<ClientController>.Instance.PlayerData.Gold >= Globals.MaxGold
                    ? "CoinLimitWarningTextMax"
                    : "CoinLimitWarningText";

                Text.text = Localization.GetFormatted(key,
                    Localization.GetFormattedNumber(GlobalSingleton<ClientController>.Instance.PlayerData.Gold),
                    Localization.GetFormattedNumber(Globals.MaxGold));

            }

            ProxyButton.VerifySetButtonClickHandler(OkayButton, OnOkayClicked);
            ProxyButton.VerifySetButtonClickHandler(CancelButton, OnCancelClicked);
        }

        public override void Show(bool immediate = false)
        {
            base.Show(immediate);

            // Registers the popup as the active modal, with OnCancelClicked as the dismiss
            // handler, so a modal dismiss counts as Cancel.
            ModalStates.Instance.Set(ModalState.CointLimitWarning, this, OnCancelClicked);
        }

        private void OnOkayClicked()
        {
            OnOptionClicked(true);
        }

        private void OnCancelClicked()
        {
            OnOptionClicked(false);
        }

        private void OnOptionClicked(bool isOkay)
        {
            if (!IsDismissed)
            {
                // If both toggles are on, the three-day snooze wins because it is checked first.
                // With neither on, nothing is saved and the warning shows again next time.
                if (HideForDaysToggle.isOn)
                {
                    var hideUntil = DateTime.UtcNow + TimeSpan.FromDays(3);
                    var millis = XTime.ToTimestampMilliseconds(hideUntil);
                    PlayerPrefs.SetString(PlayerPrefsHideKey, millis.ToString());
                }
                else if (HideForeverToggle.isOn)
                {
                    // 365 * 100 days, about a century, which works as "never show again".
                    var hideUntil = DateTime.UtcNow + TimeSpan.FromDays(365 * 100);
                    var millis = XTime.ToTimestampMilliseconds(hideUntil);
                    PlayerPrefs.SetString(PlayerPrefsHideKey, millis.ToString());
                }

                Hide();

                if (Callback != null)
                {
                    Callback.Invoke(isOkay);
                }

                ModalStates.Instance.Clear(ModalState.CointLimitWarning, this);

                IsDismissed = true;
            }
        }

        /// <summary>
        /// Removing the key makes the next ShowIfNeeded treat the warning as not snoozed.
        /// </summary>
        public static void ClearPreferences()
        {
            PlayerPrefs.DeleteKey(PlayerPrefsHideKey);
        }

        public static int CalculateGoldRewardMax(LootTable lootTable)
        {
            return CalculateGoldRewardMax(lootTable, DateTime.UtcNow, new HashSet<LootTable>());
        }

        /// <summary>
        /// Only entries that are active now, strictly between DateBegin and DateEnd, and that grant
        /// Item.Gold are counted. Pick-all entries add up, while pick-one entries add only their
        /// largest QuantityMax. For example, pick-all gold 50 and 20 plus pick-one gold 30 and 100
        /// gives 70 + 100 = 170.
        /// </summary>
        private static int CalculateGoldRewardMax(LootTable lootTable, DateTime now, HashSet<LootTable> seen)
        {
            int max = 0;

            // With the fresh set from the public overload, Add succeeds. A table already in the
            // set adds nothing and returns 0.
            if (D.Verify(seen.Add(lootTable)))
            {
                if (lootTable.PickAllEntries != null)
                {
                    foreach (var entry in lootTable.PickAllEntries)
                    {
                        if (now > entry.DateBegin && now < entry.DateEnd && entry.Guid == Item.Gold)
                        {
                            max += entry.QuantityMax;
                        }
                    }
                }

                if (lootTable.PickOneEntries != null)
                {
                    var pickOneMax = 0;

                    foreach (var entry in lootTable.PickOneEntries)
                    {
                        if (now > entry.DateBegin && now < entry.DateEnd && entry.Guid == Item.Gold)
                        {
                            pickOneMax = XMath.Max(pickOneMax, entry.QuantityMax);
                        }
                    }

                    max += pickOneMax;
                }
            }

            return max;
        }

        /// <summary>
        /// Adds the value of every Gold-type reward, and a null set gives 0.
        /// </summary>
        public static int CalculateGoldRewardMax(Rewards rewards)
        {
            int max = 0;

            if (rewards != null)
            {
                foreach (var reward in rewards.rewards)
                {
                    if (reward.type == Rewards.Type.Gold)
                    {
                        max += reward.value.iValue;
                    }
                }
            }

            return max;
        }
    }
}
