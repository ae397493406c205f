/*
 * Presents a modal list of casting choices and returns the picked one through a callback. Show
 * builds the choice lookup, fills or creates one CastingChoiceButton per option, hides spare
 * buttons, sizes the panel and enters the CastingChoice modal state. A click clears the callback
 * before leaving the modal state. Through onModalStateEnd, the panel is hidden and
 * CastingChoice.None is reported if a callback is still pending.
 */
namespace BrisaTec.Ccg
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using BrisaTec.Util;

    public class CastingChoicePanel : XPanel
    {
        public float TitleHeight = 112f;
        public float ButtonHeight = 80f;
        public RectTransform TitleRect;
        public Text Title;
        public RectTransform ButtonsPanel;
        public CastingChoiceButton ButtonPrefab;
        public Sprite[] Sprites;

        /// <summary>
        /// Pending result callback; it is null once a click has reported a choice.
        /// </summary>
        private System.Action<CastingChoice> callback;

        public class ChoiceData
        {
            public string StringKey;
            public Sprite Icon;
            public Color Color = Color.white;
        }
        public Dictionary<CastingChoice, ChoiceData> Lookup;

        private const float DefaultButtonSpacing = 24f;
        /// <summary>
        /// Read from the buttons panel's VerticalLayoutGroup so the computed height matches the
        /// real layout; falls back to 24 when either is missing.
        /// </summary>
        private float ButtonSpacing
        {
            get
            {
                if (!XDebug.Verify(this.ButtonsPanel != null)) return DefaultButtonSpacing;

                VerticalLayoutGroup vlg = this.ButtonsPanel.GetComponent<VerticalLayoutGroup>();
                if (!XDebug.Verify(vlg != null)) return DefaultButtonSpacing;

                return vlg.spacing;
            }
        }

        public void Show(string title, List<CastingChoice> options, System.Action<CastingChoice> callback)
        {
            // At least two options are required; otherwise nothing is shown and the callback is
            // not called.
            if (!XDebug.Verify(!string.IsNullOrEmpty(title) && this.ButtonsPanel != null && options != null && options.Count > 1 && callback != null))
            {
                return;
            }

            initLookup();

            if (this.Title != null) this.Title.text = title;
            this.callback = callback;
            int idx;
            CastingChoiceButton[] instances = this.ButtonsPanel.GetComponentsInChildren<CastingChoiceButton>();
            // Buttons found under ButtonsPanel are reused first. Extra buttons are instantiated
            // from ButtonPrefab, and unused found buttons are hidden.
            for (idx = 0; idx < Mathf.Min(instances.Length, options.Count); ++idx)
            {
                instances[idx].Init(this, options[idx], delegate (CastingChoice opt)
                {
                    onClickButton(opt);
                });
            }
            for (; idx < options.Count; ++idx)
            {
                CastingChoiceButton ccb = GameObject.Instantiate(this.ButtonPrefab, this.ButtonsPanel);
                ccb.Init(this, options[idx], delegate (CastingChoice opt) { onClickButton(opt); });
            }
            for (; idx < instances.Length; ++idx)
            {
                instances[idx].gameObject.SetActive(false);
            }

            // For example, 3 options with the defaults 112 and 80 and spacing 24 give 112 + 240 +
            // 48 = 400.
            this.Height = this.TitleHeight + (options.Count * this.ButtonHeight) + ((options.Count - 1) * this.ButtonSpacing);
            // Registers onModalStateEnd with the modal state; that is the path that reports None
            // when no button was clicked.
            ModalStates.Instance.Set(ModalState.CastingChoice, null, onModalStateEnd);
            this.Show(false);

            return;
        }

        private void onClickButton(CastingChoice option)
        {
            // Taking and clearing the callback first means it fires once; if Clear leads to
            // onModalStateEnd, that method finds nothing to report.
            System.Action<CastingChoice> cb = this.callback;
            this.callback = null;
            ModalStates.Instance.Clear(ModalState.CastingChoice);
            if (cb != null) cb.Invoke(option);
        }

        private void onModalStateEnd()
        {
            this.Hide(false);
            // A callback still set here means no button was clicked, so the caller receives None.
            if (this.callback != null) this.callback.Invoke(CastingChoice.None);
        }

        private void initLookup()
        {
            // Built once per panel. Left and Right get icon sprites in green and no text; every
            // other enum value gets the key CastingChoice.<name> and no icon.
            if (this.Lookup == null)
            {
                this.Lookup = new Dictionary<CastingChoice, ChoiceData>();
                this.Lookup[CastingChoice.Left] = new ChoiceData()
                {
                    StringKey = null,
                    Icon = getIconByName("option_left"),
                    Color = new Color32(0, 173, 30, 255)
                };
                this.Lookup[CastingChoice.Right] = new ChoiceData()
                {
                    StringKey = null,
                    Icon = getIconByName("option_right"),
                    Color = new Color32(0, 173, 30, 255)
                };
                CastingChoice[] options = (CastingChoice[])System.Enum.GetValues(typeof(CastingChoice));
                for (int i = 0; i < options.Length; ++i)
                {
                    if (this.Lookup.ContainsKey(options[i]))
                    {
                        continue;
                    }
                    ChoiceData cd = new ChoiceData()
                    {
                        StringKey = $"CastingChoice.{options[i]}"
                    };
                    this.Lookup.Add(options[i], cd);
                }
            }
        }

        private Sprite getIconByName(string name)
        {
            // Linear search by sprite name. A miss logs a warning and returns null, which the
            // button shows as no icon.
            for (int i = 0; i < this.Sprites.Length; ++i)
            {
                if (this.Sprites[i].name == name)
                {
                    return this.Sprites[i];
                }
            }
            XDebug.LogWarning($"Missing sprite: {name}");
            return null;
        }
    }
}
