/*
 * Identifies the target of a game action as a small value: instance id, player index, entity kind
 * and an index. This lets targets be stored, serialized, compared and hashed without keeping
 * object references. Factory methods build a target from either the S-prefixed simulation objects
 * or the other entity classes. GetName resolves the value against an SGame to produce readable log
 * text. BuildActionTargets and the extension methods turn collections of entities into arrays, and
 * GetNames joins the names of the targets.
 */
namespace BrisaTec.Ccg {
  using BrisaTec.Util;

  using System;
  using System.Collections.Generic;




  [Serializable]
  [Readable]
  public struct ActionTarget: IEquatable<ActionTarget> {
    public enum Type {
      None,
      Card,
      LibraryCard,
      Creature,
      LaneEnchantment,
      Lane,
      Player,
      PlayerModifier,
      PlayerModifierSlot,
      Library,
      Graveyard,
      Brand,
      Path,
      Power,

      UntypedSource,
    }

    public IID iid;

    [SerializeToJson]
    private int playerIdx; // was potIdx, but now maps to playerIdx for all entity types
    /// <summary>
    /// PlayerIdx and TeamIdx both return this same stored field, so TeamIdx yields whatever player
    /// index the factory stored.
    /// </summary>
    public int PlayerIdx => this.playerIdx;
    public int TeamIdx => this.playerIdx;
    public Type type;
    /// <summary>
    /// Its meaning depends on type. For Creature, LaneEnchantment and Lane it is the lane. For
    /// modifiers, slots and brands it is the slot. For LibraryCard it is the low 32 bits of the
    /// card GUID. It is -1 or 0 when unused.
    /// </summary>
    public int index; // index into array, most significantly a lane

    /// <summary>
    /// Sentinel value with IID.Invalid, player -1 and index 0. BuildActionTargets returns it when
    /// given no usable entities.
    /// </summary>
    public static ActionTarget None = new ActionTarget(IID.Invalid, -1, Type.None, 0);

    public static ActionTarget BuildCard(SCard scard) { return new ActionTarget(scard.Iid, scard.owner, Type.Card, -1); }
    /// <summary>
    /// index holds the low dword of the GUID cast to int, so it can be negative. GetName ignores it
    /// and finds the card by iid instead.
    /// </summary>
    public static ActionTarget BuildLibraryCard(IID iid, int playerIdx, GUID guid) { return new ActionTarget(iid, playerIdx, Type.LibraryCard, (int) BitMath.GetLowDword(guid.value)); }
    /// <summary>
    /// Creature targets store the lane in index, and GetName later finds the creature by that lane
    /// rather than by iid.
    /// </summary>
    public static ActionTarget BuildCreature(SCreature screature) { return new ActionTarget(screature.Iid, screature.GetPlayerIdx(screature.SGame), Type.Creature, screature.lane); }
    public static ActionTarget BuildLaneEnchantment(SLaneEnchantment enchantment) { return new ActionTarget(enchantment.Iid, enchantment.GetPlayerIdx(enchantment.SGame), Type.LaneEnchantment, enchantment.lane); }
    public static ActionTarget BuildLane(int laneTeam, int laneIdx) { return new ActionTarget(IID.Invalid, laneTeam, Type.Lane, laneIdx); }
    public static ActionTarget BuildPlayer(SPlayer splayer, int laneIdx = -1) { return new ActionTarget(splayer.Iid, splayer.Index, Type.Player, laneIdx); }
    public static ActionTarget BuildPlayerModifier(SPlayerModifier playerModifier) { return new ActionTarget(playerModifier.Iid, playerModifier.GetPlayerIdx(playerModifier.SGame), Type.PlayerModifier, playerModifier.SlotIndex); }
    public static ActionTarget BuildBrand(SPlayerModifier playerModifier) { return new ActionTarget(playerModifier.Iid, playerModifier.GetPlayerIdx(playerModifier.SGame), Type.Brand, playerModifier.SlotIndex); }
    public static ActionTarget BuildPlayerModifierSlot(SGame sgame, SPlayerModifierSlot slot) { return new ActionTarget(slot.Iid, slot.GetPlayerIdx(sgame), Type.PlayerModifierSlot, slot.SlotIndex); }
    /// <summary>
    /// A relic whose card type is Path becomes Type.Path; any other card type becomes Type.Power.
    /// </summary>
    public static ActionTarget BuildRelic(SRelic relic) { return new ActionTarget(relic.Iid, relic.GetPlayerIdx(relic.SGame), relic.CardData.type == CardType.Path ? Type.Path : Type.Power, -1); }
    public static ActionTarget BuildGraveyard(SGame sgame, SGraveyard graveyard) { return new ActionTarget(graveyard.Iid, graveyard.GetPlayerIdx(sgame), Type.Graveyard, -1); }
    public static ActionTarget BuildLibrary(SGame sgame, SLibrary library) { return new ActionTarget(library.Iid, library.GetPlayerIdx(sgame), Type.Library, -1); }
    public static ActionTarget BuildUntypedSource(IID iid, int playerIdx) { return new ActionTarget(iid, playerIdx, Type.UntypedSource, 0); }

    /// <summary>
    /// These overloads take entity objects that expose PlayerIdx and lane directly, so no SGame is
    /// needed to build them.
    /// </summary>
    public static ActionTarget BuildCard(BaseCard card) { return new ActionTarget(card.Iid, card.PlayerIdx, Type.Card, -1); }
    public static ActionTarget BuildCreature(Creature creature) { return new ActionTarget(creature.Iid, creature.PlayerIdx, Type.Creature, creature.Lane); }
    public static ActionTarget BuildLaneEnchantment(LaneEnchantment enchantment) { return new ActionTarget(enchantment.Iid, enchantment.PlayerIdx, Type.LaneEnchantment, enchantment.Lane); }
    public static ActionTarget BuildPlayer(Player player, int laneIdx = -1) { return new ActionTarget(player.Iid, player.Index, Type.Player, laneIdx); }
    public static ActionTarget BuildPlayerModifier(PlayerModifier playerModifier) { return new ActionTarget(playerModifier.Iid, playerModifier.PlayerIdx, Type.PlayerModifier, playerModifier.Index); }
    public static ActionTarget BuildBrand(PlayerModifier brand) { return new ActionTarget(brand.Iid, brand.PlayerIdx, Type.Brand, brand.Index); }
    public static ActionTarget BuildPlayerModifierSlot(PlayerModifierSlot slot) { return new ActionTarget(slot.Iid, slot.PlayerIdx, Type.PlayerModifierSlot, slot.SlotIndex); }
    /// <summary>
    /// The relic object supplies its own target type instead of this method checking the card type.
    /// </summary>
    public static ActionTarget BuildRelic(RelicObject relic) { return new ActionTarget(relic.Iid, relic.PlayerIdx, relic.ActionTargetType, -1); }
    public static ActionTarget BuildGraveyard(Graveyard graveyard) { return new ActionTarget(graveyard.Iid, graveyard.PlayerIdx, Type.Graveyard, -1); }
    public static ActionTarget BuildLibrary(Library library) { return new ActionTarget(library.Iid, library.PlayerIdx, Type.Library, -1); }

    /// <summary>
    /// Private, so every value is built through a factory method or is the None sentinel.
    /// </summary>
    private ActionTarget(IID _iid, int _playerIdx, Type _type, int _index) {
      this.iid = _iid;
      this.playerIdx = _playerIdx;
      this.type = _type;
      this.index = _index;
    }

    /// <summary>
    /// Resolves the target in sgame for log text. A missing card, creature, enchantment or player
    /// returns a "missing ..." or "invalid ..." string instead of throwing. An unhandled type logs
    /// an error and returns null.
    /// </summary>
    public String GetName(SGame sgame) {
      switch (this.type) {
        case Type.None: {
          return "none";
        }

        case Type.Card: {
          // Card targets are looked up by iid among the owning player's cards.
          SCard scard = sgame.GetPlayer(this.playerIdx).GetCardFromIid(sgame, this.iid);
          if (scard == null) {
            return string.Format("missing card in hand [player:{0} IID:{1}]", this.playerIdx, this.iid);
          }

          return string.Format("{0} [IID:{1}]", scard.Name, scard.Iid);
        }

        case Type.LibraryCard: {
          SPlayer  splayer = sgame.GetPlayer(this.playerIdx);
          IID      cardiid = this.iid;
          // Linear search of the player's library by iid. A card no longer in the library gives -1
          // and the invalid message.
          int      index   = splayer.library.FindIndex((ii) => {return ii.iid == cardiid;});
          if (index < 0) {
            return string.Format("invalid library card IID: {0} [player:{1} IID:{2}]", this.iid, this.playerIdx, this.iid);
          }

          SLibCard slibCard = splayer.library[index];
          return string.Format("{0} [{1}] index: {2}", slibCard.Data.name, slibCard.Guid, index);
        }

        case Type.Creature: {
          // The creature is found by the stored lane, so if a different creature now occupies that
          // lane, its name is returned even though its iid differs.
          SCreature screature = sgame.GetPlayer(this.playerIdx).Team.GetCreatureFromLane(this.index);
          if (screature == null) {
            return string.Format("missing creature in lane [player:{0} lane:{1} IID:{2}]", this.playerIdx, this.index, this.iid);
          }

          return string.Format("{0} [IID:{1}]", screature.Name, screature.Iid);
        }

        case Type.LaneEnchantment: {
          SLaneEnchantment enchantment = sgame.GetPlayer(this.playerIdx).Team.GetEnchantmentFromLane(this.index);
          if (enchantment == null) {
            return string.Format("missing lane enchantment in lane [player:{0} lane:{1} IID:{2}]", this.playerIdx, this.index, this.iid);
          }

          return string.Format("{0} [IID:{1}]", enchantment.Name, enchantment.Iid);
        }

        case Type.Lane: {
          return string.Format("lane {0}", this.index);
        }

        case Type.Player: {
          SPlayer splayer = sgame.GetPlayer(this.playerIdx);
          if (splayer == null) {
            return string.Format("missing player [player:{0} IID:{1}]", this.playerIdx, this.iid);
          }

          return string.Format("{0} [IID:{1}]", splayer.Name, splayer.Iid);
        }

        // The kinds from here on are formatted only from the stored fields and do not consult
        // sgame.
        case Type.PlayerModifier: {
          return string.Format("Player[{0}.Modifier[{1}] IID:{2}", this.playerIdx, this.index, this.iid);
        }

        case Type.PlayerModifierSlot: {
          return string.Format("Player[{0}.ModifierSlot[{1}] IID:{2}", this.playerIdx, this.index, this.iid);
        }

        case Type.Brand: {
          return string.Format("Player[{0}.Brand[{1}] IID:{2}", this.playerIdx, this.index, this.iid);
        }

        case Type.Path: {
          return string.Format("Player[{0}.Path IID:{1}", this.playerIdx, this.iid);
        }

        case Type.Power: {
          return string.Format("Player[{0}.Power IID:{1}", this.playerIdx, this.iid);
        }

        case Type.Library: {
          return string.Format("Player[{0}.Library IID:{1}", this.playerIdx, this.iid);
        }

        case Type.Graveyard: {
          return string.Format("Player[{0}.Graveyard IID:{1}", this.playerIdx, this.iid);
        }

        case Type.UntypedSource: {
          return string.Format("Player[{0}.UntypedSource IID:{1}", this.playerIdx, this.iid);
        }

        default: {
          XDebug.LogError("Unhandled ActionTarget.Type");
          return null;
        }
      }
    }

    public override bool Equals(object obj) { return obj is ActionTarget && this.Equals((ActionTarget)obj); }

    /// <summary>
    /// All four fields must match. For example, the same creature built while in lane 0 and again
    /// while in lane 2 gives two unequal targets.
    /// </summary>
    public bool Equals(ActionTarget actionTarget) { return this.iid == actionTarget.iid && this.playerIdx == actionTarget.playerIdx && this.type == actionTarget.type && this.index == actionTarget.index; }
    public static bool operator ==(ActionTarget at1, ActionTarget at2) { return at1.Equals(at2); }
    public static bool operator !=(ActionTarget at1, ActionTarget at2) { return !(at1 == at2); }

    /// <summary>
    /// Folds iid, playerIdx, type and index in that order, the same fields that Equals compares.
    /// </summary>
    public override int GetHashCode() { return Algorithm.HashCombine(Algorithm.HashCombine(Algorithm.HashCombine(this.iid.GetHashCode(), this.playerIdx), this.type.GetHashCode()), this.index); }
    public override string ToString() { return string.Format("ActionTarget(iid:{0}, type:{1}, potidx: {2}, idx: {3})", this.iid, this.type, this.playerIdx, this.index); }


    /// <summary>
    /// Counts non-null entities first so the array is sized exactly, then fills it in a second pass
    /// over the same enumerable. For example, [a, null, b] gives two targets. Null, empty or
    /// all-null input gives a one-element array holding None, never an empty array.
    /// </summary>
    public static ActionTarget[] BuildActionTargets(IEnumerable<IEntity> entities) {
      int numActionTargets = 0;
      if (entities != null) {
        foreach (var entity in entities) {
          if (entity != null) {
            ++numActionTargets;
          }
        }
      }

      if (numActionTargets == 0) {
        return new [] {None};
      }

      var actionTargets = new ActionTarget[numActionTargets];
      int ii            = 0;
      foreach (var entity in entities) {
        if (entity != null) {
          actionTargets[ii++] = entity.BuildActionTarget();
        }
      }

      return actionTargets;
    }
  }

  internal static class ActionTargetsExtensions {
    /// <summary>
    /// Joins each target's GetName with ", ". A null name from an unhandled type appears as an
    /// empty entry.
    /// </summary>
    public static string GetNames(this IEnumerable<ActionTarget> targets, SGame sgame) {
      var names = new List<string>();
      foreach (var t in targets) {
        names.Add(t.GetName(sgame));
      }

      return string.Join(", ", names.ToArray());
    }

    /// <summary>
    /// Unlike the static BuildActionTargets, this keeps a one-to-one mapping with no null skipping,
    /// and an empty input gives an empty array rather than None.
    /// </summary>
    public static ActionTarget[] BuildActionTargets(this ISEntity[] entities) {
      var actionTargets = new ActionTarget[entities.Length];

      for (int ii = 0; ii < entities.Length; ++ii) {
        actionTargets[ii] = entities[ii].BuildActionTarget();
      }

      return actionTargets;
    }

    public static ActionTarget[] BuildActionTargets(this IEntity[] entities) {
      var actionTargets = new ActionTarget[entities.Length];

      for (int ii = 0; ii < entities.Length; ++ii) {
        actionTargets[ii] = entities[ii].BuildActionTarget();
      }

      return actionTargets;
    }
  }
}
