/*
 * Holds a pending activation of a targeted ability and can settle it without player input. The
 * constructor takes a snapshot of the actor's id, controller, lane, card guid and burn state, and
 * keeps its own copy of the ability. Clone, Checksum and PrintInternal handle the same fields in
 * the same order. Activate and Present pass the work to TriggeredTargetedAbilityEffect. HardClose
 * finds the actor, picks a target player and targets with sgame.rng, then applies an
 * activate-triggered-ability action for the acting player.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class ActivateTargetedAbilityPhaseState : BasePhaseState
  {
    /// <summary>
    /// These actor fields are copied at construction, so BuildUntypedSource can still describe the
    /// actor after it has left the game.
    /// </summary>
    public IID actorIID;
    public int actorController;
    public int actorLane;
    public GUID cardGuid;
    public BurnState burnState;
    public SCardAbility ability;
    /// <summary>
    /// The constructor does not set this field, but Clone, Checksum and PrintInternal all call
    /// methods on it, so it must be assigned before any of them run.
    /// </summary>
    public SValueStore ValueStore;

    /// <summary>
    /// Used by Clone, which then fills in every field itself.
    /// </summary>
    private ActivateTargetedAbilityPhaseState() { }

    public ActivateTargetedAbilityPhaseState(IID iid, SGame sgame, SPlayer actingPlayer, ISEntity actor, SCardAbility ability)
      : base(iid, GamePhaseT.ActivateTargetedAbility, actingPlayer) {
      this.actorIID = actor.Iid;
      this.actorController = actor.GetPlayerIdx(sgame);
      this.actorLane = actor.Lane;
      this.cardGuid = actor.CardGuid;
      // An actor that has no card is recorded as Available.
      this.burnState = actor.HasCard ? actor.SCard.BurnState : BurnState.Available;
      // The phase keeps its own copy of the ability, so later changes to the actor's ability do
      // not reach this record.
      this.ability = ability.Clone(false);
    }

    public override PhaseState Clone(SGame sgame = null) {
      var phaseState = new ActivateTargetedAbilityPhaseState();
      phaseState.clone(this);
      phaseState.actorIID = this.actorIID;
      phaseState.actorController = this.actorController;
      phaseState.actorLane = this.actorLane;
      phaseState.cardGuid = this.cardGuid;
      phaseState.burnState = this.burnState;
      phaseState.ability = this.ability.Clone(false);
      phaseState.ValueStore = this.ValueStore.Clone();
      return phaseState;
    }

    public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.Checksum(crc, checksumFlags);
      // With IgnoreIid set, actorIID is skipped, so two states that differ only in instance ids
      // give the same CRC.
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
        crc = CRC32.Add((uint)this.actorIID, crc);
      }
      crc = CRC32.Add((uint)actorController, crc);
      crc = CRC32.Add((uint)actorLane, crc);
      crc = CRC32.Add((ulong)cardGuid, crc);
      crc = CRC32.Add((uint)burnState, crc);
      crc = ability.Checksum(crc, checksumFlags);
      crc = ValueStore.Checksum(crc, checksumFlags);
      return crc;
    }

    /// <summary>
    /// This adds the same values in the same order as Checksum, so the last CRC printed equals what
    /// Checksum returns for the same flags.
    /// </summary>
    protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0) {
      crc = base.PrintInternal(strb, crc, checksumFlags);
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
        strb.AppendFormat("actorIID:{0} [{1:x}]\n", actorIID, crc = CRC32.Add((uint)this.actorIID, crc));
      }
      strb.AppendFormat("actorController:{0} [{1:x}]\n", actorController, crc = CRC32.Add((uint)actorController, crc));
      strb.AppendFormat("actorLane:{0} [{1:x}]\n", actorLane, crc = CRC32.Add((uint)actorLane, crc));
      strb.AppendFormat("cardGuid:{0} [{1:x}]\n", cardGuid, crc = CRC32.Add((ulong)cardGuid, crc));
      strb.AppendFormat("burnState:{0} [{1:x}]\n", burnState, crc = CRC32.Add((uint)burnState, crc));
      crc = ability.Print(strb, crc, checksumFlags);
      crc = ValueStore.Print(strb, crc, checksumFlags);
      return crc;
    }

    public override bool OnAfterJsonDeserialize1Self(SGame sgame) {
      if (!base.OnAfterJsonDeserialize1Self(sgame)) {
        return false;
      }
      // The ability must finish its own deserialization step, and a failure there fails the whole
      // state.
      if (!ability.OnAfterJsonDeserialize1Self()) {
        return false;
      }
      return true;
    }

    public override bool OnAfterJsonDeserialize2Post(SGame sgame) {
      if (!base.OnAfterJsonDeserialize2Post(sgame)) {
        return false;
      }
      if (!ability.OnAfterJsonDeserialize2Post()) {
        return false;
      }
      return true;
    }

    public override void Activate(SGame sgame) {
      TriggeredTargetedAbilityEffect.ActivatePhaseState(sgame);
    }

    /// <summary>
    /// Builds a source entity from the snapshot fields alone, for when the actor can no longer be
    /// found in the game.
    /// </summary>
    public ISEntity BuildUntypedSource() {
      return new ActivatedTargtedAbilitySourceSEntity(actorIID, cardGuid, actorController, actorLane, ability);
    }

    /// <summary>
    /// Returns null on success and an error message otherwise, in which case no action is applied.
    /// </summary>
    public override string HardClose(SGame sgame, bool isLocalUIAction) {
      var actingPlayer = sgame.GetPlayer(this.actingPlayerIndex);
      if (actingPlayer == null) {
        return "invalid acting player in activate targeted ability state";
      }

      // An actor that has left the game is replaced by a source rebuilt from the snapshot, so
      // resolution can still go ahead.
      var sentity = sgame.GetEntity(this.actorIID);
      if (sentity == null) {
        sentity = this.BuildUntypedSource();
      }

      // The ability is matched by its data guid, and a negative index means the source does not
      // have it.
      var abilityIndex = sentity.Abilities.GetFirstAbilityWithGuid(sentity.CardData, this.ability.Data.guid);
      if (abilityIndex < 0) {
        return "unable to find ability in actor in activate targeted ability state";
      }

      // Cancels the targeting UI only when its params belong to this phase state's Iid, so
      // targeting opened by some other state is left alone.
      if (sgame.IsPresentation) {
        using var presentation = Presentation.Build(sgame, "ActivateTargetedAbilityPhaseState.HardClose");
        if (presentation.IsActive) {
          presentation.Sequence(this.actorIID, PresentationChannel.All, 0f, 
            () => {
              if (SceneSingleton<TargetingController>.Instance.IsTargeting) {
                if (SceneSingleton<TargetingController>.Instance.TargetingParam is TriggeredTargetedAbilityEffect.TargetingParams targetingParams) {
                  if (targetingParams.phaseStateIid == this.Iid) {
                    SceneSingleton<TargetingController>.Instance.CancelTargeting(true, isLocalUIAction);
                  }
                }
              }
            });
        }
      }

      // Every player whose relation to the source is allowed by the ability's target flags is a
      // candidate, and one is drawn with sgame.rng; if only the opponent is allowed, the opponent
      // is always chosen.
      var candidates = new Picker<int>();
      foreach (var player in sgame.players) {
        if (ability.Data.targetFlags.CanTargetRelation(sgame.GetRelation(sentity, player))) {
          candidates.Add(player.Index);
        }
      }
      if (candidates.Count <= 0) {
        return "unable to get target player for triggered targeted ability effect";
      }

      var targetPlayerIndex = candidates.Pick(sgame.rng);
      if (!XDebug.Verify(TriggeredTargetedAbilityEffect.GetTargetCounts(sgame, this, targetPlayerIndex, out var numTargets, out var provisioned)))
        return "unable to get target counts for triggered targeted ability effect";

      // If the ability can be declined, used stays empty and the action is applied with no
      // targets.
      var used = new List<ISEntity>(numTargets);
      if (!ability.Data.CanDeclineActivation) {
        var targets = new Picker<ISEntity>();
        targets.AddRange(sgame.GetTargets(actingPlayer, sentity, ability, abilityIndex, this.ValueStore));
        // This caps the picks at the number of legal targets: with 5 legal targets and numTargets
        // 2, two distinct targets are drawn, and with 1 legal target and numTargets 3, only one
        // is.
        var histogram = Math.Min(targets.Count, numTargets);
        for (int i = 0; i < histogram; ++i) {
          used.Add(targets.PickAndRemove(sgame.rng));
        }
      }
      var gameAction = GameAction.BuildActivateTriggeredAbility(sentity.BuildActionTarget(), used.ToActionTargetArray(), abilityIndex);
      var error = GameSimulator.ApplyAction(sgame, actingPlayer.Index, gameAction, isLocalUIAction, sentity);
      if (error != null) {
        return "failed to resolve active activate triggered ability action: " + error;
      }
      return null;
    }

    public override void Present(SGame sgame, Presentation presentation, bool isReload = false) {
      base.Present(sgame, presentation, isReload);
      TriggeredTargetedAbilityEffect.PresentTriggeredTargeting(sgame, presentation, this, isReload);
    }
  }
}
