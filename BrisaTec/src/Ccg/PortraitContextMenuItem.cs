/*
 * A scroll list item that counts as interactable when its TouchableGraphic accepts raycasts, with
 * the label tinted in the enabled or disabled color to match.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class PortraitContextMenuItem : XScrollListItem
    {
        public override bool Interactable
        {
            // Reports false when there is no TouchableGraphic on this object.
            get
            {
                var graphic = GetComponent<TouchableGraphic>();
                if (XDebug.Verify(graphic != null))
                {
                    return graphic.raycastTarget;
                }

                return false;
            }
            // The setter allows a missing graphic or label and updates whichever of them is
            // present.
            set
            {
                var graphic = GetComponent<TouchableGraphic>();
                if (graphic != null)
                {
                    graphic.raycastTarget = value;
                }

                if (this.Label != null)
                {
                    this.Label.Color = value ? this.EnabledColor : this.DisabledColor;
                }
            }
        }

        public Color EnabledColor = Color.white;
        public Color DisabledColor = Color.gray;
    }
}
