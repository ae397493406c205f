/*
 * Shows a splash screen while asset bundles are loaded, then opens the post-download scene and the
 * next scene from those bundles. Awake clears stored preferences first; Start then applies the
 * saved resolution, runs the splash image cycle and polls the AssetBundleLoader every frame to
 * drive the progress bar. A loader error ends the sequence with a Quit/Retry dialog. Update
 * latches any key press so the waits for the logo and for the minimum splash time can be skipped.
 * InitialLoadLocalization supplies the built-in English strings for this screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class InitialLoadController : MonoBehaviour
  {
    public string NextScene;
    public string PostDownloadInitialLoad;
    /// <summary>
    /// Minimum time from startTime, taken in Start after setResolution, before the next scene may
    /// activate.
    /// </summary>
    public float SplashMinDelaySec  = 2f;
    public float SplashIntervalSec = 4f;

    public LerpToggleRawImage Logo;

    public Text LoadingText;
    public ProgressBar ProgressBar;
    public Texture2D[] SplashImages;

    public GameDialog ErrorDialog;

    private int     SplashImageIndex;
    /// <summary>
    /// Set by Update once any key is pressed and never cleared afterwards.
    /// </summary>
    bool            skipIntroScreen;
    /// <summary>
    /// Stopped through SafeStopCoroutine both once loading ends and again just before the scene
    /// switch.
    /// </summary>
    private Coroutine splashImageCoroutine;

    /// <summary>
    /// Awake runs before Start, so preferences removed here are already gone when setResolution
    /// reads them. The argument must match "-resetprefs" exactly.
    /// </summary>
    private void Awake()
    {
      string[] commandLineArgs = Environment.GetCommandLineArgs();
      if (commandLineArgs is { Length: > 0 })
      {
        foreach (string arg in commandLineArgs)
        {
          if (String.Compare(arg, "-resetprefs") == 0)
          {
            XDebug.Log("Deleting all player prefs from command line.");
            PlayerPrefs.DeleteAll();
          }
        }
      }

      // A non-zero ResolutionPending flag makes the stored Screenmanager fullscreen and size keys
      // get deleted, along with the flag itself.
      if (PlayerPrefs.GetInt("ResolutionPending") != 0)
      {
        PlayerPrefs.DeleteKey("Screenmanager Is Fullscreen mode");
        PlayerPrefs.DeleteKey("Screenmanager Resolution Height");
        PlayerPrefs.DeleteKey("Screenmanager Resolution Width");
        PlayerPrefs.DeleteKey("ResolutionPending");
      }
    }

    /// <summary>
    /// With fewer than two images there is nothing to cycle. Otherwise each round waits
    /// SplashIntervalSec, fades the logo out, swaps the texture and fades it back in. With 3
    /// images, index 2 wraps to 0.
    /// </summary>
    private IEnumerator updateSplashImage()
    {
      if (SplashImages.Length < 2)
      {
        yield break;
      }
      
      while (true)
      {
        yield return new WaitForSeconds(SplashIntervalSec);

        yield return new WaitUntil(() => Logo.IsLerpComplete);
        Logo.IsOn = false;
        yield return new WaitUntil(() => Logo.IsLerpComplete);

        SplashImageIndex  = (SplashImageIndex + 1) % SplashImages.Length;
        Logo.Graphic.texture = SplashImages[SplashImageIndex];

        Logo.IsOn = true;
      }
    }

    private IEnumerator Start()
    {
      setResolution();
      float startTime = Time.time;

      Logo.SnapTo(0f);

      if (SplashImages.Length > 0)
      {
        System.Random random = new System.Random();
        // Next's upper bound is exclusive, so the index always falls in 0..Length-1.
        SplashImageIndex  = random.Next(0, SplashImages.Length);
        Logo.Graphic.texture = SplashImages[SplashImageIndex];
        splashImageCoroutine = StartCoroutine(updateSplashImage());
      }
      
      Logo.IsOn = true;
      
      skipIntroScreen      = false;
      LoadingText.enabled  = false;
      ProgressBar.gameObject.SetActive(false);
      // CompletionPercent is multiplied by 1000 to match this maximum. For example, 0.25 shows as
      // 250.
      ProgressBar.MaximumValue = 1000;

      // Keeps the screen awake during downloads. OnDestroy restores the system setting.
      Screen.sleepTimeout = SleepTimeout.NeverSleep;

      AssetBundleLoader loader = GlobalSingleton<AssetBundleLoader>.GetOrCreateInstance();
      loader.Reset();
      loader.UpdateAndLoadAssetBundlesAsync();

      // Polls once per frame until the loader leaves the Loading state.
      while (GlobalSingleton<AssetBundleLoader>.Instance.State == AssetBundleLoader.EState.Loading)
      {
        yield return null;

        if (loader.IsDownloading)
        {
          LoadingText.enabled = true;
          LoadingText.text = InitialLoadLocalization.Instance.Get("Downloading");
        }
        
        ProgressBar.gameObject.SetActive(true);
        ProgressBar.CurrentValue = (int)(loader.CompletionPercent * 1000);

        // The state is checked again after the yield. An error fills the dialog, hides every
        // button and wires the first two as Quit and Retry. The coroutine then ends, so no scene
        // is loaded.
        if (GlobalSingleton<AssetBundleLoader>.Instance.State == AssetBundleLoader.EState.Error)
        {
          XResultError error = GlobalSingleton<AssetBundleLoader>.Instance.Error;
          // ErrorMsg is used as a lookup key. A message that is not in the table shows the
          // "missing string[...]" placeholder.
          string errorString = InitialLoadLocalization.Instance.Get(error.ErrorMsg);
          // For HTTP errors the generic text is replaced with one that includes the status code.
          if (error is XResultErrorHttp errorHttp)
          {
            errorString = InitialLoadLocalization.Instance.GetFormatted("NetworkErrorHttp", errorHttp.StatusCode);
          }
          
          
          ErrorDialog.Text.text = errorString;
          foreach (ProxyButton button in ErrorDialog.Buttons)
          {
            button.SetGameObjectActive(false);
          }

          if (XDebug.Verify(ErrorDialog.Buttons.Length > 0))
          {
            SetupErrorButton(ErrorDialog.Buttons[0], InitialLoadLocalization.Instance.Get("Quit"), Application.Quit);
          }

          if (XDebug.Verify(ErrorDialog.Buttons.Length > 1))
          {
            SetupErrorButton(ErrorDialog.Buttons[1], InitialLoadLocalization.Instance.Get("Retry"), DoRetry);
          }
          ErrorDialog.SetGameObjectActive(true);
          yield break;
        }
      }

      LoadingText.enabled  = false;
      this.ProgressBar.gameObject.SetActive(false);
      MonoBehaviourUtil.SafeStopCoroutine(this, ref splashImageCoroutine);

      // If loading ended while the splash cycle had the logo faded out, the next image is shown
      // and faded in so the screen is not left blank.
      if (!Logo.IsOn)
      {
        yield return new WaitUntil(() => skipIntroScreen || Logo.IsLerpComplete);
        SplashImageIndex     = (SplashImageIndex + 1) % SplashImages.Length;
        Logo.Graphic.texture = SplashImages[SplashImageIndex];
        Logo.IsOn            = true;
      }

      yield return new WaitUntil(() => skipIntroScreen || Logo.IsLerpComplete);
      
      // Initialize audio singleton.
      AudioData audioData = GlobalSingleton<AudioData>.GetOrCreateInstance();
      
      string postDownloadInitialLoadScenePath = GlobalSingleton<AssetBundleLoader>.Instance.GetSceneAssetPathForScene(PostDownloadInitialLoad);
      if (XDebug.Verify(!string.IsNullOrEmpty(postDownloadInitialLoadScenePath)))
      {
        // With allowSceneActivation false, Unity holds progress at 0.9. The scene is then allowed
        // to activate and is awaited fully before ApplicationInitialize runs.
        AsyncOperation postDownloadInitialLoadOperation = SceneManager.LoadSceneAsync(postDownloadInitialLoadScenePath, LoadSceneMode.Additive);
        postDownloadInitialLoadOperation.allowSceneActivation = false; // don't exit this loading screen immediately
        yield return new WaitUntil(() => postDownloadInitialLoadOperation.progress >= 0.9f);
        postDownloadInitialLoadOperation.allowSceneActivation = true;
        yield return new WaitUntil(() => postDownloadInitialLoadOperation.isDone);
      }
      
      ClientController.ApplicationInitialize();
      
      string loadScenePath = GlobalSingleton<AssetBundleLoader>.Instance.GetSceneAssetPathForScene(NextScene);
      if (XDebug.Verify(!string.IsNullOrEmpty(loadScenePath)))
      {
        // This load replaces the current scene. Activation waits for the load to reach 0.9, for
        // SplashMinDelaySec or a key press, and for the logo to fade out.
        AsyncOperation loadSceneOperation = SceneManager.LoadSceneAsync(loadScenePath);
        loadSceneOperation.allowSceneActivation = false; // don't exit this loading screen immediately
        yield return new WaitUntil(() => loadSceneOperation.progress >= 0.9f);
        yield return new WaitUntil(() => skipIntroScreen || Time.time - startTime > SplashMinDelaySec);
        MonoBehaviourUtil.SafeStopCoroutine(this, ref splashImageCoroutine);
        Logo.IsOn = false;
        yield return new WaitUntil(() => Logo.IsLerpComplete);
        loadSceneOperation.allowSceneActivation = true;
      }
    }

    /// <summary>
    /// The text is passed in already localized, so LocalizeText is turned off. The press, release
    /// and hover sounds are cleared.
    /// </summary>
    private void SetupErrorButton(ProxyButton button, string localizedText, Action clickAction)
    {
      button.SetGameObjectActive(true);
      button.LocalizeText = false;
      button.Text = localizedText;
      button.SetButtonClickHandler(clickAction.Invoke);
      button.Instance.PressSound = null; // make it silent
      button.Instance.ReleaseSound = null;
      button.Instance.HoverSound = null;
    }

    /// <summary>
    /// Reloading the scene by name restarts the whole sequence from Awake.
    /// </summary>
    private void DoRetry()
    {
      SceneManager.LoadScene("InitialLoad");
    }

    private void OnDestroy()
    {
      Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }
    
    public void Update()
    {
      // The |= keeps the flag set after the frame in which the key was pressed.
      skipIntroScreen |= Input.anyKeyDown;
    }

    /// <summary>
    /// Sets fullscreen and resolution settings, backing up to safe/sane values when necessary.
    /// </summary>
    private void setResolution()
    {
      string resolution = PlayerPrefs.GetString("Resolution");
      bool isFullscreen = PlayerPrefs.GetInt("FullScreen") == 1;

      if (string.IsNullOrEmpty(resolution))
      {
        return;
      }

      // Expects "width,height", for example "1280,720". Any other shape, or a part that is not a
      // number, leaves the current resolution as it is.
      var dims = resolution.Split(new char[]{','});
      if (dims == null || dims.Length != 2)
      {
        return;
      }

      if (!int.TryParse(dims[0], out var width) || !int.TryParse(dims[1], out var height))
      {
        return;
      }

      // Fullscreen is applied only if the size matches one of Screen.resolutions. If none matches,
      // nothing is set.
      if (isFullscreen)
      {
        foreach (Resolution x in Screen.resolutions)
        {
          if (x.width == width && x.height == height)
          {
            Screen.SetResolution(width, height, true);
            return;
          }
        }
      }
      else
      {
        // In windowed mode each side is raised to at least 640, and narrow windows are widened.
        // For example, "800,900" gives 800/900 ≈ 0.89, so width becomes (int)(900 × 1.3333334) =
        // 1200, while 1280x720 stays unchanged.
        width  = XMath.Max(width, 640);
        height = XMath.Max(height, 640);

        // enforce a 4:3 aspect ratio
        if ((float)width / height < 1.3333334f)
        {
          width = (int)(height * 1.3333334f);
        }

        Screen.SetResolution(width, height, false);
      }

      return;
    }
  }

  class InitialLoadLocalization
  {
    private static InitialLoadLocalization instance;
    public const string LocaleEnglish = "English";

    public static InitialLoadLocalization Instance
    {
      get
      {
        if (instance == null)
        {
          instance = new InitialLoadLocalization();
        }

        return instance;
      }
    }

    public InitialLoadLocalization()
    {
      // Field initializers run before the constructor body, so LocaleToStringTable already exists
      // here even though it is declared further down.
      LocaleToStringTable[LocaleEnglish] = new Dictionary<string, string>
      {
        { "Downloading",     "Downloading..." },
        { "NetworkError",    "Network Error." },
        { "NetworkErrorHttp","Network Error (Http {0})." },
        { "InternalError",   "Internal Error." },
        { "Retry",           "Retry" },
        { "Quit",            "Quit" },
      };
    }
    
    Dictionary<string, Dictionary<string, string>> LocaleToStringTable = new Dictionary<string, Dictionary<string, string>>();
    string                                   CurrentLocale       = LocaleEnglish;
    
    /// <summary>
    /// A missing key returns a visible placeholder instead of throwing.
    /// </summary>
    public string Get(string key)
    {
      if (!tryGetKeyInternal(key, out string ret))
      {
        ret = "missing string[" + key + "]";
      }

      return ret;
    }
    
    /// <summary>
    /// If String.Format throws, for example when the format needs more arguments than were given, a
    /// "format error[key]" text is returned instead.
    /// </summary>
    public string GetFormatted(string key, params object[] args)
    {
      string ret;
      if (tryGetKeyInternal(key, out string format))
      {
        try {
          ret = String.Format(format, args);
        }
        catch {
          ret = "format error[" + key + "]";
        }
      }
      else
      {
        ret = "missing string[" + key + "]";
      }

      return ret;
    }
    
    /// <summary>
    /// Returns false, with localizedString left null, when either the current locale or the key is
    /// absent.
    /// </summary>
    bool tryGetKeyInternal(string key, out string localizedString)
    {
      bool ret = false;
      
      localizedString = null;
      if (LocaleToStringTable.TryGetValue(CurrentLocale, out var stringTable))
      {
        ret = stringTable.TryGetValue(key, out localizedString);
      }

      return ret;
    }
  }
}
