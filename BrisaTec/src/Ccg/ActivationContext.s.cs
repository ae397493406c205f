/*
 * Carries what an ability activation needs: the game, the acting entity, the current and original
 * targets, triggers, source and destination lanes, a relation and an optional string-keyed value
 * store. The many constructor overloads fill these fields from partial input. Where lanes are not
 * given, they are taken from the actor and target. Where the relation is not given, it comes from
 * SGame.GetRelation, is set to Owner, or stays Invalid. The copy constructor builds fresh
 * ACTargets and a fresh value store from the source, so a derived context gets its own target
 * objects and store.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg {

  using System;
  using System.Collections.Generic;




  public struct SActivationContext {
    public SGame       sgame;
    public Relation    relation;
    public ISEntity    sactor;
    public ACTargets   targets;
    public ACTargets   originalTargets;
    public TriggerSet  triggers;
    public int         srcLane; // lane ability is on
    public int         dstLane; // if targeting a lane, lane targeted
    public int         originalLane;    // original lane intended - can be different from sdstlane if something places curses on a different lane
    public int         originalSrcLane; // original lane the ability is being cast from. same as srcLane unless something is messing with lanes, like sprawl of suppression
    public SCardAbility Ability;

    /// <summary>
    /// Null until a constructor supplies one or GetOrCreateValueStore creates it. TryGetValue
    /// treats a null store as holding nothing.
    /// </summary>
    public IDictionary<string, object> ValueStore { get; set; }

    /// <summary>
    /// Creates the store lazily. Because this is a struct, the new store is kept only on the
    /// variable the call was made on, and a copy taken earlier still has a null store.
    /// </summary>
    public IDictionary<string, object> GetOrCreateValueStore() {
      if (this.ValueStore == null) {
        this.ValueStore = EvalValueStore.Create();
      }

      return this.ValueStore;
    }

    /// <summary>
    /// Returns false both when the key is absent and when the stored object is not a T. For
    /// example, a boxed int stored under a key and read as long returns false with value 0.
    /// </summary>
    public bool TryGetValue<T>(string key, out T value)   {
      object valueAsObject;
      if (this.ValueStore != null && this.ValueStore.TryGetValue(key, out valueAsObject) && valueAsObject is T) {
        value = (T)valueAsObject;
        return true;
      }

      value = default(T);
      return false;
    }

    public ISEntity STarget => this.targets.Target;
    /// <summary>
    /// Null when there is no actor. Otherwise the actor's player index is mapped to a team index,
    /// and then to the team.
    /// </summary>
    public STeam Team => XDebug.Verify(this.sactor != null) ? this.sgame.GetTeam(this.sgame.GetTeamIndex(this.sactor.GetPlayerIdx(this.sgame))) : null;

    public SActivationContext(SActivationContext other) {
      this.sgame           = other.sgame;
      this.relation        = other.relation;
      this.sactor          = other.sactor;
      this.targets         = new ACTargets(other.targets);
      this.originalTargets = new ACTargets(other.originalTargets);
      this.triggers        = other.triggers;
      this.srcLane         = other.srcLane;
      this.dstLane         = other.dstLane;
      this.originalLane    = other.originalLane;
      this.originalSrcLane = other.originalSrcLane;
      this.Ability         = other.Ability;
      // The store is rebuilt through EvalValueStore.Create from the source's store instead of
      // reusing the reference, and a null store stays null.
      this.ValueStore      = other.ValueStore != null ? EvalValueStore.Create(other.ValueStore) : null;
    }

    /// <summary>
    /// Replaces the store built by the copy constructor with the one passed in, used as given.
    /// </summary>
    public SActivationContext(SActivationContext other, IDictionary<string, object> valueStore) : this(other) { this.ValueStore = valueStore; }

    public SActivationContext(SActivationContext other, TriggerSet triggers) : this(other) { this.triggers = triggers; }

    /// <summary>
    /// Main constructor. Relation starts as Invalid and Ability as null, and the overloads that
    /// chain here set relation afterwards.
    /// </summary>
    public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ACTargets stargets, ACTargets originalTargets, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null) {
      this.sgame           = sgame;
      this.relation        = Relation.Invalid;
      this.sactor          = sactor;
      this.triggers        = triggers;
      this.targets         = stargets;
      this.originalTargets = originalTargets;
      this.srcLane         = srcLane;
      this.dstLane         = dstLane;
      this.originalLane    = originalLane;
      this.originalSrcLane = originalSrcLane;
      this.Ability         = null;
      this.ValueStore      = valueStore;
    }

    public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, ACTargets originalTargets, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, new ACTargets(starget), originalTargets, srcLane, dstLane, originalSrcLane, originalLane, valueStore) { }

    /// <summary>
    /// Single-target form without originals: originalTargets is None and both original lanes are
    /// -1.
    /// </summary>
    public SActivationContext(SGame                   sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, int srcLane, int dstLane, IDictionary<string, object> valueStore = null) {
      this.sgame           = sgame;
      this.relation        = Relation.Invalid;
      this.sactor          = sactor;
      this.triggers        = triggers;
      this.targets         = new ACTargets(starget);
      this.originalTargets = ACTargets.None;
      this.srcLane         = srcLane;
      this.dstLane         = dstLane;
      this.originalSrcLane = -1;
      this.originalLane    = -1;
      this.Ability         = null;
      this.ValueStore      = valueStore;
    }

    /// <summary>
    /// Multi-target form that treats the given targets and lanes as their own originals.
    /// </summary>
    public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, IEnumerable<ISEntity> stargets, int srcLane, int dstLane, IDictionary<string, object> valueStore = null) {
      this.sgame           = sgame;
      this.relation        = Relation.Invalid;
      this.sactor          = sactor;
      this.triggers        = triggers;
      this.targets         = new ACTargets(stargets);
      this.originalTargets = this.targets;
      this.srcLane         = srcLane;
      this.dstLane         = dstLane;
      this.originalSrcLane = srcLane;
      this.originalLane    = dstLane;
      this.Ability         = null;
      this.ValueStore      = valueStore;
    }

    /// <summary>
    /// No target and no triggers, with both lanes -1 and relation left Invalid.
    /// </summary>
    public SActivationContext(SGame sgame, ISEntity sactor, IDictionary<string, object> valueStore = null) : this(sgame, sactor, TriggerSet.None, NullSEntity.Instance, -1, -1, valueStore) { }
    /// <summary>
    /// The actor acts on itself: the target is NullSEntity, srcLane comes from the actor, dstLane
    /// is 0 and relation is Owner.
    /// </summary>
    public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, NullSEntity.Instance, sactor.Lane, 0, valueStore) { relation = Relation.Owner; }

    /// <summary>
    /// Lanes come from the actor and target, and relation from sgame.GetRelation, so both sactor
    /// and starget must be non-null here and in the next overload.
    /// </summary>
    public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, ACTargets originalTarget, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, starget, originalTarget, sactor.Lane, starget.Lane, originalSrcLane, originalLane, valueStore) { relation = sgame.GetRelation(sactor, starget); }
    public SActivationContext(SGame                   sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, starget, ACTargets.None, sactor.Lane, starget.Lane, -1, -1, valueStore) { relation = sgame.GetRelation(sactor, starget); }
    public SActivationContext(SGame                   sgame, ISEntity sactor, Relation                                       relation, TriggerSet triggers, IEnumerable<ISEntity> stargets, int srcLane, int dstLane, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, stargets, srcLane, dstLane, valueStore) { this.relation = relation; }
    public SActivationContext(SGame                   sgame, ISEntity sactor, Relation                                       relation, TriggerSet triggers, ISEntity starget, int srcLane, int dstLane, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, starget, srcLane, dstLane, valueStore) { this.relation = relation; }
    public SActivationContext(SGame                   sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, int     targetLane, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, starget, sactor.Lane, targetLane, valueStore) { relation = sgame.GetRelation(sactor, starget); }
    /// <summary>
    /// dstLane is the first target's lane, so stargets needs at least one element. Relation stays
    /// Invalid.
    /// </summary>
    public SActivationContext(SGame                   sgame, ISEntity sactor, TriggerSet triggers, ISEntity[] stargets, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, stargets, sactor.Lane, stargets[0].Lane, valueStore) { }
    public SActivationContext(SGame                   sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, Relation relation, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, starget, sactor.Lane, starget.Lane, valueStore) { this.relation = relation; }

    public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, ACTargets originalTargets, Relation relation, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, starget, originalTargets, srcLane, dstLane, originalSrcLane, originalLane, valueStore) { this.relation = relation; }
    public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, int     srcLane, int     dstLane, IDictionary<string, object> valueStore = null) : this(sgame, sactor, triggers, NullSEntity.Instance, srcLane, dstLane, valueStore) { relation = Relation.Owner; }

    /// <summary>
    /// Returns -1 for a null player.
    /// </summary>
    static int SafeSPlayerIndex(SPlayer splayer) => splayer?.Index ?? -1;
    /// <summary>
    /// Null when the actor reports a negative player index, such as -1; otherwise the player at
    /// that index.
    /// </summary>
    public SPlayer ActingPlayer {
      get {
        int playerIdx = this.sactor.GetPlayerIdx(this.sgame);
        return playerIdx >= 0 ? this.sgame.GetPlayer(playerIdx) : null;
      }
    }

    public int TargetCount        => this.targets.Count;
    public bool IsSingularTarget  => this.targets.IsSingularTarget;

    public IEnumerable<ISEntity> GetTargets() {
      return this.targets.GetTargets();
    }

    public IEnumerable<ISEntity> GetOriginalTargets() {
      return this.originalTargets.GetTargets();
    }

    /// <summary>
    /// The replace and copy helpers act on the current targets only, and no code here writes to
    /// originalTargets.
    /// </summary>
    public void ReplaceTarget(ISEntity value) {
      this.targets.ReplaceTarget(value);
    }

    public List<ISEntity> CopyTargets(int count) {
      return this.targets.CopyTargets(count);
    }

    public void ReplaceTargets(List<ISEntity> replacementTargets) {
      this.targets.ReplaceTargets(replacementTargets);
    }
  }

}
