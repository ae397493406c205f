/*
 * Lets the acting player play one card out of turn or decline. CanPerform accepts only the four
 * out-of-turn cast, summon and enchant actions and NoActionOutOfTurn, and each must also pass the
 * base check. CanPlayCard limits play to cards owned by the acting player while that player is
 * alive. The decline button sends NoActionOutOfTurn through GamePerformer, and HardClose pops the
 * phase without applying any action. Other players see a marquee message that depends on their
 * relation to the acting player.
 */
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class PlayCardOutOfTurnPhaseState : BasePhaseState
  {
    /// <summary>
    /// Clone copies this field along with MarqueeId, but neither one is added to the checksum.
    /// </summary>
    public DeclineActionPanel DeclineActionPanel;

    private PlayCardOutOfTurnPhaseState() { }

    public PlayCardOutOfTurnPhaseState(IID iid, SPlayer actingPlayer)
      : base(iid, GamePhaseT.PlayCardOutOfTurn, actingPlayer) {
    }

    public override PhaseState Clone(SGame sgame) {
      var phaseState = new PlayCardOutOfTurnPhaseState();
      phaseState.clone(this);
      phaseState.MarqueeId = this.MarqueeId;
      phaseState.DeclineActionPanel = this.DeclineActionPanel;
      return phaseState;
    }

    /// <summary>
    /// This adds nothing beyond the base state, so out-of-turn phases that differ only in their UI
    /// fields give the same CRC.
    /// </summary>
    public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.Checksum(crc, checksumFlags);
      return crc;
    }

    protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.PrintInternal(strb, crc, checksumFlags);
      return crc;
    }

    public override void Activate(SGame sgame) {
      PlayCardOutOfTurnEffect.ActivatePhaseState(sgame);
    }

    /// <summary>
    /// A forced close clears Pending and pops the phase with no action and no use of sgame.rng, so
    /// in effect the player declines.
    /// </summary>
    public override string HardClose(SGame sgame, bool isLocalUIAction) {
      Pending = false;
      sgame.PopPhaseState();
      return null;
    }

    public override void Present(SGame sgame, Presentation presentation, bool isReload) {
      base.Present(sgame, presentation, isReload);
      PlayCardOutOfTurnEffect.Present(sgame, presentation, this, isReload);
    }

    /// <summary>
    /// Clicking No/Decline on action panel.
    /// </summary>
    public void OnClickDeclineButton() {
      // The player is read from GameController rather than an SGame, and the action is sent as a
      // local UI action.
      var player = GameController.GetPlayer(actingPlayerIndex);
      if (!XDebug.Verify(player != null))
        return;
      var gameAction = GameAction.BuildNoActionOutOfTurn(player);
      GamePerformer.Instance.Perform(player, gameAction,
        isLocalUIAction: true);
    }

    public override CastError CanPlayCard(SGame sgame, SCard scard) {
      if (!XDebug.Verify(sgame != null) || !XDebug.Verify(scard != null))
        return CastError.InternalError;
      // Any card owned by another player, or by an acting player who is no longer alive, is
      // refused with OwnerCantPlay.
      if (scard.owner != actingPlayerIndex || !sgame.IsPlayerAlive(scard.owner)) {
        return CastError.OwnerCantPlay;
      }

      return CastError.None;
    }

    public override bool CanPerform(SGame sgame, GameAction gameAction) {
      return (
        gameAction.type == GameAction.Type.CastArtifactOutOfTurn
        || gameAction.type == GameAction.Type.CastSpellOutOfTurn
        || gameAction.type == GameAction.Type.SummonOutOfTurn
        || gameAction.type == GameAction.Type.EnchantLaneOutOfTurn
        || gameAction.type == GameAction.Type.NoActionOutOfTurn
        ) && base.CanPerform(sgame, gameAction);
    }

    /// <summary>
    /// The text is chosen inside the sequence callback, so it is worked out when the presentation
    /// plays. Owner, ally and opponent get their own text, and any other relation logs a warning
    /// and shows empty text.
    /// </summary>
    protected override void PresentAnotherPlayerIsMakingDecision(Presentation presentation) {
      var localPlayer = SceneSingleton<GameController>.Instance.LocalPlayer;
      if (!XDebug.Verify(localPlayer != null))
        return;
      presentation.Sequence(localPlayer.Iid, PresentationChannel.Marquee, 0f, 0f, () => {
        var acting = GameController.GetPlayer(this.actingPlayerIndex);
        if (!XDebug.Verify(acting != null))
          return;
        string text;
        var relation = SceneSingleton<GameController>.Instance.GetRelation(acting.Index, SceneSingleton<GameController>.Instance.LocalPlayer.Index);
        switch (relation) {
        case Relation.Owner: text = Localization.Get("PlayCardOutOfTurn"); break;
        case Relation.Ally: text = Localization.Get("PlayCardOutOfTurnAlly"); break;
        case Relation.Opponent:
        case Relation.OpponentAlly: text = Localization.Get("PlayCardOutOfTurnOpponent"); break;
        default:
            XDebug.LogWarning($"Unhandled relation: {relation}");
            text = string.Empty;
            break;
        }
        // The marquee has an infinite duration and stays up until something else removes it. Its
        // id is kept in MarqueeId, which Clone carries over.
        MarqueeId = SceneSingleton<GameController>.Instance.Marquee.Display(text,
          alignment: UnityEngine.TextAnchor.MiddleCenter,
          color: UnityEngine.Color.white, 
          duration: float.PositiveInfinity, 
          aboveOverlay: false,
          position: -1f, 
          entry: Marquee.EntryBehavior.FadeIn, 
          exit: Marquee.ExitBehavior.FadeOut);
      });
    }
  }
}
