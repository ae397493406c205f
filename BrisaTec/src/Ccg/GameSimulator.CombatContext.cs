/*
 * Routes ability removal to the actor's concrete type, ends a match, snapshots per-player setup
 * data, and holds per-attack combat state. EndGame fires scripting events, marks the game over
 * and, in presentation games, schedules a delayed retry or end-of-game call on the controller.
 * CombatContext is built from an attacker, the defending team and a list of lanes, with one
 * DefenderContext per lane. ResolvePreCombatAttack fires pre-combat triggers for every lane and
 * then drains the trigger queue. CalculatePresentationAtackBuffs fills the attack values and
 * modifiers shown for the attacker and each live defender.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  public partial class GameSimulator
  {
    /// <summary>
    /// Returns null on success or an error string on failure, so callers test the result rather
    /// than catching exceptions. The actor's ActionTargetType chooses the cast. A null actor, a
    /// failed cast or an unlisted type each produce a message.
    /// </summary>
    public static string RemoveAbility(ref SActivationContext context, CardAbilityData abilityData, IID sourceIid)
    {
      if (!XDebug.Verify(context.sactor != null, default(ParamGuard)))
      {
        return "RemoveAbility() - null actor";
      }

      switch (context.sactor.ActionTargetType)
      {
        case ActionTarget.Type.Card:
          SCard sCard;
          if (!XDebug.Verify((sCard = context.sactor as SCard) != null, default(ParamGuard)))
          {
            return "RemoveAbility() - error casting actor as card";
          }

          sCard.RemoveAbility(abilityData, sourceIid, ref context);
          break;

        case ActionTarget.Type.Creature:
          SCreature sCreature;
          if (!XDebug.Verify((sCreature = context.sactor as SCreature) != null, default(ParamGuard)))
          {
            return "RemoveAbility() - error casting actor as creature";
          }

          sCreature.RemoveAbility(ref context, abilityData, sourceIid);
          break;

        case ActionTarget.Type.LaneEnchantment:
          SLaneEnchantment sLaneEnchantment;
          if (!XDebug.Verify((sLaneEnchantment = context.sactor as SLaneEnchantment) != null, default(ParamGuard)))
          {
            return "RemoveAbility() - error casting actor as enchantment";
          }

          sLaneEnchantment.RemoveAbility(ref context, abilityData, sourceIid);
          break;

        case ActionTarget.Type.Player:
          SPlayer sPlayer;
          if (!XDebug.Verify((sPlayer = context.sactor as SPlayer) != null, default(ParamGuard)))
          {
            return "RemoveAbility() - error casting actor as player";
          }

          sPlayer.RemoveAbility(ref context, abilityData, sourceIid);
          break;

        case ActionTarget.Type.PlayerModifier:
          SPlayerModifier sPlayerModifier;
          if (!XDebug.Verify((sPlayerModifier = context.sactor as SPlayerModifier) != null, default(ParamGuard)))
          {
            return "RemoveAbility() - error casting actor as SPlayerModifier";
          }

          sPlayerModifier.RemoveAbility(ref context, abilityData, sourceIid);
          break;

        // Path and Power actors are both handled as SRelic.
        case ActionTarget.Type.Path:
        case ActionTarget.Type.Power:
          SRelic sRelic;
          if (!XDebug.Verify((sRelic = context.sactor as SRelic) != null, default(ParamGuard)))
          {
            return "RemoveAbility() - error casting actor as srelic";
          }

          sRelic.RemoveAbility(ref context, abilityData, sourceIid);
          break;

        default:
          return string.Format("Unhandled remove ability from ActionTargetType: {0}", context.sactor.ActionTargetType);
      }

      return null;
    }

    /// <summary>
    /// A WinMatch event fires for each player whose IsWinner is set, so several or none may fire. A
    /// single EndGame event follows.
    /// </summary>
    public static void EndGame(SGame sgame, bool isLocalUIAction)
    {
      using (var presentation = Presentation.Build(sgame, "GameSimulator.EndGame"))
      {
        for (int i = 0; i < sgame.players.Count; i++)
        {
          SPlayer player = sgame.players[i];
          if (player.IsWinner)
          {
            ScenarioScript.FireEvent(GameScriptContext.WinMatch(sgame, player, presentation));
          }
        }

        ScenarioScript.FireEvent(GameScriptContext.EndGame(sgame, presentation));

        sgame.GamePhase = GamePhaseT.GameOver;

        closeOpenPhases(sgame, isLocalUIAction);

        if (sgame.IsPresentation)
        {
          // Because of short-circuiting, the Puzzle check runs only when Retry is set. A
          // non-puzzle retry falls through to the normal end-of-game path.
          if (sgame.Retry && XDebug.Verify(sgame.MatchType == MatchType.Puzzle, default(ParamGuard)))
          {
            presentation.Sequence(IID.Invalid, 1.2f, delegate
            {
              // Both delayed callbacks do nothing if the GameEnd modal is already active when they
              // run.
              if (!ModalStates.Instance.IsActive(ModalState.GameEnd))
              {
                SceneSingleton<GameController>.Instance.Retry();
              }
            });
          }
          else
          {
            // FindIndex yields -1 when no player is a winner. The index is captured now, so the
            // delayed callback does not re-read player state.
            int winnerIndex = sgame.players.FindIndex((SPlayer splayer) => splayer.IsWinner);
            presentation.Sequence(IID.Invalid, 2f, delegate
            {
              if (!ModalStates.Instance.IsActive(ModalState.GameEnd))
              {
                SceneSingleton<GameController>.Instance.OnEndGame(winnerIndex);
              }
            });
          }
        }
      }
    }

    /// <summary>
    /// Value snapshot of one player's identifiers, setup and library state, taken at construction.
    /// deckCardList refers to the same List object as setupData.deck.
    /// </summary>
    private struct PlayerInit
    {
        public int playerIndex;

        public IID iid;

        public IID playerModifierSlotStartIid;

        public IID libraryIid;

        public IID graveyardIid;

        public PlayerSetup setupData;

        public bool isAi;

        public bool isLocal;

        public int libraryCount;

        public List<SLibCard> libraryCardList;

        public List<CardCount> deckCardList;

        public int curHealth;

        public PlayerInit(int index, SPlayer splayer, DBID localController)
        {
          playerIndex = index;
          iid = splayer.Iid;
          // Records the Iid of modifier slot 0 only.
          playerModifierSlotStartIid = splayer.GetPlayerModifierSlot(0).Iid;
          libraryIid = splayer.Library.Iid;
          graveyardIid = splayer.Graveyard.Iid;
          setupData = splayer.SetupData;
          isAi = splayer.IsAi;
          // Locality is judged against the controller passed in, not stored on the player.
          isLocal = splayer.IsLocal(localController);
          libraryCount = splayer.library.Count;
          libraryCardList = splayer.library.GetCardTrackerList();
          deckCardList = setupData.deck;
          curHealth = splayer.CurHealth;
        }
    }

    public partial struct CombatContext
    {
      public SGame sgame;

      public SPlayer attackingPlayer;

      public SCreature attacker;

      public STeam defendingTeam;

      public SPlayer defendingTeamPrimaryPlayer;

      public int overrunDamage;

      public int attackerBaseHealth;

      public int attackerTemporaryHealth;

      public int attackingPlayerHealth;

      public int defendingPlayerHealth;

      public int damageReduced;

      public int primaryLaneIndex;

      public DefenderContext[] defenders;

      /// <summary>
      /// Fixed at construction: the attacker's lane, or -1 when there is no attacker.
      /// </summary>
      private int attackerLaneIndex;

      /// <summary>
      /// Written only by CalculatePresentationAtackBuffs. The constructor sets it to zero.
      /// </summary>
      public int PresentationAttack;

      public int PresentationAttackModifier;

      /// <summary>
      /// defenders gets one entry per element of laneIndexes, in the same order. Each lane's
      /// defending player is resolved separately, so lanes can map to different players of the
      /// defending team. A lane's creature may be null.
      /// </summary>
      public CombatContext(SGame sgame, SPlayer attackingPlayer, SCreature attacker, STeam defendingTeam, int primaryLaneIndex, List<int> laneIndexes)
      {
        this.sgame = sgame;
        this.attackingPlayer = attackingPlayer;
        this.attacker = attacker;
        this.defendingTeam = defendingTeam;
        defendingTeamPrimaryPlayer = sgame.GetPlayer(defendingTeam.PrimaryPlayerIndex);
        this.primaryLaneIndex = primaryLaneIndex;
        defenders = new DefenderContext[laneIndexes.Count];
        for (int i = 0; i < laneIndexes.Count; i++)
        {
          SPlayer defendingPlayer = sgame.GetPlayer(STeam.GetDefendingPlayer(sgame, attackingPlayer.Index, laneIndexes[i]));
          defenders[i] = new DefenderContext(defendingPlayer, defendingTeam.GetCreatureFromLane(laneIndexes[i]), laneIndexes[i]);
        }

        // Health, damage and presentation fields all start at zero.
        attackerBaseHealth = 0;
        attackerTemporaryHealth = 0;
        attackingPlayerHealth = 0;
        defendingPlayerHealth = 0;
        overrunDamage = 0;
        damageReduced = 0;
        attackerLaneIndex = ((attacker != null) ? attacker.lane : (-1));
        PresentationAttack = 0;
        PresentationAttackModifier = 0;
      }

      /// <summary>
      /// Adds value to lookup[index], creating the dictionary on first use; ref lets the new
      /// dictionary reach the caller. Zero values are skipped, so no dictionary or key is created
      /// for them. Example: null then (2,3) gives {2:3}; (2,4) gives {2:7}; (5,0) leaves it
      /// unchanged.
      /// </summary>
      private void accumulateDefendingPlayerStat(ref Dictionary<int, int> lookup, int index, int value)
      {
        if (value == 0)
        {
          return;
        }

        if (lookup == null)
        {
          lookup = new Dictionary<int, int>();
        }

        if (!lookup.ContainsKey(index))
        {
          lookup.Add(index, value);
          return;
        }

        lookup[index] += value;
      }

      public void ResolvePreCombatAttack()
      {
        for (int i = 0; i < defenders.Length; i++)
        {
          DefenderContext defenderContext = defenders[i];
          // An occupied lane fires attack and defend triggers between the two creatures. An empty
          // lane fires only the attacker's trigger, aimed at the defending player with the
          // attacker's lane and the defended lane.
          if (defenderContext.Defender != null)
          {
            SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PreCombatAttack, defenderContext.Defender));
            SAbilities.TriggerAbilities(new SActivationContext(sgame, defenderContext.Defender, Trigger.PreCombatDefend, attacker));
          }
          else
          {
            // attacker is dereferenced here without a null check.
            SAbilities.TriggerAbilities(new SActivationContext(sgame, attacker, Trigger.PreCombatAttack, defenderContext.DefendingPlayer, attacker.Lane, defenderContext.LaneIndex));
          }
        }

        // The queue is drained once, after all lanes have queued their triggers.
        ProcessTriggerQueue(sgame);
      }

      /// <summary>
      /// The attacker's modifier is the focus for the primary lane plus its Slayer value. Slayer is
      /// added at most once, and only if some defender is alive. Example: attack 3, focus 1, Slayer
      /// 2, two live defenders gives PresentationAttack 3 and modifier 3. Modifiers are computed
      /// only when attack is above zero.
      /// </summary>
      public void CalculatePresentationAtackBuffs()
      {
        // Stays -1 when the attacker is missing or dead. That -1 is then passed to GetFocus for
        // every defender.
        int attackerLane = -1;
        if (attacker != null && attacker.IsAlive)
        {
          attackerLane = attacker.Lane;
          PresentationAttack = attacker.Attack;
          PresentationAttackModifier = 0;
          if (PresentationAttack > 0)
          {
            PresentationAttackModifier += GetFocus(attacker, primaryLaneIndex);
            for (int i = 0; i < defenders.Length; i++)
            {
              SCreature defender = defenders[i].Defender;
              if (defender != null && defender.IsAlive)
              {
                PresentationAttackModifier += attacker.GetCachedValue(CardEffect.EffectCache.Slayer);
                // The break keeps Slayer from counting once per live defender.
                break;
              }
            }
          }
        }

        // Dead or empty defender entries keep their previous presentation values. Live defenders
        // get focus against the attacker's lane plus their own Slayer.
        if (defenders != null)
        {
          for (int j = 0; j < defenders.Length; j++)
          {
            SCreature defender = defenders[j].Defender;
            if (defender != null && defender.IsAlive)
            {
              defenders[j].PresentationAttack = defender.Attack;
              defenders[j].PresentationAttackModifier = 0;
              if (defenders[j].PresentationAttack > 0)
              {
                defenders[j].PresentationAttackModifier = GetFocus(defender, attackerLane);
                defenders[j].PresentationAttackModifier += defender.GetCachedValue(CardEffect.EffectCache.Slayer);
              }
            }
          }
        }
      }
    }
  }
}
