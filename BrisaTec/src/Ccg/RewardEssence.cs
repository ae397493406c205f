/*
 * Presents an essence reward. Initialize stores the amount, sets a count-dependent localized
 * label, turns on the animator and starts a coroutine that counts AmountText up from 0. It also
 * plays the optional show effect at EssenceParent. Hide clears the animator flag, plays the
 * optional hide effect and deactivates the object after HideAnimationLength. CancelAmountAnimate
 * makes the count-up stop early and jump to the final amount.
 */
using System.Collections;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class RewardEssence : MonoBehaviour
    {
        public Animator Animator;
        public TextMeshProUGUI AmountText;
        public TextMeshProUGUI EssenceText;
        public Transform EssenceParent;
        public FxRoot ShowFxPrefab;
        public FxRoot HideFxPrefab;
        public float AmountAnimateStartOffset;
        public float AmountAnimateStartDuration;
        public float AmountAnimateUpdatePeriod;
        public float ShowAnimationLength;
        public float HideAnimationLength;

        private static int AnimatorParamShow = Animator.StringToHash("Enabled");
        private static int AnimatorParamEssenceAmount = Animator.StringToHash("Essence Amount");
        private Coroutine AmountAnimateCoroutine;
        private int Amount;
        private bool AnimateAmountCanceled;

        public void Initialize(int amount)
        {
            Amount = amount;
            EssenceText.text = Localization.Get(Localization.GetCountKey("RewardEssence", amount));
            AmountText.text = Localization.GetFormattedNumber(0);

            Animator.SetBool(AnimatorParamShow, true);
            // The animator also receives the raw amount as an integer parameter.
            Animator.SetInteger(AnimatorParamEssenceAmount, amount);
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref AmountAnimateCoroutine, DoAmountAnimate());

            if (ShowFxPrefab != null)
            {
                FxRoot.PlayFromPrefab(ShowFxPrefab, new FxParams(new FxEntity(0, EssenceParent), null, Amount), null);
            }
        }

        public void Hide()
        {
            Animator.SetBool(AnimatorParamShow, false);

            if (HideFxPrefab != null)
            {
                FxRoot.PlayFromPrefab(HideFxPrefab, new FxParams(new FxEntity(0, EssenceParent), null, Amount), null);
            }

            // Deactivation waits HideAnimationLength so the hide animation and effect can play
            // first.
            MonoBehaviourUtil.DoAfterDelay(this, HideAnimationLength, delegate { gameObject.SetActive(false); });
        }

        public void CancelAmountAnimate()
        {
            // The count-up loop checks this flag on its next pass, exits and writes the full
            // amount.
            AnimateAmountCanceled = true;
        }

        private IEnumerator DoAmountAnimate()
        {
            var startTime = Time.time;
            yield return new WaitForSeconds(AmountAnimateStartOffset);

            // After AmountAnimateStartOffset, the shown value rises linearly over
            // AmountAnimateStartDuration and updates every AmountAnimateUpdatePeriod. For example,
            // with Amount 200 and a 2 s duration, 0.5 s past the offset shows (int)(200*0.5/2) =
            // 50.
            while (Time.time < (startTime + AmountAnimateStartOffset + AmountAnimateStartDuration) && !AnimateAmountCanceled)
            {
                var timeElapsed = Time.time - AmountAnimateStartOffset - startTime;
                AmountText.text = Localization.GetFormattedNumber((int)(Amount * timeElapsed / AmountAnimateStartDuration));
                yield return new WaitForSeconds(AmountAnimateUpdatePeriod);
            }

            // The loop's last sample is truncated and comes before the end, so the exact Amount is
            // written here.
            AmountText.text = Localization.GetFormattedNumber(Amount);
        }
    }
}
