/*
 * Refreshes the acting player's colored mana after running the shared reveal-and-present step, and
 * returns that step's result marked as successful.
 */
namespace BrisaTec.Ccg
{
  //----------------------------------------------------------------------------
  public class RefreshManaColoredEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

    //--------------------------------------------------------------------------
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      // The acting player is used, not STarget, even though any player is a valid target.
      var player = context.ActingPlayer;
      if (player == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate RefreshManaColoredEffect: invalid activating player");
      }

      var result = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);

      // The second argument is false, the same as in RefreshManaEffect's call.
      player.RefreshManaColored(context.sgame, false);

      result.Success = true;
      return result;
    }

  }
}
