/*
 * Shows one casting choice as a button whose label and icon come from the panel's Lookup and whose
 * click reports that choice to the given callback.
 */
namespace BrisaTec.Ccg
{
    using UnityEngine;
    using UnityEngine.UI;
    using BrisaTec.Util;

    public class CastingChoiceButton : MonoBehaviour
    {
        public ProxyButton ProxyButton;
        public Image Icon;

        public XButton Button => this.ProxyButton.Instance;

        public void Init(CastingChoicePanel panel, CastingChoice option, System.Action<CastingChoice> callback)
        {
            if (!XDebug.Verify(panel != null && panel.Lookup != null && this.ProxyButton != null && callback != null)) return;
            this.gameObject.SetActive(true);

            // The dictionary indexer needs option to be in Lookup; CastingChoicePanel.Show fills
            // Lookup for every CastingChoice value before calling Init.
            CastingChoicePanel.ChoiceData choice = panel.Lookup[option];
            // Choices without a string key get empty text and rely on the icon alone.
            this.ProxyButton.Text = (!string.IsNullOrEmpty(choice.StringKey) ? Localization.Get(choice.StringKey) : "");
            if (XDebug.Verify(this.Icon != null))
            {
                this.Icon.gameObject.SetActive(choice.Icon != null);
                if (choice.Icon != null)
                {
                    this.Icon.sprite = choice.Icon;
                    this.Icon.color = choice.Color;
                }
            }

            this.ProxyButton.SetButtonClickHandler(delegate ()
            {
                callback.Invoke(option);
            });
        }

        public void OnDisable()
        {
            if (!XDebug.Verify(this.ProxyButton != null)) return;

            // Dropping the handler on disable keeps a hidden or reused button from reporting a
            // stale choice.
            this.ProxyButton.SetButtonClickHandler(null);
        }
    }
}
