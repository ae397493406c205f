/*
 * Sets up a card slug for path cards. Init grays out the art, symbol and background materials of
 * phantom cards and swaps the name and border colors for their phantom variants. OnDestroy
 * releases the per-slug material copies that Init made.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{

  public class PathCardSlug : BaseCardSlug
  {
    public Image Symbol;
    public Image Border;

    public EditorPathCard PathCard { get { return Card as EditorPathCard; } }

    public override float ArtInverseAspectRatio
    {
      // If it's a Power, return 1; they're always square
      get
      {
        return CardData.type == CardType.Power ? 1 : GameDatabase.Instance.uiData.PathSlugArtInverseAspectRatio;
      }
    }

    public override void Init(BaseEditorCard baseCard)
    {
      base.Init(baseCard);

      EditorPathCard card = baseCard as EditorPathCard;
      // Init needs an EditorPathCard; any other card type stops after the base setup, so colors
      // and materials stay as they are.
      if (!XDebug.Verify(card != null)) { return; }

      bool phantom = card.Phantom;

      if (XDebug.Verify(Art != null))
      {
        Art.material.SetFloat("_Grayscale", phantom ? 1 : 0);
      }

      if (XDebug.Verify(Symbol != null))
      {
        // The symbol gets its own material copy, so the grayscale value set here changes only this
        // slug and not every image sharing the original material.
        Symbol.material = new Material(Symbol.material);
        Symbol.material.SetFloat("_Grayscale", phantom ? 1 : 0);
      }

      if (XDebug.Verify(Background != null))
      {
        Background.material = new Material(Background.material);
        Background.material.SetFloat("_Grayscale", phantom ? 1 : 0);
      }

      if (XDebug.Verify(Name != null))
      {
        Name.color = phantom ? GameDatabase.UiData.SlugNameColorPhantom : GameDatabase.UiData.SlugNameColor;
      }

      if (XDebug.Verify(Border != null))
      {
        Border.color = phantom ? GameDatabase.UiData.SlugBorderColorPhantom : GameDatabase.UiData.SlugBorderColor;
      }
    }

    public override BaseEditorCard InstantiateCard()
    {
      if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCard != null)) { return null; }
      // worldPositionStays is false, so the new card takes this slug's local space.
      return Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, transform, false);
    }

    void OnDestroy()
    {
      // clean up instance of material from the individual card.
      if (Background != null)
      {
        // DestroyImmediate releases the material copied in Init. The reference is then cleared so
        // the image does not keep a destroyed material.
        DestroyImmediate(Background.material);
        Background.material = null;
      }
      if (Symbol != null)
      {
        DestroyImmediate(Symbol.material);
        Symbol.material = null;
      }

      onDestroy();
    }
  }
}
