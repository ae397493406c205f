/*
 * Drives the card-browser filter bar: toggles, shortcut keys, a card-set popup and a search field
 * are turned into a flags value plus a set list and search string, and the static ApplyFilter
 * tests one card at a time against that snapshot and adds up completion counts. InitButtons must
 * run first; it wires every listener, but only on its first call, and later calls just reset
 * states. Each change goes through the stored ToggleFilterFunc so the caller can re-filter, while
 * IgnoreToggle stops bulk changes from firing it once per toggle. A coroutine, the expand buttons
 * and size changes share orderedGroups to pick which filter groups stay expanded when width is
 * short.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;
using System;
using BrisaTec.Util;


namespace BrisaTec.Ccg {
public class CardFilters : MonoBehaviour{
    public RectTransform SafeArea;
    public Toggle toggleCompact;
    public Toggle filterUnownedCards;
    public Toggle filterZero;
    public Color GroupNameColorUnfiltered = Color.white;
    public Color GroupNameColorFiltered = Color.grey;
    public Animator GemGroupAnimator;
    public Animator CostGroupAnimator;
    public Animator TypeGroupAnimator;
    public Animator RarityGroupAnimator;
    /// <summary>
    /// Hashed once and shared by every GetBool/SetBool on the four group animators, so they all
    /// read and write the same parameter.
    /// </summary>
    private static readonly int AnimatorParamExpanded = Animator.StringToHash("Expanded");
    public XButton GemGroupButton;
    public XButton CostGroupButton;
    public XButton TypeGroupButton;
    public XButton RarityGroupButton;
    public XToggle[] GemButtons;
    public XToggle[] CostButtons;
    public XToggle[] TypeButtons;
    public XToggle[] RarityButtons;
    public HorizontalLayoutGroup SectionsLayout;

    public XButton filterSet;
    public XPanel setPanel;

    public Toggle filterCrafting;
    public Toggle filterWild;
    public ProxyInputField SearchFilter;

    public XButton LargeFilterButton;
    public LargeFilterPanel LargeFilterPanel;

    public Text filterCount;

    private enum GroupType {
        Gem,
        Cost,
        Type,
        Rarity,
    }

    /// <summary>
    /// Per-group layout data built by initGroupSizer; the animator bool is the wanted state and
    /// GroupAnimateSize.Value is how far the width animation has got.
    /// </summary>
    private struct GroupInfo {
        public Animator GroupAnimator;
        public XButton GroupButton;
        public RectTransform GroupSizer;
        public AnimateRectSize GroupAnimateSize;

        /// <summary>
        /// True while the bool says collapsed but Value is still above 0, so the group is still
        /// wider than its button.
        /// </summary>
        public bool IsCollapsing {
            get {
                return !GroupAnimator.GetBool(AnimatorParamExpanded)
                    && GroupAnimateSize.Value > 0f;
            }
        }
        /// <summary>
        /// True while the bool says expanded but Value has not reached 1, so the group will still
        /// grow.
        /// </summary>
        public bool IsExpanding {
            get {
                return GroupAnimator.GetBool(AnimatorParamExpanded)
                    && GroupAnimateSize.Value < 1f;
            }
        }
    }
    /// <summary>
    /// Holds only groups whose initGroupSizer passed every check; later lookups by index throw for
    /// a missing group.
    /// </summary>
    private Dictionary<GroupType, GroupInfo> groupInfos = new Dictionary<GroupType, GroupInfo>();
    /// <summary>
    /// Order of use: index 0 is the group collapsed first and expanded last, and the last entry is
    /// the most recently used group, which the collapse pass never touches.
    /// </summary>
    private List<GroupType> orderedGroups = new List<GroupType>();
    private RectTransform sectionsLayoutRectTransform;

    /// <summary>
    /// A nesting counter rather than a flag: each handler returns while it is above zero, so code
    /// that sets many toggles can raise it and lower it again afterwards.
    /// </summary>
    public int IgnoreToggle {
        get { return ignoreToggle; }
        set { ignoreToggle = value; }
    }
    public bool IsSearchFieldFocused {
        get {
            return SearchFilter != null && SearchFilter.Instance.isFocused;
        }
    }

    public delegate void ToggleFilterFunc();
    /// <summary>
    /// Shows or hides the toggle and sets its start value; the listener is added only before the
    /// first InitButtons has finished, so repeated calls don't stack handlers. Setting isOn after
    /// the listener is added fires it when the value changes.
    /// </summary>
    private void initButton(Toggle toggle, bool active, bool on, UnityAction<bool> listener) {
        if (toggle != null) {
            MonoBehaviourUtil.SetGameObjectActive(toggle, active);
            if (!initialized) {
                toggle.onValueChanged.AddListener(listener);
            }
            toggle.isOn = on;
        }
    }

    /// <summary>
    /// Sets up one group's width animation from the button's width (collapsed) to the GroupSizer
    /// child's authored width (expanded), wires the group button to expand it, and records the
    /// group. Any failed check returns before the group is recorded.
    /// </summary>
    private void initGroupSizer(GroupType groupType, XButton groupButton, Animator groupAnimator) {
        if (!XDebug.Verify(groupButton != null)) {
            return;
        }
        if (!XDebug.Verify(groupAnimator != null)) {
            return;
        }
        Transform sizerTransform = groupAnimator.transform.Find("GroupSizer");
        if (!XDebug.Verify(sizerTransform != null)) {
            return;
        }
        RectTransform sizerRectTransform = sizerTransform.GetComponent<RectTransform>();
        Vector2 buttonSize = groupButton.transform.GetComponent<RectTransform>().sizeDelta;
        Vector2 sizerSize = sizerRectTransform.sizeDelta;
        var animateSize = sizerTransform.gameObject.GetComponent<AnimateRectSize>();
        if (!XDebug.Verify(animateSize != null)) {
            return;
        }
        animateSize.AnimateWidth = true;
        animateSize.WidthStart = buttonSize.x;
        animateSize.WidthEnd = sizerSize.x;
        groupButton.SetClickAction(() => onClickExpandGroupButton(groupType));
        groupInfos[groupType] = new GroupInfo {
            GroupAnimator = groupAnimator,
            GroupButton = groupButton,
            GroupSizer = sizerRectTransform,
            GroupAnimateSize = animateSize
        };
        // Groups start drawn as unfiltered, matching the all-on state InitButtons gives the group
        // toggles.
        updateGroupName(groupType, false);
    }

    /// <summary>
    /// Safe to call again, for example when switching between collection and draft: states are
    /// reset every time, but listeners and the card-set defaults are only added on the first call.
    /// </summary>
    public void InitButtons(CardFilters.ToggleFilterFunc del, CardList collection, Deck deck, bool draftFilter) {
        // Reset on each call; with this order Gem is expanded first and collapsed last when space
        // is short.
        orderedGroups = new List<GroupType> {
            GroupType.Type,
            GroupType.Rarity,
            GroupType.Cost,
            GroupType.Gem
        };
        toggleFunc = del;
        MonoBehaviourUtil.SetGameObjectActive(toggleCompact, false);
        // Unowned cards can be shown only outside draft, and zero-remaining cards can be hidden
        // only inside draft, where that toggle starts on.
        initButton(filterUnownedCards, !draftFilter, false, (a) => { onSingleToggle(filterUnownedCards, del); });
        initButton(filterZero, draftFilter, true, (a) => { onSingleToggle(filterZero, del); });

        // All group toggles start on, so no card is hidden by gem, cost, type or rarity until the
        // user changes one.
        foreach (var toggle in GemButtons) {
            initButton(toggle, true, true, (a) => { onGroupToggle(GroupType.Gem, toggle, del, GemButtons); });
        }
        foreach (var toggle in CostButtons) {
            initButton(toggle, true, true, (a) => { onGroupToggle(GroupType.Cost, toggle, del, CostButtons); });
        }
        foreach (var toggle in TypeButtons) {
            initButton(toggle, true, true, (a) => { onGroupToggle(GroupType.Type, toggle, del, TypeButtons); });
        }
        foreach (var toggle in RarityButtons) {
            initButton(toggle, true, true, (a) => { onGroupToggle(GroupType.Rarity, toggle, del, RarityButtons); });
        }

        initGroupSizer(GroupType.Gem, GemGroupButton, GemGroupAnimator);
        initGroupSizer(GroupType.Cost, CostGroupButton, CostGroupAnimator);
        initGroupSizer(GroupType.Type, TypeGroupButton, TypeGroupAnimator);
        initGroupSizer(GroupType.Rarity, RarityGroupButton, RarityGroupAnimator);

        if (XDebug.Verify(LargeFilterButton != null) && XDebug.Verify(LargeFilterPanel != null)) {
            LargeFilterButton.SetClickAction(() => {
                LargeFilterPanel.Show(collection, deck, this, draftFilter);
            });
        }
        // On the first call only, FilterSet is filled with the sets whose time window contains the
        // current UTC time; both ends are exclusive.
        if (filterSet != null && !initialized) {
            filterSet.SetClickAction(onClickSetButton);

            var utcNow = DateTime.UtcNow;
            foreach (var currentSet in GlobalSingleton<ClientController>.Instance.GameSettings.CurrentCardSetData) {
                if (currentSet.NotBefore < utcNow && utcNow < currentSet.NotAfter) {
                    FilterSet.Add(currentSet.CardSet);
                }
            }
        }

        if (filterCrafting != null) {
            MonoBehaviourUtil.SetGameObjectActive(filterCrafting, !draftFilter);
            if (!initialized) {
                // Turning crafting on saves the unowned toggle's state and forces it on; turning
                // it off puts the saved state back. The setter on filterUnownedCards also runs
                // onSingleToggle, so the caller can be told twice.
                filterCrafting.onValueChanged.AddListener((bool value) => {
                    if (IgnoreToggle > 0) {
                        return;
                    }

                    // Remove focus
                    if (EventSystem.current.currentSelectedGameObject == filterCrafting.gameObject) {
                        EventSystem.current.SetSelectedGameObject(null);
                    }

                    // During the first InitButtons, initialized is still false, so resetting
                    // filterCrafting below does not touch showUnowned or the unowned toggle.
                    if (initialized) {
                        if (XDebug.Verify(filterUnownedCards != null)) {
                            if (value) {
                                showUnowned = filterUnownedCards.isOn;
                                filterUnownedCards.isOn = true;
                            }
                            else {
                                filterUnownedCards.isOn = showUnowned;
                            }
                        }
                    }

                    del();
                });
            }
            filterCrafting.isOn = false;
        }

        initButton(filterWild, !draftFilter, true, (a) => { onSingleToggle(filterWild, del); });

        if (SearchFilter != null) {
            // Clearing the text can fire the change handler once a handler has been set, which
            // re-runs the filter with an empty search.
            SearchFilter.Instance.text = "";
            if (!initialized) {
                ProxyInputField.VerifySetValueChangedHandler(SearchFilter, (a) => {
                    onSearchFilterValueChanged(del);
                });
            }
        }
        // A coroutine can only run on an active object; otherwise OnEnable starts it once
        // initialization has happened.
        if (isActiveAndEnabled) {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateExpandedGroupsCoroutine, runUpdateExpandedGroups());
        }
        // Set last so every guard above sees the first call as uninitialized.
        initialized = true;
    }

    void OnEnable() {
        if (initialized) {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateExpandedGroupsCoroutine, runUpdateExpandedGroups());
        }
    }

    /// <summary>
    /// Moving the group to the end of orderedGroups makes it the last candidate for expansion and
    /// keeps it out of the collapse pass, so a group the user just opened stays open.
    /// </summary>
    private void onClickExpandGroupButton(GroupType groupType) {
        groupInfos[groupType].GroupAnimator.SetBool(AnimatorParamExpanded, true);
        orderedGroups.Remove(groupType);
        orderedGroups.Add(groupType);
        updateExpandedGroups(true);
    }

    /// <summary>
    /// Polls every 0.1 seconds while the component is enabled, catching width changes the layout
    /// callbacks miss; the handle is kept through the ref so only one loop runs at a time.
    /// </summary>
    IEnumerator runUpdateExpandedGroups() {
        var delay = new WaitForSeconds(0.1f);
        while (true) {
            updateExpandedGroups(true);
            yield return delay;
        }
    }

    /// <summary>
    /// Works out which groups fit: it predicts the layout's minimum width once all running
    /// animations have finished, collapses from the front of orderedGroups while that is too wide,
    /// then expands from the back while space is left.
    /// </summary>
    private void updateExpandedGroups(bool allowExpand) {
        if (!XDebug.Verify(SectionsLayout != null)) {
            return;
        }
        if (sectionsLayoutRectTransform == null) {
            sectionsLayoutRectTransform = SectionsLayout.GetComponent<RectTransform>();
        }
        if (!XDebug.Verify(sectionsLayoutRectTransform != null)) {
            return;
        }
        // Rebuilding first makes minWidth reflect the current sizes of the children instead of
        // last frame's.
        LayoutRebuilder.ForceRebuildLayoutImmediate(SectionsLayout.transform as RectTransform);
        float availableWidth = sectionsLayoutRectTransform.rect.width;
        float minSectionsWidth = SectionsLayout.minWidth;
        // A group still collapsing counts at its current width but will shrink to its button
        // width, so the excess is removed; a group still expanding will grow to WidthEnd, so the
        // missing part is added.
        for (int i = 0; i < orderedGroups.Count; i++) {
            var groupInfo = groupInfos[orderedGroups[i]];
            if (groupInfo.IsCollapsing
            && groupInfo.GroupAnimateSize.Target.sizeDelta.x > groupInfo.GroupAnimateSize.WidthStart) {
                minSectionsWidth -= groupInfo.GroupAnimateSize.Target.sizeDelta.x - groupInfo.GroupAnimateSize.WidthStart;
            }
            else if (groupInfo.IsExpanding
            && groupInfo.GroupAnimateSize.Target.sizeDelta.x < groupInfo.GroupAnimateSize.WidthEnd) {
                minSectionsWidth += groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.Target.sizeDelta.x;
            }
        }
        float remainingWidth = availableWidth - minSectionsWidth;
        if (remainingWidth < 0) {
            // Collapse some groups, rarest to most common
            for (int i = 0; i < orderedGroups.Count - 1; i++) {
                var groupInfo = groupInfos[orderedGroups[i]];
                float expandedWidth = groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.WidthStart;
                if (groupInfo.GroupAnimator.GetBool(AnimatorParamExpanded) && remainingWidth < 0) {
                    groupInfo.GroupAnimator.SetBool(AnimatorParamExpanded, false);
                    remainingWidth += expandedWidth;
                }
            }
        }

        if (allowExpand && remainingWidth > 0) {
            // Expand some groups, most common to rarest
            for (int i = orderedGroups.Count - 1; i >= 0; i--) {
                var groupInfo = groupInfos[orderedGroups[i]];
                float expandedWidth = groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.WidthStart;
                if (!groupInfo.GroupAnimator.GetBool(AnimatorParamExpanded) && remainingWidth > expandedWidth) {
                    groupInfo.GroupAnimator.SetBool(AnimatorParamExpanded, true);
                    remainingWidth -= expandedWidth;
                }
            }
        }
    }

    /// <summary>
    /// Unity calls this when this RectTransform's size changes, so groups are re-fitted at once
    /// rather than at the next poll.
    /// </summary>
    void OnRectTransformDimensionsChange() {
        updateExpandedGroups(true);
    }

    /// <summary>
    /// Needs InitButtons to have run; the previously stored handler is removed before a new one is
    /// added, so calling it again swaps the callback instead of adding a second one.
    /// </summary>
    public void InitButtonCompact(Action<bool> onCompactClicked, bool initialValue) {
        if (!XDebug.Verify(initialized)) {
            return;
        }
        MonoBehaviourUtil.SetGameObjectActive(toggleCompact, true);
        if (toggleCompactStoredOnValueChanged != null) {
            toggleCompact.onValueChanged.RemoveListener(toggleCompactStoredOnValueChanged);
        }
        toggleCompactStoredOnValueChanged = (bool value) => {
            // Remove focus
            if (EventSystem.current.currentSelectedGameObject == toggleCompact.gameObject) {
                EventSystem.current.SetSelectedGameObject(null);
            }
            onCompactClicked?.Invoke(value);
        };
        toggleCompact.onValueChanged.AddListener(toggleCompactStoredOnValueChanged);
        // Set after the listener is attached, so onCompactClicked runs if this changes the value.
        toggleCompact.isOn = initialValue;
    }

    /// <summary>
    /// Flips the toggle, which runs onGroupToggle through its listener, then clicks the group
    /// button so that group expands and can be seen. The index check returns false for a bad index,
    /// but the button click still happens.
    /// </summary>
    private void keyToggleButton(GroupType groupType, Toggle[] buttons, int index) {
        if (XDebug.Verify(index < buttons.Length && buttons[index] != null)) {
            buttons[index].isOn = !buttons[index].isOn;
        }
        var button = groupInfos[groupType].GroupButton;
        if (button.interactable) {
            button.Click();
        }
    }

    /// <summary>
    /// Indexes past the array or null slots count as off.
    /// </summary>
    private bool isToggleButtonOn(Toggle[] buttons, int index) {
        return (XDebug.Verify(index < buttons.Length && buttons[index] != null) && buttons[index].isOn);
    }

    /// <summary>
    /// Keyboard shortcuts: plain keys flip gem, cost, type and rarity toggles and the unowned, zero
    /// and wild toggles; Shift picks the remaining rarity and crafting; Ctrl+F focuses search. All
    /// are skipped while a modal disables selection.
    /// </summary>
    public void Update() {
        if (!ModalStates.Instance.IsSelectionDisabled()) {
            bool searchFocused = false;
            if (SearchFilter != null) {
                searchFocused = SearchFilter.Instance.isFocused;
            }

            // Shortcuts are off while the search box has focus so typed letters go into the search
            // instead of flipping filters.
            if (!InputController.IsAnyModifier && !searchFocused) {
                if (Input.GetKeyDown(KeyCode.B)) {
                    keyToggleButton(GroupType.Gem, GemButtons, 0);
                }
                if (Input.GetKeyDown(KeyCode.Y)) {
                    keyToggleButton(GroupType.Gem, GemButtons, 1);
                }
                if (Input.GetKeyDown(KeyCode.R)) {
                    keyToggleButton(GroupType.Gem, GemButtons, 2);
                }
                if (Input.GetKeyDown(KeyCode.G)) {
                    keyToggleButton(GroupType.Gem, GemButtons, 3);
                }
                if (Input.GetKeyDown(KeyCode.O)) {
                    keyToggleButton(GroupType.Gem, GemButtons, 4);
                }
                if (Input.GetKeyDown(KeyCode.P)) {
                    keyToggleButton(GroupType.Gem, GemButtons, 5);
                }
                if (Input.GetKeyDown(KeyCode.Keypad1) || Input.GetKeyDown(KeyCode.Alpha1)) {
                    keyToggleButton(GroupType.Cost, CostButtons, 0);
                }
                if (Input.GetKeyDown(KeyCode.Keypad2) || Input.GetKeyDown(KeyCode.Alpha2)) {
                    keyToggleButton(GroupType.Cost, CostButtons, 1);
                }
                if (Input.GetKeyDown(KeyCode.Keypad3) || Input.GetKeyDown(KeyCode.Alpha3)) {
                    keyToggleButton(GroupType.Cost, CostButtons, 2);
                }
                if (Input.GetKeyDown(KeyCode.Keypad4) || Input.GetKeyDown(KeyCode.Alpha4)) {
                    keyToggleButton(GroupType.Cost, CostButtons, 3);
                }
                if (Input.GetKeyDown(KeyCode.Keypad5) || Input.GetKeyDown(KeyCode.Alpha5)) {
                    keyToggleButton(GroupType.Cost, CostButtons, 4);
                }
                if (Input.GetKeyDown(KeyCode.Keypad6) || Input.GetKeyDown(KeyCode.Alpha6)) {
                    keyToggleButton(GroupType.Cost, CostButtons, 5);
                }
                if (Input.GetKeyDown(KeyCode.M)) {
                    keyToggleButton(GroupType.Type, TypeButtons, 0);
                }
                if (Input.GetKeyDown(KeyCode.S)) {
                    keyToggleButton(GroupType.Type, TypeButtons, 1);
                }
                if (Input.GetKeyDown(KeyCode.E)) {
                    keyToggleButton(GroupType.Type, TypeButtons, 2);
                }
                if (Input.GetKeyDown(KeyCode.A)) {
                    keyToggleButton(GroupType.Type, TypeButtons, 3);
                }
                if (Input.GetKeyDown(KeyCode.C)) {
                    keyToggleButton(GroupType.Rarity, RarityButtons, 0);
                }
                if (Input.GetKeyDown(KeyCode.U)) {
                    keyToggleButton(GroupType.Rarity, RarityButtons, 1);
                }
                if (Input.GetKeyDown(KeyCode.L)) {
                    // Only the toggle visible in the current mode answers its key, matching which
                    // of the two InitButtons showed.
                    if (filterUnownedCards != null && filterUnownedCards.gameObject.activeSelf) {
                        filterUnownedCards.isOn = !filterUnownedCards.isOn;
                    }
                }
                if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0)) {
                    if (filterZero != null && filterZero.gameObject.activeSelf) {
                        filterZero.isOn = !filterZero.isOn;
                    }
                }
                if (Input.GetKeyDown(KeyCode.W) && filterWild != null) {
                    filterWild.isOn = !filterWild.isOn;
                }
            }

            if (InputController.IsShiftModifier && !InputController.IsControlModifier && !InputController.IsAltModifier && !searchFocused) {
                if (Input.GetKeyDown(KeyCode.R)) {
                    keyToggleButton(GroupType.Rarity, RarityButtons, 2);
                }
                if (Input.GetKeyDown(KeyCode.M)) {
                    keyToggleButton(GroupType.Rarity, RarityButtons, 4);
                }
                if (Input.GetKeyDown(KeyCode.C) && filterCrafting != null) {
                    filterCrafting.isOn = !filterCrafting.isOn;
                }
            }
            if (InputController.IsControlModifier && Input.GetKeyDown(KeyCode.F)) {
                if (SearchFilter != null) {
                    SearchFilter.Instance.Select();
                    SearchFilter.Instance.ActivateInputField();
                }
            }
        }
    }

    /// <summary>
    /// The card text cache is static and so shared by all instances; it is emptied under a lock on
    /// the dictionary itself.
    /// </summary>
    public void OnDestroy() {
        lock (cachedCardText) {
            cachedCardText.Clear();
        }
    }

    /// <summary>
    /// Returns true when the search field reports it was canceled, telling the caller that this
    /// Escape press was used by the search field.
    /// </summary>
    public bool TryEscape() {
        if (!ModalStates.Instance.IsSelectionDisabled()) {
            bool searchCanceled = false;
            if (SearchFilter != null) {
                searchCanceled = SearchFilter.Instance.wasCanceled;
            }
            if (searchCanceled) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Compares every toggle in the list except the given one and any null slots; an empty list
    /// counts as all matching.
    /// </summary>
    private bool isAllOn(Toggle toggle, Toggle[] toggleList, bool state) {
        foreach (Toggle button in toggleList) {
            if (button != null && button != toggle && button.isOn != state) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Raises IgnoreToggle while it sets each toggle, so the listeners on those toggles return at
    /// once instead of re-running group logic and the filter callback per toggle; finally restores
    /// the count even on an exception.
    /// </summary>
    private void setAll(Toggle toggle, bool toggleState, Toggle[] toggleList, bool otherState) {
        try {
            IgnoreToggle++;

            toggle.isOn = toggleState;

            foreach (Toggle button in toggleList) {
                if (button != null && button != toggle) {
                    button.isOn = otherState;
                }
            }
        }
        finally {
            IgnoreToggle--;
        }
    }

    /// <summary>
    /// Recording the click here also resets double-press tracking, so a single toggle followed by a
    /// group toggle is not read as a double press.
    /// </summary>
    private void onSingleToggle(Toggle toggle, ToggleFilterFunc del) {
        if (IgnoreToggle > 0) {
            return;
        }

        // Remove focus
        if (EventSystem.current.currentSelectedGameObject == toggle.gameObject) {
            EventSystem.current.SetSelectedGameObject(null);
        }

        lastClick = Time.time;
        lastClickedToggle = toggle;

        del();
    }

    private void onSearchFilterValueChanged(ToggleFilterFunc del) {
        if (IgnoreToggle > 0) {
            return;
        }

        del();
    }

    /// <summary>
    /// Runs after Unity has already flipped the toggle. The group moves to the end of orderedGroups
    /// so it is the last to collapse. A second press on the same toggle within the double-press
    /// time turns on only that toggle.
    /// </summary>
    private void onGroupToggle(GroupType groupType, Toggle toggle, ToggleFilterFunc del, params Toggle[] toggleList) {
        if (IgnoreToggle > 0) {
            return;
        }

        // Remove focus
        if (EventSystem.current.currentSelectedGameObject == toggle.gameObject) {
            EventSystem.current.SetSelectedGameObject(null);
        }

        orderedGroups.Remove(groupType);
        orderedGroups.Add(groupType);

        if (lastClickedToggle == toggle && Time.time - lastClick < InputNormalizer.DoublePressTimeSensitivity) {
            setAll(toggle, true, toggleList, false);
        } else {
            lastClick = Time.time;
            lastClickedToggle = toggle;

            // A group is never left with every toggle off. Example with four rarities all on:
            // turning Common off while the other three are on flips the group to only Common;
            // turning Common off again while the rest are off turns all four back on.
            if (!toggle.isOn && isAllOn(toggle, toggleList, true))
                setAll(toggle, true, toggleList, false);
            else if (!toggle.isOn && isAllOn(toggle, toggleList, false))
                setAll(toggle, true, toggleList, true);
        }

        // The group is drawn as filtered whenever any toggle other than the clicked one is off.
        updateGroupName(groupType, !isAllOn(toggle, toggleList, true));

        del();
    }

    /// <summary>
    /// Filtered groups get the filtered normal color and an underlined label; the underline bit is
    /// added or cleared alone so other font styles stay as they are.
    /// </summary>
    private void updateGroupName(GroupType groupType, bool filtered) {
        GroupInfo info = groupInfos[groupType];
        ColorBlock colors = info.GroupButton.colors;
        colors.normalColor = filtered ? GroupNameColorFiltered : GroupNameColorUnfiltered;
        info.GroupButton.colors = colors;
        var label = info.GroupButton.GetComponentInChildren<TextMeshProUGUI>();
        if (XDebug.Verify(label != null)) {
            if (filtered) {
                label.fontStyle |= FontStyles.Underline;
            } else {
                label.fontStyle &= ~FontStyles.Underline;
            }
        }
    }

    private UnityAction<bool> toggleCompactStoredOnValueChanged;
    private ToggleFilterFunc toggleFunc;
    private int ignoreToggle = 0;
    private float lastClick = 0;
    private Toggle lastClickedToggle;
    /// <summary>
    /// Unowned toggle state saved when crafting mode forces that toggle on, put back when crafting
    /// is turned off.
    /// </summary>
    private bool showUnowned = false;
    private bool initialized = false;
    private bool setPanelInitialized = false;
    private XScrollList setPanelScrollList;
    private Coroutine updateExpandedGroupsCoroutine;
    /// <summary>
    /// Sets the player wants shown; in ApplyFilter a card whose set is not in here is rejected, so
    /// an empty set hides every card.
    /// </summary>
    public HashSet<CardSet> FilterSet = new HashSet<CardSet>();

    /// <summary>
    /// Static and therefore shared across instances; cleared in OnDestroy.
    /// </summary>
    internal static Dictionary<GUID, string> cachedCardText = new Dictionary<GUID, string>();

    /// <summary>
    /// Re-runs the callback given to InitButtons; nothing happens before InitButtons has been
    /// called.
    /// </summary>
    public void Apply() {
        toggleFunc?.Invoke();
    }

    /// <summary>
    /// Builds the flags from toggles one bit at a time; the unowned and zero toggles only add a bit
    /// while their object is active, so a hidden toggle left on has no effect.
    /// </summary>
    private EditorFilterFlags getFlags() {
        EditorFilterFlags flags = 0;

        if (this.filterUnownedCards != null && this.filterUnownedCards.gameObject.activeSelf && this.filterUnownedCards.isOn)
            flags |= EditorFilterFlags.ShowUnowned;
        if (this.filterZero != null && this.filterZero.gameObject.activeSelf && this.filterZero.isOn)
            flags |= EditorFilterFlags.HideZero;
        if (isToggleButtonOn(GemButtons, 0))
            flags |= EditorFilterFlags.ShowMana0;
        if (isToggleButtonOn(GemButtons, 1))
            flags |= EditorFilterFlags.ShowMana1;
        if (isToggleButtonOn(GemButtons, 2))
            flags |= EditorFilterFlags.ShowMana2;
        if (isToggleButtonOn(GemButtons, 3))
            flags |= EditorFilterFlags.ShowMana3;
        if (isToggleButtonOn(GemButtons, 4))
            flags |= EditorFilterFlags.ShowMana4;
        if (isToggleButtonOn(GemButtons, 5))
            flags |= EditorFilterFlags.ShowMana5;
        if (isToggleButtonOn(TypeButtons, 0))
            flags |= EditorFilterFlags.ShowCreatures;
        if (isToggleButtonOn(TypeButtons, 1))
            flags |= EditorFilterFlags.ShowSpells;
        if (isToggleButtonOn(TypeButtons, 2))
            flags |= EditorFilterFlags.ShowLaneEnchantments;
        if (isToggleButtonOn(TypeButtons, 3))
            flags |= EditorFilterFlags.ShowArtifacts;
        if (isToggleButtonOn(RarityButtons, 0))
            flags |= EditorFilterFlags.ShowCommons;
        if (isToggleButtonOn(RarityButtons, 1))
            flags |= EditorFilterFlags.ShowUncommons;
        if (isToggleButtonOn(RarityButtons, 2))
            flags |= EditorFilterFlags.ShowRares;
        if (isToggleButtonOn(RarityButtons, 3))
            flags |= EditorFilterFlags.ShowMythics;
        if (isToggleButtonOn(CostButtons, 0))
            flags |= EditorFilterFlags.ShowCost1;
        if (isToggleButtonOn(CostButtons, 1))
            flags |= EditorFilterFlags.ShowCost2;
        if (isToggleButtonOn(CostButtons, 2))
            flags |= EditorFilterFlags.ShowCost3;
        if (isToggleButtonOn(CostButtons, 3))
            flags |= EditorFilterFlags.ShowCost4;
        if (isToggleButtonOn(CostButtons, 4))
            flags |= EditorFilterFlags.ShowCost5;
        if (isToggleButtonOn(CostButtons, 5))
            flags |= EditorFilterFlags.ShowCost6Plus;
        if (this.filterCrafting != null && filterCrafting.isOn)
            flags |= EditorFilterFlags.ShowCraftingMake;
        if (this.filterWild != null && this.filterWild.isOn)
            flags |= EditorFilterFlags.ShowWild;

        return flags;
    }

    /// <summary>
    /// Snapshot for filtering: FilterSet is copied into a new HashSet so later set clicks don't
    /// change a filter already handed out. SearchFilter must be assigned here, since it is
    /// dereferenced without a check.
    /// </summary>
    public FilterInfo GetFilterInfo() {
        return new FilterInfo {
            FilterFlags = getFlags(),
            FilterSet = new HashSet<CardSet>(FilterSet),
            SearchString = FilterInfo.Parse(SearchFilter.Instance.text),
            dbgSearchString = SearchFilter.Instance.text,
            Essence = GlobalSingleton<ClientController>.Instance.Essence,
        };
    }

    /// <summary>
    /// Turns card text with markup escapes into plain searchable text. The three symbol sequences
    /// are replaced before the bare markers are stripped; the other order would break them apart
    /// first. Newlines and non-breaking spaces become plain spaces so words split on spaces.
    /// </summary>
    internal static string formSearchableString(StringBuilder strb) {
        strb.Replace("\\2\u001A\\0", "#");
        strb.Replace("\\2\u0001\\0", "@");
        strb.Replace("\\2\u000F\\0", "$");
        strb.Replace("\\0", "");
        strb.Replace("\\1", "");
        strb.Replace("\\2", "");
        strb.Replace("\n", " ");
        strb.Replace("\u00A0", " ");
        return strb.ToString();
    }

    /// <summary>
    /// Tests one card and, if it passes, adds to result. Each check can only clear pass, so the
    /// order matters only for cost: later checks start with pass &amp;&amp; and are skipped once
    /// the card has failed.
    /// </summary>
    public static void ApplyFilter(EditorCardInfo info, FilterInfo filter, CardFilterResult result) {
        if (info == null || result == null) {
            return;
        }
        // Hidden cards are skipped entirely: they are neither matched nor counted toward
        // completion.
        CardData data = CardDatabase.Instance.GetCardData(info.cardguid, "ApplyFilter");

        if (data.Hide) {
            return;
        }

        bool pass = true;

        bool isWild = data.type == CardType.Wild;

        bool showUnowned = (filter.FilterFlags & EditorFilterFlags.ShowUnowned) != 0;

        bool showUneditable = (filter.FilterFlags & EditorFilterFlags.ShowCraftingMake) != 0;
        // Crafting mode keeps only non-wild cards below their rarity's deck maximum; the other
        // mode keeps only those above it. Example with a maximum of 3: counts 0 to 2 pass crafting
        // mode, a count of 4 passes the other.
        if (showUneditable) {
            if (!isWild && info.Count >= GameDatabase.GetMaxCountInDeckByRarity(data.rarity)) {
                pass = false;
            }
        }
        else if ((filter.FilterFlags & EditorFilterFlags.ShowCraftingUnmake) != 0) {
            if (!isWild && info.Count <= GameDatabase.GetMaxCountInDeckByRarity(data.rarity)) {
                pass = false;
            }
        }

        // Filter wild cards.
        if (isWild) {
            if ((filter.FilterFlags & EditorFilterFlags.ShowWild) == 0) {
                pass = false;
            }
            else if (info.Count <= 0) {
                pass = false;
            }
        }

        // current filter sets
        if (filter.FilterSet != null && !filter.FilterSet.Contains(data.set)) {
            pass = false;
        }

        // mana filters
        if (BitMath.CountSetBits((uint)filter.FilterFlags & 126u) == 1) {
            if ((filter.FilterFlags & EditorFilterFlags.ShowMana0) != 0 && data.GetCost(ManaType.Blue) <= 0 && data.burn != ManaType.Blue) {
                pass = false;
            }
            else if ((filter.FilterFlags & EditorFilterFlags.ShowMana1) != 0 && data.GetCost(ManaType.Yellow) <= 0 && data.burn != ManaType.Yellow) {
                pass = false;
            }
            else if ((filter.FilterFlags & EditorFilterFlags.ShowMana2) != 0 && data.GetCost(ManaType.Red) <= 0 && data.burn != ManaType.Red) {
                pass = false;
            }
            else if ((filter.FilterFlags & EditorFilterFlags.ShowMana3) != 0 && data.GetCost(ManaType.Green) <= 0 && data.burn != ManaType.Green) {
                pass = false;
            }
            else if ((filter.FilterFlags & EditorFilterFlags.ShowMana4) != 0 && data.GetCost(ManaType.Orange) <= 0 && data.burn != ManaType.Orange) {
                pass = false;
            }
            else if ((filter.FilterFlags & EditorFilterFlags.ShowMana5) != 0 && data.GetCost(ManaType.Purple) <= 0 && data.burn != ManaType.Purple) {
                pass = false;
            }
        }
        else {
            // Otherwise every mana the card uses must have its flag on. Example: a card costing
            // blue and red passes only if ShowMana0 and ShowMana2 are both set.
            if (!(data.GetCost(ManaType.Blue) <= 0 && data.burn != ManaType.Blue)) {
                if ((filter.FilterFlags & EditorFilterFlags.ShowMana0) == 0) {
                    pass = false;
                }
            }
            if (!(data.GetCost(ManaType.Yellow) <= 0 && data.burn != ManaType.Yellow)) {
                if ((filter.FilterFlags & EditorFilterFlags.ShowMana1) == 0) {
                    pass = false;
                }
            }
            if (!(data.GetCost(ManaType.Red) <= 0 && data.burn != ManaType.Red)) {
                if ((filter.FilterFlags & EditorFilterFlags.ShowMana2) == 0) {
                    pass = false;
                }
            }
            if (!(data.GetCost(ManaType.Green) <= 0 && data.burn != ManaType.Green)) {
                if ((filter.FilterFlags & EditorFilterFlags.ShowMana3) == 0) {
                    pass = false;
                }
            }
            if (!(data.GetCost(ManaType.Orange) <= 0 && data.burn != ManaType.Orange)) {
                if ((filter.FilterFlags & EditorFilterFlags.ShowMana4) == 0) {
                    pass = false;
                }
            }
            if (!(data.GetCost(ManaType.Purple) <= 0 && data.burn != ManaType.Purple)) {
                if ((filter.FilterFlags & EditorFilterFlags.ShowMana5) == 0) {
                    pass = false;
                }
            }
        }
        // card type filter
        if (data.type == CardType.Path || data.type == CardType.Power) {
            if ((filter.FilterFlags & EditorFilterFlags.ShowPathsAndPowers) == 0) {
                pass = false;
            }
        }
        if (data.type == CardType.Creature && (filter.FilterFlags & EditorFilterFlags.ShowCreatures) == 0) {
            pass = false;
        }

        if (data.type == CardType.Spell && (filter.FilterFlags & EditorFilterFlags.ShowSpells) == 0) {
            pass = false;
        }
        if (data.type == CardType.LaneEnchantment && (filter.FilterFlags & EditorFilterFlags.ShowLaneEnchantments) == 0) {
            pass = false;
        }
        if (data.type == CardType.Artifact && (filter.FilterFlags & EditorFilterFlags.ShowArtifacts) == 0) {
            pass = false;
        }
        // filter zero remaining
        if (pass && (filter.FilterFlags & EditorFilterFlags.HideZero) != 0 && info.CountInCollection <= info.CountInDeck) {
            pass = false;
        }
        // rarity filter
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCommons) == 0 && data.rarity == CardRarity.Common) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowUncommons) == 0 && data.rarity == CardRarity.Uncommon) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowRares) == 0 && data.rarity == CardRarity.Rare) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowMythics) == 0 && data.rarity == CardRarity.Epic) {
            pass = false;
        }
        // cost filter
        int cost = data.ConvertedManaCost;
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCost1) == 0 && cost == 1) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCost2) == 0 && cost == 2) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCost3) == 0 && cost == 3) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCost4) == 0 && cost == 4) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCost5) == 0 && cost == 5) {
            pass = false;
        }
        if (pass && (filter.FilterFlags & EditorFilterFlags.ShowCost6Plus) == 0 && cost >= 6) {
            pass = false;
        }
        // text filter
        if (pass && filter.SearchString != null) {
            // The search is run last and only for cards that passed every other check; its result
            // replaces pass.
            pass = filter.Eval(info);
        }
        // hooray we pass
        if (pass) {
            // Every passing card counts toward completion even when it is left out of
            // MatchingCards because it is unowned; owned copies are capped at the rarity maximum,
            // so 5 held of a maximum of 3 adds 3 and 3.
            uint maxCount = GameDatabase.GetMaxCountInDeckByRarity(info.Data.rarity);

            if (info.isOwned || showUnowned || showUneditable) {
                result.MatchingCards.Add(info);
            }
            result.ForCompletionOwned += Math.Min(info.Count, maxCount);
            result.ForCompletionTotal += maxCount;
        }
    }

    /////////////////////////////////////////////////////////////////////////////////////

    public void UpdateCounts(CardFilterResult results, Func<GUID, EditorCardInfo> getCardInfo) {
        if (results == null || getCardInfo == null) {
            return;
        }
        uint finalCountedCards = 0;
        foreach (EditorCardInfo info in results.MatchingCards) {
            EditorCardInfo canonicalInfo = getCardInfo(info.cardguid);
            if (canonicalInfo != null) {
                finalCountedCards += Math.Min(canonicalInfo.Count, GameDatabase.GetMaxCountInDeckByRarity(info.Data.rarity));
            }
        }
        if (results != null && filterCount != null) {
            this.filterCount.text = string.Format("{0}/{1}", finalCountedCards, results.ForCompletionTotal);
        }
    }

    /// <summary>
    /// Builds the set list once: the flag is set before the checks, so a missing panel or list is
    /// not looked for again, and the return value reports whether the panel can be used.
    /// </summary>
    private bool initSetPanel() {
        if (!setPanelInitialized) {
            setPanelInitialized = true;
            if (XDebug.Verify(setPanel != null)) {
                setPanelScrollList = setPanel.GetComponentInChildren<XScrollList>();
                if (XDebug.Verify(setPanelScrollList != null)) {
                    setPanelScrollList.ClearItems();
                    var setList = EnumUtil.GetValues<CardSet>();
                    foreach (var cardSet in setList) {
                        // Hide the test card set.
                        if (cardSet != CardSet.Test) {
                            var item = setPanelScrollList.AddItem(CardSetData.GetSetStringKey(cardSet), (int)cardSet, true) as XScrollListToggleItem;
                            if (XDebug.Verify(item != null)) {
                                // Each item starts ticked to match FilterSet at build time.
                                item.Toggled = FilterSet.Contains(cardSet);
                            }
                        }
                    }
                    setPanelScrollList.OnClick = onClickSetItem;
                    // Passes the list's ScrollRect to InputNormalizer.Normalize once, when the
                    // list is built.
                    InputNormalizer.Normalize(setPanelScrollList.ScrollRect);
                }
            }
        }
        return XDebug.Verify(setPanel != null && setPanelScrollList != null);
    }

    private void onClickSetButton(UnityEngine.EventSystems.PointerEventData pointerEventData) {
        if (initSetPanel()) {
            setPanel.Toggle();
        }
    }

    /// <summary>
    /// The value of Toggle() on the item is passed as the enable flag, and the item's Value is cast
    /// back to the CardSet it was built from.
    /// </summary>
    private void onClickSetItem(XScrollListItem item) {
        var toggleItem = item as XScrollListToggleItem;
        if (XDebug.Verify(toggleItem != null)) {
            FilterCardSet((CardSet)toggleItem.Value, toggleItem.Toggle());
        }
    }

    /// <summary>
    /// Apply runs only when FilterSet really changes, so adding a set already present or removing
    /// one that is absent does not re-filter.
    /// </summary>
    private void FilterCardSet(CardSet cardSet, bool enable) {
        if (enable) {
            if (!FilterSet.Contains(cardSet)) {
                FilterSet.Add(cardSet);
                Apply();
            }
        }
        else {
            if (FilterSet.Contains(cardSet)) {
                FilterSet.Remove(cardSet);
                Apply();
            }
        }
    }

    /// <summary>
    /// Hides the set panel when a click lands outside it.
    /// </summary>
    public void OnClickAway(UnityEngine.EventSystems.PointerEventData eventData) {
        if (XDebug.Verify(setPanel != null)) {
            setPanel.Hide();
        }
    }
}
}
