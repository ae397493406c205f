namespace BrisaTec.Ccg {

  using BrisaTec.Util;
  using System;
	using System.Collections.Generic;
	using System.IO;
  using System.Text;

	public class AssetBundleGameDataConfig {
    public int AssetsPerBundle = 1000;
    /// <summary>
    /// Each line after the version line holds guid, path and bundle, separated by tabs.
    /// </summary>
    public HashSet<string> GameDataReferencedAssets; //the assets to re-locate in the assetbundles
    public string AssetBundlePrefix; // asset bundle name should be '{AssetBundlePrefix}{AssetBundleVersion}_{guid}', ex: 'ccgassets0_32f1ab7cb69bc4448b1dbf24e40a7e42'
    public string AssetBundleUnlinked;  // all other assets with no guid are in asset bundle '{AssetBundleUnlinkedPrefix}{AssetBundleVersion}', ex: 'ccgassets0'
    public string AssetToBundleDatabasePath;
  }

  public struct AssetBundleGameDataDatabaseEntry {
    public string AssetGuid; // AssetDatabase.UnityPathToGuid()
    public string AssetPath; // AssetDatabase.GetAssetPath(assetguid)
    public string AssetBundle; // for dynamically assigning asset(s) in an asset bundle, this is the specified asset bundle
  }

  public class AssetBundleGameDataDatabase {
    public const int ExpectedVersion = 0;
    static string DatabaseRootDirectory { get { return FileSystem.PathCombine(FileSystem.WriteableAssetsPath, "AssetBundleGameData"); } }

    public List<AssetBundleGameDataDatabaseEntry> Entries = new List<AssetBundleGameDataDatabaseEntry>();

    /// <summary>
    /// A missing file gives an empty database. A file with no lines, an unparsable version or an
    /// unknown version gives null.
    /// </summary>
    public static AssetBundleGameDataDatabase Load(string path) {
      var databaseFilePath = FileSystem.PathCombine(DatabaseRootDirectory, path);
      var databaseContent = FileSystem.ReadAllText(databaseFilePath);
      AssetBundleGameDataDatabase database = null;

      // New databases are equivalent to the empty string.
      if (databaseContent == null) {
        return new AssetBundleGameDataDatabase();
      }

      using (TextReader databaseStream = new StringReader(databaseContent)) {
        var versionString = databaseStream.ReadLine();

        // File is empty.
        if (versionString == null) {
          return null;
        }

        int version;
        if (!int.TryParse(versionString, out version)) {
          XDebug.LogWarning("Failed to parse version number from {0}", databaseFilePath);
          return null;
        }

        // version and up-versioning...
        Dictionary<string, object> data = null;
        if (version == 0) {
          data = LoadVersion0(databaseStream);
        } else {
          XDebug.LogWarning("Unhandled version number: {0}", version);
        }
        if (data == null) {
          return null;
        }

        int oldVersion = version;

        // Construct the database given the current version data.
        string error;
        if (Reflection.ApplyFromGeneric(out database, data, out error)) {
          // Save all up-versioned databases.
          if (oldVersion != 0) {
            database.Save(path);
          }
        } else {
          XDebug.Verify(false, "Failed to load {0}: {1}", path, error);
        }
      }
      return database;
    }

    static Dictionary<string, object> LoadVersion0(TextReader stream) {
      Dictionary<string, object> result = new Dictionary<string, object>();
      List<object> entryResults = new List<object>();
      result["Entries"] = entryResults;

      string line;
      while ((line = stream.ReadLine()) != null) {
        // Items are split on the tab written by Save(), so a path containing a space stays
        // one item.
        var items = line.Trim().Split('\t');
        if (!XDebug.Verify(items.Length == 3)) {
          continue;
        }

        Dictionary<string, object> entryResult = new Dictionary<string, object>();
        entryResult.Add("AssetGuid", items[0]);
        entryResult.Add("AssetPath", items[1]);
        entryResult.Add("AssetBundle", items[2]);
        entryResults.Add(entryResult);
      }

      return result;
    }

    public void Save(string path) {
      var databaseFilePath = FileSystem.PathCombine(DatabaseRootDirectory, path);

      StringBuilder database = new StringBuilder();
      database.AppendLine(ExpectedVersion.ToString());

      // Sorting by guid keeps the saved file in a stable order, so unchanged content writes
      // identical text.
      Entries.Sort(Compare);
      foreach (var entry in Entries) {
        database.AppendFormat("{0}\t{1}\t{2}", entry.AssetGuid, entry.AssetPath, entry.AssetBundle);
        database.AppendLine();
      }

      FileSystem.WriteAllTextRobust(databaseFilePath, database.ToString());
    }

    private static int Compare(AssetBundleGameDataDatabaseEntry a, AssetBundleGameDataDatabaseEntry b) {
      return a.AssetGuid.CompareTo(b.AssetGuid);
    }
  }
}
