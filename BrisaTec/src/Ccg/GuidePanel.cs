/*
 * Builds an in-game guide panel with tabs for a glossary, rules and factions, plus a sample card.
 * Awake wires the search field and close button and finds the ToggleGroup above the tab container.
 * It then runs init, which makes one tab per content panel, switches the first tab on and fills
 * the glossary and rules lists from localized data. Every tab toggle goes to one handler, which
 * shows the panel of each tab that is on and hides the rest. When a fade ends with the panel
 * inactive, ability tooltip settings are saved and OnClosed is raised.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class GuidePanel : XPanel
    {
        /// <summary>
        /// Pairs a tab toggle with the panel it shows; entries sit in Tabs in the order addTab was
        /// called.
        /// </summary>
        private struct TabData
        {
            public Toggle Tab;
            public XPanel Panel;
        }

        /// <summary>
        /// Raised from OnFadeEnd once the panel has faded out and is no longer active, after
        /// tooltip settings are saved.
        /// </summary>
        public event Action OnClosed;

        public Toggle TabPrefab;
        public RectTransform TabContainer;
        public ProxyInputField SearchInputField;
        public ProxyButton CloseButton;
        public GuideEntry GuideEntryPrefab;
        public GuideKeywordEntry GuideKeywordEntryPrefab;
        public GuideEntry GuideFactionEntryPrefab;
        public XPanel Glossary;
        public XPanel Factions;
        public XPanel Rules;
        public XPanel CardGuide;
        /// <summary>
        /// Applied to keyword spans in glossary tooltips as an RGB hex color tag, so its alpha has
        /// no effect there.
        /// </summary>
        public Color KeywordColor = Color.white;
        public EditorCard CardGuideCardA;

        ToggleGroup       tabsToggleGroup;
        /// <summary>
        /// Filled by addTab in creation order; init relies on index 0 being the glossary tab.
        /// </summary>
        List<TabData>     Tabs = new List<TabData>();

        protected override void Awake()
        {
            ProxyInputField.VerifySetButtonActive(SearchInputField, false);
            ProxyInputField.VerifySetEndEditHandler(SearchInputField, onSearchTextEndEdit);
            ProxyInputField.VerifySetValueChangedHandler(SearchInputField, onSearchTextValueChanged);

            if (XDebug.Verify(TabContainer != null))
            {
                // Found on the container or one of its ancestors; addTab needs it to group tabs,
                // so it has to be set before init runs below.
                tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
            }

            ProxyButton.VerifySetButtonClickHandler(CloseButton, onCloseButton);

            init();
        }

        void addTab(string tabName, XPanel panel)
        {
            // Each call adds one more copy of TabPrefab under TabContainer, so tab order on screen
            // follows call order.
            var tab = Instantiate(TabPrefab, TabContainer);

            Tabs.Add(new TabData()
            {
                Tab = tab,
                Panel = panel
            });

            // Set the localized tab name
            var texts = tab.GetComponentsInChildren<TextMeshProUGUI>();

            foreach (var text in texts)
            {
                text.text = tabName;
            }

            // The listener ignores the new value and re-checks every tab, so one handler serves
            // all tabs, including the one the group switches off.
            tab.onValueChanged.AddListener((bool value) => onTabValueChanged());

            // Assign to group so tabs toggle each other
            if (XDebug.Verify(tabsToggleGroup != null))
            {
                var uiToggle = tab.GetComponent<Toggle>();

                if (XDebug.Verify(uiToggle != null))
                {
                    // With a shared group, turning one tab on turns the others off, so at most one
                    // panel is shown at a time.
                    uiToggle.group = tabsToggleGroup;
                }
            }
        }

        void init()
        {
            // Add Tabs
            addTab(Localization.Get("GuideTabGlossary"), Glossary);
            addTab(Localization.Get("GuideTabRules"), Rules);
            addTab(Localization.Get("GuideTabFactions"), Factions);

            // Runs after all three addTab calls so the listener and group are already in place; if
            // the toggle was off, switching it on fires onTabValueChanged, which shows the
            // glossary and hides the rules and factions panels.
            Tabs[0].Tab.isOn = true;

            addGuideGlossary();

            // The rules list goes into the content of the first ScrollRect found under the Rules
            // panel; a missing panel or scroll view skips the rules entries.
            var rulesScrollView = Rules != null ? Rules.transform.GetComponentInChildren<ScrollRect>() : null;

            if (XDebug.Verify(rulesScrollView != null))
            {
                addGuideEntries("GuideRules", GuideEntryPrefab, rulesScrollView.content.transform);
            }

            if (XDebug.Verify(CardGuideCardA != null))
            {
                // The card info is assigned first, and only then is the card set up, its count
                // hidden and its art quality flushed.
                CardGuideCardA.info = new EditorCardInfo(new GUID(71156249580506694ul), 1u, true, false, false);
                CardGuideCardA.Setup(false, true);
                CardGuideCardA.HideCount();
                CardGuideCardA.FlushLoadArtQualityLevel();
            }
        }

        public override void OnFadeEnd()
        {
            base.OnFadeEnd();

            // Only a fade that leaves the panel inactive counts as closing; the end of a fade-in
            // does nothing beyond the base call.
            if (!IsActive())
            {
                if (GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.HasPlayerData)
                {
                    // if game is active, persist ability tooltip settings
                    GlobalSingleton<ClientController>.Instance.SaveAbilityTooltipSettings();
                }

                // Should be last line of fade end
                OnClosed?.Invoke();
            }
        }

        void onCloseButton()
        {
            Hide();
        }

        void addGuideGlossary()
        {
            if (!XDebug.Verify(Glossary != null))
            {
                return;
            }

            if (!XDebug.Verify(GuideKeywordEntryPrefab != null))
            {
                return;
            }

            var scrollView = Glossary.transform.GetComponentInChildren<ScrollRect>();

            if (!XDebug.Verify(scrollView != null))
            {
                return;
            }

            // Each VerticalLayoutGroup under the scroll content, including one on the content
            // itself, acts as a column; items fill the columns in order.
            var vlg = scrollView.content.transform.GetComponentsInChildren<VerticalLayoutGroup>();

            if (XDebug.Verify(vlg != null && vlg.Length > 0))
            {
                var sortedItems = new List<CardAbilityData>();

                // Only abilities flagged as glossary entries that have both a name key and a
                // tooltip key are listed.
                foreach (var pair in CardAbilityDatabase.Instance.byname)
                {
                    var item = pair.Value;

                    if (item.GlossaryEntry && !string.IsNullOrEmpty(item.name) && !string.IsNullOrEmpty(item.tooltip))
                    {
                        sortedItems.Add(item);
                    }
                }

                // Sorted by localized name with string.CompareTo, which uses the current culture,
                // so the order follows the display language rather than the keys.
                sortedItems.Sort((CardAbilityData a, CardAbilityData b) => { return Localization.Get(a.name).CompareTo(Localization.Get(b.name)); } );

                for (int i = 0; i < sortedItems.Count; i++)
                {
                    var item        = sortedItems[i];
                    // Column size is count / columns, rounded up. With 7 items and 2 columns that
                    // is 4, so items 0-3 go to column 0 and items 4-6 to column 1. The size is
                    // never 0 and the index never passes the last column.
                    var whichColumn = (i / ((sortedItems.Count + vlg.Length - 1) / vlg.Length));

                    var name    = Localization.Get(item.name);
                    var tooltip = (string)null;

                    // A key with the Extended suffix is preferred: tooltip key K looks up
                    // KExtended first and falls back to K.
                    if (!Localization.TryGet(item.tooltip+"Extended", out tooltip))
                    {
                        tooltip = Localization.Get(item.tooltip);
                    }

                    // Placeholders {0} to {3} are filled with the letters X, Y, Z and W, so a name
                    // such as "Deal {0}" reads "Deal X".
                    name    = string.Format(name, "X", "Y", "Z", "W");
                    tooltip = string.Format(tooltip, "X", "Y", "Z", "W");

                    // The two-character markers backslash-1 and backslash-0 become an opening and
                    // a closing color tag; with a white KeywordColor the opening tag is
                    // <color=#FFFFFF>.
                    tooltip = tooltip.Replace(@"\1", string.Format("<color=#{0}>", ColorUtility.ToHtmlStringRGB(KeywordColor))).Replace(@"\0", "</color>");

                    var guideEntry = Instantiate(GuideKeywordEntryPrefab, vlg[whichColumn].transform);
                    {
                        guideEntry.Init(name, tooltip, CardAbilities.GetAbilityIcon(item, true), item.guid);
                    }
                }
            }
        }

        /// <summary>
        /// Creates one entry per localized string keyed by the prefix plus a number counting from
        /// 1, stopping at the first missing key. For GuideRules it reads GuideRules1, GuideRules2
        /// and so on, so a gap in the numbering ends the list, and a missing key 1 means no
        /// entries.
        /// </summary>
        void addGuideEntries(string entryPrefix, GuideEntry entryPrefab, Transform parent)
        {
            if (!XDebug.Verify(entryPrefab != null))
            {
                return;
            }

            var index = 1;
            var text  = (string)null;

            while (Localization.TryGet(entryPrefix + index, out text))
            {
                var guideEntry = Instantiate(entryPrefab, parent);
                {
                    guideEntry.Text.text = text;
                }
                index++;
            }
        }

        /// <summary>
        /// Returns the field text lowercased with the invariant culture, or an empty string when
        /// the field is missing or its text is empty.
        /// </summary>
        string getSearchText(ProxyInputField proxyInputField)
        {
            if (XDebug.Verify(proxyInputField != null) && !string.IsNullOrEmpty(proxyInputField.Text))
            {
                return proxyInputField.Text.ToLowerInvariant();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs on every toggle change of any tab and sets each panel's visibility from its own
        /// tab's state.
        /// </summary>
        void onTabValueChanged()
        {
            foreach (var tab in Tabs)
            {
                if (tab.Tab.isOn)
                {
                    tab.Panel.Show();
                }
                else
                {
                    tab.Panel.Hide();
                }
            }
        }

        void onSearchTextEndEdit(string searchText)
        {
        }

        void onSearchTextValueChanged(string searchText)
        {
        }
    }
}
