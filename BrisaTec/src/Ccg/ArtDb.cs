/*
 * Plain data records for card art, its framing and intro layout, plus the calculation that turns a
 * framing's pixel rectangle into a normalized UV rectangle, using the full size stored for its
 * art.
 */
using System;


using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ArtData
    {
        public GUID Guid;
        public string name;
        public string artist;
        public string file;
        public float fullw;
        public float fullh;
    }

    public class FramingData
    {
        public GUID Guid;
        public string name;
        public string art;
        public float x;
        public float y;
        public float w;

        public Rect GetUVRect(Texture tex, float aspectRatio = 1.0f)
        {
            float fullw = 0;
            float fullh = 0;

            ArtData artData = ArtDatabase.Instance.GetArtData(this.art);
            if (artData != null)
            {
                // When only one full dimension is stored, the missing one becomes the other passed
                // through GetPowerOfTwoCeiling; when neither is stored, both stay 0.
                fullw = artData.fullw > 0 ? artData.fullw : artData.fullh > 0 ? XMath.GetPowerOfTwoCeiling(artData.fullh) : 0;
                fullh = artData.fullh > 0 ? artData.fullh : artData.fullw > 0 ? XMath.GetPowerOfTwoCeiling(artData.fullw) : 0;
            }

            // Any size still missing falls back to the texture's own size.
            if (fullw <= 0 || fullh <= 0)
            {
                XDebug.LogWarning("Art data error on {0}: missing full width or height (possible streching).", this.art);
                fullw = (fullw > 0) ? fullw : tex.width;
                fullh = (fullh > 0) ? fullh : tex.height;
            }

            float x = this.x;
            float y = this.y;
            float w = this.w;
            float h;

            const float InvertY = 1.0f;

            // ar is height per unit width, so h = w / aspectRatio; a ratio at or below 0.01 uses 1
            // instead.
            float ar = (aspectRatio > 0.01f) ? (1.0f / aspectRatio) : 1.0f;
            // Zero width takes the widest frame that fits. Example: art 1024×512, x = y = 0,
            // aspectRatio 2 gives ar 0.5, dw 1024 and dh ceil(512 / 0.5) = 1024, so w = 1024 and h
            // = 512.
            if (w == 0)
            {
                float dw = fullw - x; // Max width doesn't "fit"
                float dh = Mathf.Ceil((fullh - y) / ar); // Max width doesn't "fit"
                w = Mathf.Min(dw, dh);
                h = XMath.Abs(w) * ar;
            }
            else if (aspectRatio < 0.01f)
            {
                h = fullh;
            }
            else
            {
                h = XMath.Abs(w) * ar;
            }

            // Divides by the full size and subtracts from 1 to flip the top-down y offset into
            // bottom-up UV; the example above yields (0, 0, 1, 1).
            return new Rect(x / fullw, InvertY - (y + h) / fullh, w / fullw, h / fullh);
        }
    }

    public class IntroData
    {
        public GUID Portrait;
        public GUID IntroLeft;
        public GUID IntroRight;
        public bool FlipLeft;
        public bool FlipRight;
        public Vector2 Scale;
        public Vector2 LeftOffs;
        public Vector2 RightOffs;
    }
}
