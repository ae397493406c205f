// Stand-in for the game's server: the account's own requests (registering a guest, decks, crafting,
// challenges, daily missions, ranked seasons and leagues, level-up rewards, the weekly chest, name,
// profile, match history, finding players), answered with the project's shared classes
// (AccountDataShared, Deck.Validate, the rarity data, SDailyMissionCollection, SeasonInfo/LeagueInfo/
// Ranking, SStoreWeeklyChest, SRewardsController, PlayerProfileData, ClientSocial's name filter).
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using MatchType = BrisaTec.Ccg.MatchType;

namespace GameServer
{
    public partial class StandInGameServer
    {
        class Challenge { public DBID Id; public Account Challenger, Challenged; public bool Accepted; public HashSet<Account> Queued = new HashSet<Account>(); }

        readonly Dictionary<DBID, Challenge> challenges = new Dictionary<DBID, Challenge>();
        readonly Dictionary<DBID, LeagueInfo> leagues = new Dictionary<DBID, LeagueInfo>();
        SeasonInfo season;

        void linkRegister(Account account, LinkRegisterRhinoAccount_ClFe link)
        {
            var error = AccountDataShared.ValidateEmail(link.Email).Concat(AccountDataShared.ValidatePassword(link.Password)).FirstOrDefault()
                ?? (accounts.Values.Any(a => a.Email == link.Email) ? Globals.ErrorEmailInUseKey : null);
            if (error != null)
            {
                reliable(account, new ErrorMessage(link.Token, error));
                return;
            }
            (account.Email, account.Password, account.GuestPassword) = (link.Email, Encoding.UTF8.GetBytes(link.Password), null);
            account.Data.Email = link.Email;
            account.Data.SetFlag(PlayerDataStatusFlags.IsGuestAccount, false);
            reliable(account, new SuccessMessage(link.Token));
            reliable(account, new GuestAccountRegisteredMessage(account.Id, link.Email));
        }

        void changeName(Account account, ChangePlayerNameMessage change)
        {
            var error = AccountDataShared.ValidatePlayerName(null, change.Name).FirstOrDefault()
                ?? (accounts.Values.Any(a => a != account && a.Data.Name == change.Name) ? Globals.ErrorNameTaken : null);
            if (error == null)
                account.Data.Name = change.Name;
            reliable(account, error == null ? new SuccessMessage(change.Token) : new ErrorMessage(change.Token, error));
        }

        /// <summary>A new deck gets an id; the deck is validated against the account's collection and relics, kept and sent back.</summary>
        void saveDeck(Account account, SaveDeckMessage_ClFe save)
        {
            var deck = save.Deck;
            if (deck == null || string.IsNullOrEmpty(deck.Name))
            {
                reliable(account, new ErrorMessage(save.Token, Globals.ErrorInvalidDeck));
                return;
            }
            deck.Validate(account.Data.Collection, account.Data.PlayerModifiers, false, Settings.GameSettings);
            if (!deck.Dbid.IsValid)
                deck.Dbid = DBID.Generate(DBID.Class.Deck);
            deck.LastModified = XTime.Seconds;
            account.Data.SetDeck(deck);
            account.Data.RetrievedDecks.Add(deck.Dbid);
            reliable(account, new DeckDataMessage(deck));
            reliable(account, new SaveDeckMessage_FeCl(save.Token, deck.Dbid));
        }

        void deleteDeck(Account account, DeleteDeckMessage delete)
        {
            account.Data.DeckList.Remove(delete.DeckId);
            account.Data.RetrievedDecks.Remove(delete.DeckId);
        }

        /// <summary>Equips one of the account's decks; the answer names the deck equipped.</summary>
        void equipDeck(Account account, SetEquippedDeckMessage equip)
        {
            var decks = account.Data.DeckList;
            if (decks.HasDeck(equip.DeckId))
                decks.Equipped = equip.DeckId;
            reliable(account, new SetEquippedDeckMessage(equip.Token, decks.Equipped));
        }

        /// <summary>The essence a card's rarity makes or unmakes, as ClientController.GetMakeAmount/GetUnmakeAmount compute it from the game data.</summary>
        static int craftAmount(CardData card, bool make)
        {
            var rarity = WorldDatabase.Instance.GetRarityData(card.rarity);
            var settings = Settings.GameSettings;
            var multipliers = make ? settings.CraftingMakeMultipliers : settings.CraftingUnmakeMultipliers;
            float multiplier = multipliers != null && multipliers.Length > (int)card.rarity ? multipliers[(int)card.rarity] : 0f;
            if (!make && card.type == CardType.Wild && settings.CraftingUnmakeWildMultipliers?.Length > (int)card.rarity)
                multiplier *= settings.CraftingUnmakeWildMultipliers[(int)card.rarity];
            return rarity == null ? 0 : XMath.Max((int)((make ? rarity.make : rarity.unmake) * multiplier), 0);
        }

        void setEssence(Account account, int essence)
        {
            account.Data.Essence = essence;
            reliable(account, new PropertyChange_FeCl<int>(Property.Essence, essence));
        }

        void makeCard(Account account, MakeCard_ClFe make)
        {
            var data = account.Data;
            var card = CardDatabase.Instance.GetCardData(make.CardGuid);
            var wild = make.UseWild && card != null ? CardDatabase.Instance.GetWildCardToCraft(card) : GUID.Invalid;
            int cost = card != null ? craftAmount(card, true) : 0;
            if (card == null || (make.UseWild ? !data.Collection.RemoveCard(wild, 1) : data.Essence < cost))
            {
                reliable(account, new ErrorMessage(make.Token, make.UseWild ? "NoWildCard" : "NotEnoughEssence"));
                return;
            }
            if (!make.UseWild)
                setEssence(account, data.Essence - cost);
            data.Collection.AddCard(card.guid, 1, XTime.Milliseconds);
            reliable(account, new MakeCard_FeCl(make.Token, card.guid, (int)data.Collection.GetCardCount(card.guid), wild, wild.IsValid ? data.Collection.GetCardCount(wild) : 0));
        }

        void unmakeCard(Account account, UnmakeCard_ClFe unmake)
        {
            var data = account.Data;
            var card = CardDatabase.Instance.GetCardData(unmake.CardGuid);
            if (card == null || !data.Collection.RemoveCard(card.guid, 1))
            {
                reliable(account, new ErrorMessage(unmake.Token, "NoCardToUnmake"));
                return;
            }
            setEssence(account, data.Essence + craftAmount(card, false));
            reliable(account, new UnmakeCard_FeCl(unmake.Token, card.guid, (int)data.Collection.GetCardCount(card.guid)));
        }

        /// <summary>
        /// Copies above the deck maximum for their rarity. A preview answers the totals; otherwise the copies go,
        /// and Essence carries the balance before them, as AutoUnmakePanel adds each card's essence on top of it.
        /// </summary>
        void autoUnmake(Account account, AutoUnmake_ClFe auto)
        {
            var data = account.Data;
            var cards = new List<AutoUnmake_FeCl.Info>();
            foreach (var info in data.Collection.ToList())
            {
                var card = CardDatabase.Instance.GetCardData(info.Key);
                var max = card != null ? GameDatabase.GetMaxCountInDeckByRarity(card.rarity) : info.Value.Count;
                if (info.Value.Count > max)
                    cards.Add(new AutoUnmake_FeCl.Info(info.Key, (int)(info.Value.Count - max), (int)(info.Value.Count - max) * craftAmount(card, false)));
            }
            int count = cards.Sum(c => c.count), essence = cards.Sum(c => c.essence);
            if (auto.Preview)
            {
                reliable(account, new AutoUnmake_FeCl(auto.Token, count, essence, cards));
                return;
            }
            foreach (var info in cards)
                data.Collection.SetCardCount(info.guid, data.Collection.GetCardCount(info.guid) - (uint)info.count);
            reliable(account, new AutoUnmake_FeCl(auto.Token, count, data.Essence, cards));
            setEssence(account, data.Essence + essence);
        }

        ClientSocialFriend friend(Account account) => new NameIdPair(account.Id, account.Data.Name).ToClientSocialFriend();

        /// <summary>
        /// A 1v1 challenge to a followed or following player who is online. On accept both players are queued
        /// for the challenge (QueueChallengeGame) and the game goes on deck through the matchmaking path.
        /// </summary>
        void challenge(Account account, SocialAction_ClFe action)
        {
            accounts.TryGetValue(action.AccountId, out var other);
            challenges.TryGetValue(action.GameId, out var found);
            switch (action.Action)
            {
                case SocialAction.Challenge1v1 when other != null && other.Connection != null && !other.Social.IsBlocking(account.Id)
                    && (account.Social.IsFollowing(other.Id) || other.Social.IsFollowing(account.Id)):
                    {
                        var c = new Challenge { Id = DBID.Generate(DBID.Class.Game), Challenger = account, Challenged = other };
                        challenges[c.Id] = c;
                        reliable(account, new SocialActionChallenge_FeCl(action.Token, SocialAction.Challenge1v1, friend(other), c.Id, account.Data.EquippedDeckId));
                        reliable(other, new SocialAction_FeCl(0, SocialAction.Challenge1v1By, friend(account), c.Id));
                        return;
                    }
                case SocialAction.AcceptChallenge when found != null && found.Challenged == account && !found.Accepted:
                    found.Accepted = true;
                    reliable(account, new SocialActionAcceptChallenge_FeCl(action.Token, SocialAction.AcceptChallenge, friend(found.Challenger), found.Id, account.Data.EquippedDeckId));
                    reliable(found.Challenger, new SocialAction_FeCl(0, SocialAction.AcceptChallengeBy, friend(account), found.Id));
                    foreach (var a in new[] { found.Challenged, found.Challenger }.Where(a => !found.Queued.Contains(a)))
                        queueChallenge(found, a, 0);
                    return;
                case SocialAction.DeclineChallenge when found != null && found.Challenged == account:
                case SocialAction.CancelChallenge when found != null && found.Challenger == account:
                    {
                        challenges.Remove(found.Id);
                        var by = action.Action == SocialAction.DeclineChallenge ? SocialAction.DeclineChallengeBy : SocialAction.CancelChallengeBy;
                        var otherSide = found.Challenger == account ? found.Challenged : found.Challenger;
                        reliable(account, new SocialAction_FeCl(action.Token, action.Action, friend(otherSide), found.Id));
                        reliable(otherSide, new SocialAction_FeCl(0, by, friend(account), found.Id));
                        return;
                    }
            }
            reliable(account, new SocialAction_FeCl(action.Token, action.Action, other != null ? friend(other) : null, action.GameId, "ChallengeNotAvailable"));
        }

        void queueChallenge(Account account, QueueChallengeGame_ClFe queue)
        {
            if (challenges.TryGetValue(queue.MatchGroupId, out var c) && (c.Challenger == account || c.Challenged == account))
                queueChallenge(c, account, queue.Token);
            else
                reliable(account, new QueueChallengeGame_FeCl(queue.Token, "ChallengeNotFound"));
        }

        void queueChallenge(Challenge c, Account account, ulong token)
        {
            c.Queued.Add(account);
            reliable(account, new QueueChallengeGame_FeCl(token, c.Id, c.Challenger.Id, account.Data.EquippedDeckId));
            if (!c.Accepted || c.Queued.Count < 2)
                return;
            challenges.Remove(c.Id);
            var game = new Game();
            var setup = new GameSetup(DBID.Generate(DBID.Class.Game), rng.GenerateUint(uint.MaxValue), MatchType.Versus, GameMode.FreeForAll);
            foreach (var a in new[] { c.Challenger, c.Challenged })
            {
                game.Humans.Add(a);
                setup.players.Add(playerSetup(a, a.Data.EquippedDeckId, MatchType.Versus));
            }
            game.Setup = setup;
            games[setup.id] = game;
            reliable(c.Challenger, new SocialAction_FeCl(0, SocialAction.BeginChallenge, friend(c.Challenged), c.Id));
            reliable(c.Challenged, new SocialAction_FeCl(0, SocialAction.BeginChallenge, friend(c.Challenger), c.Id));
            foreach (var a in game.Humans)
                reliable(a, new MatchOnDeck_FeCl(0, DBID.Invalid, setup.id, MatchType.Versus, 2, 30000, false));
        }

        SDailyMissionCollection missions(Account account)
        {
            return new SDailyMissionCollection(XDebug.LogInstance, new SGameEventDispatcher(), account.Data.DailyMissionStateCollection ??= new SDailyMissionStateCollection());
        }

        void claimMission(Account account, DailyMissionClaim_ClFe claim)
        {
            var changed = default(PersistenceTableAsFlags);
            var result = missions(account).TryClaim(claim.Token, claim.DailyMissionGuid, account.Data, rewardsController(account), ref changed);
            if (result.Success)
                reliable(account, result.Result);
            else
                reliable(account, new ErrorMessage(claim.Token, result.Error.ErrorMsg));
        }

        void rerollMission(Account account, DailyMissionReroll_ClFe reroll)
        {
            var collection = missions(account);
            var result = collection.Reroll(Settings.GameSettings, account.Data, reroll.MissionGuid);
            if (result.Success)
                reliable(account, new DailyMissionRerollResponse_FeCl(reroll.Token, reroll.MissionGuid,
                    collection.SerializeForClient().DailyMissions.Find(m => m.Guid == result.Result.Guid), collection.LastReroll));
            else
                reliable(account, new ErrorMessage(reroll.Token, result.Error.ErrorMsg));
        }

        void nextMissions(Account account)
        {
            var added = missions(account).RefreshDailyMissions(account.Data, Settings, out _);
            if (added != null)
                reliable(account, new DailyMissionsAdded_FeCl(added, account.Data.DailyMissionStateCollection.LastDailyMissionRefresh));
        }

        /// <summary>The current season from the game data; its tiers each hold league 0.</summary>
        SeasonInfo currentSeason()
        {
            var data = WorldDatabase.Instance.seasondb.GetCurrent();
            if (data != null && season?.Index != data.Index)
            {
                season = new SeasonInfo(data.Index, data.Dbid, data.Start, data.End) { Name = data.Name };
                season.Init();
            }
            return data != null ? season : null;
        }

        LeagueInfo league(DBID id)
        {
            if (!leagues.TryGetValue(id, out var found))
                leagues[id] = found = new LeagueInfo(SeasonInfo.GetTierFromLeagueDbid(id), SeasonInfo.GetIndexFromLeagueDbid(id), id);
            return found;
        }

        /// <summary>An invalid id asks for the season; a league id for that league and its ladder.</summary>
        void rankedInfo(Account account, GetRankedInfo_ClFe get)
        {
            var info = currentSeason();
            if (info == null)
                reliable(account, new ErrorMessage(get.Token, "NoSeason"));
            else if (!get.Id.IsValid)
                reliable(account, new GetRankedInfo_FeCl(get.Token, (uint)info.Index + 1, DBID.Invalid, Json.Write(info.Clone(Localization.English), ClientServerConnection.DefaultSerializationFlags)));
            else
                reliable(account, new GetRankedInfo_FeCl(get.Token, (uint)league(get.Id).Ladder.Count + 1, get.Id, Json.Write(league(get.Id), ClientServerConnection.DefaultSerializationFlags)));
        }

        /// <summary>The player joins the first league of the tier that their rank points in the season reach.</summary>
        void joinLeague(Account account, JoinLeague_ClFe join)
        {
            var data = account.Data;
            var info = currentSeason();
            if (info == null)
            {
                reliable(account, new ErrorMessage(join.Token, "NoSeason"));
                return;
            }
            int rp = Ranking.HasRanking(data.Ranking, info.Index) ? data.Ranking.GetLatestRP : 0;
            var tier = Ranking.GetRankTierFromRP(rp);
            var id = info.GenerateLeagueDbid(tier, 0);
            var name = SeasonInfo.GetLeagueName(Localization.English, tier, 0);
            if (!league(id).Ladder.Any(e => e.Id == account.Id))
                league(id).Add(new LeagueInfo.LadderEntry(account.Id, data.Portrait, data.Name, rp));
            (data.Ranking ??= new Ranking()).JoinLeague(info.Index, id, name, rp);
            reliable(account, new JoinLeague_FeCl(join.Token, info.Index, id, name, rp));
        }

        void claimLevelUp(Account account, LevelUpRewardClaim_ClFe claim)
        {
            var data = account.Data;
            var level = WorldDatabase.Instance.GetPlayerLevelData(claim.Level);
            if (level?.Rewards == null || claim.Level > data.Level || data.ClaimedLevelRewards?.Get(claim.Level) == true)
            {
                reliable(account, new ErrorMessage(claim.Token, "LevelRewardNotAvailable"));
                return;
            }
            (data.ClaimedLevelRewards ??= new BitSet(WorldDatabase.Instance.MaxPlayerLevel + 1)).Set(claim.Level);
            var rewards = level.Rewards.Clone();
            pay(account, rewards, "LevelUpReward");
            reliable(account, new LevelUpRewardClaim_FeCl(claim.Token, claim.Level, rewards));
        }

        void openWeeklyChest(Account account, WeeklyChestOpen_ClFe open)
        {
            var response = new SStoreWeeklyChest(new WeeklyChest(account.Data)).OpenChest(Settings, account.Data);
            response.Token = open.Token;
            if (response.Rewards != null)
                pay(account, response.Rewards, "WeeklyChest");
            reliable(account, response);
        }

        class WeeklyChest : IStoreWeeklyChestDataAccessor
        {
            readonly PlayerData data;
            public WeeklyChest(PlayerData data) { this.data = data; }
            public int Emblems { get => data.Emblems; set => data.Emblems = value; }
            public System.DateTime LastOpen { get => data.WeeklyChestLastOpen; set => data.WeeklyChestLastOpen = value; }
            public System.DateTime EnergyTimestamp { get => data.WeeklyChestEnergyTimestamp; set => data.WeeklyChestEnergyTimestamp = value; }
            public ulong ChestSeed { get => data.WeeklyChestSeed; set => data.WeeklyChestSeed = value; }
            public GameSettings GameSettings => Settings.GameSettings;
        }

        void playerProfile(Account account, GetPlayerProfile_ClFe get)
        {
            if (!accounts.TryGetValue(get.Account, out var other))
            {
                reliable(account, new ErrorMessage(get.Token, "PlayerNotFound"));
                return;
            }
            var data = other.Data;
            reliable(account, new GetPlayerProfile_FeCl(get.Token, new PlayerProfileData
            {
                Id = other.Id, Online = other.Connection != null, Name = data.Name, Pic = data.Portrait, Level = data.Level, XP = data.Experience,
                Maat = data.Maat, Wins = data.PlayStats.Wins, Ranking = data.Ranking, FavoriteCard = data.FavoriteCard,
                Cards = PlayerProfileData.GetCollectionCompletionCount(data.Collection), MatchHistory = data.MatchHistory,
            }));
        }

        void findPlayer(Account account, SocialFindPlayer_ClFe find)
        {
            var search = (find.SearchText ?? "").ToLowerInvariant();
            reliable(account, new SocialFindPlayerResults_FeCl(find.Token, accounts.Values
                .Where(a => ClientSocial.DefaultNameFilter(a.Data.Name, search) && (!find.OnlineOnly || a.Connection != null))
                .Take(find.MaxResults).Select(a => new NameIdPair(a.Id, a.Data.Name))));
        }
    }
}
