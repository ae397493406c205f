/*
 * MissionController keeps each player's story missions in a MissionState: InProgress maps a
 * mission GUID to a value that starts at 0, and Complete holds finished GUIDs. OnLoad builds a
 * throwaway two-seat game so each parent mission's OnLoadEval can run against the player, and
 * enables every mission whose result is nonzero. EnableMission and Complete move GUIDs between the
 * two sets, and both call clear first so that a mission family never sits twice in InProgress.
 * BuildGameSetup builds a Story match from getPlayer and getMob, and GetRewards pays out only for
 * missions not yet complete.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class MissionController : BaseGameMode
    {
        /// <summary>
        /// Returns false for a mob client or when mission data is missing, and true otherwise, even
        /// if no mission was enabled.
        /// </summary>
        public static bool OnLoad( PlayerData playerData )
        {
            var client = GlobalSingleton<ClientController>.Instance;
            if (client.IsMob)
            {
                // never automatically enable missions for mobs
                return false;
            }

            if (!XDebug.Verify(playerData != null && playerData.Missions != null))
            {
                return false;
            }

            if (!XDebug.Verify(playerData.Missions.Complete != null && playerData.Missions.InProgress != null))
            {
                return false;
            }

            // The dummy game is never played. It only gives OnLoadEval an activation context, so a
            // TurnTime of 0 and the account id as game id are enough.
            GameSetup missionDummy = new GameSetup(client.AccountId, 0, MatchType.None, GameMode.FreeForAll);
            PlayerSetup player = new PlayerSetup();
            player.name = playerData.Name;
            player.portrait = playerData.Portrait;
            player.Level = playerData.Level;
            player.handsize = Globals.HandSize;
            player.HandCountMax = Globals.HandSizeMax;
            player.TurnTime = 0;
            missionDummy.players.Add(player);
            SGame sGame = new SGame(missionDummy, false);
            // Teams are filled in before the players are added, so the SPlayer constructors find
            // them already present.
            for (int ii=0; ii<sGame.teams.Length; ++ii)
            {
                sGame.teams[ii] = new STeam(sGame, ii);
            }
            // The same PlayerSetup fills both seats; seat 0 acts as the evaluating player.
            for (int ii=0; ii<2; ++ii)
            {
                sGame.AddPlayer(new SPlayer(sGame, ii, player));
            }
            SPlayer splayer = sGame.players[0];
            sGame.ActingPlayer = splayer.Index;
            SActivationContext context = new SActivationContext(sGame, splayer, null);

            // Only a parent mission with an OnLoadEval can be enabled here, and only if it is not
            // in progress, not complete, not hidden and not DevOnly.
            foreach (var mission in WorldDatabase.Instance.Missions)
            {
                if (!mission.IsParent)
                {
                    continue;
                }

                if (mission.OnLoadEval == null)
                {
                    continue;
                }

                if (playerData.Missions.InProgress.ContainsKey( mission.Guid ))
                {
                    continue;
                }

                if (playerData.Missions.Complete.Contains( mission.Guid ))
                {
                    continue;
                }

                if (mission.Hide || mission.DevOnly)
                {
                    continue;
                }

                if (mission.OnLoadEval.Evaluate( ref context ) != 0)
                {
                    EnableMission( playerData, mission );
                }
            }

            return true;
        }

        /// <summary>
        /// A mission whose Parent is GUID.Invalid counts as its own parent; a child returns its
        /// Parent. So Complete always records the family's parent GUID.
        /// </summary>
        static GUID getParentGuid( MissionData missionData )
        {
            return (missionData.Parent == GUID.Invalid) ? missionData.Guid : missionData.Parent;
        }

        /// <summary>
        /// Removes the parent and every listed child from InProgress, so a mission family has no
        /// in-progress entries afterwards. A missing parent only fails the Verify and leaves the
        /// state untouched.
        /// </summary>
        static void clear( MissionState missionState, MissionData mission )
        {
            GUID missionParentGUID = getParentGuid( mission );
            MissionData missionParent = WorldDatabase.Instance.GetMission(missionParentGUID);

            if (XDebug.Verify(missionParent != null)) {
                missionState.InProgress.Remove(missionParent.Guid);

                if (missionParent.Children != null)
                {
                    // remove any in progress versions
                    foreach (MissionData childMission in missionParent.Children)
                    {
                        missionState.InProgress.Remove(childMission.Guid);
                    }
                }
            }
        }

        public static void EnableMission( PlayerData playerData, MissionData mission )
        {
            if (XDebug.Verify(playerData != null && playerData.Missions != null))
            {
                MissionState missionState = playerData.Missions;
                if (XDebug.Verify(missionState.InProgress != null && missionState.Complete != null))
                {
                    // Only the Complete check goes through Verify; a mission already in progress
                    // is skipped without a Verify.
                    if (XDebug.Verify(!missionState.Complete.Contains( mission.Guid ))
                        && !missionState.InProgress.ContainsKey( mission.Guid ))
                    {
                        XDebug.Log( "Enable mission: {0}", mission.Name );
                        // Clearing before the Add drops any sibling version of the same family,
                        // and it also keeps Dictionary.Add from throwing on a duplicate key.
                        clear( missionState, mission );
                        missionState.InProgress.Add( mission.Guid, 0 );
                    }
                }
            }
        }

        /// <summary>
        /// Builds the opponent from the mission's Mob record with a deck chosen by selectMobDeck
        /// using rng. Any missing piece returns null, which BuildGameSetup then rejects.
        /// </summary>
        static PlayerSetup getMob( IRng rng, DBID controllerId, GameDifficulty difficulty, MissionData missionData, string locale )
        {
            if (!XDebug.Verify(missionData != null && missionData.Mob != GUID.Invalid))
            {
                return null;
            }

            MobData mobData = WorldDatabase.Instance.GetMob( missionData.Mob );
            if (!XDebug.Verify( mobData != null ))
            {
                return null;
            }

            Deck deck = selectMobDeck( rng, mobData );
            if (!XDebug.Verify(deck != null))
            {
                return null;
            }

            string mobName = Localization.Get( locale, mobData.NameKey );
            PlayerSetup player = GetMobPlayerSetup(controllerId, 1, difficulty, mobData, deck, mobName);
            if (!XDebug.Verify(player != null))
            {
                return null;
            }

            player.MatchType = MatchType.Story;
            player.CardBurnStyle = missionData.CardBurnStyle;
            player.TurnTime = 0;

            return player;
        }

        /// <summary>
        /// The human side is also built from a mob record, the one named by missionData.Player,
        /// using the first deck of that mob's save data. playerLevel is only checked against the
        /// level table and is not copied into the setup.
        /// </summary>
        static PlayerSetup getPlayer( DBID playerId, GameDifficulty difficulty, int playerLevel, MissionData missionData, string locale )
        {
            if (!XDebug.Verify(playerId != DBID.Invalid && missionData != null))
            {
                return null;
            }

            if (!XDebug.Verify(playerLevel > 0 && playerLevel <= WorldDatabase.Instance.MaxPlayerLevel))
            {
                return null;
            }

            if (!XDebug.Verify(WorldDatabase.Instance.GetPlayerLevelData( playerLevel ) != null))
            {
                return null;
            }

            if (!XDebug.Verify(missionData.Player != GUID.Invalid ))
            {
                return null;
            }

            MobData mobData = WorldDatabase.Instance.GetMob( missionData.Player );
            if (!XDebug.Verify( mobData != null ))
            {
                return null;
            }

            PlayerSaveData saveDataMob = PlayerSaveData.LoadMob( mobData );
            if (!XDebug.Verify( saveDataMob != null ))
            {
                return null;
            }

            if (!XDebug.Verify(saveDataMob.decks != null && saveDataMob.decks.Count > 0))
            {
                return null;
            }

            Deck deck = saveDataMob.decks[0];
            if (!XDebug.Verify(deck != null && deck.Count > 0))
            {
                return null;
            }

            PlayerSetup player = new PlayerSetup();
            player.id = playerId;
            player.controller = playerId;
            player.name = Localization.Get( locale, mobData.NameKey );
            player.portrait = mobData.portrait;
            player.mobGuid = mobData.guid;
            player.isAi = false;
            player.Level = mobData.Level;
            // A StartingHandSize of 0 means the mob sets no hand size, so the global default is
            // used.
            player.handsize = mobData.StartingHandSize != 0 ? mobData.StartingHandSize : Globals.HandSize;
            player.TurnTime = 0;
            player.HandCountMax = Globals.HandSizeMax;
            player.CardBurnStyle = missionData.CardBurnStyle;

            player.health = mobData.HitPoints;
            player.initiative = mobData.Initiative;
            if (mobData.StartingInPlayCards != null)
            {
                // Cloning the array keeps later edits to the setup's list out of the shared
                // MobData.
                player.StartingInPlayCards = (GUID[])mobData.StartingInPlayCards.Clone();
            }

            // Easy mode shifts the stats by the mob's modifiers within fixed bounds. For example,
            // a hand size of 7 with a modifier of 12 gives 19, which is clamped to 16; health
            // never drops below 1.
            if (difficulty == GameDifficulty.Easy)
            {
                player.handsize = XMath.Clamp(player.handsize + mobData.StartingHandSizeModifierEasy, 0, 16);
                player.health = XMath.Clamp(player.health + mobData.HitPointModifierEasy, 1, 10000);
                player.initiative = XMath.Clamp(player.initiative + mobData.InitiativeModifierEasy, -100, 100);
            }

            player.ConfigureDeck( deck );
            player.AIData = null;

            return player;
        }

        /// <summary>
        /// The player setup is built before the mob setup, and the player lands at players[0] and
        /// the mob at players[1]. A hidden mission is rejected only after both setups have been
        /// built.
        /// </summary>
        public static GameSetup BuildGameSetup( IRng rng, GameSettings gameSettings, DBID playerId, int playerLevel, GameDifficulty difficulty, MissionData missionData, string locale )
        {
            if (!XDebug.Verify(missionData != null))
            {
                return null;
            }

            PlayerSetup playerSetup = getPlayer( playerId, difficulty, playerLevel, missionData, locale );
            if (!XDebug.Verify(playerSetup != null))
            {
                return null;
            }
            playerSetup.MatchType = MatchType.Story;
            PlayerSetup mobSetup = getMob( rng, playerId, difficulty, missionData, locale );
            if (!XDebug.Verify( mobSetup != null ))
            {
                return null;
            }

            if (!XDebug.Verify( missionData.Hide == false ))
            {
                return null;
            }

            playerSetup.deckOrdered = missionData.PlayerCardOrder;
            mobSetup.deckOrdered = missionData.MobCardOrder;

            // Each mission game gets a fresh Game-class DBID.
            GameSetup game = new GameSetup( DBID.Generate( DBID.Class.Game ), 0ul, MatchType.Story, GameMode.FreeForAll );
            game.players.Add( playerSetup );
            game.players.Add( mobSetup );
            game.MissionGuid = missionData.Guid;

            if (game.Scenario == null)
            {
                game.Scenario = new ScenarioScript();
            }

            // InitializeScript looks up game.MissionGuid rather than its third argument, so
            // MissionGuid must be assigned before this call.
            InitializeScript( game.Scenario, game, missionData.Guid );

            return game;
        }


        /// <summary>
        /// Returns null for an invalid mission GUID, missing mission state or a mission already
        /// complete. A loss still returns an empty Rewards carrying the mission GUID, marked as not
        /// won.
        /// </summary>
        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, GameResult gameResult, IPlayerData playerData)
        {
            if (!XDebug.Verify(gameSetup.MissionGuid.IsValid))
            {
                return null;
            }

            if (!XDebug.Verify(playerData != null && playerData.MissionState != null)
                || playerData.MissionState.IsComplete( gameSetup.MissionGuid ))
            {
                // no rewards for replayed missions
                return null;
            }

            Rewards rewards = new Rewards();

            bool playerIsWinner = gameResult.IsWinner( playerData.AccountId );
            if (playerIsWinner)
            {
                MissionData missionData = WorldDatabase.Instance.GetMission( gameSetup.MissionGuid );
                if (!XDebug.Verify(missionData != null ))
                {
                    return null;
                }
                else if (missionData.Rewards != null)
                {
                    // A winner gets a clone of the mission's reward set. A mission with no Rewards
                    // leaves the empty set in place.
                    rewards = missionData.Rewards.Clone();
                }
            }

            rewards.AddMissionGuid( gameSetup.MissionGuid, playerIsWinner );

            return rewards;
        }

        /// <summary>
        /// Clears the family from InProgress, marks its parent complete, then walks the FollowedBy
        /// chain until one mission is added. Given A then B (hidden) then C, completing A skips B
        /// and adds C; a DevOnly or missing mission is also passed over, while a missing link ends
        /// the walk.
        /// </summary>
        public static void Complete( MissionState missionState, GUID missionGuid )
        {
            if (!XDebug.Verify(missionState != null && missionGuid != GUID.Invalid))
            {
                return;
            }

            MissionData currentMission = WorldDatabase.Instance.GetMission( missionGuid );
            if (!XDebug.Verify( currentMission != null ))
            {
                return;
            }

            clear( missionState, currentMission );

            missionState.Complete.Add( getParentGuid( currentMission ) );

            MissionData nextMission = currentMission;
            while (nextMission != null && nextMission.FollowedBy != GUID.Invalid)
            {
                nextMission = WorldDatabase.Instance.GetMission( nextMission.FollowedBy );
                if (!XDebug.Verify( nextMission != null ))
                {
                    break;
                }
                else if (!nextMission.Hide && TryAddMission( missionState, nextMission.Guid ))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Uses Dictionary.Add, so the GUID must not already be in InProgress or the call throws.
        /// </summary>
        public static bool TryAddMission( MissionState missionState, GUID missionGuid )
        {
            MissionData currentMission = WorldDatabase.Instance.GetMission( missionGuid );
            if (currentMission != null && !currentMission.DevOnly)
            {
                missionState.InProgress.Add( missionGuid, 0 );
                return true;
            }
            else
            {
                return false;
            }
        }

        public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, GUID missionGuid)
        {
            MissionData missionData = WorldDatabase.Instance.GetMission( gameSetup.MissionGuid );
            if (XDebug.Verify(missionData != null) && missionData.GameScript != null)
            {
                script.Merge( missionData.GameScript );
            }
        }

        /// <summary>
        /// For example, player index 1 gives "Player[1].Mission[" followed by the GUID's string
        /// form and "]".
        /// </summary>
        public static string GetScriptTriggerName(int playerIndex, GUID missionGuid)
        {
            return String.Format("Player[{0}].Mission[{1}]", playerIndex, missionGuid);
        }
    }
}
