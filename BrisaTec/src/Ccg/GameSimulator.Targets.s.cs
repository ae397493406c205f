/*
 * Turns ActionTarget descriptors into live simulation objects: cards in hand or graveyard, library
 * cards, creatures, lane enchantments, players, lanes, player modifiers, brands and whole player
 * zones. Each resolver checks the target's type tag first. Most resolvers also check the index or
 * iid and return null on a mismatch, so a stale target yields nothing rather than the wrong
 * object. GetEntityFromActionTarget switches on the type tag, finds the player for most types
 * through GetTargetController, and hands off to the matching helper. GetEntitiesFromActionTargets
 * maps a sequence of targets through that switch.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using BrisaTec.Util;

using UnityDebug = UnityEngine.Debug;


namespace BrisaTec.Ccg {
  public partial class GameSimulator {
    /// <summary>
    /// Tries the stored hand index first, then scans the hand by iid, then the graveyard. For
    /// example, if the card was at index 2 and an earlier card left the hand so it moved to index
    /// 1, the index check fails and the hand scan still finds it. The required flag only controls
    /// logging; failures always return null.
    /// </summary>
    public static SCard GetTargetCard(SPlayer owner, ActionTarget target, bool required = true) {
      // Rejects targets of any other type, and cards belonging to a different player than the one
      // passed in.
      if (target.type != ActionTarget.Type.Card || owner.Index != target.PlayerIdx) {
        if (required) { XDebug.Log("target type was not card or owner mismatch"); }
        return null;
      }

      // 首先尝试直接通过序号获取
      if (target.index >= 0 && target.index < owner.HandCount) {
        if (owner.hand[target.index].iid == target.iid) {
          return owner.hand[target.index];
        }
      }

      // 没拿到的话，再暴力寻找
      foreach (var c in owner.hand) {
        if (c.Iid == target.iid) { return c; }
      }

      // The graveyard is searched after the hand, so a card that has already gone from hand to
      // graveyard still resolves.
      foreach (var c in owner.Graveyard.Cards) {
        if (c.Iid == target.iid) { return c; }
      }

      if (required) {
        XDebug.Log("Failed to find scard with iid: {0} in player {1}'s hand", target.iid, target.PlayerIdx);
      }

      return null;
    }

    /// <summary>
    /// 通过iid找到牌库牌
    /// </summary>
    public static SLibCardEntity GetTargetLibraryCard(SPlayer owner, ActionTarget target, bool required = true) {
      if (target.type != ActionTarget.Type.LibraryCard || owner.Index != target.PlayerIdx) {
        if (required) {
          XDebug.Log("target type was not card or owner mismatch");
        }
        return null;
      }

      // Lookup is by iid alone. An invalid iid skips the search, and target.index appears only in
      // the failure log.
      if (target.iid != IID.Invalid) {
        var index = owner.library.FindIndex(ii => ii.iid == target.iid);
        if (index >= 0) {
          return owner.library.GetLibCardEntity(index);
        }
      }

      if (required) {
        XDebug.Log("Failed to find library card at index: {0} in player {1} with partial guid: {2}",
          target.index, target.PlayerIdx, target.iid.value);
      }

      return null;
    }

    /// <summary>
    /// 通过index找到生物，并判断是否选中正确
    /// </summary>
    public static SCreature GetTargetCreature(SPlayer owner, ActionTarget target) {
      // This overload checks the lane slot on the owner's team, the iid and whether the owner can
      // control the creature. It does not compare target.PlayerIdx with the owner.
      if (target.type != ActionTarget.Type.Creature) {
        return null;
      }

      var steam = owner.Team;
      if (steam == null) { return null; }

      var t = steam.GetCreatureFromLane(target.index);
      if (!SCreature.IsValid(t) || t.Iid != target.iid) {
        return null;
      }

      if (!t.CanBeControlledBy(owner.SGame, owner.Index)) {
        return null;
      }

      return t;
    }

    /// <summary>
    /// Unlike the owner overload, this looks the creature up by iid across the game. It ignores the
    /// lane index and who controls the creature.
    /// </summary>
    public static SCreature GetTargetCreature(SGame sgame, ActionTarget target) {
      if (target.type != ActionTarget.Type.Creature) {
        return null;
      }

      var t = sgame.GetEntity<SCreature>(target.iid);
      if (t == null || !SCreature.IsValid(t)) {
        return null;
      }

      return t;
    }

    public static SLaneEnchantment GetTargetLaneEnchantment(SGame sgame, ActionTarget target) {
      if (target.type != ActionTarget.Type.LaneEnchantment) {
        return null;
      }

      // The enchantment's lane is read from the team of the player named by PlayerIdx. The iid
      // must also match the lane's occupant.
      var owner = GetTargetController(sgame, target);
      if (owner == null) { return null; }

      var team = owner.Team;
      if (team == null) { return null; }

      var ench = team.GetEnchantmentFromLane(target.index);
      if (!SLaneEnchantment.IsValid(ench) || ench.Iid != target.iid) {
        return null;
      }

      return ench;
    }

    public static SPlayer GetTargetController(SGame sgame, ActionTarget target) {
      // Lane targets are rejected through Verify here; GetEntityFromActionTarget resolves them by
      // team index instead.
      if (!XDebug.Verify(target.type != ActionTarget.Type.Lane)) {
        return null;
      }

      // Bounds check on the player list. With two players, PlayerIdx 2 or -1 returns null.
      if (target.PlayerIdx < 0 || target.PlayerIdx >= sgame.players.Count) {
        return null;
      }

      var owner = sgame.players[target.PlayerIdx];
      if (owner == null) { return null; }
      return owner;
    }

    static SPlayer GetTargetPlayer(SGame sgame, ActionTarget target) {
      if (target.type != ActionTarget.Type.Player) {
        return null;
      }

      if (!sgame.players.IsValidIdx(target.PlayerIdx)) {
        return null;
      }

      SPlayer owner = sgame.players[target.PlayerIdx];
      if (owner == null || owner.Iid != target.iid) {
        return null;
      }

      return owner;
    }

    /// <summary>
    /// Returns int? so that an invalid target (null) is distinct from lane 0. The index is checked
    /// against this player's team lanes.
    /// </summary>
    static int? GetTargetLaneIdx(SPlayer splayer, ActionTarget target) {
      if (target.type != ActionTarget.Type.Lane) {
        return null;
      }

      if (!splayer.Team.lanes.IsValidIdx(target.index)) {
        return null;
      }

      return target.index;
    }

    /// <summary>
    /// Artifacts and brands share the PlayerModifiers list. This resolver accepts only entries
    /// whose card type is Artifact; GetTargetBrand accepts only Brand.
    /// </summary>
    static SPlayerModifier GetTargetPlayerModifier(SPlayer splayer, ActionTarget actionTarget) {
      if (actionTarget.type != ActionTarget.Type.PlayerModifier) {
        return null;
      }

      if (!splayer.PlayerModifiers.IsValidIdx(actionTarget.index)) {
        return null;
      }

      var modifier = splayer.PlayerModifiers[actionTarget.index];

      if (modifier == null || modifier.Iid != actionTarget.iid || modifier.CardData.type != CardType.Artifact) {
        return null;
      }

      return modifier;
    }

    static SPlayerModifier GetTargetBrand(SPlayer splayer, ActionTarget actionTarget) {
      if (actionTarget.type != ActionTarget.Type.Brand) {
        return null;
      }

      if (!splayer.PlayerModifiers.IsValidIdx(actionTarget.index)) {
        return null;
      }

      var brand = splayer.PlayerModifiers[actionTarget.index];

      if (brand == null || brand.Iid != actionTarget.iid || brand.CardData.type != CardType.Brand) {
        return null;
      }

      return brand;
    }

    /// <summary>
    /// Returns null when a target cannot be resolved. None and UntypedSource return
    /// NullSEntity.Instance instead, so those types still count as resolved for callers that test
    /// for null.
    /// </summary>
    static ISEntity GetEntityFromActionTarget(SGame sgame, ActionTarget actionTarget) {
      switch (actionTarget.type) {
      case ActionTarget.Type.None:
      case ActionTarget.Type.UntypedSource:
        return NullSEntity.Instance;

      case ActionTarget.Type.Card: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            // Uses the default required=true, so a card that is not found is logged as well as
            // returning null.
            return GetTargetCard(spl, actionTarget);
          }
        }
        break;

      case ActionTarget.Type.LibraryCard: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            return GetTargetLibraryCard(spl, actionTarget);
          }
        }
        break;

      case ActionTarget.Type.Creature:
        return GetTargetCreature(sgame, actionTarget);

      case ActionTarget.Type.LaneEnchantment:
        return GetTargetLaneEnchantment(sgame, actionTarget);

      case ActionTarget.Type.Lane: {
          // A lane is resolved through the team list by TeamIdx, not through a player. A failed
          // Verify falls through to the null return.
          if (XDebug.Verify(sgame.teams.IsValidIdx(actionTarget.TeamIdx))) {
            var t = sgame.teams[actionTarget.TeamIdx];
            if (XDebug.Verify(t != null)) {
              return t.GetLaneEntity(actionTarget.index);
            }
          }
        }
        break;

      case ActionTarget.Type.Player:
        return GetTargetPlayer(sgame, actionTarget);

      case ActionTarget.Type.PlayerModifier: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            // Here the modifier is matched by index and card type only; the iid is not compared.
            if (actionTarget.index >= 0 && actionTarget.index < spl.PlayerModifiers.Length) {
              var modifier = spl.GetPlayerModifier(actionTarget.index);
              if (modifier != null && modifier.CardData.type == CardType.Artifact) {
                return modifier;
              }
            }
          }
        }
        break;

      case ActionTarget.Type.PlayerModifierSlot: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            // Slots are checked against PlayerModifierSlots.Length, a separate array from
            // PlayerModifiers.
            if (actionTarget.index >= 0 && actionTarget.index < spl.PlayerModifierSlots.Length) {
              var msl = spl.GetPlayerModifierSlot(actionTarget.index);
              if (msl != null) {
                return msl;
              }
            }
          }
        }
        break;

      case ActionTarget.Type.Brand: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            if (actionTarget.index >= 0 && actionTarget.index < spl.PlayerModifiers.Length) {
              var modifier = spl.GetPlayerModifier(actionTarget.index);
              if (modifier != null && modifier.CardData.type == CardType.Brand) {
                return modifier;
              }
            }
          }
        }
        break;

      // Path, Power, Library and Graveyard return the whole zone of the player named by PlayerIdx;
      // the index and iid are not used.
      case ActionTarget.Type.Path: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            return spl.Path;
          }
        }
        break;

      case ActionTarget.Type.Power: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            return spl.Power;
          }
        }
        break;

      case ActionTarget.Type.Library: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            return spl.Library;
          }
        }
        break;

      case ActionTarget.Type.Graveyard: {
          var spl = GetTargetController(sgame, actionTarget);
          if (spl != null) {
            return spl.Graveyard;
          }
        }
        break;
      }

      // Reached by any type not listed above and by any case that breaks out after a failed
      // lookup.
      return null;
    }

    static ISEntity[] GetEntitiesFromActionTargets(SGame sgame, IEnumerable<ActionTarget> actionTargets) {
      // Stays null when actionTargets is null, while an empty sequence gives an empty array, so
      // callers can tell the two apart.
      ISEntity[] targets = null;

      if (actionTargets != null) {
        var list = new List<ISEntity>();
        foreach (var actionTarget in actionTargets) {
          var result = GetEntityFromActionTarget(sgame, actionTarget);
          // Unresolved targets are logged and dropped. The result can then be shorter than the
          // input, and its positions need not match the input positions.
          if (XDebug.Verify(result != null, "Failed to get entity from actionTarget: {0}", actionTarget)) {
            list.Add(result);
          }
        }
        targets = list.ToArray();
      }

      return targets;
    }
  }
}
