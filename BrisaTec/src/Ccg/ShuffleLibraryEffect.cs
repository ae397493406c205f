/*
 * Shuffles the targeted player's library with the game's random generator and, when presenting,
 * animates the shuffle on that player's library channel. The target must be a player both by its
 * ActionTargetType and by its runtime type. The shared reveal-and-present result is returned
 * unchanged.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
  //----------------------------------------------------------------------------
  public class ShuffleLibraryEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

    //--------------------------------------------------------------------------
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate ShuffleLibraryEffect: invalid target type");
      }

      var player = context.STarget as SPlayer;
      if (player == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate ShuffleLibraryEffect: invalid target player");
      }

      var result = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);

      // The shuffle draws from the game's own sgame.rng stream, and it happens whether or not a
      // presentation is built.
      player.Library.Shuffle(context.sgame.rng);
      if (context.sgame.IsPresentation)
      {
        using (var pinfo = Presentation.Build(context.sgame, "ShuffleLibraryEffect"))
        {
          var playerIndex = player.index;
          // This local is set to null first because C# requires it to be definitely assigned
          // before the lambda that reads it is created; the lambda then sees the node that
          // Sequence returns.
          PresentationNode pnode = null;
          pnode = pinfo.Sequence(player.Iid, PresentationChannel.Library, 0.0f, 1.0f, false, () =>
          {
            var pplayer = GameController.GetPlayer(playerIndex);
            if (XDebug.Verify(pplayer != null))
            {
              pplayer.Library.AnimateShuffle(pnode);
            }
          });
        }
      }

      return result;
    }

  }
}
