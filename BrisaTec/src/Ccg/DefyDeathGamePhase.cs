/*
 * Forces the current turn to end when this phase resolves, and Activate and HardClose both do this
 * through ActivateInternal. HasTriggeredEndTurn is copied by Clone and added to Checksum and
 * PrintInternal.
 */
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class DefyDeathGamePhase : BasePhaseState
  {
    private bool HasTriggeredEndTurn;

    private DefyDeathGamePhase() { }

    public DefyDeathGamePhase(IID iid, SPlayer actingPlayer)
      : base(iid, GamePhaseT.DefyDeath, actingPlayer) {
    }

    public override PhaseState Clone(SGame sgame) {
      var phaseState = new DefyDeathGamePhase();
      phaseState.clone(this);
      phaseState.HasTriggeredEndTurn = this.HasTriggeredEndTurn;
      return phaseState;
    }

    public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.Checksum(crc, checksumFlags);
      crc = CRC32.Add(HasTriggeredEndTurn, crc);
      return crc;
    }

    protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.PrintInternal(strb, crc, checksumFlags);
      strb.AppendFormat("HasTriggeredEndTurn:{0} [{1:x}]\n", HasTriggeredEndTurn, crc = CRC32.Add(HasTriggeredEndTurn, crc));
      return crc;
    }

    public override void Activate(SGame sgame) {
      ActivateInternal(sgame, false);
    }

    public override string HardClose(SGame sgame, bool isLocalUIAction) {
      ActivateInternal(sgame, isLocalUIAction);
      return null;
    }

    /// <summary>
    /// Only a Pending state raises every current-turn player to at least EndTurnStage.Hard, pops
    /// itself, pushes the end-turn phase and ends the turn. Pending is cleared first, so a repeated
    /// call skips this block.
    /// </summary>
    void ActivateInternal(SGame sgame, bool isLocalUIAction) {
      using (var presentation = Presentation.Build(sgame, "DefyDeath")) {
        if (this.Pending) {
          foreach (var player in sgame.players) {
            // The check keeps any stage that is already at or beyond Hard.
            if (player.IsCurrentTurn && player.EndTurnStage < EndTurnStage.Hard) {
              player.EndTurnStage = EndTurnStage.Hard;
            }
          }
          this.Pending = false;
          sgame.PopPhaseState();
          sgame.PushEndTurnPhaseState();
          GameSimulator.EndTurn(sgame, presentation, isLocalUIAction);
        }
        // This runs whether or not the state was pending, so the turn is finalized whenever the
        // game is in EndTurn.
        if (sgame.GamePhase == GamePhaseT.EndTurn) {
          GameSimulator.FinalizeEndTurn(sgame, isLocalUIAction);
        }
      }
    }
  }
}
