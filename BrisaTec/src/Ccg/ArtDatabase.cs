/*
 * Loads the art, framing and intro tables from three JSON resources into one lazily created shared
 * instance. It then answers lookups that turn a framing GUID into its art entry, file name, UV
 * rectangle or material offset and scale. LoadFromResource checks the framing data, builds the
 * instance and runs PostProcess, which resolves intro entries by framing name, computes Checksum
 * and caches background framings; this order matters because the name lookups need the GUID tables
 * in place. The by-name maps are built on first use from the by-GUID tables. The material and
 * renderer setters take their offset and scale from GetMaterialOffsetScale whenever a framing is
 * given, so its framing math governs what those surfaces sample.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
  public class ArtDatabase {

    /// <summary>
    /// Shared instance filled by Instance or Instantiate; both load from resources only while it is
    /// still null, so later calls reuse the first result.
    /// </summary>
    private static ArtDatabase instance;

    public static ArtDatabase Instance {
      get {
        if (instance == null) {
          instance = LoadFromResource();
        }
        return instance;
      }
    }

    /// <summary>
    /// Loads the shared instance ahead of first access to Instance; does nothing once it is loaded.
    /// </summary>
    public static void Instantiate () {
      if (instance == null) {
        instance = LoadFromResource();
      }
    }

    [OmitFromChecksum]
    const string artDbFilename = "ArtDb";
    [OmitFromChecksum]
    const string framingDbFilename = "FramingDb";
    [OmitFromChecksum]
    const string introDbFilename = "IntroDb";
    public readonly Dictionary<GUID, ArtData> ArtByGuid;
    public readonly Dictionary<GUID, FramingData> FramingByGuid;
    [NonSerialized]
    public readonly Dictionary<GUID, IntroData> IntroByGuid = new Dictionary<GUID, IntroData>();
    /// <summary>
    /// Desert lane framings, one per 2v2 lane; element 0 doubles as the key that
    /// GetSpecialLaneFraming recognizes, and DesertBackToken holds the back-side set.
    /// </summary>
    public readonly GUID[] DesertToken;
    public readonly GUID[] DesertBackToken;

    [NonSerialized, OmitFromChecksum]
    public Dictionary<string, ArtData> ArtByName;
    [NonSerialized, OmitFromChecksum]
    public Dictionary<string, FramingData> FramingByName;
    [NonSerialized, OmitFromChecksum]
    public GUID DeckManagerBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID BrawlBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID PuzzleBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID TrialsBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID StoreBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID PacksBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID ChestBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID DailyMissionsBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID LevelRewardsBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID AchievementsBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID GauntletBackgroundFraming;
    [NonSerialized, OmitFromChecksum]
    public GUID PvpBackgroundFraming;

    /// <summary>
    /// Takes the by-GUID tables from the parsed JSON, substituting empty dictionaries when a table
    /// is absent so that later lookups never see a null map.
    /// </summary>
    ArtDatabase (TempArtDb art, TempFramingDb framing) {
      ArtByGuid     = art != null && art.ByGuid != null ? art.ByGuid : new Dictionary<GUID, ArtData>();
      FramingByGuid = framing != null && framing.ByGuid != null ? framing.ByGuid : new Dictionary<GUID, FramingData>();
      DesertToken = framing.DesertToken;
      DesertBackToken = framing.DesertBackToken;
    }

    public static ArtDatabase LoadFromResource () {
      var art     = Json.FromJsonResouceFile<TempArtDb>(artDbFilename, true, Json.OptionFlags.PerformVersioning);
      var framing = Json.FromJsonResouceFile<TempFramingDb>(framingDbFilename, true, Json.OptionFlags.PerformVersioning);
      var intro   = Json.FromJsonResouceFile<TempIntroDb>(introDbFilename, true, Json.OptionFlags.PerformVersioning);

      // These Verify calls report bad data but do not stop loading; the instance is still built
      // from whatever was parsed.
      XDebug.Verify(art != null && art.ByGuid != null, "Failed to load resource file: {0}", artDbFilename);
      XDebug.Verify(framing != null && framing.ByGuid != null, "Failed to load resource file: {0}", framingDbFilename);
      if (framing != null) {
        // Each token array must have exactly Globals.NumLanes2v2 entries and no GUID.Invalid,
        // because GetSpecialLaneFraming indexes it by lane number.
        XDebug.Verify(framing.DesertToken != null && framing.DesertToken.Length == Globals.NumLanes2v2, "{0} missing or invalid DesertToken framing", framingDbFilename);
        for (int i = 0; i < framing.DesertToken.Length; ++i) {
          XDebug.Verify(framing.DesertToken[i] != GUID.Invalid, "{0} invalid DesertToken framing index: {1}", framingDbFilename, i);
        }
        XDebug.Verify(framing.DesertBackToken != null && framing.DesertBackToken.Length == Globals.NumLanes2v2, "{0} missing or invalid DesertBackToken framing", framingDbFilename);
        for (int i = 0; i < framing.DesertBackToken.Length; ++i) {
          XDebug.Verify(framing.DesertBackToken[i] != GUID.Invalid, "{0} invalid DesertBackToken framing index: {1}", framingDbFilename, i);
        }
      }

      // Post process intro db
      var instance = new ArtDatabase(art, framing);        
      // Runs after construction because intro entries name their framings by string and are
      // resolved through FramingByGuid.
      instance.PostProcess(intro.Data);
      return instance;
    }

    /// <summary>
    /// Returns GUID.Invalid for null, empty or unknown names. The name map is built once from
    /// FramingByGuid on the first call, so framing names must be unique, since Dictionary.Add
    /// throws on a repeated key.
    /// </summary>
    public GUID GetFramingGuidFromName (string framing) {
      if (string.IsNullOrEmpty(framing)) {
        return GUID.Invalid;
      }
      if (FramingByName == null) {
        FramingByName = new Dictionary<string, FramingData>();
        foreach (var kvp in FramingByGuid) {
          FramingByName.Add(kvp.Value.name, kvp.Value);
        }
      }

      FramingData fd;
      if (!FramingByName.TryGetValue(framing, out fd)) {
        // There are some framings that aren't used in combat, but are only used to popup card skins. Those
        // framing are expected to fail. Framings used by the game engine should not fail.
        XDebug.LogWarning("Failed to find framing guid named {0}", framing);
        return GUID.Invalid;
      }
      return fd.Guid;
    }

    /// <summary>
    /// Returns null for an unknown GUID instead of throwing as the indexer would.
    /// </summary>
    public ArtData GetArtData (GUID art) {
      if (!ArtByGuid.ContainsKey(art)) {
        return null;
      }
      return ArtByGuid[art];
    }

    /// <summary>
    /// Looks up by art name through a lazily built map that follows the same uniqueness rule as
    /// FramingByName; returns null when the name is absent.
    /// </summary>
    public ArtData GetArtData(string art) {
      if (ArtByName == null) {
        ArtByName = new Dictionary<string, ArtData>();
        foreach (var kvp in ArtByGuid) {
          ArtByName.Add(kvp.Value.name, kvp.Value);
        }
      }
      if (!ArtByName.ContainsKey(art)) {
        return null;
      }
      return ArtByName[art];
    }

    /// <summary>
    /// Resolves a framing to its art entry through the framing's art name. Returns null, with a
    /// Verify report, when the framing is invalid or unknown or its art name has no entry; name
    /// only labels the report.
    /// </summary>
    public ArtData GetArtDataFromFraming (GUID framing, string name) {
      if (!XDebug.Verify(framing != GUID.Invalid && FramingByGuid.ContainsKey(framing), "Failed to find framing: {0} ({1})", framing, name)) {
        return null;
      }

      var framedata = FramingByGuid[framing];
      var art       = GetArtData(framedata.art);
      if (!XDebug.Verify(art != null)) {
        return null;
      }
      return art;
    }

    // Lookup appropriate framing based on framing type and current lane and back settings.
    // Only known framing types are special (desert) lanes are expected to be passed in.
    public GUID GetSpecialLaneFraming (GUID framing, int lane, bool back) {
      // An invalid or unknown framing is returned unchanged.
      if (!XDebug.Verify(framing != GUID.Invalid && FramingByGuid.ContainsKey(framing))) {
        return framing;
      }

      // Only a framing equal to element 0 of the chosen array is swapped. Example: with back
      // false, lane 2 and framing equal to DesertToken[0], the result is DesertToken[2]; any other
      // framing, or a lane outside 0 to NumLanes2v2 - 1, comes back as passed.
      var laneFramings = back ? DesertBackToken : DesertToken;
      if (XDebug.Verify(laneFramings != null && laneFramings.Length == Globals.NumLanes2v2 && lane >= 0 && lane < Globals.NumLanes2v2)) {
        if (framing == laneFramings[0]) {
          return laneFramings[lane];
        }
      }
      return framing;
    }

    public Rect GetUVRect(GUID framing, Texture tex, float aspectRatio = 1.0f, bool flip = false) {
      // An invalid or unknown framing yields the whole texture, (0, 0, 1, 1).
      if (framing == GUID.Invalid || !FramingByGuid.ContainsKey(framing)) return new Rect(0f, 0f, 1f, 1f);
      Rect r = FramingByGuid[framing].GetUVRect(tex, aspectRatio);
      // Mirrors horizontally by moving x to the right edge and negating the width: x 0.25 with
      // width 0.5 becomes x 0.75 with width -0.5.
      if(flip) {
          r.x += r.width;
          r.width = -r.width;
      }
      return r;
    }

    /// <summary>
    /// Builds a rectangle anchored at the texture's top-left, using the full texture width and a
    /// height of width divided by aspectRatio, and returns it in 0 to 1 UV units with the origin at
    /// the bottom.
    /// </summary>
    public Rect GetUVRect (Texture tex, float aspectRatio = 1.0f, bool flip = false) {
      float fullw = tex.width;
      float fullh = tex.height;
      
      float texOffsX = 0;
      float texOffsY = 0;
      float texWidth = tex.width;

      float texHeight;
      // Ratios at or below 0.01 are treated as 1 to avoid dividing by a near-zero value.
      float inverseAspectRatio = aspectRatio > 0.01f ? 1.0f / aspectRatio : 1.0f;

      // Normally width==0 means it should check for percentage based.
      // However, some framing made by artists have width==0 but still wants percentage.
      if (texWidth == 0) {
        float resultw = fullw - texOffsX;
        float resulth = Mathf.Ceil((fullh-texOffsY) / inverseAspectRatio);
        texWidth = Mathf.Min(resultw,resulth);
        texHeight = texWidth.Abs() * inverseAspectRatio;
      } else if (aspectRatio < 0.01f) {
        texHeight = fullh;
      } else {
        texHeight = texWidth.Abs() * inverseAspectRatio;
      }
      
      // Y is flipped from a top-down pixel offset to bottom-up UV. Example: a 512x256 texture with
      // aspectRatio 2 gives texHeight 256 and Rect(0, 0, 1, 1).
      return new Rect(texOffsX/fullw,
                      1.0f - (texOffsY + texHeight) / fullh, 
                      texWidth/fullw, 
                      texHeight / fullh);
    }

    /// <summary>
    /// Returns the file of the framing's art entry, or null when the framing or its art is unknown.
    /// </summary>
    public string GetFilename (GUID framing) {
      if (framing == GUID.Invalid || !FramingByGuid.ContainsKey(framing)) {
        return null;
      }

      var framedata = FramingByGuid[framing];
      var art       = GetArtData(framedata.art);
      if (!XDebug.VerifyWarn(art != null)) {
        return null;
      }
      return art.file;
    }

    // Get material values
    public bool GetMaterialOffsetScale (Texture2D tex, GUID framing, float inverseAspectRatio, out Vector2 offset, out Vector2 scale) {
      // Outputs are zeroed first so that a false return still leaves defined values.
      offset = Vector2.zero;
      scale  = Vector2.zero;
      FramingData framedata = null;
      if (!XDebug.VerifyWarn(framing != GUID.Invalid && FramingByGuid.TryGetValue(framing, out framedata))) {
        return false;
      }
      var art = GetArtData(framedata.art);
      if (!XDebug.VerifyWarn(art != null)) {
        return false;
      }

      // A missing full dimension is derived from the other one with XMath.GetPowerOfTwoCeiling;
      // when both are missing, the texture's own size is used after a warning.
      float artFullWidth = art.fullw > 0 ? art.fullw : (art.fullh > 0 ? XMath.GetPowerOfTwoCeiling(art.fullh) : 0);
      float artFullHeight = art.fullh > 0 ? art.fullh : (art.fullw > 0 ? XMath.GetPowerOfTwoCeiling(art.fullw) : 0);
      if (artFullWidth <= 0 || artFullHeight <= 0) {
        XDebug.LogWarning("Art error on {0}: missing full width or height (possible streching).", art.name);
        artFullWidth = artFullWidth > 0 ? artFullWidth : tex.width;
        artFullHeight = artFullHeight > 0 ? artFullHeight : tex.height;
      }

      float inX = framedata.x;
      float inY = framedata.y;
      float width  = framedata.w;
      float height;
      float x;
      float y;
      
      // Framing data holds a pixel rectangle measured from the top-left of the full art; width 0
      // asks for the largest width that fits the remaining area at the given ratio.
      if (width == 0) {
        // If width is zero, then we set width to cover whatever 'height' is using 'inverseAspectRatio'
        // Will automatically take into account horizontal texture-edge. Might not be expected size
        //   if we're close to vertical edge - but that is to be expected, as the data is clearly wrong if
        //   such out-of-bounds occurs.
        inverseAspectRatio = inverseAspectRatio > 0.01f ? inverseAspectRatio : 1; // Silent ignore
        // Example: full art 1024x512, framing at (0, 0) and inverseAspectRatio 1 give resultw 1024
        // and resulth 512, so width and height are both 512.
        float resultw = artFullWidth - inX;
        float resulth = Mathf.Ceil((artFullHeight - inY) / inverseAspectRatio);
        width = Mathf.Min(resultw,resulth);
        x = width;
        height = x.Abs() * inverseAspectRatio;
      } else if (inverseAspectRatio < 0.01f) {
        x = width;
        height = artFullHeight;
      } else {
        x = width;
        height = x.Abs() * inverseAspectRatio;
      }

      // Example: full art 1024x1024 with framing x 128, y 64, w 256 and inverseAspectRatio 1.5
      // gives height 384, scale (0.25, 0.375), offset.x 0.125 and offset.y 1 - 448/1024 = 0.5625.
      x /= artFullWidth;
      y = height / artFullHeight;
      scale = new Vector2(x, y);

      // Controls the sampling 'zoom'
      offset.x    = inX / artFullWidth;
      // Flips the top-down pixel y into the bottom-up texture space that Unity materials use.
      offset.y    = 1.0f - (inY +height)/artFullHeight;

      return true;
    }

    /// <summary>
    /// Leaves the material untouched when the framing cannot be resolved.
    /// </summary>
    public void SetMaterialOffsetScale (Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f) {
      Vector2 v, s;
      if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out v, out s)) {
        return;
      }

      material.mainTextureOffset = v;
      material.mainTextureScale  = s;
    }

    /// <summary>
    /// Also assigns the texture. GUID.Invalid means the whole texture, with offset zero and scale
    /// one, while a framing that fails to resolve leaves the material untouched.
    /// </summary>
    public void SetMaterialTextureOffsetScale(Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f) {
      Vector2 offset, scale;
      if (framing != GUID.Invalid) {
        if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale)) {
          return;
        }
      } else {
        offset = Vector2.zero;
        scale = Vector2.one;
      }

      material.mainTexture = tex;
      material.mainTextureOffset = offset;
      material.mainTextureScale  = scale;
    }

    /// <summary>
    /// Same as the main-texture variant, but writes the shader property identified by nameID.
    /// </summary>
    public void SetMaterialOffsetScale (int nameID, Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f) {
      Vector2 v, s;
      if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out v, out s)) {
        return;
      }

      material.SetTextureOffset(nameID, v);
      material.SetTextureScale(nameID, s);
    }

    public void SetMaterialTextureOffsetScale (int nameID, Material material, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f) {
      Vector2 offset, scale;
      if (framing != GUID.Invalid) {
        if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale)) {
          return;
        }
      } else {
        offset = Vector2.zero;
        scale = Vector2.one;
      }

      material.SetTexture(nameID, tex);
      material.SetTextureOffset(nameID, offset);
      material.SetTextureScale(nameID, scale);
    }


    /// <summary>
    /// Writes through a MaterialPropertyBlock so the renderer's shared material is not modified;
    /// reading the renderer's current block first keeps properties that are already set on it.
    /// </summary>
    public void SetMaterialTextureOffsetScalePropertyBlock(Renderer renderer, Texture2D tex, GUID framing, float inverseAspectRatio = 1.0f) {
      if(!XDebug.VerifyWarn(tex != null)) { return; }

      Vector2 offset, scale;
      if (framing != GUID.Invalid) {
        if (!GetMaterialOffsetScale(tex, framing, inverseAspectRatio, out offset, out scale)) {
          return;
        }
      }
      else {
        offset = Vector2.zero;
        scale = Vector2.one;
      }

      var block = TempObject.MaterialPropertyBlock;
      renderer.GetPropertyBlock(block);
      block.SetTexture("_MainTex", tex);
      // _MainTex_ST packs tiling in xy and offset in zw, the layout Unity shaders expect.
      block.SetVector("_MainTex_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
      renderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// Uses the same read-modify-write of the renderer's property block and changes only
    /// _Grayscale.
    /// </summary>
    public void SetGrayscale(Renderer renderer, float gray) {
      var block = TempObject.MaterialPropertyBlock;
      renderer.GetPropertyBlock(block);
      block.SetFloat("_Grayscale", gray);
      renderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// True when both GUIDs are invalid, or when both are known framings whose art names compare
    /// equal through String.Compare. False if only one is invalid or either is unknown, so two
    /// framings cropping the same art count as one source.
    /// </summary>
    public bool CompareSource (GUID a, GUID b) {
      if (a == GUID.Invalid && b == GUID.Invalid) {
        return true;
      }
      if (a == GUID.Invalid || b == GUID.Invalid  || !FramingByGuid.ContainsKey(a) || !FramingByGuid.ContainsKey(b)) {
        return false;
      }
      return String.Compare(FramingByGuid[a].art, FramingByGuid[b].art) == 0;
    }

    public bool ContainsFraming (GUID guid) {
      return FramingByGuid.ContainsKey(guid);
    }
    // Looks up an intro and returns framing based on side and performs flipping or offsetting
    public GUID LookupIntro (GUID portrait, bool left, out bool flip, out Vector2 offs, out Vector2 scale) {
      IntroData id;
      if (!XDebug.VerifyWarn(IntroByGuid.TryGetValue(portrait, out id))) {
        flip = false;
        offs = Vector2.zero;
        scale = Vector3.one;
        return portrait;
      }

      scale = new Vector2(id.Scale.x, id.Scale.y);
      if (left) {
        flip = id.FlipLeft;
        offs = id.LeftOffs;
        return id.IntroLeft;
      } else {
        flip = id.FlipRight;
        offs = id.RightOffs;
        return id.IntroRight != GUID.Invalid ? id.IntroRight : id.IntroLeft;
      }
    }

    /// <summary>
    /// Set once, in PostProcess.
    /// </summary>
    [OmitFromChecksum]
    public uint Checksum { get; private set; }

    /// <summary>
    /// Resolves a required framing by name; a missing one is reported through Verify and comes back
    /// as GUID.Invalid.
    /// </summary>
    GUID getFraming (string name) {
      var guid = GetFramingGuidFromName(name);
      XDebug.Verify(guid != GUID.Invalid, "ArtDb unable to find framing for {0}", name);
      return guid;
    }

    /// <summary>
    /// An entry is skipped when its portrait or left framing name does not resolve, or when a
    /// non-empty right name does not resolve; an empty right name reuses the left framing.
    /// IntroByGuid.Add throws if two entries share a portrait.
    /// </summary>
    private void PostProcess (List<TempIntroData> introLookup) {
      if (XDebug.Verify(introLookup != null)) {
        foreach (var id in introLookup) {
          var portrait = GetFramingGuidFromName(id.Portrait);
          if (XDebug.Verify(portrait != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", id.Portrait)) {
            var left  = GetFramingGuidFromName(id.IntroLeft);
            if (XDebug.Verify(left != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", id.IntroLeft)) {
              var right = left;
              if (!String.IsNullOrEmpty(id.IntroRight)) {
                right = GetFramingGuidFromName(id.IntroRight);
                if (!XDebug.Verify(right != GUID.Invalid, "Intro lookup: Failed to find framing [{0}]", id.IntroRight)) {
                  continue;
                }
              }
              var intro = new IntroData();
              intro.Portrait = portrait;
              intro.IntroLeft = left;
              intro.IntroRight = right;
              intro.FlipLeft = id.FlipLeft;
              intro.FlipRight = id.FlipRight;
              intro.Scale     = id.Scale;
              intro.LeftOffs  = id.LeftOffs;
              intro.RightOffs = id.RightOffs;
              IntroByGuid.Add(portrait, intro);
            }
          }
        }
      }
      // Computed once the intro table is filled and before the background framings below are
      // cached; those fields carry OmitFromChecksum.
      Checksum = CRC32.AddObject(this, 0);
      XDebug.Log("ArtDb count: {0}   FramingDb count: {1}   IntroDb count: {2}   crc: {3:x}", ArtByGuid.Count, FramingByGuid.Count, IntroByGuid.Count, Checksum);

      // Cache a few framing
      DeckManagerBackgroundFraming       = getFraming("deckmanager_background");
      BrawlBackgroundFraming             = getFraming("brawl_background");
      StoreBackgroundFraming             = getFraming("store_background");
      ChestBackgroundFraming             = getFraming("chest_background");
      PacksBackgroundFraming             = getFraming("packs_background");
      DailyMissionsBackgroundFraming     = getFraming("dailymissions_background");
      LevelRewardsBackgroundFraming      = getFraming("levelrewards_background");
      AchievementsBackgroundFraming      = getFraming("achievements_background");
      GauntletBackgroundFraming          = getFraming("gauntlet_background");
      PvpBackgroundFraming               = getFraming("pvp_background");
      PuzzleBackgroundFraming            = getFraming("puzzle_background");
    }

    /// <summary>
    /// Deserialization targets for the JSON resources, used only while loading.
    /// </summary>
    class TempArtDb {
      public Dictionary<GUID, ArtData> ByGuid = new Dictionary<GUID, ArtData>();
    }

    class TempFramingDb {
      public Dictionary<GUID, FramingData> ByGuid = new Dictionary<GUID, FramingData>();
      public GUID[] DesertToken = new GUID[13];
      public GUID[] DesertBackToken = new GUID[13];
    }
    /// <summary>
    /// One intro entry as stored, naming its framings by string; PostProcess converts it into an
    /// IntroData keyed by GUID.
    /// </summary>
    class TempIntroData {
      public string Portrait;
      public string IntroLeft;
      public string IntroRight;
      public bool FlipLeft;
      public bool FlipRight;
      public Vector2 Scale;
      public Vector2 LeftOffs;
      public Vector2 RightOffs;
    }

    class TempIntroDb {
      public List<TempIntroData> Data = new List<TempIntroData>();
    }
  }
}
