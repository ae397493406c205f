/*
 * Drives the graphics options panel: a resolution picker with a windowed toggle and apply button,
 * plus toggles that write quality settings to QualitySettingsManager. init runs once from Start to
 * fill the resolution list and bind handlers, and Show refills the list each time the panel opens.
 * The resolution and windowed controls only set resolutionChanged and windowedChanged, which
 * enable the apply button. Applying goes through two dialogs: a confirmation, then an
 * accept-or-revert prompt after Screen.SetResolution; either answer calls Show again. Quality
 * toggles apply immediately, and shadow changes also notify GameController when a game scene is
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public partial class OptionsGraphicsPanel : XPanel
  {
    public RectTransform ResolutionPanel;
    /// <summary>
    /// Its option index maps one-to-one onto resolutions, because populateResolutions rebuilds both
    /// together.
    /// </summary>
    public Dropdown ResolutionDropdown;
    public ProxyButton ResolutionApplyButton;
    /// <summary>
    /// On means windowed; it is forced on and locked when the selected entry does not allow full
    /// screen.
    /// </summary>
    public ProxyToggle WindowedToggle;
    public ProxyToggle AntiAliasingToggle;
    public ProxyToggle AnisotropicToggle;
    public ProxyToggle ShadowsEnabledToggle;
    /// <summary>
    /// On means High and off means Low; interactable only while shadows are enabled.
    /// </summary>
    public ProxyToggle ShadowQualityToggle;
    public ProxyToggle SoftParticlesToggle;
    public ProxyToggle HighDefinitionToggle;
    public ProxyToggle ShowFPSToggle;
    public ProxyToggle ThrottleFramerateToggle;

    public ScrollRect OptionsScroll;

    [DllImport("UxTheme.dll")]
    private static extern int GetThemeSysSize(IntPtr htheme, int iSizeId);

    protected override void Start()
    {
      init();
    }

    public override void Show(bool immediate = false)
    {
      base.Show(immediate);
      // The list is rebuilt on every opening so it reflects the current screen size, including
      // after a resolution dialog calls Show.
      populateResolutions();
    }

    private void updateResolutionApplyButton()
    {
      // Entries added from Screen.resolutions always allow full screen. The inserted current size
      // takes the live fullscreen flag, so a windowed size missing from the list forces the
      // windowed toggle on and locks it.
      if (ResolutionDropdown != null && ResolutionDropdown.value < resolutions.Count)
      {
        if (!resolutions[ResolutionDropdown.value].AllowFullScreen)
        {
          WindowedToggle.isOn = true;
          WindowedToggle.interactable = false;
        }
        else
        {
          WindowedToggle.interactable = true;
        }
      }
      // Apply is enabled only when the dropdown or the windowed toggle differs from what was
      // loaded.
      ProxyButton.VerifySetButtonInteractable(ResolutionApplyButton, resolutionChanged || windowedChanged);
    }

    private void populateResolutions()
    {
      // The flags are reset first, so the apply button starts disabled after every repopulate even
      // if the check below returns early.
      resolutionChanged = false;
      windowedChanged = false;
      if (!XDebug.Verify(ResolutionDropdown != null && WindowedToggle != null))
        return;

      resolutions.Clear();
      // Insertion sort into descending width, then descending height, that drops sizes already
      // present, such as one size at several refresh rates. Example: with 1920x1080 and 1280x720
      // listed, 1600x900 passes index 0 (wider), breaks at index 1 (narrower) and is inserted at
      // 1. A second 1600x900 reaches the equal case, sets i to -1 and is skipped.
      foreach (Resolution res in Screen.resolutions)
      {
        int i;
        for (i = 0; i < resolutions.Count; i++)
        {
          if (resolutions[i].Width > res.width)
            continue;
          if (resolutions[i].Width < res.width)
            break;
          if (resolutions[i].Height > res.height)
            continue;
          if (resolutions[i].Height < res.height)
            break;

          i = -1;
          break;
        }
        if (i >= 0)
        {
          resolutions.Insert(i, new XResolution(res.width, res.height, true));
        }
      }

      // Removes entries narrower than 640 unless they match the current screen size; the loop
      // stops before index 0, so the widest entry is kept.
      for (int i = resolutions.Count - 1; i > 0; i--)
      {
        if (resolutions[i].Width < 640)
        {
          if (resolutions[i].Width != Screen.width || resolutions[i].Height != Screen.height)
          {
            resolutions.RemoveAt(i);
          }
        }
      }

      int width = Screen.width, height = Screen.height;
      bool fullscreen = Screen.fullScreen;
      // In windowed mode the frame size is added to each dimension smaller than the display; with
      // zero borders the size is used as is.
      if (!fullscreen)
      {
        int borderWidth, borderHeight;
        GetWindowBorders(out borderWidth, out borderHeight);
        if (width < Screen.currentResolution.width)
          width += borderWidth;
        if (height < Screen.currentResolution.height)
          height += borderHeight;
      }

      bool foundResolution = false;
      foreach (XResolution res in resolutions)
      {
        if (res.Width == width && res.Height == height)
        {
          foundResolution = true;
          break;
        }
      }

      // A current size that matches no listed entry is put first, with AllowFullScreen set from
      // the live fullscreen state, so the dropdown can select it.
      if (!foundResolution)
      {
        resolutions.Insert(0, new XResolution(width, height, fullscreen));
      }
      ResolutionDropdown.ClearOptions();
      List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
      for (int i = 0; i < resolutions.Count; i++)
      {
        options.AddOption(Localization.GetFormatted("ResolutionFmt", resolutions[i].Width, resolutions[i].Height));
      }
      ResolutionDropdown.AddOptions(options);
      // The current matched size is selected by its formatted label, so this must use the same
      // "ResolutionFmt" format as the options.
      ResolutionDropdown.SetValue(Localization.GetFormatted("ResolutionFmt", width, height));

      // Set from the screen itself; the windowed handler compares against the same value, so this
      // state counts as unchanged.
      WindowedToggle.isOn = !Screen.fullScreen;

      updateResolutionApplyButton();
    }


    private void applyResolutionChange(int width, int height, bool fullscreen)
    {
      // The previous size and mode are captured before switching so the No answer can restore
      // them.
      int prevWidth = Screen.width;
      int prevHeight = Screen.height;
      bool prevFullscreen = Screen.fullScreen;

      if (!fullscreen)
      {
        int borderWidth, borderHeight;
        GetWindowBorders(out borderWidth, out borderHeight);
        // Reverses the border adjustment in populateResolutions by subtracting the frame from
        // windowed sizes that reach the display size.
        if (width >= Screen.currentResolution.width)
          width -= borderWidth;
        if (height >= Screen.currentResolution.height)
          height -= borderHeight;
      }

      // Marked pending before the switch and cleared on either answer; the chosen size and mode
      // are saved as Resolution and FullScreen only on Yes.
      PlayerPrefs.SetInt("ResolutionPending", 1);
      Screen.SetResolution(width, height, fullscreen);

      GameDialog.Show(Localization.Get("AcceptResolutionPrompt"), Localization.Get("Yes"), (token) =>
      {
        PlayerPrefs.SetString("Resolution", string.Format("{0},{1}", width, height));
        PlayerPrefs.SetInt("FullScreen", fullscreen ? 1 : 0);
        PlayerPrefs.DeleteKey("ResolutionPending");
        GameDialog.Hide(token);
        Show();
      }, Localization.Get("No"), (token) =>
      {
        Screen.SetResolution(prevWidth, prevHeight, prevFullscreen);
        PlayerPrefs.DeleteKey("ResolutionPending");
        GameDialog.Hide(token);
        Show();
      }, -1f, 10f);
      // The panel is hidden while the prompt is up, and both answers call Show to rebuild the list
      // for the resulting screen.
      Hide();
    }

    private void onApplyResolutionChange()
    {
      // Does nothing if neither control has changed since the last populate.
      if (!resolutionChanged && !windowedChanged)
        return;

      bool resetScreen = false;
      Resolution newResolution = new Resolution();
      if (resolutions != null && ResolutionDropdown.value >= 0 && ResolutionDropdown.value < resolutions.Count)
      {
        XResolution res = resolutions[ResolutionDropdown.value];
        // A prompt is raised only when the selected size or windowed state differs from the live
        // screen; otherwise the click does nothing. newResolution carries only width and height,
        // and full screen is read from WindowedToggle when Yes is pressed.
        if (res.Width != Screen.width || res.Height != Screen.height || WindowedToggle.isOn != !Screen.fullScreen)
        {
          newResolution.width = res.Width;
          newResolution.height = res.Height;
          resetScreen = true;
        }
      }

      if (resetScreen)
      {
        GameDialog.Show(Localization.Get("ChangeResolutionPrompt"), Localization.Get("Yes"), (token) =>
        {
          GameDialog.Hide(token);
          applyResolutionChange(newResolution.width, newResolution.height, !WindowedToggle.isOn);
        }, Localization.Get("No"), (token) =>
        {
          GameDialog.Hide(token);
          Show();
        });
        Hide();
      }
    }


    private void init()
    {
      populateResolutions();

      if (XDebug.Verify(ResolutionDropdown != null))
      {
        // Any selection change sets the flag, and nothing here clears it, so returning to the
        // original entry still leaves apply enabled.
        ResolutionDropdown.onValueChanged.AddListener((int val) =>
        {
          resolutionChanged = true;
          updateResolutionApplyButton();
        });

        // The dropdown's list template has its own Canvas, which is given the parent canvas's
        // layer and sorting layer.
        Canvas dropListCanvas = ResolutionDropdown.template.GetComponent<Canvas>();
        if (XDebug.Verify(dropListCanvas != null))
        {
          Canvas canvas = GetComponentInParent<Canvas>();
          if (XDebug.Verify(canvas != null))
          {
            dropListCanvas.gameObject.layer = canvas.gameObject.layer;
            dropListCanvas.sortingLayerID = canvas.sortingLayerID;
          }
        }
      }

      if (XDebug.Verify(WindowedToggle != null))
      {
        WindowedToggle.SetValueChanged((bool val) =>
        {
          // True only while the toggle's windowed state differs from the live screen, so toggling
          // back clears it, unlike resolutionChanged.
          windowedChanged = !(WindowedToggle.isOn == !Screen.fullScreen);
          updateResolutionApplyButton();
        });
      }
      ProxyButton.VerifySetButtonClickHandler(ResolutionApplyButton, onApplyResolutionChange);

      if (XDebug.Verify(AntiAliasingToggle != null))
      {
        AntiAliasingToggle.SetValueChanged((value) => { onGraphicsAntiAliasingChanged(value); });
        // On means MSAA x4 and off means MSAA x2; anti-aliasing cannot be switched off from here.
        AntiAliasingToggle.isOn = GlobalSingleton<QualitySettingsManager>.Instance.AntiAliasLevel == AntiAliasLevelT.MSAAx4;
        AntiAliasingToggle.interactable = true;
      }

      if (XDebug.Verify(AnisotropicToggle != null))
      {
        AnisotropicToggle.SetValueChanged((value) => { onGraphicsAnisotropicChanged(value); });
        AnisotropicToggle.isOn = GlobalSingleton<QualitySettingsManager>.Instance.AnisoLevel == AnisoLevelT.ForceOn;
        AnisotropicToggle.interactable = true;
      }

      if (XDebug.Verify(ShadowsEnabledToggle != null))
      {
        // The value is assigned before the handler is attached, so loading it cannot run
        // onGraphicsShadowEnabledChanged, which would reset High quality to Low.
        ShadowsEnabledToggle.isOn = GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality != ShadowQualityT.Disabled;
        ShadowsEnabledToggle.interactable = true;
        ShadowsEnabledToggle.SetValueChanged((value) => { onGraphicsShadowEnabledChanged(value); });
      }

      if (XDebug.Verify(ShadowQualityToggle != null))
      {
        ShadowQualityToggle.isOn = GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality == ShadowQualityT.High;
        ShadowQualityToggle.interactable = GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality != ShadowQualityT.Disabled;
        ShadowQualityToggle.SetValueChanged((value) => { onGraphicsShadowQualityChanged(value); });
      }

      if (XDebug.Verify(SoftParticlesToggle != null))
      {
        SoftParticlesToggle.SetValueChanged((value) => { onGraphicsSoftParticlesChanged(value); });
        SoftParticlesToggle.isOn = GlobalSingleton<QualitySettingsManager>.Instance.SoftParticles;
        SoftParticlesToggle.interactable = true;
      }

      if (XDebug.Verify(HighDefinitionToggle != null))
      {
        HighDefinitionToggle.SetValueChanged((value) => { onGraphicsHighDefinitionChanged(value); });
        HighDefinitionToggle.isOn = GlobalSingleton<QualitySettingsManager>.Instance.DpiLevel == DpiLevelT.High;
        // Hidden and locked when the native resolution is at standard DPI.
        bool dpiToggleEnabled = !QualitySettingsManager.IsNativeResolutionAtStandardDpi();
        HighDefinitionToggle.interactable = dpiToggleEnabled;
        HighDefinitionToggle.gameObject.SetActive(dpiToggleEnabled);
      }

      if (XDebug.Verify(ShowFPSToggle != null))
      {
        ShowFPSToggle.SetValueChanged((value) => { onGraphicsShowFPSChanged(value); });
        // Off when no PerformanceTracker exists.
        ShowFPSToggle.isOn = GlobalSingleton<PerformanceTracker>.IsInstantiated ? GlobalSingleton<PerformanceTracker>.Instance.IsVisible() : false;
        ShowFPSToggle.interactable = true;
        ShowFPSToggle.gameObject.SetActive(true);
      }

      if (XDebug.Verify(ThrottleFramerateToggle != null))
      {
        // Always hidden, and no handler is attached.
        ThrottleFramerateToggle.gameObject.SetActive(false);
      }

    }

    /// <summary>
    /// Rebuilt by populateResolutions and sorted widest first, except that an unmatched current
    /// size is placed at index 0.
    /// </summary>
    private List<XResolution> resolutions = new List<XResolution>();
    private bool resolutionChanged;
    private bool windowedChanged;

    /// <summary>
    /// A listed size and whether it may be applied full screen.
    /// </summary>
    private struct XResolution
    {
      public int Width, Height;
      public bool AllowFullScreen;

      public XResolution(int width, int height, bool allowFullScreen)
      {
        Width = width;
        Height = height;
        AllowFullScreen = allowFullScreen;
      }
    }

    private void onGraphicsAntiAliasingChanged(bool value)
    {
      GlobalSingleton<QualitySettingsManager>.Instance.AntiAliasLevel = value ? AntiAliasLevelT.MSAAx4 : AntiAliasLevelT.MSAAx2;
    }

    private void onGraphicsAnisotropicChanged(bool value)
    {
      GlobalSingleton<QualitySettingsManager>.Instance.AnisoLevel = value ? AnisoLevelT.ForceOn : AnisoLevelT.PerTexture;
    }

    private void onGraphicsShadowEnabledChanged(bool value)
    {
      // Turning shadows off unticks the quality toggle first. Disabled is assigned afterwards, so
      // it is the final value even if that untick runs the quality handler and writes Low. Turning
      // shadows on always starts at Low.
      if (ShadowQualityToggle.isOn && !value)
      {
        ShadowQualityToggle.isOn = false;
      }
      ShadowQualityToggle.interactable = value;
      if (value)
      {
        GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality = ShadowQualityT.Low;
      }
      else
      {
        GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality = ShadowQualityT.Disabled;
      }
      // Only a loaded game scene is told about the change.
      if (SceneSingleton<GameController>.IsInstantiated)
        SceneSingleton<GameController>.Instance.ChangedShadowQuality();
    }

    private void onGraphicsShadowQualityChanged(bool value)
    {
      GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality = value ? ShadowQualityT.High : ShadowQualityT.Low;
      if (SceneSingleton<GameController>.IsInstantiated)
        SceneSingleton<GameController>.Instance.ChangedShadowQuality();
    }

    private void onGraphicsSoftParticlesChanged(bool value)
    {
      GlobalSingleton<QualitySettingsManager>.Instance.SoftParticles = value;
    }

    private void onGraphicsHighDefinitionChanged(bool value)
    {
      if (XDebug.Verify(HighDefinitionToggle != null))
      {
        GlobalSingleton<QualitySettingsManager>.Instance.DpiLevel = HighDefinitionToggle.isOn ? DpiLevelT.High : DpiLevelT.Standard;
      }
    }

    /// <summary>Size of the window frame around the client area; the engine here draws no frame, so both are 0.</summary>
    private static void GetWindowBorders(out int borderWidth, out int borderHeight)
    {
      borderWidth = 0;
      borderHeight = 0;
    }

    private void onGraphicsShowFPSChanged(bool value)
    {
      // Does nothing when no PerformanceTracker exists.
      if (XDebug.Verify(ShowFPSToggle != null) && GlobalSingleton<PerformanceTracker>.IsInstantiated)
      {
        GlobalSingleton<PerformanceTracker>.Instance.SetVisible(value);
      }
    }
  }
}
