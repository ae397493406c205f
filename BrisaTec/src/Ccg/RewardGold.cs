/*
 * Presents a gold reward with a counting number. Initialize stores the amount, sets a
 * count-dependent localized coin label, turns on the animator and starts a coroutine that counts
 * AmountText up from 0. It also plays the optional show effect at CoinsParent. Hide clears the
 * animator flag, plays the optional hide effect and one hide-coin effect at each of the three coin
 * transforms, then deactivates the object after HideAnimationLength. CancelAmountAnimate ends the
 * count-up early at the full amount.
 */
using System.Collections;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class RewardGold : MonoBehaviour
    {
        public Animator Animator;
        public TextMeshProUGUI AmountText;
        public TextMeshProUGUI CoinText;
        public Transform CoinsParent;
        public FxRoot ShowFxPrefab;
        public FxRoot HideFxPrefab;
        public FxRoot HideCoinFxPrefab;
        public Transform CoinLeft;
        public Transform CoinRight;
        public Transform CoinCenter;
        public float AmountAnimateStartOffset;
        public float AmountAnimateStartDuration;
        public float AmountAnimateUpdatePeriod;
        public float ShowAnimationLength;
        public float HideAnimationLength;

        /// <summary>
        /// This is the animator bool that drives the show and hide states, hashed once for all
        /// instances.
        /// </summary>
        private static int AnimatorParamShow = Animator.StringToHash("Enabled");
        private Coroutine AmountAnimateCoroutine;
        private int Amount;
        private bool AnimateAmountCanceled;

        public void Initialize(int amount)
        {
            Amount = amount;
            CoinText.text = Localization.Get(Localization.GetCountKey("RewardGold", amount));
            AmountText.text = Localization.GetFormattedNumber(0);

            Animator.SetBool(AnimatorParamShow, true);
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref AmountAnimateCoroutine, DoAmountAnimate());

            if (ShowFxPrefab != null)
            {
                FxRoot.PlayFromPrefab(ShowFxPrefab, new FxParams(new FxEntity(0, CoinsParent), null, Amount), null);
            }
        }

        public void Hide()
        {
            Animator.SetBool(AnimatorParamShow, false);

            if (HideFxPrefab != null)
            {
                FxRoot.PlayFromPrefab(HideFxPrefab, new FxParams(new FxEntity(0, CoinsParent), null, Amount), null);
            }

            if (HideCoinFxPrefab != null)
            {
                // The same prefab plays at the left, right and centre coins. These calls pass this
                // transform as the last argument, where the other effect calls pass null.
                FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinLeft), null, Amount), transform);
                FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinRight), null, Amount), transform);
                FxRoot.PlayFromPrefab(HideCoinFxPrefab, new FxParams(new FxEntity(0, CoinCenter), null, Amount), transform);
            }

            // Deactivation is delayed so the hide animation and coin effects have time to play.
            MonoBehaviourUtil.DoAfterDelay(this, HideAnimationLength, delegate { gameObject.SetActive(false); });
        }

        public void CancelAmountAnimate()
        {
            // The count-up loop reads this flag and stops on its next check.
            AnimateAmountCanceled = true;
        }

        private IEnumerator DoAmountAnimate()
        {
            var startTime = Time.time;
            yield return new WaitForSeconds(AmountAnimateStartOffset);

            // The count-up runs from the offset until offset plus duration. For example, with
            // Amount 1000 and a 4 s duration, 1 s past the offset shows 250.
            while (Time.time < (startTime + AmountAnimateStartOffset + AmountAnimateStartDuration) && !AnimateAmountCanceled)
            {
                var timeElapsed = Time.time - AmountAnimateStartOffset - startTime;
                AmountText.text = Localization.GetFormattedNumber((int)(Amount * timeElapsed / AmountAnimateStartDuration));
                yield return new WaitForSeconds(AmountAnimateUpdatePeriod);
            }

            // Writing the exact total afterwards covers truncation, the last early sample and
            // cancellation.
            AmountText.text = Localization.GetFormattedNumber(Amount);
        }
    }
}
