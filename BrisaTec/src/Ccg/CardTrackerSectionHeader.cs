/*
 * Labels a card tracker section with localized text and remembers which tracked zone it heads;
 * Init sets both, but skips the text when no Text is assigned.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    using UnityEngine;
    using UnityEngine.UI;

    public class CardTrackerSectionHeader : MonoBehaviour
    {
        public CardTracker.TrackedZone Zone { get; set; }
        public Text Text;

        public void Init(CardTracker.TrackedZone zone, string key)
        {
            this.Zone = zone;
            if (XDebug.Verify(this.Text != null))
            {
                this.Text.text = Localization.Get(key);
            }
        }
    }
}
