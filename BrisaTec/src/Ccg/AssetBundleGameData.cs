/*
 * Pairs an asset's GUID and path with the name of the bundle it is placed in, and builds numbered
 * bundle names from a prefix.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  public class AssetBundleGameDataDatabaseEntry
  {
    public string AssetGuid;
    public string AssetPath;
    public string AssetBundle;

    public AssetBundleGameDataDatabaseEntry() { }

    public AssetBundleGameDataDatabaseEntry(string guid, string path, string bundle)
    {
      AssetGuid = guid;
      AssetPath = path;
      AssetBundle = bundle;
    }
  }

  public class AssetBundleGameData
  {
    public static void SetGameDataAssetBundles(AssetBundleGameDataConfig config)
    {
    }

    private static string GetAssetBundleName(string prefix, int index)
    {
      // Pads the index to at least three digits: prefix "cards" with index 7 gives "cards-007",
      // and index 1234 gives "cards-1234".
      return string.Format("{0}-{1:D3}", prefix, index);
    }

    private static string AssignAssetBundle(AssetBundleGameDataConfig config, 
      string assetPath, Dictionary<string, int> bundleToAssetCount)
    {
      return null;
    }
  }
}
