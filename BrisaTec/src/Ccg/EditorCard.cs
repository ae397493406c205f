/*
 * Shows one card in the deck editor on top of BaseEditorCard. Setup checks info and Guid, runs the
 * base setup, then draws the rarity symbol, power and life emblems and text, mana cost text and
 * gems, and burn colours from CardData. It then refreshes the gallery button and count plate. The
 * count plate shows either a number or a row of pips, one per copy allowed by rarity. ShowCount
 * and ShowPipCount pick the mode, and SetupCountPlate redraws the plate whenever the count, the
 * mode or the enabled state changes.
 */
using UnityEngine;
using TMPro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
/// EditorCard keeps track of all the sprites and text components
/// used to display a make-believe 'card' in Unity, including all
/// gameObject setup based on carddata, which you must delegate to
/// an instance of EditorCard. The setup function creates the
/// information text and calls all of the functions necessary to
/// correctly display the card.
/// 
public class EditorCard : BaseEditorCard {

  public SpriteRenderer manaCostSprite;
  public SpriteRenderer raritySprite;
  public TextMeshPro manaText;
  public SpriteRenderer powerEmblem;
  public SpriteRenderer lifeEmblem;
  public TypogenicText powerText;
  public TypogenicText lifeText;
  public SpriteRenderer factionStripe;
  public SpriteRenderer burnButton;
  public SpriteRenderer burnRing;
  public GameObject countPanel;
  public SpriteRenderer countPlate;
  public SpriteRenderer[] countPips;
  public SpriteRenderer[] countPipsGlow;
  public SpriteRenderer countPipPlus;
  public TextMeshPro countText;
  /// <summary>
  /// In-deck glow goes on highlighted pips; phantom glow goes on the last CountPhantomHighlighted
  /// of those pips.
  /// </summary>
  public Color countPipGlowInDeck = Color.green;
  public Color countPipGlowPhantomInDeck = Color.red;

  /// <summary>
  /// setupManaCost fills this with every SpriteRenderer under the mana gem's parent.
  /// </summary>
  SpriteRenderer[] manaCostSprites;

  protected override IBuildCardTextData getBuildCardTextData() {
    return new BuildCardTextDataEditorCard( this );
  }

  /// <summary>
  /// getBuildCardTextData gives the base class this wrapper, which holds a reference to the card.
  /// </summary>
  class BuildCardTextDataEditorCard : BuildCardTextDataBaseEditorCard {
    readonly EditorCard Card;
    public BuildCardTextDataEditorCard( EditorCard card ) {
      Card = card;
    }
  }

  public override float ArtInverseAspectRatio {
    get {
      return GameDatabase.UiData.CardArtInverseAspectRatio;
    }
  }

  /// <summary>
  /// Count is stored in info, so reading or writing it needs info to be set.
  /// </summary>
  public uint Count {
    get {
      return info.Count;
    }
    set {
      info.Count = value;
    }
  }

  uint _CountHighlighted;
  public uint CountHighlighted {
    get {
      return _CountHighlighted;
    }
    private set {
      _CountHighlighted = value;
    }
  }

  uint _CountPhantomHighlighted;
  public uint CountPhantomHighlighted {
    get {
      return _CountPhantomHighlighted;
    }
    private set {
      _CountPhantomHighlighted = value;
    }
  }

  bool _ShowNumericCount;
  public bool ShowNumericCount {
    get {
      CardData cardData = CardData;
      // Wild cards always use the numeric count, whatever the flag says; the setter redraws the
      // plate.
      return ( cardData != null && cardData.type == CardType.Wild ) || _ShowNumericCount;
    }
    set {
      _ShowNumericCount = value;
      SetupCountPlate();
    }
  }
  /// <summary>
  /// This is set only by ShowCount, ShowPipCount and HideCount.
  /// </summary>
  public bool ShowCountPlate { get; private set; }

  public override float Alpha {
    get {
      return base.Alpha;
    }
    set {
      // Repeated writes of the current value never reach the base setter.
      if( alpha != value ) {
        base.Alpha = value;
      }
    }
  }

  // Awake() is called when the script object is being loaded.
  // Awake() is always called before any Start() functions.
  // Awake() is used to initialize variables or states before the application starts.
  // Unity calls Awake() only once during the lifetime of the script instance.
  new public void Awake() {
    base.awake();
    // The panel starts hidden; only SetupCountPlate shows it again, through ShowCountPlate.
    if( XDebug.Verify( countPanel != null, "countPanel not defined." ) ) {
      // this was set in order to disable the count plate before the art is loaded.
      // This caused the card preview to flicker, perpetually.
      countPanel.SetActive( false );
    }
  }

  protected override void OnEnable() {
    base.OnEnable();
    // SetupCountPlate does nothing while inactive, so enabling the card redraws the plate to apply
    // changes made while it was disabled.
    SetupCountPlate();
  }

  // setup function for specific cards
  // force, optional: recreate the string and kick the card back out to
  //   the gobuilder step to update any graphics associated.
  public override bool Setup( bool force = false, bool unselect = true ) {
    // Without info or a valid Guid, Setup returns false at once, skipping the gallery button and
    // count plate as well.
    if( !XDebug.Verify( info != null && Guid.IsValid ) ) {
      return false;
    }
    bool isSetup = base.Setup( force, unselect );
    // The card-specific parts are drawn only when the base setup succeeds and CardData exists; the
    // gallery button and plate are refreshed either way.
    if( isSetup ) {
      CardData carddata = CardData;
      if( carddata != null ) {
        setupRarity( carddata );
        setupAttackDefense( carddata );
        setupManaCost( carddata );
        // Burn visuals are always drawn in the Available state.
        CardUtil.SetupBurnColor(
          CardData,
          factionStripe,
          burnButton,
          burnRing,
          Blank,
          nameText,
          manaText,
          CardData.IsBurnable,
          BurnState.Available,
          IsFullArt
        );
      }
    }

    SetupGalleryButton();
    SetupCountPlate();
    return isSetup;
  }

  public void ShowCount( uint count ) {
    // The ShowNumericCount setter already redraws once, and SetupCount then redraws again with the
    // new count.
    ShowNumericCount = true;
    ShowCountPlate = true;
    SetupCount( count );
  }

  public void SetupCount( uint count ) {
    Count = count;
    SetupCountPlate();
  }

  /// <summary>
  /// Pip mode turns the plate on and the numeric mode off before storing the three counts.
  /// </summary>
  public void ShowPipCount( uint count, uint countHighlighted, uint countPhantomHighlighted ) {
    ShowCountPlate = true;
    ShowNumericCount = false;
    SetupPipCount( count, countHighlighted, countPhantomHighlighted );
  }

  public void SetupPipCount( uint count, uint countHighlighted, uint countPhantomHighlighted ) {
    Count = count;
    CountHighlighted = countHighlighted;
    CountPhantomHighlighted = countPhantomHighlighted;
    SetupCountPlate();
  }

  public void SetupCardback( DeckCardback cardback ) {
    CardUtil.SetupCardback( cardback, backMesh );
  }

  void setupRarity( CardData carddata ) {
    // The rarity value is used directly as an index, so raritySymbols needs an entry for every
    // rarity.
    Sprite raritySymbol = GameDatabase.UiData.raritySymbols[(int)carddata.rarity];
    raritySprite.sprite = raritySymbol;
  }

  protected override void setupType( CardData carddata ) {
    if( !XDebug.Verify( carddata != null && typeText != null ) ) {
      return;
    }

    // type string for text
    StringBuilder typestring = new StringBuilder();
    // The tags are copied, so reordering them leaves carddata.tags untouched. Empty tags and empty
    // translations are skipped and the rest are joined by single spaces; for example, tags "a", ""
    // and "b" translated to "A" and "B" give "A B".
    if( carddata.tags != null ) {
      List<string> tags = new List<string>( carddata.tags );
      WorldDatabase.ReorderDisplayTags( tags );

      for( int i = 0; i < tags.Count; ++i ) {
        // old cards dont have tags, skip them
        if( tags[i] != null && tags[i] != "" ) {
          string tag = Localization.Get( tags[i] );
          if( tag != null && tag != "" ) {
            if( typestring.Length > 0 ) {
              typestring.Append( " " );
            }
            typestring.Append( tag );
          }
        }
      }
    }
    typeText.Text = typestring.ToString();
  }

  void setupAttackDefense( CardData carddata ) {
    Sprite cardEmblem = null;
    // The emblem is chosen by card type. A type beyond the end of the array gets no emblem, and
    // powerEmblem is then hidden.
    if( (int)carddata.type < GameDatabase.UiData.CardEmblems.Length ) {
      cardEmblem = GameDatabase.UiData.CardEmblems[(int)carddata.type];
    }
    if( XDebug.Verify( powerEmblem != null, "attachment - powerEmblem not defined by world." ) ) {
      if( cardEmblem != null ) {
        powerEmblem.SetGameObjectActive( true );
        powerEmblem.sprite = cardEmblem;
      }
      else {
        powerEmblem.SetGameObjectActive( false );
      }
    }

    // Creatures show attack and health, with "*" for a variable value.
    if(carddata.type == (int)CardType.Creature ) {
      lifeEmblem.SetGameObjectActive( true );
      powerText.SetGameObjectActive( true );
      lifeText.SetGameObjectActive( true );

      powerText.Text = carddata.VariableAttack ? "*" : carddata.attack.ToString();
      lifeText.Text = carddata.VariableHealth ? "*" : carddata.health.ToString();
    }
    else if( carddata.HasDurability ) {
      powerText.SetGameObjectActive( true );

      powerText.Text = carddata.VariableHealth ? "*" : carddata.health.ToString();

      lifeEmblem.SetGameObjectActive( false );
      lifeText.SetGameObjectActive( false );
    }
    else {
      lifeEmblem.SetGameObjectActive( false );
      powerText.SetGameObjectActive( false );
      lifeText.SetGameObjectActive( false );
    }
  }

  void setupManaCost( CardData carddata ) {
    if( manaText != null ) {
      // Wild and Event cards show no mana number, and a variable cost shows a star.
      if( carddata.type != CardType.Wild && carddata.type != CardType.Event ) {
        manaText.SetGameObjectActive( true );
        manaText.text = carddata.VariableCost ? "☆" : carddata.ClearCost.ToString();
      }
      else {
        manaText.SetGameObjectActive( false );
      }
    }

    // After the gems are set up, every SpriteRenderer under manaCostSprite's parent is collected,
    // including manaCostSprite itself.
    CardUtil.SetupColoredCostGems( carddata, new SAbilities(), manaCostSprite );
    List<SpriteRenderer> list = new List<SpriteRenderer>();
    foreach( Transform child in manaCostSprite.transform.parent ) {
      SpriteRenderer gem = child.gameObject.GetComponent<SpriteRenderer>();
      if( gem != null ) {
        list.Add( gem );
      }
    }
    manaCostSprites = list.ToArray();
  }

  public void SetupCountPlate() {
    // An inactive card skips the redraw here; OnEnable calls this again later.
    if( !isActiveAndEnabled ) {
      return;
    }
    CardData carddata;

    // The lock sprite and the name colour are updated before the validity check, so they refresh
    // even when there is no card data.
    lockSprite.SetGameObjectActive( IsOwned == false );
    if( nameText != null ) {
      nameText.color = Phantom ? GameDatabase.UiData.CardNameColorPhantom : GameDatabase.UiData.CardNameColor;
    }

    // Without a valid card the panel is hidden and nothing else is drawn.
    if( !Guid.IsValid || CardData == null ) {
      countPanel.SetActive( false );
      return;
    }

    carddata = CardData;
    if( carddata != null ) {
      setupArt( carddata );
    }

    uint maxInDeck = GameDatabase.GetMaxCountInDeckByRarity( CardData.rarity );
    bool showNumericCount = ShowNumericCount;

    countPanel.SetActive( ShowCountPlate );

    // The loop runs over countPips, so countPipsGlow must be at least as long. Only the first
    // maxInDeck pips are shown, and only in pip mode.
    for( int i = 0; i < countPips.Length; i++ ) {
      SpriteRenderer pip = countPips[i];
      SpriteRenderer pipGlow = countPipsGlow[i];
      if( XDebug.Verify( pip != null && pipGlow != null ) ) {
        // For example, with maxInDeck 3, Count 2, CountHighlighted 2 and CountPhantomHighlighted
        // 1: pip 0 is full with the in-deck glow, pip 1 uses the phantom sprite and glow (since 1
        // >= 2-1), and pip 2 is empty with no glow.
        if( ( !showNumericCount ) && ( i < maxInDeck ) ) {
          pip.SetGameObjectActive( true );
          if( i < CountHighlighted && i >= CountHighlighted - CountPhantomHighlighted ) {
            pip.sprite = GameDatabase.UiData.cardCountPhantomInDeckPip;
            pipGlow.SetGameObjectActive( true );
            pipGlow.color = countPipGlowPhantomInDeck;
          }
          else if( i < CountHighlighted ) {
            pip.sprite = GameDatabase.UiData.rarityCountFullPip[(int)CardData.rarity];
            pipGlow.SetGameObjectActive( true );
            pipGlow.color = countPipGlowInDeck;
          }
          else if( i < Count ) {
            pip.sprite = GameDatabase.UiData.rarityCountFullPip[(int)CardData.rarity];
            pipGlow.SetGameObjectActive( false );
          }
          else {
            pip.sprite = GameDatabase.UiData.rarityCountEmptyPip[(int)CardData.rarity];
            pipGlow.SetGameObjectActive( false );
          }
        }
        else {
          pip.SetGameObjectActive( false );
        }
      }
    }

    if( XDebug.Verify( countPipPlus != null ) ) {
      // The plus sign shows in pip mode when Count is greater than the number of pips allowed.
      countPipPlus.SetGameObjectActive( ( !showNumericCount ) && Count > maxInDeck );
    }

    if( XDebug.Verify( countText != null ) ) {
      countText.SetGameObjectActive( showNumericCount );
      // The text is always updated but visible only in numeric mode.
      countText.text = Count.ToString();
    }

    if( XDebug.Verify( countPlate != null ) ) {
      Sprite colorSprite;
      // Numeric mode uses the small plate for the rarity, and pip mode uses the full plate.
      if( showNumericCount ) {
        colorSprite = GameDatabase.UiData.rarityCountPlatesSmall[(int)CardData.rarity];
      }
      else {
        colorSprite = GameDatabase.UiData.rarityCountPlates[(int)CardData.rarity];
      }
      countPlate.sprite = colorSprite;
    }
  }

  public void HideCount() {
    // The plate is redrawn only when it is currently shown.
    if( ShowCountPlate ) {
      ShowCountPlate = false;
      SetupCountPlate();
    }
  }

  // Call from child classes to do the stuff BaseEditorCard.BeginDrag() does
  public void BeginDrag() {
    // BeginDrag sets the Dragging state, unselects the card, highlights it with the selected
    // colour and disables its collider. EndDrag restores the Idle state and the collider.
    SetState( State.Dragging );
    Unselect();
    EnableInteractableHighlight( GameDatabase.UiData.SelectedHighlightColor );
    enableCollider( false );
  }

  // Call from child classes to do the stuff BaseEditorCard.EndDrag() does
  public void EndDrag() {
    SetState( State.Idle );
    enableCollider( true );
  }

  public override string ToString() {
    return string.Format( "EditorCard({0})", Name );
  }
}

} // namespace BrisaTec.Ccg
