/*
 * Lets the user edit a copy of a deck editor's card filter toggles, previews how many cards match,
 * and on Apply writes the choices back into the shared CardFilters object. Show copies each source
 * toggle's visibility and value into this panel's own toggles and wires their listeners once.
 * Clicks and keyboard shortcuts flip those toggles, and their listeners run previewFilters.
 * previewFilters builds a FilterInfo from the toggles, cancels any earlier run, and filters the
 * full card list on a worker thread. The result comes back through MainThreadDispatcher and is
 * shown as a count. The ignoreToggle counter keeps listeners quiet while the code itself sets
 * toggles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  /// <summary>
  /// The toggles below belong to this panel only; the matching toggles in CardFilters change only
  /// in onClickApply, so Cancel and Hide leave them as they were.
  /// </summary>
  public class LargeFilterPanel : XPanel {
    /// <summary>
    /// Mana toggles 0 to 5 pair with Filters.GemButtons[0..5] in Show and onClickApply, and with
    /// the keys B, Y, R, G, O and P in Update.
    /// </summary>
    public Toggle filterMana0;
    public Toggle filterMana1;
    public Toggle filterMana2;
    public Toggle filterMana3;
    public Toggle filterMana4;
    public Toggle filterMana5;
    /// <summary>
    /// Type toggles pair with Filters.TypeButtons[0..3] and the keys M, S, E and A.
    /// </summary>
    public Toggle filterCreatures;
    public Toggle filterSpells;
    public Toggle filterLaneEnchantments;
    public Toggle filterArtifacts;
    /// <summary>
    /// Rarity toggles pair with Filters.RarityButtons[0..3]; filterEpics sets the ShowMythics flag
    /// in getFlags.
    /// </summary>
    public Toggle filterCommons;
    public Toggle filterUncommons;
    public Toggle filterRares;
    public Toggle filterEpics;
    /// <summary>
    /// Cost toggles pair with Filters.CostButtons[0..5] and the digit keys 1 to 6, on either the
    /// main row or the keypad.
    /// </summary>
    public Toggle filterCost1;
    public Toggle filterCost2;
    public Toggle filterCost3;
    public Toggle filterCost4;
    public Toggle filterCost5;
    public Toggle filterCost6Plus;
    /// <summary>
    /// Each label is shown or hidden together with its toggle, so a toggle that does not apply to
    /// the source filters vanishes with its caption.
    /// </summary>
    public GameObject filterDraftLabel;
    public Toggle filterDraft;
    public GameObject filterUnownedLabel;
    public Toggle filterUnowned;
    public GameObject filterCraftingLabel;
    public Toggle filterCrafting;
    public Toggle filterWild;
    /// <summary>
    /// Its text is copied from Filters.SearchFilter in Show and back in onClickApply; while it has
    /// focus, Update ignores the single-key shortcuts.
    /// </summary>
    public ProxyInputField SearchFilter;
    /// <summary>
    /// Receives "matched/total" from filterCompleteCallback after each preview finishes.
    /// </summary>
    public Text previewCount;

    public ProxyButton ResetButton;
    public ProxyButton ApplyButton;
    public ProxyButton CancelButton;

    /// <summary>
    /// While this is above zero, onSingleToggle, onGroupToggle and onSearchFieldValueChanged return
    /// at once. Show, setAll and onClickReset raise it while they set toggles from code. It is a
    /// counter, so setAll can nest inside onClickReset without re-enabling the listeners early.
    /// </summary>
    int ignoreToggle;
    /// <summary>
    /// The toggle that was clicked last and the Time.time of that click, which onGroupToggle uses
    /// to spot a double press.
    /// </summary>
    Toggle lastClickedToggle;
    float lastClick;

    /// <summary>
    /// Set on every Show; previewFilters and getEditorCardInfo read them.
    /// </summary>
    CardFilters Filters { get; set; }
    CardList Collection { get; set; }
    Deck Deck { get; set; }

    /// <summary>
    /// False until the first Show ends, so listeners are added only once; later Shows only refresh
    /// visibility and values.
    /// </summary>
    bool initialized;
    /// <summary>
    /// Handle for the coroutine started in OnEnable, passed by ref so only one runs at a time.
    /// </summary>
    Coroutine DeferredInitializeCoroutine;

    /// <summary>
    /// Loads the panel from the given filters, runs one preview and hooks the buttons. It can be
    /// called many times on the same panel.
    /// </summary>
    public void Show(CardList collection, Deck deck, CardFilters filters, bool draft,
                     bool immediate = false) {
      Filters = filters;
      Collection = collection;
      Deck = deck;

      base.Show(immediate);

      if (XDebug.Verify(filters != null)) {
        var previewAction = previewFilters;
        try {
          ++ignoreToggle;
          initToggle(filterUnowned, filterUnownedLabel, filters.filterUnownedCards,
                     val => onSingleToggle(filterUnowned, previewAction));
          initToggle(filterDraft, filterDraftLabel, filters.filterZero,
                     val => onSingleToggle(filterDraft, previewAction));
          // Every toggle in a group passes the whole group, so onGroupToggle can compare the
          // clicked toggle with its siblings.
          initToggle(filterMana0, null, Filters.GemButtons[0], val => {
            onGroupToggle(filterMana0, previewAction, filterMana0, filterMana1, filterMana2,
                          filterMana3, filterMana4, filterMana5);
          });
          initToggle(filterMana1, null, Filters.GemButtons[1], val => {
            onGroupToggle(filterMana1, previewAction, filterMana0, filterMana1, filterMana2,
                          filterMana3, filterMana4, filterMana5);
          });
          initToggle(filterMana2, null, Filters.GemButtons[2], val => {
            onGroupToggle(filterMana2, previewAction, filterMana0, filterMana1, filterMana2,
                          filterMana3, filterMana4, filterMana5);
          });
          initToggle(filterMana3, null, Filters.GemButtons[3], val => {
            onGroupToggle(filterMana3, previewAction, filterMana0, filterMana1, filterMana2,
                          filterMana3, filterMana4, filterMana5);
          });
          initToggle(filterMana4, null, Filters.GemButtons[4], val => {
            onGroupToggle(filterMana4, previewAction, filterMana0, filterMana1, filterMana2,
                          filterMana3, filterMana4, filterMana5);
          });
          initToggle(filterMana5, null, Filters.GemButtons[5], val => {
            onGroupToggle(filterMana5, previewAction, filterMana0, filterMana1, filterMana2,
                          filterMana3, filterMana4, filterMana5);
          });

          // Cost group, handled the same way as the mana group.
          initToggle(filterCost1, null, Filters.CostButtons[0], val => {
            onGroupToggle(filterCost1, previewAction, filterCost1, filterCost2, filterCost3,
                          filterCost4, filterCost5, filterCost6Plus);
          });
          initToggle(filterCost2, null, Filters.CostButtons[1], val => {
            onGroupToggle(filterCost2, previewAction, filterCost1, filterCost2, filterCost3,
                          filterCost4, filterCost5, filterCost6Plus);
          });
          initToggle(filterCost3, null, Filters.CostButtons[2], val => {
            onGroupToggle(filterCost3, previewAction, filterCost1, filterCost2, filterCost3,
                          filterCost4, filterCost5, filterCost6Plus);
          });
          initToggle(filterCost4, null, Filters.CostButtons[3], val => {
            onGroupToggle(filterCost4, previewAction, filterCost1, filterCost2, filterCost3,
                          filterCost4, filterCost5, filterCost6Plus);
          });
          initToggle(filterCost5, null, Filters.CostButtons[4], val => {
            onGroupToggle(filterCost5, previewAction, filterCost1, filterCost2, filterCost3,
                          filterCost4, filterCost5, filterCost6Plus);
          });
          initToggle(filterCost6Plus, null, Filters.CostButtons[5], val => {
            onGroupToggle(filterCost6Plus, previewAction, filterCost1, filterCost2, filterCost3,
                          filterCost4, filterCost5, filterCost6Plus);
          });

          // Type group, four toggles.
          initToggle(filterCreatures, null, Filters.TypeButtons[0], val => {
            onGroupToggle(filterCreatures, previewAction, filterCreatures, filterSpells,
                          filterLaneEnchantments, filterArtifacts);
          });
          initToggle(filterSpells, null, Filters.TypeButtons[1], val => {
            onGroupToggle(filterSpells, previewAction, filterCreatures, filterSpells,
                          filterLaneEnchantments, filterArtifacts);
          });
          initToggle(filterLaneEnchantments, null, Filters.TypeButtons[2], val => {
            onGroupToggle(filterLaneEnchantments, previewAction, filterCreatures, filterSpells,
                          filterLaneEnchantments, filterArtifacts);
          });
          initToggle(filterArtifacts, null, Filters.TypeButtons[3], val => {
            onGroupToggle(filterArtifacts, previewAction, filterCreatures, filterSpells,
                          filterLaneEnchantments, filterArtifacts);
          });

          // Rarity group, four toggles.
          initToggle(filterCommons, null, Filters.RarityButtons[0], val => {
            onGroupToggle(filterCommons, previewAction, filterCommons, filterUncommons,
                          filterRares, filterEpics);
          });
          initToggle(filterUncommons, null, Filters.RarityButtons[1], val => {
            onGroupToggle(filterUncommons, previewAction, filterCommons, filterUncommons,
                          filterRares, filterEpics);
          });
          initToggle(filterRares, null, Filters.RarityButtons[2], val => {
            onGroupToggle(filterRares, previewAction, filterCommons, filterUncommons, filterRares,
                          filterEpics);
          });
          initToggle(filterEpics, null, Filters.RarityButtons[3], val => {
            onGroupToggle(filterEpics, previewAction, filterCommons, filterUncommons, filterRares,
                          filterEpics);
          });

          // Crafting is hidden in draft and is not taken from the GetFilterInfo path, so it has
          // its own setup.
          initCraftingToggle(draft);

          if (XDebug.Verify(SearchFilter != null && Filters.SearchFilter != null)) {
            // Copies the text while listeners are muted. The value-changed handler is added only
            // on the first Show.
            SearchFilter.Instance.text = Filters.SearchFilter.Instance.text;
            if (!initialized) {
              ProxyInputField.VerifySetValueChangedHandler(SearchFilter, val => onSearchFieldValueChanged(previewAction));
            }
          }
        } finally {
          // In a finally block, so an exception during setup still unmutes the listeners and marks
          // listeners as added.
          --ignoreToggle;
          initialized = true;
        }

        // Runs after the counter drops back, so the preview sees every copied value.
        previewFilters();
      }

      // Button handlers are set again on each Show.
      ProxyButton.VerifySetButtonClickHandler(ResetButton, onClickReset);
      ProxyButton.VerifySetButtonClickHandler(ApplyButton, onClickApply);
      ProxyButton.VerifySetButtonClickHandler(CancelButton, onClickCancel);

      // Paired with the removal in Hide, so the panel re-runs its preview when Q mode changes only
      // while it is shown.
      GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged += OnQModeEnableChanged;
    }

    /// <summary>
    /// Skips the unsubscribe once the application has quit, when the ClientController singleton may
    /// be gone.
    /// </summary>
    protected override void OnDestroy() {
      if (!ClientController.HasApplicationQuit) {
        GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged -= OnQModeEnableChanged;
      }
    }

    public override void Hide(float fadeTime) {
      base.Hide(fadeTime);
      GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged -= OnQModeEnableChanged;
    }

    /// <summary>
    /// Q mode may change which cards match, so the count is refreshed.
    /// </summary>
    void OnQModeEnableChanged(object sender, EventArgs args) {
      previewFilters();
    }

    /// <summary>
    /// Keyboard shortcuts. Each one flips a toggle's isOn, which fires its onValueChanged listener,
    /// so group rules and the preview run just as they would for a mouse click. Letters with no
    /// modifier, Shift plus a letter, and Ctrl+F are separate branches, so R means mana 2 while
    /// Shift+R means rares.
    /// </summary>
    public void Update() {
      // No shortcuts while a modal state blocks selection.
      if (ModalStates.Instance.IsSelectionDisabled()) {
        return;
      }

      bool isSearchActive = false;
      if (SearchFilter != null) {
        isSearchActive = SearchFilter.Instance.isFocused;
      }

      // No modifiers held and the search box not focused, so typing into the search does not flip
      // filters.
      if (!InputController.IsAnyModifier && !isSearchActive) {
        if (Input.GetKeyDown(KeyCode.B)) {
          if (filterMana0 != null) {
            filterMana0.isOn = !filterMana0.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Y)) {
          if (filterMana1 != null) {
            filterMana1.isOn = !filterMana1.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.R)) {
          if (filterMana2 != null) {
            filterMana2.isOn = !filterMana2.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.G)) {
          if (filterMana3 != null) {
            filterMana3.isOn = !filterMana3.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.O)) {
          if (filterMana4 != null) {
            filterMana4.isOn = !filterMana4.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.P)) {
          if (filterMana5 != null) {
            filterMana5.isOn = !filterMana5.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Keypad1) || Input.GetKeyDown(KeyCode.Alpha1)) {
          if (filterCost1 != null) {
            filterCost1.isOn = !filterCost1.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Keypad2) || Input.GetKeyDown(KeyCode.Alpha2)) {
          if (filterCost2 != null) {
            filterCost2.isOn = !filterCost2.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Keypad3) || Input.GetKeyDown(KeyCode.Alpha3)) {
          if (filterCost3 != null) {
            filterCost3.isOn = !filterCost3.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Keypad4) || Input.GetKeyDown(KeyCode.Alpha4)) {
          if (filterCost4 != null) {
            filterCost4.isOn = !filterCost4.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Keypad5) || Input.GetKeyDown(KeyCode.Alpha5)) {
          if (filterCost5 != null) {
            filterCost5.isOn = !filterCost5.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Keypad6) || Input.GetKeyDown(KeyCode.Alpha6)) {
          if (filterCost6Plus != null) {
            filterCost6Plus.isOn = !filterCost6Plus.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.L)) {
          // Unowned and draft can be flipped only while visible, which matches getFlags ignoring
          // them when hidden.
          if (filterUnowned != null && filterUnowned.gameObject.activeSelf) {
            filterUnowned.isOn = !filterUnowned.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0)) {
          if (filterDraft != null && filterDraft.gameObject.activeSelf) {
            filterDraft.isOn = !filterDraft.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.M)) {
          if (filterCreatures != null) {
            filterCreatures.isOn = !filterCreatures.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.S)) {
          if (filterSpells != null) {
            filterSpells.isOn = !filterSpells.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.E)) {
          if (filterLaneEnchantments != null) {
            filterLaneEnchantments.isOn = !filterLaneEnchantments.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.A)) {
          if (filterArtifacts != null) {
            filterArtifacts.isOn = !filterArtifacts.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.C)) {
          if (filterCommons != null) {
            filterCommons.isOn = !filterCommons.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.U)) {
          if (filterUncommons != null) {
            filterUncommons.isOn = !filterUncommons.isOn;
          }
        }
      }

      // Shift alone, without Ctrl or Alt, picks the second set of letter bindings.
      if (InputController.IsShiftModifier && !InputController.IsControlModifier &&
          !InputController.IsAltModifier && !isSearchActive) {
        if (Input.GetKeyDown(KeyCode.R)) {
          if (filterRares != null) {
            filterRares.isOn = !filterRares.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.M)) {
          if (filterEpics != null) {
            filterEpics.isOn = !filterEpics.isOn;
          }
        }

        if (Input.GetKeyDown(KeyCode.C)) {
          if (filterCrafting != null) {
            filterCrafting.isOn = !filterCrafting.isOn;
          }
        }
      }

      // Ctrl+F focuses the search field and starts text entry.
      if (InputController.IsControlModifier) {
        if (Input.GetKeyDown(KeyCode.F)) {
          if (SearchFilter != null) {
            SearchFilter.Instance.Select();
            SearchFilter.Instance.ActivateInputField();
          }
        }
      }
    }

    /// <summary>
    /// Mirrors one source toggle. The panel toggle becomes visible only if the source is, and its
    /// label follows. The listener is added once, and the value is copied only for a visible
    /// toggle, so a hidden one keeps its last value.
    /// </summary>
    void initToggle(Toggle toggle, GameObject label, Toggle source,
                    UnityAction<bool> listener) {
      if (XDebug.Verify(toggle != null && source != null)) {
        toggle.gameObject.SetActive(source.gameObject.activeSelf);
        if (label != null) {
          label.SetActive(toggle.gameObject.activeSelf);
        }
        if (!initialized) {
          toggle.onValueChanged.AddListener(listener);
        }
        if (toggle.gameObject.activeSelf) {
          toggle.isOn = source.isOn;
        }
      }
    }

    /// <summary>
    /// The crafting toggle is hidden in draft mode; outside draft it takes its value from
    /// Filters.filterCrafting when that exists.
    /// </summary>
    void initCraftingToggle(bool draft) {
      if (XDebug.Verify(filterCrafting != null && filterCraftingLabel != null)) {
        filterCraftingLabel.SetActive(!draft);
        filterCrafting.gameObject.SetActive(!draft);
        if (!initialized) {
          filterCrafting.onValueChanged.AddListener((val) => {
            onSingleToggle(filterCrafting, previewFilters);
          });
        }
        if (!draft) {
          if (Filters.filterCrafting != null) {
            filterCrafting.isOn = Filters.filterCrafting.isOn;
          }
        }
      }
    }

    /// <summary>
    /// Starts a background filter pass with the current flags and search; an earlier pass still
    /// running is cancelled.
    /// </summary>
    void previewFilters() {
      if (!XDebug.Verify(Collection != null && CardScrollUi.fullCardList != null)) {
        return;
      }

      applyFilterAsyncCancellingPrevious(guid => getEditorCardInfo(guid), GetFilterInfo(),
                                         results => {
                                           // The callback runs on the main thread some frames
                                           // later, so it is dropped if the panel was destroyed or
                                           // disabled in the meantime.
                                           if (this.ExistsInScene() && isActiveAndEnabled) {
                                             filterCompleteCallback(results);
                                           }
                                         });
    }

    /// <summary>
    /// Builds per-card counts for the filter. It runs on the worker thread from DoFilter and on the
    /// main thread from filterCompleteCallback. A card in neither the collection nor the deck keeps
    /// all zeros.
    /// </summary>
    EditorCardInfo getEditorCardInfo(GUID cardguid) {
      if (Collection == null) {
        return null;
      }

      var cardInfo = new EditorCardInfo(cardguid, 0, false, false, false);
      var collectionCount = Collection != null ? Collection.GetCardCount(cardguid) : 0;
      var deckCount = Deck != null ? Deck.GetCardCount(cardguid) : 0;
      if (collectionCount > 0 || deckCount > 0) {
        // Count is the number of copies still available to add. With collection 3 and deck 2 it is
        // 1. With collection 1 and deck 2 it is 0, not -1.
        cardInfo.Count = collectionCount > deckCount ? collectionCount - deckCount : 0;
        cardInfo.CountInCollection = collectionCount;
        cardInfo.CountInDeck = deckCount;
        cardInfo.isNew = false;
        // Owned means at least one copy is in the collection; a card found only in the deck is not
        // owned.
        cardInfo.isOwned = (collectionCount != 0);
        cardInfo.allowGallery = GlobalSingleton<ClientController>.IsInstantiated &&
                                GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid);
      }

      return cardInfo;
    }

    /// <summary>
    /// Adds up usable copies across the matching cards, capping each card at its rarity's per-deck
    /// limit. With Count 5 and a limit of 3, the card adds 3.
    /// </summary>
    void filterCompleteCallback(CardFilterResult results) {
      uint matchCount = 0;

      foreach (var matchingCard in results.MatchingCards) {
        var info = getEditorCardInfo(matchingCard.cardguid);
        if (info != null) {
          matchCount +=
              Math.Min(info.Count, GameDatabase.GetMaxCountInDeckByRarity(matchingCard.Data.rarity));
        }
      }

      if (results != null && previewCount != null) {
        previewCount.text = string.Format("{0}/{1}", matchCount, results.ForCompletionTotal);
      }
    }

    /// <summary>
    /// Turns the toggle states into a bitmask. Unowned, draft and crafting count only while
    /// visible, so a hidden toggle's stale value cannot filter.
    /// </summary>
    EditorFilterFlags getFlags() {
      var flags = (EditorFilterFlags)0;

      if (filterUnowned != null && filterUnowned.gameObject.activeSelf && filterUnowned.isOn) {
        flags |= EditorFilterFlags.ShowUnowned;
      }

      if (filterDraft != null && filterDraft.gameObject.activeSelf && filterDraft.isOn) {
        flags |= EditorFilterFlags.HideZero;
      }

      if (filterMana0 != null && filterMana0.isOn) {
        flags |= EditorFilterFlags.ShowMana0;
      }

      if (filterMana1 != null && filterMana1.isOn) {
        flags |= EditorFilterFlags.ShowMana1;
      }

      if (filterMana2 != null && filterMana2.isOn) {
        flags |= EditorFilterFlags.ShowMana2;
      }

      if (filterMana3 != null && filterMana3.isOn) {
        flags |= EditorFilterFlags.ShowMana3;
      }

      if (filterMana4 != null && filterMana4.isOn) {
        flags |= EditorFilterFlags.ShowMana4;
      }

      if (filterMana5 != null && filterMana5.isOn) {
        flags |= EditorFilterFlags.ShowMana5;
      }

      if (filterCreatures != null && filterCreatures.isOn) {
        flags |= EditorFilterFlags.ShowCreatures;
      }

      if (filterSpells != null && filterSpells.isOn) {
        flags |= EditorFilterFlags.ShowSpells;
      }

      if (filterLaneEnchantments == null || filterLaneEnchantments.isOn) {
        flags |= EditorFilterFlags.ShowLaneEnchantments;
      }

      if (filterArtifacts != null && filterArtifacts.isOn) {
        flags |= EditorFilterFlags.ShowArtifacts;
      }

      if (filterCommons != null && filterCommons.isOn) {
        flags |= EditorFilterFlags.ShowCommons;
      }

      if (filterUncommons != null && filterUncommons.isOn) {
        flags |= EditorFilterFlags.ShowUncommons;
      }

      if (filterRares != null && filterRares.isOn) {
        flags |= EditorFilterFlags.ShowRares;
      }

      if (filterEpics != null && filterEpics.isOn) {
        flags |= EditorFilterFlags.ShowMythics;
      }

      if (filterCost1 != null && filterCost1.isOn) {
        flags |= EditorFilterFlags.ShowCost1;
      }

      if (filterCost2 != null && filterCost2.isOn) {
        flags |= EditorFilterFlags.ShowCost2;
      }

      if (filterCost3 != null && filterCost3.isOn) {
        flags |= EditorFilterFlags.ShowCost3;
      }

      if (filterCost4 != null && filterCost4.isOn) {
        flags |= EditorFilterFlags.ShowCost4;
      }

      if (filterCost5 != null && filterCost5.isOn) {
        flags |= EditorFilterFlags.ShowCost5;
      }

      if (filterCost6Plus != null && filterCost6Plus.isOn) {
        flags |= EditorFilterFlags.ShowCost6Plus;
      }

      if (filterCrafting != null && filterCrafting.gameObject.activeSelf && filterCrafting.isOn) {
        // Crafting also turns on ShowUnowned, so cards that can be crafted but are not yet owned
        // stay in the results.
        flags |= EditorFilterFlags.ShowCraftingMake;
        flags |= EditorFilterFlags.ShowUnowned;
      }

      return flags;
    }

    /// <summary>
    /// Packs the flags, a set holding only CardSet.Core, the parsed search text and the player's
    /// Essence. dbgSearchString keeps the raw text.
    /// </summary>
    public FilterInfo GetFilterInfo() {
      var info = new FilterInfo();
      info.FilterFlags = getFlags();
      info.FilterSet = new HashSet<CardSet>();
      info.FilterSet.Add(CardSet.Core);

      if (XDebug.Verify(SearchFilter != null)) {
        info.SearchString = FilterInfo.Parse(SearchFilter.Instance.text);
        info.dbgSearchString = SearchFilter.Instance.text;
      }

      info.Essence = GlobalSingleton<ClientController>.Instance.Essence;

      return info;
    }

    /// <summary>
    /// Records the click as the latest one, so a later group click is not taken as a double press,
    /// then runs the preview.
    /// </summary>
    void onSingleToggle(Toggle toggle, Action action) {
      if (ignoreToggle > 0) {
        return;
      }

      lastClick = Time.time;
      lastClickedToggle = toggle;
      if (action != null) {
        action();
      }
    }

    /// <summary>
    /// Unlike the toggles, this does not update lastClick or lastClickedToggle.
    /// </summary>
    void onSearchFieldValueChanged(Action action) {
      if (ignoreToggle > 0) {
        return;
      }

      if (action != null) {
        action();
      }
    }

    /// <summary>
    /// Keeps a group from ending all off. A second click on the same toggle within
    /// DoublePressTimeSensitivity leaves only that toggle on. When all six mana toggles are on and
    /// the user clicks Y, mana 1 turns off, every other toggle is on, and the result is mana 1
    /// alone on. Clicking mana 1 again later turns it off with all others off, so the whole group
    /// turns on. setAll mutes listeners, and the preview runs once at the end.
    /// </summary>
    void onGroupToggle(Toggle toggle, Action action, params Toggle[] toggleList) {
      if (ignoreToggle > 0) {
        return;
      }

      if (lastClickedToggle == toggle && Time.time - lastClick < InputNormalizer.DoublePressTimeSensitivity) {
        setAll(toggle, true, toggleList, false);
      } else {
        lastClick = Time.time;
        lastClickedToggle = toggle;
        if (!toggle.isOn && isAllOn(toggle, toggleList, true)) {
          setAll(toggle, true, toggleList, false);
        } else if (!toggle.isOn && isAllOn(toggle, toggleList, false)) {
          setAll(toggle, true, toggleList, true);
        }
      }

      if (action != null) {
        action();
      }
    }

    /// <summary>
    /// Checks the group apart from the given toggle, skipping nulls. A group holding nothing else
    /// returns true.
    /// </summary>
    bool isAllOn(Toggle toggle, Toggle[] toggleList, bool state) {
      foreach (var otherToggle in toggleList) {
        if (otherToggle != null && otherToggle != toggle && otherToggle.isOn != state) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Sets the given toggle to toggleState and every other member to otherState, with listeners
    /// muted. A null toggle, as used by onClickReset, sets the whole list to otherState.
    /// </summary>
    void setAll(Toggle toggle, bool toggleState, Toggle[] toggleList, bool otherState) {
      try {
        ++ignoreToggle;

        if (toggle != null) {
          toggle.isOn = toggleState;
        }

        foreach (var otherToggle in toggleList) {
          if (otherToggle != null && otherToggle != toggle) {
            otherToggle.isOn = otherState;
          }
        }
      } finally {
        --ignoreToggle;
      }
    }

    /// <summary>
    /// Starts the deferred setup every time the panel is enabled.
    /// </summary>
    protected override void OnEnable() {
      base.OnEnable();
      this.SafeStartSingleCoroutine(ref DeferredInitializeCoroutine, DeferredInitialize());
    }

    /// <summary>
    /// Waits a frame at a time until both singletons exist, then marks the filter panel as an open
    /// modal state. OnDisable clears it.
    /// </summary>
    IEnumerator DeferredInitialize() {
      while (!GlobalSingleton<ClientController>.IsInstantiated ||
             !SceneSingleton<DeckEditorUi>.IsInstantiated) {
        yield return null;
      }

      ModalStates.Instance.Set(ModalState.DeckEditorFilters, null);
    }

    protected override void OnDisable() {
      base.OnDisable();
      ModalStates.Instance.Clear(ModalState.DeckEditorFilters, null);
    }

    /// <summary>
    /// Turns every group fully on, turns unowned, draft and crafting off where visible, and clears
    /// the search. Only the panel's toggles change; Filters changes only on Apply. One preview
    /// follows once the listeners are unmuted.
    /// </summary>
    void onClickReset() {
      try {
        ++ignoreToggle;

        // toggles
        setAll(null, false, new[] { filterMana0, filterMana1, filterMana2, filterMana3, filterMana4,
               filterMana5 }, true);
        setAll(null, false, new[] { filterCost1, filterCost2, filterCost3, filterCost4, filterCost5,
               filterCost6Plus }, true);
        setAll(null, false, new[] { filterCreatures, filterSpells, filterLaneEnchantments, filterArtifacts }, true);
        setAll(null, false, new[] { filterCommons, filterUncommons, filterRares, filterEpics }, true);

        if (XDebug.Verify(filterUnowned != null) && filterUnowned.gameObject.activeSelf) {
          filterUnowned.isOn = false;
        }

        if (XDebug.Verify(filterDraft != null) && filterDraft.gameObject.activeSelf) {
          filterDraft.isOn = false;
        }

        if (XDebug.Verify(filterCrafting != null) && filterCrafting.gameObject.activeSelf) {
          filterCrafting.isOn = false;
        }

        if (XDebug.Verify(SearchFilter != null)) {
          SearchFilter.Instance.text = "";
        }
      } finally {
        --ignoreToggle;
      }

      previewFilters();
    }

    /// <summary>
    /// Copies the panel state into Filters, calls Filters.Apply once and hides.
    /// Filters.IgnoreToggle is raised so CardFilters does not react to each copied toggle, and the
    /// finally block lowers it before Apply even if copying throws.
    /// </summary>
    void onClickApply() {
      if (!XDebug.Verify(Filters != null)) {
        Hide();
        return;
      }

      try {
        ++Filters.IgnoreToggle;

        // toggles
        applyToggle(filterUnowned, Filters.filterUnownedCards);
        applyToggle(filterDraft, Filters.filterZero);

        applyToggle(filterMana0, Filters.GemButtons[0]);
        applyToggle(filterMana1, Filters.GemButtons[1]);
        applyToggle(filterMana2, Filters.GemButtons[2]);
        applyToggle(filterMana3, Filters.GemButtons[3]);
        applyToggle(filterMana4, Filters.GemButtons[4]);
        applyToggle(filterMana5, Filters.GemButtons[5]);

        applyToggle(filterCost1, Filters.CostButtons[0]);
        applyToggle(filterCost2, Filters.CostButtons[1]);
        applyToggle(filterCost3, Filters.CostButtons[2]);
        applyToggle(filterCost4, Filters.CostButtons[3]);
        applyToggle(filterCost5, Filters.CostButtons[4]);
        applyToggle(filterCost6Plus, Filters.CostButtons[5]);

        applyToggle(filterCreatures, Filters.TypeButtons[0]);
        applyToggle(filterSpells, Filters.TypeButtons[1]);
        applyToggle(filterLaneEnchantments, Filters.TypeButtons[2]);
        applyToggle(filterArtifacts, Filters.TypeButtons[3]);

        applyToggle(filterCommons, Filters.RarityButtons[0]);
        applyToggle(filterUncommons, Filters.RarityButtons[1]);
        applyToggle(filterRares, Filters.RarityButtons[2]);
        applyToggle(filterEpics, Filters.RarityButtons[3]);

        applyToggle(filterCrafting, Filters.filterCrafting);

        if (XDebug.Verify(SearchFilter != null && Filters.SearchFilter != null)) {
          Filters.SearchFilter.Instance.text = SearchFilter.Instance.text;
        }
      } finally {
        --Filters.IgnoreToggle;

        Filters.Apply();
        Hide();
      }
    }

    /// <summary>
    /// Copies only when both toggles are visible; a hidden one on either side keeps its value.
    /// </summary>
    void applyToggle(Toggle source, Toggle dest) {
      if (XDebug.Verify(source != null && dest != null)) {
        if (source.gameObject.activeSelf && dest.gameObject.activeSelf) {
          dest.isOn = source.isOn;
        }
      }
    }

    /// <summary>
    /// Hides without copying anything, so the panel's edits are dropped.
    /// </summary>
    void onClickCancel() {
      Hide();
    }

    /// <summary>
    /// Bundles DoFilter's arguments into one object, because a thread pool work item and
    /// Thread.Start each pass only one object.
    /// </summary>
    class FilterParams {
      public System.Func<GUID, EditorCardInfo> GetEditorCardInfo;
      public FilterInfo Filter;
      public System.Action<CardFilterResult> Callback;
      public CancellationToken CancellationToken;
    }

    /// <summary>
    /// Written by the worker callback and taken on the main thread by applyCachedFilterResults;
    /// applyFilterCancel belongs to the newest run.
    /// </summary>
    CardFilterResult FilterResults;
    CancellationTokenSource applyFilterCancel;

    /// <summary>
    /// Each call cancels the previous token and makes a new one. A worker whose token was cancelled
    /// skips storing its result, so only the newest run's result reaches callback.
    /// </summary>
    void applyFilterAsyncCancellingPrevious(Func<GUID, EditorCardInfo> func, FilterInfo filter,
                                            Action<CardFilterResult> callback = null) {
      cancelAsyncFilter();

      applyFilterCancel = new CancellationTokenSource();
      var cancel = applyFilterCancel.Token;

      FilterAsync(func, filter, infos => {
        if (!cancel.IsCancellationRequested) {
          FilterResults = infos;
          GlobalSingleton<MainThreadDispatcher>.Instance.Dispatch(() => {
            applyCachedFilterResults(callback);
          });
        }
      }, cancel);
    }

    void applyCachedFilterResults(Action<CardFilterResult> callback) {
      // Exchange takes the result and clears the field in one step. If two dispatches are queued,
      // the first delivers the newest result and the second finds null, so each result is
      // delivered at most once.
      var filterResults = Interlocked.Exchange(ref FilterResults, null);
      if (filterResults != null && callback != null) {
        callback(filterResults);
      }
    }

    protected void cancelAsyncFilter() {
      if (applyFilterCancel != null) {
        applyFilterCancel.Cancel();
      }
    }

    /// <summary>
    /// Uses the thread pool and falls back to a dedicated thread if queueing returns false.
    /// </summary>
    void FilterAsync(System.Func<GUID, EditorCardInfo> func, FilterInfo filter,
                     System.Action<CardFilterResult> callback, CancellationToken cancel) {
      var filterParams = new FilterParams {
        GetEditorCardInfo = func,
        Filter = filter,
        Callback = callback,
        CancellationToken = cancel
      };
      if (!ThreadPool.QueueUserWorkItem(DoFilterAsyncWorker, filterParams)) {
        new Thread(DoFilterAsyncWorker).Start(filterParams);
      }
    }

    /// <summary>
    /// Catches everything thrown on the worker thread and reports it through XDebug.Verify, on the
    /// main thread when a dispatcher exists.
    /// </summary>
    void DoFilterAsyncWorker(object untypedFilterParams) {
      try {
        var filterParams = untypedFilterParams as FilterParams;
        if (XDebug.Verify(filterParams != null)) {
          DoFilter(filterParams.GetEditorCardInfo, filterParams.Filter, filterParams.Callback,
                   filterParams.CancellationToken);
        }
      } catch (Exception e) {
        var mainThreadDispatcher = GlobalSingleton<MainThreadDispatcher>.Instance;
        if (mainThreadDispatcher != null) {
          mainThreadDispatcher.Dispatch(() => {
            XDebug.Verify(false, "Uncaught exception while filtering editor cards: {0}", e);
          });
        } else {
          XDebug.Verify(false, "Uncaught exception while filtering editor cards: {0}", e);
        }
      }
    }

    /// <summary>
    /// Runs the filter over CardScrollUi.fullCardList, skipping cards with null info and adding
    /// matches into results. It checks for cancellation after each card. A cancelled run still
    /// calls callback with partial results, which the callback from
    /// applyFilterAsyncCancellingPrevious then drops because its token is cancelled.
    /// </summary>
    void DoFilter(System.Func<GUID, EditorCardInfo> func, FilterInfo filter,
                  System.Action<CardFilterResult> callback,
                  CancellationToken cancel) {
      var results = new CardFilterResult();

      foreach (var cardId in CardScrollUi.fullCardList) {
        var card = func(cardId);

        if (card != null) {
          CardFilters.ApplyFilter(card, filter, results);
        }

        if (cancel.IsCancellationRequested) {
          break;
        }
      }

      if (callback != null) {
        callback(results);
      }
    }
  }
}
