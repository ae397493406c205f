/*
 * Fills a reward tooltip with an icon sprite and text. Each assignment is guarded by
 * XDebug.Verify, so a missing Icon, sprite or Text skips that part. SetValues returns true in
 * every case.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RewardTooltip : UITooltip
    {
        public Image Icon;

        public bool SetValues(Sprite icon, string text)
        {
            if (XDebug.Verify(Icon != null && icon != null, new ParamGuard()))
            {
                Icon.sprite = icon;
            }

            if (XDebug.Verify(Text != null, new ParamGuard()))
            {
                Text.text = text;
            }

            return true;
        }
    }
}
