/*
 * Gathers Path and Power card data while config is loaded and picks a default of each type. It
 * then sorts both lists by sortOrdering and maps each card's guid to the relic database entry with
 * the same name. Callers ask it for default unlocked or equipped guids and for a card's RelicData.
 * CheckDefaultEquippedPlayerModifiers fills missing relic types in a player's modifier list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

  [System.Serializable]
  public class RelicsData : object {

    public CardData DefaultPath;
    public CardData DefaultPower;

    public Dictionary<GUID, RelicData> ByCardGuid = new Dictionary<GUID, RelicData>();

    public List<CardData> Paths = new List<CardData>();

    public List<CardData> Powers = new List<CardData>();

    public bool IsDefaultRelic(GUID cardGuid) {
      if (DefaultPath != null && DefaultPath.guid == cardGuid) return true;
      if (DefaultPower != null && DefaultPower.guid == cardGuid) return true;
      return false;
    }

    // this should only be called while loading config data.
    public void PostProcess(CardData cardData) {
      // Card types other than Path and Power are ignored.
      if (cardData.type != CardType.Path && cardData.type != CardType.Power) { return; }
      if (cardData.type == CardType.Path) {
        Paths.Add(cardData);
        // A card with sortOrdering 0 that is not hidden becomes the default; if several qualify,
        // the last one processed wins.
        if (cardData.sortOrdering == 0 && !cardData.Hide) { DefaultPath = cardData; }
      } else if (cardData.type == CardType.Power) {
        Powers.Add(cardData);
        if (cardData.sortOrdering == 0 && !cardData.Hide) { DefaultPower = cardData; }
      }
    }

    // this should only be called while loading config data.
    public void PostProcess(RelicDatabase relicdb) {
      // The lists are sorted in ascending sortOrdering before lookup, so Paths and Powers end up
      // in display order.
      Algorithm.InsertionSort(Paths, (a, b) => a.sortOrdering - b.sortOrdering);
      Algorithm.InsertionSort(Powers, (a, b) => a.sortOrdering - b.sortOrdering);

      foreach (CardData path in Paths) {
        // Entries are matched by card name, and the first match is taken.
        var datum = relicdb.data.Find(entry => { return entry.cardname == path.name; });
        if (XDebug.VerifyWarn(datum != null, "Failed to find entry for path card {0} in RelicDb.", path.name)) {
          // Dictionary.Add throws if the same guid is added twice. A card with no entry only
          // raises a warning and stays unmapped, so GetRelicData returns null for it.
          ByCardGuid.Add(path.guid, datum);
        }
      }
      foreach (CardData power in Powers) {
        var datum = relicdb.data.Find(entry => { return entry.cardname == power.name; });
        if (XDebug.VerifyWarn(datum != null, "Failed to find entry for path card {0} in RelicDb.", power.name)) {
          ByCardGuid.Add(power.guid, datum);
        }
      }
    }

    // This should only be called after loading config data.
    public HashSet<GUID> GetDefaultUnlocked() {
      HashSet<GUID> result = new HashSet<GUID>();
      if (DefaultPath != null) { result.Add(DefaultPath.guid); }
      if (DefaultPower != null) { result.Add(DefaultPower.guid); }
      return result;
    }

    // This should only be called after loading config data.
    public List<GUID> GetDefaultEquipped() {
      List<GUID> result = new List<GUID>();
      if (DefaultPath != null) { result.Add(DefaultPath.guid); }
      if (DefaultPower != null) { result.Add(DefaultPower.guid); }
      return result;
    }

    /// <summary>
    /// A null list is replaced by an empty one. The default path or power is appended only when the
    /// list holds no modifier of that type.
    /// </summary>
    public static void CheckDefaultEquippedPlayerModifiers(ref List<GUID> playerModifiers) {
      if (playerModifiers == null) { playerModifiers = new List<GUID>(); }
      var relics = CardDatabase.Instance.Relics;
      if (relics.DefaultPath != null && Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Path) == GUID.Invalid) { playerModifiers.Add(relics.DefaultPath.guid); }
      if (relics.DefaultPower != null && Deck.FindFirstPlayerModifierOfType(playerModifiers, CardType.Power) == GUID.Invalid) { playerModifiers.Add(relics.DefaultPower.guid); }
    }

    public RelicData GetRelicData(GUID cardGuid) {
      RelicData ret;
      if (ByCardGuid.TryGetValue(cardGuid, out ret)) { return ret; }
      return null;
    }
  }
}
