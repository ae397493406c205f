/*
 * Holds the player's graphics options (anti-aliasing, anisotropic filtering, shadow quality, soft
 * particles and a DPI level) in a global singleton, saves each change to PlayerPrefs, and pushes
 * the values into Unity's QualitySettings and cameras. Init loads the stored values once and
 * applies them. After that, Update re-applies the settings every frame and raises
 * QualitySettingsChangedEvent only when the engine actually had to change, so a property set
 * elsewhere takes effect on the next frame. A coroutine started in Start tracks whether the window
 * is focused, unfocused or minimized, and sleeps the main thread to slow frames when it is not
 * focused.
 */
using System;
using System.Collections;
using System.Threading;

using Caldavo;
using UnityEngine;
using BrisaTec.Ccg;
using BrisaTec.Util;

using Resolution = UnityEngine.Resolution;

namespace BrisaTec.Ccg
{

public class QualitySettingsManager : GlobalSingleton<QualitySettingsManager>
{
    private const AntiAliasLevelT defaultAntiAliasLevel = AntiAliasLevelT.Disabled;
    private const AnisoLevelT defaultAnisoLevel = AnisoLevelT.ForceOn;
    private const ShadowQualityT defaultShadowQuality = ShadowQualityT.High;
    private const bool defaultSoftParticles = false;
    private const int UnfocusedTargetFrameRate = 20;

    /// <summary>
    /// Timestamp from XTime.Milliseconds, taken after each unfocused sleep; the next unfocused pass
    /// subtracts it to size its own sleep.
    /// </summary>
    private long lastRenderFrame;

    /// <summary>
    /// Both values are overwritten in Init with what the engine holds at that moment.
    /// </summary>
    private int defaultVSyncCount = 1;
    private int defaultTargetFrameRate = -1;
    /// <summary>
    /// Written only through the ApplicationFocusState setter, which ignores writes made before Init
    /// has run.
    /// </summary>
    private ApplicationFocusState appFocusState;

    private AntiAliasLevelT antiAliasLevel;
    private AnisoLevelT anisoLevel;
    private ShadowQualityT shadowQuality;
    private bool softParticles;
    private DpiLevelT dpiLevel;

    public event Action QualitySettingsChangedEvent;

    public AntiAliasLevelT AntiAliasLevel
    {
        get { return antiAliasLevel; }
        // Each setter stores the value and writes it to PlayerPrefs immediately but leaves the
        // engine alone; the next Update, through applyQualitySettings, applies it.
        set
        {
            antiAliasLevel = value;
            PlayerPrefs.SetInt("AntiAliasLevel", (int)antiAliasLevel);
        }
    }

    public AnisoLevelT AnisoLevel
    {
        get { return anisoLevel; }
        set
        {
            anisoLevel = value;
            PlayerPrefs.SetInt("AnisoLevel", (int)anisoLevel);
        }
    }

    public ShadowQualityT ShadowQuality
    {
        get { return shadowQuality; }
        set
        {
            shadowQuality = value;
            PlayerPrefs.SetInt("ShadowQuality", (int)shadowQuality);
        }
    }

    public bool SoftParticles
    {
        get { return softParticles; }
        set
        {
            softParticles = value;
            // Stored as 1 or 0; Init reads any nonzero value back as true.
            PlayerPrefs.SetInt("SoftParticles", softParticles ? 1 : 0);
        }
    }

    public DpiLevelT DpiLevel
    {
        get { return dpiLevel; }
        set
        {
            dpiLevel = value;
            PlayerPrefs.SetInt("DpiLevel", (int)dpiLevel);
        }
    }

    public static bool IsNativeResolutionAtStandardDpi()
    {
		return true;
    }

    public static DpiLevelT GetDefaultDpiLevel()
    {
        return DpiLevelT.High;
    }

    private bool initialized;
    /// <summary>
    /// Only the first call does any work, because later calls return at once. A missing key falls
    /// back to the default passed to GetInt. A stored integer that is not a defined member of its
    /// enum is skipped, so the field keeps its current value.
    /// </summary>
    public void Init()
    {
        if (initialized)
            return;
        initialized = true;

        int aaLevel = PlayerPrefs.GetInt("AntiAliasLevel", (int)AntiAliasLevelT.Disabled);
        if (Enum.IsDefined(typeof(AntiAliasLevelT), aaLevel))
            antiAliasLevel = (AntiAliasLevelT)aaLevel;
            
        int aniLevel = PlayerPrefs.GetInt("AnisoLevel", (int)AnisoLevelT.ForceOn);
        if (Enum.IsDefined(typeof(AnisoLevelT), aniLevel))
            anisoLevel = (AnisoLevelT)aniLevel;

        int shQuality = PlayerPrefs.GetInt("ShadowQuality", (int)ShadowQualityT.High);
        if (Enum.IsDefined(typeof(ShadowQualityT), shQuality))
            shadowQuality = (ShadowQualityT)shQuality;

        softParticles = (PlayerPrefs.GetInt("SoftParticles", 0) != 0);

        int dLevel = PlayerPrefs.GetInt("DpiLevel", (int)GetDefaultDpiLevel());
        if (Enum.IsDefined(typeof(DpiLevelT), dLevel))
            dpiLevel = (DpiLevelT)dLevel;
        
        // Records the engine's vSync and frame-rate values before this class applies anything of
        // its own.
        defaultVSyncCount = QualitySettings.vSyncCount;
        defaultTargetFrameRate = Application.targetFrameRate;

        applyQualitySettings();
    }

    public void Start()
    {
        // Init is public and guarded by its flag, so calling it here does nothing if another
        // caller already ran it.
        Init();
        StartCoroutine(updateApplicationFocusState());
    }

    public void Update()
    {
        // applyQualitySettings runs every frame, but subscribers hear about it only on frames
        // where some engine value or camera was actually changed.
        if (applyQualitySettings())
        {
            if (QualitySettingsChangedEvent != null)
                QualitySettingsChangedEvent();
        }
    }

    /// <summary>
    /// Compares each target value with the engine's current one and writes only on a difference, so
    /// a frame with nothing to change writes nothing and returns false.
    /// </summary>
    public bool applyQualitySettings()
    {
        bool anyDirty = false;

        // MSAAx2 becomes 2 samples, MSAAx4 becomes 4, and every other level becomes 0, which turns
        // MSAA off.
        int antiAliasing = (AntiAliasLevel == AntiAliasLevelT.MSAAx2 ? 2 : (AntiAliasLevel == AntiAliasLevelT.MSAAx4 ? 4 : 0));
        if (QualitySettings.antiAliasing != antiAliasing)
        {
            QualitySettings.antiAliasing = antiAliasing;
            anyDirty = true;
        }

        AnisotropicFiltering anisoFiltering = (AnisoLevel == AnisoLevelT.PerTexture ? AnisotropicFiltering.Enable : (AnisoLevel == AnisoLevelT.ForceOn ? AnisotropicFiltering.ForceEnable : AnisotropicFiltering.Disable));
        if (QualitySettings.anisotropicFiltering != anisoFiltering)
        {
            QualitySettings.anisotropicFiltering = anisoFiltering;
            anyDirty = true;
        }
        
        // High maps to all shadows, Disabled to none, and any other level to hard shadows only;
        // the resolution below is High only for High and Medium otherwise.
        ShadowQuality shadows = (shadowQuality == ShadowQualityT.High ? UnityEngine.ShadowQuality.All :
            (shadowQuality == ShadowQualityT.Disabled ? UnityEngine.ShadowQuality.Disable : UnityEngine.ShadowQuality.HardOnly));
        if (QualitySettings.shadows != shadows)
        {
            QualitySettings.shadows = shadows;
            anyDirty = true;
        }

        ShadowResolution shadowResolution = (shadowQuality == ShadowQualityT.High ? ShadowResolution.High : ShadowResolution.Medium);
        if (QualitySettings.shadowResolution != shadowResolution)
        {
            QualitySettings.shadowResolution = shadowResolution;
            anyDirty = true;
        }

        if (QualitySettings.softParticles != SoftParticles)
        {
            QualitySettings.softParticles = SoftParticles;
            anyDirty = true;
        }

        // Soft particles need a camera depth texture, so every camera gets Depth when they are on
        // and None when they are off.
        DepthTextureMode depthTextureMode = (SoftParticles ? DepthTextureMode.Depth : DepthTextureMode.None);
        int camCount = Camera.allCamerasCount;
        // The buffer is reused across frames and only reallocated when there are more cameras than
        // it can hold; the loop reads just the first camCount entries.
        if (cameraArray == null || camCount > cameraArray.Length)
            cameraArray = new Camera[camCount];
        Camera.GetAllCameras(cameraArray);
        for (int i = 0; i < camCount; i++)
        {
            Camera cam = cameraArray[i];
            if (cam.depthTextureMode != depthTextureMode)
            {
                cam.depthTextureMode = depthTextureMode;
                anyDirty = true;
            }
        }
        
        return anyDirty;
    }
    
    private Camera[] cameraArray;

    public ApplicationFocusState ApplicationFocusState
    {
        get
        {
            return appFocusState;
        }
        set
        {
            // Writes before initialization are dropped, so the coroutine cannot set a focus state
            // until Init has run.
            if (initialized && appFocusState != value)
            {
                appFocusState = value;
            }
        }
    }
    
    /// <summary>
    /// Coroutines run on the main thread, so the Thread.Sleep calls here stall the whole frame
    /// loop, and that is how frames are slowed when the window is not focused.
    /// </summary>
    private IEnumerator updateApplicationFocusState()
    {
        while (true)
        {
            // Resumes after the frame has rendered, so each pass checks the focus state once per
            // frame.
            yield return new WaitForEndOfFrame();
            if (BrisaTec.Util.Windows.IsMinimized())
            {
                this.ApplicationFocusState = ApplicationFocusState.Minimized;
            }
            else
            {
                this.ApplicationFocusState = Application.isFocused ? ApplicationFocusState.Focused : ApplicationFocusState.Unfocused;
            }

            switch (appFocusState)
            {
                case ApplicationFocusState.Focused:
                    break;
                    
                    case ApplicationFocusState.Unfocused:
                    {
                        // If 20 ms have passed since the last pass, it sleeps 50 - 20 = 30 ms; at
                        // 80 ms, Max clamps the sleep to 0. Frames end up roughly 50 ms apart,
                        // about 20 per second.
                        long msSinceLastFrame = XTime.Milliseconds - lastRenderFrame;
                        Thread.Sleep((int)Util.XMath.Max<long>(50L - msSinceLastFrame, 0L));
                        lastRenderFrame = XTime.Milliseconds;
                    }
                    break;

                    case ApplicationFocusState.Minimized:
                    {
                        // A fixed 250 ms sleep per frame, about 4 frames per second, while the
                        // window is minimized.
                        Thread.Sleep(250);
                    }
                    break;
            }
        }
    }
}

} // namespace
