/*
 * Tests whether what the front player has selected is the kind named by Type, reading a static
 * selection rather than the passed context. Most kinds are a plain type test. Brand, Path and
 * Power also require the object's card data to carry the matching card type; for example, a
 * selected PlayerModifier whose card type is not Brand fails the Brand test. None is true only
 * when nothing is selected, and kinds not listed give false.
 */
namespace BrisaTec.Ccg
{
  public class GameScriptConditionIsSelectedType : IGameScriptCondition
  {
    /// <summary>
    /// Defaults to None, so a condition left unset passes only when nothing is selected.
    /// </summary>
    public ActionTarget.Type Type = ActionTarget.Type.None;

    public void Initialize(GameScriptTrigger trigger) {}

    public bool Evaluate(ref GameScriptContext context)
    {
      var selected = SelectionController.FrontPlayer.SelectedObject;

      switch(Type)
      {
        case ActionTarget.Type.Card:
          return selected is Card;
        case ActionTarget.Type.Creature:
          return selected is Creature;
        case ActionTarget.Type.Lane:
          return selected is Lane;
        case ActionTarget.Type.LaneEnchantment:
          return selected is LaneEnchantment;
        case ActionTarget.Type.None:
          return selected == null;
        case ActionTarget.Type.Player:
          return selected is Player;
        case ActionTarget.Type.PlayerModifier:
          return selected is PlayerModifier;
        case ActionTarget.Type.PlayerModifierSlot:
          return selected is PlayerModifierSlot;
        case ActionTarget.Type.Brand:
          if (!(selected is PlayerModifier))
            return false;
          PlayerModifier brand = selected as PlayerModifier;
          return brand != null && brand.CardData.type == CardType.Brand;
        case ActionTarget.Type.Path:
          if (!(selected is PathObject))
            return false;
          PathObject path = selected as PathObject;
          return path != null && path.CardData.type == CardType.Path;
        case ActionTarget.Type.Power:
          if (!(selected is PowerObject))
            return false;
          PowerObject power = selected as PowerObject;
          return power != null && power.CardData.type == CardType.Power;
        case ActionTarget.Type.Library:
          return selected is Library;
        case ActionTarget.Type.Graveyard:
          return selected is Graveyard;
        default:
          return false;
      }
    }
  }
}
