// Stand-in for the game's server: the progress that played games count (a seat's IServerPlayer, which
// advances the account's daily missions and achievements), the achievement and Maat reward claims, and
// clearing a deck's record, answered with the project's shared classes (SDailyMissionCollection,
// SAchievementCollection, SGameEventDispatcher, SRewardsController, the Maat levels of PlayerMaatDb).
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using MatchType = BrisaTec.Ccg.MatchType;

namespace GameServer
{
    public partial class StandInGameServer
    {
        /// <summary>
        /// The account's daily missions and achievements joined by one event dispatcher, with the rewards controller
        /// that pays through it. A seat's ServerPlayer: the game's increments count here.
        /// </summary>
        class ServerPlayer : IServerPlayer
        {
            readonly StandInGameServer server;
            readonly Account account;
            public readonly SAchievementCollection Achievements;
            public readonly SDailyMissionCollection Missions;
            public readonly SRewardsController Rewards;

            public ServerPlayer(StandInGameServer server, Account account)
            {
                (this.server, this.account) = (server, account);
                var data = account.Data;
                var dispatcher = new SGameEventDispatcher();
                Achievements = new SAchievementCollection(data.AchievementStateCollection ?? new List<AchievementState>());
                Missions = new SDailyMissionCollection(XDebug.LogInstance, dispatcher, data.DailyMissionStateCollection ??= new SDailyMissionStateCollection());
                dispatcher.InitializeRefereneces(Achievements, Missions);
                Rewards = new SRewardsController(XDebug.LogInstance, data, StandaloneSettingsHandle.Instance, dispatcher);
            }

            public void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount)
            {
                List<NetMessage> updates = null;
                Missions.Get(dailyMissionGuid)?.IncrementProgress(ref updates, incrementAmount);
                Keep(updates);
            }

            public void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount)
            {
                var update = Achievements.Get(achievementGuid)?.UpdateProgress(incrementAmount);
                Keep(update != null ? new List<NetMessage> { update } : null);
            }

            /// <summary>Keeps the achievement states on the account (the collection works on clones) and sends the updates.</summary>
            public void Keep(List<NetMessage> updates)
            {
                account.Data.AchievementStateCollection = Achievements.ToPersistenceFormat();
                server.reliable(account, updates);
            }
        }

        /// <summary>The seat counts the account's active missions and achievements for the match type through its own player.</summary>
        void count(Account account, PlayerSetup player, MatchType matchType)
        {
            var counter = new ServerPlayer(this, account);
            (player.ServerPlayer, player.DailyMissionCollection, player.ActiveAchievements) =
                (counter, counter.Missions.GetActiveDailyAndBreadcrumbMissionGuids(matchType), counter.Achievements.GetActiveAchievements(matchType));
        }

        /// <summary>Pays the achievement's next completed level with SAchievementCollection.TryClaimAchievement.</summary>
        void claimAchievement(Account account, AchievementRewardClaim_ClFl claim)
        {
            var player = new ServerPlayer(this, account);
            List<NetMessage> updates = null;
            player.Achievements.TryClaimAchievement(account.Data, claim.AchievementGuid, player.Rewards, ref updates, out var error, out _);
            player.Keep(updates);
            reliable(account, error == null ? new SuccessMessage(claim.Token) : new ErrorMessage(claim.Token, error));
        }

        /// <summary>The deck's record is emptied; the request is echoed, as the client clears its copy on it.</summary>
        void clearDeckRecord(Account account, ClearDeckRecordMessage clear)
        {
            var deck = account.Data.GetDeck(clear.DeckId);
            if (deck != null)
                deck.Record = null;
            reliable(account, deck != null ? new ClearDeckRecordMessage(clear.Token, clear.DeckId) : new ErrorMessage(clear.Token, "DeckNotFound"));
        }

        /// <summary>A Maat level that the account's Maat reaches pays its rewards once, as claimLevelUp pays a level's.</summary>
        void claimMaat(Account account, MaatRewardClaim_ClFe claim)
        {
            var data = account.Data;
            var level = claim.Index > 0 && claim.Index <= WorldDatabase.Instance.MaxMaatIndex ? WorldDatabase.Instance.GetPlayerMaatData(claim.Index) : null;
            if (level?.Rewards == null || data.Maat < level.Maat || data.ClaimedMaatRewards?.Get(claim.Index) == true)
            {
                reliable(account, new ErrorMessage(claim.Token, "MaatRewardNotAvailable"));
                return;
            }
            (data.ClaimedMaatRewards ??= new BitSet(WorldDatabase.Instance.MaxMaatIndex + 1)).Set(claim.Index);
            var rewards = level.Rewards.Clone();
            pay(account, rewards, "MaatReward");
            reliable(account, new MaatRewardClaim_FeCl(claim.Token, claim.Index, rewards));
        }
    }
}
