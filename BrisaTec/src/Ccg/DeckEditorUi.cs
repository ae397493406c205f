/*
 * Runs the deck editor scene. It pairs a collection scroll view with a deck scroll view, picks a
 * horizontal or vertical layout, and moves cards between the two views by drag, by animated
 * right-click moves, by keyboard or by controller. Editor options arrive through a static
 * EditorSettings that ShowDeckEditor stores before the scene loads; Start builds defaults from the
 * equipped deck when none were given, and OnDestroy clears them. Every add goes through
 * canAddCardToDeck, which counts both the cards shown in the deck view and animated copies still
 * in flight, so limits hold while animations run. Leaving goes through OnBackButtonPressed, which
 * either runs a custom back action or offers a save panel whose save path validates the deck
 * first.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using Caldavo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

#endregion
// ReSharper disable once CheckNamespace
namespace BrisaTec.Ccg
{
    /// <summary>
    /// The public pointer and drag handlers take the card as an extra argument, so selection, zoom
    /// and drag state are kept on this one scene instance rather than on each card.
    /// </summary>
    public class DeckEditorUi : SceneSingleton<DeckEditorUi>
    {
        #region Inspector

        /// <summary>
        /// Stays null until showRelicSelectionPanel first creates it, which happens when a path
        /// card is clicked while relic selection is allowed.
        /// </summary>
        public RelicSelectionPanel RelicSelectionPanel { get; private set; }
        /// <summary>
        /// Only one of these two layouts is active at a time. setupLayout picks it from
        /// IsVerticalDeckEditor and searches it for the histogram, both views and the histogram
        /// toggle.
        /// </summary>
        public GameObject HorizontalEditorLayout;
        public GameObject VerticalEditorLayout;

        /// <summary>
        /// The H/V pair is chosen by each view's own IsVertical flag in setupLayout, not by the
        /// editor layout. isEnabled then reads the CanvasGroup on the chosen panels to decide
        /// whether Update handles input at all.
        /// </summary>
        public GameObject  collectionPanelH;
        public GameObject  collectionPanelV;
        public GameObject  deckPanelH;
        public GameObject  deckPanelV;

        public DraftPicksContainerResizer histogramToggleH;
        public DraftPicksContainerResizer histogramToggleV;

        /// <summary>
        /// Chosen by DeckUi.IsVertical in setupLayout. The named tutorial panels are looked up as
        /// direct children of the chosen transform.
        /// </summary>
        public Transform tutorialsH;
        public Transform tutorialsV;
        
        public GameObject TopBarOverlay;

        /// <summary>
        /// Zoom parents a zoomed card under cardZoomTargetPath when it is a path card, and under
        /// cardZoomTarget otherwise.
        /// </summary>
        public Transform      cardZoomTarget;
        public Transform      cardZoomTargetPath;
        
        public Transform      tooltipTarget;
        public Transform      tooltipTransform;
        
        /// <summary>
        /// The save-or-discard panel shown by displayBackPanel. Start caches its CanvasGroup, and
        /// saveAndExit makes that group non-interactable while the save runs.
        /// </summary>
        public Canvas         BackPanel;

        /// <summary>
        /// showRelicSelectionPanel verifies this and the prefab before creating the panel for the
        /// first time.
        /// </summary>
        public Transform LoadInParent;
        public RelicSelectionPanel RelicSelectionPanelPrefab;

        public XButton        NameButton;

        /// <summary>
        /// In each object/button pair, Show toggles the GameObject from the matching Allow* flag
        /// and attaches the click handler only when the object is shown.
        /// </summary>
        public GameObject      EditNameButtonObject;
        public ProxyButton     EditNameButton;
        public GameObject      ExportButtonObject;
        public ProxyButton     ExportButton;
        public GameObject      ImportButtonObject;
        public ProxyButton     ImportButton;
        public GameObject      SnapshotButtonObject;
        public ProxyButton     SnapshotButton;
        public GameObject      PurchaseEssenceObject;
        public ProxyButton     PurchaseEssenceButton;

        public Transform[]              DragGuides;
        /// <summary>
        /// Start hides the art selector; OnSettingsNameButtonClicked later shows it for the current
        /// deck.
        /// </summary>
        public ArtSelectorUi            ArtSelectorUi;
        public CardInfoPanel            CardInfoPanel;
        /// <summary>
        /// Start resets its undo history. It is handed to CardInfoPanel when a card is zoomed in a
        /// player collection, and unzoom clears its card.
        /// </summary>
        public CraftingPanel            CraftingPanel;

        /// <summary>
        /// Shows transient messages. LastMarqueeMessage holds the handle of the latest one, so each
        /// new message can cancel the previous one first.
        /// </summary>
        public Marquee Marquee;

        public XButton     HelpButton;

        public Camera       RenderToTextureCamera;
        #endregion

        #region Properties

        public BaseEditorCard SelectedCard
        {
            get { return selectedCard; }
        }

        public bool KeyboardActive
        {
            get { return keyboardActivated; }
        }

        public bool TouchActive
        {
            get { return touchActivated; }
        }  

        /// <summary>
        /// True only while this class holds its own dragged card copy. IsSelectionEnabled checks
        /// the views' scroll drags separately.
        /// </summary>
        public bool IsDragging
        {
            get { return draggingCard != null; }
        }

        public bool IsZooming
        {
            get { return zoomedCard != null; }
        }

        /// <summary>
        /// Unlike the other flag properties, this one tolerates null Settings.
        /// </summary>
        public bool IsDraft
        {
            get { return Settings != null && (Settings.Flags & EditorSettings.EFlags.DraftFilter) != 0; }
        }

        /// <summary>
        /// Static so it survives the scene load started by ShowDeckEditor. OnDestroy resets it to
        /// null, so opening the scene without ShowDeckEditor falls back to the defaults built in
        /// Start.
        /// </summary>
        public static EditorSettings Settings
        {
            get { return s_settings; }
            set { s_settings = value; }
        }

        public HashSet<GUID> Relics
        {
            get { return s_settings.Relics; }
        }

        public CardList Collection
        {
            get { return s_settings.Collection; }
        }

        /// <summary>
        /// The model being edited. Both views, the histogram and the save path read and write this
        /// object, and the views are refreshed to mirror it after each change.
        /// </summary>
        public Deck Deck
        {
            get { return s_settings.Deck; }
        }

        public GameObject CollectionPanel { get; private set; }
        public DeckEditorCollectionUi CollectionUi { get; private set; }

        public GameObject DeckPanel { get; private set; }
        public DeckEditorDeckUi DeckUi { get; private set; }

        public CardHistogram Histogram { get; private set; }
        public DraftPicksContainerResizer HistogramToggle { get; private set; }

        public Transform Tutorials { get; private set; }
        public LerpToggleCanvasGroup TopPanelTutorial { get; private set; }
        public LerpToggleCanvasGroup BottomPanelTutorial { get; private set; }
        public LerpToggleCanvasGroup CardletButtonTutorial { get; private set; }
        public LerpToggleCanvasGroup FilterButtonTutorial { get; private set; }
        public LerpToggleCanvasGroup RenameDeckTutorial { get; private set; }
        public LerpToggleCanvasGroup HistogramTutorial { get; private set; }
        public LerpToggleCanvasGroup PageTutorial { get; private set; }
        
        public string Title
        {
            get { return s_settings.Title; }
        }

        public uint MinDeckSize
        {
            get { return s_settings.MinDeckSize; }
        }

        /// <summary>
        /// Either flag blocks naming. With Flags = Readonly alone this returns false even though
        /// DisallowDeckNaming is clear.
        /// </summary>
        public bool AllowDeckNaming
        {
            get
            {
                return (s_settings.Flags & (EditorSettings.EFlags.DisallowDeckNaming |
                                            EditorSettings.EFlags.Readonly)) == 0;
            }
        }

        public bool AllowRelicSelection
        {
            get
            {
                return (s_settings.Flags & (EditorSettings.EFlags.DisallowRelicSelection |
                                            EditorSettings.EFlags.Readonly)) == 0;
            }
        }

        public bool AllowDeckEditing
        {
            get { return (s_settings.Flags & EditorSettings.EFlags.Readonly) == 0; }
        }

        /// <summary>
        /// Import is blocked by Readonly as well as DisallowImport, but AllowDeckExport below
        /// ignores Readonly, so a read-only deck can still be exported.
        /// </summary>
        public bool AllowDeckImport
        {
            get
            {
                return (s_settings.Flags & (EditorSettings.EFlags.DisallowImport | EditorSettings.EFlags.Readonly)) ==
                       0;
            }
        }

        public bool AllowDeckExport
        {
            get { return (s_settings.Flags & EditorSettings.EFlags.DisallowExport) == 0; }
        }

        public bool DraftFilter
        {
            get { return (s_settings.Flags & EditorSettings.EFlags.DraftFilter) != 0; }
        }

        public bool SkipDeckValidation
        {
            get { return (s_settings.Flags & EditorSettings.EFlags.SkipDeckValidation) != 0; }
        }

        /// <summary>
        /// When a back action is set, OnBackButtonPressed calls it instead of showing the save
        /// panel, and SetModified leaves the back button tooltip unchanged.
        /// </summary>
        public bool HasBackAction
        {
            get { return s_settings.BackAction != null; }
        }

        public void BackAction()
        {
            if (s_settings.BackAction != null)
            {
                s_settings.BackAction(this);                
            }
        }

        public bool IsPlayerCollection
        {
            get { return (s_settings.Flags & EditorSettings.EFlags.PlayerCollection) != 0; }
        }

        #endregion

        #region Limbo

        /// <summary>
        /// The settings must be stored before LoadScene, because the new scene's Start reads them
        /// and only builds defaults when they are null.
        /// </summary>
        public static void ShowDeckEditor(EditorSettings settings)
        {
            Settings = settings;
            ClientController.Instance.LoadScene("DeckEditor");
        }
        #endregion

        #region MonoBehaviour
        /// <summary>
        /// The order matters. Settings are defaulted before Show because setupLayout,
        /// IsVerticalDeckEditor and the Allow* properties all read s_settings. CollectionUi only
        /// exists after Show has run setupLayout, so ResetFilter must come after Show.
        /// </summary>
        private void Start()
        {
            ClientController.ApplicationInitialize();

            canvas = GetComponentInParent<Canvas>();
            if (XDebug.Verify(BackPanel != null))
            {
                backPanelCanvasGroup = BackPanel.GetComponent<CanvasGroup>();
            }

            if (XDebug.Verify(ArtSelectorUi != null))
            {
                ArtSelectorUi.Hide();
            }

            hasBeenModified = false;

            // Opened without ShowDeckEditor: the settings start from their defaults, and if a deck
            // is equipped it is looked up by its Dbid and cloned with that same Dbid as the deck
            // to edit.
            if (s_settings == null)
            {
                var settings = new EditorSettings();
                settings.ResetToDefault();

                if (ClientController.Instance.EquippedDigest != null)
                {
                    var deck = ClientController.Instance.GetDeck(ClientController.Instance.EquippedDigest.Dbid);
                    if (XDebug.Verify(deck != null))
                    {
                        settings.Deck = deck.Clone(deck.Dbid);
                    }
                }

                Settings = settings;
            }

            Show();
            CollectionUi.ResetFilter();

            SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();
            if (CraftingPanel != null)
            {
                CraftingPanel.ResetUndo();
            }

            if (XDebug.Verify(HelpButton != null))
            {
                HelpButton.SetClickAction(OnHelpClicked);
            }

            // Starts the safe-area pass, which waits one frame before applying margins to the
            // histogram.
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());
        }

        /// <summary>
        /// Here horz names the layout that will be active, not necessarily the horizontal one. In
        /// vertical mode the two variables are swapped, so the vertical layout is enabled and
        /// searched. Components are found with includeInactive set, so children that are still
        /// hidden are found too.
        /// </summary>
        private void setupLayout()
        {
            GameObject horz = HorizontalEditorLayout;
            GameObject vert = VerticalEditorLayout;
            if (IsVerticalDeckEditor)
            {
                horz = VerticalEditorLayout;
                vert = HorizontalEditorLayout;
            }

            if (XDebug.Verify(horz != null && vert != null))
            {
                horz.SetActive(true);
                vert.SetActive(false);

                Histogram = horz.GetComponentInChildren<CardHistogram>(true);
                XDebug.Verify(Histogram != null);

                CollectionUi = horz.GetComponentInChildren<DeckEditorCollectionUi>(true);
                if (XDebug.Verify(CollectionUi != null))
                {
                    CollectionPanel = CollectionUi.IsVertical ? collectionPanelV : collectionPanelH;
                }

                DeckUi = horz.GetComponentInChildren<DeckEditorDeckUi>(true);
                if (XDebug.Verify(DeckUi != null))
                {
                    DeckPanel = DeckUi.IsVertical ? deckPanelV : deckPanelH;
                }

                HistogramToggle = horz.GetComponentInChildren<DraftPicksContainerResizer>(true);
                XDebug.Verify(HistogramToggle != null);

                // The tutorial root follows the deck view's orientation, not the collection
                // view's.
                Tutorials = DeckUi.IsVertical ? tutorialsV : tutorialsH;
                if (XDebug.Verify(Tutorials != null))
                {
                    TopPanelTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "TopPanelTutorial", true);
                    BottomPanelTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "BottomPanelTutorial", true);
                    // The cardlet tutorial is optional. A missing child returns null without a
                    // verification failure, and DoShowTutorial then skips that stage.
                    CardletButtonTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "CardletButtonTutorial",
                        false);
                    FilterButtonTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "FilterPanelTutorial", true);
                    RenameDeckTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "RenameDeckTutorial", true);
                    HistogramTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "HistogramTutorial", true);
                    PageTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "PageTutorial", true);
                }
            }
        }

        /// <summary>
        /// Returns null when the parent is null, when no direct child has the given name, or when
        /// that child lacks a T component. A missing child is reported through Verify only when
        /// required is true.
        /// </summary>
        private T findTutorial<T>(Transform tutorialsParent, string name, bool required = true)
            where T : LerpToggleBase
        {
            if (tutorialsParent == null)
            {
                return null;
            }

            var transform = tutorialsParent.Find(name);
            if (transform == null)
            {
                XDebug.Verify(!required);
                return null;
            }

            var lerpBase = transform.GetComponent<T>();
            XDebug.Verify(lerpBase != null);
            return lerpBase;
        }

        #endregion

        /// <summary>
        /// Rebuilds the whole editor state. The layout is resolved first, then both views are shown
        /// and the in-flight lists are emptied. Keyboard focus starts on the collection view. After
        /// that the top-bar buttons are configured from the settings flags and the histogram is
        /// refilled from the deck.
        /// </summary>
        public void Show()
        {
            setupLayout();

            show(true);

            inFlightToDeck.Clear();
            inFlightToCollection.Clear();

            CollectionUi.Show();
            DeckUi.Show();

            // Reapplies the histogram visibility stored in the client settings to the toggle.
            EnableStats(SettingsController.GetOrCreateInstance().HistogramVisible);

            activePanel = CollectionUi;

            if (XDebug.Verify(NameButton != null))
            {
                NameButton.gameObject.SetActive(true);
                NameButton.interactable = AllowDeckNaming;
            }

            if (XDebug.Verify(EditNameButton != null && EditNameButtonObject != null))
            {
                EditNameButtonObject.SetActive(AllowDeckNaming);
                if (AllowDeckNaming)
                {
                    ProxyButton.VerifySetButtonClickHandler(EditNameButton, OnSettingsNameButtonClicked);
                }
            }

            if (XDebug.Verify(ExportButton != null && ExportButtonObject != null))
            {
                bool showExport = AllowDeckExport;
                ExportButtonObject.SetActive(showExport);
                if (showExport)
                {
                    ProxyButton.VerifySetButtonClickHandler(ExportButton, OnExportButtonClicked);
                }
            }

            if (XDebug.Verify(ImportButton != null && ImportButtonObject != null))
            {
                bool showImport = AllowDeckImport;
                ImportButtonObject.SetActive(showImport);
                if (showImport)
                {
                    ProxyButton.VerifySetButtonClickHandler(ImportButton, OnImportButtonClicked);
                }
            }

            if (XDebug.Verify(SnapshotButton != null && SnapshotButtonObject != null))
            {
                // The snapshot button is always hidden here, and its click handler is not
                // attached.
                bool showSnapshot = false;
                SnapshotButtonObject.SetActive(showSnapshot);
                if (showSnapshot)
                {
                    ProxyButton.VerifySetButtonClickHandler(SnapshotButton, OnSnapshotButtonClicked);
                }
            }

            if (XDebug.Verify(PurchaseEssenceButton != null && PurchaseEssenceObject != null))
            {
                PurchaseEssenceObject.SetActive(false);
            }

            initHistogram();

            // Opens the tutorial automatically only when the DeckEditor hint has never been set,
            // hints are enabled, and isMob is false.
            if (ClientController.Instance.SHints.Get(Hint.DeckEditor) == 0 && ClientController.Instance.IsHintsEnabled && !isMob)
            {
                OnHelpClicked();
            }

            // The vertical editor always starts the deck view in slug mode, whatever the stored
            // preference.
            if(IsVerticalDeckEditor)
            {
                DeckUi.ShowSlugs(true, true);
            }
        }

        /// <summary>
        /// In the vertical editor this switches the collection view's slug mode; in the horizontal
        /// editor it switches the deck view's. Each choice is saved in its own setting.
        /// </summary>
        public void ShowSlugs(bool value)
        {
            if(IsVerticalDeckEditor)
            {
                SettingsController.GetOrCreateInstance().EditorCollectionSlugMode = value;
                CollectionUi.ShowSlugs(value, false);
            }
            else
            {
                SettingsController.GetOrCreateInstance().EditorSlugMode = value;
                DeckUi.ShowSlugs(value, false);
            }
        }

        /// <summary>
        /// Replaces the edited deck before the full Show, so the histogram and deck view are built
        /// from the new deck. The filter reset then needs the CollectionUi that Show has just
        /// resolved.
        /// </summary>
        public void Show(Deck deck)
        {
            Settings.Deck = deck;
            Show();
            CollectionUi.ResetFilter();
        }

        public void Hide()
        {
            show(false);
        }

        /// <summary>
        /// Each call advances DeckEditorHelpStage by one through the post-increment. When the next
        /// panel is missing, showTutorialPanel hides the previous panel and returns false, and the
        /// loop moves on to the next stage. For example, with no CardletButtonTutorial, stage 2
        /// hides the bottom panel and stage 3 then shows the filter panel. The method returns true
        /// while a panel is up and false once the sequence has ended.
        /// </summary>
        private bool DoShowTutorial()
        {
            do
            {
                switch (DeckEditorHelpStage++)
                {
                    case 0:
                        if (showTutorialPanel(null, TopPanelTutorial))
                        {
                            return true;
                        }

                        break;

                    case 1:
                        if (showTutorialPanel(TopPanelTutorial, BottomPanelTutorial))
                        {
                            return true;
                        }

                        break;

                    case 2:
                        if (showTutorialPanel(BottomPanelTutorial, CardletButtonTutorial))
                        {
                            return true;
                        }

                        break;

                    case 3:
                        if (showTutorialPanel(CardletButtonTutorial, FilterButtonTutorial))
                        {
                            return true;
                        }

                        break;

                    case 4:
                        // The histogram toggle is switched on while the histogram tutorial shows,
                        // and stage 5 switches it off again when moving to the rename tutorial.
                        if (showTutorialPanel(FilterButtonTutorial, HistogramTutorial))
                        {
                            if (XDebug.Verify(Histogram != null && Histogram.Toggle != null))
                            {
                                Histogram.Toggle.IsOn = true;
                                return true;
                            }
                        }

                        break;

                    case 5:
                        if (showTutorialPanel(HistogramTutorial, RenameDeckTutorial))
                        {
                            if (XDebug.Verify(Histogram != null && Histogram.Toggle != null))
                            {
                                Histogram.Toggle.IsOn = false;
                                return true;
                            }
                        }

                        break;

                    // The final stage hides the rename panel with last set, so the whole tutorial
                    // root is deactivated once that fade ends. It also records the DeckEditor hint
                    // so the tutorial does not open by itself next time.
                    default:
                        showTutorialPanel(RenameDeckTutorial, null, true);

                        if (ClientController.Instance.SHints.Get(Hint.DeckEditor) == 0)
                        {
                            ClientController.Instance.SetHint(Hint.DeckEditor);
                        }

                        return false;
                }

            } while (true);
        }

        /// <summary>
        /// Fades out prev and fades in cur, returning false only when there is no cur. With last
        /// set, a handler is attached to prev that removes itself and deactivates the Tutorials
        /// root once prev's lerp completes, so the root is not disabled in the middle of the fade.
        /// The ContentSizeFitters are asked to lay out the width again because the panel has just
        /// been activated.
        /// </summary>
        private bool showTutorialPanel(LerpToggleBase prev, LerpToggleBase cur, bool last = false)
        {
            if (prev != null)
            {
                if (last)
                {
                    prev.ClearOnLerpComplete();
                    prev.OnLerpComplete +=
                        delegate (object o, LerpCompleteArgs s)
                        {
                            prev.ClearOnLerpComplete();
                            Tutorials.gameObject.SetActive(false);
                        };
                }

                prev.IsOn = false;
            }

            if (cur == null)
            {
                return false;
            }

            cur.gameObject.SetActive(true);
            cur.IsOn = true;
            ContentSizeFitter[] fitters = cur.GetComponentsInChildren<ContentSizeFitter>();
            foreach (ContentSizeFitter fitter in fitters)
            {
                fitter.SetLayoutHorizontal();
            }

            return true;
        }

        /// <summary>
        /// Over-inclusion means adding more copies than are owned; such cards are marked phantom.
        /// It is allowed only when DisallowOverInclude is clear and the collection's unowned-cards
        /// filter toggle is on, so it follows that filter in the UI.
        /// </summary>
        public bool AllowOverInclude
        {
            get
            {
                if ((s_settings.Flags & EditorSettings.EFlags.DisallowOverInclude) == 0
                    && XDebug.Verify(CollectionUi != null
                                         && CollectionUi.Filters != null
                                         && CollectionUi.Filters.filterUnownedCards != null))
                {
                    return CollectionUi.Filters.filterUnownedCards.isOn;
                }

                return false;
            }
        }

        /// <summary>
        /// Restarts the tutorial from stage 0. DoShowTutorial is registered as the click action of
        /// the DeckEditorTutorial modal, and it is also called once here so the first panel appears
        /// at once.
        /// </summary>
        private void OnHelpClicked()
        {
            if (Tutorials != null)
            {
                Tutorials.gameObject.SetActive(true);
                DeckEditorHelpStage = 0;
                ModalStates.Instance.Set(ModalState.DeckEditorTutorial, null, null);
                ModalStates.Instance.SetClickAction(ModalState.DeckEditorTutorial, DoShowTutorial);
                DoShowTutorial();
            }
        }

        /// <summary>
        /// Writes the stored setting only when it differs from the requested value.
        /// </summary>
        public void EnableStats(bool enabled)
        {
            if (XDebug.Verify(HistogramToggle != null))
            {
                HistogramToggle.IsOn = enabled;
                if (SettingsController.GetOrCreateInstance().HistogramVisible != enabled)
                {
                    SettingsController.GetOrCreateInstance().HistogramVisible = enabled;
                }
            }
        }

        /// <summary>
        /// Initialises the histogram with the toggle, orientation and stored visibility, then
        /// rebuilds it from every deck entry. Nothing happens when there is no deck.
        /// </summary>
        private void initHistogram()
        {
            CardHistogram histogram = Histogram;

            if (Deck != null)
            {
                if (XDebug.Verify(histogram != null))
                {
                    histogram.Init(HistogramToggle, IsVerticalDeckEditor, EnableStats,
                        SettingsController.GetOrCreateInstance().HistogramVisible);
                    histogram.Clear();
                    foreach (KeyValuePair<GUID, CardList.CardInfo> item in Deck)
                    {
                        histogram.Add(CardDatabase.Instance.GetCardData(item.Key), item.Value.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Both branches first stop any scroll movement in the two views. Showing resets the modal
        /// state, sets up the top bar with the back and escape handlers, and sets the back tooltip
        /// from hasBeenModified. Hiding disables this component and hides both views before the
        /// layout is turned off. Both branches end by clearing tooltips and enabling or disabling
        /// the views.
        /// </summary>
        private void show(bool value)
        {
            stopMovement();

            if (value)
            {
                showDeckEditorLayout(true);
                enabled = true;
                ModalStates.Instance.HardReset();
                InputNormalizer.Normalize();

                TopBar.Init(Title, false, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);
                if (XDebug.Verify(TopBar.IsInstantiated && TopBar.Instance.BackButton != null))
                {
                    TopBar.Instance.BackButton.Tooltip = hasBeenModified ? "SaveOrCancelTooltip" : "Cancel";
                }

                if (XDebug.Verify(TopBarOverlay != null))
                {
                    TopBarOverlay.SetActive(true);
                }
            }
            else
            {
                enabled = false;
                CollectionUi.Hide();
                DeckUi.Hide();
                if (XDebug.Verify(TopBarOverlay != null))
                {
                    TopBarOverlay.SetActive(false);
                }

                showDeckEditorLayout(false);
            }

            TooltipManager<UITooltip>.Clear();
            Enable(value);
        }

        public void Enable(bool value)
        {
            CollectionUi.Enable(value);
            DeckUi.Enable(value);
        }

        /// <summary>
        /// ForceVerticalEditor is checked first, so it wins when both force flags are set. With
        /// neither flag set, the client's VerticalDeckEditor setting decides.
        /// </summary>
        public bool IsVerticalDeckEditor
        {
            get
            {
                if (XDebug.Verify(s_settings != null))
                {
                    if ((s_settings.Flags & EditorSettings.EFlags.ForceVerticalEditor) != 0)
                    {
                        return true;
                    }

                    if ((s_settings.Flags & EditorSettings.EFlags.ForceHorizontalEditor) != 0)
                    {
                        return false;
                    }
                }

                return ClientController.Instance.VerticalDeckEditor;
            }
        }

        /// <summary>
        /// True only when both resolved panels carry an interactable CanvasGroup. Update ignores
        /// mouse, keyboard and touch while either panel is missing, lacks a CanvasGroup or is
        /// non-interactable.
        /// </summary>
        private bool isEnabled
        {
            get
            {
                GameObject collectionUi = CollectionPanel;
                GameObject deckUi = DeckPanel;

                if (!XDebug.Verify(collectionUi != null && deckUi != null))
                {
                    return false;
                }

                CanvasGroup canvasGroup = collectionUi.GetComponent<CanvasGroup>();
                if (!XDebug.Verify(canvasGroup != null)
                    || !canvasGroup.interactable)
                {
                    return false;
                }

                canvasGroup = deckUi.GetComponent<CanvasGroup>();
                if (!XDebug.Verify(canvasGroup != null)
                    || !canvasGroup.interactable)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The back button tooltip switches to the save prompt only when no custom back action is
        /// set; a custom back action bypasses the save panel.
        /// </summary>
        public void SetModified()
        {
            hasBeenModified = true;
            if (XDebug.Verify(TopBar.IsInstantiated && TopBar.Instance.BackButton != null))
            {
                if (s_settings.BackAction == null)
                {
                    TopBar.Instance.BackButton.Tooltip = "SaveOrCancelTooltip";
                }
            }
        }

        /// <summary>
        /// Applies each modifier GUID to the deck, then refreshes the deck view's count and cards
        /// and marks the deck as modified.
        /// </summary>
        public void SetPlayerModifiers(List<GUID> cardguids)
        {
            foreach (GUID cg in cardguids)
            {
                Deck.SetPlayerModifier(cg);
            }

            DeckUi.UpdateCardCount();
            DeckUi.RefreshCards();
            SetModified();
        }

        /// <summary>
        /// Falls back to 1 when no parent Canvas was found in Start.
        /// </summary>
        public float GetCanvasScaleFactor()
        {
            return canvas != null ? canvas.scaleFactor : 1.0f;
        }

        /// <summary>
        /// A touch sets touchActivated, which stops hover selection in OnPointerEnter until
        /// handleMouseInput sees the mouse move again.
        /// </summary>
        private void Update()
        {
            if (Application.isFocused && isEnabled)
            {
                handleMouseInput();
                handleKeyboardInput();
                if (Input.touchCount > 0)
                {
                    touchActivated = true;
                }
            }
        }

        /// <summary>
        /// The direction follows the view that holds the card: a collection card is added to the
        /// deck and a deck card is removed from it. multiAdd moves the whole stack instead of one
        /// copy. The deck is marked modified only when the move actually started.
        /// </summary>
        private void doAddOrRemoveCard(BaseEditorCard baseCard, bool multiAdd = false)
        {
            if (!AllowDeckEditing)
            {
                return;
            }

            EditorCard card = baseCard as EditorCard;
            if (card != null)
            {
                card.DisableInteractableHighlight();
                CardScrollUi ui = getScrollUi(card);
                if (!XDebug.Verify(ui != null))
                {
                    return;
                }

                if (ui == CollectionUi)
                {
                    if (rightClickAddCardToDeck(card, multiAdd))
                    {
                        SetModified();
                    }
                }
                else if (ui == DeckUi)
                {
                    if (rightClickRemoveCardFromDeck(card, multiAdd))
                    {
                        SetModified();
                    }
                }
            }
        }

        /// <summary>
        /// Finds the card with the same GUID in the other view and scrolls to it only when it is
        /// not already fully visible.
        /// </summary>
        private void showCardInOtherView(BaseEditorCard baseCard)
        {
            EditorCard card = baseCard as EditorCard;
            if (card == null)
            {
                return;
            }

            CardScrollUi ui = getScrollUi(card) == CollectionUi
                ? DeckUi
                : CollectionUi;

            BaseEditorCard foundCard = ui.FindCard(card.Guid);
            if (foundCard != null && !ui.IsFullyInView(foundCard))
            {
                ui.ScrollToTarget(foundCard, false);
            }
        }

        /// <summary>
        /// Scrolling the wheel down while a card is zoomed unzooms it, unless the gallery modal is
        /// open. Otherwise any mouse movement leaves keyboard and touch mode. A vertical panel
        /// scrolls one cell per wheel step: the normalized position is turned into pixels, moved by
        /// CellHeight, normalized again and clamped. For example, with height 1000, position 0.5
        /// and cell 200, a wheel-down gives 0.3 and a wheel-up gives 0.7. In a horizontal panel, a
        /// wheel-up zooms the selected idle card.
        /// </summary>
        private void handleMouseInput()
        {
            float scrollDelta = Input.GetAxis("Mouse ScrollWheel");

            if (scrollDelta < 0.0f && (zoomedCard != null) && !ModalStates.Instance.IsActive(ModalState.Gallery))
            {
                Unzoom();
            }
            else if (IsSelectionEnabled())
            {
                if (Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0)
                {
                    keyboardActivated = false;
                    touchActivated = false;
                }

                if (activePanel.IsVertical)
                {
                    if (activePanel.DenormalizedHeight > 0.0f)
                    {
                        if (scrollDelta < 0.0f)
                        {
                            float pos = activePanel.VerticalNormalizedPosition *
                                        activePanel.DenormalizedHeight -
                                        activePanel.CellHeight;
                            activePanel.ScrollToTarget(
                                XMath.Max(0.0f, pos / activePanel.DenormalizedHeight),
                                false);
                        }
                        else if (scrollDelta > 0.0f)
                        {
                            float pos = activePanel.VerticalNormalizedPosition *
                                        activePanel.DenormalizedHeight +
                                        activePanel.CellHeight;
                            activePanel.ScrollToTarget(
                                XMath.Min(1.0f, pos / activePanel.DenormalizedHeight),
                                false);
                        }
                    }
                }
                else
                {
                    if (scrollDelta > 0.0f && selectedCard != null && selectedCard.IsIdle && zoomedCard == null)
                    {
                        Zoom(selectedCard);
                    }
                }
            }
        }

        /// <summary>
        /// Sets keyboard mode so a mouse hovering over another card does not take the selection,
        /// then selects the card and scrolls its container to it if it is partly hidden.
        /// </summary>
        private void directionArrowHelper(BaseEditorCard card)
        {
            keyboardActivated = true;
            if (card != null)
            {
                Select(card);
                if (card.container != null && !card.container.IsFullyInView(card))
                {
                    card.container.ScrollToTarget(card, false);
                }
            }
        }

        /// <summary>
        /// Takes |dir| steps from the panel's last selected card and stops early at the first null,
        /// so it lands on the last card it could reach. When nothing is selected it makes no steps
        /// and reselects LastSelectedCard. row and wrap are passed through to the panel's
        /// GetPrevCard and GetNextCard.
        /// </summary>
        private void selectInDirection(int dir, bool row, bool wrap = true)
        {
            if (!IsSelectionEnabled())
            {
                return;
            }
            
            if (activePanel != null)
            {
                BaseEditorCard next = activePanel.LastSelectedCard;
                if (selectedCard != null)
                {
                    for (int i = 0; i < XMath.Abs(dir) && next != null; ++i)
                    {
                        BaseEditorCard card = dir < 0 ? activePanel.GetPrevCard(next, row, wrap) :
                            activePanel.GetNextCard(next, row, wrap);
                        if (card == null)
                        {
                            break;
                        }

                        next = card;
                    }
                }

                directionArrowHelper(next);
            }
        }

        /// <summary>
        /// Returns early while the search field has focus or the settings menu is open, so typing
        /// does not move the selection. PageUp and PageDown move PageWidth - 1 cards, at least 2,
        /// without wrapping: PageWidth 6 moves 5 cards and PageWidth 1 moves 2. In the vertical
        /// editor the arrow keys act only in the collection view. In the horizontal editor Up and
        /// Down switch between the views.
        /// </summary>
        private void handleKeyboardInput()
        {
            if (CollectionUi != null && CollectionUi.filters != null && CollectionUi.filters.IsSearchFieldFocused)
            {
                return;
            }

            if (ModalStates.Instance.IsActive(ModalState.SettingsMenu))
            {
                return;
            }

            if (Input.GetKeyUp(KeyCode.Return))
            {
                if (selectedCard != null)
                {
                    if (!ModalStates.Instance.IsActive(ModalState.CardZoom) &&
                        zoomedCard == null &&
                        selectedCard.IsIdle)
                    {
                        Zoom(selectedCard);
                    }
                    else if (selectedCard.Zoomed || selectedCard.Zooming)
                    {
                        Unzoom();
                    }
                }
            }

            if (Input.GetKeyUp(KeyCode.PageUp))
            {
                if (activePanel != null)
                {
                    selectInDirection(-XMath.Max(2, activePanel.PageWidth - 1), false, false);
                }
            }

            if (Input.GetKeyUp(KeyCode.PageDown))
            {
                selectInDirection(XMath.Max(2, activePanel.PageWidth - 1), false, false);
            }

            if (IsVerticalDeckEditor)
            {
                if (activePanel == CollectionUi)
                {
                    if (Input.GetKeyUp(KeyCode.UpArrow))
                    {
                        selectInDirection(-1, true);
                    }

                    if (Input.GetKeyUp(KeyCode.DownArrow))
                    {
                        selectInDirection(1, true);
                    }

                    if (Input.GetKeyUp(KeyCode.LeftArrow))
                    {
                        selectInDirection(-1, false);
                    }

                    if (Input.GetKeyUp(KeyCode.RightArrow))
                    {
                        selectInDirection(1, false);
                    }
                }
            }
            else
            {
                if (Input.GetKeyUp(KeyCode.LeftArrow))
                {
                    selectInDirection(-1, false);
                }

                if (Input.GetKeyUp(KeyCode.RightArrow))
                {
                    selectInDirection(1, false);
                }

                if (Input.GetKeyUp(KeyCode.UpArrow) && activePanel == DeckUi)
                {
                    Select(null);
                    activePanel = CollectionUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                if (Input.GetKeyUp(KeyCode.DownArrow) && activePanel == CollectionUi)
                {
                    Select(null);
                    activePanel = DeckUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }
            }

            if (Input.GetKeyUp(KeyCode.Space))
            {
                if (selectedCard != null)
                {
                    doAddOrRemoveCard(selectedCard);
                }
            }

            // Ctrl+C and Ctrl+V map to export and import through the system clipboard.
            bool modifier = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

            if (Input.GetKeyUp(KeyCode.C) && modifier)
            {
                exportDeck();
            }

            if (Input.GetKeyUp(KeyCode.V) && modifier)
            {
                importDeck();
            }
        }

        /// <summary>
        /// register turns a held direction into repeated steps. The first frame past the deadzone
        /// sets it to ±100, which steps at once. Later frames add delta × sensitivity, and each
        /// time 100 is reached one step is taken and 100 is removed, keeping at least ±1 so the
        /// immediate first step does not fire again. For example, with sensitivity 50 and delta 1:
        /// frame 1 gives 100, a step, then 1; frame 2 gives 51; frame 3 gives 101, a step. Only an
        /// exact zero delta resets register.
        /// </summary>
        private void handleJoystickDirection(string name, bool row, float delta, ref float register,
            float deadzone, float sensitivity)
        {
            if (!IsSelectionEnabled())
            {
                return;
            }
            
            if (delta < -deadzone)
            {
                register = register == 0.0f ? -100.0f : (register + delta * sensitivity);
                if (register <= -100.0f)
                {
                    selectInDirection(-1, row, false);
                    register = XMath.Min(-1.0f, register + 100.0f);
                }
            }
            else if (delta > deadzone)
            {
                register = register == 0.0f ? 100.0f : (register + delta * sensitivity);
                if (register >= 100.0f)
                {
                    selectInDirection(1, row, false);
                    register = XMath.Max(1.0f, register - 100.0f);
                }
            }
            else if (delta == 0 && register != 0.0f)
            {
                register = 0.0f;
            }
        }

        /// <summary>
        /// controllerLRTrigger latches the trigger value, so one pull acts once until the axis
        /// returns to exactly zero. Pulling past the negative threshold toggles zoom on the
        /// selected card; pulling past the positive threshold only unzooms.
        /// </summary>
        private void handleLeftRightTriggerZoom()
        {
            float value = Input.GetAxis("LRTrigger");
            if (value == 0)
            {
                controllerLRTrigger = 0.0f;
            }
            else if (value < -GameDatabase.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0.0f)
            {
                controllerLRTrigger = value;
                if (selectedCard != null)
                {
                    if (selectedCard.IsIdle)
                    {
                        Zoom(selectedCard);
                    }
                    else if (selectedCard.Zoomed || selectedCard.Zooming)
                    {
                        Unzoom();
                    }
                }
            }
            else if (value > GameDatabase.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0.0f)
            {
                controllerLRTrigger = value;
                if (selectedCard != null)
                {
                    if (selectedCard.Zoomed || selectedCard.Zooming)
                    {
                        Unzoom();
                    }
                }
            }
        }

        /// <summary>
        /// Switches panels only on the first frame past the deadzone, while register is still zero.
        /// Holding the stick keeps register non-zero, and any value inside the deadzone re-arms it.
        /// </summary>
        private void handleJoystickSwitchPanel(string name, float delta, ref float register, float deadzone)
        {
            if (!IsSelectionEnabled())
            {
                return;
            }
            
            if (delta < -deadzone)
            {
                if (register == 0.0f && activePanel == DeckUi)
                {
                    Select(null);
                    activePanel = CollectionUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                register = delta;
            }
            else if (delta > deadzone)
            {
                if (register == 0.0f && activePanel == CollectionUi)
                {
                    Select(null);
                    activePanel = DeckUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                register = delta;
            }
            else
            {
                register = 0.0f;
            }
        }

        /// <summary>
        /// DpadY is negated before use, so a positive raw DpadY moves from the deck view to the
        /// collection, while a positive LeftStickY moves from the collection to the deck. The D-pad
        /// uses a zero deadzone.
        /// </summary>
        private void handleJoystickInput()
        {
            handleJoystickDirection("DpadX", false, Input.GetAxis("DpadX"), ref controllerDpadX, 0.0f,
                GameDatabase.Instance.uiData.DPadSensitivityX);
            handleJoystickSwitchPanel("DpadY", -Input.GetAxis("DpadY"), ref controllerDpadY, 0.0f);

            handleJoystickDirection("LeftStickX", false, Input.GetAxis("LeftStickX"), ref controllerLeftStickX,
                GameDatabase.Instance.uiData.LeftStickDeadZone,
                GameDatabase.Instance.uiData.LeftStickSensitivityX);
            handleJoystickSwitchPanel("LeftStickY", Input.GetAxis("LeftStickY"), ref controllerLeftStickY,
                GameDatabase.Instance.uiData.DeckEditorLeftStickDeadZoneY);

            handleLeftRightTriggerZoom();

            if (Input.GetButtonDown("Fire1") && selectedCard != null)
            {
                doAddOrRemoveCard(selectedCard);
            }
        }

        /// <summary>
        /// A plain cast: a null container gives null, and a container of any other type throws.
        /// </summary>
        private CardScrollUi getScrollUi(BaseEditorCard card)
        {
            return (CardScrollUi) card.container;
        }

        private CardScrollUi getSourceUi(BaseEditorCard card)
        {
            return (CardScrollUi) card.SourceContainer;
        }

        /// <summary>
        /// Returns false, with a verification failure, when the card or its container is null.
        /// </summary>
        private bool isInCollectionUi(BaseEditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container != null))
            {
                return false;
            }

            return card.container == CollectionUi;
        }

        private bool isInDeckUi(BaseEditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container != null))
            {
                return false;
            }

            return card.container == DeckUi;
        }

        public void SetActivePanel(CardScrollUi panel)
        {
            activePanel = panel;
        }

        private void setActivePanelFromCard(BaseEditorCard card)
        {
            if (card != null && card.container != null)
            {
                if (isInDeckUi(card))
                {
                    activePanel = DeckUi;
                }
                else if (isInCollectionUi(card))
                {
                    activePanel = CollectionUi;
                }
            }
        }

        private void stopCardContainerMovement(EditorCard card)
        {
            if (card != null && card.container != null)
            {
                if (isInDeckUi(card))
                {
                    DeckUi.StopMovement();
                }
                else if (isInCollectionUi(card))
                {
                    CollectionUi.StopMovement();
                }
            }
        }

        /// <summary>
        /// Selection is blocked while a modal disables it, while this class is dragging a card
        /// copy, and while either view is being dragged for scrolling.
        /// </summary>
        public bool IsSelectionEnabled()
        {
            if ((ModalStates.Instance != null && ModalStates.Instance.IsSelectionDisabled())
                || IsDragging)
            {
                return false;
            }

            if (DeckUi.IsDragging || CollectionUi.IsDragging)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A card that is still unzooming keeps the selection, and the call does nothing. Otherwise
        /// the old card is deselected through its container, or directly when it has none. A new
        /// card whose view is being dragged or still has scroll velocity is refused after the old
        /// one was cleared, so the result is no selection. Selecting a card also moves keyboard
        /// focus to its view.
        /// </summary>
        public void Select(BaseEditorCard card)
        {
            if (selectedCard == card)
            {
                return;
            }

            if (selectedCard != null)
            {
                if (selectedCard.Unzooming)
                {
                    return;
                }

                BaseEditorCard unselected = selectedCard;
                selectedCard = null;
                if (unselected.container != null)
                {
                    unselected.container.Select(null);
                }
                else
                {
                    unselected.Unselect();                    
                }
            }

            if (card != null && card.container != null)
            {
                if (isInCollectionUi(card))
                {
                    if (CollectionUi.IsDragging || CollectionUi.HasVelocity)
                    {
                        return;
                    }
                }
                else if (isInDeckUi(card))
                {
                    if (DeckUi.IsDragging || DeckUi.HasVelocity)
                    {
                        return;
                    }
                }
            }

            selectedCard = card;
            if (card != null)
            {
                setActivePanelFromCard(card);
                if (XDebug.Verify(card.container != null))
                {
                    card.container.Select(selectedCard);
                }
                else
                {
                    selectedCard.Select();
                }
            }
        }

        /// <summary>
        /// Hover selects only with the cursor visible, outside keyboard and touch mode, with no
        /// drag going on, and only idle cards.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if (!IsSelectionEnabled())
            {
                return;
            }

            if (DeckUi.IsDragging || !Cursor.visible || (CollectionUi.IsDragging))
            {
                return;
            }

            if (KeyboardActive || TouchActive)
            {
                return;
            }

            if (IsDragging)
            {
                return;
            }

            if (card.IsIdle)
            {
                Select(card);
            }
        }

        /// <summary>
        /// Leaving the selected idle card deselects it, except in keyboard mode or when that card
        /// is zoomed while the deck view is in slug mode.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            if (selectedCard == card && card.IsIdle)
            {
                if (KeyboardActive)
                {
                    return;
                }

                if (DeckUi.SlugMode && (zoomedCard == card))
                {
                    return;
                }

                Select(null);
            }
        }

        /// <summary>
        /// Selects on press. The alternate mouse button also scrolls the other view to the matching
        /// card.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
            if (!IsSelectionEnabled())
            {
                return;
            }

            if (selectedCard != card)
            {
                Select(card);
            }

            if (InputNormalizer.IsAltMouseButtonClicked(eventData))
            {
                showCardInOtherView(card);
            }
        }

        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
        }

        /// <summary>
        /// A left click on the same card within DoublePressTimeSensitivity of the previous one
        /// zooms it and cancels the pending single-click coroutine and its marquee. For example,
        /// with a 0.3 s window, clicks at 1.0 s and 1.2 s zoom, while clicks at 1.0 s and 1.4 s
        /// each start the delayed single-click action. The click time and card are recorded in both
        /// cases.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            if (!XDebug.Verify(eventData != null && card != null))
            {
                return;                
            }
            
            if (!IsSelectionEnabled())
            {
                return;
            }

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if ((DeckUi.SlugMode && isInDeckUi(card)) || card.gameObject.activeSelf)
                {
                    if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && zoomedCard == null &&
                        Time.time < lastClickTime +
                        InputNormalizer.DoublePressTimeSensitivity &&
                        lastClickCard == card)
                    {
                        Zoom(card);
                        ClearDoubleClick();
                        MonoBehaviourUtil.SafeStopCoroutine(this, ref DelayedCardSingleClickCoroutine);
                        Marquee.TryCancel(ref LastMarqueeMessage);
                    }
                    else
                    {
                        MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DelayedCardSingleClickCoroutine,
                            DelayedSingleClick(card));
                    }

                    lastClickTime = Time.time;
                    lastClickCard = card;
                }
            }
            else if (InputNormalizer.IsAltMouseButtonClicked(eventData, true))
            {
                if (card.CardData.UsePathCard)
                {
                    if (AllowRelicSelection)
                    {
                        showRelicSelectionPanel();
                    }
                }
                else
                {
                    doAddOrRemoveCard(card, InputController.IsShiftModifier);
                }
            }
        }

        /// <summary>
        /// Runs once the double-click window has passed without a second click. A path card opens
        /// relic selection; any other card shows a hint whose key depends on its view and on the
        /// vertical editor. For example, a deck card in the vertical editor uses
        /// "ErrorDeckEditorDeckSingleClickVert". The coroutine handle is cleared at the end.
        /// </summary>
        IEnumerator DelayedSingleClick(BaseEditorCard card)
        {
            yield return new WaitForSeconds(InputNormalizer.DoublePressTimeSensitivity);

            if (card.CardData.UsePathCard)
            {
                if (AllowRelicSelection)
                {
                    showRelicSelectionPanel();
                }
            }
            else
            {
                string key;
                if (isInDeckUi(card))
                {
                    key = "ErrorDeckEditorDeckSingleClick";
                }
                else
                {
                    key = "ErrorDeckEditorCollectionSingleClick";
                }

                if (IsVerticalDeckEditor)
                {
                    key += "Vert";
                }

                string message = Localization.Get(key);
                displayMarqueeMessage(message, TextAnchor.MiddleCenter, Color.white, 2.0f);
            }
            
            DelayedCardSingleClickCoroutine = null;
        }

        /// <summary>
        /// Fades the message in and out. displayMarqueeError below pops in instead, plays the error
        /// sound, and ignores a null or empty message.
        /// </summary>
        private void displayMarqueeMessage(string localizedMessage, TextAnchor anchor, Color color, float duration)
        {
            Marquee.TryCancel(ref LastMarqueeMessage);
            LastMarqueeMessage =
                Marquee.Display(localizedMessage, anchor, color, duration, false, -1.0f,
                    Marquee.EntryBehavior.FadeIn,
                    Marquee.ExitBehavior.FadeOut);
        }

        private void displayMarqueeError(string localizedMessage, TextAnchor anchor, Color color, float duration)
        {
            if (!string.IsNullOrEmpty(localizedMessage))
            {
                Marquee.TryCancel(ref LastMarqueeMessage);
                LastMarqueeMessage = Marquee.Display(localizedMessage, anchor, color, duration, false,
                    -1.0f, Marquee.EntryBehavior.PopIn,
                    Marquee.ExitBehavior.FadeOut);
                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D(0.0f, -1f, 1f, 0f);
            }
        }

        /// <summary>
        /// Negative infinity makes the next click fail the double-click time test whatever
        /// Time.time is.
        /// </summary>
        private void ClearDoubleClick()
        {
            lastClickTime = float.NegativeInfinity;
            lastClickCard = null;
        }

        private void stopMovement()
        {
            DeckUi.StopMovement();
            CollectionUi.StopMovement();
        }

        private void disableScrolling()
        {
            DeckUi.DisableScrolling();
            CollectionUi.DisableScrolling();
        }

        private void enableScrolling()
        {
            DeckUi.EnableScrolling();
            CollectionUi.EnableScrolling();
        }

        /// <summary>
        /// Clears the zoom state, turns scrolling back on and restores the card's pip display. It
        /// then selects the card now under the pointer, checking the deck view before the
        /// collection view.
        /// </summary>
        public void OnUnzoomed(BaseEditorCard card)
        {
            zoomedCard = null;
            enableScrolling();
            EditorCard editorCard = card as EditorCard;
            if (editorCard != null)
            {
                editorCard.ShowPipCount(editorCard.Count, editorCard.CountHighlighted,
                    editorCard.CountPhantomHighlighted);
            }

            refreshCardUnderPointer();
        }

        private void refreshCardUnderPointer()
        {
            BaseEditorCard card = DeckUi.GetCardUnderPointer();
            if (card == null)
            {
                card = CollectionUi.GetCardUnderPointer();
            }

            Select(card);
        }

        /// <summary>
        /// The deck view marks the card phantom when the deck holds more copies than are owned:
        /// owning 2 with 3 in the deck gives phantom.
        /// </summary>
        private void updateCountInDeckViewAfterUnzoom(GUID cardGuid)
        {
            uint collectionCount = getCollectionCount(cardGuid);
            uint deckCount = Deck.GetCardCount(cardGuid);
            DeckUi.UpdateCount(cardGuid, collectionCount, deckCount, deckCount > collectionCount);
        }

        private void updateCountInCollectionViewAfterCraft(GUID cardGuid)
        {
            updateCollectionCardCount(cardGuid, false);
        }

        private void updateCountInDeckViewAfterCraft(GUID cardGuid)
        {
            DeckUi.UpdateCountAfterCraft(cardGuid, getCollectionCount(cardGuid));
        }

        /// <summary>
        /// Copies the client's owned count for the card into the editor's collection, then
        /// refreshes the collection view, its total count and the deck view's count. craftingUpdate
        /// uses this after crafting.
        /// </summary>
        public void UpdateCard(GUID cardGuid)
        {
            uint count = ClientController.Instance.Collection.GetCardCount(cardGuid);
            Collection.SetCardCount(cardGuid, count);

            updateCountInCollectionViewAfterCraft(cardGuid);
            CollectionUi.UpdateCardCount(null);

            updateCountInDeckViewAfterCraft(cardGuid);
        }

        private void craftingUpdate(EditorCard card)
        {
            if (XDebug.Verify(card != null && Collection != null))
            {
                UpdateCard(card.Guid);
            }
        }

        private void onGallery(bool showGallery)
        {
            if (XDebug.Verify(CardInfoPanel != null))
            {
                CardInfoPanel.FadeInOut(!showGallery);
            }
        }

        /// <summary>
        /// Scrolling stays off while zoomed. The CardZoom modal is registered with unzoom as its
        /// clear action, which is why Unzoom only clears the modal. For player collections, the
        /// view's zoom callback shows the owned count and sets up the info panel, and crafting is
        /// allowed only while the crafting filter toggle is on.
        /// </summary>
        private void Zoom(BaseEditorCard baseCard)
        {
            EditorCard card = (baseCard as EditorCard);

            disableScrolling();
            zoomedCard = baseCard;
            Transform parent = baseCard.IsPathCard ? cardZoomTargetPath : cardZoomTarget;

            ModalStates.Instance.Set(
                ModalState.CardZoom,
                baseCard,
                () => { unzoom(baseCard); });

            CardScrollUi ui = baseCard != null ? baseCard.container as CardScrollUi : null;
            if (ui != null)
            {
                if (card != null)
                {
                    card.HideCount();
                }

                ui.Zoom(baseCard, parent,
                    CardInfoPanel,
                    (z, b) =>
                    {
                        EditorCard ec = z as EditorCard;
                        if (ec != null)
                        {
                            ec.OnGalleryFn = onGallery;
                            if (Settings.IsPlayerCollection)
                            {
                                if (XDebug.Verify(CardInfoPanel != null && CraftingPanel != null))
                                {
                                    ec.ShowCount(getCollectionCount(card.Guid));
                                    bool allowCrafting = (CollectionUi.filters != null &&
                                                          CollectionUi.filters.filterCrafting
                                                              .isOn);
                                    CardInfoPanel.Init(ec, allowCrafting, CraftingPanel, craftingUpdate);
                                    CardInfoPanel.Show(false);
                                }
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// Returns the card to its view. For a player collection it also refreshes the deck view
        /// count against the collection, hides the info panel and clears the crafting card. It is
        /// reached only through the CardZoom modal's clear action.
        /// </summary>
        private void unzoom(BaseEditorCard baseCard)
        {
            if (baseCard == null)
            {
                return;
            }

            CardScrollUi ui = baseCard.container as CardScrollUi;
            if (ui != null)
            {
                ui.Unzoom(baseCard);
                if (Settings.IsPlayerCollection)
                {
                    updateCountInDeckViewAfterUnzoom(baseCard.Guid);
                    if (XDebug.Verify(CardInfoPanel != null))
                    {
                        CardInfoPanel.Hide(false);
                        if (XDebug.Verify(CraftingPanel != null))
                        {
                            CraftingPanel.ClearCard();
                        }
                    }
                }

                EditorCard card = baseCard as EditorCard;
                if (card != null)
                {
                    card.HideCount();
                }
            }
        }

        private void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        private void hideCardTooltips()
        {
            if (SelectedCard == null)
            {
                return;
            }

            CollectionUi.HideTooltipCard(SelectedCard.Guid);
            DeckUi.HideTooltipCard(SelectedCard.Guid);
        }

        /// <summary>
        /// Returns false when the editor is read-only, the card is not an EditorCard, or the
        /// gesture counts as a scroll. It returns true after starting a drag, and also returns true
        /// without starting one while selection is disabled.
        /// </summary>
        public bool OnBeginDrag(PointerEventData eventData, BaseEditorCard baseCard)
        {
            if (!IsSelectionEnabled())
            {
                return true;
            }

            if (!AllowDeckEditing)
            {
                return false;
            }

            if ((baseCard as EditorCard) == null)
            {
                return false;
            }

            if (isScrollDrag(eventData, baseCard))
            {
                return false;
            }

            BeginDrag(baseCard);
            return true;
        }

        /// <summary>
        /// Each case picks a reference direction: +x for a vertical collection, -x for a vertical
        /// deck, -y for a horizontal collection and +y for a horizontal deck. A gesture further
        /// than 90 - DragScrollViewAngle degrees from that direction is a scroll. For example, with
        /// an angle of 30 the threshold is 60°: a straight downward drag in a horizontal collection
        /// (0°) drags the card, and a sideways one (90°) scrolls.
        /// </summary>
        private bool isScrollDrag(PointerEventData eventData, BaseEditorCard card)
        {
            Vector2 direction = eventData.position - eventData.pressPosition;
            CardScrollUi ui = getScrollUi(card);
            if (ui != null)
            {
                bool isInCollectionUi = this.isInCollectionUi(card);
                bool isVert = ui.IsVertical;
                Vector2 ar = isInCollectionUi && isVert
                    ? new Vector2(1.0f, 0.0f)
                    : !isInCollectionUi && isVert
                        ? new Vector2(-1.0f, 0.0f)
                        : isInCollectionUi
                            ? new Vector2(0.0f, -1.0f)
                            : new Vector2(0.0f, 1.0f);
                float angle = 90.0f - GameDatabase.Instance.uiData.DragScrollViewAngle;
                if (Vector2.Angle(direction, ar) > angle)
                {
                    return true;
                }
            }

            return false;
        }

        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            EndDrag(draggingCard);
        }

        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            updateDraggingCardPosition();
        }

        /// <summary>
        /// The screen point is converted to world space at one unit in front of the canvas plane,
        /// so the copy is drawn just ahead of the UI.
        /// </summary>
        private void updateDraggingCardPosition()
        {
            if (draggingCard != null)
            {
                Vector3 position = Input.mousePosition;
                position.z = canvas.planeDistance - 1.0f;
                draggingCard.transform.position = Camera.main.ScreenToWorldPoint(position);
            }
        }

        /// <summary>
        /// The copy is instantiated without a parent, so localScale is given the original's
        /// lossyScale to keep its world size. Its info carries a count of 1, and SourceContainer
        /// records the view it came from. Later steps read SourceContainer and expect the copy to
        /// have no container.
        /// </summary>
        private EditorCard duplicateCard(EditorCard card)
        {
            GameObject objcopy = Instantiate(card.gameObject);
            objcopy.transform.position = card.transform.position;
            objcopy.transform.rotation = card.transform.rotation;
            objcopy.transform.localScale = card.transform.lossyScale;
            objcopy.SetActive(true);

            EditorCard copy = objcopy.GetComponent<EditorCard>();
            copy.info = new EditorCardInfo(card.Guid, 1, card.IsOwned, card.AllowGallery);
            copy.Phantom = card.Phantom;
            copy.Setup(true);
            copy.SourceContainer = card.container;

            return copy;
        }

        /// <summary>
        /// draggingCard is cleared first, so a refused drag leaves no copy behind. Scrolling is
        /// turned off here, and each refusal path turns it back on.
        /// </summary>
        private void BeginDrag(BaseEditorCard baseCard)
        {
            draggingCard = null;
            EditorCard card = baseCard as EditorCard;
            if (card == null)
            {
                return;
            }

            disableScrolling();

            if (selectedCard != card)
            {
                Select(null);
            }

            card.DisableInteractableHighlight();

            CardScrollUi ui = getScrollUi(card);
            if (ui == CollectionUi)
            {
                beginDragFromCollection(card);
            }
            else if (ui == DeckUi)
            {
                beginDragFromDeck(card);
            }

            GlobalSingleton<AudioData>.Instance.GameplayCardUnsnap?.Play2D(0.0f, -1f, 1f, 0f);
        }

        /// <summary>
        /// Refused when canAddCardToDeck reports an error or a limit of 0. Shift drags the full
        /// limit. The copy is marked phantom when the pending deck count plus the dragged count
        /// exceeds the owned count: owning 2 with 1 in the deck and dragging 2 gives 3 &gt; 2, so
        /// phantom.
        /// </summary>
        private void beginDragFromCollection(EditorCard card)
        {
            uint deckLimit;
            if (canAddCardToDeck(card, out deckLimit) != null ||
                deckLimit == 0)
            {
                enableScrolling();
                return;
            }

            uint count = InputController.IsShiftModifier ? deckLimit : 1;
            draggingCard = duplicateCard(card);

            uint collectionCount = getCollectionCount(card.Guid);
            bool phantom = getPendingCount(card.Guid, DeckUi, inFlightToDeck) + count >
                           collectionCount;

            beginDragging(draggingCard, phantom, count);
        }

        /// <summary>
        /// The deck view shows the remaining count at once, but the Deck model changes only on
        /// drop. Dragging 1 of 3 leaves 2 shown; Shift drags all 3 and leaves 0. The remainder is
        /// shown as phantom when it exceeds the owned count. The copy takes the collection's card
        /// scale.
        /// </summary>
        private void beginDragFromDeck(EditorCard card)
        {
            if (card.Count == 0)
            {
                enableScrolling();
                return;
            }

            uint count = InputController.IsShiftModifier ? card.Count : 1;
            uint subtractedDeckCount = card.Count - count;

            draggingCard = duplicateCard(card);
            draggingCard.transform.localScale = CollectionUi.GetCardScale();

            beginDragging(draggingCard, card.Phantom, count);

            uint collectionCount = getCollectionCount(card.Guid);
            bool phantomTemp = collectionCount < subtractedDeckCount;
            DeckUi.UpdateCount(card.Guid, collectionCount, subtractedDeckCount, phantomTemp);
        }

        /// <summary>
        /// Tooltips are hidden and any leftover dangly is destroyed (the Verify flags it) before a
        /// new one is made. A single copy gets count 1 with its badge hidden; larger counts show
        /// the badge. The dangly is attached to the copy's transform.
        /// </summary>
        private void beginDragging(EditorCard draggingCard, bool phantom, uint count)
        {
            if (!XDebug.Verify(draggingCard != null))
            {
                return;
            }

            hideCardTooltips();
            draggingCard.ShowTooltipCollection(false);
            draggingCard.Phantom = phantom;

            if (!XDebug.Verify(dangly == null))
            {
                Destroy(dangly.gameObject);
            }

            draggingCard.SetLayer(Layers.AboveOverlay);
            draggingCard.BeginDrag();
            if (count == 1)
            {
                draggingCard.SetupCount(count);
                draggingCard.HideCount();
            }
            else
            {
                draggingCard.ShowCount(count);
            }

            updateDraggingCardPosition();
            dangly = Instantiate(GameDatabase.Instance.prefabs.Dangly, null, false);
            dangly.transform.rotation = Quaternion.LookRotation(Vector3.up, new Vector3(0.0f, 0.0f, -1.0f));
            dangly.Init(draggingCard.transform, GameDatabase.Instance.uiData.EditorDanglyScaler);
        }

        /// <summary>
        /// Checks that the card is the current dragged copy, has no container and knows its source.
        /// The drop succeeds only in the other view; on a failed drop a deck drag has its count
        /// restored, and the snap sound plays. After the checks pass, the copy is always destroyed.
        /// </summary>
        private void EndDrag(BaseEditorCard baseCard)
        {
            if (draggingCard == null)
            {
                return;
            }

            EditorCard card = baseCard as EditorCard;
            if (!XDebug.Verify(card != null && card == draggingCard && card.container == null &&
                               card.SourceContainer != null))
            {
                return;
            }

            card.EndDrag();

            MonoBehaviourUtil.SafeDestroyGameObject(ref dangly);

            enableScrolling();

            CardScrollUi source = getSourceUi(card);
            bool fromCollectionUi = CollectionUi == source;
            bool fromDeckUi = DeckUi == source;

            bool intersectCollectionUi = checkIntersection(CollectionUi, Input.mousePosition);
            bool intersectDeckUi = checkIntersection(DeckUi, Input.mousePosition);

            bool success = false;
            if (fromCollectionUi)
            {
                if (intersectDeckUi)
                {
                    success = dragFromCollectionToDeck(card);
                }
            }
            else if (fromDeckUi)
            {
                if (intersectCollectionUi)
                {
                    success = dragFromDeckToCollection(card);
                }
            }

            if (!success)
            {
                if (fromCollectionUi)
                {
                    dragFromCollectionFailed(card);
                }
                else if (fromDeckUi)
                {
                    dragFromDeckFailed(card);
                }

                GlobalSingleton<AudioData>.Instance.GameplayCardSnap?.Play2D(0.0f, -1f, 1f, 0f);
            }

            Destroy(card.gameObject);
        }

        /// <summary>
        /// Limits are checked again at drop time, counting in-flight copies. A localized error is
        /// shown only when a limit rule failed, not when the limit is simply zero.
        /// </summary>
        private bool dragFromCollectionToDeck(EditorCard card)
        {
            if (XDebug.Verify(card != null && getSourceUi(card) == CollectionUi))
            {
                uint addCount;
                string error = canAddCardToDeck(card, out addCount);

                if ((error == null && addCount > 0))
                {
                    addCardToDeck(card);
                    return true;
                }

                if (error != null)
                {
                    displayMarqueeError(Localization.Get(error), TextAnchor.MiddleCenter, Color.white, 2.0f);
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the copy's count from the Deck model, since the deck view was already reduced at
        /// drag start, then refreshes the collection card and scrolls to it.
        /// </summary>
        private bool dragFromDeckToCollection(EditorCard card)
        {
            if (XDebug.Verify(card != null && getSourceUi(card) == DeckUi))
            {
                removeCardFromDeckFinalize(card);
                updateCollectionCardCount(card.Guid, true);
                return true;
            }

            return false;
        }

        private void dragFromCollectionFailed(EditorCard card)
        {
            if (!XDebug.Verify(card != null && getSourceUi(card) == CollectionUi,
                "dragFromCollectionFailed() - null card or unexpected source"))
            {
                return;
            }
        }

        /// <summary>
        /// Adds the dragged count back to the deck-view card's current count. The result is capped
        /// at the rarity maximum (200 when isMob), then at the owned count unless over-inclusion is
        /// allowed, in which case any excess is marked phantom. For example, 3 in the deck with 1
        /// dragged shows 2, and the failed drop gives 2 + 1 = 3.
        /// </summary>
        private void dragFromDeckFailed(EditorCard card)
        {
            if (!XDebug.Verify(card != null && getSourceUi(card) == DeckUi,
                "dragFromDeckFailed() - null card or unexpected source"))
            {
                return;
            }

            EditorCard source = DeckUi.FindCard(card.Guid) as EditorCard;
            if (source == null)
            {
                XDebug.Log("dragFromDeckFailed() - failed to find source card");
                return;
            }

            uint maxCount = isMob ? 200 : GameDatabase.GetMaxCountInDeckByRarity(card.CardData.rarity);
            uint count = source.Count + card.Count;
            count = XMath.Min(count, maxCount);

            uint collectionCount = getCollectionCount(source.Guid);
            bool phantom = false;
            if (!AllowOverInclude)
            {
                count = XMath.Min(count, collectionCount);
            }
            else
            {
                phantom = count > collectionCount;
            }

            DeckUi.UpdateCount(card.Guid, collectionCount, count, phantom);
        }

        /// <summary>
        /// Tests the screen point against the view's RectTransform using Camera.main.
        /// </summary>
        private bool checkIntersection(CardScrollUi scrollview, Vector3 screenpos)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(scrollview.GetComponent<RectTransform>(),
                screenpos, Camera.main))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sums the counts of every in-flight copy with this GUID.
        /// </summary>
        private uint getInFlightCount(List<EditorCard> inFlightList, GUID cardGuid)
        {
            if (!XDebug.Verify(inFlightList != null))
            {
                return 0;
            }
            
            uint count = 0;
            foreach (EditorCard inFlightCard in inFlightList)
            {
                if (inFlightCard.Guid == cardGuid)
                {
                    count += inFlightCard.Count;
                }
            }

            return count;
        }

        public uint getCollectionCount(GUID cardGuid)
        {
            if (Collection == null)
            {
                return 0;
            }

            return Collection.GetCardCount(cardGuid);
        }

        /// <summary>
        /// The count a view will hold once animations land: the view's own card count plus
        /// in-flight copies. For example, 2 shown with one copy of 1 flying gives 3.
        /// </summary>
        private uint getPendingCount(GUID cardGuid, CardScrollUi ui, List<EditorCard> inFlightList)
        {
            uint count = 0;
            EditorCard foundCard = ui.FindCard(cardGuid) as EditorCard;
            if (foundCard != null)
            {
                count += foundCard.Count;
            }

            count += getInFlightCount(inFlightList, cardGuid);
            return count;
        }

        /// <summary>
        /// The total over every card shown in the view plus every in-flight copy. canAddCardToDeck
        /// tests it against the 200-card cap.
        /// </summary>
        private uint getPendingCount(CardScrollUi ui, List<EditorCard> inFlightLookup)
        {
            uint count = 0;
            foreach (BaseEditorCard shown in ui.Cards)
            {
                EditorCard card = shown as EditorCard;
                if (card != null)
                {
                    count += card.Count;
                }
            }

            if (XDebug.Verify(inFlightLookup != null))
            {
                foreach (EditorCard inFlight in inFlightLookup)
                {
                    count += inFlight.Count;
                }
            }

            return count;
        }

        /// <summary>
        /// Cancels the animations of every in-flight copy. Called before going back, renaming,
        /// exporting and importing.
        /// </summary>
        private void finishInFlightCards()
        {
            finishInFlightCards(inFlightToCollection);
            finishInFlightCards(inFlightToDeck);
        }

        private void finishInFlightCards(List<EditorCard> inFlightList)
        {
            if (XDebug.Verify(inFlightList != null))
            {
                // The loop runs over a copy, so it is unaffected if the list changes while
                // animations are cancelled.
                foreach (EditorCard inFlightCard in new List<EditorCard>(inFlightList))
                {
                    AnimPath.Cancel(inFlightCard.gameObject);
                }
            }
        }

        /// <summary>
        /// The Verify reports a card that was not in the list.
        /// </summary>
        private void removeInFlightCard(List<EditorCard> inFlightList, EditorCard card)
        {
            if (!XDebug.Verify(inFlightList != null && card != null))
            {
                return;
            }


            XDebug.Verify(inFlightList.Remove(card));
        }

        /// <summary>
        /// Animated copies between the start of a right-click move and its finish handler. They
        /// count toward pending totals so repeated clicks respect limits, and Show empties both
        /// lists.
        /// </summary>
        private List<EditorCard> inFlightToDeck = new List<EditorCard>();
        private List<EditorCard> inFlightToCollection = new List<EditorCard>();

        /// <summary>
        /// The add is committed only when the animation finishes. For example, owning 3 with 2 in
        /// the deck and right-clicking twice quickly: the first click sees 2 pending and sends one
        /// copy; the second sees 3 and, without over-inclusion, shows "AllCopiesAdded". With Stack
        /// set, the whole limit from canAddCardToDeck moves at once. The copy is phantom when the
        /// pending count plus the moved count exceeds the owned count.
        /// </summary>
        private bool rightClickAddCardToDeck(EditorCard card, bool stack = false)
        {
            if (!XDebug.Verify(card != null && getScrollUi(card) == CollectionUi))
            {
                return false;
            }
            
            if (!card.IsValidInDeck)
            {
                return false;
            }

            uint deckCount = getPendingCount(card.Guid, DeckUi, inFlightToDeck);
            uint collectionCount = getCollectionCount(card.Guid);

            int collectionLeft = (int) (collectionCount - deckCount);
            if (!AllowOverInclude && collectionLeft <= 0)
            {
                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D(0.0f, -1f, 1f, 0f);
                displayMarqueeMessage(Localization.Get("AllCopiesAdded"),
                    TextAnchor.MiddleCenter, Color.white, 2.0f);
                return false;
            }

            uint count;
            string error = canAddCardToDeck(card, out count);
            if (error != null || count <= 0)
            {
                if (error != null)
                {
                    displayMarqueeMessage(Localization.Get(error),
                        TextAnchor.MiddleCenter, Color.white, 2.0f);
                }

                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D(0.0f, -1f, 1f, 0f);
                return false;
            }

            uint moveCount = stack ? count : 1;
            if (moveCount == 0)
            {
                GlobalSingleton<AudioData>.Instance.GameplayError?.Play2D(0.0f, -1f, 1f, 0f);
                return false;
            }

            hideCardTooltips();
            disableScrolling();
            EditorCard animatedCard = duplicateCard(card);
            animatedCard.Phantom = deckCount + moveCount > collectionCount;
            animatedCard.SetupCount(moveCount);
            animatedCard.HideCount();

            animatedCard.BeginDrag();

            // The animation starts raised by DeckEditorAddRemoveCardPopupZ above the card or slug
            // and ends at the deck view's destination for this card.
            Vector3 startPosition =
                CollectionUi.GetCardOrSlugPosition(card) +
                new Vector3(0.0f, 0.0f, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardPopupZ);
            Vector3 endPosition = DeckUi.GetCardDestination(card);

            AnimPath.Animate(animatedCard.gameObject, new[]
            {
                new AnimPath.Node(startPosition, card.transform.rotation, animatedCard.transform.localScale,
                    GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim0, AnimPath.FieldFlags.Position),
                new AnimPath.Node(endPosition, card.transform.rotation, animatedCard.transform.localScale,
                    GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim1, AnimPath.FieldFlags.Position)
            }, () => rightClickAddCardToDeckFinish(animatedCard));

            inFlightToDeck.Add(animatedCard);

            return true;
        }

        /// <summary>
        /// Unlike an add, a remove changes the Deck model at once through
        /// removeCardFromDeckFinalize, before the animation runs. The view count must match the
        /// model count or nothing happens. The deck view first gets the remaining count, so
        /// removeCardFromDeckFinalize removes the card from the view only when nothing is left.
        /// </summary>
        private bool rightClickRemoveCardFromDeck(EditorCard card, bool stack = false)
        {
            if (!XDebug.Verify(card != null && getScrollUi(card) == DeckUi))
            {
                return false;
            }
            
            if (card.Count == 0)
            {
                return false;
            }

            if (!XDebug.Verify(Deck.GetCardCount(card.Guid) == card.Count))
            {
                return false;
            }

            hideCardTooltips();
            disableScrolling();
            uint moveCount = stack ? card.Count : 1;
            uint deckCount = card.Count >= moveCount ? card.Count - moveCount : 0;

            Vector3 startPosition = DeckUi.GetCardOrSlugPosition(card);

            // Create a new card on top with its own count and position the card at the source.
            EditorCard animatedCard = duplicateCard(card);
            animatedCard.SetupCount(moveCount);
            animatedCard.HideCount();
            animatedCard.transform.position = startPosition;
            animatedCard.transform.localScale = CollectionUi.GetCardScale();

            // Set the count of the source card to the remnant amount
            uint collectionCount = getCollectionCount(card.Guid);
            bool phantom = deckCount > collectionCount;
            DeckUi.UpdateCount(card.Guid, collectionCount, deckCount, phantom);
            removeCardFromDeckFinalize(animatedCard);

            // A zero-delta scroll event refreshes the deck view's layout after the count change.
            DeckUi.OnScroll(Vector2.zero);

            animatedCard.BeginDrag();

            Vector3 animMid = startPosition +
                              new Vector3(0.0f, 0.0f, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardPopupZ);
            Vector3 endPosition = CollectionUi.GetCardDestination(card);

            AnimPath.Animate(animatedCard.gameObject, new[]
            {
                new AnimPath.Node(animMid, card.transform.rotation, animatedCard.transform.localScale,
                    GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim0, AnimPath.FieldFlags.Position),
                new AnimPath.Node(endPosition, card.transform.rotation, animatedCard.transform.localScale,
                    GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim1, AnimPath.FieldFlags.Position)
            }, () => rightClickRemoveCardFromDeckFinish(animatedCard));

            inFlightToCollection.Add(animatedCard);

            return true;
        }

        /// <summary>
        /// Scrolling is turned back on before the checks, so it is restored even when they fail.
        /// The copy leaves the in-flight list before addCardToDeck, so pending totals no longer
        /// include it.
        /// </summary>
        private void rightClickAddCardToDeckFinish(EditorCard card)
        {
            enableScrolling();
            if (!XDebug.Verify(card != null && card.container == null && getSourceUi(card) == CollectionUi))
            {
                return;
            }

            removeInFlightCard(inFlightToDeck, card);
            addCardToDeck(card);
            Destroy(card.gameObject);
        }

        /// <summary>
        /// The deck model already changed at start, so this only refreshes the collection card,
        /// scrolls to it, and destroys the copy.
        /// </summary>
        private void rightClickRemoveCardFromDeckFinish(EditorCard card)
        {
            enableScrolling();
            if (!XDebug.Verify(card != null && card.container == null && getSourceUi(card) == DeckUi))
            {
                return;
            }

            removeInFlightCard(inFlightToCollection, card);
            updateCollectionCardCount(card.Guid, true);
            Destroy(card.gameObject);
        }

        /// <summary>
        /// The free room is the rarity maximum when over-inclusion is allowed, or the owned count
        /// otherwise, minus the current deck count, floored at 0. The copy's count is then clipped
        /// to that room. For example, owning 2 with 1 in the deck and a copy of 3 gives room 1, so
        /// 1 copy is added. When over-inclusion is allowed, no collection limit is passed to
        /// Deck.AddCardFromCollection. On success the deck view, histogram and collection pips are
        /// updated.
        /// </summary>
        private void addCardToDeck(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.CardData != null) ||
                card.Count <= 0)
            {
                return;
            }

            uint deckCount = Deck.GetCardCount(card.Guid);
            uint maxCount = GameDatabase.GetMaxCountInDeckByRarity(card.CardData.rarity);
            uint collectionCount = getCollectionCount(card.Guid);

            // Allow the add in the first place
            uint add = AllowOverInclude ? maxCount : collectionCount;
            add = add >= deckCount ? add - deckCount : 0;

            // Clip the add to zero if necessary.
            uint clippedCount = XMath.Min(add, card.Count);
            if (clippedCount <= 0)
            {
                return;
            }

            CardList limitCollection = AllowOverInclude ? null : Collection;
            if (Deck.AddCardFromCollection(limitCollection, card.Guid, clippedCount, out deckCount, isMob))
            {
                SetModified();
                bool phantom = collectionCount < deckCount;
                DeckUi.SetCardCount(card.Guid, deckCount, card.IsOwned, card.AllowGallery, false, phantom,
                    true);

                DeckUi.UpdateCount(card.Guid, collectionCount, deckCount, phantom);
                DeckUi.UpdateCardCount();
                DeckUi.OnScroll(Vector2.zero);

                CardHistogram histogram = Histogram;
                if (XDebug.Verify(histogram != null))
                {
                    histogram.Add(card.CardData, clippedCount);
                }

                updateCollectionCardCount(card.Guid, false);
                GlobalSingleton<AudioData>.Instance.DeckEditorAddCard?.Play2D(0.0f, -1f, 1f, 0f);
            }
            else
            {
                XDebug.Log("addCardToDeck - fail:{0}; added={1};", card);
            }
        }

        private void removeCardFromDeckFinalize(EditorCard card)
        {
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            // When no copies remain in the deck view or in flight to it, the deck-view card is
            // removed, deselected first if it was selected, and the horizontal scroll position is
            // kept.
            if (getPendingCount(card.Guid, DeckUi, inFlightToDeck) == 0)
            {
                BaseEditorCard foundCard = DeckUi.FindCard(card.Guid);
                if (SelectedCard == foundCard)
                {
                    Select(null);
                }

                float pos = DeckUi.HorizontalNormalizedPosition;
                DeckUi.RemoveCard(foundCard as EditorCard);
                DeckUi.HorizontalNormalizedPosition = pos;
            }

            uint removedCount = card.Count;
            Deck.RemoveCard(card.Guid, removedCount);

            SetModified();
            DeckUi.UpdateCardCount();
            GlobalSingleton<AudioData>.Instance.DeckEditorRemoveCard?.Play2D(0.0f, -1f, 1f, 0f);
            CardHistogram histogram = Histogram;
            if (XDebug.Verify(histogram != null))
            {
                histogram.Remove(card.CardData, removedCount);
            }
        }

        /// <summary>
        /// Returns a localization key on failure or null on success, and sets limit to the number
        /// of copies that may still be added. Checks run in order: valid card, 200-card total, the
        /// isMob rule (at most 4 copies at a time, with rarity and ownership ignored), rarity cap,
        /// and ownership when over-inclusion is off. For example, with 198 in the deck, a rarity
        /// maximum of 3, 1 copy pending and 5 owned, the result is min(2, 2) = 2.
        /// </summary>
        private string canAddCardToDeck(EditorCard card, out uint limit)
        {
            if (!XDebug.Verify(card != null))
            {
                limit = 0;
                return "InternalError";
            }
            
            if (!card.IsValidInDeck)
            {
                limit = 0;
                return "NotValidInDeck";
            }

            uint deckCount = getPendingCount(DeckUi, inFlightToDeck);
            if (deckCount >= 200u)
            {
                limit = 0;
                return "DeckMaxReached";
            }

            if (isMob) // Ignore rarity
            {
                limit = XMath.Min(4u, 200u - deckCount);
                return null;
            }
            
            uint cardCount = getPendingCount(card.Guid, DeckUi, inFlightToDeck);
            uint limitByRarityAbsolute = GameDatabase.GetMaxCountInDeckByRarity(card.CardData.rarity);
            if (cardCount >= limitByRarityAbsolute)
            {
                limit = 0;
                return getLimitByRarityErrorString(card.Rarity);
            }

            limit = XMath.Min(200u - deckCount, limitByRarityAbsolute - cardCount);
            if (!AllowOverInclude)
            {
                uint limitByCollection = getCollectionCount(card.Guid);
                if (limitByCollection <= cardCount)
                {
                    limit = 0;
                }

                limit = XMath.Min(limit, limitByCollection - cardCount);
            }

            return null;
        }

        /// <summary>
        /// Maps the four handled rarities to their limit keys; any other rarity logs a warning and
        /// returns "InternalError".
        /// </summary>
        private string getLimitByRarityErrorString(CardRarity rarity)
        {
            switch (rarity)
            {
                case CardRarity.Common:
                    return ("DeckMaxCommon");

                case CardRarity.Uncommon:
                    return ("DeckMaxUncommon");

                case CardRarity.Rare:
                    return ("DeckMaxRare");

                case CardRarity.Epic:
                    return ("DeckMaxEpic");

                default:
                    XDebug.LogWarning("Unhandled card rarity: {0}", rarity);
                    break;
            }

            return ("InternalError");
        }

        /// <summary>
        /// The collection card shows the owned count; it counts as owned and valid when that count
        /// is non-zero, and as deck-phantom when the deck holds more than are owned. The pips show
        /// owned, in-deck and excess copies: owning 2 with 3 in the deck gives an excess of 1.
        /// </summary>
        private void updateCollectionCardCount(GUID cardguid, bool scrollTo)
        {
            uint collectionCount = getCollectionCount(cardguid);
            uint deckCount = Deck.GetCardCount(cardguid);
            bool owned = collectionCount != 0;
            bool valid = owned;
            bool deckPhantom = deckCount > collectionCount;

            CardData card = CardDatabase.Instance.GetCardData(cardguid);
            if (!XDebug.Verify(card != null))
            {
                return;
            }

            bool isFullArt = card.IsFullArt;
            CollectionUi.SetCardCount(cardguid, collectionCount, owned, valid, isFullArt,
                deckPhantom, scrollTo);

            // update pips
            EditorCard collectionCard = CollectionUi.FindCard(cardguid) as EditorCard;
            if (collectionCard != null)
            {
                collectionCard.SetupPipCount(collectionCount, deckCount,
                    (uint) Math.Max(0, (int) (deckCount - collectionCount)));
            }
        }

        /// <summary>
        /// Pushes this scene first so the collection screen can return to it.
        /// </summary>
        public void OnCollectionButtonClicked()
        {
            ClientController.Instance.PushScene("DeckEditor");
            ClientController.Instance.ShowCardCollection();
        }

        /// <summary>
        /// Clears the modified flag and all modal state before loading the previous scene.
        /// </summary>
        public void exit()
        {
            hasBeenModified = false;
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            ModalStates.Instance.HardReset();
            ClientController.Instance.LoadLastScene();
        }

        /// <summary>
        /// In-flight animations are cancelled first. A custom back action then replaces the save
        /// panel.
        /// </summary>
        public void OnBackButtonPressed()
        {
            finishInFlightCards();

            if (HasBackAction)
            {
                BackAction();
            }
            else
            {
                displayBackPanel();
            }
        }

        /// <summary>
        /// Escape first closes the top modal, then the collection filters, and only then acts as
        /// Back.
        /// </summary>
        public void EscapeKeyHandler()
        {
            if (Application.isFocused)
            {
                if (ModalStates.TryEscape())
                {
                    return;
                }

                if (CollectionUi != null && CollectionUi.Filters != null && CollectionUi.Filters.TryEscape())
                {
                    return;
                }
                OnBackButtonPressed();
            }
        }

        /// <summary>
        /// Refused in draft mode. An unmodified deck exits at once. Otherwise the panel opens as
        /// the SettingsMenu modal, and clearing that modal hides it.
        /// </summary>
        private void displayBackPanel()
        {
            if (!XDebug.Verify(!DraftFilter))
            {
                return;
            }

            if (!hasBeenModified)
            {
                exit();
                return;
            }

            BackPanel.gameObject.SetActive(true);
            ModalStates.Instance.Set(ModalState.SettingsMenu, null,
                () => { BackPanel.gameObject.SetActive(false); });
            GlobalSingleton<AudioData>.Instance.UiNotificationLow?.Play2D(0.0f, -1f, 1f, 0f);
        }

        /// <summary>
        /// Validation is skipped for isMob or SkipDeckValidation. A deck that cannot be equipped is
        /// not saved when it is the deck selected for a match; otherwise the user is asked whether
        /// to save anyway, with the phantom message when it applies.
        /// </summary>
        public void OnSettingsSaveAndExitButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            if (!isMob && !SkipDeckValidation)
            {
                Deck.Validate(Collection, Relics, ClientController.Instance.IsMob,
                    ClientController.Instance.GameSettings);
                if (!Deck.IsEquippable)
                {
                    if (ClientController.Instance.MatchSelectedDeckId.IsValid &&
                        Deck.Dbid == ClientController.Instance.MatchSelectedDeckId)
                    {
                        GameDialog.Show(Localization.Get("Match_DeckInUse"),
                            Localization.Get("OK"),
                            tok => { GameDialog.Hide(tok); });
                    }
                    else
                    {
                        GameDialog.Show(
                            Localization.GetFormatted(Deck.IsPhantom
                                ? "InvalidDeckPrompt_Phantom"
                                : "InvalidDeckPrompt", MinDeckSize),
                            Localization.Get("Yes"),
                            tok =>
                            {
                                GameDialog.Hide(tok);
                                saveAndExit();
                            },
                            Localization.Get("No"),
                            tok => { GameDialog.Hide(tok); });
                    }

                    return;
                }

                // A slot counts as set when the deck's modifier is valid and is not the default
                // relic. If either slot is unset while the player owns a non-default relic of that
                // type, the user is asked before saving. For example, a deck using the default
                // path while Relics holds another Path card triggers the prompt.
                GUID deckPath = Deck.PathPlayerModifier;
                GUID deckPower = Deck.PowerPlayerModifier;
                GUID defaultPath = CardDatabase.Instance.Relics.DefaultPath != null
                    ? CardDatabase.Instance.Relics.DefaultPath.guid
                    : GUID.Invalid;
                GUID defaultPower = CardDatabase.Instance.Relics.DefaultPower != null
                    ? CardDatabase.Instance.Relics.DefaultPower.guid
                    : GUID.Invalid;
                bool expectPath = deckPath != GUID.Invalid && deckPath != defaultPath;
                bool expectPower = deckPower != GUID.Invalid && deckPower != defaultPower;

                if (!expectPath || !expectPower)
                {
                    bool have_relicPower = false;
                    bool have_relicPath = false;
                    foreach (GUID relic in Relics)
                    {
                        if (relic != defaultPath && relic != defaultPower)
                        {
                            CardData card = CardDatabase.Instance.GetCardData(relic);
                            if (card != null)
                            {
                                if (card.type == CardType.Power)
                                {
                                    have_relicPower = true;
                                }
                                else if (card.type == CardType.Path)
                                {
                                    have_relicPath = true;
                                }
                            }
                        }
                    }

                    if ((!expectPower && have_relicPower) || (!expectPath && have_relicPath))
                    {
                        GameDialog.Show(
                            Localization.GetFormatted("SetPathAndPowerPrompt"),
                            Localization.Get("Yes"),
                            tok =>
                            {
                                GameDialog.Hide(tok);
                                saveAndExit();
                            },
                            Localization.Get("No"),
                            tok => { GameDialog.Hide(tok); });
                        return;
                    }
                }
            }

            saveAndExit();
        }

        public void OnSettingsExitWithoutSavingButtonClicked()
        {
            if (XDebug.Verify(!DraftFilter))
            {
                exit();
            }
        }

        public void OnSettingsCancelButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
        }

        /// <summary>
        /// Refused in draft mode. The back panel is made non-interactable so it cannot be pressed
        /// again, and exit runs from the save callback. Equipping is requested right after the save
        /// starts, and only for a deck that has a Dbid and is equippable.
        /// </summary>
        private void saveAndExit()
        {
            if (!XDebug.Verify(!DraftFilter))
            {
                return;
            }

            if (XDebug.Verify(backPanelCanvasGroup != null))
            {
                backPanelCanvasGroup.interactable = false;
            }

            ClientController.Instance.SaveDeck(Deck, () => { exit(); });
            if (Deck.Dbid != DBID.Invalid && Deck.IsEquippable)
            {
                ClientController.Instance.SetEquippedDeck(Deck.Dbid);
            }
        }

        /// <summary>
        /// Unlike setupLayout, this only toggles the chosen layout and leaves the other one as it
        /// is.
        /// </summary>
        private void showDeckEditorLayout(bool value)
        {
            GameObject go = IsVerticalDeckEditor ? VerticalEditorLayout : HorizontalEditorLayout;
            if (XDebug.Verify(go != null))
            {
                go.SetActive(value);
            }
        }

        public void OnSettingsNameButtonClicked()
        {
            finishInFlightCards();

            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            if (XDebug.Verify(ArtSelectorUi != null))
            {
                ArtSelectorUi.Show(Deck);
            }
        }

        public void OnExportButtonClicked()
        {
            finishInFlightCards();

            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            exportDeck();
        }

        /// <summary>
        /// Copies the deck's human-readable text to the system clipboard and confirms; nothing
        /// happens when the text is empty.
        /// </summary>
        private void exportDeck()
        {
            string export = Deck.ExportHumanReadable();
            if (!string.IsNullOrEmpty(export))
            {
                GUIUtility.systemCopyBuffer = export;
                GameDialog.ShowOk(Localization.Get("DeckExported"), null);
            }
        }

        public void OnImportButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            importDeck();
        }

        /// <summary>
        /// Cancels in-flight animations, reports an empty clipboard, and asks for confirmation
        /// before overwriting a deck that already has cards.
        /// </summary>
        private void importDeck()
        {
            finishInFlightCards();

            string import = GUIUtility.systemCopyBuffer;
            if (string.IsNullOrEmpty(import))
            {
                GameDialog.ShowOk(Localization.Get("DeckImportEmptyClipboard"), null);
                return;
            }

            if (Deck != null && Deck.Count > 0)
            {
                GameDialog.Show(Localization.Get("DeckImportConfirm"), Localization.Get("OK"),
                    tok =>
                    {
                        importDeck(import);
                        GameDialog.Hide(tok);
                    },
                    Localization.Get("Cancel"),
                    tok => { GameDialog.Hide(tok); });
            }
            else
            {
                importDeck(import);
            }
        }

        /// <summary>
        /// Shows the import error dialog when parsing gives null, an empty deck, or a deck that
        /// could not be applied.
        /// </summary>
        private void importDeck(string import)
        {
            Deck deck = Deck.Import(import);
            if (deck != null && deck.Count > 0 && importDeck(deck))
            {
                return;
            }

            GameDialog.ShowOk(Localization.Get("DeckImportError"), null);
        }

        /// <summary>
        /// The imported data is written into the current Deck object rather than replacing it. The
        /// name is taken only when non-empty, while the art, player modifiers and cards are always
        /// replaced. The histogram is then rebuilt and both views refreshed. Scrolling is turned
        /// back on in the finally block, even if an exception escapes.
        /// </summary>
        private bool importDeck(Deck deck)
        {
            if (!XDebug.Verify(DeckUi != null))
            {
                return false;
            }

            if (!XDebug.Verify(deck != null && deck.Cards != null))
            {
                return false;
            }

            try
            {
                disableScrolling();

                if (!string.IsNullOrEmpty(deck.Name))
                {
                    Deck.Name = deck.Name;
                }

                Deck.Art = deck.Art;

                Deck.ClearPlayerModifiers();
                if (deck.PlayerModifiers != null)
                {
                    foreach (GUID player_modifier in deck.PlayerModifiers)
                    {
                        Deck.SetPlayerModifier(player_modifier);
                    }
                }

                Deck.SetAllCards(deck.Cards);
                CardHistogram histogram = Histogram;
                if (XDebug.Verify(histogram != null))
                {
                    histogram.Clear();
                    foreach (KeyValuePair<GUID, CardList.CardInfo> kv in Deck)
                    {
                        histogram.Add(CardDatabase.Instance.GetCardData(kv.Key), kv.Value.Count);
                    }
                }

                SetModified();
                DeckUi.RefreshCards();
                DeckUi.UpdateDeckName();
                DeckUi.UpdateCardCount();
                CollectionUi.RefreshCards();
            }
            finally
            {
                enableScrolling();
            }

            return true;
        }

        public void OnSnapshotButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            snapshotDeck();
        }

        protected IEnumerator snapshotDeck()
        {
            if (!XDebug.Verify(RenderToTextureCamera != null))
            {
                yield return null;
            }

            yield return TempObject.WaitForFixedUpdate;
        }

        /// <summary>
        /// The first call creates the panel. Later calls show it and register the RelicSelection
        /// modal, whose clear action hides it, unless that modal is already active.
        /// </summary>
        protected void showRelicSelectionPanel()
        {
            if (RelicSelectionPanel == null)
            {
                if (!XDebug.Verify(RelicSelectionPanelPrefab != null && LoadInParent))
                {
                    return;
                }

                RelicSelectionPanel = RelicSelectionPanel.InstantiateAndShow(this);
            }
            else
            {
                if (ModalStates.Instance.IsActive(ModalState.RelicSelection))
                {
                    XDebug.Verify(RelicSelectionPanel.IsActive());
                }
                else
                {
                    ModalStates.Instance.Set(ModalState.RelicSelection, RelicSelectionPanel,
                        () => { RelicSelectionPanel.Hide(); });
                    RelicSelectionPanel.Show();
                }
            }
        }

        #region Error Handling.

        private bool isMob
        {
            get { return ClientController.Instance.IsMob; }
        }

        /// <summary>
        /// Shows the message with an OK button, passing it through Localization first unless
        /// localize is false.
        /// </summary>
        private void errorDialog(string message, bool localize = true)
        {
            if (localize)
            {
                message = Localization.Get(message);
            }

            GameDialog.Show(message, Localization.Get("OK"), null);
        }

        /// <summary>
        /// Like errorDialog, but pressing OK loads the main menu.
        /// </summary>
        private void fatalError(string message, bool localize = true)
        {
            if (localize)
            {
                message = Localization.Get(message);
            }

            GameDialog.Show(message, Localization.Get("OK"),
                delegate(int tok) { ClientController.Instance.LoadMainMenu(); });
        }

        #endregion

        /// <summary>
        /// Clears the static settings so a later open without ShowDeckEditor starts from defaults.
        /// </summary>
        public override void OnDestroy()
        {
            s_settings = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Restarts the safe-area pass whenever this rect changes size.
        /// </summary>
        protected void OnRectTransformDimensionsChange()
        {
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());
        }

        /// <summary>
        /// Yields one frame before reading the canvas's safe-area offsets and applying them to the
        /// histogram.
        /// </summary>
        private IEnumerator updateSafeArea()
        {
            yield return null;
            if (XDebug.Verify(Histogram != null))
            {
                Margin validMargin =
                    SafeAreaFitter.GetOffsetsInCanvasCoordinates(transform.GetComponent<Canvas>());
                Histogram.UpdateSafeArea(validMargin);
            }
        }

        #region Private variables.

        private Canvas canvas;
        /// <summary>
        /// Set by every edit and cleared by exit. It decides whether Back exits at once or shows
        /// the save panel.
        /// </summary>
        private bool hasBeenModified;
        private BaseEditorCard selectedCard;
        private BaseEditorCard zoomedCard;
        private EditorCard draggingCard;
        private bool keyboardActivated;
        private bool touchActivated;
        /// <summary>
        /// The view that keyboard and controller navigation act on. It follows the selected card
        /// and starts as the collection view.
        /// </summary>
        private CardScrollUi activePanel;
        private Dangly dangly;
        /// <summary>
        /// Starts at 0, so an early second click can still count as a double click;
        /// ClearDoubleClick sets it to negative infinity.
        /// </summary>
        private float lastClickTime;
        private BaseEditorCard lastClickCard;
        private Coroutine DelayedCardSingleClickCoroutine;
        private int LastMarqueeMessage;
        /// <summary>
        /// The next tutorial stage, post-incremented by DoShowTutorial and reset to 0 by
        /// OnHelpClicked.
        /// </summary>
        private int DeckEditorHelpStage;
        private CanvasGroup backPanelCanvasGroup;
        private Coroutine updateSafeAreaCoroutine;
        /// <summary>
        /// Per-axis registers for the controller handlers: repeat state for the X axes,
        /// edge-detection state for the Y axes, and the trigger latch for LRTrigger.
        /// </summary>
        private float controllerDpadX;
        private float controllerDpadY;
        private float controllerLeftStickX;
        private float controllerLeftStickY;
        private float controllerLRTrigger;
        private static EditorSettings s_settings;

        #endregion
    }
}
