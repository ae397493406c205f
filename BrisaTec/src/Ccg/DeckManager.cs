/*
 * Shows the player's decks as slugs in a scroll view and handles choosing, creating, copying,
 * editing, deleting and practicing with them. Show runs init once, then refreshDecks asks
 * ClientController for the decklist, and its callback onGetDecks builds or reconciles the slugs,
 * sorts them, picks a current deck and refreshes every button's state. The deckSlugs list is
 * handed to the scroll view in init and shared with it; this class sorts it, removes from it and
 * indexes it with the scroll view's Current index. Actions that leave the panel disable input,
 * request data, play an animation and then poll in waitForLoad before hiding and opening the
 * editor, or show the panel again on timeout.
 */
using BrisaTec.Util;
using Caldavo;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Show and Hide override the base panel so that the canvas group and scroll view input follow
    /// the panel's visibility.
    /// </summary>
    public class DeckManager : XBandPanel<DeckManager>
    {
        /// <summary>
        /// Optional in-scene editor; when it is null, ShowDeckEditor pushes a scene and opens the
        /// editor through ClientController instead.
        /// </summary>
        public DeckEditorUi DeckEditor;
        public DeckManagerScrollView DeckManagerScrollView;
        /// <summary>
        /// Its interactable flag gates input: the select, new, copy, edit and practice paths return
        /// early while it is false, and enable and Hide set it.
        /// </summary>
        public CanvasGroup CanvasGroup;

        public ProxyButton SelectButton;
        public ProxyButton NewButton;
        public ProxyButton CopyButton;
        public ProxyButton EditButton;
        public ProxyButton DeleteButton;
        public ProxyButton PracticeButton;

        public Text DeckStats;
        public Button DeckStatsButton;

        /// <summary>
        /// Picked per slug in updateSlug: the legal material and colour when the deck counts as
        /// valid, the invalid ones otherwise.
        /// </summary>
        public Material LegalDeckArtMaterial;
        public Material InvalidDeckArtMaterial;
        public Color LegalDeckNameColor;
        public Color InvalidDeckNameColor;

        /// <summary>
        /// addDeck and onClickNewButton use the featured prefab for featured decks; copies are
        /// always built from DeckSlugPrefab.
        /// </summary>
        public DeckSlug DeckSlugPrefab;
        public DeckSlug FeaturedDeckSlugPrefab;
        public DeckStatsDialog DeckStatsDialogPrefab;

        public MObject SelectSound;

        /// <summary>
        /// Cycles ClientController.DeckManagerSort and shows the localized label of the active
        /// mode.
        /// </summary>
        public BrisaTec.Util.XButton SortButton;
        /// <summary>
        /// Lets init return at once on later Show calls, so click handlers and the OnCurrentChanged
        /// subscription are added only once.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Shown through fatalError when ClientController has no DeckList.
        /// </summary>
        private const string errorRetrievingDecklist = "Error retrieving decklist.";
        /// <summary>
        /// Slugs in display order; this list object is passed to the scroll view in init and every
        /// index used here refers to it.
        /// </summary>
        private List<DeckSlug> deckSlugs = new List<DeckSlug>();
        /// <summary>
        /// Set by enableButtonPanel; false while the panel is hidden or an action is running, which
        /// disables all action buttons and suppresses the new/copy tooltip.
        /// </summary>
        private bool isButtonPanelInteractable = true;

        /// <summary>
        /// Last is a count marker, not a mode: onClickSortButton wraps modulo it, so the cycle goes
        /// LastPlayed (0), LastModified (1), Name (2) and back to LastPlayed.
        /// </summary>
        public enum DeckSortMode
        {
            LastPlayed,
            LastModified,
            Name,
            Last
        }

        /// <summary>
        /// Any value without a label, such as Last, logs a warning and shows "??" on the sort
        /// button.
        /// </summary>
        private static string GetDeckSortModeLabel(DeckSortMode deckSortMode)
        {
            switch (deckSortMode)
            {
                case DeckSortMode.LastModified:
                    return Localization.Get("DeckManagerSort_LastModified");
                case DeckSortMode.LastPlayed:
                    return Localization.Get("DeckManagerSort_LastPlayed");
                case DeckSortMode.Name:
                    return Localization.Get("DeckManagerSort_Name");
                default:
                    XDebug.LogWarning("Unsupported deck manager sort " + deckSortMode + ".");
                    return "??";
            }
        }

        /// <summary>
        /// True from refreshDecks until onGetDecks runs; while true every action button is
        /// disabled.
        /// </summary>
        private bool isRefreshingDecks;

        /// <summary>
        /// Marks the refresh and updates buttons before the request so nothing can act on a stale
        /// list; buttons stay disabled until the callback reaches onGetDecks.
        /// </summary>
        private void refreshDecks()
        {
            isRefreshingDecks = true;
            updateButtonsInteractable();
            ClientController.Instance.RetrieveDecklist(delegate
            {
                onGetDecks();
            });
        }

        /// <summary>
        /// Uses activeSelf, so it reports this object's own active flag regardless of its parents.
        /// </summary>
        public bool Visible
        {
            get { return gameObject.activeSelf; }
        }

        /// <summary>
        /// Wires the scroll view and buttons once; references that fail XDebug.Verify are reported
        /// and skipped rather than stopping the rest of the setup.
        /// </summary>
        private void init()
        {
            if (initialized)
            {
                return;
            }

            if (XDebug.Verify(DeckManagerScrollView != null))
            {
                // The OnCurrentChanged subscription keeps the button states and stats text in step
                // with whichever slug becomes current.
                DeckManagerScrollView.AutoSelectOnScroll = false;
                DeckManagerScrollView.OnCurrentChanged += onCurrentDeckChanged;
                DeckManagerScrollView.Init(deckSlugs);
            }

            ProxyButton.VerifySetButtonClickHandler(SelectButton, onClickSelectButton);
            ProxyButton.VerifySetButtonClickHandler(EditButton, onClickEditButton);
            ProxyButton.VerifySetButtonClickHandler(DeleteButton, onClickDeleteButton);
            ProxyButton.VerifySetButtonClickHandler(PracticeButton, onClickPracticeButton);

            if (XDebug.Verify(SortButton != null))
            {
                SortButton.SetClickAction(onClickSortButton);
                SortButton.SetText(GetDeckSortModeLabel(ClientController.Instance.DeckManagerSort));
            }

            if (XDebug.Verify(NewButton != null))
            {
                NewButton.SetButtonClickHandler(onClickNewButton);
                // Lets the disabled New and Copy buttons still show their tooltip, which is how
                // the max-decks reason reaches the player.
                NewButton.Instance.IsTooltipShownWhenNotInteractable = true;
            }

            if (XDebug.Verify(CopyButton != null))
            {
                CopyButton.SetButtonClickHandler(onClickCopyButton);
                CopyButton.Instance.IsTooltipShownWhenNotInteractable = true;
            }

            updateButtonsInteractable();
            initialized = true;
        }

        /// <summary>
        /// Three results: an empty string for a temporary block (refresh running, no digests yet,
        /// panel disabled) with no tooltip, the "MaxDecksReached" key when the deck count has
        /// reached Globals.MaxDecksCount, and null when creating is allowed; only null enables New
        /// and Copy.
        /// </summary>
        private string getNewAndCopyButtonInteractableError()
        {
            var decks = ClientController.Instance.DeckDigests;

            if (isRefreshingDecks || decks == null || !isButtonPanelInteractable)
            {
                return string.Empty;
            }

            if (decks.Count >= Globals.MaxDecksCount)
            {
                return "MaxDecksReached";
            }

            return null;
        }

        private void updateButtonsInteractable()
        {
            var newAndCopyTooltip = getNewAndCopyButtonInteractableError();
            // Empty collapses to null, so the temporary blocks disable the buttons without showing
            // any tooltip.
            var tooltip = (string.IsNullOrEmpty(newAndCopyTooltip)) ? null : newAndCopyTooltip;

            if (NewButton != null)
            {
                NewButton.Tooltip = tooltip;
            }

            if (CopyButton != null)
            {
                CopyButton.Tooltip = tooltip;
            }

            // A refresh in progress overrides the panel flag, so Show can enable the panel before
            // the decklist has arrived without enabling actions.
            var isInteractable = isButtonPanelInteractable && !isRefreshingDecks;
            var equippedId = ClientController.Instance.EquippedDigest != null ? ClientController.Instance.EquippedDigest.Dbid : DBID.Invalid;
            var isSelected = false;
            var isUsable = false;
            var isFeatured = false;

            // CurrentSlug may be null, for example with no decks; then every flag stays false and
            // the stats text is blank.
            var currentSlug = DeckManagerScrollView.CurrentSlug;
            string deckStats = "";
            if (currentSlug != null)
            {
                isSelected = currentSlug.Dbid == equippedId;
                isUsable = ClientController.Instance.IsDeckUsable(currentSlug.Dbid);

                var deck = ClientController.Instance.DeckList.Get(currentSlug.Dbid);
                if (deck != null)
                {
                    isFeatured = deck.IsFeatured;
                    if (deck.IsFeatured)
                    {
                        // Featured decks show a localized label in place of their stats text.
                        deckStats = Localization.Get("DeckManager_Featured");
                    }
                    else
                    {
                        deckStats = deck.StatsDesc;
                    }
                }
            }

            if (XDebug.Verify(DeckStats != null))
            {
                DeckStats.text = deckStats;
                if (XDebug.Verify(DeckStatsButton != null))
                {
                    // The stats button only works when there is text; existing listeners are
                    // removed first so repeated refreshes do not stack click handlers.
                    DeckStatsButton.interactable = !string.IsNullOrEmpty(deckStats);
                    DeckStatsButton.onClick.RemoveAllListeners();
                    DeckStatsButton.onClick.AddListener(onClickDeckStatsButton);
                }
            }

            // Featured decks are labelled View, matching the Readonly flag ShowDeckEditor sets for
            // them when it goes through ClientController.ShowEditor.
            ProxyButton.VerifySetButtonText(EditButton, isFeatured ? "DeckManager_View" : "DeckManager_Edit");
            ProxyButton.VerifySetButtonInteractable(NewButton, isInteractable && newAndCopyTooltip == null);
            ProxyButton.VerifySetButtonInteractable(CopyButton, isInteractable && newAndCopyTooltip == null);
            // Equipping needs a usable deck that is not already equipped, and is never allowed in
            // mob mode.
            ProxyButton.VerifySetButtonInteractable(SelectButton,
                isInteractable && deckSlugs.Count > 0 && !isSelected && isUsable && !ClientController.Instance.IsMob);
            ProxyButton.VerifySetButtonInteractable(EditButton, isInteractable && deckSlugs.Count > 0);
            // Deleting is blocked for featured decks and in mob mode.
            ProxyButton.VerifySetButtonInteractable(DeleteButton,
                isInteractable && deckSlugs.Count > 0 && !ClientController.Instance.IsMob && !isFeatured);
            // Practice needs some deck equipped and the current deck usable; onClickPracticeButton
            // then starts practice with the current slug's deck.
            ProxyButton.VerifySetButtonInteractable(PracticeButton,
                isInteractable && deckSlugs.Count > 0 && equippedId != DBID.Invalid && isUsable);
        }

        /// <summary>
        /// The first load builds the slugs and later loads reconcile them in place. The current
        /// deck is the last edited deck if its digest still exists, else the equipped deck; when
        /// neither is found FindIndex gives -1 and Max moves it to 0, the first slug.
        /// </summary>
        private void onGetDecks()
        {
            isRefreshingDecks = false;

            if (deckSlugs.Count > 0)
            {
                updateSlugs();
            }
            else
            {
                initSlugs();
            }

            DeckManagerScrollView.Show(true);

            DBID selectedDeck = DBID.Invalid;
            if (ClientController.Instance.HasDigest(ClientController.Instance.LastEditedDeck))
            {
                selectedDeck = ClientController.Instance.LastEditedDeck;
            }
            else if (ClientController.Instance.EquippedDigest != null)
            {
                selectedDeck = ClientController.Instance.EquippedDigest.Dbid;
            }

            if (deckSlugs.Count > 0)
            {
                var current = XMath.Max(0, deckSlugs.FindIndex(ii => ii.Dbid == selectedDeck));
                DeckManagerScrollView.Select(current, false);
            }

            updateButtonsInteractable();
        }

        /// <summary>
        /// Rebuilds from an empty scroll view; featured decks are added only when
        /// DisplayFeaturedDecks is set, and sortDecks fixes the final order.
        /// </summary>
        private void initSlugs()
        {
            if (!XDebug.Verify(DeckManagerScrollView != null))
            {
                return;
            }

            DeckManagerScrollView.Clear();

            var decks = ClientController.Instance.DeckList;
            if (!XDebug.Verify(decks != null))
            {
                fatalError(errorRetrievingDecklist);
                return;
            }

            foreach (var deck in decks.Decks)
            {
                if ((deck.Flags & DeckFlags.Featured) == 0 ||
                    ClientController.Instance.DisplayFeaturedDecks)
                {
                    addDeck(deck);
                }
            }

            sortDecks(true);
        }

        /// <summary>
        /// Art falls back to Globals.NewDeckArt when the digest has none. In mob mode every deck
        /// counts as valid; otherwise it must be standard legal and not phantom. Selected marks the
        /// equipped deck.
        /// </summary>
        private void updateSlug(DeckSlug slug, Deck deck)
        {
            var digest = deck.GetDigest();

            var art = digest.Art != GUID.Invalid ? digest.Art : Globals.NewDeckArt;
            var isValid = ClientController.Instance.IsMob || (digest.IsStandardLegal && !digest.IsPhantom);
            var nameColor = isValid ? LegalDeckNameColor : InvalidDeckNameColor;
            var material = isValid ? LegalDeckArtMaterial : InvalidDeckArtMaterial;

            slug.Init(this, digest.Dbid, digest.Name, nameColor, art, material, digest.PathCard, digest.PowerCard, digest.CardColorFlags);
            slug.Invalid = !isValid;
            slug.Selected = ClientController.Instance.EquippedDigest != null && digest.Dbid == ClientController.Instance.EquippedDigest.Dbid;
            slug.LastModified = deck.LastModified;
            slug.LastUsed = deck.LastUsed;
            slug.DeckFlags = deck.Flags;
        }

        /// <summary>
        /// Adds slugs for new decks, updates existing ones by Dbid and removes slugs whose deck is
        /// gone from the DeckList, then re-sorts.
        /// </summary>
        private void updateSlugs()
        {
            var decks = ClientController.Instance.DeckList;
            if (!XDebug.Verify(decks != null))
            {
                fatalError(errorRetrievingDecklist);
                return;
            }

            foreach (var deck in decks.Decks)
            {
                var slug = deckSlugs.Find(ii => ii.Dbid == deck.Dbid);
                if (slug == null)
                {
                    addDeck(deck);
                }
                else
                {
                    updateSlug(slug, deck);
                }
            }

            // Walks backwards so removing index ii does not shift the entries still to be checked.
            for (int ii = deckSlugs.Count - 1; ii >= 0; ii--)
            {
                var slug = deckSlugs[ii];
                if (!decks.HasDeck(slug.Dbid))
                {
                    DeckManagerScrollView.RemoveSlug(ii);
                }
            }

            sortDecks(true);
        }

        /// <summary>
        /// init runs first so handlers exist before any refresh; enableButtonPanel at the end
        /// enables the panel, but isRefreshingDecks keeps the action buttons off until onGetDecks.
        /// </summary>
        public override void Show(bool immediate = false, object param = null)
        {
            init();

            CanvasGroup.interactable = true;
            DeckManagerScrollView.Interactable = true;
            if (PanelHidden)
            {
                // Coming back from a hidden state clears the scroll view before the decklist is
                // requested again.
                DeckManagerScrollView.Clear();
            }
            refreshDecks();
            base.Show(immediate, param);
            TooltipManager<UITooltip>.Clear();
            enableButtonPanel(true, true);
        }

        /// <summary>
        /// Input is turned off before the base hide, so clicks during a hide animation are ignored.
        /// </summary>
        public override void Hide(bool immediate = false)
        {
            CanvasGroup.interactable = false;
            DeckManagerScrollView.Interactable = false;
            base.Hide(immediate);
        }

        /// <summary>
        /// The new mode is stored in ClientController, so it is still in effect the next time the
        /// panel opens; the re-sort here is not immediate.
        /// </summary>
        private void onClickSortButton()
        {
            var deckManagerSort = ClientController.Instance.DeckManagerSort;
            deckManagerSort = (DeckSortMode)(((int)deckManagerSort + 1) % (int)DeckSortMode.Last);
            ClientController.Instance.DeckManagerSort = deckManagerSort;
            sortDecks(false);
            SortButton?.SetText(GetDeckSortModeLabel(deckManagerSort));
        }

        /// <summary>
        /// The current slug object is remembered before sorting because its index can change;
        /// afterwards it is found again by Dbid and reselected, e.g. a current deck moved from
        /// index 3 to 0 gives Select(0). Every mode puts featured decks first, and names break ties
        /// in ascending order; an unknown mode leaves the order as it is.
        /// </summary>
        private void sortDecks(bool immediate)
        {
            var current = DeckManagerScrollView.CurrentSlug;

            switch (ClientController.Instance.DeckManagerSort)
            {
                case DeckSortMode.LastModified:
                    {
                        deckSlugs.Sort((x, y) =>
                        {
                            // Negating the bool comparison puts featured first:
                            // true.CompareTo(false) is 1, so the result is -1 and x sorts ahead.
                            if (x.IsFeatured != y.IsFeatured)
                            {
                                return -x.IsFeatured.CompareTo(y.IsFeatured);
                            }

                            if (x.LastModified != y.LastModified)
                            {
                                // Negated, so the most recently modified deck comes first.
                                return -x.LastModified.CompareTo(y.LastModified);
                            }

                            return x.DeckName.CompareTo(y.DeckName);
                        });
                    }
                    break;
                case DeckSortMode.LastPlayed:
                    {
                        deckSlugs.Sort((x, y) =>
                        {
                            if (x.IsFeatured != y.IsFeatured)
                            {
                                return -x.IsFeatured.CompareTo(y.IsFeatured);
                            }

                            // Decks used more recently come first, with the modification time as
                            // the next tie-break.
                            if (x.LastUsed != y.LastUsed)
                            {
                                return -x.LastUsed.CompareTo(y.LastUsed);
                            }

                            if (x.LastModified != y.LastModified)
                            {
                                return -x.LastModified.CompareTo(y.LastModified);
                            }

                            return x.DeckName.CompareTo(y.DeckName);
                        });
                    }
                    break;
                case DeckSortMode.Name:
                    {
                        deckSlugs.Sort((x, y) =>
                        {
                            if (x.IsFeatured != y.IsFeatured)
                            {
                                return -x.IsFeatured.CompareTo(y.IsFeatured);
                            }

                            return x.DeckName.CompareTo(y.DeckName);
                        });
                    }
                    break;
            }

            DeckManagerScrollView.RefreshSlugs(immediate);

            if (current != null)
            {
                var currentIdx = deckSlugs.FindIndex(ii => ii.Dbid == current.Dbid);
                if (currentIdx >= 0)
                {
                    DeckManagerScrollView.Select(currentIdx, immediate);
                }
            }
        }

        /// <summary>
        /// Records LastEditedDeck so that onGetDecks selects this deck when the panel is shown
        /// again.
        /// </summary>
        private void ShowDeckEditor(Deck deck)
        {
            ClientController.Instance.LastEditedDeck = deck.Dbid;
            if (DeckEditor != null)
            {
                DeckEditor.Show(deck);
            }
            else
            {
                // Without an in-scene editor the scene is pushed and the editor opened with
                // default settings; featured decks open read-only.
                ClientController.Instance.PushScene("MainMenu2", "DeckSelect");

                var settings = new EditorSettings();
                settings.ResetToDefault();
                settings.Deck = deck;
                if (deck.IsFeatured)
                {
                    settings.Flags |= EditorSettings.EFlags.Readonly;
                }
                ClientController.Instance.ShowEditor(settings);
            }
        }

        /// <summary>
        /// Always inserts at index 0; callers rely on sortDecks to put the slug in its proper
        /// place.
        /// </summary>
        private DeckSlug addDeck(Deck deck)
        {
            var prefab = deck.IsFeatured ? FeaturedDeckSlugPrefab : DeckSlugPrefab;
            var slug = DeckManagerScrollView.InsertSlug(prefab, 0);
            updateSlug(slug, deck);
            return slug;
        }

        private void onCurrentDeckChanged()
        {
            updateButtonsInteractable();
        }

        /// <summary>
        /// Checks that Current is a valid index into deckSlugs before equipping the deck at that
        /// index.
        /// </summary>
        private void onClickSelectButton()
        {
            var currentIdx = DeckManagerScrollView.Current;
            if (!XDebug.Verify(currentIdx >= 0 && currentIdx < deckSlugs.Count))
            {
                errorDialog("Invalid deck index", false);
                return;
            }

            selectDeck(deckSlugs[currentIdx], currentIdx);
        }

        /// <summary>
        /// Returns false without changes when input is disabled, the digest is missing, the deck is
        /// not equippable or it is already equipped. After SetEquippedDeck it reads EquippedDigest
        /// back rather than assuming deckDbid, scrolls to that deck, resets Selected on every slug
        /// and plays the select sound.
        /// </summary>
        private bool selectDeck(DeckSlug slug, int index)
        {
            if (!CanvasGroup.interactable)
            {
                return false;
            }

            var deckDbid = deckSlugs[index].Dbid;
            var deckDigest = ClientController.Instance.DeckDigests.Find(ii => ii.Dbid == deckDbid);
            if (!XDebug.Verify(deckDigest != null))
            {
                return false;
            }

            if (!deckDigest.IsEquippable)
            {
                return false;
            }

            if (ClientController.Instance.EquippedDigest != null &&
                ClientController.Instance.EquippedDigest.Dbid == deckDbid)
            {
                return false;
            }

            ClientController.Instance.SetEquippedDeck(deckDbid);

            var selectedDeck = ClientController.Instance.EquippedDigest != null ? ClientController.Instance.EquippedDigest.Dbid : DBID.Invalid;
            var selectedIdx = deckSlugs.FindIndex(ii => ii.Dbid == selectedDeck);
            if (selectedIdx >= 0)
            {
                DeckManagerScrollView.Select(selectedIdx, false);
            }

            foreach (var ii in deckSlugs)
            {
                ii.Selected = ClientController.Instance.EquippedDigest != null &&
                              ii.Dbid == ClientController.Instance.EquippedDigest.Dbid;
            }

            SelectSound?.Play2D();
            updateButtonsInteractable();
            return true;
        }

        /// <summary>
        /// Creates a deck right after the current slug and opens it in the editor once the card
        /// collection has loaded.
        /// </summary>
        private void onClickNewButton()
        {
            if (XDebug.Verify(CanvasGroup != null))
            {
                if (!CanvasGroup.interactable)
                {
                    return;
                }

                if (!XDebug.Verify(ArtDatabase.Instance.ContainsFraming(Globals.NewDeckArt),
                    "Missing new deck art in DeckArtDatabase"))
                {
                    errorDialog("Unable to find new deck art in DeckArtDatabase.", false);
                    return;
                }

                // The new slug goes after the current one: Current 4 of 5 slugs gives index 5 (the
                // end), and Current -1 on an empty list gives 0.
                var idx = XMath.Clamp(DeckManagerScrollView.Current + 1, 0, deckSlugs.Count);
                var uniqueDeckName = Localization.Get("New Deck");

                if (XDebug.Verify(ClientController.Instance.DeckDigests != null))
                {
                    var uniqueNames = new HashSet<string>();
                    foreach (var ii in ClientController.Instance.DeckDigests)
                    {
                        uniqueNames.Add(ii.Name);
                    }

                    // The first name tried is the plain "New Deck" string; while it is taken, the
                    // formatted name is tried with 2, 3 and so on, since startIdx is raised before
                    // each formatted attempt.
                    int startIdx = 1;
                    while (uniqueNames.Contains(uniqueDeckName))
                    {
                        startIdx++;
                        uniqueDeckName = Localization.GetFormatted("New Deck Number", startIdx);
                    }
                }

                var deck = ClientController.Instance.CreateDeck(uniqueDeckName);
                if (!XDebug.Verify(deck != null))
                {
                    errorDialog("Failed to create deck.", false);
                    return;
                }

                // The new deck takes the player's favorite cardback.
                deck.Cardback = ClientController.Instance.FavoriteCardback;

                var prefab = deck.IsFeatured ? FeaturedDeckSlugPrefab : DeckSlugPrefab;
                var slug = DeckManagerScrollView.InsertSlug(prefab, idx);
                if (!XDebug.Verify(slug != null))
                {
                    errorDialog("Failed to add deck to scroll view.", false);
                    return;
                }
                
                // A new deck always starts with the legal colour and material and the default
                // new-deck art.
                slug.Init(this, deck.Dbid, deck.Name, LegalDeckNameColor, Globals.NewDeckArt, LegalDeckArtMaterial,
                    deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);
                DeckManagerScrollView.SnapTo(idx);


                // Input stays off through the animation and loading; the editor path hides the
                // panel, and a failed load shows it again.
                enable(false);

                // The collection is requested here because showEditor waits for HasCollection
                // before opening the editor.
                ClientController.Instance.RetrieveCollection(null);
                // showEditor(Deck) is used because the new deck's object is at hand; it waits only
                // for the collection, not for a deck id.
                DeckManagerScrollView.DoNewAnimation(idx, delegate { showEditor(deck); });
            }
        }

        /// <summary>
        /// Copies the current deck: builds a copy slug with a unique name, loads the collection and
        /// the source deck, animates, then copyDeck opens a clone in the editor.
        /// </summary>
        private void onClickCopyButton()
        {
            if (deckSlugs.Count <= 0)
            {
                return;
            }

            if (XDebug.Verify(CanvasGroup != null && DeckManagerScrollView.Current < deckSlugs.Count))
            {
                if (!CanvasGroup.interactable)
                {
                    return;
                }

                var currentIdx = DeckManagerScrollView.Current;

                // Current was only checked against the upper bound above; this also rejects
                // negative indices.
                if (!XDebug.Verify(currentIdx >= 0 && currentIdx < deckSlugs.Count))
                {
                    errorDialog("Invalid deck index", false);
                    return;
                }

                var original = deckSlugs[currentIdx];
                if (!XDebug.Verify(original != null && original.Dbid != DBID.Invalid))
                {
                    errorDialog("Failed to copy deck", false);
                    return;
                }

                var name = copyDeckName(original.DeckName);

                var idx = 0;
                var copy = DeckManagerScrollView.CopySlug(DeckSlugPrefab, currentIdx, out idx);
                if (!XDebug.Verify(copy != null && idx >= 0))
                {
                    errorDialog("Failed to copy deck", false);
                    return;
                }
                // The copy slug has DBID.Invalid because no deck exists for it yet; OnPointerClick
                // ignores slugs with that id.
                copy.Init(this, DBID.Invalid, name, original.NameColor, original.DeckArt, original.ArtMaterial,
                    original.PathCard, original.PowerCard, original.CardColorFlags);

                enable(false);

                ClientController.Instance.RetrieveCollection(null);

                // The source deck is requested so that copyDeck's waitForLoad can find it with
                // HasDeck.
                ClientController.Instance.RetrieveDeck(original.Dbid, null);

                copy.transform.localPosition =
                    original.transform.localPosition + new Vector3(0, 0, -10) /*Hax to deal with offset animation*/;
                copy.transform.localScale = original.transform.localScale;

                DeckManagerScrollView.DoCopyAnimation(currentIdx, delegate { copyDeck(original.Dbid, name); });
            }
        }

        /// <summary>
        /// Waits for the collection and the source deck, hides the panel and opens a clone with no
        /// id under the new name. The Featured flag is cleared, so copying a featured deck gives an
        /// editable deck. On timeout the panel is shown again.
        /// </summary>
        private void copyDeck(DBID deckId, string name)
        {
            if (!XDebug.Verify(deckId != DBID.Invalid))
            {
                errorDialog("Error copying deck.", false);
                return;
            }

            StartCoroutine(waitForLoad(deckId, delegate
            {
                Hide();
                var deck = ClientController.Instance.GetDeck(deckId);
                if (!XDebug.Verify(deck != null))
                {
                    errorDialog("Error retrieving deck or collection", false);
                    Show();
                    return;
                }

                var clone = deck.Clone(DBID.Invalid);
                clone.Name = name;
                clone.Flags &= ~DeckFlags.Featured;

                ShowDeckEditor(clone);
            }, delegate { Show(); }));
        }

        /// <summary>
        /// Ignored while input is disabled; otherwise loads the collection and deck, then opens the
        /// editor after the edit animation.
        /// </summary>
        private void editDeck(DeckSlug slug, int index)
        {
            if (!CanvasGroup.interactable)
            {
                return;
            }

            enable(false);

            ClientController.Instance.RetrieveCollection(null);

            ClientController.Instance.RetrieveDeck(slug.Dbid, null);

            DeckManagerScrollView.DoEditAnimation(index, delegate { showEditor(slug.Dbid); });
        }

        /// <summary>
        /// Clicking a slug that is not current only scrolls to it; clicking the current slug equips
        /// it, and a double click opens it for editing. Slugs without a valid Dbid are ignored.
        /// </summary>
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData, DeckSlug slug)
        {
            if (slug != null && slug.Dbid != DBID.Invalid)
            {
                var index = deckSlugs.FindIndex(ii => ii == slug);
                if (index >= 0)
                {
                    var currentIdx = DeckManagerScrollView.Current;
                    if (index == currentIdx)
                    {
                        if (eventData.clickCount > 1)
                        {
                            editDeck(slug, index);
                        }
                        else
                        {
                            selectDeck(slug, index);
                        }
                    }
                    else
                    {
                        DeckManagerScrollView.Select(index, false);
                    }
                }
            }
        }

        /// <summary>
        /// Checks that there is a deck, input is enabled and the current slug has a valid id before
        /// editing it.
        /// </summary>
        private void onClickEditButton()
        {
            if (deckSlugs.Count <= 0)
            {
                return;
            }

            if (!CanvasGroup.interactable)
            {
                return;
            }

            var currentIdx = DeckManagerScrollView.Current;

            if (!XDebug.Verify(currentIdx >= 0 && currentIdx < deckSlugs.Count))
            {
                errorDialog("Invalid deck index", false);
                return;
            }

            var slug = deckSlugs[currentIdx];

            if (!XDebug.Verify(slug != null && slug.Dbid != DBID.Invalid))
            {
                errorDialog("Null deck", false);
                return;
            }

            editDeck(slug, currentIdx);
        }

        /// <summary>
        /// Refuses the deck chosen for a match with a localized message. Otherwise input is
        /// disabled and a confirmation is shown; Cancel hides the dialog and turns input back on.
        /// </summary>
        private void onClickDeleteButton()
        {
            if (deckSlugs.Count <= 0)
            {
                return;
            }

            var index = DeckManagerScrollView.Current;

            if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
            {
                errorDialog("Invalid deck index", false);
                return;
            }

            var slug = deckSlugs[index];

            if (!XDebug.Verify(slug != null && slug.Dbid != DBID.Invalid))
            {
                errorDialog("Null deck", false);
                return;
            }

            if (ClientController.Instance.MatchSelectedDeckId.IsValid && slug.Dbid == ClientController.Instance.MatchSelectedDeckId)
            {
                errorDialog("Match_DeckInUse", true);
                return;
            }

            enable(false);
            GameDialog.Show(Localization.Get("Editor_ConfirmDeckDeletion"), Localization.Get("OK"),
                delegate(int tok) { deleteDeckOk(tok, index, slug.Dbid); }, Localization.Get("Cancel"),
                delegate(int tok)
                {
                    GameDialog.Hide(tok);
                    enable(true);
                });
        }

        /// <summary>
        /// Closes the confirmation, then runs the delete animation and deletes once it finishes.
        /// </summary>
        private void deleteDeckOk(int token, int index, DBID deckId)
        {
            GameDialog.Hide(token);

            DeckManagerScrollView.DoDeleteAnimation(index, delegate { deleteDeck(index, deckId); });
        }

        /// <summary>
        /// Any mismatch or a failed DeleteDeck ends in fatalError, which returns to the main menu.
        /// After removal the previous slug becomes current: deleting index 2 of 3 gives Clamp(1, 0,
        /// 1) = 1, deleting index 0 of 3 gives 0, and an empty list gives 0.
        /// </summary>
        private bool deleteDeck(int index, DBID deckId)
        {
            if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
            {
                fatalError("Failed to delete deck.");
                return false;
            }

            var slug = deckSlugs[index];
            if (!XDebug.Verify(slug.Dbid == deckId))
            {
                fatalError("Failed to delete deck.");
                return false;
            }

            if (!ClientController.Instance.DeleteDeck(deckId))
            {
                fatalError("Failed to delete deck.");
                return false;
            }

            deckSlugs.RemoveAt(index);
            updateButtonsInteractable();
            Destroy(slug.gameObject);

            if (deckSlugs.Count > 0)
            {
                index = XMath.Clamp(index - 1, 0, deckSlugs.Count - 1);
            }
            else
            {
                index = 0;
            }

            DeckManagerScrollView.FinishDeleteAnimation(index, delegate { enable(true); });

            return true;
        }

        /// <summary>
        /// Turning input on while hidden calls Show first, which also requests the decklist again;
        /// the button panel can only be enabled when the panel is visible.
        /// </summary>
        private void enable(bool interactable)
        {
            bool visible = gameObject.activeSelf;
            if (interactable && !visible)
            {
                Show();
                visible = true;
            }

            CanvasGroup.interactable = interactable;

            enableButtonPanel(visible, interactable);
        }

        /// <summary>
        /// Enables the panel only when it is both visible and interactable, then applies that to
        /// the scroll view and every button.
        /// </summary>
        private void enableButtonPanel(bool visible, bool interactable)
        {
            interactable = (visible && interactable);
            isButtonPanelInteractable = interactable;
            DeckManagerScrollView.Interactable = interactable;

            updateButtonsInteractable();
        }

        /// <summary>
        /// Public entry point for refreshing the stats text and button states from outside this
        /// panel.
        /// </summary>
        public void UpdateDeckStats()
        {
            updateButtonsInteractable();
        }

        #region Show Editor...

        /// <summary>
        /// Opens an already loaded deck once the collection is present; it passes DBID.Invalid so
        /// waitForLoad does not wait for a deck download. The editor gets a clone that keeps the
        /// deck's id.
        /// </summary>
        private void showEditor(Deck deck)
        {
            if (!XDebug.Verify(deck != null))
            {
                errorDialog("Null deck", false);
                return;
            }
            
            StartCoroutine(waitForLoad(DBID.Invalid, delegate
            {
                Hide();
                
                if (!XDebug.Verify(deck != null))
                {
                    errorDialog("Failed to retrieve deck", false);
                    Show();
                    return;
                }

                ShowDeckEditor(deck.Clone(deck.Dbid));
            }, delegate { Show(); }));
        }

        /// <summary>
        /// Waits for both the collection and this deck, then opens a clone that keeps the deck's
        /// id; on timeout the panel is shown again.
        /// </summary>
        private void showEditor(DBID deckId)
        {
            if (!XDebug.Verify(deckId != DBID.Invalid))
            {
                errorDialog("Invalid deck id", false);
                return;
            }

            StartCoroutine(waitForLoad(deckId, delegate
            {
                Hide();
                var deck = ClientController.Instance.GetDeck(deckId);
                if (!XDebug.Verify(deck != null))
                {
                    errorDialog("Failed to retrieve deck", false);
                    Show();
                    return;
                }

                ShowDeckEditor(deck.Clone(deck.Dbid));
            }, delegate { Show(); }));
        }

        /// <summary>
        /// Checks at once, then every 0.1 seconds, for up to 120 checks (about 12 seconds).
        /// DBID.Invalid skips the deck check. actionOnLoad runs at most once; if nothing loads in
        /// time, actionOnFail runs instead.
        /// </summary>
        private IEnumerator waitForLoad(DBID deckId, Action actionOnLoad, Action actionOnFail)
        {
            bool success = false;
            for (int ii = 0; ii < 120; ++ii)
            {
                if (ClientController.Instance.HasCollection)
                {
                    if (deckId == DBID.Invalid || ClientController.Instance.HasDeck(deckId))
                    {
                        if (XDebug.Verify(actionOnLoad != null))
                        {
                            actionOnLoad.Invoke();
                            success = true;
                            break;
                        }
                    }
                }

                yield return new WaitForSeconds(0.1f);
            }

            if (!success && actionOnFail != null)
            {
                actionOnFail.Invoke();
            }
        }

        #endregion

        /// <summary>
        /// Strips a trailing " (n)" only when a space comes before the "(", then a leading copy
        /// prefix in any letter case plus the character after it. Example with "Copy of": "Copy of
        /// Aggro (3)" becomes "Copy of Aggro" and then "Aggro".
        /// </summary>
        private string getNameRoot(string name, string copyOfString)
        {
            //special case: remove (#) at end of name
            if (name[name.Length - 1] == ')')
            {
                int maxPos = name.LastIndexOf('(');
                if (maxPos >= 1 && name[maxPos - 1] == ' ')
                {
                    name = name.Substring(0, maxPos - 1);
                }
            }

            //special case: remove copy of x at start of name
            if (name.Length > copyOfString.Length && string.Compare(name, 0, copyOfString, 0, copyOfString.Length, true) == 0)
            {
                name = name.Substring(copyOfString.Length + 1);
            }

            return name;
        }

        /// <summary>
        /// maxDupe becomes 1 if a deck is named exactly the root (case-sensitive), 2 if "Copy of
        /// root" exists, and n if a name starting with the root ends in "(n)". Copying "Aggro" with
        /// only "Aggro" present gives "Copy of Aggro"; with "Copy of Aggro" also present, maxDupe
        /// is 2 and the result is "Aggro (3)".
        /// </summary>
        private string copyDeckName(string original)
        {
            var copyOf = Localization.Get("Copy of");
            var rootName = getNameRoot(original, copyOf);

            var maxDupe = 0;

            foreach (var slug in deckSlugs)
            {
                if (string.Compare(slug.DeckName, rootName, false) == 0)
                {
                    maxDupe = XMath.Max(maxDupe, 1);
                }
                if (slug.DeckName.Length > copyOf.Length && string.Compare(slug.DeckName, 0, copyOf, 0, copyOf.Length, true) == 0)
                {
                    var copiedRootName = slug.DeckName.Substring(copyOf.Length + 1);
                    if (string.Compare(rootName, copiedRootName, true) == 0)
                    {
                        maxDupe = XMath.Max(maxDupe, 2);
                    }
                }

                if (string.Compare(slug.DeckName, 0, rootName, 0, rootName.Length, true) == 0)
                {
                    if (slug.DeckName[slug.DeckName.Length - 1] == ')')
                    {
                        int pos = slug.DeckName.LastIndexOf('(');
                        int copyNumber;
                        if (pos >= 0 &&
                            Int32.TryParse(slug.DeckName.Substring(pos + 1, slug.DeckName.Length - pos - 2), out copyNumber))
                        {
                            maxDupe = XMath.Max(maxDupe, copyNumber);
                        }
                    }
                }
            }

            // The "Copy of" form is used only for the first copy and only when it fits; otherwise
            // the numbered form below is used.
            if (maxDupe <= 1)
            {
                var name = copyOf + " " + rootName;
                if (name.Length <= Globals.MaxDeckNameLength)
                {
                    return name;
                }
            }

            maxDupe++;

            var uniquifier = " (" + maxDupe + ")";
            // The root is cut so that the name plus the suffix fits: with a limit of 20 and " (3)"
            // (4 characters), up to 16 characters of the root are kept.
            var shortName = rootName.Substring(0, XMath.Clamp(Globals.MaxDeckNameLength - uniquifier.Length, 0, rootName.Length)) + uniquifier;
            if (shortName.Length <= Globals.MaxDeckNameLength)
            {
                return shortName;
            }

            // Reached only when even an empty root plus the suffix is longer than the limit.
            return "Deck";
        }

        /// <summary>
        /// Requires an equipped deck and a valid current slug, then shows the coin-limit warning;
        /// only if the player continues is input disabled and practice started with the current
        /// slug's deck after the animation.
        /// </summary>
        private void onClickPracticeButton()
        {
            int currentIdx;

            if (deckSlugs.Count <= 0)
            {
                return;
            }

            if (!CanvasGroup.interactable)
            {
                return;
            }

            var selectedId = ClientController.Instance.EquippedDigest != null ? ClientController.Instance.EquippedDigest.Dbid : DBID.Invalid;
            if (selectedId == DBID.Invalid)
            {
                return;
            }

            currentIdx = DeckManagerScrollView.Current;
            if (!XDebug.Verify(currentIdx >= 0 && currentIdx < deckSlugs.Count))
            {
                errorDialog("Invalid deck index", false);
                return;
            }

            var deck = deckSlugs[currentIdx];
            if (!XDebug.Verify(deck != null && deck.Dbid != DBID.Invalid))
            {
                errorDialog("Null deck", false);
                return;
            }

            ShowCoinLimitWarningIfNeeded(SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent, continueAnyway =>
            {
                if (continueAnyway)
                {
                    enable(false);

                    DeckManagerScrollView.DoEditAnimation(currentIdx, delegate
                    {
                        ClientController.Instance.BeginSinglePlayerPractice(deck.Dbid);
                    });
                }
            });
        }

        /// <summary>
        /// Gets the practice reward preview from the server settings and player data and passes the
        /// coin amount to CoinLimitWarning, which decides whether to warn and calls callback with
        /// the player's choice. The other preview outputs are not used here.
        /// </summary>
        public static void ShowCoinLimitWarningIfNeeded(Transform parent, Action<bool> callback)
        {
            BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Practice, ClientController.Instance.PlayerData, false,
                              out int coinRewardPreview, out bool isCurrencyCapped, out int currencyLimit, out int currencyRedeemedToday, out int maxActiveWeeks);

            CoinLimitWarning.ShowIfNeeded(coinRewardPreview, parent, callback);
        }

        /// <summary>
        /// Opens the stats dialog for the current slug's deck, if there is one in DeckList.
        /// </summary>
        private void onClickDeckStatsButton()
        {
            if (XDebug.Verify(DeckStatsDialogPrefab != null))
            {
                var slug = DeckManagerScrollView.CurrentSlug;
                if (slug != null)
                {
                    var deck = ClientController.Instance.DeckList.Get(slug.Dbid);
                    if (deck != null)
                    {
                        DeckStatsDialog.InstantiateAndShow(DeckStatsDialogPrefab, false, deck);
                    }
                }
            }
        }

        /// <summary>
        /// With localize true the message is treated as a localization key; callers passing literal
        /// English text pass false.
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
        /// Always localizes the message, and confirming with OK loads the main menu.
        /// </summary>
        private void fatalError(string message)
        {
            //Exit to main menu
            GameDialog.Show(Localization.Get(message), Localization.Get("OK"),
                delegate { ClientController.Instance.LoadMainMenu(); });
        }
    }
}
