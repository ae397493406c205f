/*
 * Loads per-language string tables and answers lookups for plain, weighted-random, formatted,
 * pluralized and countdown text, and also converts a backslash markup to TextMeshPro rich text.
 * Each table is built by merging three JSON sources (base, world and server suffixes) with Append.
 * Those sources come from bundled resources or, when newer, from copies cached in persistent
 * storage. LoadFromHttp fetches the same three files over HTTP, using cached max-age and ETag
 * metadata, and merges them into a temporary table. It swaps that table in only after all three
 * parse and the remote Last-Modified is newer than LocalStringTableTimestamp, which
 * LoadStringTables sets, so LoadStringTables must run first. The static accessors read
 * stringTables and language from MTSingleton<Localization>.Instance.
 */
namespace BrisaTec.Ccg {
  using BrisaTec.Util;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Text;
  using System.Threading;
  using UnityEngine;
  
  public class Localization: MTSingleton<Localization>, ISingleton {
    /// <summary>
    /// Suffixes joined to a language name to form resource, cache and remote file names, e.g.
    /// English_US_StringTable; local loads merge them in base, world, server order.
    /// </summary>
    public const string BaseStringsSuffix = "_StringTable";
    public const string WorldStringsSuffix = "_WorldStrings";
    public const string ServerStringsSuffix = "_ServerStrings";

    public const string English = "English_US";

    /// <summary>
    /// Every language LoadStringTables may load; loadLanguage rejects any name not listed here, and
    /// Init uses the first entry.
    /// </summary>
    public static string[] languages = { English };

    /// <summary>
    /// Selected language; null makes LoadStringTables load every entry of languages, and Get(key)
    /// and TryGet(key) then fall back to English.
    /// </summary>
    public string language;

    [Serializable]
    private class StringTable : IJsonSerializeReceiver {
      /// <summary>
      /// TotalWeight bounds the random draw; Append shifts the Weight of merged-in entries by the
      /// TotalWeight already present, so later entries carry offset weights.
      /// </summary>
      public class WeightedString {
        public int TotalWeight;
        public List<Entry> Entries = new List<Entry>();

        public struct Entry {
          public int Weight;
          public string String;
        }
      }

      public string language;
      
      public Dictionary<string, string> items = new Dictionary<string, string>();

      public Dictionary<string, WeightedString> weightedItems = new Dictionary<string, WeightedString>();

      // nonserialized
      [NonSerialized] MTRng rng = new MTRng(Rng.GetClockSeed());

      private StringTable() { }

      public StringTable(string lang) {
        this.language = lang;
      }
      
      /// <summary>
      /// Plain items win over weighted ones for the same key. A weighted key draws one variant per
      /// call, so repeated lookups can return different text. Null comes back when the key is
      /// absent, or when the weighted list is empty or has no positive TotalWeight.
      /// </summary>
      public string TryGetValue(string key) {
        string out_str = null;
        if (items.TryGetValue(key, out out_str)) {
          return out_str;
        }

        WeightedString weighted;
        if (weightedItems.TryGetValue(key, out weighted)
        && weighted.Entries != null && weighted.Entries.Count > 0 && weighted.TotalWeight > 0) {
          var index = weighted.Entries.Pick(rng.GenerateInt(weighted.TotalWeight), (total, entry) => total - entry.Weight);
          if (XDebug.Verify(index >= 0 && index < weighted.Entries.Count)) {
            out_str = weighted.Entries[index].String;
          }
        }
        return out_str;
      }

      /// <summary>
      /// Draws a variant index that a caller can later pass to GetWeighted to show the same variant
      /// again. Returns 0 when the key is absent or has no positive TotalWeight, which a caller
      /// can't tell apart from a real draw of the first variant.
      /// </summary>
      public int GetWeightedIndex(string key) {
        WeightedString weighted;
        if (!weightedItems.TryGetValue(key, out weighted)) {
          return 0;
        }

        if (weighted.Entries == null || weighted.Entries.Count < 0 || weighted.TotalWeight <= 0) {
          return 0;
        }

        int idx = weighted.Entries.Pick(rng.GenerateInt(weighted.TotalWeight), (total, entry) => total - entry.Weight);
        if (XDebug.Verify(idx >= 0 && idx < weighted.Entries.Count)) {
          return idx;
        }

        return 0;
      }

      /// <summary>
      /// Draws only among indexes not in toExclude, weighted by each entry's Weight; e.g. with
      /// three entries and toExclude {0, 2}, only 1 can come back. Duplicate exclusions collapse in
      /// the HashSet. Returns 0 when the key is absent or every index is excluded.
      /// </summary>
      public int GetWeightedIndexExcludingIndexes(string key, IEnumerable<int> toExclude) {
        WeightedString weighted;
        if (!weightedItems.TryGetValue(key, out weighted)) {
          return 0;
        }

        var pickable = new Picker<int>(i => weighted.Entries[i].Weight);
        var excluded = new HashSet<int>(toExclude);
        for (int i = 0; i < weighted.Entries.Count; ++i) {
          if (!excluded.Contains(i)) {
            pickable.Add(i);
          }
        }

        return pickable.Count > 0 ? pickable.Pick(this.rng) : 0;
      }

      /// <summary>
      /// Returns the variant at index, so a value from GetWeightedIndex gives a stable choice. A
      /// key without weighted entries falls back to the plain items table, giving null if it is
      /// absent there too. An out-of-range index such as -1 triggers a fresh random draw instead.
      /// </summary>
      public string GetWeighted(string key, int index) {
        string out_str = null;
        WeightedString weighted;
        if (!weightedItems.TryGetValue(key, out weighted)) {
          items.TryGetValue(key, out out_str);
          return out_str;
        }

        if (weighted.Entries == null || weighted.Entries.Count <= 0) {
          items.TryGetValue(key, out out_str);
          return out_str;
        }

        if (index < 0 || index >= weighted.Entries.Count) {
          index = weighted.Entries.Pick(rng.GenerateInt(weighted.TotalWeight), (total, entry) => total - entry.Weight);
        }

        if (XDebug.Verify(index >= 0 && index < weighted.Entries.Count)) {
          out_str = weighted.Entries[index].String;
        }
        return out_str;
      }

      public bool ContainsKey(string key) {
        if (items.ContainsKey(key)) {
          return true;
        }

        return weightedItems.ContainsKey(key);
      }

      public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }

      /// <summary>
      /// JSON that lacks either dictionary leaves it null; an empty replacement keeps TryGetValue,
      /// ContainsKey and Append from dereferencing null.
      /// </summary>
      public void OnAfterJsonDeserialize(Json.OptionFlags flags) {
        if (items == null) {
          items = new Dictionary<string, string>();
        }
        if (weightedItems == null) {
          weightedItems = new Dictionary<string, WeightedString>();
        }
      }
    }

    /// <summary>
    /// Language name to merged table; rebuilt wholesale by LoadStringTables, and replaced per
    /// language by LoadFromHttp once all three remote files arrive.
    /// </summary>
    private Dictionary<string, StringTable> stringTables;

    public Localization() {}

    /// <summary>
    /// Builds and returns a separate instance for the first language, with tables from bundled
    /// resources and the remote cache disabled; the receiving instance is not changed.
    /// </summary>
    public ISingleton Init() {
      return loadLanguage(languages[0]);
    }

    /// <summary>
    /// The thread's current culture, not one derived from language.
    /// </summary>
    public static System.Globalization.CultureInfo CultureInfo {
      get {
        return System.Globalization.CultureInfo.CurrentCulture;
      }
    }

    /// <summary>
    /// Merges src into dest in place. Both must be non-null and carry the same language, or nothing
    /// is merged. A plain key already in dest keeps dest's text and only logs a warning. Weighted
    /// entries are appended after dest's own, each shifted by dest's TotalWeight as it stood before
    /// this src, because TotalWeight is raised only after the loop. With dest at TotalWeight 10 and
    /// a src entry of weight 3 (src TotalWeight 3), the stored weight is 13 and TotalWeight becomes
    /// 13.
    /// </summary>
    private static void Append(StringTable dest, StringTable src) {
      if (!XDebug.Verify(dest != null && src != null && src.language == dest.language)) {
        return;
      }

      foreach (var kvp in src.items) {
        if (dest.items.ContainsKey(kvp.Key)) {
          XDebug.LogWarning("Key [{0}] already exists in the string table.", kvp.Key);
        } else {
          dest.items.Add(kvp.Key, kvp.Value);
        }
      }

      foreach (var kvp in src.weightedItems) {
        if (!dest.weightedItems.ContainsKey(kvp.Key)) {
          dest.weightedItems.Add(kvp.Key, new StringTable.WeightedString());
        }

        var destWeighted = dest.weightedItems[kvp.Key];
        foreach (var entry in kvp.Value.Entries) {
          var destEntry = new StringTable.WeightedString.Entry();
          destEntry.Weight = entry.Weight + destWeighted.TotalWeight;
          destEntry.String = entry.String;
          destWeighted.Entries.Add(destEntry);
        }
        destWeighted.TotalWeight += kvp.Value.TotalWeight;
      }
    }

    /// <summary>
    /// A null lang is allowed and yields an instance that loads every language; a non-null lang
    /// outside languages returns null.
    /// </summary>
    private static Localization loadLanguage(string lang = null) {
      if (lang != null) {
        if (!XDebug.Verify(languages.Contains(lang))) {
          return null;
        }
      }
     
      var ret = new Localization();
      ret.language = lang;
      ret.LoadStringTables(false);
      return ret;
    }

    /// <summary>
    /// Rebuilds stringTables from scratch and also sets LocalStringTableTimestamp, which
    /// LoadFromHttp later compares against.
    /// </summary>
    public void LoadStringTables(bool enableRemote) {
      stringTables = new Dictionary<string, StringTable>();

      foreach (string lang in (language == null ? languages : new string[] { language })) {
        StringTable table = null;
        // When the saved LastLaunchedVersion differs from the string here, it is overwritten and
        // the timestamp becomes now. Cached data written earlier then counts as older than the
        // bundled resources. Otherwise the saved change time, in seconds, is read back.
        if (PlayerPrefs.GetString("LastLaunchedVersion") != "0.15.3.18") {
          PlayerPrefs.SetString("LastLaunchedVersion", "0.15.3.18");
          PlayerPrefs.SetInt("LastVersionChangeTimestamp", (int)XTime.Seconds);
          LocalStringTableTimestamp = DateTime.UtcNow;
        } else {
          LocalStringTableTimestamp = XTime.TimestampSecondsToDateTime(PlayerPrefs.GetInt("LastVersionChangeTimestamp"));
        }

        // The cached copy is used only when the newest Last-Modified among the three .meta files
        // is later than the local timestamp; missing metadata leaves MinValue, which never wins.
        if (enableRemote) {
          DateTime lastModified = DateTime.MinValue;
          CachedLanguageMeta meta = tryLoadLanguageMeta(lang, BaseStringsSuffix);
          if (meta != null) {
            lastModified = XTime.Max(lastModified, meta.LastModified);
          }

          meta = tryLoadLanguageMeta(lang, WorldStringsSuffix);
          if (meta != null) {
            lastModified = XTime.Max(lastModified, meta.LastModified);
          }

          meta = tryLoadLanguageMeta(lang, ServerStringsSuffix);
          if (meta != null) {
            lastModified = XTime.Max(lastModified, meta.LastModified);
          }

          if (lastModified > LocalStringTableTimestamp) {
            StringTable cachedTable = null;
            // All three cached files must parse; && stops at the first failure, and a partly
            // merged cachedTable is then dropped in favour of bundled resources.
            bool success = tryLoadCachedStringTable(lang, BaseStringsSuffix, ref cachedTable);
            success = success && tryLoadCachedStringTable(lang, WorldStringsSuffix, ref cachedTable);
            success = success && tryLoadCachedStringTable(lang, ServerStringsSuffix, ref cachedTable);
            if (success) {
              table = cachedTable;
            }
          }
        }

        // Bundled resources merge as base, then world, then server; Append skips a later file
        // whose language field differs from the base file's.
        if (table == null) {
          table = Json.FromJsonResouceFile<StringTable>(lang + BaseStringsSuffix);
          Append(table, Json.FromJsonResouceFile<StringTable>(lang + WorldStringsSuffix));
          Append(table, Json.FromJsonResouceFile<StringTable>(lang + ServerStringsSuffix));
        }
        // When table is null the language is left out of stringTables, so later lookups for it
        // fail their Verify.
        if (XDebug.Verify(table != null)) {
          stringTables.Add(lang, table);
        }
      }
    }

    /// <summary>
    /// Replaces the table for language with one merged from three remote files, each fetched as
    /// filename.hash.json under urlBase. Nothing happens unless LoadStringTables already produced a
    /// table for language and every URL part is non-null. With cache set, fresh cached copies are
    /// used without a request, and parsed network bodies are written to PersistentDataPath as
    /// filename.json with a filename.meta sidecar.
    /// </summary>
    public void LoadFromHttp(IHttpAccess httpAccess, string urlBase, string language, string baseHash, string worldHash, string serverHash, bool cache) {
      if (!XDebug.Verify(httpAccess != null)) {
        return;
      }

      if (!XDebug.Verify(stringTables != null)) {
        return;
      }

      if (!XDebug.Verify(language != null)) {
        return;
      }

      if (!XDebug.Verify(stringTables.ContainsKey(language))) {
        return;
      }

      if (urlBase == null || baseHash == null || worldHash == null || serverHash == null) {
        return;
      }

      // Responses merge here in arrival order, and the live table stays untouched until all three
      // are in.
      var tmpStringTable = new StringTable(language);

      // Counts only responses that parsed; a file that fails never increments it, so the swap at 3
      // does not happen.
      int responseCount = 0;
      // Newest Last-Modified seen across the three responses.
      DateTime lastModifiedLast = DateTime.MinValue;

      // Declared before it is assigned so onResponse can call request to refetch a cached file
      // that failed to parse.
      Action<string, string, bool> request = null;
      // Handles one file's result: a network response, a 304 answered from disk, or an OK that
      // request builds from a fresh cached copy (resultFromCache true, empty headers).
      Action<string, string, bool, string, XResult<IHttpResponse>> onResponse = (filename, hash, resultFromCache, cachedETag, xresult) => {
        string url = HttpUtil.JoinPath(urlBase, filename + "." + hash + ".json");

        if (xresult.Success) {
          string datastr = null;
          try {
            datastr = Encoding.UTF8.GetString(xresult.Result.Content);
          } catch (System.ArgumentException e) {
            XDebug.LogWarning(string.Format("Failed to parse response from {0} as utf8: {1}", url, e));
          }

          // The header dump and body text are gathered only for the log line below.
          StringBuilder sbResponseHeaders = null;
          if (xresult.Result.Headers != null) {
            sbResponseHeaders = new StringBuilder();
            foreach (var kvp in xresult.Result.Headers) {
              sbResponseHeaders.Append(kvp.Key + ": " + String.Join(";", kvp.Value) + "\n");
            }
          }
          string datastrbase64 = null;
          if (xresult.Result.Content != null) {
            if (datastr != null) {
              datastrbase64 = datastr;
            }
          }
          XDebug.Log(string.Format("Received response from {0} cached: {1} code: {2} cachedETag: {3} responseHeader: {4} body: {5}", url, resultFromCache, xresult.Result.StatusCode, cachedETag, sbResponseHeaders, datastrbase64));
          bool isCacheValid = false;
          // A 304 to a request sent with If-None-Match means the copy on disk is current, so its
          // text is parsed instead of the response body.
          if (cachedETag != null && xresult.Result.StatusCode == HttpStatusCode.NotModified) {

            datastr = FileSystem.ReadAllText(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".json"));
            isCacheValid = true;
          }

          // The cached data could be invalid json if, for example, the client died while it was being
          // written to the cache. In that case, request the data. But only do this once for a file
          // because if the server sends invalid json, we want to break out of the cycle here.
          if (datastr != null) {
            StringTable serverStringTable;
            string error;
            if (Json.Parse<StringTable>(datastr, out serverStringTable, out error)) {
              Append(tmpStringTable, serverStringTable);

              // Stays default when the header is missing or unparsable; cache-served files have
              // empty headers, so they add nothing to lastModifiedLast.
              DateTime lastModified = default(DateTime);
              IEnumerable<string> values;
              // Only the first parseable Last-Modified value counts for each file.
              if (xresult.Result.Headers.TryGetValue("last-modified", out values)) {
                foreach (string value in values) {
                  if (HttpUtil.TryParseLastModified(value, out lastModified)) {
                    lastModifiedLast = XTime.Max(lastModifiedLast, lastModified);
                    break;
                  }
                }
              }

              // use the result from the cache as the the status for the cache to be deemed fresh
              if (!resultFromCache && cache) {
                FileSystem.VerifyDirectoryExists(FileSystem.PersistentDataPath);
                // Create truncates, so a shorter new body leaves no tail of the older file.
                using (var fileStream = new FileStream(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".json"), FileMode.Create, FileAccess.Write)) {
                  fileStream.Write(xresult.Result.Content, 0, xresult.Result.Content.Length);
                }

                using (var fileStream = new FileStream(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".meta"), FileMode.Create, FileAccess.Write)) {
                  using (var sw = new StreamWriter(fileStream)) {
                    string etag = null;
                    int maxAge = 0;
                    IEnumerable<string> cacheControl;
                    // Each cache-control value is trimmed and lower-cased before matching, so
                    // Max-Age=600 yields 600. A later max-age value overrides an earlier one. An
                    // unparsable number leaves 0, which makes the next request skip the
                    // fresh-cache path.
                    if (xresult.Result.Headers.TryGetValue("cache-control", out cacheControl)) {
                      foreach (var value in cacheControl) {
                        string seek = "max-age=";
                        var trimmedLowerValue = value.Trim().ToLower();
                        if (trimmedLowerValue.StartsWith(seek)) {
                          int.TryParse(trimmedLowerValue.Substring(seek.Length).Trim(), out maxAge);
                        }
                      }
                    }
                    // After a 304 the earlier ETag is kept; otherwise the first etag header value,
                    // or null.
                    if (isCacheValid) {
                      etag = cachedETag;
                    } else if (xresult.Result.Headers.TryGetValue("etag", out cacheControl)) {
                      etag = cacheControl.FirstOrDefault();
                    }
                    // request measures max-age freshness from CachedAt, the time of this write,
                    // and ignores the cache when Hash differs from the hash it asks for.
                    var meta = new CachedLanguageMeta(hash, etag, maxAge, lastModified, DateTime.UtcNow);
                    var metaJson = Json.Write(meta, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence);
                    sw.Write(metaJson);
                  }
                }
              }

              // if all three files are complete, replace the local string table (Interlocked + equals 3)
              if (Interlocked.Increment(ref responseCount) == 3) {
                // An equal or older Last-Modified keeps the current table; when every file came
                // from the fresh cache, lastModifiedLast stays MinValue and the swap is skipped.
                if (lastModifiedLast > LocalStringTableTimestamp) {
                  stringTables[language] = tmpStringTable;
                  XDebug.Log("Loaded " + language + " from " + urlBase + " BaseHash: " + baseHash + " WorldHash: " + worldHash + " ServerHash: " + serverHash);
                } else {
                  XDebug.Log(string.Format("Skipped loading {0} from {1} BaseHash: {2} WorldHash: {3} ServerHash: {4} because remote last modified {5} is older than local {6}", language, urlBase, baseHash, worldHash, serverHash, lastModifiedLast, LocalStringTableTimestamp));
                }
                return;
              }
            } else {
              if (resultFromCache) {
                request(filename, hash, false);
              } else {
                XDebug.Log("Requesting " + url + " error: " + error + ". response:\n" + datastr);
              }
              return;
            }
          }
        } else {
          XDebug.Log(string.Format("Requesting {0} error: {1}", url, xresult.Error));
        }
      };

      // Fetches one file. With requestCache set, metadata whose hash matches is consulted first.
      // Within CachedAt plus CacheControlMaxAge seconds (e.g. up to 600 seconds after caching),
      // the cached body goes straight to onResponse without a network call. Past that, a stored
      // ETag is sent as If-None-Match so the server may answer 304. An empty cached body or a hash
      // mismatch falls through to a plain GET.
      request = (filename, hash, requestCache) => {
        Dictionary<string, IEnumerable<string>> headers = null;
        bool resultFromCache = false;
        string etag = null;
        if (requestCache) {
          CachedLanguageMeta cachedLanguageMeta = tryLoadLanguageMeta(filename);
          if (cachedLanguageMeta != null && cachedLanguageMeta.Hash == hash) {
            if (cachedLanguageMeta.CacheControlMaxAge > 0 && DateTime.UtcNow < cachedLanguageMeta.CachedAt + TimeSpan.FromSeconds(cachedLanguageMeta.CacheControlMaxAge)) {
              byte[] cachedContent = FileSystem.ReadAllBytes(FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".json"));
              if (cachedContent != null && cachedContent.Length > 0) {
                resultFromCache = true;
                var httpResponse = new HttpResponseMessageBasic(System.Net.HttpStatusCode.OK, new Dictionary<string, IEnumerable<string>>(), cachedContent);
                onResponse(filename, hash, resultFromCache, cachedLanguageMeta.ETag, XResult.FromResult<IHttpResponse>(httpResponse));
              }
            } else if (!string.IsNullOrEmpty(cachedLanguageMeta.ETag)) {
              DictionaryExtensions.GetOrCreate(ref headers).Add("If-None-Match", new[] { cachedLanguageMeta.ETag });
              etag = cachedLanguageMeta.ETag;
            }
          }
        }

        if(!resultFromCache) { 
          string method = "GET";
          string url = HttpUtil.JoinPath(urlBase, filename + "." + hash + ".json");
          XDebug.Log("Requesting " + method + " " + url);
          // resultFromCache is false on this path, so onResponse writes the body to the cache when
          // cache is set.
          httpAccess.Request(method, url, headers, null, xresult => onResponse(filename, hash, resultFromCache, etag, xresult));
        }
      };

      // The three files are requested independently; on the fresh-cache path onResponse runs
      // inside these calls before they return.
      request(language + BaseStringsSuffix, baseHash, cache);
      request(language + WorldStringsSuffix, worldHash, cache);
      request(language + ServerStringsSuffix, serverHash, cache);
    }

    /// <summary>
    /// Sidecar stored as filename.meta next to a cached filename.json.
    /// </summary>
    public class CachedLanguageMeta {
      public string Hash;
      public string ETag;
      public int CacheControlMaxAge;
      public DateTime LastModified;
      public DateTime CachedAt;

      private CachedLanguageMeta() { }

      public CachedLanguageMeta(string hash, string etag, int cacheControlMaxAge, DateTime lastModified, DateTime cachedAt) {
        Hash = hash;
        ETag = etag;
        CacheControlMaxAge = cacheControlMaxAge;
        LastModified = lastModified;
        CachedAt = cachedAt;
      }
    }

    private CachedLanguageMeta tryLoadLanguageMeta(string language, string suffix) {
      return tryLoadLanguageMeta(language + suffix);
    }

    /// <summary>
    /// Reads filename.meta from PersistentDataPath; null text or a logged parse failure gives null,
    /// which callers treat as no cache.
    /// </summary>
    private CachedLanguageMeta tryLoadLanguageMeta(string filename) {
      string path = FileSystem.PathCombine(FileSystem.PersistentDataPath, filename + ".meta");
      string metadata = FileSystem.ReadAllText(path);
      if (metadata != null) {
        CachedLanguageMeta meta;
        string error;
        if (Json.Parse(metadata, out meta, out error)) {
          return meta;
        } else {
          XDebug.LogWarning("Failed to parse " + path + ": " + error);
        }
      }
      return null;
    }

    /// <summary>
    /// The time the local tables count as current: now after a LastLaunchedVersion change,
    /// otherwise the saved change time. Cached or remote data must be strictly newer to replace
    /// them.
    /// </summary>
    private DateTime LocalStringTableTimestamp;

    /// <summary>
    /// Parses lang+suffix.json from the cache. The first success becomes stringTable, and later
    /// ones merge into it with Append. On failure it logs, returns false and leaves stringTable as
    /// it was.
    /// </summary>
    private bool tryLoadCachedStringTable(string lang, string suffix, ref StringTable stringTable) {
      string path = FileSystem.PathCombine(FileSystem.PersistentDataPath, lang + suffix + ".json");
      string error;

      StringTable table;
      if (Json.Parse(FileSystem.ReadAllText(path), out table, out error)) {
        if (stringTable == null) {
          stringTable = table;
        } else {
          Append(stringTable, table);
        }
        return true;
      }
      XDebug.LogWarning("Failed to parse cached table: " + path + " error: " + error);
      return false;
    }

    /// <summary>
    /// Passes the instance language as it stands, without the English fallback of TryGet(string).
    /// </summary>
    public static bool TryGet(string key, out string text) { return TryGet(MTSingleton<Localization>.Instance.language, key, out text); }

    public static bool HasKey(string key) { return HasKey(MTSingleton<Localization>.Instance.language, key); }

    /// <summary>
    /// Returns null for a missing key or table, unlike Get(key), which returns a placeholder
    /// message.
    /// </summary>
    public static string TryGet(string key) {
      if (!XDebug.Verify(key != null)) {
        return null;
      }

      var language = MTSingleton<Localization>.Instance.language ?? English;
      StringTable table;
      if (!XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(language, out table))) {
        return null;
      }

      return table.TryGetValue(key);
    }

    /// <summary>
    /// Never returns null: a null key, a missing table or a missing key each give readable
    /// placeholder text, e.g. missing string[Title].
    /// </summary>
    public static string Get(string key) {
      string result = null;
      if (!XDebug.Verify(key != null)) {
        return "null key";
      }

      var language = MTSingleton<Localization>.Instance.language ?? English;
      StringTable table;
      if (!XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(language, out table))) {
        return "uninitialized string table";
      }

      result = table.TryGetValue(key);
      if (result == null) {
        return string.Format("missing string[{0}]", key);
      }
      return result;
    }

    public static string TryLocalize(string key) { return TryLocalize(MTSingleton<Localization>.Instance.language, key); }

    /// <summary>
    /// Checks the loaded tables, not the languages list that HasLocale uses.
    /// </summary>
    public static bool IsValidLocale(string locale) {
      if (string.IsNullOrEmpty(locale)) {
        return false;
      }
      return MTSingleton<Localization>.Instance.stringTables.ContainsKey(locale);
    }

    public static bool HasKey(string language, string key) {
      if (!XDebug.Verify(key != null)) {
        return false;
      }

      StringTable table;
      if (!XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(language, out table))) {
        return false;
      }
      return table.ContainsKey(key);
    }

    /// <summary>
    /// Ignores the success flag, so a missing key returns TryGet's placeholder text.
    /// </summary>
    public static string Get(string language, string key) {
      string result = default(string);
      TryGet(language, key, out result);
      return result;
    }

    /// <summary>
    /// On each failure result holds a placeholder message rather than null and false is returned,
    /// so callers that ignore the return value still get displayable text.
    /// </summary>
    public static bool TryGet(string language, string key, out string result) {
      result = null;

      if (!XDebug.Verify(key != null)) {
        result = "null key";
        return false;
      }

      StringTable table;
      if (!XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(language, out table))) {
        result = "uninitialized string table";
        return false;
      }
      result = table.TryGetValue(key);
      if (result == null) {
        result = string.Format("missing string[{0}]", key);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Falls back to the key itself when the table or string is missing, but returns null key for a
    /// null key.
    /// </summary>
    public static string TryLocalize(string language, string key) {
      if (!XDebug.Verify(key != null)) {
        return "null key";
      }

      StringTable table;
      if (!XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(language, out table))) {
        return key;
      }
      var str = table.TryGetValue(key);
      if (str == null) {
        return key;
      }
      return str;
    }

    /// <summary>
    /// Returns 0 on any failure, the same default StringTable.GetWeightedIndex uses.
    /// </summary>
    public static int GetWeightedIndex(string key) {
      int index = 0;
      if (XDebug.Verify(key != null)) {
        StringTable table;
        if (XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(MTSingleton<Localization>.Instance.language, out table))) {
          index = table.GetWeightedIndex(key);
        }
      }
      return index;
    }

    public static int GetWeightedIndexExcludingIndexes(string key, IEnumerable<int> toExclude) {
      int index = 0;
      if (XDebug.Verify(key != null)) {
        StringTable table;
        if (XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(MTSingleton<Localization>.Instance.language, out table))) {
          index = table.GetWeightedIndexExcludingIndexes(key, toExclude);
        }
      }
      return index;
    }

    /// <summary>
    /// Pairs with GetWeightedIndex to show the same variant again; null for a null key or a missing
    /// table.
    /// </summary>
    public static string GetWeighted(string key, int index) {
      string result = default(string);
      if (XDebug.Verify(key != null)) {
        StringTable table;
        if (XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(MTSingleton<Localization>.Instance.language, out table))) {
          result = table.GetWeighted(key, index);
        }
      }
      return result;
    }

    /// <summary>
    /// Any exception from string.Format, such as {1} with a single argument, becomes format error
    /// instead of propagating.
    /// </summary>
    public static string Format(string format, params object[] args) {
      string result = null;
      if (!XDebug.Verify(format != null)) {
        result = "missing string";
        return result;
      }

      try {
        result = string.Format(format, args);
      } catch {
        result = "format error";
      }

      return result;
    }

    /// <summary>
    /// A missing key comes back from Get as placeholder text, which is then formatted with args; a
    /// format failure names the key in its message.
    /// </summary>
    public static string GetFormattedLocale(string language, string key, params object[] args) {
      string result = null;
      var keyval = Get(language, key);
      if (!XDebug.Verify(keyval != null)) {
        result = string.Format("missing string[{0}]", key);
        return result;
      }

      try {
        result = string.Format(keyval, args);
      } catch {
        result = string.Format("format error for string[{0}]", key);
      }

      return result;
    }

    public static string GetFormatted(string key, params object[] args) {
      return GetFormattedLocale(MTSingleton<Localization>.Instance.language, key, args);
    }

    /// <summary>
    /// Only English is handled: count 1 gives keyBase + Single, and every other count, 0 and
    /// negatives included, gives keyBase + Many, e.g. Card with 3 gives CardMany. Other languages
    /// log a warning and get keyBase unchanged.
    /// </summary>
    public static string GetCountKey(string keyBase, int count) {
      var language = MTSingleton<Localization>.Instance.language;
      if (language == English) {
        if (count == 1) {
          return keyBase + "Single";
        }
        return keyBase + "Many";
      }

      XDebug.LogWarning("Unhandled language: {0}", MTSingleton<Localization>.Instance.language);
      return keyBase;
    }

    /// <summary>
    /// The count fills {0} in the chosen key's string.
    /// </summary>
    public static string GetFormattedCount(string keyBase, int count) {
      var key = GetCountKey(keyBase, count);
      return GetFormatted(key, count);
    }

    /// <summary>
    /// Both branches format the same way; N0 uses the current culture's group separator, e.g.
    /// 1234567 becomes 1,234,567 under en-US.
    /// </summary>
    public static string GetFormattedNumber(long number) {
      var language = MTSingleton<Localization>.Instance.language;
      if (language == English) {
        return GetFormatNumberImperial(number);
      }

      XDebug.LogWarning("Unhandled number formatter for language: {0}", MTSingleton<Localization>.Instance.language);
      return GetFormatNumberImperial(number);
    }

    private static string GetFormatNumberImperial(long number) {
      return number.ToString(@"N0");
    }

    public static string GetCountdownTimer(string keyBase, TimeSpan timeRemaining) {
      return GetCountdownTimer(MTSingleton<Localization>.Instance.language, keyBase, timeRemaining);
    }

    /// <summary>
    /// Picks the smallest unit whose key exists in locale and still fits after rounding. It formats
    /// that string with {0} days, {1} hours, {2} minutes, {3} seconds and {4} milliseconds. A
    /// unit's Round variant replaces its key only when the lower fields are zero and the variant
    /// exists. Days is the last resort and is used without checking that its key exists.
    /// </summary>
    public static string GetCountdownTimer(string locale, string keyBase, TimeSpan timeRemaining) {
      string key = null;
      string str;

      // For 59.5 seconds with a Seconds string lacking {4}, rounding gives 60 seconds, which fails
      // the under-a-minute test. The Minutes branch then takes 1 minute and, with seconds at 0,
      // prefers MinutesRoundSeconds if present.
      if (timeRemaining < TimeSpan.FromMinutes(1)) {
        var seconds = keyBase + "Seconds";
        if (TryGet(locale, seconds, out str)) {
          timeRemaining = RoundUpTimeRemaining(seconds, timeRemaining);
          if (timeRemaining < TimeSpan.FromMinutes(1)) {
            key = seconds;
          }
        }
      }
      
      if (key == null && timeRemaining < TimeSpan.FromHours(1)) {
        var minutes = keyBase + "Minutes";
        if(TryGet(locale, minutes, out str)) {
          timeRemaining = RoundUpTimeRemaining(minutes, timeRemaining);
          if (timeRemaining < TimeSpan.FromHours(1)) {
            key = minutes;
            key = KeyOrRounded(locale, key, keyBase + "MinutesRoundSeconds", timeRemaining.Seconds == 0);
          }
        }
      }
      
      if (key == null && timeRemaining < TimeSpan.FromDays(1)) {
        var hours = keyBase + "Hours";
        if(TryGet(locale, hours, out str)) {
          timeRemaining = RoundUpTimeRemaining(hours, timeRemaining);
          if (timeRemaining < TimeSpan.FromDays(1)) {
            key = hours;
            // Later calls win: when minutes and seconds are both zero and both Round keys exist,
            // HoursRoundSeconds is used.
            key = KeyOrRounded(locale, key, keyBase + "HoursRoundMinutes", timeRemaining.Minutes == 0 && timeRemaining.Seconds == 0);
            key = KeyOrRounded(locale, key, keyBase + "HoursRoundSeconds", timeRemaining.Seconds == 0);
          }
        }
      }

      if (key == null) {
        key = keyBase + "Days";
        timeRemaining = RoundUpTimeRemaining(key, timeRemaining);
        key = KeyOrRounded(locale, key, keyBase + "DaysRoundHours", timeRemaining.Hours == 0 && timeRemaining.Minutes == 0 && timeRemaining.Seconds == 0);
        key = KeyOrRounded(locale, key, keyBase + "DaysRoundMinutes", timeRemaining.Minutes == 0 && timeRemaining.Seconds == 0);
        key = KeyOrRounded(locale, key, keyBase + "DaysRoundSeconds", timeRemaining.Seconds == 0);
      }

      return GetFormattedLocale(locale, key, timeRemaining.Days, timeRemaining.Hours, timeRemaining.Minutes, timeRemaining.Seconds, timeRemaining.Milliseconds);
    }

    /// <summary>
    /// Returns roundedKey only when isRound holds and locale has that key; otherwise key is
    /// unchanged.
    /// </summary>
    private static string KeyOrRounded(string locale, string key, string roundedKey, bool isRound) {
      if (isRound) {
        string str;
        if (TryGet(locale, roundedKey, out str)) {
          return roundedKey;
        }
      }
      return key;
    }

    /// <summary>
    /// Rounds each field the string can't show up into the next larger unit, stopping at the
    /// smallest slot the string has. Matching {3 also counts {3:00}. E.g. 1h 20m 30s with a string
    /// showing {1} and {2} becomes 1h 21m 0s. The string comes from Get(key) in the instance's
    /// language.
    /// </summary>
    private static TimeSpan RoundUpTimeRemaining(string key, TimeSpan timeRemaining) {
      var str = Get(key);
      if (str.Contains("{4")) {
        // if the string contains the milliseconds slot, no round needed
        return timeRemaining;
      }
      if (timeRemaining.Milliseconds > 0) {
        timeRemaining += TimeSpan.FromSeconds(1) - TimeSpan.FromMilliseconds(timeRemaining.Milliseconds);
      }

      if (str.Contains("{3")) {
        // if the string contains seconds slot, no round needed
        return timeRemaining;
      }
      if (timeRemaining.Seconds > 0) {
        timeRemaining += TimeSpan.FromMinutes(1) - TimeSpan.FromSeconds(timeRemaining.Seconds);
      }

      if (str.Contains("{2")) {
        // if the string contains minutes slot, no round needed
        return timeRemaining;
      }
      if (timeRemaining.Minutes > 0) {
        timeRemaining += TimeSpan.FromHours(1) - TimeSpan.FromMinutes(timeRemaining.Minutes);
      }

      if (str.Contains("{1")) {
        // if the string contains hours slot, no round needed
        return timeRemaining;
      }
      if (timeRemaining.Hours > 0) {
        timeRemaining += TimeSpan.FromDays(1) - TimeSpan.FromHours(timeRemaining.Hours);
      }
      return timeRemaining;
    }

   public static bool ContainsKey(string key) {
    StringTable table;
    // Looks in the instance language's table; false when that table is not loaded.
    if (!XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(MTSingleton<Localization>.Instance.language, out table))) {
      return false;
    }
    return table.ContainsKey(key);
   }

   public static bool ContainsKey(string language, string key) {
    StringTable table;
    if (!XDebug.Verify(MTSingleton<Localization>.Instance.stringTables.TryGetValue(language, out table))) {
      return false;
    }
    return table.ContainsKey(key);
   }

    /// <summary>
    /// Checks the static languages list, so it can be true for a language whose table was never
    /// loaded.
    /// </summary>
    public static bool HasLocale(string locale) {
      return locale != null && languages.Contains(locale);
    }

    public static string CurrentLocale {
      get {
        // English when IsInstantiated is false; otherwise the instance's language, which may be
        // null.
        if (!MTSingleton<Localization>.IsInstantiated) {
          return English;
        }

        return MTSingleton<Localization>.Instance.language;
      }
    }

    /// <summary>
    /// Converts markup written as a backslash plus a digit into TextMeshPro rich text. Each \1...\0
    /// span becomes a color tag using colors[1]. Each \2 x \0 token and some lone control
    /// characters become single glyphs. Leftover \0 and \2 to \5 markers are then removed. E.g.
    /// a\1bc\0d with colors[1] red becomes a&lt;#FF0000FF&gt;bc&lt;/color&gt;d.
    /// </summary>
    public static string ConvertTypogenicMarkupToTextMeshProMarkup(string value, Color[] colors) {
      if (string.IsNullOrEmpty(value)) {
        return value;
      }

      if (!string.IsNullOrEmpty(value)) {
        value = value.Replace("\u00A0", "\u00A0");

        int read = 0;
        read = value.FindSubstringI("\\1", read);
        // Each \1 starts a span colored with colors[1] that runs up to the next \0, or to the end
        // of the text. The search resumes one past the same index, inside the inserted tag.
        while (read >= 0) {
          int morphEnd = value.FindSubstringI("\\0", read);
          if (morphEnd < 0) {
            morphEnd = value.Length;
          }

          // With fewer than two colors that \1 is left unchanged, and the search moves past it.
          if (XDebug.Verify(colors != null && colors.Length >= 2)) {
            value =
              value.Substring(0, read)
              + string.Format("<#{0}>", ColorUtility.ToHtmlStringRGBA(colors[1]))
              + value.Substring(read + 2, morphEnd - read - 2)
              + "</color>"
              + value.Substring(Math.Min(morphEnd + 2, value.Length));
          }

          read = value.FindSubstringI("\\1", read + 1);
        }

        // Glyph tokens are replaced before the marker stripping below, which would otherwise drop
        // their \2 and \0 and leave only the inner character.
        value = value.Replace("\\2\u001A\\0", "☊");
        value = value.Replace("\\2\u0001\\0", "☋");
        value = value.Replace("\\2\u000F\\0", "☇");
        value = value.Replace(string.Format("\\2{0}\\0", '★'), "☆");

        value = value.Replace("\\2\u0010\\0", "⓪");
        value = value.Replace("\\2\u0011\\0", "①");
        value = value.Replace("\\2\u0012\\0", "②");
        value = value.Replace("\\2\u0013\\0", "③");
        value = value.Replace("\\2\u0014\\0", "④");
        value = value.Replace("\\2\u0015\\0", "⑤");
        value = value.Replace("\\2\u0016\\0", "⑥");
        value = value.Replace("\\2\u0017\\0", "⑦");
        value = value.Replace("\\2\u0018\\0", "⑧");
        value = value.Replace("\\2\u0019\\0", "⑨");
        value = value.Replace("\\2\uE000\\0", "⚪");
        value = value.Replace("\\2\uE001\\0", "⚜");
        value = value.Replace("\\2\uE002\\0", "⚛");

        // The %Sap marker and each lone control character map to one glyph apiece.
        value = value.Replace("%Sap", "♥");
        value = value.Replace('\u0002', '♲');
        value = value.Replace('\u0003', '☉');
        value = value.Replace('\u0004', '☮');
        value = value.Replace('\u0005', '☸');
        value = value.Replace('\u0006', '☪');
        value = value.Replace('\u0007', '☯');


        // Runs last, after the color pass has consumed the \0 that close its spans, and removes
        // markers left unpaired; \1 is not in this list.
        value = value.Replace("\\0", "");
        value = value.Replace("\\2", "");
        value = value.Replace("\\3", "");
        value = value.Replace("\\4", "");
        value = value.Replace("\\5", "");

      }
      return value;
    }
  }
}
