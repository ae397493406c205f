/*
 * Brings a creature card back from a player's graveyard into a lane, for the player that the
 * targeted lane belongs to. CanTarget and Activate both use canTargetInternal, which finds the
 * player and team, picks the graveyard creature and rejects an occupied lane, so both agree on the
 * same card. Activate then removes that card from the graveyard and wraps it in a new SCreature
 * with a fresh IID. It places the creature, mirrors the move on the client when presenting, and
 * runs the secondary effect and EnterPlay triggers before scheduling FinalizeEnterPlay.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  //----------------------------------------------------------------------------
  class ReanimateGraveyardCreatureEffect : CardEffect
  {
    /// <summary>
    /// Only a lane can be targeted; the player is taken from whichever side that lane target
    /// resolves to.
    /// </summary>
    public override TargetFlagSet ValidTargetFlags { get { return new TargetFlagSet(TargetFlag.Lane); } }

    //--------------------------------------------------------------------------
    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
    {
      SPlayer splayer;
      SCard reanimateTarget;
      // The out values are thrown away here; the result is true only when the shared check returns
      // a result whose Error is null.
      return canTargetInternal(context, ability, out splayer, out reanimateTarget).Error == null;
    }

    //--------------------------------------------------------------------------
    private ActivationResult canTargetInternal(SActivationContext context, SCardAbility ability, out SPlayer splayer, out SCard reanimateTarget)
    {
      reanimateTarget = null;

      // The player comes from the target, not the acting player, so the creature returns on the
      // side that owns the targeted lane.
      splayer = context.sgame.GetPlayer(context.STarget.GetPlayerIdx(context.sgame));
      if (splayer == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate ReanimateGraveyardCreature: invalid player");
      }

      var steam = splayer.Team;
      if (steam == null)
      {
        return new ActivationResult(ActivationResultType.Error, "simulate ReanimateGraveyardCreature: invalid team");
      }

      // Takes the first creature, in graveyard order, that carries every tag in abilityTags; with
      // no tags any creature matches. Example: with tags {Beast} and a graveyard of [Elf creature,
      // Beast+Elf creature], the second card is picked.
      foreach (var card in splayer.Graveyard.Cards)
      {
        if (card.CardData.type == CardType.Creature)
        {
          if (ability.Data.abilityTags == null || ability.Data.abilityTags.Count == 0 || ability.Data.abilityTags.IsSubsetOf(card.Tags))
          {
            reanimateTarget = card;
            break;
          }
        }
      }

      if (reanimateTarget == null)
      {
        // The message is set as Error, so CanTarget returns false and Activate returns this result
        // without a card.
        return new ActivationResult(ActivationResultType.NoTargets, "simulate ReanimateGraveyardCreature: no last creature");
      }

      var lane = steam.GetCreatureFromLane(context.STarget.Lane);
      // A creature that is still in the lane but not alive does not block it.
      if (lane != null && lane.IsAlive)
      {
        return new ActivationResult(ActivationResultType.Blocked, "simulate ReanimateGraveyardCreature: lane already occupied");
      }

      return new ActivationResult(ActivationResultType.Success);
    }

    //--------------------------------------------------------------------------
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      SPlayer splayer;
      SCard card;
      // Runs the same selection again, so the card removed below is the one CanTarget approved.
      var result = canTargetInternal(context, ability, out splayer, out card);
      if (result.Error != null)
      {
        return result;
      }

      var trackResult = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);
      // The card leaves the graveyard before the lane is resolved, and the same SCard is reused
      // inside the new SCreature below.
      splayer.Graveyard.Remove(context.sgame, card);

      var iid = context.sgame.GenerateIID();

      var lane = context.STarget.Lane;
      // A negative lane means the target is a creature rather than a lane, so that creature's
      // previous or current lane is used instead.
      if (lane < 0)
      {
        var targetCreature = context.STarget as SCreature;
        if (targetCreature == null)
        {
          return new ActivationResult(ActivationResultType.Error, "invalid lane");
        }

        lane = targetCreature.PreviousOrCurrentLane;
      }

      var steam = splayer.Team;
      var screature = new SCreature(context.sgame, iid, card, steam.TeamIndex);
      screature.IsEnteringPlay = true;

      // increment the creature count for the player (to calculate xp)
      splayer.CreaturesCreatedThisTurnCount++;

      steam.AddCreatureToLane(screature, lane);
      if (context.sgame.IsPresentation)
      {
        // The locals below copy simulation values now, so the client closure works from these
        // copies rather than reading the simulation objects when it runs.
        using (var p = new Presentation("Reanimiate"))
        {
          var playerIndex = splayer.Index;
          var teamIndex = steam.TeamIndex;
          var cardIid = card.Iid;
          var owner = card.owner;
          var cardFlags = card.Flags;
          var burnState = card.BurnState;
          var laneLine = screature.GetLaneLine();
          var attack = screature.Attack;
          var curHealth = screature.CurHealth;
          var maxHealth = screature.MaxHealth;
          // The lane entity's IID is blocked on the Property channel with zero duration, alongside
          // the new creature's IID blocked on all channels.
          var faceReboundIid = steam.GetLaneEntity(lane).Iid;
          var flags = screature.flags & SCreature.CreatureFlags.PresentMask;
          var presentationFlags = screature.GetPresentationFlags(context.sgame);
          var standardActions = screature.StandardActions;
          var moveActions = screature.MoveActions;

          var totalTime = .5f;

          p.Block(iid, PresentationChannel.All, 0.0f, totalTime);
          p.Block(faceReboundIid, PresentationChannel.Property, 0.0f, 0.0f);

          // On the client, each failed Verify ends the sequence early: the lane must still be
          // empty and the card must come out of the client graveyard before a Creature is built
          // from the copied stats.
          p.Sequence(cardIid, 0.0f, () =>
          {
            var player = GameController.GetPlayer(playerIndex);
            if (!XDebug.Verify(player != null)) { return; }

            if (!XDebug.Verify(player.Team.Lanes.GetCreature(lane) == null)) { return; }

            var clientCard = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
            if (!XDebug.Verify(clientCard != null)) { return; }

            if (!XDebug.Verify(player.Graveyard.TryRemove(clientCard))) { return; }

            var creature = Creature.Instantiate();
            if (!XDebug.Verify(creature != null)) { return; }

            creature.Init(iid, clientCard, teamIndex, standardActions, moveActions, flags, presentationFlags, attack, curHealth, maxHealth);

            player.AddCreatureToLane(creature, player.Team.Lanes.Get(lane), laneLine);
            creature.SetState(Creature.State.IdleInPlay);
            creature.UpdateTargetableIfTargeting();

            if (!clientCard.ZoomLocked)
            {
              clientCard.GoIdleInPlay(null);
            }
            var allPlayersRevealed = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
            GameController.TrackCard(owner, playerIndex, cardIid, clientCard.CardGuid, burnState, cardFlags, allPlayersRevealed, CardTracker.TrackedZone.InPlay);
          });
        }
      }
      else if (context.sgame.IsPopulateOnReload)
      {
        // Track in jersey barrier for undo
        GameController.TrackCard(card.owner, splayer.Index, card.Iid, card.CardGuid, card.BurnState, card.Flags, card.revealedStealth, CardTracker.TrackedZone.InPlay);
      }

      // The secondary effect runs under the EnterPlay trigger with the new creature as its target;
      // its ValueStore is copied back to the caller only when it succeeds.
      var secondaryActivationContext = new SActivationContext(context.sgame, context.sactor, Trigger.EnterPlay, screature, context.ValueStore);
      result = ApplySecondaryEffect(this, ref secondaryActivationContext, ability, effectIndex);
      if (result.Error != null)
      {
        return result;
      }
      context.ValueStore = secondaryActivationContext.ValueStore;

      // Abilities on the new creature fire next. An error is recorded on trackResult, which is
      // still returned; only on success is FinalizeEnterPlay scheduled and Success set.
      var err = SAbilities.TriggerAbilities(new SActivationContext(context.sgame, screature, Trigger.EnterPlay, screature, null));
      if (err != null)
      {
        trackResult.SetError(err);
      }
      else
      {
        context.sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay, new SActivationContext(context.sgame, screature, TriggerSet.None, NullSEntity.Instance, null));
        trackResult.Success = true;
      }
      return trackResult;
    }

  }
}
