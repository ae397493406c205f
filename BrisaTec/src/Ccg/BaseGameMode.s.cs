using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Ccg;
using BrisaTec.Server;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class BaseGameMode
    {
        public static bool IsMultiplayerMatchType(MatchType matchType)
        {
            return matchType == MatchType.TwoHG ||
                matchType == MatchType.Versus ||
                matchType == MatchType.Arena ||
                matchType == MatchType.Ranked;
        }

        /// <summary>
        /// Keeps one deck chosen among the non-empty decks as it walks the list. The first
        /// non-empty deck is always taken. Each later one replaces it when GenerateInt(i + 1) returns
        /// 0, where i counts the non-empty decks seen before it. Null or empty decks neither count
        /// nor get picked. Returns null if none are usable.
        /// </summary>
        protected static Deck selectMobDeck(IRng rng, MobData mob)
        {
            var playerSaveData = PlayerSaveData.LoadMob(mob);
            if (!XDebug.Verify(playerSaveData != null)) { return null; }

            Deck selectedDeck = null;
            int i = 0;
            foreach (var deck in playerSaveData.decks)
            {
                if (deck != null && deck.Count > 0)
                {
                    if ((selectedDeck == null) || (rng.GenerateInt(i + 1) == 0))
                    {
                        selectedDeck = deck;
                    }
                    ++i;
                }
            }

            return selectedDeck;
        }

        #region Rewards
        public static MobSelector.MobEntry PickMob(IRng rng, int playerLevel)
        {
            // Mobs are weighted by BrawlWeight. Only those with a positive weight and the player
            // level inside BrawlMin..BrawlMax (inclusive) are candidates. Returns null when
            // nothing qualifies or the picked entry lacks data or a deck.
            var picker = new Picker<MobSelector.MobEntry>(entry => entry.MobData.BrawlWeight);
            foreach (var picObj in MobSelector.Entries)
            {
                if (picObj.MobData.BrawlWeight > 0 &&
                    playerLevel >= picObj.MobData.BrawlMin &&
                    playerLevel <= picObj.MobData.BrawlMax)
                {
                    picker.Add(picObj);
                }
            }
            var pickedMob = picker.Pick(rng);
            if (!XDebug.Verify(pickedMob != null && pickedMob.MobData != null && pickedMob.Deck != null))
                return null;
            return pickedMob;
        }

        protected static PlayerSetup getRandomMob(IRng rng, PlayerSetup player, int index, int level, string locale)
        {
            if (!XDebug.Verify(player != null)) { return null; }

            // The level is clamped to 1..MaxPlayerLevel so the brawl level ranges are matched
            // against a valid level.
            var pickedMob = PickMob(rng, level.Clamp(1, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel));
            if (pickedMob == null) return null;

            string name = Localization.Get(locale, pickedMob.MobData.NameKey);
            // Random brawl mobs always use Hard difficulty, so the Easy modifiers are never
            // applied to them.
            return GetMobPlayerSetup(player.id, index, GameDifficulty.Hard, pickedMob.MobData, pickedMob.Deck, name);
        }

        protected static bool initializePlayer(GameSettings gameSettings, PlayerSetup player)
        {
            if (!XDebug.Verify(player != null)) { return false; }

            if (!XDebug.Verify((player.id != DBID.Invalid) && (player.name != null))) { return false; }

            if (!XDebug.Verify(MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(player.Level) != null)) { return false; }

            if (!XDebug.Verify((player.deck != null) && (player.deck.Count > 0))) { return false; }

            // Human setup always resets AI fields and uses fixed hand and turn limits. Health
            // comes from gameSettings when present. Otherwise 2HG uses 15 and other types use 20.
            player.controller = player.id;
            player.mobGuid = GUID.Invalid;
            player.isAi = false;
            player.handsize = Globals.HandSize;
            player.HandCountMax = Globals.HandSizeMax;
            player.TurnTime = Globals.TurnTime;
            if (player.MatchType == MatchType.TwoHG)
            {
                player.health = gameSettings != null ? gameSettings.DefaultPlayerHealth2v2 : Globals.DefaultPlayerHealth2v2;
            }
            else
            {
                player.health = gameSettings != null ? gameSettings.DefaultPlayerHealth :  Globals.DefaultPlayerHealth;
            }

            player.initiative = 0;
            player.AIData = null;
            return true;
        }

        public static PlayerSetup GetMobPlayerSetup(DBID controllerId, int index, GameDifficulty difficulty, MobData mobData, Deck mobDeck, string name)
        {
            if (!XDebug.Verify(controllerId != DBID.Invalid && mobData != null && mobDeck != null)) { return null; }

            var player = new PlayerSetup();
            // The id is built from index + 1 and must be a mob id. If it is not, setup fails and
            // returns null.
            player.id = DBID.Generate(DBID.Class.Player, index + 1);
            if (!XDebug.Verify(player.id.IsMob)) { return null; }

            player.controller = controllerId;
            player.name = name;
            player.portrait = mobData.portrait;
            player.mobGuid = mobData.guid;
            player.isAi = true;
            player.Level = mobData.Level;
            // A StartingHandSize of 0 means the default of 7.
            player.handsize = (mobData.StartingHandSize != 0) ? mobData.StartingHandSize : Globals.HandSize;
            // TurnTime of 0 is used for AI players, while humans get 75.
            player.TurnTime = 0;
            player.HandCountMax = Globals.HandSizeMax;
            player.health = mobData.HitPoints;
            player.initiative = mobData.Initiative;
            if (mobData.StartingInPlayCards != null)
            {
                // The array is cloned so later edits to this player's cards leave mobData
                // untouched.
                player.StartingInPlayCards = (GUID[]) mobData.StartingInPlayCards.Clone();
            }


            if (difficulty == GameDifficulty.Easy)
            {
                // Easy modifiers are clamped: hand size 0-16, health at least 1 (up to 10000),
                // initiative -100..100.
                player.handsize = (player.handsize + mobData.StartingHandSizeModifierEasy).Clamp(0, 16);
                player.health = (player.health + mobData.HitPointModifierEasy).Clamp(1, 10000);
                player.initiative = (player.initiative + mobData.InitiativeModifierEasy).Clamp(-100, 100);
            }

            player.ConfigureDeck(mobDeck);
            player.AIData = new AIData();
            player.AIData.aiType = mobData.aiType;
            player.AIData.Initialize();
            return player;
        }

        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, DateTime serverTimeUtc, GameResult gameResult, IPlayerData playerData)
        {
            if (gameSetup == null)
                return null;

            // Daily counters are refreshed to server time before any mode computes rewards, so the
            // day's limits are current.
            playerData.RefreshDailyRewards(serverTimeUtc, serverSettings.GameSettings);

            var playerSetup = gameSetup.players.Find(ps => ps.id == playerData.AccountId);
            if (playerSetup == null)
                return null;

            // Dispatch uses the player's own MatchType; the fallback message reports
            // gameSetup.MatchType.
            switch (playerSetup.MatchType)
            {
            case MatchType.Demo:
                return null;
            case MatchType.Story:
                return MissionController.GetRewards(rng, gameSetup, gameResult, playerData);
            case MatchType.Practice:
                return Practice.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
            case MatchType.Brawl:
                return Brawl.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
            case MatchType.Gauntlet:
                    if (!XDebug.Verify(playerData.GauntletState != null)) { return null; }
                    return playerData.GauntletState.GetRewards(rng, gameSetup, serverSettings, gameResult, playerData);

            case MatchType.Arena:
                    if (!XDebug.Verify(playerData.ArenaState != null)) { return null; }
                    return playerData.ArenaState.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

            case MatchType.Versus:
                return Versus.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
            case MatchType.Ranked:
                return Ranked.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
            case MatchType.TwoHG:
                return TwoHG.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
            case MatchType.Puzzle:
                return Puzzle.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
            case MatchType.Trials:
                return Trials.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
            }
            XDebug.Verify(false, "NYI {0}", gameSetup.MatchType);
            return null;
        }

        // Returns the amount of good game currency this match (win or loss) should give
        // the player according to the type of match and its length in turns.
        public static int GetGoodGameReward(ILog log, GameSettings gameSettings, MatchType matchType, int turns)
        {
            int gameTypeMaxReward = 0;
            if (!log.Verify(gameSettings != null)) { return 0; }

            switch (matchType)
            {
            case MatchType.Arena:
                gameTypeMaxReward = gameSettings.VsPlayerArenaMaat;
                break;
            case MatchType.Ranked:
                gameTypeMaxReward = gameSettings.VsPlayerRankedMaat;
                break;
            case MatchType.Versus:
                gameTypeMaxReward = gameSettings.VsPlayerCasualMaat;
                break;
            case MatchType.TwoHG:
                gameTypeMaxReward = gameSettings.VsPlayer2v2Maat;
                break;

            // Don't give out good game for these match types.
            case MatchType.Demo:
            case MatchType.Practice:
            case MatchType.Story:
            case MatchType.Brawl:
            case MatchType.Gauntlet:
            case MatchType.Puzzle:
            case MatchType.Trials:
                return 0;

            default:
                log.LogWarning("Unhandled game mode in GetGoodGameReward()");
                return 0;
            }

            // Apply the scalers to shape the maat award based on game length/turn count.
            var gameLengthScaler = ComputeGameLengthScaler(false, true, turns);
            // The result is floored at 0, and the cast truncates: 100 * 0.755 becomes 75.
            return Math.Max(0, (int)(gameTypeMaxReward * gameLengthScaler));
        }

        public static void GetRewardsPreview(IServerSettings serverSettings,
                                             MatchType matchType,
                                             IPlayerData playerData,
                                             bool humanOpponent,
                                             out int Coin,
                                             out bool BonusCoin,
                                             out int Xp,
                                             out int EmblemChance,
                                             out int SingleCardReward)
        {
            switch (matchType)
            {
            // Ranked previews reuse the Versus preview.
            case MatchType.Ranked:
                Versus.GetRewardsPreview(serverSettings, playerData, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
                break;

            case MatchType.Versus:
                Versus.GetRewardsPreview(serverSettings, playerData, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
                break;

            case MatchType.TwoHG:
                TwoHG.GetRewardsPreview(serverSettings, playerData, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
                break;

            case MatchType.Brawl:
                Brawl.GetRewardsPreview(serverSettings, playerData, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
                break;

            case MatchType.Practice:
                Practice.GetRewardsPreview(serverSettings, playerData, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
                break;

            // Unsupported types still assign every out value to zero, as the out parameters
            // require.
            case MatchType.Demo:
            case MatchType.Trials:
            default:
                XDebug.Verify(false, "NYI {0}", matchType);
                Coin = 0;
                BonusCoin = false;
                Xp = 0;
                EmblemChance = 0;
                SingleCardReward = 0;
                break;
            }
        }

        protected static void GetStandardRewardsPreview(IServerSettings serverSettings,
                                                        IPlayerData playerData,
                                                        float rewardScaler,
                                                        bool humanOpponent,
                                                        out int Coin,
                                                        out bool BonusCoin,
                                                        out int Xp,
                                                        out int EmblemChance,
                                                        out int SingleCardReward)
        {
            GameSettings gameSettings = serverSettings.GameSettings;

            // The preview passes isWinner true and leaves the bonus pools unchanged. It shows what
            // a win would pay.
            Coin = BaseGameMode.computeTrickleGoldReward(serverSettings.GameSettings, playerData, humanOpponent, true, rewardScaler, false, out BonusCoin);
            Xp = Math.Max(0, (int)((humanOpponent ? gameSettings.VsPlayerExperience : gameSettings.VsAiExperience) * rewardScaler));

            double emblemProb = humanOpponent ? gameSettings.VsPlayerEmblemProbability : gameSettings.VsAiEmblemProbability;
            emblemProb = emblemProb * rewardScaler;
            // Converts probability to a percentage. Example: 0.25 * 1.0 gives 25.
            EmblemChance = (int)XMath.Round((float) (emblemProb * 100), 1);

            // -1 means no single-card reward to show. Otherwise it holds the daily-win index.
            SingleCardReward = -1;

            // Note: In theory it's possible for the player to get both daily win and card reward,
            //       but the client doesn't handle this so we'll focus only on daily win for now.
            for (;;/*once*/)
            {
                // Guaranteed reward for DailyWins #N where N is configured by the server.
                // Not proc chance.
                if (playerData.DailyWins >= serverSettings.GameSettings.DailyWinRewards)
                {
                    // At or past the daily limit, the limit value itself is reported.
                    SingleCardReward = serverSettings.GameSettings.DailyWinRewards;
                    return;
                }

                // These assumptions are all guaranteed/baked-into the game config.
                if (!XDebug.Verify(((humanOpponent ? gameSettings.VsPlayerDailyWinProbability : gameSettings.VsAiDailyWinProbability)*rewardScaler) >= 0.99)) { break; }
                // DailyWins must be a valid index into the daily table, because the preview does
                // not clamp it like the real reward does.
                if (!XDebug.Verify((MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable != null) && (MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count > (playerData.DailyWins)))) { break; }

                // !!! Note: If the assumptions above change, this preview code must be updated !!!
                var lootTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable[playerData.DailyWins]);
                IRng fakeRng = GlobalSingleton<ClientController>.Instance.Rng;
                if (!XDebug.Verify(lootTable != null)) { break; }
                var items = new List<Item>();
                // The client rng is used only to expand the table, to confirm that its first item
                // is a card. The preview's item choice need not match the real reward.
                if (!XDebug.Verify(lootTable.GenerateItems(items, serverSettings, playerData, fakeRng) == LootTableResult.Success)) { break; }
                if (!XDebug.Verify(items.Count > 0 && items[0].ItemTypeGuid != GUID.Invalid)) { break; }
                if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance.GetCardData(items[0].ItemTypeGuid) != null)) { break; }

                // The reported value is the count of wins before this one, matching the table
                // index the real reward uses.
                SingleCardReward = playerData.DailyWins;
                break;
            }
        }

        /// <summary>
        /// Using reasonable defaults, returns the standard rewards a player earns for completing a match
        /// @rng        A (likely) unique-per-rating-event RNG source.
        /// @playerData Local player's data, modified w/ Rewards
        /// */
        public static Rewards GetStandardRewards(IRng rng,
                                                 GameSetup gameSetup,
                                                 IServerSettings serverSettings,
                                                 IPlayerData playerData,
                                                 GameResult gameResult,
                                                 string source,
                                                 float gameTypeScaler = 1f,
                                                 bool rewardTrickleGold = true,
                                                 bool rewardExperience = true,
                                                 bool rewardDailyWins = true,
                                                 bool rewardEmblems = true,
                                                 bool rewardUnownedRelic = false,
                                                 bool rewardPortrait = true,
                                                 bool rewardCardback = true)
        {
            // The order of the checks and reward steps below fixes how many values are drawn from
            // rng. The flags that are enabled also change that count. Any reordering changes which
            // rewards the same seed produces.
            if (!XDebug.Verify(rng != null && gameResult != null && playerData != null)) { return null; }
            var playerResult = gameResult.GetPlayerResult(playerData.AccountId);

            // For now, there's no possibility of being flagged as a developer in live environments
            // so we use this as a proper check.
            if (!XDebug.Verify(playerResult != null)) { return null; }
            // Set only when a winner without the Developer flag beats a loser who has it. The dev
            // cardback is then added after all other rewards. It is skipped when the game-length
            // scaler is zero, because the method returns earlier.
            bool repRaisedAgainstUs = false;
            if (playerResult.IsWinner && ((playerResult.Flags & PlayerSetupFlags.Developer) == 0))
            {
                foreach (var otherResult in gameResult.Players)
                {
                    if (otherResult.IsLoser && ((otherResult.Flags & PlayerSetupFlags.Developer) != 0))
                    {
                        repRaisedAgainstUs = true;
                    }
                }
            }

            // Shared rewards all match types give out--they are apply as a set {gold, experience, wins, etc}
            Rewards rewards = new Rewards();
            float gameScaler = gameTypeScaler;
            
            // Factor in sufficient match completion scaler (e.g. no "cheesing" via exit early)
            gameScaler *= BaseGameMode.ComputeGameLengthScaler(playerResult.IsWinner, playerResult.HadHumanOpponent, gameResult.Turns);
            if (gameScaler == 0)
            {
                // Short-circuit if no rewards due to game length.
                return rewards;
            }

            // If 2+ players have the same matchgroupid and matchgroupid is not Invalid, then give rewards for challenge games
            DBID matchGroupId = gameSetup.players.First()?.MatchGroupId ?? DBID.Invalid;
            // The challenge bonus applies only when every player shares one valid MatchGroupId. A
            // single player with a different id, or an Invalid id on the first player, skips it.
            if ((matchGroupId != DBID.Invalid) && gameSetup.players.All(p => p.MatchGroupId == matchGroupId))
            {
                gameScaler *= Globals.RewardsScalerChallengeGame;
            }

            if (rewardTrickleGold)
            {
                // This step writes the updated bonus pool counters back to playerData, so it
                // changes state as well as adding gold.
                RewardTrickleGold(serverSettings, playerData, playerResult, gameScaler, rewards);
            }

            if (rewardExperience)
            {
                RewardExperience(serverSettings, playerResult, gameScaler, rewards);
            }

            if (rewardDailyWins)
            {
                // This is the only step here that increments playerData.DailyWins, and only when
                // its loot was granted.
                RewardDailyWin(rng, serverSettings, playerData, playerResult, gameScaler, rewards, source);
            }

            if (rewardEmblems)
            {
                RewardEmblem(rng, serverSettings, playerResult, gameScaler, rewards);
            }

            if (rewardUnownedRelic)
            {
                RewardUnownedRelic(rng, serverSettings, playerData, playerResult, gameScaler, rewards);
            }

            if (rewardPortrait)
            {
                RewardPortrait(rng, gameSetup, serverSettings, playerData, gameResult, playerResult, gameScaler, rewards);
            }

            if (rewardCardback)
            {
                RewardCardback(rng, gameSetup, serverSettings, playerData, gameResult, playerResult, gameScaler, rewards);
            }

            // End of reward logic; apply special case rewards
            if (repRaisedAgainstUs)
            {
                GUID devCardback = MTSingleton<WorldDatabase>.Instance.GetCardbacks().RhinoDevCardback;
                if (devCardback != GUID.Invalid)
                {
                    rewards.AddCardback(devCardback);
                }
            }
            return rewards;
        }

        /// <summary>
        /// Returns a 0-1 representation for how much of the game did the player play/witness.
        ///
        /// Note: Games vs A.I. give nothing unless the player wins.
        /// */
        public static float ComputeGameLengthScaler(bool isWinner, bool hadHumanOpponent, int gameTurns)
        {
            // Games against AI ignore game length entirely. A win gives the full factor of 1 and a
            // loss gives 0.
            if (!hadHumanOpponent)
            {
                return isWinner ? 1 : 0;
            }

            int minTurnsForMatchCompletion = isWinner ? Globals.RewardsScalerMinTurnsWin : Globals.RewardsScalerMinTurnsLoss;
            // A winner below the minimum turn count is not zeroed. Their t clamps to 0, so they
            // still get the minimum reward for winning.
            if (!isWinner && (gameTurns < minTurnsForMatchCompletion))
            {
                // No rewards for short losses.
                return 0;
            }

            int maxTurnsForMatchCompletion = isWinner ? Globals.RewardsScalerMaxTurnsWin : Globals.RewardsScalerMaxTurnsLoss;
            float minRewardsForCompleteMatch = isWinner ? Globals.RewardsScalerMinWin : Globals.RewardsScalerMinLoss;

            // Linear ramp from the minimum turn count to the maximum turn count, clamped to 0-1.
            // Example: min 4, max 10, min reward 0.5, 7 turns gives t = 0.5 and a result of 0.5 +
            // 0.5 * 0.5 = 0.75.
            float t = (gameTurns - minTurnsForMatchCompletion) / (float)(maxTurnsForMatchCompletion - minTurnsForMatchCompletion);
            t = Math.Min(Math.Max(t, 0), 1);
            // The final clamp keeps the result in 0-1 even if the configured minimum reward lies
            // outside that range.
            return Math.Min(Math.Max(minRewardsForCompleteMatch + t * (1 - minRewardsForCompleteMatch), 0), 1);
        }

        /// <summary>
        /// Possibly grant a single emblem to the winning player via updates to @rewards
        /// */
        protected static void RewardEmblem(IRng rng,
                                           IServerSettings serverSettings,
                                           GameResultPlayer playerResult,
                                           float rewardScaler,
                                           Rewards rewards)
        {
            // Only winners can earn emblems.
            if (!playerResult.IsWinner)
                return;

            GameSettings gameSettings = serverSettings.GameSettings;
            var matchTypeEmblemProb = playerResult.HadHumanOpponent ? gameSettings.VsPlayerEmblemProbability : gameSettings.VsAiEmblemProbability;
            matchTypeEmblemProb = matchTypeEmblemProb * rewardScaler;

            double emblemRoll = rng.GenerateDouble();
            // Strict less-than, so a probability of 0 never grants and values of 1 or more always
            // do.
            if (emblemRoll < matchTypeEmblemProb)
            {
                rewards.AddEmblems(1);
            }
        }

        /// <summary>
        /// Possibly grant a single unowned relic to the player via updates to @rewards
        /// */
        protected static void RewardUnownedRelic(IRng rng,
                                            IServerSettings serverSettings,
                                            IPlayerData playerData,
                                            GameResultPlayer playerResult,
                                            float rewardScaler,
                                            Rewards rewards)
        {
            // Losers do not receive unowned relics.
            if (!playerResult.IsWinner)
                return;

            double relicProb = playerResult.HadHumanOpponent ?
                serverSettings.GameSettings.VsPlayerRelicProbability :
                serverSettings.GameSettings.VsAiRelicProbability;
            relicProb *= rewardScaler;

            double relicProbRoll = rng.GenerateDouble();
            if (relicProbRoll < relicProb)
            {                
                // Loot table failures are ignored here, so a winning roll can still yield nothing.
                AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, MTSingleton<LootTableDatabase>.Instance.RandomUnownedRelicTable);
            }
        }

        /// <summary>
        /// Computes the amount of trickle gold the player earns for the match outcome.
        /// */
        protected static int computeTrickleGoldReward(GameSettings gameSettings,
                                                      IPlayerData playerData,
                                                      bool hadHumanOpponent,
                                                      bool isWinner,
                                                      float rewardScaler,
                                                      bool updatePlayerDataBonusState,
                                                      out bool gotBonusGold)
        {
            gotBonusGold = false;
            if (!isWinner && !hadHumanOpponent)
                return 0;

            // A zero or negative scaler returns before the pools are touched, so no bonus state
            // changes.
            if (rewardScaler <= 0f)
                return 0;

            // A win against AI, or any match against a human, pays gold. A loss against AI already
            // returned 0 above.
            int baseGold = hadHumanOpponent ? gameSettings.VsPlayerWinGold : gameSettings.VsAiWinGold;
            if (!isWinner)
            {
                // We only earn hard-coded minimal base gold in pvp losses.
                baseGold = hadHumanOpponent ? gameSettings.VsPlayerLossGold : 0;
            }
            // Math.Round uses round-half-to-even here, so 25 * 0.5 = 12.5 becomes 12.
            baseGold = (int)Math.Round((double)(baseGold * rewardScaler));

            int bonusGold = hadHumanOpponent ? gameSettings.VsPlayerWinBonusGold : gameSettings.VsAiWinBonusGold;
            if (!isWinner)
            {
                // We only earn hard-coded minimal bonus gold in pvp losses.
                bonusGold = hadHumanOpponent ? gameSettings.VsPlayerLossBonusGold : 0;
            }
            bonusGold = (int)Math.Round((double)(bonusGold * rewardScaler));
            int totalTrickleGold = ExtractTrickleGoldFromBonusPools(gameSettings, playerData, hadHumanOpponent, baseGold, bonusGold, updatePlayerDataBonusState);
            // Bonus is reported only when the pools added something beyond base gold. Receiving
            // exactly base gold means no bonus.
            gotBonusGold = totalTrickleGold > baseGold;
            return totalTrickleGold;
        }

        // Extract and return trickle gold from bonus pools.
        public static int ExtractTrickleGoldFromBonusPools(GameSettings gameSettings,
                                                           IPlayerData playerData,
                                                           bool hadHumanOpponent,
                                                           int baseGold,
                                                           int bonusGold,
                                                           bool updatePlayerDataBonusState)
        {
            // Bonus Buckets Refresh Time, Remaining Bonus Game, and Remaining Trickle-gold
            // Note: This will be refreshed just after the game is over to the latest possible server time with
            //       the intention that it could roll-over as the game is playing out. However, this means:
            //       that (a) getting rewards preview for a finished match (without also updating the player data)
            //                might reflect earned bonus other bonus data, and
            //             (b) client and server might not compute exactly the same due to not knowing the server time
            //                at the exact instant this gets executed.
            var bonusTimeUtc = playerData.LastBonusRefreshTime;
            var pveBonusEarnedToday = playerData.PveBonusEarnedToday;
            var pvpBonusEarnedToday = playerData.PvpBonusEarnedToday;
            var persistentBonusEarnedToday = playerData.PersistentBonusEarnedToday;
            var persistentBonus = playerData.PersistentBonus;

            // Compute total pool of trickle gold available
            var fullReward = bonusGold + baseGold;
            var totalTrickleGold = 0;

            if (hadHumanOpponent)
            {
                int pvpBonusRemaining = Math.Max(gameSettings.PvpBonusPerDay - pvpBonusEarnedToday, 0);
                int contribution = Math.Min(fullReward - totalTrickleGold, pvpBonusRemaining);
                pvpBonusEarnedToday += contribution;
                totalTrickleGold += contribution;
            }

            // PvE daily bonus is also drawn for matches against humans, after the PvP pool is used
            // up.
            int pveBonusRemaining = Math.Max(gameSettings.PveBonusPerDay - pveBonusEarnedToday, 0);
            int pveContribution = Math.Min(fullReward - totalTrickleGold, pveBonusRemaining);
            pveBonusEarnedToday += pveContribution;
            totalTrickleGold += pveContribution;

            // Negative stored persistent bonus counts as empty. The stored value is also kept at 0
            // or more after subtraction.
            int persistentBonusTemp = Math.Max(persistentBonus, 0);
            int persistentContribution = Math.Min(fullReward - totalTrickleGold, persistentBonusTemp);
            persistentBonusEarnedToday += persistentContribution;
            persistentBonus = (persistentBonus - persistentContribution).Max(0);
            totalTrickleGold += persistentContribution;

            // When daily bonus exhausted, use the base amount
            if (totalTrickleGold < baseGold)
            {
                var baseAmountAward = baseGold - totalTrickleGold;
                if (hadHumanOpponent)
                {
                    pvpBonusEarnedToday += baseAmountAward;
                }
                else
                {
                    pveBonusEarnedToday += baseAmountAward;
                }
                totalTrickleGold += baseAmountAward;
            }
            
            // Possibly update bonus state on player data
            if (updatePlayerDataBonusState)
            {
                // The refresh time is written back unchanged. It is carried along with the other
                // counters it belongs to.
                playerData.LastBonusRefreshTime = bonusTimeUtc;
                playerData.PveBonusEarnedToday = pveBonusEarnedToday;
                playerData.PvpBonusEarnedToday = pvpBonusEarnedToday;
                playerData.PersistentBonusEarnedToday = persistentBonusEarnedToday;
                playerData.PersistentBonus = persistentBonus;
            }
            return totalTrickleGold;
        }

        public static int EstimateTrickleGoldReward(GameSettings gameSettings,
                                                    IPlayerData playerData,
                                                    bool hadHumanOpponent,
                                                    bool isWinner,
                                                    float gameTypeScaler,
                                                    out bool gotBonusCoin)
        {
            return computeTrickleGoldReward(gameSettings, playerData, hadHumanOpponent, isWinner, gameTypeScaler, false, out gotBonusCoin);
        }

        /// <summary>
        /// Computes and quantizes the amount of trickle gold the player balance should
        /// be increased by and updates @rewards with that balance.
        /// */
        protected static void RewardTrickleGold(IServerSettings serverSettings,
                                                IPlayerData playerData,
                                                GameResultPlayer playerResult,
                                                float rewardScaler,
                                                Rewards rewards)
        {
            // Compute total amount of gold the player earns for the match outcome (win/lose)
            bool earnedBonusCoin;
            var totalTrickleGold = computeTrickleGoldReward(serverSettings.GameSettings, playerData, playerResult.HadHumanOpponent, playerResult.IsWinner, rewardScaler, true, out earnedBonusCoin);
            if (totalTrickleGold > 0)
            {
                rewards.AddGold(totalTrickleGold);
            }
        }

        /// <summary>
        /// Evaluates the LootTable identified by @lootTableGuid and updates @rewards
        /// with the results of the evaluation.
        /// */
        protected static bool AddRewardsFromLootTable(IServerSettings serverSettings,
                                                      IPlayerData playerData,
                                                      IRng rng,
                                                      Rewards rewards,
                                                      GUID lootTableGuid)
        {
            if (!XDebug.Verify(playerData != null)) { return false; }

            if (!XDebug.Verify(lootTableGuid != GUID.Invalid)) { return false; }
            var lootTable = MTSingleton<LootTableDatabase>.Instance.Get(lootTableGuid);
            if (!XDebug.Verify(lootTable != null)) { return false; }

            var loot = new List<Item>();
            if (!XDebug.Verify(lootTable.GenerateItems(loot, serverSettings, playerData, rng) == LootTableResult.Success)) { return false; }

            // markLoot is passed as true for every loot-table reward added through this helper.
            return rewards.AddLootTableResults(loot, sanityCheck: true);
        }

        /// <summary>
        /// Evaluates the potential for the player to get a random unowned portait award
        /// and applies the results to @rewards
        /// */
        protected static void RewardPortrait(IRng rng,
                                             GameSetup gameSetup,
                                             IServerSettings serverSettings,
                                             IPlayerData playerData,
                                             GameResult gameResult,
                                             GameResultPlayer playerResult,
                                             float rewardScaler,
                                             Rewards rewards)
        {
            // Losers do not receive portraits
            if (!playerResult.IsWinner)
                return;

            // Portrait props depend on match type
            var portraitCandidates = new HashSet<GUID>();
            if (playerResult.HadHumanOpponent)
            {
                double portraitProb = serverSettings.GameSettings.VsPlayerPortraitProbability;
                portraitProb *= rewardScaler;

                // Randomly power 'random portrait' from portrait pool
                if (rng.GenerateDouble() < portraitProb)
                {
                    var lootTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.RandomPortraitTable);
                    if (XDebug.Verify(lootTable != null))
                    {
                        var loot = new List<Item>();
                        // An empty exclusion set is passed, so owned portraits may be rolled. They
                        // are filtered out below.
                        if (XDebug.Verify(lootTable.GenerateItems(loot, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success))
                        {
                            foreach (Item outItem in loot)
                            {
                                portraitCandidates.Add(outItem.ItemTypeGuid);
                            }
                        }
                    }
                }
            }
            else
            {
                double portraitProb = serverSettings.GameSettings.VsAiPortraitProbability;
                portraitProb *= rewardScaler;

                // Randomly power 'random portrait' from portrait pool
                var roll = rng.GenerateDouble();
                XDebug.Log("vs ai portrait proc: {0}", roll);
                if (roll < portraitProb)
                {
                    // Take the first mob opponent's portrait as candidate
                    PlayerSetup mobSetup = null;
                    // Only the first AI player other than this account is considered, in setup
                    // order.
                    foreach (var match in gameSetup.players)
                    {
                        if ((match.id != playerResult.AccountId) && match.isAi)
                        {
                            mobSetup = match;
                            break;
                        }
                    }

                    if (mobSetup != null)
                    {
                        portraitCandidates.Add(mobSetup.portrait);
                    }
                }
            }

            // Apply to rewards; only award unowned portraits
            foreach (var portraitGuid in portraitCandidates)
            {
                var playerPortraitData = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(portraitGuid);
                // Unknown, hidden or already unlocked portraits are skipped, so a winning roll can
                // grant nothing.
                if ((playerPortraitData == null) ||
                    playerPortraitData.Hidden ||
                    playerData.UnlockedPlayerPortraits.Contains(portraitGuid))
                {
                    continue;
                }
                rewards.AddPortrait(portraitGuid);
            }
            return;
        }

        /// <summary>
        /// Evaluates the potential for the player to get a cardback and applies the results
        /// to @rewards
        /// */
        protected static void RewardCardback(IRng rng,
                                             GameSetup gameSetup,
                                             IServerSettings serverSettings,
                                             IPlayerData playerData,
                                             GameResult gameResult,
                                             GameResultPlayer playerResult,
                                             float rewardScaler,
                                             Rewards rewards)
        {
            // Losers do not receive cardbacks
            if (!playerResult.IsWinner)
                return;
            
            // Cardback props depend on match type
            double cardbackProb = 0;
            if (playerResult.HadHumanOpponent)
            {
                cardbackProb = serverSettings.GameSettings.VsPlayerCardbackProbability;
                cardbackProb = cardbackProb * rewardScaler;
            }
            else
            {
                // Don't get a cardback chance unless it is a ranked match
                if (playerResult.MatchType == MatchType.Ranked)
                {
                    cardbackProb = serverSettings.GameSettings.VsAiCardbackProbability;
                    cardbackProb = cardbackProb * rewardScaler;
                }
            }

            // Randomly power cardback from cardback
            if (cardbackProb > 0 && (rng.GenerateDouble() < cardbackProb))
            {
                var lootTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.RandomCardbackTable);
                if (XDebug.Verify(lootTable != null))
                {
                    var loot = new List<Item>();
                    if (XDebug.Verify(lootTable.GenerateItems(loot, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success))
                    {
                        foreach (Item outItem in loot)
                        {
                            // Every item generated is added as a cardback, with no ownership
                            // filter.
                            rewards.AddCardback(outItem.ItemTypeGuid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes and quantizes the amount of experience the player balance should
        /// be increased by and updates @rewards with that balance.
        /// */
        protected static void RewardExperience(IServerSettings serverSettings,
                                               GameResultPlayer playerResult,
                                               float rewardScaler,
                                               Rewards rewards)
        {
            // Losers do not receive experience
            if (!playerResult.IsWinner)
                return;

            GameSettings gameSettings = serverSettings.GameSettings;

            // Apply the scalers to shape the experience award based on game length/turn count.
            int baseXP = playerResult.HadHumanOpponent ? gameSettings.VsPlayerExperience : gameSettings.VsAiExperience;
            // Rounds half to even, then adds only positive amounts.
            baseXP = (int)Math.Round((double)(baseXP * rewardScaler));

            if (baseXP > 0)
            {
                rewards.AddExperience(baseXP);
            }
        }

        /// <summary>
        /// Updates the player "wins today" count and updates @rewards with loot-table
        /// rewards for the daily win
        ///
        /// Notes:
        ///    - There are no daily-win rewards after N wins.
        /// */
        protected static void RewardDailyWin(IRng rng,
                                             IServerSettings serverSettings,
                                             IPlayerData playerData,
                                             GameResultPlayer playerResult,
                                             float rewardScaler,
                                             Rewards rewards,
                                             string source)
        {
            // Losers do not receive daily-wins
            if (!playerResult.IsWinner)
                return;

            // Daily win chance depends on match type
            GameSettings gameSettings = serverSettings.GameSettings;
            var dailyWinsProb = playerResult.HadHumanOpponent ? gameSettings.VsPlayerDailyWinProbability : gameSettings.VsAiDailyWinProbability;
            dailyWinsProb = dailyWinsProb * rewardScaler;
            
            // Won enough today (configured per server)
            if (playerData.DailyWins >= serverSettings.GameSettings.DailyWinRewards)
            {
                return;
            }

            if (rng.GenerateDouble() >= dailyWinsProb)
            {
                return;
            }

            if (!XDebug.Verify((MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable != null) && (MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count > 0))) { return; }

            // Grant the previous player daily win count loot table loot.
            // So daily win #1 (previous wins==0) uses the first loot table
            // and daily win #2 (previous wins==1) uses loot table #2
            var dailyWinLootTableIndex = Math.Min(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count - 1, playerData.DailyWins);
            // When loot generation fails, the win is not counted and no metric is written.
            if (!AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable[dailyWinLootTableIndex]))
                return;

            // Record daily win to player-data; add contributing reward to @rewards
            var dailyWin = playerData.DailyWins+1;
            playerData.DailyWins = dailyWin;
            XDebug.Log("Player={0}; AccountId={1}; Received daily reward. DailyReward#={2};", playerData.Name, playerData.AccountId, dailyWin);

            // Write metrics for daily rewards granted to players.
            SMetrics.Instance.BeginWrite(new SMetricsDailyWinReward(playerData.AccountId, dailyWin, source));
        }
        #endregion
    }
}
