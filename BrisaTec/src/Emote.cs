/*
 * Lets a player send and show chat emotes. For the local player, Init fills a scroll list with one
 * entry per EmoteClasses item and uses the list index as the item value. Choosing an item turns
 * that index into a text key and an emote class and sends an EmoteEvent. Perform maps a class and
 * text index back to localized text and shows it on the player unless muted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;


namespace BrisaTec {
 namespace Ccg {



public class Emote: MonoBehaviour {

 [System.Serializable]
 public class EmoteInfo {
  public string Key;
  public EmoteClass Class;

  public EmoteInfo (string key, EmoteClass emoteClass) {
   Key = key;
   Class = emoteClass;
  }
 }

 /// <summary>
 /// Order matters: an entry's position is the value stored in the scroll list and is read back by
 /// getKeyFromValue and getClassFromValue.
 /// </summary>
 static public List<EmoteInfo> EmoteClasses = new List<EmoteInfo> {
  new EmoteInfo("Hello", EmoteClass.Greeting)
  ,new EmoteInfo("Praise", EmoteClass.Praise)
  ,new EmoteInfo("Diss", EmoteClass.Diss)
  ,new EmoteInfo("Thank", EmoteClass.Thanks)
  ,new EmoteInfo("Oops", EmoteClass.Oops)
  ,new EmoteInfo("Threaten", EmoteClass.Threaten)
  ,new EmoteInfo("Boast", EmoteClass.Boast)
 };

 public Player Player { get; set; }
 public bool Muted { get; set; }

 public TypogenicText EmoteText;


 public float DisplayTime = 2f;
 public float FadeTime = 1f;
 public int FontSize = 12;

 public XPanel AltPanel;
 public XScrollList EmoteList;

 private float emoteFontSizeInitial;

 private Vector2 altEmoteExtents;
 private Vector2 altEmotePadding;


 public float IntialFontSize { get { return emoteFontSizeInitial; } }

 public Vector2 AltEmoteExtents { get { return altEmoteExtents; } }
 public Vector2 AltEmotePadding { get { return altEmotePadding; } }


 private void Start () {
  if (XDebug.Verify(EmoteText != null)) {
   emoteFontSizeInitial = EmoteText.Size;
  }

  if (AltPanel != null) {
   var altEmoteText = AltPanel.GetComponentInChildren<Text>();
   if (altEmoteText != null) {
    var altEmoteRect = AltPanel.RectTransform;
    var altEmoteTextRect = altEmoteText.rectTransform;
    if (XDebug.Verify(altEmoteRect != null && altEmoteTextRect != null)) {
     altEmoteExtents = altEmoteRect.sizeDelta;
     // Padding is the panel size minus its text size; for example a 200x60 panel holding 180x40
     // text gives 20x20.
     altEmotePadding = altEmoteRect.sizeDelta - altEmoteTextRect.sizeDelta;
    }
   }
  }
 }

 public void Init (Player player) {
  if (!XDebug.Verify(player != null)) return;

  this.Player = player;
  Muted = false;

  // Only the local player's list is filled; labels use EmoteClass_ keys, while shown text uses
  // EmoteText_ keys.
  if (player.IsLocal && EmoteList != null) {
   EmoteList.Reserve(EmoteClasses.Count);
   for (var i = 0; i < EmoteClasses.Count; i++) {
    EmoteList.AddItem(string.Format("EmoteClass_{0}", EmoteClasses[i].Key), i);
   }

   EmoteList.OnClick = OnClickItem;
  }
 }

 public void OnClickEmote () {
  // Both click handlers do nothing unless the game is live.
  if (!GameController.Instance.IsLive) return;
  if (!XDebug.Verify(EmoteList != null)) return;
  EmoteList.Toggle();
 }

 public void OnClickMute () {
  if (!GameController.Instance.IsLive) return;
  Muted = !Muted;
 }

 private static string getKeyFromValue (int value) {
  if (!XDebug.Verify(value < EmoteClasses.Count)) return null;
  return string.Format("EmoteText_{0}", EmoteClasses[value].Key);
 }

 private static EmoteClass getClassFromValue (int value) {
  if (!XDebug.Verify(value < EmoteClasses.Count)) return EmoteClass.Greeting;
  return EmoteClasses[value].Class;
 }

 private static string getKeyFromClass (EmoteClass emoteClass) {
  foreach (var emote in EmoteClasses) {
   if (emote.Class == emoteClass) {
    return string.Format("EmoteText_{0}", emote.Key);
   }
  }

  // Classes missing from EmoteClasses fall back to these fixed keys; any other class returns null.
  switch (emoteClass) {
   case EmoteClass.GoodGame:
    return "EmoteText_GG";
   case EmoteClass.PlayAgain:
    return "EmoteText_PlayAgain";
   case EmoteClass.Thinking:
    return "EmoteText_Thinking";
  }

  return null;
 }

 public void OnClickItem (XScrollListItem item) {
  if (!XDebug.Verify(EmoteList != null)) return;
  // The list is hidden before validation, so it closes even when no event is sent.
  EmoteList.Hide(false);

  if (!XDebug.Verify(Player != null)) return;

  var value = item.Value;
  var emoteKey = getKeyFromValue(value);
  var emoteClass = getClassFromValue(value);

  if (!XDebug.Verify(!string.IsNullOrEmpty(emoteKey))) return;
  var emoteIndex = Localization.GetWeightedIndex(emoteKey);
  if (!XDebug.Verify(emoteIndex >= 0)) return;

  // The sent event carries the player index, class and text index, and Perform turns these back
  // into text.
  GamePerformer.Instance.Perform(new EmoteEvent(Player.Index, (int)emoteClass, emoteIndex), true);
 }

 public EmoteClass Perform (int emoteClass, int emoteIndex) {
  if (XDebug.Verify(Player != null) && !Muted) {
   var emoteKey = getKeyFromClass((EmoteClass)emoteClass);
   if (XDebug.Verify(emoteKey != null)) {
    Player.Emote(Localization.GetWeighted(emoteKey, emoteIndex), DisplayTime, FadeTime, FontSize, new Color32(255, 255, 255, 255));
    return (EmoteClass)emoteClass;
   }
  }

  // Count is returned when nothing was shown, either because the player is muted or because no key
  // exists for the class.
  return EmoteClass.Count;
 }
}


 }
}
