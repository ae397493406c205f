/*
 * Builds a before/after preview of one game action. The constructor clones the current simulated
 * game from a point-of-view player and pairs each scene player, player modifier and occupied lane
 * creature with its simulated state before and after. ApplyAction then runs the action on the
 * clone only. Show passes each pair to its scene object to render the difference, narrowing to
 * entities registered through AddSpecific when SpecificOnly is set or a stealthed, identity-hidden
 * creature is on the board. The expected order is construct, ApplyAction, optional AddSpecific
 * calls, then Show; the static Hide clears previews scene-wide.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class GameActionPreview
    {
        public const string UnknownText = "CombatPreviewUnknown";

        /// <summary>
        /// The caller's state itself, not a copy, kept as the baseline that the after state is
        /// compared against.
        /// </summary>
        public readonly SGame BeforeSGame;
        /// <summary>
        /// The clone that ApplyAction mutates, so the real game state is left untouched.
        /// </summary>
        public readonly SGame AfterSGame;

        public int ActingPlayer;
        public int TargetIndex;
        public GameAction? Action;
        public bool SpecificOnly;
        public bool ShowPositive;
        
        /// <summary>
        /// Each tuple holds the scene object, its state in BeforeSGame and its state in AfterSGame.
        /// </summary>
        private readonly List<STuple<Player, SPlayer, SPlayer>> BeforeAfterPlayers =
            new List<STuple<Player, SPlayer, SPlayer>>();

        private readonly List<STuple<Creature, SCreature, SCreature>> BeforeAfterCreatures =
            new List<STuple<Creature, SCreature, SCreature>>();

        private readonly List<STuple<PlayerModifier, SPlayerModifier, SPlayerModifier>>
            BeforeAfterPlayerModifiers =
                new List<STuple<PlayerModifier, SPlayerModifier, SPlayerModifier>>();

        /// <summary>
        /// Subsets copied from the full lists by AddSpecific; the same tuple can be added more than
        /// once.
        /// </summary>
        private readonly List<STuple<Player, SPlayer, SPlayer>> SpecificBeforeAfterPlayers =
            new List<STuple<Player, SPlayer, SPlayer>>();

        private readonly List<STuple<Creature, SCreature, SCreature>> SpecificBeforeAfterCreatures =
            new List<STuple<Creature, SCreature, SCreature>>();

        public GameActionPreview(SGame initialSGame, int povPlayer, int targetIndex, bool showPositive = true)
        {
            ShowPositive = showPositive;
            BeforeSGame = initialSGame;
            
            // Cloning here means that every later simulation step only changes AfterSGame, and the
            // flags mark the clone as a preview.
            AfterSGame = BeforeSGame.Clone(true, true, povPlayer, false);
            AfterSGame.IsPreview = true;
            AfterSGame.IsNonOmniscient = true;

            TargetIndex = targetIndex;

            for (int iPlayer = 0; iPlayer < BeforeSGame.players.Count; iPlayer++)
            {
                // Scene and simulated players are matched purely by index, so both sides must list
                // players in the same order.
                Player player = GameController.GetPlayer(iPlayer);
                SPlayer beforeSPlayer = BeforeSGame.GetPlayer(iPlayer);
                STeam beforeTeam = beforeSPlayer.Team;
                SPlayer afterSPlayer = AfterSGame.GetPlayer(iPlayer);
                STeam afterTeam = afterSPlayer.Team;

                BeforeAfterPlayers.Add(STuple.Create(player, beforeSPlayer, afterSPlayer));

                // Modifiers are matched by slot index; a slot where any of the three entries is
                // null gets no tuple and so no preview.
                for (int i = 0; i < beforeSPlayer.PlayerModifiers.Length; i++)
                {
                    var modifier = player.PlayerModifiers[i];
                    var beforeModifier = beforeSPlayer.PlayerModifiers[i];
                    var afterModifier = afterSPlayer.PlayerModifiers[i];

                    if (modifier != null && beforeModifier != null && afterModifier != null)
                    {
                        BeforeAfterPlayerModifiers.Add(STuple.Create(modifier, beforeModifier, afterModifier));
                    }
                }

                for (int iLane = 0;  iLane < beforeTeam.lanes.Count; iLane ++)
                {
                    // The scene creature may be null even when both simulated lane entries exist;
                    // such tuples are kept, and Show skips them.
                    Creature creature = player.Team.GetCreatureInLaneByIndex(iLane);
                    var beforeSCreature = beforeTeam.GetCreatureFromLane(iLane);
                    var afterSCreature = afterTeam.GetCreatureFromLane(iLane);

                    if (beforeSCreature != null && afterSCreature != null)
                    {
                        BeforeAfterCreatures.Add(STuple.Create(creature, beforeSCreature, afterSCreature));
                    }
                }

                
            }
        }

        public string ApplyAction(int actingPlayer, GameAction action)
        {
            ActingPlayer = actingPlayer;
            Action = action;

            // AfterSGame is never reset, so a second call stacks its action onto the first, and
            // ActingPlayer and Action keep only the latest values.
            return GameSimulator.ApplyAction(AfterSGame, ActingPlayer, action, false, null);
        }

        public bool AddSpecific(Creature creature)
        {
            if (creature != null)
            {
                // Only creatures that held a lane at construction can match; the first matching
                // tuple is added, otherwise false is returned.
                foreach (STuple<Creature, SCreature, SCreature> creatureTuple in BeforeAfterCreatures)
                {
                    if (creatureTuple.Item1==creature)
                    {
                        SpecificBeforeAfterCreatures.Add(creatureTuple);
                        return true;
                    }
                }
            }

            return false;
        }

        public bool AddSpecific(Player player)
        {
            if (player != null)
            {
                // As with creatures, only players captured in the constructor can be registered.
                foreach (STuple<Player, SPlayer, SPlayer> playerTuple in BeforeAfterPlayers)
                {
                    if (playerTuple.Item1==player)
                    {
                        SpecificBeforeAfterPlayers.Add(playerTuple);
                        return true;
                    }
                }
            }

            return false;
        }

        public bool AddSpecific(IEntity entity)
        {
            if (entity != null)
            {
                // Target types other than creature or player return false, as does an entity that
                // fails the cast.
                switch (entity.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                        return AddSpecific(entity as Creature);
                    case ActionTarget.Type.Player:
                        return AddSpecific(entity as Player);
                }
            }

            return false;
        }

        public void Show()
        {
            var beforeAfterPlayers = BeforeAfterPlayers;
            var beforeAfterCreatures = BeforeAfterCreatures;
            var beforeAfterPlayerModifiers = BeforeAfterPlayerModifiers;
            var cloakingEnabled = false;

            // The break only leaves the lane loop of the current team, but once the flag is true
            // it stays true, so one hidden creature on any team is enough.
            foreach (var team in BeforeSGame.teams)
            {
                for (var laneIndex = 0; laneIndex < team.lanes.Count; laneIndex++)
                {
                    var creature = team.GetCreatureFromLane(laneIndex);
                    if(creature == null || !Card.GetHasStealthAndIdentityHidden(creature.CardData, creature.Abilities, creature.RevealedStealth)) continue;
                    
                    cloakingEnabled = true;
                    break;
                }
            }
            
            // In this case player modifiers are dropped entirely, and if nothing was registered
            // through AddSpecific, no player or creature preview is shown either.
            if (SpecificOnly || cloakingEnabled)
            {
                beforeAfterPlayers = SpecificBeforeAfterPlayers;
                beforeAfterCreatures = SpecificBeforeAfterCreatures;
                beforeAfterPlayerModifiers = null;
            }

            foreach (STuple<Player, SPlayer, SPlayer> playerTuple in beforeAfterPlayers)
            {
                // The cloaking flag is also passed on, so each scene object can adjust its own
                // display.
                playerTuple.Item1.ShowCombatPreview(playerTuple.Item2, playerTuple.Item3, cloakingEnabled);
            }

            if (beforeAfterPlayerModifiers != null)
            {
                foreach (var beforeAfterPlayerModifier in beforeAfterPlayerModifiers)
                {
                    if (beforeAfterPlayerModifier.Item1 != null)
                    {
                        // Modifiers receive both whole games as well as their own before and after
                        // state.
                        beforeAfterPlayerModifier.Item1.ShowCombatPreview(BeforeSGame, beforeAfterPlayerModifier.Item2,
                            AfterSGame, beforeAfterPlayerModifier.Item3, ShowPositive, cloakingEnabled);
                    }
                }
            }

            foreach (STuple<Creature, SCreature, SCreature> creatureTuple in beforeAfterCreatures)
            {
                if (creatureTuple.Item1 != null)
                {
                    // Creatures also receive the acting player, the action and the target index,
                    // which stay at their defaults if ApplyAction was never called.
                    creatureTuple.Item1.ShowCombatPreview(ActingPlayer, Action, TargetIndex,
                        BeforeSGame, creatureTuple.Item2,
                        AfterSGame, creatureTuple.Item3, ShowPositive, cloakingEnabled);
                }
            }
        }

        /// <summary>
        /// Static and independent of any instance's lists: it works through the scene controller,
        /// so it also clears previews shown by other instances.
        /// </summary>
        public static void Hide()
        {
            foreach (Player player in SceneSingleton<GameController>.Instance.Players)
            {
                player.HideCombatPreview();

                foreach (var modifier in player.PlayerModifiers)
                {
                    if (modifier != null)
                    {
                        modifier.HideCombatPreview();
                    }
                }
            }

            foreach (Team team in SceneSingleton<GameController>.Instance.Teams)
            {
                foreach (Creature item in team.Lanes.Creatures)
                {
                    item.HideCombatPreview();
                }
            }

            // Removes persistent effects whose key starts with the preview prefix.
            SceneSingleton<GameController>.Instance.RemoveKeyedPersistentFx(k=>k.StartsWith("$preview_"));
        }
    }
}
