/*
 * Wraps a single Path or Power card as an in-game relic that holds its own energy and a
 * once-per-turn action flag. Play-phase hooks restore the action, fire triggers and strip expired
 * abilities. Activation checks and cost payment draw on energy, the action flag, the owning player
 * and a stored count of free activations that stands in for the cost. Every change to the ability
 * list goes through onAddOrRemoveAbilities, which refreshes the scene's relic object and schedules
 * the abilities-changed notification. Deserialization runs in two phases, and the checksum folds
 * the identity, card, energy and action flag in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
  [Serializable]
  public class SRelic : SEntity, ISEntity, IJsonSerializeReceiver {
    /// <summary>
    /// Not serialized and left out of the checksum; it is rebound by the constructor, by Clone and
    /// by OnAfterJsonDeserialize1Self.
    /// </summary>
    [field:NonSerialized][OmitFromChecksum] private SGame   sgame;

    public override ISEntity ISEntity { get { return this; } }

    [SerializeToJson] private IID iid;
    public IID Iid { get { return iid; } private set { iid = value; } }
    public string Desc { get { return string.Format("{0} [{1}]", SCard.Name, Iid); } }

    public SGame SGame { get { return sgame; } }

    public int GetPlayerIdx(SGame sgame) { return SCard.GetPlayerIdx(sgame); }
    public int GetTeamIndex(SGame sgame) { return SCard.GetTeamIndex(sgame); }

    [SerializeToJson] private SCard scard;
    public bool  HasCard { get { return scard != null; } }
    public SCard SCard   { get { return scard; } }
    public GUID  CardGuid    { get { return SCard.CardGuid; } }
    public CardData  CardData { get { return SCard.CardData; } }
    public SAbilities Abilities { get { return SCard.Abilities; } }

    public bool HasEffectFlag(CardEffectFlagSet flags) { return ISEntityExtensions.HasEffectFlag(this, flags); }

    public int Lane { get { return -1; } }
    public ActionTarget.Type ActionTargetType {
      get {
        // A relic without a card, or with any card type other than Path, is targeted as a Power.
        if (scard == null || scard.CardData.type != CardType.Path) { return ActionTarget.Type.Power; }
        return ActionTarget.Type.Path;
      }
    }
    public ActionTarget BuildActionTarget() { return ActionTarget.BuildRelic(this); }

    public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { onAddOrRemoveAbilities(ref context); }

    [SerializeToJson] private int  energy;
    [SerializeToJson] private bool hasAction = true;

    public int  Energy    { get { return energy; }    set { energy = value; } }
    public bool HasAction { get { return hasAction; } }

    public HashSet<String> Tags        { get { return scard != null ? scard.Tags : null; } }
    public bool            ImplementsValuesStore { get { return scard != null; } }
    public SValueStore     ValueStoreImmutable   { get { return scard != null ? scard.ValueStore : default(SValueStore); } }
    public SValueStore     ValueStoreMutable     { get { return scard != null ? scard.ValueStoreMutable : default(SValueStore); } }

    public string Name          { get { return HasCard ? scard.CardData.name : "no card"; } }
    public string LocalizedName { get { return Localization.Get(SCard.Name); } }

    private static int fieldCount = Extensions.GetFieldCount(typeof(SRelic));

    /// <summary>
    /// Used by Clone, which fills every field directly so that no new IID is generated and no fresh
    /// registration happens.
    /// </summary>
    private SRelic() {}
    public SRelic(SGame sgame, SCard scard) {
      this.sgame = sgame;
      this.scard = scard;
      // A new relic gets a fresh IID and starts with the energy given in its card data before it
      // is registered with the game.
      Iid        = sgame.GenerateIID();
      energy     = scard.CardData.Energy;
      sgame.AddEntity(Iid, this);
      scard.RevealAll(sgame);
    }

    /// <summary>
    /// The copy keeps the same IID so it resolves to the same entity in the cloned game. It returns
    /// null if the card clone fails, and it registers the copy only when a game is given.
    /// </summary>
    public SRelic Clone(SGame sgame) {
      SCard scard = this.scard.Clone(sgame);
      if (!XDebug.Verify(scard != null)) { return null; }
      SRelic newInstance = new SRelic();
      newInstance.sgame     = sgame;
      newInstance.iid       = iid;
      newInstance.scard     = scard;
      newInstance.hasAction = hasAction;
      newInstance.energy    = energy;
      if (sgame != null) { sgame.AddEntityClone(iid, newInstance); }
      return newInstance;
    }

    public void Present(SGame sgame, Presentation presentation) {
      if (!XDebug.Verify(presentation.IsActive && SCard != null)) { return; }
      // capture variables
      IID                 iid        = Iid;
      int                 playerIndex= GetPlayerIdx(sgame);
      IID                 cardIid    = SCard.Iid;
      CardData            cardData   = SCard.CardData;
      int                 energy     = Energy;
      CardFlags           cardFlags  = SCard.Flags;
      SAbilities          abilities  = Abilities.Clone();
      // present
      presentation.Sequence(iid, 0f, () => {
        Player     player      = GameController.GetPlayer(playerIndex);
        PathCard   pathcard    = PathCard.Instantiate();
        bool       objectsValid= player != null && pathcard != null;
        if (XDebug.Verify(objectsValid)) {
          pathcard.Init(cardIid, cardData, playerIndex, cardFlags, true);
          pathcard.SetState(CardState.InPlay);
          pathcard.Setup(null);
          pathcard.SetActive(false);
          // Path cards attach to the player's path object and every other type to the power
          // object; both use the 2v2 tooltip target in four-player games.
          if (cardData.type == CardType.Path) {
            PathObject pathObject = player.Path;
            if (XDebug.Verify(pathObject != null)) {
              pathObject.Init(player, iid, pathcard,
                              SceneSingleton<GameController>.Instance.IsFourPlayer ? player.PathCardTooltipTarget2v2
                                                                                   : player.PathCardTooltipTarget);
              pathObject.UpdateEnergy(energy);
            }
          } else {
            PowerObject powerObject = player.Power;
            if (XDebug.Verify(powerObject != null)) {
              powerObject.Init(player, iid, pathcard,
                               SceneSingleton<GameController>.Instance.IsFourPlayer ? player.PathCardTooltipTarget2v2
                                                                                    : player.PathCardTooltipTarget);
              powerObject.UpdateEnergy(energy);
            }
          }
          pathcard.OverwriteAbilities(abilities);
        }
      });
    }

    public bool BeginPlayPhase(SGame sgame, bool isCurrentTurn) {
      if (isCurrentTurn) {
        // The action is restored only on the owner's turn; the opponent's turn fires only the
        // opponent trigger.
        hasAction = true;
        if (sgame.IsPresentation) {
          using (var presentation = new Presentation("Relic.BeginPlayPhase")) {
            IID  iid      = Iid;
            // The local copy keeps the lambda from reading a hasAction that changes before the
            // sequence plays.
            bool hasAction = this.hasAction;
            presentation.Sequence(iid, 0f, () => {
              var    mb = SceneSingleton<GameController>.Instance.GetObject<MonoBehaviour>(iid);
              if (XDebug.Verify(mb != null)) {
                var relicObject = mb as RelicObject;
                if (relicObject != null) { relicObject.UpdateHasAction(hasAction); }
              }
            });
          }
        }
        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
      } else {
        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));
      }
      // Expiry runs on both sides' turns, with a context covering both begin-phase triggers. The
      // return value reports whether any expired ability was removed.
      var activationContext = new SActivationContext(sgame, this, TriggerSet.BeginPlayPhases, this);
      return RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
  }

    public void EndPlayPhase(SGame sgame, bool wasCurrentTurn) {
      if (wasCurrentTurn) {
        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndPlayPhase, this));
        // The action is cleared after the EndPlayPhase trigger fires, so abilities triggered there
        // still see it as available.
        hasAction = false;
        // If we have any uses of a FreePowerActivation remaining, remove those activations
        long freeActivations = 0;
        // Unspent free activations do not carry past the end of the owner's play phase.
        ValueStoreImmutable.TryGetValue("FreePowerActivation", out freeActivations);
        if (freeActivations > 0) {
          ValueStoreMutable.Remove("FreePowerActivation");
        }
        if (sgame.IsPresentation) {
          using (var presentation = new Presentation("Relic.EndPlayPhase")) {
            IID  iid      = Iid;
            bool hasAction = this.hasAction;
            presentation.Sequence(iid, 0f, () => {
              var    mb = SceneSingleton<GameController>.Instance.GetObject<MonoBehaviour>(iid);
              if (XDebug.Verify(mb != null)) {
                var relicObject = mb as RelicObject;
                if (relicObject != null) { relicObject.UpdateHasAction(hasAction); }
              }
            });
          }
        }
      } else {
        SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this));
      }
      // The context covers both end-phase triggers so expiry is the same whichever side's turn is
      // ending.
      var activationContext = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase,
                                                                                 Trigger.EndOpponentPlayPhase),
                                                     this);
      RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn);
    }

    public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source) {
      AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
      // The change notification only goes out when the card reports that something was removed.
      if (!scard.RemoveExpiredAbilities(ref context, mask, source)) return false;
      OnAddOrRemoveAbilities(ref context);
      return true;
    }
    public bool RemoveExpiredAbilities(ref SActivationContext context, SCardAbility.Flags mask) {
      return RemoveExpiredAbilities(ref context, mask, NullSEntity.Instance);
    }

    /// <summary>
    /// Finds the first ability triggered by Activate and returns its clear-mana cost adjusted by
    /// the cached cost change, never below zero. For example, a base cost of 3 with a change of -5
    /// gives max(-2, 0) = 0, and unmodifiedCastingCost is 3. If that ability has no cost, or no
    /// ability is triggered by Activate, the result is 0.
    /// </summary>
    public int CastingCostClear(SGame sgame, out int unmodifiedCastingCost) {
      unmodifiedCastingCost = 0;
      int costChange = this.Abilities.GetCachedValue(this.CardData, CardEffect.EffectCache.ManaCastingCostClear);
      foreach (SCardAbility ability in this.Abilities.GetAbilities(this.CardData)) {
        if (ability.Data.triggerFlags.HasTrigger(Trigger.Activate)) {
          unmodifiedCastingCost = ability.GetManaCost(ManaType.Clear);
          if (!ability.HasCost) return 0;
          return XMath.Max(unmodifiedCastingCost + costChange, 0);
        }
      }
      return 0;
    }

    public bool CanActivateAnyAbilities(SGame sgame) {
      if (!sgame.IsPlayersTurn(this.GetPlayerIdx(sgame))) return false;
      SAbilities abilities = this.Abilities;
      foreach (SCardAbility ability in abilities.GetAbilities(this.CardData)) {
        if (ability.Data.triggerFlags.HasTrigger(Trigger.Activate) && this.CanActivateAbility(sgame, ability)) {
          return true;
        }
      }
      return false;
    }

    public bool HasUsedAbilityThisTurn(SGame sgame) {
      if (!sgame.IsPlayersTurn(this.GetPlayerIdx(sgame))) return false;
      SAbilities abilities = this.Abilities;
      foreach (SCardAbility ability in abilities.GetAbilities(this.CardData)) {
        if (ability.Data.triggerFlags.HasTrigger(Trigger.Activate)) {
          // Only abilities triggered by Activate count, and only when their usedOnTurn equals the
          // current turn number.
          if (ability.usedOnTurn == sgame.Turn) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Backed by the "FreePowerActivation" entry in the card's value store. The setter removes the
    /// entry for zero or negative values, so a missing entry and zero mean the same thing.
    /// </summary>
    public int FreeActivations {
      get {
        long freeActivations = 0;
        ValueStoreImmutable.TryGetValue("FreePowerActivation", out freeActivations);
        return (int)freeActivations;
      }
      set {
        if (value > 0)
          ValueStoreMutable.Set<long>("FreePowerActivation", value);
        else
          ValueStoreMutable.Remove("FreePowerActivation");
      }
    }

    /// <summary>
    /// Checks run cheapest first: the owner's turn, liveness, the Activate trigger, cost, the
    /// once-per-turn limit, graveyard targets and finally the activation condition. A condition
    /// that evaluates to 0 blocks activation.
    /// </summary>
    public bool CanActivateAbility(SGame sgame, SCardAbility ability) {
      if (!sgame.IsPlayersTurn(this.GetPlayerIdx(sgame))) return false;
      if (!ability.IsAlive) return false;
      if (!ability.IsTriggered(Trigger.Activate)) return false;
      // Any remaining free activation bypasses the cost check entirely.
      if (FreeActivations <= 0 && !CanPayAbilityCost(ability)) return false;
      if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn) return false;
      if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard) &&
          !ability.HasGraveyardTargets(sgame, this, Trigger.Activate)) return false;
      if (ability.Data.activationConditionEval != null) {
        SActivationContext activationContext = new SActivationContext(sgame, this);
        if (ability.Data.activationConditionEval.Evaluate(ref activationContext) == 0L)
          return false;
      }
      return true;
    }

    public bool IsTriggeredOnTarget(SGame sgame, ISEntity target, Trigger trigger) { return scard.IsTriggeredOnTarget(sgame, target, trigger); }

    public bool CanPayAbilityCost(SCardAbility ability) {
      if (ability.Cost == null) { return true; }
      // With a free activation available, the energy, action and player checks are all skipped.
      if (FreeActivations <= 0) {
        if (ability.Cost.costEnergy > Energy) { return false; }
        if (ability.Cost.costAction && !HasAction) { return false; }
        var splayer = sgame.GetPlayer(GetPlayerIdx(sgame));
        if (!XDebug.Verify(splayer != null)) { return false; }
        if (!splayer.CanPayAbilityCost(this, ability)) { return false; }
      }
      return true;
    }

    /// <summary>
    /// Rechecks payability before spending anything, so a failed payment leaves energy and the
    /// action flag unchanged.
    /// </summary>
    public bool PayAbilityCost(ref SActivationContext context, SCardAbility ability, Presentation presentation) {
      if (ability.Cost == null) {
        return true;
      } else if (!CanPayAbilityCost(ability)) {
        return false;
      }
      int freeActivations = FreeActivations;
      if (freeActivations > 0) {
        // A free activation is spent in place of the whole cost; energy, the action flag and the
        // player's resources stay untouched.
        FreeActivations = freeActivations - 1;
      } else {
        SPlayer splayer = sgame.GetPlayer(GetPlayerIdx(sgame));
        if (!XDebug.Verify(splayer != null)) { return false; }
        if (!XDebug.Verify(splayer.PayAbilityCost(sgame, this, ability, ref context))) { return false; }
        if (ability.Cost.costAction) { hasAction = false; }
        // The relic's energy and action flag change only after the player's payment succeeds; for
        // example, 5 energy with costEnergy 2 leaves 3.
        energy -= ability.Cost.costEnergy;
      }
      if (presentation.IsActive) {
        bool hasAction  = HasAction;
        int  energy     = Energy;
        // Runs on the property channel with a 0.2 s duration and copies the new energy and action
        // flag to the scene's relic object.
        presentation.Sequence(Iid, PresentationChannel.Property, 0f, 0.2f, () => {
          RelicObject relicObject = SceneSingleton<GameController>.Instance.GetObject<RelicObject>(Iid);
          if (XDebug.Verify(relicObject != null)) {
            relicObject.UpdateEnergy(energy);
            relicObject.UpdateHasAction(hasAction);
            relicObject.UpdateFreeActivations(freeActivations);
          }
        });
      }
      return true;
    }

    public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context) {
      // Both add and remove notify only when the card's ability set reports a change.
      if (scard.abilities.AddAbility(CardData, ability, ref context)) {
        OnAddOrRemoveAbilities(ref context);
        return true;
      }
      return false;
    }

    public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid) {
      AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context)) {
        OnAddOrRemoveAbilities(ref context);
        return true;
      }
      return false;
    }

    public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids) {
      AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context)) {
        onAddOrRemoveAbilities(ref context);
      }
    }
    public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids) {
      AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context)) {
        onAddOrRemoveAbilities(ref context);
      }
    }

    public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids) {
      AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
      // The copied context names this relic as the actor before the sourced abilities are removed.
      context.ActivationContext.sactor  = this;
      if (scard.abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context)) {
        onAddOrRemoveAbilities(ref context);
      }
    }

    public void UpdateConditionalAbilities(ref SActivationContext activationContext) {
      var context = new AddOrRemoveAbilityContext(ref activationContext, this);
      if (scard.abilities.UpdateConditionalAbilities(this, ref context)) {
        onAddOrRemoveAbilities(ref context);
      }
    }

    /// <summary>
    /// The abilities are cloned so the view receives a snapshot. TryGetObject lets the update be
    /// skipped when no relic object exists. The abilities-changed scheduling runs whether or not
    /// presentation is active.
    /// </summary>
    private void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) {
      if (context.ActivationContext.sgame.IsPresentation) {
        using (var presentation = new Presentation("Player.OnAddOrRemoveAbilities")) {
          var iid = Iid;
          var abilities = Abilities.Clone();
          presentation.Sequence(Iid, PresentationChannel.Property, 0f, () => {
            var relicObject = SceneSingleton<GameController>.Instance.TryGetObject<RelicObject>(iid);
            if (relicObject != null) {
              relicObject.OverwriteAbilities(abilities);
            }
          });
        }
      }
      SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
    }

    public SCardAbility[] GetAbilities() { return Abilities.GetAbilities(CardData); }

    /// <summary>
    /// Lazily yields only abilities triggered on the context's targets; the ability array is
    /// fetched on the first enumeration.
    /// </summary>
    public IEnumerable<SCardAbility> GetAbilitiesTriggeredOnTargets(SActivationContext context) {
      var abilities = GetAbilities();
      foreach (var ability in abilities) {
        if (ability.IsTriggeredOnTarget(context)) { yield return ability; }
      }
    }

    #region IJsonSerializeReceiver

    public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }
    public void OnAfterJsonDeserialize(Json.OptionFlags flags) { }

    /// <summary>
    /// The first deserialization phase checks that the IID is not already registered, that the
    /// controller matches the given player and that a card is present. It then restores the card,
    /// with every player's revealed flags, before binding the game and restoring the entity. On any
    /// failure it returns false and the relic stays unregistered.
    /// </summary>
    public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer) {
      if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Game state deserialization relic Iid duplication")) { return false; }
      if (!XDebug.Verify(GetPlayerIdx(sgame) == splayer.Index, "Game state deserialization relic controller mismatch")) { return false; }
      if (!XDebug.Verify(scard != null, "Game state deserialization relic null scard")) { return false; }
      if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags)) { return false; }
      this.sgame = sgame;
      sgame.RestoreEntity(Iid, this);
      return true;
    }

    public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer) {
      if (!scard.OnAfterJsonDeserialize2Post(sgame, this)) { return false; }
      return true;
    }

    #endregion

    #region IChecksummable

    /// <summary>
    /// The order of the fields folded in here must stay in step with Print. IgnoreIid leaves the
    /// IID out so that otherwise identical states can match.
    /// </summary>
    public uint Checksum(uint cur, ChecksumFlags checksumFlags) {
      uint crc = cur;
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) { crc = CRC32.Add((uint)Iid, crc); }
      crc = scard.Checksum(crc, checksumFlags);
      crc = CRC32.Add((uint)energy,                   crc);
      crc = CRC32.Add(hasAction ? 1 : 0,     crc);
      return crc;
    }

    /// <summary>
    /// Folds the same relic fields in the same order as Checksum and writes each value next to the
    /// running CRC in hex.
    /// </summary>
    public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags) {
      uint crc = cur;
      if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) { crc = CRC32.Add((uint)Iid, crc); }
      crc = scard.Print(strb, crc, checksumFlags);
      strb.AppendFormat("energy: {0} [{1:x}]\n",    energy,    crc = CRC32.Add((uint)energy, crc));
      strb.AppendFormat("hasAction: {0} [{1:x}]\n", hasAction, crc = CRC32.Add(hasAction ? 1 : 0, crc));
      return crc;
    }

    #endregion

    public override String ToString() {
      String cardName = "UnknownRelic";
      if (scard != null) { cardName = scard.Name; }
      return String.Format("SRelic({0}[{1}])@{2}", cardName, SCard.CardGuid, iid);
    }
  }
}
