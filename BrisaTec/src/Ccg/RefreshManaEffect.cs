/*
 * Refreshes the acting player's mana and reports success; it builds a new result and never calls
 * InitializeAndTryRevealStealthAndPresent.
 */
namespace BrisaTec.Ccg
{
  //----------------------------------------------------------------------------
  public class RefreshManaEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

    //--------------------------------------------------------------------------
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      // Fails only when there is no acting player; the chosen target is never read.
      var player = context.ActingPlayer;
      if (player == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate RefreshManaEffect: invalid activating player");
      }

      player.RefreshMana(context.sgame, false);
      return new ActivationResult(ActivationResultType.Success);
    }
  }
}
