/*
 * Shows a completion proportion as a whole-number percent label and as an image fill. Both are
 * refreshed on Start and whenever ProportionComplete is set to a different value.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class PlayerProfilePanelCollectionRarityProgress : MonoBehaviour
    {
        public Text PercentText;
        public Image ProgressFill;

        private float proportionComplete;
        public float ProportionComplete
        {
            get { return proportionComplete; }
            set
            {
                if (proportionComplete != value)
                {
                    proportionComplete = value;
                    OnProportionChanged();
                }
            }
        }

        private void Start()
        {
            OnProportionChanged();
        }

        private void OnProportionChanged()
        {
            if (XDebug.Verify(this.PercentText != null))
            {
                // Rounds to a whole percent and clamps it to 0..100. The fill below gets the raw,
                // unclamped proportion.
                var percent = XMath.Clamp(Mathf.RoundToInt(proportionComplete * 100f), 0, 100);

                // Edge case for non-100% complete is not fully 100%.
                // Or non-0% complete is not 0%.
                if (percent == 0 && proportionComplete > 0f)
                {
                    // E.g. 0.004 rounds to 0 but shows 1%, and 0.996 rounds to 100 but shows 99%,
                    // so only exact 0 and 1 show the end values.
                    percent = 1;
                }
                if (percent == 100 && proportionComplete < 1f)
                {
                    percent = 99;
                }

                this.PercentText.text = string.Format("{0}%", percent);
            }

            if (XDebug.Verify(this.ProgressFill != null))
            {
                // Unity's Image clamps fillAmount to 0..1, so values outside that range show as
                // empty or full.
                this.ProgressFill.fillAmount = proportionComplete;
            }
        }
    }
}
