/*
 * Records a pending pillage: the source card's iid and the iid of a player modifier to be
 * replaced. Activate and Present pass the work to PillageEffect. HardClose checks that the acting
 * player, the source card and the modifier all exist, chooses a modifier slot, and applies a
 * pillage action. With IgnoreIid set, Checksum and PrintInternal add nothing beyond the base
 * state, because both fields are iids.
 */
using System.Linq;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class PillagePhaseState : BasePhaseState
  {
		/// <summary>
		/// The iid of the card doing the pillage, which HardClose resolves as an SCard.
		/// </summary>
		public IID SourceIid;
		/// <summary>
		/// The iid of the player modifier to be replaced, which HardClose resolves as an
		/// SPlayerModifier.
		/// </summary>
		public IID TargetPlayerModifierIid;

		private PillagePhaseState() { }

    public PillagePhaseState(IID iid, SPlayer actingPlayer, IID sourceIid, IID targetPlayerModifierIid)
      : base(iid, GamePhaseT.Pillage, actingPlayer) {
			SourceIid = sourceIid;
			TargetPlayerModifierIid = targetPlayerModifierIid;
		}

    public override PhaseState Clone(SGame sgame) {
      var phaseState = new PillagePhaseState();
      phaseState.clone(this);
			phaseState.SourceIid = this.SourceIid;
			phaseState.TargetPlayerModifierIid = this.TargetPlayerModifierIid;
      return phaseState;
    }

    public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.Checksum(crc, checksumFlags);
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
        crc = CRC32.Add(SourceIid.value, crc);
        crc = CRC32.Add(TargetPlayerModifierIid.value, crc);
      }
      return crc;
    }

    protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.PrintInternal(strb, crc, checksumFlags);
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
        strb.AppendFormat("SourceIid:{0} [{1:x}]\n", SourceIid, crc = CRC32.Add(SourceIid.value, crc));
        strb.AppendFormat("TargetPlayerModifierIid:{0} [{1:x}]\n", TargetPlayerModifierIid, crc = CRC32.Add(TargetPlayerModifierIid.value, crc));
      }
      return crc;
    }

    public override void Activate(SGame sgame) {
      PillageEffect.ActivatePhaseState(sgame);
    }

    public override string HardClose(SGame sgame, bool isLocalUIAction) {
      var actingPlayer = sgame.GetPlayer(this.actingPlayerIndex);
      if (actingPlayer == null) {
        return "invalid acting player in PillagePhaseState";
      }

      // A missing source, or a missing modifier below, ends HardClose with an error and no action
      // is applied.
      var source = sgame.GetEntity<SCard>(SourceIid);
      if (source == null) {
        return "invalid source in PillagePhaseState";
      }

      var replaceableModifier = sgame.GetEntity<SPlayerModifier>(TargetPlayerModifierIid);
      if (replaceableModifier == null) {
        return "invalid target in PillagePhaseState";
      }

      // The slot is the acting player's own slot for the modifier's card. When there is none, a
      // slot index is drawn with sgame.rng from the length of PlayerModifierSlots.
      var slotIndex = actingPlayer.GetCastPlayerModifierSlotIndex(replaceableModifier.SCard);
      if (slotIndex < 0) {
        slotIndex = sgame.rng.GenerateInt(actingPlayer.PlayerModifierSlots.Length);
      }

      var gameAction = GameAction.BuildPillage(source.BuildActionTarget(), replaceableModifier.BuildActionTarget(), slotIndex);
      var error = GameSimulator.ApplyAction(sgame, actingPlayer.Index, gameAction, isLocalUIAction);
      if (error != null) {
        return "failed to resolve PillagePhaseState action: " + error;
      }
      return null;
    }

    public override void Present(SGame sgame, Presentation presentation, bool isReload = false) {
      base.Present(sgame, presentation, isReload);

      PillageEffect.PresentReplacementChoices(sgame, presentation, this);
    }
  }
}
