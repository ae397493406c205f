/*
 * A scroll-list entry that stands for one saved deck. Init copies the deck's id, name, colours,
 * art and card ids into the entry, then fills the name label, path icon, power-card art, mana gems
 * and deck art. Changes to selection, highlight, invalid and deck flags all go through setters
 * that call onUpdateState. That method fires one animator trigger and recolours the border, both
 * glows and the featured tag, using a fixed order: selected, then highlighted, then invalid, then
 * normal. OnEnable reapplies this look, and clicks go to the DeckManager passed to Init.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Pointer down and up are empty; only OnPointerClick does anything.
	/// </summary>
	public class DeckSlug : MonoBehaviour, ISlug, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
	{
    public Animator animator;

    public RawImage ArtImage;
    public Text Name;
    public Graphic Border;
    public Graphic BorderGlow;
    public Graphic BorderGlowInner;

    /// <summary>
    /// Only the RGB parts of these colours are used, because onUpdateState keeps each Graphic's
    /// current alpha, so the zero alpha here has no effect.
    /// </summary>
    public Color BorderColorSelected = new Color(0, 0, 0, 0);
    public Color BorderColorHighlight = new Color(0, 0, 0, 0);
    public Color BorderColorNormal    = new Color(0, 0, 0, 0);
    public Color BorderColorInvalid   = new Color(0, 0, 0, 0);

    /// <summary>
    /// These are applied to both BorderGlow and BorderGlowInner, with the same alpha rule as the
    /// border colours.
    /// </summary>
    public Color GlowColorSelected = new Color(0, 0, 0, 0);
    public Color GlowColorHighlight = new Color(0, 0, 0, 0);
    public Color GlowColorNormal = new Color(0, 0, 0, 0);
    public Color GlowColorInvalid = new Color(0, 0, 0, 0);

    public Image TagIcon;
    public Image PathIcon;
    public RawImage PowerIcon;
    public Image ManaGem;

    /// <summary>
    /// TagIcon uses FeaturedTagSelected while the entry is selected and FeaturedTag otherwise, and
    /// it is active only when IsFeatured is true.
    /// </summary>
    public Sprite FeaturedTagSelected;
    public Sprite FeaturedTag;

    //------------------------------------------------------------------------------
    // members
    //------------------------------------------------------------------------------

    DeckManager container;

    /// <summary>
    /// These deck values are written only by Init and exposed read-only through the properties
    /// further down.
    /// </summary>
    DBID         dbid;
    string       deckName;
    /// <summary>
    /// This also records which art is currently loaded: Init reloads the texture only when the
    /// incoming art id differs from it.
    /// </summary>
    GUID         deckArt;
    Color        nameColor;
    Material     artMaterial;

    /// <summary>
    /// A pool of gem images. The first entry is the ManaGem template itself, and more clones are
    /// added on demand and reused across Init calls.
    /// </summary>
    List<Image> manaGems;

    //------------------------------------------------------------------------------

    SlugState _State = SlugState.Normal;
    /// <summary>
    /// Backing fields: every write through the public properties reruns onUpdateState, even when
    /// the value is unchanged.
    /// </summary>
    bool _Selected = false;
    bool _Invalid = false;
    DeckFlags _DeckFlags = DeckFlags.None;

    //------------------------------------------------------------------------------

    static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");
    static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");
    static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");
    static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");
    static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");

    //------------------------------------------------------------------------------

    public GameObject GameObject { get { return gameObject;  } }
    public Transform  Transform  { get { return transform;  } }


    /// <summary>
    /// This is derived only from State; there is no separate highlight flag.
    /// </summary>
    bool Highlighted
    {
      get { return State == SlugState.Highlighted; }
    }

    //------------------------------------------------------------------------------
    // ISlug interface
    //------------------------------------------------------------------------------

    public SlugState State
    {
      get
      {
        return _State;
      }
      // Assigning State always refreshes both the animation and the colours.
      set
      {
        _State = value;
        onUpdateState();
      }
    }

    public bool Selected
    {
      get
      {
        return _Selected;
      }
      set
      {
        _Selected = value;
        onUpdateState();
      }
    }

    public bool Invalid
    {
      get
      {
        return _Invalid;
      }
      set
      {
        _Invalid = value;
        onUpdateState();
      }
    }

    //------------------------------------------------------------------------------

    void updateAnimationState()
    {
      // Triggers are touched only while the animator is active. Otherwise only the colours change,
      // and OnEnable later replays the state. All five triggers are reset first, so a trigger left
      // unconsumed by an earlier call cannot fire after the new one.
      if( animator != null && animator.isActiveAndEnabled )
      {
        animator.ResetTrigger(AnimatorTriggerSelected);
        animator.ResetTrigger(AnimatorTriggerInvalid);
        animator.ResetTrigger(AnimatorTriggerDisabled);
        animator.ResetTrigger(AnimatorTriggerNormal);
        animator.ResetTrigger(AnimatorTriggerHighlighted);

        // Selected wins over Highlighted, which wins over Invalid. For example, a deck that is
        // both selected and invalid plays Selected.
        if( Selected )
        {
          animator.SetTrigger(AnimatorTriggerSelected);
        }
        else if( Highlighted )
        {
          animator.SetTrigger(AnimatorTriggerHighlighted);
        }
        else if( Invalid )
        {
          animator.SetTrigger(AnimatorTriggerInvalid);
        }
        else
        {
          // Only Disabled and Normal fire a trigger here; any other SlugState value leaves every
          // trigger reset.
          switch( State )
          {
          case SlugState.Disabled: animator.SetTrigger(AnimatorTriggerDisabled); break;
          case SlugState.Normal:   animator.SetTrigger(AnimatorTriggerNormal); break;
          }
        }
      }
    }

    //------------------------------------------------------------------------------

    protected virtual void onUpdateState()
    {
      updateAnimationState();

      Color border;
      Color glow;

      // The colour order matches the animator order. There are no Disabled colours, so a disabled
      // entry that is not selected or invalid uses the normal colours.
      if( Selected )
      {
        border = BorderColorSelected;
        glow   = GlowColorSelected;
      }
      else if( Highlighted )
      {
        border = BorderColorHighlight;
        glow   = GlowColorHighlight;
      }
      else if( Invalid )
      {
        border = BorderColorInvalid;
        glow   = GlowColorInvalid;
      }
      else
      {
        border = BorderColorNormal;
        glow   = GlowColorNormal;
      }

      // The RGB comes from the chosen colour and the alpha from the Graphic's current colour, so
      // alpha set elsewhere survives the recolour.
      if(XDebug.Verify(Border != null))
        Border.color = new Color(border.r, border.g, border.b, Border.color.a);

      if(XDebug.Verify(BorderGlow != null))
        BorderGlow.color = new Color(glow.r, glow.g, glow.b, BorderGlow.color.a);

      if(XDebug.Verify(BorderGlowInner != null))
        BorderGlowInner.color = new Color(glow.r, glow.g, glow.b, BorderGlowInner.color.a);

      // TagIcon is optional; the plain null check skips it without a Verify.
      if (TagIcon != null)
      {
        TagIcon.SetGameObjectActive(IsFeatured);
        TagIcon.sprite = Selected ? FeaturedTagSelected : FeaturedTag;
      }
    }

    //------------------------------------------------------------------------------

    public string DeckName
    {
      get { return deckName; }
    }

    public DBID Dbid
    {
      get { return dbid; }
    }

    public GUID DeckArt
    {
      get { return deckArt; }
    }

    public Color NameColor
    {
      get { return nameColor; }
    }

    public Material ArtMaterial
    {
      get { return artMaterial; }
    }
     
    /// <summary>
    /// These three card values are set only by Init.
    /// </summary>
    public GUID PathCard { get; private set; }
    public GUID PowerCard { get; private set; }
    public uint CardColorFlags { get; private set; }
    
    /// <summary>
    /// These are freely settable values that this class never reads.
    /// </summary>
    public long LastUsed { get; set; }
    public long LastModified { get; set; }

    /// <summary>
    /// Setting the flags reruns onUpdateState, so the featured tag shows or hides at once.
    /// </summary>
    public DeckFlags DeckFlags
    {
      get { return _DeckFlags; }

      set
      {
        _DeckFlags = value;
        onUpdateState();
      }
    }

    /// <summary>
    /// This is true whenever the Featured bit is set, whatever other bits are present.
    /// </summary>
    public bool IsFeatured
    {
      get { return (DeckFlags & DeckFlags.Featured) != 0;  }
    }
    
    //------------------------------------------------------------------------------

    public void Init( DeckManager container, DBID dbid, string name, Color nameColor, GUID deckArt, Material artMaterial, GUID pathCard, GUID powerCard, uint cardColorFlags )
    {
      // Init copies the parent's layer onto this object and its children, so the entry must
      // already have a parent transform.
      gameObject.SetLayerRecursively( transform.parent.gameObject.layer );

      this.container   = container;
      this.dbid        = dbid;
      this.deckName    = name;
      this.nameColor   = nameColor;
      this.artMaterial = artMaterial;

      this.PathCard = pathCard;
      this.PowerCard = powerCard;
      this.CardColorFlags = cardColorFlags;

      if(Name != null)
      {
        Name.text = deckName;
        Name.color = nameColor;
      }

      if (PathIcon != null)
      {
        Sprite pathSprite = null;

        // The path icon is shown only for a valid, non-default relic whose "_normal" icon loads;
        // in every other case it is hidden.
        if( pathCard != GUID.Invalid && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(pathCard) )
        {
          pathSprite = BrisaTec.Ccg.PathIcon.LoadIcon(pathCard, "_normal");

          XDebug.Verify(pathSprite != null);
        }

        if( pathSprite != null )
        {
          PathIcon.gameObject.SetActive(true);
          PathIcon.sprite = pathSprite;
        }
        else
        {
          PathIcon.gameObject.SetActive(false);
        }
      }

      if(PowerIcon != null)
      {
        // The power icon is hidden first and turned back on only when both the card data and the
        // texture are found, so any failure leaves it hidden.
        PowerIcon.gameObject.SetActive(false);

        if( powerCard != GUID.Invalid && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(powerCard) )
        {
          CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(powerCard);

          if( XDebug.Verify(cardData != null) )
          {
            Texture2D artTexture = CardUtil.LoadTexture(cardData.slug, ArtTextureQuality.Default);

            if( XDebug.Verify(artTexture != null) )
            {
              PowerIcon.texture = artTexture;
              // The UV rect from ArtDatabase picks the region of the texture that belongs to this
              // card's art.
              PowerIcon.uvRect = ArtDatabase.Instance.GetUVRect(cardData.slug, artTexture);
              PowerIcon.gameObject.SetActive(true);
            }
          }
        }
      }

      if(ManaGem != null)
      {
        // The pool is created on the first Init, with the template image as its first entry.
        if( manaGems == null )
        {
          manaGems = new List<Image>();
          manaGems.Add(ManaGem);
        }

        // With no colour flags, every pooled gem is hidden.
        if(cardColorFlags == 0)
        {
          foreach(Image image in manaGems)
          {
            image.gameObject.SetActive(false);
          }
        }
        else
        {
          int index = 0;
          // The low six bits are checked in order. Each set bit takes the next gem, cloning
          // ManaGem under the same parent when the pool runs short, and the bit number selects the
          // sprite. For example, flags 37 (bits 0, 2 and 5) show three gems with symbols 0, 2 and
          // 5. Bits above 5 are ignored.
          for(int am = 0; am < 6; ++am)
          {
            if((cardColorFlags & (1 << am)) != 0)
            {
              if(manaGems.Count <= index)
                manaGems.Add(Instantiate(ManaGem, ManaGem.transform.parent, false));

              Image gem = manaGems[index++];
              gem.sprite = GameDatabase.UiData.manaSymbols[am];
              gem.gameObject.SetActive(true);
            }
          }

          // Gems left over from an earlier Init with more colours are hidden.
          for(int i = index; i < manaGems.Count; ++i)
          {
            manaGems[i].gameObject.SetActive(false);
          }
        }
      }

      // An invalid art id is replaced by Globals.NewDeckArt before the comparison, so decks
      // without art show that default.
      if(deckArt == GUID.Invalid)
        deckArt = Globals.NewDeckArt;

      // Calling Init again with the same art keeps the current texture and material; the art and
      // material are only applied when the art id changes.
      if(this.deckArt != deckArt)
      {
        this.deckArt = deckArt;

        Texture2D artTexture = CardUtil.LoadTexture(deckArt, ArtTextureQuality.Default);

        if(ArtImage != null)
        {
          // A null material keeps whatever material ArtImage already has.
          if(artMaterial != null)
            ArtImage.material = artMaterial;

          ArtImage.texture = artTexture;
          ArtImage.uvRect  = ArtDatabase.Instance.GetUVRect(deckArt, artTexture);
        }
      }
    }

    //------------------------------------------------------------------------------
    // MonoBehaviour interface
    //------------------------------------------------------------------------------

    void OnEnable()
    {
      // Triggers are skipped while inactive, so state set while the entry was disabled is replayed
      // here.
      onUpdateState();
    }

    //------------------------------------------------------------------------------
    // Custom functions
    //------------------------------------------------------------------------------

    public virtual void SetColor(Color color)
    {
    }

    //------------------------------------------------------------------------------
    // IPointerDownHandler events
    //------------------------------------------------------------------------------

    public void OnPointerDown(PointerEventData eventData)
    {
    }

    //------------------------------------------------------------------------------
    // IPointerUpHandler events
    //------------------------------------------------------------------------------

    public void OnPointerUp(PointerEventData eventData)
    {
    }

    //------------------------------------------------------------------------------
    // IPointerClickHandler events
    //------------------------------------------------------------------------------

    public void OnPointerClick(PointerEventData eventData)
    {
      // Clicks are forwarded only after Init has stored a container.
      if(container != null)
        container.OnPointerClick(eventData, this);
    }
  }
} // namespace BrisaTec.Ccg
