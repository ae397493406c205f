/*
 * A Card that always reports full art and takes its inverse aspect ratio from the full-art UI
 * setting.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CardEx : Card
    {
        public override float ArtInverseAspectRatio
        {
            get { return GameDatabase.UiData.CardFullArtInverseAspectRatio; }
        }

        public override bool IsFullArt
        {
            get { return true; }
        }
    }
}
