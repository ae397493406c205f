using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg {

  /// <summary>
  /// Builds the list once in the static constructor, so WorldDatabase and the mob saves must be
  /// loadable on first access.
  /// </summary>
  public static class MobSelector {

    public class MobEntry {
      public MobData MobData;
      public int DeckIndex;
      public Deck Deck;

      public MobEntry (MobData mobData, int deckIndex, Deck deck) {
        this.MobData = mobData;
        this.DeckIndex = deckIndex;
        this.Deck = deck;
      }
    }

    static List<MobEntry> mobs;

    static MobSelector () {
      mobs = new List<MobEntry>();
      var worldData = MTSingleton<WorldDatabase>.Instance;
      // Collect every deck of at least 20 cards from the mobs enabled in release builds.
      foreach (var md in worldData.mobdb.byguid.Values) {
        if (md.editorOnly)
          continue;
        if (!md.IsEnabledInRelease)
          continue;
        // The decks here don't contain the actual cards but merely the name.
        // We need to reload the mob's player save which will unpack all its decks.
        var pc = PlayerSaveData.LoadMob(md);
        if (pc != null && pc.decks != null) {
          for (int i = 0; i < pc.decks.Count; ++i) {
            // Decks under 20 cards are skipped. DeckIndex keeps the position in the mob's own deck
            // list, not in this list.
            if (pc.decks[i].Count >= 20) {
              mobs.Add(new MobEntry(md, i, pc.decks[i]));
            }
          }
        }
      }
    }

    public static List<MobEntry> Entries => mobs;

    public static MobEntry GetRandomMobDeck (IRng rng) {
      // With no qualifying decks this returns null after the verify fails.
      if (!XDebug.Verify(mobs != null && mobs.Count > 0)) {
        return null;
      }
      var idx = rng.GenerateInt(mobs.Count);
      var result = mobs[idx];
      return result;
    }

    public static MobEntry GetMobDeck (IRng rng, GUID guid) {
      // An invalid GUID means any mob. A mob with several qualifying decks returns only its first
      // listed deck.
      if (guid == GUID.Invalid) {
        return GetRandomMobDeck(rng);
      }
      if (!XDebug.Verify(mobs != null && mobs.Count > 0)) {
        return null;
      }
      foreach (var mob in mobs) {
        if (mob.MobData.guid == guid) {
          return mob;
        }
      }
      XDebug.Verify(false, "GetMobDeck() - mob not found");
      return null;
    }
  }
}
