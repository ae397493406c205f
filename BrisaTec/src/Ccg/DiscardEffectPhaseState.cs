/*
 * Records a pending forced discard: the target player by index and IID, the source card and
 * ability guids, and how many cards to discard. Activate and Present pass the work to
 * DiscardEffect. HardClose settles the discard without a choice by drawing cards from the target's
 * hand with sgame.rng and applying a discard-effect action as the acting player. Checksum and
 * PrintInternal add the target index, target IID, ability guid and count, in that order.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class DiscardEffectPhaseState : BasePhaseState
  {
    public int targetPlayerIndex;
    public IID targetPlayerIID;
    public GUID cardGuid;
    public GUID abilityGuid;
    /// <summary>
    /// The number of cards to discard, and HardClose clamps it to the target's hand size.
    /// </summary>
    public int count;

    private DiscardEffectPhaseState() { }

    public DiscardEffectPhaseState(IID iid, SPlayer actingPlayer, SPlayer targetPlayer, GUID cardguid, GUID ability, int count)
      : base(iid, GamePhaseT.DiscardEffect, actingPlayer) {
      targetPlayerIndex = targetPlayer.Index;
      targetPlayerIID = targetPlayer.Iid;
      cardGuid = cardguid;
      abilityGuid = ability;
      this.count = count;
    } 

    public override PhaseState Clone(SGame sgame) {
      var phaseState = new DiscardEffectPhaseState();
      phaseState.clone(this);
      // cardGuid is copied, so a clone keeps the card that caused the effect.
      phaseState.cardGuid = cardGuid;
      phaseState.targetPlayerIndex = targetPlayerIndex;
      phaseState.targetPlayerIID = targetPlayerIID;
      phaseState.abilityGuid = abilityGuid;
      phaseState.count = count;
      return phaseState;
    }

    public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.Checksum(crc, checksumFlags);
      crc = CRC32.Add((uint)targetPlayerIndex, crc);
      crc = CRC32.Add((uint)targetPlayerIID, crc);
      crc = CRC32.Add(abilityGuid.value, crc);
      crc = CRC32.Add(count, crc);
      return crc;
    }

    protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.PrintInternal(strb, crc, checksumFlags);
      strb.AppendFormat("targetPlayerIndex:{0} [{1:x}]\n", targetPlayerIndex, crc = CRC32.Add((uint)targetPlayerIndex, crc));
      strb.AppendFormat("targetPlayerIID:{0} [{1:x}]\n", targetPlayerIID, crc = CRC32.Add((uint)targetPlayerIID, crc));
      strb.AppendFormat("abilityGuid:{0} [{1:x}]\n", abilityGuid, crc = CRC32.Add(abilityGuid.value, crc));
      strb.AppendFormat("count:{0} [{1:x}]\n", count, crc = CRC32.Add(count, crc));
      return crc;
    }

    public override void Activate(SGame sgame) {
      DiscardEffect.ActivatePhaseState(sgame);
    }

    /// <summary>
    /// Apart from matching the acting player, this also needs that player to be alive. A null sgame
    /// returns false.
    /// </summary>
    public override bool CanPerform(SGame sgame, GameAction gameAction) {
      // Only the acting player can perform actions.
      return sgame != null && actingPlayerIndex == sgame.ActingPlayer && sgame.IsPlayerAlive(sgame.ActingPlayer);
    }

    public override string HardClose(SGame sgame, bool isLocalUIAction) {
      var actingPlayer = sgame.GetPlayer(actingPlayerIndex);
      if (actingPlayer == null) {
        return "invalid acting player in discard effect state";
      }
      // The target is looked up by its index, not by targetPlayerIID.
      var target = sgame.GetPlayer(targetPlayerIndex);
      if (target == null) {
        return "invalid target player in discard effect state";
      }
      var targets = new List<ActionTarget>();
      // When count reaches the hand size the whole hand is discarded without using the rng.
      if (count >= target.HandCount) {
        foreach (var card in target.hand) {
          targets.Add(card.BuildActionTarget());
        }
      } else {
        // Below the hand size, count distinct cards are drawn without replacement, so a hand of 5
        // with count 2 gives two different cards. A count of 0 leaves targets empty, and the
        // action is still applied.
        var picker = new Picker<SCard>();
        picker.AddRange(target.hand);
        for (int i = 0; i < count; ++i) {
          var card = picker.PickAndRemove(sgame.rng);
          targets.Add(card.BuildActionTarget());
        }
      }

      // The discard action is built with the acting player, while the targets are cards from the
      // target player's hand.
      var gameAction = GameAction.BuildDiscardEffect(actingPlayer, targets.ToArray());
      var error = GameSimulator.ApplyAction(sgame, actingPlayer.Index, gameAction, isLocalUIAction);
      if (error != null) {
        return "failed to resolve active discard effect: " + error;
      }
      return null;
    }

    public override void Present(SGame sgame, Presentation presentation, bool isReload) {
      base.Present(sgame, presentation, isReload);
      DiscardEffect.PresentDiscardChoices(sgame, presentation, this, isReload);
    }
  }
}
