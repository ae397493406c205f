/*
 * A scroll-list item for one node of a gauntlet view, wrapping a button, an art image, a label and
 * three status icons. Its interactable state is read from and written to the button, and hovering
 * shows the highlight only while that button is interactable. Activate scrolls the node into view
 * through its owning list, then toggles the highlight through a chain of delayed updateBlink
 * calls, and runs the caller's action once the chain reaches zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class GauntletNode : XScrollListItem
    {
        public XButtonExtender Button;
        public UnityEngine.UI.RawImage Image;
        public RectTransform DoneIcon;
        public RectTransform WonIcon;
        public RectTransform LoseIcon;

        /// <summary>
        /// Does not call the base Init; it stores the list and value itself and always starts with
        /// the highlight hidden, whatever the hover state was before.
        /// </summary>
        public override void Init(XScrollList scrollList, string text, int value)
        {
            this.ScrollList = scrollList;
            this.Value = value;
            if (this.Label != null)
            {
                this.Label.Text = text;
            }

            if (this.Highlight != null)
            {
                this.Highlight.Hide();
            }
        }

        public override bool Interactable
        {
            get
            {
                // Reads the button's state, not the base's, so a node with no Button reports
                // false.
                if (!XDebug.Verify(this.Button != null)) {
                    return false;
                }

                return this.Button.Interactable;
            }

            set {
                // When Button is missing, neither the base state nor the button changes.
                if (XDebug.Verify(this.Button != null)) {
                    base.Interactable = value;
                    this.Button.Interactable = value;
                }
            }
        }

        public void SetClickAction(UnityEngine.Events.UnityAction action)
        {
            if (XDebug.Verify(this.Button != null)) {
                this.Button.SetClickAction(action);
            }
        }

        public void SetImage(Texture2D texture)
        {
            if (XDebug.Verify(Image != null))
            {
                Image.texture = texture;
                // The texture overload asks for the UV rect with a fixed factor, while the GUID
                // overload below asks for it by GUID and loaded texture.
                Image.uvRect = ArtDatabase.Instance.GetUVRect(texture, 1.2f);
            }
        }

        public void SetImage(GUID guid) {
            // An invalid GUID, a missing Image or a failed load leaves the current texture and UV
            // rect unchanged.
            if (XDebug.Verify(this.Image != null && guid != GUID.Invalid))
            {
                var texture = CardUtil.LoadTexture(guid, ArtTextureQuality.Default);
                if (XDebug.Verify(texture != null))
                {
                    this.Image.texture = texture;
                    this.Image.uvRect = ArtDatabase.Instance.GetUVRect(guid, texture);
                }
            }
        }

        public void SetLabel(string text)
        {
            if (XDebug.Verify(this.Label != null))
            {
                this.Label.Text = text;
            }
        }

        public void SetLabelFontSize(int fontSize, int maxFontSize)
        {
            if (XDebug.Verify(this.Label != null))
            {
                this.Label.FontSize = fontSize;
                this.Label.MaxFontSize = maxFontSize;
            }
        }

        /// <summary>
        /// Set the icon displayed on the node.
        /// </summary>
        /// <param name="iconStyle">The icon to display over the node.</param>
        public void SetIcon(IconStyle iconStyle)
        {
            // Each icon is active only for its own style, so None and EditDeck hide all three; for
            // example, SetIcon(Won) shows WonIcon and hides DoneIcon and LoseIcon.
            if (XDebug.Verify(DoneIcon != null))
            {
                this.DoneIcon.gameObject.SetActive(iconStyle == IconStyle.Done);
            }

            if (XDebug.Verify(LoseIcon != null))
            {
                this.LoseIcon.gameObject.SetActive(iconStyle == IconStyle.Lose);
            }

            if (XDebug.Verify(WonIcon != null))
            {
                this.WonIcon.gameObject.SetActive(iconStyle == IconStyle.Won);
            }
        }

        /// <summary>
        /// Activates the node's highlight.
        /// </summary>
        /// <param name="action">An action to take after the node is highlighted.</param>
        public void Activate(System.Action action)
        {
            if (XDebug.Verify(this.ScrollList != null))
            {
                // Scrolls the node into view first, then blinks 4 steps of 0.25 seconds (hide,
                // show, hide, show, hide) before running the action.
                this.ScrollList.ScrollIntoView(this, 0.25f, () => this.updateBlink(4, action));
            }
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            // The highlight appears only when Button exists and is interactable, so disabled nodes
            // give no hover feedback.
            if ((this.Highlight != null) && (this.Button != null) && this.Button.Interactable)
            {
                this.Highlight.Show();
            }
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            // Hiding does not check interactability, so a highlight shown before the node became
            // disabled is still cleared on exit.
            if (this.Highlight != null)
            {
                this.Highlight.Hide();
            }
        }

        private void updateBlink(int count, System.Action action)
        {
            if (XDebug.Verify(this.Highlight != null))
            {
                // An even count hides the highlight, so the blink always ends hidden at count 0.
                if ((count % 2) == 0)
                {
                    this.Highlight.Hide();
                }
                else
                {
                    this.Highlight.Show();
                }
            }

            // The action runs only at zero, after the final hide, and a null action just ends the
            // chain.
            if (count == 0)
            {
                if (XDebug.Verify(action != null))
                {
                    action();
                }

                return;
            }

            int i = count - 1;
            // The count is copied into a local before the delayed call so each step gets its own
            // decremented value.
            this.DoAfterDelay(.25f, () => {this.updateBlink(i, action); });
        }

        public enum IconStyle
        {
            None,
            Done,
            Won,
            Lose,
            /// <summary>
            /// SetIcon has no icon for this style, so it behaves like None there.
            /// </summary>
            EditDeck,
        }
    }
}
