/*
 * Fills a reward tooltip with a texture in a RawImage and with text. Each assignment is guarded by
 * XDebug.Verify and skipped when its target or the texture is null. SetValues always returns true.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RewardTooltipRaw : UITooltip
    {
        public RawImage rawImage;

        public bool SetValues(Texture texture, string text)
        {
            if (XDebug.Verify(rawImage != null && texture != null, new ParamGuard()))
            {
                rawImage.texture = texture;
            }

            if (XDebug.Verify(Text != null, new ParamGuard()))
            {
                Text.text = text;
            }

            return true;
        }
    }
}
