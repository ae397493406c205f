/*
 * Shows one dialog with a deck's header, its win/loss/tie and streak figures for each game mode,
 * and its last-played and last-modified times. InstantiateAndShow creates the dialog on first use,
 * keeps it in the static instance and wires Close once; later calls reuse it and only call show.
 * show sets Deck, puts an info message in place of the stats for featured decks, fills the labels
 * through updateStats, and registers with ModalStates the action that hides the panel. Clear asks
 * the client to wipe the deck's record, then refills the labels when the callback runs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;


namespace BrisaTec {
 namespace Ccg {


public class DeckStatsDialog: MonoBehaviour {
 public static DeckStatsDialog Instance {
  get { return instance; }
 }

 public static bool IsInstantiated {
  get { return Instance != null; }
 }

 public Deck Deck {
  get;
  private set;
 }

 public XPanel Panel;

 public GameObject DeckSlugContainer;

 public Text CasualVsAiWLT;
 public Text CasualVsHuWLT;
 public Text RankedVsAiWLT;
 public Text RankedVsHuWLT;

 public Text CasualVsAiStrk;
 public Text CasualVsHuStrk;
 public Text RankedVsAiStrk;
 public Text RankedVsHuStrk;

 public Text LastPlayed;
 public Text LastModified;

 public ProxyButton ClearButton;
 public ProxyButton CloseButton;

 public Color LegalDeckNameColor;
 public Color InvalidDeckNameColor;

 public Material LegalDeckArtMaterial;
 public Material InvalidDeckArtMaterial;

 public CanvasGroup DeckStatsGroup;
 public CanvasGroup InfoGroup;
 public TextMeshProUGUI InfoText;

 private DeckSlug deckSlug;

 public static DeckStatsDialog instance;

 private void Awake () {
  if (!XDebug.Verify(DeckSlugContainer != null)) return;
  // The slug is looked up among the container's children once, so updateStats can reuse it on
  // every refresh.
  deckSlug = DeckSlugContainer.gameObject.GetComponentInChildrenCreateProxies<DeckSlug>();
 }

 /// <summary>
 /// Always returns true; initialize runs only when the instance is created, so the Close handler is
 /// attached once however often the dialog is reopened.
 /// </summary>
 public static bool InstantiateAndShow (DeckStatsDialog prefab, bool immediate, Deck deck) {
  if (IsInstantiated == false) {
   instance = Instantiate(prefab, null, false);
   instance.initialize();
  }
  Instance.show(deck, immediate);
  return true;
 }

 private void initialize () {
  ProxyButton.VerifySetButtonActive(CloseButton, true);
  ProxyButton.VerifySetButtonClickHandler(CloseButton, onClickClose);
 }

 private void show (Deck deck, bool immediate) {
  MonoBehaviourUtil.SetGameObjectActive(this, true);
  // Deck must be set before updateStats, which reads it for every label.
  Deck = deck;

  if (Deck.IsFeatured) {
   MonoBehaviourUtil.SetGameObjectActive(DeckStatsGroup, false);
   MonoBehaviourUtil.SetGameObjectActive(InfoGroup, true);
   UITextUtility.VerifySetText(InfoText, Localization.Get("DeckStats_Featured"));
  }
  else {
   MonoBehaviourUtil.SetGameObjectActive(DeckStatsGroup, true);
   MonoBehaviourUtil.SetGameObjectActive(InfoGroup, false);
  }

  updateStats();

  if (!XDebug.Verify(Panel != null)) return;
  // The hide lambda is the only path here that hides Panel and deactivates the object through
  // onHide.
  ModalStates.Instance.Set(ModalState.DeckStatsDialog, this, () => Panel.Hide(onHide));
  Panel.Show(immediate);
 }

 private void onHide () {
  MonoBehaviourUtil.SetGameObjectActive(this, false);
 }

 private void updateStats () {
  if (!XDebug.Verify(Deck != null)) return;

  if (XDebug.Verify(deckSlug != null)) {
   // A deck counts as legal only when standard-legal and not phantom; otherwise the invalid colour
   // and material are used for both name and art.
   var isLegal = Deck.IsStandardLegal && !Deck.IsPhantom;
   var nameColor = isLegal ? LegalDeckNameColor : InvalidDeckNameColor;
   var artMaterial = isLegal ? LegalDeckArtMaterial : InvalidDeckArtMaterial;
   deckSlug.Init(null, Deck.Dbid, Deck.Name, nameColor, Deck.Art, artMaterial, Deck.PathPlayerModifier, Deck.PowerPlayerModifier, Deck.CardColorFlags);
  }

  bool clearable = false;

  // Uses |= rather than || so that all four calls run and every label is filled; the Clear button
  // is enabled if any one mode has a result.
  clearable |= initRecord(CompactGameMode.CAi, CasualVsAiWLT, CasualVsAiStrk);
  clearable |= initRecord(CompactGameMode.CHu, CasualVsHuWLT, CasualVsHuStrk);
  clearable |= initRecord(CompactGameMode.RAi, RankedVsAiWLT, RankedVsAiStrk);
  clearable |= initRecord(CompactGameMode.RHu, RankedVsHuWLT, RankedVsHuStrk);

  initTime(LastPlayed, Deck.LastUsed);
  initTime(LastModified, Deck.LastModified);

  ProxyButton.VerifySetButtonInteractable(ClearButton, clearable);
  // The handler is set again on every refresh, including the refresh that follows a clear.
  ProxyButton.VerifySetButtonClickHandler(ClearButton, onClickClearRecord);
 }

 /// <summary>
 /// A mode with no stored record is shown as a fresh zero record; a record counts as clearable only
 /// if W, L or T is non-zero, so W=0, L=0, T=0 with a streak value still returns false.
 /// </summary>
 private bool initRecord (CompactGameMode cgm, Text wlt, Text strk) {
  var clearable = true;

  WinLossTie record = null;
  if (XDebug.Verify(Deck != null) && Deck.Record != null) Deck.Record.TryGetValue(cgm, out record);
  if (record == null) {
   record = new WinLossTie();
   clearable = false;
  }
  else if (record.W == 0 && record.L == 0 && record.T == 0) {
   clearable = false;
  }

  if (XDebug.Verify(wlt != null)) {
   wlt.text = Localization.GetFormatted("DeckStatsWLT", record.W, record.L, record.T);
  }
  if (XDebug.Verify(strk != null)) {
   strk.text = Localization.GetFormatted("DeckStatsStreak", record.S, record.mS);
  }

  return clearable;
 }

 private void initTime (Text label, long sec) {
  if (!XDebug.Verify(label != null)) return;
  // Values below 100, including 0, show a dash instead of a formatted date.
  label.text = sec < 100 ? "-" : Localization.GetFormatted("DeckStatsDateLong", XTime.TimestampSecondsToDateTime(sec));
 }

 private void onClickClose () {
  if (!XDebug.Verify(Panel != null)) return;
  // Closing goes through the modal state instead of hiding Panel here.
  ModalStates.Instance.Clear(ModalState.DeckStatsDialog);
 }

 private void onClickClearRecord () {
  // The button is disabled before the request; the updateStats call in the callback decides again
  // whether it should be interactive.
  ProxyButton.VerifySetButtonInteractable(ClearButton, false);

  if (!XDebug.Verify(Deck != null && Deck.Dbid != DBID.Invalid)) return;
  GlobalSingleton<ClientController>.Instance.ClearDeckRecord(Deck, (dbid) => {
   // The deck manager's stats are refreshed only when it is instantiated, then this dialog's
   // labels are rebuilt from the cleared record.
   if (XBandPanel<DeckManager>.IsInstantiated) XBandPanel<DeckManager>.Instance.UpdateDeckStats();
   updateStats();
  });
 }
}


 }
}
