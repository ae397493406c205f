/*
 * Summons the card named by the ability's value into a target lane, as either a creature or a lane
 * enchantment. CanTarget and Activate share InternalActivate. With perform false it only checks
 * the target, card data, team, lane and occupancy. With perform true it also builds a generated
 * SCard, fires PreEnterPlay triggers, presents the card on the client and hands it to
 * GameSimulator.SummonCreature or EnchantLane. Errors from those steps get a prefix and are set on
 * the returned result.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  //----------------------------------------------------------------------------
  public class SummonEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return new TargetFlagSet(TargetFlag.Lane); } }

    //--------------------------------------------------------------------------
    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
    {
      // This only validates; nothing is created because perform is false.
      return InternalActivate(ref context, ability, effectIndex, false).Error == null;
    }

    //--------------------------------------------------------------------------
    private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
    {
      // An explicit destination lane takes priority, and -1 falls back to the target's own lane.
      // Example: dstLane -1 with a target on lane 2 gives 2, while dstLane 0 gives 0.
      var laneIdx = context.dstLane;
      if (context.STarget.ActionTargetType != ActionTarget.Type.Lane)
      {
        return new ActivationResult(ActivationResultType.Error, "invalid target type");
      }

      if (laneIdx == -1)
      {
        laneIdx = context.STarget.Lane;
      }

      // The summoned card is whatever GUID the ability value for this effect evaluates to; an
      // unknown GUID fails, with the GUID shown in hex.
      var guid = ability.Values[effectIndex].EvaluateGuid(ref context);
      var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "SummonEffect::canTargetInternal");
      if (cardData == null)
      {
        return new ActivationResult(ActivationResultType.Error, string.Format("invalid card guid 0x{0:X}", guid.value));
      }

      var targetPlayerIdx = context.STarget.GetPlayerIdx(context.sgame);
      // The player index is checked through its team index before players is indexed with it.
      if (!context.sgame.teams.IsValidIdx(context.sgame.GetTeamIndex(targetPlayerIdx)))
      {
        return new ActivationResult(ActivationResultType.Error, "simulate SummonEffect: invalid target player index");
      }

      var splayer = context.sgame.players[targetPlayerIdx];
      if (splayer == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate SummonEffect: invalid target player");
      }

      var steam = splayer.Team;
      if (steam == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate SummonEffect: invalid target team");
      }

      if (!steam.lanes.IsValidIdx(laneIdx))
      {
        return new ActivationResult(ActivationResultType.Error, "invalid lane");
      }

      // Only creatures and lane enchantments can be summoned; any other card type is an Error. A
      // creature slot blocks whenever any creature is there, whether alive or not.
      switch (cardData.type)
      {
        case CardType.Creature:
          if (steam.GetCreatureFromLane(laneIdx) != null)
          {
            return new ActivationResult(ActivationResultType.Blocked, "simulate SummonEffect: lane occupied with creature");
          }
          break;

        case CardType.LaneEnchantment:
          if (steam.GetEnchantmentFromLane(laneIdx) != null)
          {
            return new ActivationResult(ActivationResultType.Blocked, "simulate SummonEffect: lane occupied with enchantment");
          }
          break;

        default:
          return new ActivationResult(ActivationResultType.Error, "Unhandled summon type.");
      }

      string err = null;
      // CanTarget calls this path too, so with perform false the reveal is only simulated.
      var result = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
      if (perform)
      {
        // A new generated card for the target player, made unburnable and revealed to all before
        // its PreEnterPlay triggers run.
        var scard = new SCard(context.sgame, guid, splayer.Index, CardFlags.Generated);
        scard.BurnState = BurnState.Unburnable;
        scard.RevealAll(context.sgame);
        // The trigger context gets the caller's srcLane and dstLane as given, not the resolved
        // laneIdx. An error here returns a new result, and the reveal result is dropped.
        err = SAbilities.TriggerAbilities(new SActivationContext(context.sgame, scard, Trigger.PreEnterPlay, scard, context.srcLane, context.dstLane));
        if (err != null)
        {
          return new ActivationResult(ActivationResultType.Error, "simulate SummonEffect: invalid PreEnterPlay TriggerAbilities action: " + err);
        }

        scard.InitializeAbilityRevealForCreatureSummon(context.sgame);

        // The IID is generated before the presentation so the same value is both blocked for
        // presentation and passed to the summon call.
        var iid = context.sgame.GenerateIID();
        using (var p = Presentation.Build(context.sgame, "SummonEffect"))
        {
          if (p.IsActive)
          {
            var playerIndex = splayer.Index;
            var teamIndex = splayer.TeamIndex;
            var cardIid = scard.Iid;
            var owner = scard.owner;
            var newCardData = scard.CardData;
            var burnState = scard.BurnState;
            var cardFlags = scard.Flags;
            var revealed = scard.revealed;
            var revealedStealth = scard.revealedStealth;
            // The abilities are cloned and the other card state is copied into locals, so the
            // client closure uses them as they stand at this point.
            var abilities = scard.Abilities.Clone();
            // The reveal icon shows only for a stealth card that is already revealed to the
            // opposing team.
            var showRevealIcon = scard.HasStealth && SPlayer.IsRevealedToOpposingTeam(context.sgame, revealedStealth, playerIndex);

            p.Block(iid, PresentationChannel.All, 0.0f, 1.0f);
            p.Sequence(cardIid, 0.0f, () =>
            {
              var card = Card.Instantiate(newCardData);
              if (XDebug.Verify(card != null))
              {
                card.Init(cardIid, newCardData, burnState, owner, cardFlags, revealed, revealedStealth, showRevealIcon, true);
                card.OverwriteAbilities(abilities);
                card.SetState(CardState.InPlay);
                card.SetActive(false);
                GameController.TrackCard(owner, playerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);

                // Defaults to the origin when the client team or lane can't be found, so the enter
                // sound still plays.
                var enterSfxPoint = Vector3.zero;
                var team = GameController.GetTeam(teamIndex);
                if (XDebug.Verify(team != null))
                {
                  var lane = team.GetLaneByIndex(laneIdx);
                  if (XDebug.Verify(lane != null))
                  {
                    enterSfxPoint = lane.transform.position;
                  }
                }
                FxUtil.Play(card.CardDataOrStealthCardData.EnterSfx, playerIndex, enterSfxPoint);
              }
            });
          }
          else if (context.sgame.IsPopulateOnReload)
          {
            // Track in jersey barrier for undo
            GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.InPlay);
          }

          // The summon call happens inside the presentation scope, and only SummonCreature
          // receives p.
          switch (cardData.type)
          {
            case CardType.Creature:
              err = GameSimulator.SummonCreature(context.sgame, iid, scard, splayer, laneIdx, p);
              break;

            case CardType.LaneEnchantment:
              err = GameSimulator.EnchantLane(context.sgame, iid, scard, splayer, laneIdx);
              break;

            default:
              return new ActivationResult(ActivationResultType.Error, "simulate SummonEffect: Unhandled summon type.");
          }
        }
      }

      // Errors from SummonCreature or EnchantLane get a prefix and are set on the reveal result
      // instead of replacing it.
      if (err != null)
      {
        err = "simulate SummonEffect: " + err;
        result.SetError(err);
      }

      return result;
    }

    //--------------------------------------------------------------------------
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      return InternalActivate(ref context, ability, effectIndex, true);
    }

  }
}
