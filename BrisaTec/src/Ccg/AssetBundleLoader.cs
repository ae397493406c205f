/*
 * Loads the asset bundles listed in a manifest bundle found under the streaming assets folder, or
 * under a fallback folder, and indexes their assets by a resource-style name so Load and
 * LoadAssetWithSubAssets can find them. UpdateAndLoadAssetBundlesAsync starts one coroutine that
 * loads the manifest and then each bundle in turn. Each bundle passes through
 * LoadAssetBundleAsync, then loadAssetBundleAsync (primary path, then fallback), then
 * loadAssetBundleAsyncImpl (file read, then web request), which reports progress through
 * CompletionPercent. The run ends in Ready or Error. The loaded-bundle map, the resource-name map
 * and the scene-name map are kept in step by addAssetsToDictionaries on load and UnloadAssetBundle
 * on unload. Reset unloads everything so a new load can run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;
using UObject = UnityEngine.Object;

namespace BrisaTec.Ccg
{
  public class AssetBundleLoader : GlobalSingleton<AssetBundleLoader>
  {
    public const string ManifestAssetBundleName = "AssetBundles";

    /// <summary>
    /// When set, a bundle that fails to load from the streaming assets folder is tried once more
    /// from this folder; when null, there is no retry.
    /// </summary>
    public string StreamingAssetPathFallback;

    /// <summary>
    /// Where a resource-style name lives: the loaded bundle that holds it and the full asset name
    /// inside that bundle, which is what LoadAsset needs.
    /// </summary>
    public struct BundledResourceLocator
    {
      public UnityEngine.AssetBundle assetBundle;
      public string assetName;
    }
    // Map from expected name of asset (as it would be stored in resources) to ab locator
    private Dictionary<string, BundledResourceLocator> bundledResourceDictionary
      = new Dictionary<string, BundledResourceLocator>(StringComparer.OrdinalIgnoreCase);

    // Currently loaded asset bundle owned by this class
    private struct LoadedAssetBundle
    {
      public UnityEngine.AssetBundle assetBundle;
    };
    /// <summary>
    /// Bundles loaded through LoadAssetBundleAsync, keyed by bundle name; an entry may hold a null
    /// bundle, which UnloadAssetBundle then just removes.
    /// </summary>
    private Dictionary<string, LoadedAssetBundle> loadedAssetBundles
      = new Dictionary<string, LoadedAssetBundle>();

    /// <summary>
    /// Scene file name without extension mapped to its full scene path, filled only from
    /// streamed-scene bundles and looked up case-sensitively.
    /// </summary>
    private Dictionary<string, string> sceneAssetLookup
      = new Dictionary<string, string>();

    private bool initialized = false;
    private string streamingAssetPath;
    private AssetBundleManifest assetBundleManifest;
    /// <summary>
    /// When true, local bundles are read with the blocking LoadFromFile and the web request path is
    /// not taken.
    /// </summary>
    private bool synchronousLoad;

    public enum EState
    {
      NotLoaded,
      Loading,
      Ready,
      Error,
    }

    /// <summary>
    /// Overall progress is (numLoadedBundles + BundleCompletionPercent) / numBundlesToLoad; the
    /// start value of 1 keeps the division defined while the manifest loads, so a manifest half
    /// read shows 0.5.
    /// </summary>
    private int numBundlesToLoad = 1;
    private int numLoadedBundles = 0;

    public EState State { get; private set; }
    public float CompletionPercent { get; private set; }
    public float BundleCompletionPercent { get; private set; }
    public bool IsDownloading { get; private set; }
    public XResultError Error { get; private set; }

    /// <summary>
    /// Always true, so every check of this property takes its bundle branch.
    /// </summary>
    public bool UseAssetBundles
    {
      get { return true; }
    }

    /// <summary>
    /// Returns false without initializing when the base Awake returns false; otherwise it caches
    /// the streaming assets path.
    /// </summary>
    public override bool Awake()
    {
      if (!base.Awake())
      {
        return false;
      }
      Initialize();
      return true;
    }

    /// <summary>
    /// Runs its body only once; the load coroutine calls it as well, so the path is set even if
    /// Awake has not run yet.
    /// </summary>
    public void Initialize()
    {
      if (initialized)
      {
        return;
      }
      initialized = true;
      streamingAssetPath = UnityEngine.Application.streamingAssetsPath;
    }

    /// <summary>
    /// Because UseAssetBundles is true, this returns true for any name without consulting the
    /// resource map.
    /// </summary>
    public bool IsValidBundledAsset(string assetName)
    {
      if (UseAssetBundles)
      {
        return true;
      }
      return bundledResourceDictionary.ContainsKey(assetName);
    }

    /// <summary>
    /// The load coroutine is stopped first so it cannot add bundles after they are unloaded; the
    /// keys are copied with ToList because UnloadAssetBundle removes entries while the loop runs.
    /// </summary>
    public void Reset()
    {
      MonoBehaviourUtil.SafeStopCoroutine(this, ref DoUpdateAndLoadAssetBundlesAsyncCoroutine);
      foreach (string loadedBundleName in loadedAssetBundles.Keys.ToList())
      {
        UnloadAssetBundle(loadedBundleName);
      }
      State = EState.NotLoaded;
      Error = null;
    }

    /// <summary>
    /// Repeat calls while a load coroutine is still running are ignored.
    /// </summary>
    public void UpdateAndLoadAssetBundlesAsync()
    {
      if (DoUpdateAndLoadAssetBundlesAsyncCoroutine == null)
      {
        MonoBehaviourUtil.SafeStartCoroutine(this, ref DoUpdateAndLoadAssetBundlesAsyncCoroutine, DoUpdateAndLoadAssetBundlesAsync());
      }
    }

    Coroutine DoUpdateAndLoadAssetBundlesAsyncCoroutine;
    private IEnumerator DoUpdateAndLoadAssetBundlesAsync()
    {
      Initialize();
      // When State is already Ready or Error, nothing is loaded, and Reset is needed before
      // another load.
      if (State == EState.NotLoaded)  // filter async reentrance on early return
      {
        State = EState.Loading;
        // Only the resource map is cleared; bundles already in loadedAssetBundles make
        // LoadAssetBundleAsync fail its check below.
        bundledResourceDictionary.Clear();
        if (UseAssetBundles)
        {
          // Preset to an error; the callback from loadAssetBundleAsync replaces it with the real
          // outcome.
          XResult<UnityEngine.AssetBundle> manifestLoadResult = XResult<UnityEngine.AssetBundle>.FromError("InternalError");
          yield return loadAssetBundleAsync(ManifestAssetBundleName, null, r => manifestLoadResult = r);
          // Load all of the asset bundles for the platform.
          if (manifestLoadResult.Success)
          {
            // The manifest bundle is unloaded with false, which frees the bundle but keeps the
            // loaded manifest object usable for hashes and names.
            assetBundleManifest = manifestLoadResult.Result.LoadAsset<AssetBundleManifest>("assetbundlemanifest");
            manifestLoadResult.Result.Unload(false);
            string[] allBundleNames = assetBundleManifest.GetAllAssetBundles();
            // ignore additional bundles
            List<string> bundleNames = new List<string>();
            // Bundles whose names start with "dynamic/" are left out of this load.
            foreach (string bundleName in allBundleNames)
            {
              if (!bundleName.StartsWith("dynamic/"))
              {
                bundleNames.Add(bundleName);
              }
            }
            numLoadedBundles = 0;
            // For example, with 4 bundles and the third one half read, progress is (2 + 0.5) / 4 =
            // 0.625.
            numBundlesToLoad = bundleNames.Count;
            foreach (string bundleName in bundleNames)
            {
              XResult result = XResult.FromError("InternalError");
              yield return LoadAssetBundleAsync(bundleName, r => result = r);
              // The first failing bundle stops the loop and sets Error; bundles loaded before it
              // stay loaded. A bundle that is already loaded also ends here, because
              // LoadAssetBundleAsync then never calls back and the preset error stays.
              if (result.IsFaulted)
              {
                Error = result.Error;
                State = EState.Error;
                break;
              }
              // BundleCompletionPercent is 1 after a successful load, so this is taken before the
              // increment: after the first of 4 bundles it gives (0 + 1) / 4 = 0.25.
              CompletionPercent = Mathf.Clamp01((float)(numLoadedBundles + this.BundleCompletionPercent) / numBundlesToLoad);
              numLoadedBundles++;
            }
          }
          else
          {
            State = EState.Error;
            Error = manifestLoadResult.Error;
          }
        }
        // Only a run with no failure reaches Ready; the counters go back to 0 and 1 so a later
        // single-bundle load reports progress against one bundle.
        if (State == EState.Loading)
        {
          State = EState.Ready;
          numLoadedBundles = 0;
          numBundlesToLoad = 1;
          CompletionPercent = 1.0f;
        }
      }
      // Clearing the handle lets UpdateAndLoadAssetBundlesAsync start a new run, including after
      // the early exit above.
      DoUpdateAndLoadAssetBundlesAsyncCoroutine = null;
    }

    /// <summary>
    /// Tries the streaming assets path, then the fallback path if one is set and the first try
    /// failed. When resultFxn is not null it receives the result of the last try.
    /// </summary>
    private IEnumerator loadAssetBundleAsync(string name, Hash128? hash, Action<XResult<UnityEngine.AssetBundle>> resultFxn)
    {
      XResult<UnityEngine.AssetBundle> assetBundle = XResult<UnityEngine.AssetBundle>.FromError("InternalError");
      // Each try writes through this delegate, so a fallback result overwrites the failed primary
      // result.
      Action<XResult<UnityEngine.AssetBundle>> saveResultFxn = delegate(XResult<UnityEngine.AssetBundle> result)
        {
          assetBundle = result;
        };
      string path = Path.Combine(streamingAssetPath, name);
      yield return loadAssetBundleAsyncImpl(path, hash, saveResultFxn);

      string fallbackPath = null;
      if (StreamingAssetPathFallback != null)
      {
        // The fallback path is built even when the primary load succeeded, so the warning below
        // can name both paths; it stays null when no fallback is set.
        fallbackPath = Path.Combine(StreamingAssetPathFallback, name);
        if (assetBundle.IsFaulted)
        {
          yield return loadAssetBundleAsyncImpl(fallbackPath, hash, saveResultFxn);
        }
      }

      if (assetBundle.IsFaulted)
      {
        XDebug.LogWarning(string.Format("AssetBundleLoader failed to load: {0} and {1}: {2}",
          path, fallbackPath, assetBundle.Error));
      }

      if (resultFxn != null)
      {
        resultFxn(assetBundle);
      }
    }

    private IEnumerator loadAssetBundleAsyncImpl(string path, Hash128? hash, Action<XResult<UnityEngine.AssetBundle>> resultFxn)
    {
      UnityEngine.AssetBundle assetBundle = null;
      XResultError error = null;

      // Local files are loaded directly, except on WebGL which has to go through a web request
      if (UnityEngine.Application.platform != RuntimePlatform.WebGLPlayer &&
        (path.Contains("file://") || path.Contains("jar:file//") || !path.Contains("://")))
      {
        if (synchronousLoad)
        {
          assetBundle = UnityEngine.AssetBundle.LoadFromFile(path);
        }
        else
        {
          AssetBundleCreateRequest fileRequest = UnityEngine.AssetBundle.LoadFromFileAsync(path);
          // Progress is polled every 20 ms; for example, the third of 4 bundles at progress 0.4
          // gives (2 + 0.4) / 4 = 0.6.
          while (!fileRequest.isDone)
          {
            BundleCompletionPercent = Mathf.Clamp01(fileRequest.progress);
            CompletionPercent = Mathf.Clamp01((float)(numLoadedBundles + this.BundleCompletionPercent) / numBundlesToLoad);
            yield return new WaitForSeconds(0.020f);
          }
          yield return fileRequest;
          BundleCompletionPercent = 1.0f;
          CompletionPercent = Mathf.Clamp01((float)(numLoadedBundles + this.BundleCompletionPercent) / numBundlesToLoad);
          assetBundle = fileRequest.assetBundle;
        }
      }

      // A null result from disk, or a remote or WebGL path, falls through to a web request; in
      // synchronous mode a failed file read goes straight to failure.
      if (assetBundle == null && !synchronousLoad)
      {
        // With a hash, the version-hashed overload is used, which lets Unity's bundle cache serve
        // the request; the manifest is requested with no hash.
        UnityWebRequest webRequest = hash.HasValue ? UnityWebRequestAssetBundle.GetAssetBundle(path, 
          hash.Value) : UnityWebRequestAssetBundle.GetAssetBundle(path);
        using (webRequest)
        {
          // A null operation means sending threw or the request was null, so no progress is polled
          // and the second attempt below runs.
          UnityWebRequestAsyncOperation asyncWebRequest = SafeSendWebRequest(webRequest);
          if (asyncWebRequest != null)
          {
            while (!webRequest.isDone)
            {
              BundleCompletionPercent = Mathf.Clamp01(webRequest.downloadProgress);
              CompletionPercent = (float)(numLoadedBundles + this.BundleCompletionPercent) / numBundlesToLoad;
              CompletionPercent = Mathf.Clamp01(CompletionPercent);
              // Counts as downloading only while progress is strictly between 0 and 1.
              IsDownloading = webRequest.downloadProgress > 0 && webRequest.downloadProgress < 1.0f;
              yield return new WaitForSeconds(0.020f);
            }
            yield return asyncWebRequest;
            BundleCompletionPercent = 1.0f;
            CompletionPercent = (float)(numLoadedBundles + this.BundleCompletionPercent) / numBundlesToLoad;
            CompletionPercent = Mathf.Clamp01(CompletionPercent);
            IsDownloading = false;
            // A network error becomes "NetworkError" and an HTTP error carries the status code;
            // only a request with neither error yields bundle content.
            if (webRequest.isNetworkError)
            {
              error = new XResultError("NetworkError");
            }
            else if (webRequest.isHttpError)
            {
              error = new XResultErrorHttp((int)webRequest.responseCode);
            }
            else
            {
              assetBundle = DownloadHandlerAssetBundle.GetContent(webRequest);
            }
          }
        }
        // A second, identical request without progress polling is made once when the first gave no
        // bundle; any error it reports replaces the first one's.
        if (assetBundle == null)
        {
          webRequest = hash.HasValue ? UnityWebRequestAssetBundle.GetAssetBundle(path, hash.Value) : 
            UnityWebRequestAssetBundle.GetAssetBundle(path);
          using (webRequest)
          {
            UnityWebRequestAsyncOperation asyncWebRequest = SafeSendWebRequest(webRequest);
            if (asyncWebRequest != null)
            {
              yield return asyncWebRequest;
              if (webRequest.isNetworkError)
              {
                error = new XResultError("NetworkError");
              }
              else if (webRequest.isHttpError)
              {
                error = new XResultErrorHttp((int)webRequest.responseCode);
              }
              else
              {
                assetBundle = DownloadHandlerAssetBundle.GetContent(webRequest);
              }
            }
          }
        }
      }

      // When nothing recorded an error but no bundle was obtained, a generic message naming the
      // path is used.
      if (error == null && assetBundle == null)
      {
        error = new XResultError("Failed to load " + path);
      }

      // resultFxn is called without a null check; the only caller shown always passes its own
      // delegate.
      if (error != null)
      {
        resultFxn(XResult<UnityEngine.AssetBundle>.FromError(error));
      }
      else
      {
        resultFxn(XResult.FromResult<UnityEngine.AssetBundle>(assetBundle));
      }
    }

    /// <summary>
    /// Logs and returns null instead of throwing when the request is null or SendWebRequest throws.
    /// </summary>
    private static UnityWebRequestAsyncOperation SafeSendWebRequest(UnityWebRequest webRequest)
    {
      UnityWebRequestAsyncOperation result = null;
      try
      {
        if (webRequest != null)
        {
          result = webRequest.SendWebRequest();
        }
      }
      catch (Exception e)
      {
        XDebug.LogWarning("webRequest.SendWebRequest threw {0}", e);
      }
      return result;
    }

    /// <summary>
    /// Ends without calling resultFxn when the bundle is already loaded, so the caller's preset
    /// result decides the outcome. It needs assetBundleManifest to be loaded first by the main
    /// coroutine, because it looks the bundle's hash up there.
    /// </summary>
    public IEnumerator LoadAssetBundleAsync(string assetBundleName, Action<XResult> resultFxn = null)
    {
      if (!XDebug.Verify(!loadedAssetBundles.ContainsKey(assetBundleName)))
      {
        yield break;
      }
      XResult result = XResult.FromError("InternalError");
      if (UseAssetBundles)
      {
        XResult<UnityEngine.AssetBundle> loadResult = XResult<UnityEngine.AssetBundle>.FromError("InternalError");
        Hash128 hash = assetBundleManifest.GetAssetBundleHash(assetBundleName);
        yield return loadAssetBundleAsync(assetBundleName, hash, r => loadResult = r);
        if (loadResult.Success)
        {
          LoadedAssetBundle newBundle = new LoadedAssetBundle();
          newBundle.assetBundle = loadResult.Result;
          // The bundle is recorded before its assets are indexed, so UnloadAssetBundle can find
          // and remove both.
          loadedAssetBundles.Add(assetBundleName, newBundle);
          // Add all objects to map
          addAssetsToDictionaries(loadResult.Result);
          result = XResult.SuccessInstance;
        }
        else
        {
          result = XResult.FromError(loadResult.Error);
        }
      }
      else
      {
        // Without asset bundles, only an empty entry is recorded so the name counts as loaded.
        loadedAssetBundles.Add(assetBundleName, new LoadedAssetBundle());
        result = XResult.SuccessInstance;
      }

      if (resultFxn != null)
      {
        resultFxn(result);
      }
    }

    /// <summary>
    /// Removes every resource-map entry whose locator points at this bundle (compared by reference)
    /// and its scene names, then unloads it. The keys are collected first because a dictionary
    /// cannot change while it is enumerated.
    /// </summary>
    public void UnloadAssetBundle(string assetBundleName)
    {
      LoadedAssetBundle bundle;
      if (!XDebug.Verify(loadedAssetBundles.TryGetValue(assetBundleName, out bundle)))
      {
        XDebug.LogWarning("UnloadAssetBundle - Failed to find asset bundle {0}.", assetBundleName);
        return;
      }

      if (bundle.assetBundle != null)
      {
        // Remove contained assets from map first
        List<string> keysToRemove = new List<string>();
        foreach (var pair in bundledResourceDictionary)
        {
          if (pair.Value.assetBundle == bundle.assetBundle)
          {
            keysToRemove.Add(pair.Key);
          }
        }
        bundledResourceDictionary.RemoveAll(keysToRemove);
        if (bundle.assetBundle.isStreamedSceneAssetBundle)
        {
          foreach (string scenePath in bundle.assetBundle.GetAllScenePaths())
          {
            sceneAssetLookup.Remove(Path.GetFileNameWithoutExtension(scenePath));
          }
        }
        // Unload(true) also destroys objects already loaded from the bundle, so objects returned
        // earlier by Load become invalid.
        bundle.assetBundle.Unload(true);
      }
      loadedAssetBundles.Remove(assetBundleName);
    }

    /// <summary>
    /// Needs State Ready and a non-empty name. The lookup ignores case and uses the stripped
    /// resource name, so "assets/resourcebundles/cards/hero.prefab" is found as "cards/hero". A
    /// miss logs an error and returns null.
    /// </summary>
    public T Load<T>(string name) where T : UnityEngine.Object
    {
      if (!XDebug.Verify(State == EState.Ready))
      {
        return null;
      }
      if (!XDebug.Verify(!string.IsNullOrEmpty(name)))
      {
        return null;
      }

      BundledResourceLocator locator;
      if (!bundledResourceDictionary.TryGetValue(name, out locator))
      {
        XDebug.LogError("Asset missing from resource bundles: {0} ({1})", name, typeof(T).Name);
        return null;
      }

      if (UseAssetBundles)
      {
        return locator.assetBundle.LoadAsset<T>(locator.assetName);
      }
      return null;
    }

    /// <summary>
    /// Only assets under these prefixes get a resource-style name; matching ignores case.
    /// </summary>
    private static readonly string[] resourceBundleDirectories = { 
      "assets/resourcebundles/",
      "assets/audio/caldavo/data/msound/"
    };

    /// <summary>
    /// Gets the bundled resource's name from its asset name which was added to the storage dictionary
    /// Removes known bundle directory prefixes and trailing extensions.
    /// </summary>
    private static string getBundledResourceName(string assetName)
    {
      // Example: "assets/resourcebundles/cards/hero.prefab" matches the first prefix at index 0,
      // so startIndex is 23 and endIndex is the last dot, which gives "cards/hero". A name with no
      // dot keeps its full tail. Names under neither prefix return null and are not indexed.
      foreach (string resourceBundleDirectory in resourceBundleDirectories)
      {
        if (assetName.IndexOf(resourceBundleDirectory, StringComparison.OrdinalIgnoreCase) == 0)
        {
          // Last dot demarcates the extension.
          int endIndex = assetName.LastIndexOf(".");
          if (endIndex == -1)
          {
            endIndex = assetName.Length;
          }
          int startIndex = resourceBundleDirectory.Length;
          return assetName.Substring(startIndex, endIndex - startIndex);
        }
      }

      return null;
    }

    /// <summary>
    /// On a name clash the first bundle loaded keeps the name and later ones are only logged; names
    /// clash regardless of case because the map ignores case.
    /// </summary>
    private void addAssetsToDictionaries(UnityEngine.AssetBundle assetBundle)
    {
      string[] assetBundleNames = assetBundle.GetAllAssetNames();
      foreach (string assetName in assetBundleNames)
      {
        string bundledResourceName = getBundledResourceName(assetName);
        if (bundledResourceName != null)
        {
          if (!bundledResourceDictionary.ContainsKey(bundledResourceName))
          {
            BundledResourceLocator locator = new BundledResourceLocator();
            locator.assetBundle = assetBundle;
            locator.assetName = assetName;
            bundledResourceDictionary.Add(bundledResourceName, locator);
          }
          else
          {
            BundledResourceLocator sameNameLocator = bundledResourceDictionary[bundledResourceName];
            XDebug.LogWarning("Asset '{0}' in asset bundle {1} conflicts with {2} in asset bundle {3}.",
              assetName, assetBundle.name, sameNameLocator.assetName, sameNameLocator.assetBundle.name);
          }
        }
      }

      // Add scenes to the scene map. They are handled differently.
      if (assetBundle.isStreamedSceneAssetBundle)
      {
        // Scenes are keyed by file name without extension, so "assets/scenes/battle.unity" is
        // found as "battle".
        string[] scenePaths = assetBundle.GetAllScenePaths();
        foreach (string scenePath in scenePaths)
        {
          // Dictionary.Add throws if two scene files share a file name.
          sceneAssetLookup.Add(Path.GetFileNameWithoutExtension(scenePath), scenePath);
        }
      }
    }

    /// <summary>
    /// Uses the same lookup as Load but returns the main asset together with its sub-assets, or
    /// null when not Ready or not found.
    /// </summary>
    public UnityEngine.Object[] LoadAssetWithSubAssets(string name)
    {
      if (!XDebug.Verify(State == EState.Ready))
      {
        return null;
      }

      BundledResourceLocator locator;
      if (!bundledResourceDictionary.TryGetValue(name, out locator))
      {
        XDebug.LogError("Asset with subassets missing from resource bundles: {0}", name);
        return null;
      }

      if (UseAssetBundles)
      {
        return locator.assetBundle.LoadAssetWithSubAssets(locator.assetName);
      }
      return null;
    }

    public string GetSceneAssetPathForScene(string sceneName)
    {
      // Returns null for a scene name that no loaded bundle provides.
      if (UseAssetBundles)
      {
        string sceneAssetPath = null;
        sceneAssetLookup.TryGetValue(sceneName, out sceneAssetPath);
        return sceneAssetPath;
      }
      else
      {
        return sceneName;
      }
    }
  }
}
