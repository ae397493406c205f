/*
 * Keeps a global stack of modal UI states and drives a shared full-screen overlay from it. Set
 * pushes an entry and copies its mode's click flags from a static behavior table; callers can then
 * change those flags on each entry. After entries are added, ended, suppressed or have their click
 * settings changed, the overlay's click hookup and its blur and darkness are recomputed from all
 * unsuppressed entries. A click on the overlay, or TryEscape, walks the stack from the top and
 * removes entries that clear on click; end callbacks and Changed run only after removal. Hotkey
 * lookups also walk from the top, so the focused entry wins.
 */
using BrisaTec;
using BrisaTec.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaTec.Ccg
{
  /// Global states the game are in and should be able to escape.
  [System.Serializable]
  public class ModalStates
  {
    #region Singleton
    /// <summary>
    /// Created when the type is first used, so the constructor reads GameDatabase.UiData at that
    /// moment, and that data must be readable then.
    /// </summary>
    private static ModalStates instance = new ModalStates();
    public static ModalStates Instance { get { return instance; } }
    public static bool IsInstantiated { get { return instance != null; } }
    #endregion

    /// <summary>
    /// Per-mode rules looked up in behaviorData. hasOverlay gates whether the blur and darken flags
    /// count in the fade recomputation.
    /// </summary>
    private class BehaviorData
    {
      public bool hasOverlay;
      public bool ConsumesClicks;     // Stops click propagation
      public bool Blur;
      public bool Darken;             // Darkens the viewport
      public float DarkenAlpha;       // How dark we should darken. Only applies if Darken = true. 0=clear, 1=black
      /// <summary>
      /// Set copies this into StateData.clickToClear, so an overlay click or TryEscape removes the
      /// entry.
      /// </summary>
      public bool ClickClears;
      /// <summary>
      /// Read only by IsSelectionDisabled: one unsuppressed entry whose mode has this set locks
      /// selection.
      /// </summary>
      public bool disableSelection;

      /// <summary>
      /// Parameters follow the column order of the table below: overlay, consumesClicks, blur,
      /// darken, darkenAlpha, clickClears, noselect. For example, the CardZoom row turns every flag
      /// on and darkens to darkAlpha1.
      /// </summary>
      public BehaviorData(bool overlay, bool consumesClicks, bool blur, bool darken, float darkenAlpha, bool clickClears, bool noselect)
      {
        hasOverlay = overlay;
        ConsumesClicks = consumesClicks;
        Blur = blur;
        Darken = darken;
        DarkenAlpha = darkenAlpha;
        ClickClears = clickClears;
        disableSelection = noselect;
      }
    }

    /// <summary>
    /// One entry per Set call. Set never checks for an existing entry, so the same mode and actor
    /// can appear more than once; the lookups then use the topmost one.
    /// </summary>
    [System.Serializable]
    public class StateData
    {
      public readonly ModalState mode;
      public readonly MonoBehaviour actor;
      /// <summary>
      /// Run by EndState once the entry has been removed, through Clear or a click. HardReset drops
      /// entries without running it.
      /// </summary>
      public System.Action endFn;
      /// <summary>
      /// Called on each overlay click or TryEscape that reaches this entry in the top-down walk.
      /// Returning false removes the entry, and a non-null value makes the overlay clickable when
      /// hasOverlay is set.
      /// </summary>
      public Func<bool> clickFn;
      public bool clickToClear;
      public bool consumesClicks;
      public bool hasOverlay;
      /// <summary>
      /// A suppressed entry stays on the stack and is still found by Find, onClick and the hotkey
      /// walks. The overlay recomputations, IsSelectionDisabled, IsActive() and
      /// IsActiveAndUnsuppressed skip it.
      /// </summary>
      public bool suppressed;
      /// <summary>
      /// Stays null until the first SetInputMapping for this entry. It is keyed by virtual input
      /// name.
      /// </summary>
      public Dictionary<string, StateHotkeyBindingData> inputMapping;

      public StateData(ModalState _mode, MonoBehaviour _actor, System.Action _endFn)
      {
        mode = _mode;
        actor = _actor;
        endFn = _endFn;
        clickFn = null;
        clickToClear = false;
        consumesClicks = false;
        hasOverlay = false;
        suppressed = false;
      }
    }

    public class StateHotkeyBindingData: InputController.HotkeyBindingData
    {
      /// <summary>
      /// Lets the binding fire even when its entry is not the top of the stack.
      /// </summary>
      public bool triggerWithoutFocus;
    }

    /// <summary>
    /// The last element is the top. Mode and Actor read it and return None or null when the stack
    /// is empty.
    /// </summary>
    public readonly List<StateData> Stack = new List<StateData>();
    public ModalState Mode { get { return Stack.Count > 0 ? Stack.Last().mode : ModalState.None; } }
    public MonoBehaviour Actor { get { return Stack.Count > 0 ? Stack.Last().actor : null; } }
    /// <summary>
    /// Raised with Set true after each push and with Set false for each ended entry.
    /// </summary>
    public event System.EventHandler<ModalStateChangedArgs> Changed;

    /// <summary>
    /// Static, so the table is built once and shared by every instance.
    /// </summary>
    private static Dictionary<ModalState, BehaviorData> behaviorData;

    #region Construction
    private ModalStates()
    {
      // Don't redefine the behavior data if it already exists, this avoids copying data between assets,
      // code, and the remoter-control.
      if (behaviorData == null)
      {
        // A mode that is missing from this table gets no overlay behavior. Set leaves its flags
        // false, and the fade and selection checks skip it. Dictionary.Add throws on a repeated
        // key, so each mode may appear only once.
        behaviorData = new Dictionary<ModalState, BehaviorData>();

        // The two alpha levels are copied as floats when the table is first built. Later changes
        // to UiData do not reach the table.
        var darkAlpha1 = GameDatabase.UiData.DarkAlphaLvl1;
        var darkAlpha2 = GameDatabase.UiData.DarkAlphaLvl2;

        // Read with the column order: Intro has an overlay, consumes clicks, blurs, darkens to
        // darkAlpha2, does not clear on click and disables selection.
        behaviorData.Add(ModalState.Intro,                        new BehaviorData(true, true, true, true, darkAlpha2, false, true));
        behaviorData.Add(ModalState.StorySequence,              new BehaviorData(true, true, false, false, 1.0f, false, true));
        behaviorData.Add(ModalState.Tutorial,                    new BehaviorData(true, false, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.TutorialDarken,            new BehaviorData(true, false, false, true, darkAlpha1, false, true));

        behaviorData.Add(ModalState.BetweenTurns,              new BehaviorData(false, false, false, false, darkAlpha1, false, false));
        behaviorData.Add(ModalState.CardZoom,                 new BehaviorData(true, true, true, true, darkAlpha1, true, true));
        behaviorData.Add(ModalState.CardDragging,              new BehaviorData(false, false, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.CardWheel,                new BehaviorData(true, true, false, true, darkAlpha1, false, false));
        behaviorData.Add(ModalState.CardWheelModal,          new BehaviorData(true, true, true, true, darkAlpha1, false, false));

        behaviorData.Add(ModalState.OneStageCast,            new BehaviorData(false, false, false, false, darkAlpha1, false, false));
        behaviorData.Add(ModalState.TwoStageCast,              new BehaviorData(true, true, false, false, darkAlpha1, true, false));

        behaviorData.Add(ModalState.CreatureActionMenu,      new BehaviorData(true, true, false, false, darkAlpha1, true, true));
        behaviorData.Add(ModalState.CreatureDragging,          new BehaviorData(true, false, false, false, darkAlpha1, true, true));
        behaviorData.Add(ModalState.Targeting,                  new BehaviorData(true, true, false, false, darkAlpha1, true, false));
        behaviorData.Add(ModalState.TargetingDarken,          new BehaviorData(true, false, false, true, darkAlpha1, false, false));
        behaviorData.Add(ModalState.VisualHistoryZoom,          new BehaviorData(true, true, false, false, darkAlpha1, true, true));
        behaviorData.Add(ModalState.CardTrackerZoom,          new BehaviorData(true, true, false, false, darkAlpha1, true, true));
        behaviorData.Add(ModalState.BattleHint,                new BehaviorData(true, true, true, true, darkAlpha1, false, true));
        behaviorData.Add(ModalState.GameEnd,                    new BehaviorData(true, true, true, false, darkAlpha1, false, true));

        behaviorData.Add(ModalState.SettingsMenu,              new BehaviorData(true, true, true, true, darkAlpha1, true, true));
        // Some rows use a literal alpha instead of a UiData level. When several darkening entries
        // are active, the fade uses the largest alpha.
        behaviorData.Add(ModalState.GameDialog,                new BehaviorData(true, true, true, true, 0.8f, false, true));
        behaviorData.Add(ModalState.MenuDialog,                new BehaviorData(true, true, true, true, 0.8f, false, true));
        behaviorData.Add(ModalState.Gallery,                    new BehaviorData(true, true, true, true, darkAlpha2, true, true));
        behaviorData.Add(ModalState.CrucibleReward,            new BehaviorData(true, true, false, true, darkAlpha1, false, true));
        behaviorData.Add(ModalState.CardPackDragging,          new BehaviorData(false, false, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.PackOpening,                new BehaviorData(true, true, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.PackOpenRevealCards,            new BehaviorData(true, true, true, true, darkAlpha2, false, true));
        behaviorData.Add(ModalState.LostFocus,                  new BehaviorData(false, false, false, false, darkAlpha1, false, false));
        behaviorData.Add(ModalState.DailyMission,              new BehaviorData(true, false, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.DailyMissionFocused,    new BehaviorData(false, true, false, false, darkAlpha1, true, true));
        behaviorData.Add(ModalState.DailyMissionRerollConfirmation, new BehaviorData(true, true, true, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.Achievements,              new BehaviorData(true, false, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.Options,                    new BehaviorData(true, false, false, false, darkAlpha1, false, true));

        behaviorData.Add(ModalState.StoreConfirmation,        new BehaviorData(false, true, false, false, darkAlpha1, true, true));
        behaviorData.Add(ModalState.StoreConfirmationProcessing, new BehaviorData(true, true, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.StoreWeeklyChest,            new BehaviorData(true, true, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.Crafting,                 new BehaviorData(true, true, true, true, darkAlpha1, false, true));
        behaviorData.Add(ModalState.DisplayReward,              new BehaviorData(true, true, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.MainMenu,                  new BehaviorData(false, false, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.MainMenuLoadInPanel,    new BehaviorData(false, false, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.CombatLoadInPanel,        new BehaviorData(true, true, true, true, darkAlpha1, true, true));
        behaviorData.Add(ModalState.RelicSelection,                  new BehaviorData(true, true, true, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.RegisterInGamePanel,      new BehaviorData(true, true, true, true, darkAlpha1, true, true));
        behaviorData.Add(ModalState.AccountUnverifiedWarning,      new BehaviorData(true, true, true, true, darkAlpha1, true, true));
        behaviorData.Add(ModalState.ChangeEmail,                new BehaviorData(true, true, true, true, darkAlpha1, true, true));

        behaviorData.Add(ModalState.DeckEditorTutorial,        new BehaviorData(true, true, false, false, darkAlpha1, false, true));
        behaviorData.Add(ModalState.DeckEditorFilters,          new BehaviorData(true, true, true, true, darkAlpha2, false, true));
        behaviorData.Add(ModalState.DeckStatsDialog,          new BehaviorData(true, true, true, true, darkAlpha1, false, true));
        // Alpha 1.0 is full black, per the DarkenAlpha field comment.
        behaviorData.Add(ModalState.WinLoseBlackout,          new BehaviorData(true, true, false, true, 1.0f, false, true));
        behaviorData.Add(ModalState.WelcomePanel,                new BehaviorData(false, false, false, false, 1.0f, false, true));

        // Darken is false here, so the 0.0 alpha is never read by the fade.
        behaviorData.Add(ModalState.ContextMenu,                new BehaviorData(true, true, false, false, 0.0f, true, true));
        behaviorData.Add(ModalState.CastingChoice,            new BehaviorData(true, true, true, true, 0.8f, true, true));

        behaviorData.Add(ModalState.ResetPasswordPanel,      new BehaviorData(true, true, false, false, 0.0f, true, true));
        behaviorData.Add(ModalState.CancelModalPanel,      new BehaviorData(true, true, false, false, 0.0f, false, true));

        behaviorData.Add(ModalState.LinkRegisterRhinoAccountPanel,      new BehaviorData(true, true, false, false, 0.0f, true, true));

        behaviorData.Add(ModalState.LoginNotification,          new BehaviorData(true, true, true, true, darkAlpha1, true, true));
        behaviorData.Add(ModalState.FindPlayerDialog,      new BehaviorData(true, true, true, true, darkAlpha2, true, true));
        behaviorData.Add(ModalState.CointLimitWarning, new BehaviorData(true, true, true, true, darkAlpha1, true, true));
      }
    }
    #endregion

    /// <summary>
    /// Empties the stack without running end callbacks or raising Changed, then drops every Changed
    /// subscriber. The overlay is not recomputed here.
    /// </summary>
    public void HardReset()
    {
      Stack.Clear();
      Changed = null;
    }

    // Update full-screen overlay to respond to clicks based on active modal state stack.
    private void UpdateFullScreenOverlayClick()
    {
      if (FullScreenOverlay.Instance != null)
      {
        // The overlay becomes clickable if any unsuppressed entry with an overlay has a click
        // action, clears on click, or consumes clicks. For example, a Targeting entry makes it
        // clickable. A CardDragging entry has no overlay, so it never does, even with a clickFn.
        bool addClick = false;

        foreach (var state in Stack)
        {
          if (!state.suppressed && state.hasOverlay)
          {
            addClick |= (state.clickFn != null);
            addClick |= state.clickToClear;
            addClick |= state.consumesClicks;
          }
        }

        if (addClick)
        {
          // Removing before adding keeps at most one subscription across repeated recomputations;
          // removing a handler that is not subscribed does nothing.
          FullScreenOverlay.Instance.OnPointerClickEvent -= onFullscreenOverlayClick;
          FullScreenOverlay.Instance.OnPointerClickEvent += onFullscreenOverlayClick;
        }
        else
        {
          FullScreenOverlay.Instance.OnPointerClickEvent -= onFullscreenOverlayClick;
        }

        // Click enabling follows the same result as the subscription above.
        FullScreenOverlay.SetClickEnabled(addClick);
      }
    }

    // Update full-screen overlay to blur and darken based on active modal state stack.
    private void UpdateFullScreenOverlayFade()
    {
      if (FullScreenOverlay.Instance != null)
      {
        bool isBlur = false;
        bool isDark = false;
        // Darkness is the largest alpha among the darkening entries, not a sum. A GameDialog entry
        // at 0.8 over an entry at darkAlpha1 gives max(darkAlpha1, 0.8).
        float darknessAlpha = 0f;

        foreach (var state in Stack)
        {
          BehaviorData behavior;
          if (!state.suppressed && behaviorData.TryGetValue(state.mode, out behavior))
          {
            if (behavior.hasOverlay)
            {
              isBlur |= behavior.Blur;
              isDark |= behavior.Darken;
              if (behavior.Darken)
              {
                darknessAlpha = Mathf.Max(darknessAlpha, behavior.DarkenAlpha);
              }
            }
          }
        }

        // Called even when nothing qualifies, so the overlay also receives false flags and zero
        // alpha once the last blurring or darkening entry goes.
        FullScreenOverlay.Instance.SetBlurAndDarken(0f, GameDatabase.UiData.DarkenTime, isBlur, isDark, darknessAlpha, false);
      }
    }

    /// <summary>
    /// The overlay is recomputed only when the mode's behavior has an overlay. Changed is raised
    /// for every push, including modes that are not in the table.
    /// </summary>
    public void Set(ModalState mode, MonoBehaviour actor = null, Action endfn = null)
    {
      var stateData = new StateData(mode, actor, endfn);
      Stack.Add(stateData);

      BehaviorData behavior;
      if (behaviorData.TryGetValue(mode, out behavior))
      {
        stateData.hasOverlay = behavior.hasOverlay;
        stateData.clickToClear = behavior.ClickClears;
        stateData.consumesClicks = behavior.ConsumesClicks;

        if (behavior.hasOverlay)
        {
          UpdateFullScreenOverlayClick();
          UpdateFullScreenOverlayFade();
        }
      }

      if (Changed != null)
      {
        Changed(this, new ModalStateChangedArgs(mode, actor, true));
      }
    }

    /// <summary>
    /// Targets the topmost entry of the mode, whatever its actor. Nothing changes when no entry is
    /// found.
    /// </summary>
    public void SetEndFunction(ModalState mode, Action endFn = null)
    {
      var stateData = Find(mode);
      if (XDebug.Verify(stateData != null))
      {
        stateData.endFn = endFn;
      }
    }

    /// <summary>
    /// consumesClicks also stops the top-down click walk at this entry. The click hookup is
    /// recomputed even when no entry matched.
    /// </summary>
    public void SetConsumesClicks(ModalState mode, bool consumesClicks)
    {
      var stateData = Find(mode);
      if (stateData != null)
      {
        stateData.consumesClicks = consumesClicks;
      }
      UpdateFullScreenOverlayClick();
    }

    // Client classes can use these to redirect what the fullscreen overlay does when clicked
    public void DisableClickToClear(ModalState mode)
    {
      // The mode-only overloads act on the topmost entry of that mode, whatever its actor. The
      // actor overloads need an exact actor match, so a null actor only matches entries that were
      // pushed with null.
      var stateData = Find(mode);
      if (stateData != null)
      {
        stateData.clickToClear = false;
      }
      UpdateFullScreenOverlayClick();
    }

    public void DisableClickToClear(ModalState mode, MonoBehaviour actor)
    {
      var stateData = Find(mode, actor);
      if (stateData != null)
      {
        stateData.clickToClear = false;
      }
      UpdateFullScreenOverlayClick();
    }

    public void EnableClickToClear(ModalState mode)
    {
      var stateData = Find(mode);
      if (stateData != null)
      {
        stateData.clickToClear = true;
      }
      UpdateFullScreenOverlayClick();
    }

    public void EnableClickToClear(ModalState mode, MonoBehaviour actor)
    {
      var stateData = Find(mode, actor);
      if (stateData != null)
      {
        stateData.clickToClear = true;
      }
      UpdateFullScreenOverlayClick();
    }

    /// <summary>
    /// A clickFn that returns true keeps the entry on a click; one that returns false removes it.
    /// </summary>
    public void SetClickAction(ModalState mode, Func<bool> clickFn)
    {
      var stateData = Find(mode);
      if (stateData != null)
      {
        stateData.clickFn = clickFn;
      }
      UpdateFullScreenOverlayClick();
    }

    public void SetClickAction(ModalState mode, MonoBehaviour actor, Func<bool> clickFn)
    {
      var stateData = Find(mode, actor);
      if (stateData != null)
      {
        stateData.clickFn = clickFn;
      }
      UpdateFullScreenOverlayClick();
    }

    /// <summary>
    /// The default description only sets triggerKeyDown.
    /// </summary>
    public void SetInputMapping(ModalState mode, MonoBehaviour actor, string inputName, System.Action<float> action, bool triggerWithoutFocus = false)
    {
      // Use the constructor defaults for the input desc.
      SetInputMapping(mode, actor, inputName, action, new InputController.HotkeyBindingDesc { triggerKeyDown = true }, triggerWithoutFocus);
    }

    /// <summary>
    /// A null action removes the binding for inputName. A repeated name overwrites the earlier
    /// binding, and the dictionary is created on first use.
    /// </summary>
    public void SetInputMapping(ModalState mode, MonoBehaviour actor, string inputName, Action<float> action, InputController.HotkeyBindingDesc hotkeyBindingDesc, bool triggerWithoutFocus = false)
    {
      var stateData = Find(mode, actor);
      if (XDebug.Verify(stateData != null))
      {
        if (stateData.inputMapping == null)
        {
          stateData.inputMapping = new Dictionary<string, StateHotkeyBindingData>();
        }
        if (action != null)
        {
          stateData.inputMapping[inputName] = new StateHotkeyBindingData { action = action, desc = hotkeyBindingDesc, triggerWithoutFocus = triggerWithoutFocus };
        }
        else
        {
          stateData.inputMapping.Remove(inputName);
        }
      }
    }

    /// <summary>
    /// Sets the whole map to null, so the hotkey walks skip this entry until a new mapping is set.
    /// </summary>
    public void ClearInputMappings(ModalState mode, MonoBehaviour actor)
    {
      var stateData = Find(mode, actor);
      if (XDebug.Verify(stateData != null))
      {
        stateData.inputMapping = null;
      }
    }

    /// Attempt to handle a continuous input event via our current modal state.
    public bool TryHandleHotkeyAxisBinding(string virtualInputName, float value)
    {
      // Bindings at the top of the stack have higher priority.
      for (int stackIndex = Stack.Count - 1; stackIndex >= 0; stackIndex--)
      {
        // The first usable binding ends the search, even if lower entries map the same name. For
        // example, with stack [A, B] and B on top without the name, A handles it only if its
        // binding has triggerWithoutFocus; otherwise the walk goes on and returns false.
        StateData stateData = Stack[stackIndex];
        bool fgModal = (stackIndex == Stack.Count - 1);
        StateHotkeyBindingData itemData;

        if (stateData.inputMapping != null && stateData.inputMapping.TryGetValue(virtualInputName, out itemData))
        {
          // Within the current loop, that we handled this axis event if we're the focused modal, or we do not require focus.
          if (fgModal || itemData.triggerWithoutFocus)
          {
            InputController.HandleHotkeyAxisBinding(itemData, value);
            return true;
          }
        }
      }
      return false;
    }

    /// Attempt to handle a discrete key input event via our current modal state.
    public bool TryHandleHotkeyKeyBinding(string virtualInputName, string inputName)
    {
      // Bindings at the top of the stack have higher priority.
      for (int stackIndex = Stack.Count - 1; stackIndex >= 0; stackIndex--)
      {
        // Same top-down walk as the axis version, passing the concrete input name instead of a
        // value.
        StateData stateData = Stack[stackIndex];
        bool fgModal = (stackIndex == Stack.Count - 1);
        StateHotkeyBindingData itemData;

        if (stateData.inputMapping != null && stateData.inputMapping.TryGetValue(virtualInputName, out itemData))
        {
          // Within the current loop, that we handled this key event if we're the focused modal, or we do not require focus.
          if (fgModal || itemData.triggerWithoutFocus)
          {
            InputController.HandleHotkeyKeyBinding(itemData, inputName);
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns whether some entry consumed the click, not whether anything was closed.
    /// </summary>
    public static bool TryEscape()
    {
      return Instance != null && Instance.onClick();
    }

    private bool onClick()
    {
      // Entries are visited from the top down until one consumes clicks. Example: SettingsMenu
      // with ContextMenu above it, both clearing on click and consuming clicks. The first click
      // removes only ContextMenu and stops; the next click removes SettingsMenu.
      bool consumesClicks = false;

      // The Changed handler can add new states to the Stack so we need to take State off the stack before triggering the callbacks.
      var endedStates = new List<StateData>();

      for (var i = Stack.Count - 1; i >= 0; --i)
      {
        var state = Stack[i];
        // clickFn is still called when clickToClear already marks the entry for removal.
        bool remove = state.clickToClear;

        // call any click-actions
        if (state.clickFn != null)
        {
          remove |= !state.clickFn();
        }

        if (remove)
        {
          // Removing at i while counting down leaves the indices below i unchanged, so the loop
          // stays valid.
          Stack.RemoveAt(i);
          endedStates.Add(state);
        }

        // Checked even for an entry that was just removed, so a consuming entry always shields the
        // entries below it from the same click.
        if (state.consumesClicks)
        {
          consumesClicks = true;
          break;
        }
      }

      // Callbacks run in top-down order after the stack has already been updated.
      foreach (var state in endedStates)
      {
        EndState(state);
      }

      // Update the overlay if there are any changes
      if (endedStates.Count > 0)
      {
        UpdateFullScreenOverlayClick();
        UpdateFullScreenOverlayFade();
      }

      return consumesClicks;
    }

    /// <summary>
    /// Subscribed by UpdateFullScreenOverlayClick. The consumed result is discarded.
    /// </summary>
    private void onFullscreenOverlayClick(object sender, System.EventArgs args)
    {
      onClick();
    }

    /// <summary>
    /// The end function runs before Changed is raised.
    /// </summary>
    private void EndState(StateData data)
    {
      if (data.endFn != null)
      {
        data.endFn();
      }
      if (Changed != null)
      {
        Changed(this, new ModalStateChangedArgs(data.mode, data.actor, false));
      }
    }

#region Queries and Operations
    /// <summary>
    /// Removes every matching entry. Here a null actor matches any actor, unlike Find(mode, actor),
    /// where null only matches null.
    /// </summary>
    public void Clear(ModalState mode, MonoBehaviour actor = null)
    {
      // The Changed handler can add new states to the Stack so we need to take State off the stack before triggering the callbacks.
      var endedStates = new List<StateData>();

      for (var i = Stack.Count - 1; i >= 0; --i)
      {
        if (i < Stack.Count)
        {
          if (Stack[i].mode == mode && (actor == null || Stack[i].actor == actor))
          {
            var state = Stack[i];
            Stack.RemoveAt(i);
            endedStates.Add(state);
          }
        }
      }

      foreach (var state in endedStates)
      {
        EndState(state);
      }

      // Update the overlay if there are any changes
      if (endedStates.Count > 0)
      {
        UpdateFullScreenOverlayClick();
        UpdateFullScreenOverlayFade();
      }
    }

    /// <summary>
    /// Entries stay on the stack with their flags. The overlay is recomputed only if at least one
    /// entry actually flipped.
    /// </summary>
    public void Suppress(ModalState mode, MonoBehaviour actor = null)
    {
      bool hasChange = false;
      for (var i = Stack.Count - 1; i >= 0; --i)
      {
        if (i < Stack.Count)
        {
          if (Stack[i].mode == mode && (actor == null || Stack[i].actor == actor))
          {
            if (!Stack[i].suppressed)
            {
              Stack[i].suppressed = true;
              hasChange = true;
            }
          }
        }
      }

      // Update the overlay if there are any changes
      if (hasChange)
      {
        UpdateFullScreenOverlayClick();
        UpdateFullScreenOverlayFade();
      }
    }

    /// <summary>
    /// Mirrors Suppress: it recomputes only when a suppressed entry was restored.
    /// </summary>
    public void Unsuppress(ModalState mode, MonoBehaviour actor = null)
    {
      bool hasChange = false;
      for (var i = Stack.Count - 1; i >= 0; --i)
      {
        if (i < Stack.Count)
        {
          if (Stack[i].mode == mode && (actor == null || Stack[i].actor == actor))
          {
            if (Stack[i].suppressed)
            {
              Stack[i].suppressed = false;
              hasChange = true;
            }
          }
        }
      }

      // Update the overlay if there are any changes
      if (hasChange)
      {
        UpdateFullScreenOverlayClick();
        UpdateFullScreenOverlayFade();
      }
    }

    /// <summary>
    /// Example: a lone BetweenTurns entry gives false. Adding a CardDragging entry gives true,
    /// because its mode disables selection.
    /// </summary>
    public bool IsSelectionDisabled()
    {
      // Disable selection unless the app is focused.
      if (!Application.isFocused)
      {
        return true;
      }

      foreach (var state in Stack)
      {
        BehaviorData behavior;
        if (!state.suppressed && behaviorData.TryGetValue(state.mode, out behavior))
        {
          if (behavior.disableSelection)
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Searches from the top, so it returns the most recent entry of the mode.
    /// </summary>
    private StateData Find(ModalState mode)
    {
      for (var i = Stack.Count - 1; i >= 0; --i)
      {
        var data = Stack[i];
        if (data.mode == mode)
        {
          return data;
        }
      }

      return null;
    }

    private StateData Find(ModalState mode, MonoBehaviour actor)
    {
      for (var i = Stack.Count - 1; i >= 0; --i)
      {
        var data = Stack[i];
        if (data.mode == mode && data.actor == actor)
        {
          return data;
        }
      }

      return null;
    }

    /// <summary>
    /// Suppressed entries count as active here.
    /// </summary>
    public bool IsActive(ModalState mode, MonoBehaviour actor)
    {
      return (Find(mode, actor) != null);
    }

    public bool IsActive(ModalState mode)
    {
      return (Find(mode) != null);
    }

    // Find and return true if the state is in the stack and not suppressed
    public bool IsActiveAndUnsuppressed(ModalState mode)
    {
      var data = Find(mode);
      return (data != null && !data.suppressed);
    }

    /// <summary>
    /// True when at least one entry is unsuppressed; an empty stack gives false.
    /// </summary>
    public bool IsActive()
    {
      if (Stack.Count == 0)
      {
        return false;
      }

      foreach (var state in Stack)
      {
        if (!state.suppressed)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns null both when no entry of the mode exists and when the topmost one was pushed
    /// without an actor.
    /// </summary>
    public MonoBehaviour GetActorForState(ModalState mode)
    {
      var data = Find( mode );
      return ( data != null ) ? data.actor : null;
    }

    /// <summary>
    /// The as cast gives null when the actor is of another type.
    /// </summary>
    public TMonoBehaviour GetActorForState<TMonoBehaviour>( ModalState mode) where TMonoBehaviour : MonoBehaviour
    {
      return GetActorForState(mode) as TMonoBehaviour;
    }
#endregion
  }

  //-------------------------------------------------------------------------------
  /// Modal state changed event-args
  //-------------------------------------------------------------------------------
  public class ModalStateChangedArgs : System.EventArgs
  {
    public readonly ModalState State;
    public readonly MonoBehaviour Actor;
    /// <summary>
    /// True when the state was pushed and false when it ended.
    /// </summary>
    public readonly bool Set;

    public ModalStateChangedArgs(ModalState state, MonoBehaviour actor, bool set)
    {
      State = state;
      Actor = actor;
      Set = set;
    }
  }

  public class ModalStatesVisualizer : MonoBehaviour
  {
  }
}
