/*
 * Drives a logged-in guest through the client's own request calls and checks both the client's
 * view and the server-side account fetched with server.GetAccount. Each test starts with
 * LoginGuest and then edits the returned Account's Data directly to reach cases the client cannot
 * set up itself, such as exact essence, flags, removed unlocks or missions marked complete.
 * Request and Reload wrap the two recurring patterns: register a handler and then send, and reload
 * player data and wait for it. Until polls for each asynchronous answer. Every test uses the
 * ClientFixture's single server and client through the Client collection, so xUnit runs them one
 * after another.
 */
using System.Text;

namespace BrisaTec.Tests
{
    // The account's requests through the client's own calls against the stand-in server.
    [Collection("Client")] public class ServerRequestsTests
    {
        readonly StandInGameServer server;
        /// <summary>
        /// The fixture is shared by the whole collection, so every test here talks to the same
        /// server instance.
        /// </summary>
        public ServerRequestsTests(ClientFixture fixture) { server = fixture.Server; }

        /// <summary>
        /// Logs in as a guest, asks for the collection, and waits until both the collection and the
        /// social data are present, so callers can use Cc.Collection and Cc.Social at once. Returns
        /// the server's own Account for that id; its Data is the server-side copy the tests read
        /// and mutate.
        /// </summary>
        Account LoginGuest()
        {
            TestHelpers.LoginGuest(true);
            Cc.RetrieveCollection();
            Assert.True(Until(() => Cc.HasCollection && Cc.Social != null));
            return server.GetAccount(Cc.AccountId);
        }

        // Sends a request as the screens do (a handler under the request's token) and waits for the answer.
        static NetMessage Request(Func<ulong, NetMessage> request)
        {
            NetMessage reply = null;
            // RegisterMessageHandler runs as an argument, before Send, so the handler is in place
            // under the token before the message leaves and the reply cannot arrive unhandled.
            Cc.Send(request(Cc.RegisterMessageHandler(null, (m, c) => reply = m)));
            // The handler takes whatever comes back, error messages included, so callers cast the
            // reply or pass it to Error to tell success from refusal.
            Assert.True(Until(() => reply != null));
            return reply;
        }

        /// <summary>
        /// Gives null for any reply that is not an ErrorMessage, so comparing against an expected
        /// code also fails when the request succeeded.
        /// </summary>
        static string Error(NetMessage m) => (m as ErrorMessage)?.Error;

        // As each main-menu load does (MainMenu2.onLogin): the server's player data replaces the client's copy.
        static void Reload()
        {
            bool got = false;
            // Kept in a local because unregistering needs the same delegate instance that was
            // registered.
            MessageResponseTable.MessageHandler reloaded = m => got = true;
            Cc.MessageHandler.Register(EMessage.GetPlayerData, reloaded);
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => got));
            // Removed again because the client outlives this call and later reloads would
            // otherwise keep setting a finished local.
            Cc.MessageHandler.Unregister(EMessage.GetPlayerData, reloaded);
        }

        [Fact]
        public void GuestRegisters_LogsInWithPasswordAfterRestart_EmailInUseRefused()
        {
            LoginGuest();
            // Kept to check that the password login after the restart reaches the same account the
            // guest became.
            var id = Cc.AccountId;
            // The guest's Register button (RegisterWarningPanel.ShowPanel) finds its notification; the panel's prefab is engine content.
            var menu = new GameObject("MainMenu").AddComponent<MainMenu2>();
            RegisterWarningPanel.ShowPanel();
            Assert.Equal("RegisterWarning", LoginNotificationDatabase.Instance.Get(new GUID(1087711092680551396UL)).Name);
            Object.Destroy(menu.gameObject);
            // "pending" means no answer yet, because the callback receives null on success and an
            // error code on refusal.
            string error = "pending";
            Cc.LinkRegisterRhinoAccount("gil@example.com", "pw1", BrisaTec.Base.CancellationToken.None, e => error = e);
            Assert.True(Until(() => error != "pending") && error == null);
            // The client's own player data drops the guest flag once registration completes.
            Assert.True(Until(() => !Cc.PlayerData.GetFlag(PlayerDataStatusFlags.IsGuestAccount)));
            // Logging in as a guest again, the same email must now be refused.
            LoginGuest();
            Cc.LinkRegisterRhinoAccount("gil@example.com", "pw2", BrisaTec.Base.CancellationToken.None, e => error = e);
            // error is still null from the first registration, so the wait is for any non-null
            // code.
            Assert.True(Until(() => error != null) && error == "EmailInUse");

            // Disconnecting, destroying the controller and rebuilding the first scenes before Init
            // means the login below runs on a newly started client with no session carried over.
            Cc.Disconnect();
            Object.DestroyImmediate(Cc.gameObject);
            BrisaTecStart.Program.MakeFirstScenesContent();   // the restarted program's first scenes
            Cc.Init(false);
            // A null result from Login is treated as success here; the password goes as UTF-8
            // bytes.
            Assert.Null(Login(LP.LoginWithPassword("gil@example.com", Encoding.UTF8.GetBytes("pw1"), null, null, null, null)));
            Assert.Equal(id, Cc.AccountId);
        }

        [Fact]
        public void SaveEquipDelete_ServerDeckListFollows()
        {
            // data is the server's copy of the player; Cc.DeckList is the client's, and the test
            // compares the two.
            var data = LoginGuest().Data;
            var starter = Cc.DeckList.Equipped;
            var deck = Cc.CreateDeck("Second");
            deck.Cards = new CardList();
            // Four copies of one card give the server-side deck a count to check.
            deck.Cards.AddCard(new GUID(200001), 4);
            bool saved = false;
            Cc.SaveDeck(deck, () => saved = true);
            // LastEditedDeck holds the id the saved deck received, which the following steps use.
            Assert.True(Until(() => saved) && Cc.LastEditedDeck.IsValid);
            var id = Cc.LastEditedDeck;
            Assert.True(Until(() => Cc.DeckList.HasDeck(id)) && data.GetDeck(id).Count == 4);
            Cc.SetEquippedDeck(id);
            // The starter is deleted only after the new deck is equipped, and the server must end
            // with the new deck equipped and the starter gone.
            Cc.DeleteDeck(starter);
            Assert.True(Until(() => data.DeckList.Equipped == id && !data.DeckList.HasDeck(starter)));
            // Both sides must list the same deck ids in the same order.
            Assert.Equal(data.DeckList.Decks.Select(d => d.Dbid), Cc.DeckList.Decks.Select(d => d.Dbid));
        }

        [Fact]
        public void MakeUnmakeAutoUnmake_EssenceAndCount_UnpaidAndMissingRefused()
        {
            var data = LoginGuest().Data;
            GUID sprite = new GUID(200001), smite = new GUID(200006);   // common (make 40, unmake 10), rare
            // Exactly one common's make cost, so one make leaves 0 and a second is refused.
            data.Essence = 40;
            string error = "pending";
            Cc.MakeCard(sprite, false, e => error = e);
            Assert.True(Until(() => error != "pending") && error == null);
            // The server copy is already updated when the answer arrives; the client's copy
            // follows and is polled on the next line. A count of 5 after one make means the
            // account began with 4.
            Assert.True(data.Essence == 0 && data.Collection.GetCardCount(sprite) == 5);
            Assert.True(Until(() => Cc.Essence == 0 && Cc.Collection.GetCardCount(sprite) == 5));
            Cc.MakeCard(sprite, false, e => error = e);
            // error is null after the successful make, so the wait is for any non-null code.
            Assert.True(Until(() => error != null) && error == "NotEnoughEssence");

            // The preview (true) reports one copy worth 10 essence while the server's count stays
            // at 5.
            var preview = (AutoUnmake_FeCl)Request(t => new AutoUnmake_ClFe(t, true));
            Assert.True(preview.Count == 1 && preview.Essence == 10 && data.Collection.GetCardCount(sprite) == 5);
            // The real run (false) removes that copy: 5 becomes 4, and essence goes from 0 to 0 +
            // 10 = 10.
            Request(t => new AutoUnmake_ClFe(t, false));
            Assert.True(data.Essence == 10 && data.Collection.GetCardCount(sprite) == 4);

            // Reset because error is null from the previous success.
            error = "pending";
            Cc.UnmakeCard(sprite, e => error = e);
            // A manual unmake of a common: essence 10 + 10 = 20, copies 4 → 3.
            Assert.True(Until(() => error != "pending") && error == null && data.Essence == 20 && data.Collection.GetCardCount(sprite) == 3);
            Assert.True(Until(() => Cc.Essence == 20 && Cc.Collection.GetCardCount(sprite) == 3));
            data.Collection.SetCardCount(smite, 0);   // the client still shows a copy; the server has none
            Cc.UnmakeCard(smite, e => error = e);
            // The refusal leaves the server's essence unchanged at 20.
            Assert.True(Until(() => error != null) && error == "NoCardToUnmake" && data.Essence == 20);
        }

        [Fact]
        public void ChallengeFollowedPlayer_AcceptStartsGameForBoth()
        {
            // A second connection driven by hand: Get finds a message it received that matches the
            // predicate, and Send answers for it.
            var bob = new RawPlayer(server);
            LoginGuest();
            // The challenge below goes to a player the guest already follows.
            ClientSocialManager.Instance.Follow("Bob", bob.Id, GUID.Invalid, DateTime.UtcNow, MatchType.None, DBID.Invalid);
            Assert.True(Until(() => Cc.Social.IsFollowing(bob.Id)));
            ClientSocialManager.Instance.Challenge(SocialAction.Challenge1v1, "Bob", bob.Id, GUID.Invalid);
            SocialAction_FeCl challenged = null;
            // The assignment inside the lambda keeps Bob's notice; its GameId names the match
            // group that both sides use from here on.
            Assert.True(Until(() => (challenged = bob.Get<SocialAction_FeCl>(m => m.Action == SocialAction.Challenge1v1By)) != null));
            Assert.True(Until(() => Cc.Social.CurrentChallenge?.MatchGroupId == challenged.GameId));
            // Bob accepts with the match-group id from the notice he was given.
            bob.Send(new SocialAction_ClFe(0, Cc.AccountId, SocialAction.AcceptChallenge, challenged.GameId));
            MatchOnDeck_FeCl onDeck = null;
            // Both sides must hear that the match is on deck before either one confirms.
            Assert.True(Until(() => Cc.IsMatchOnDeck && (onDeck = bob.Get<MatchOnDeck_FeCl>(m => true)) != null));
            Assert.True(bob.Get<QueueChallengeGame_FeCl>(m => m.MatchGroupId == challenged.GameId) != null && Cc.MatchQueueMatchType == MatchType.Versus);
            // Each side confirms readiness, the client through its own call and Bob with the
            // on-deck game id.
            Cc.MatchReady();
            bob.Send(new MatchOnDeck_ClFe(onDeck.GameId, true));
            Assert.True(Until(() => Cc.IsInGame && bob.Get<StartMultiplayerGame_FeCl>(m => true) != null));
            Assert.Contains(Cc.GetGameSetup().players, p => p.id == bob.Id);
            // Ends the match; the checks that follow use a local Challenge only.
            Cc.EndCombat();

            // A slot whose player accepted and then left starts the next invitee unaccepted (Challenge.Remove).
            var challenge = new Challenge(MatchType.Versus, DBID.Invalid, new NameIdPair(Cc.AccountId, "Me"), DBID.Invalid);
            challenge.Add(SocialAction.Challenge1v1, new NameIdPair(bob.Id, "Bob"));
            // In a 1v1, one accepted invitee is enough for the challenge to auto-begin; Remove
            // reports true for a player who is present.
            Assert.True(challenge.Accept(bob.Id) && challenge.CanAutoBegin && challenge.Remove(bob.Id));
            challenge.Add(SocialAction.Challenge1v1, new NameIdPair(DBID.Generate(DBID.Class.Player, 99), "Cal"));
            Assert.False(challenge.CanAutoBegin);
        }

        [Fact]
        public void DailyMissions_ClaimCompleteOnce_IncompleteRefused_RerollOncePerRefresh()
        {
            var data = LoginGuest().Data;
            // The flag is set on the server's data before the refresh hands out missions.
            data.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
            SDailyMissionCollection.RefreshDailyMissions();
            Assert.True(Until(() => data.DailyMissionStateCollection?.DailyMissions?.Count == 3));
            // Reloads player data so the client sees the three new missions.
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasDailyMissionCollection && Cc.DailyMissionCollection.DailyAndBreadcrumbMissions.Count() == 3));
            var missions = data.DailyMissionStateCollection.DailyMissions.ToList();
            // Only the first mission is complete, so the second one can show the incomplete
            // refusal.
            missions[0].IsComplete = true;
            int gold = data.Gold;
            // Registers the reward callback, waits, and returns whatever reply came back, success
            // or error.
            NetMessage Claim(GUID guid) { NetMessage r = null; Cc.ClaimDailyMissionReward(guid, Cc, (m, c) => r = m); Assert.True(Until(() => r != null)); return r; }
            Assert.Equal("DailyMissionIncomplete", Error(Claim(missions[1].Guid)));
            Assert.IsType<DailyMissionClaimResponse_FeCl>(Claim(missions[0].Guid));
            // The reward is that mission's RewardGold, and a claimed mission leaves the client's
            // collection, so claiming it again below answers DailyMissionNotFound.
            Assert.True(data.Gold == gold + DailyMissionDatabase.Instance.Get(missions[0].Guid).RewardGold && Cc.DailyMissionCollection.Get(missions[0].Guid) == null);
            Assert.Equal("DailyMissionNotFound", Error(Claim(missions[0].Guid)));

            NetMessage reroll = null;
            Cc.DailyMissionReroll(missions[1].Guid, (m, c) => reroll = m);
            Assert.True(Until(() => reroll != null));
            var rerolled = ((DailyMissionRerollResponse_FeCl)reroll).Mission.Guid;
            // A reroll swaps the mission: the new guid is present and the old one gone.
            Assert.True(Cc.DailyMissionCollection.Get(rerolled) != null && Cc.DailyMissionCollection.Get(missions[1].Guid) == null);
            reroll = null;
            Cc.DailyMissionReroll(missions[2].Guid, (m, c) => reroll = m);
            // A second reroll before the next refresh is refused.
            Assert.True(Until(() => reroll != null) && Error(reroll) == "DailyMissionsRerollUnavailable");
        }

        [Fact]
        public void RankedSeasonLeagueAndLadder()
        {
            var account = LoginGuest();
            // One ranking node for season 0 at 10500 RP, which the assertions below place in
            // Silver.
            account.Data.Ranking = new Ranking { Data = new List<Ranking.Node> { new Ranking.Node(0, DBID.Invalid, 10500, 10500) } };
            // Sends the client's current sequence id; the answer raises it to 1.
            Cc.Send(new GetRankedInfo_ClFe(0, Cc.SeasonInfoSequenceId, DBID.Invalid));
            Assert.True(Until(() => Cc.SeasonInfoSequenceId == 1) && Cc.CurrentSeason == 0);
            Assert.Equal("Season One", Cc.SeasonInfo.Name);   // the season and its leagues named from the string table
            Assert.StartsWith("Welcome", Cc.SeasonInfo.Welcome);
            Assert.All(Cc.SeasonInfo.Tiers.Values.SelectMany(t => t.Leagues.Values), l => Assert.EndsWith(" League", l.Name));
            var joined = (JoinLeague_FeCl)Request(t => new JoinLeague_ClFe(t));
            Assert.True(joined.League.IsValid && joined.RP == 10500);
            Assert.Equal("Silver League", joined.Name);
            Assert.Equal(RankTier.Silver, Ranking.GetLeagueTier(Cc.Ranking, Cc.CurrentSeason));
            Assert.Equal("Silver League", Cc.Ranking.GetLeagueName(Cc.SeasonInfo, Cc.CurrentSeason));   // the overview's league
            Assert.Equal("S1", Cc.Ranking.GetRankCode(Cc.CurrentSeason));   // the overview's rank code: RankFmt over RankCode2 and the level
            Assert.Equal(joined.League, account.Data.Ranking.GetLeague(0));
            // Asks for the Silver ladder of the joined league; its sequence id leaving 0 shows the
            // ladder arrived.
            Cc.Send(new GetRankedInfo_ClFe(0, Cc.SeasonInfoSequenceId, 0, RankTier.Silver, joined.League));
            Assert.True(Until(() => Cc.GetLeagueSequenceId(joined.League) != 0));
        }

        // The brawl's and story's mobs are named from the string table.
        [Fact]
        public void OpponentsNamedFromTheStringTable()
        {
            LoginGuest();
            Cc.BeginSinglePlayerBrawl();
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Brawl));
            // players[1] is the brawl's opponent.
            Assert.Equal("Brawler", Cc.GetGameSetup().players[1].name);
            Cc.EndCombat();
            // The first mission in database order that is not hidden.
            Cc.BeginStoryMission(WorldDatabase.Instance.missiondb.inorder.First(m => !m.Hide).Guid, 0);
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Story));
            Assert.Equal(new[] { "Hero", "Brawler" }, Cc.GetGameSetup().players.Select(p => p.name));
            Cc.EndCombat();
        }

        // The player's choices kept by the server; Unmake's deck list.
        [Fact]
        public void ChoicesKeptAcrossPlayerData_LockedPortraitAndUnownedCardbackRefused()
        {
            var data = LoginGuest().Data;
            GUID second = new GUID(500001), background = new GUID(510001), trim = new GUID(510002), card = new GUID(200003);
            var haste = CardAbilityDatabase.Instance.GetByName("Haste").guid;
            NetMessage reply = null;
            // Starts on the default portrait and switches to the second; the call itself must
            // return true.
            Assert.True(Cc.Portrait == Globals.DefaultPlayerPortrait && Cc.ChangePlayerProfile(second, m => reply = m));   // PortraitSelectionUi.ClickOk
            Assert.True(Until(() => reply != null) && reply is SetPlayerProfileDataMessage && Cc.Portrait == second);
            // The card back tabs' favourite toggle and CardInfoPanel.onClickFavorite wait for the echo.
            NetMessage Favorite(string option, GUID guid) => Request(t => new SetOptionMessage(t, option, (long)guid.value));
            Assert.All(new[] { Favorite("favcardbackmaterial", background), Favorite("favcardbacktrim", trim), Favorite("favcard", card) }, m => Assert.IsType<SetOptionMessage>(m));
            Cc.SetHint(Hint.Zoom);
            Cc.SetDifficulty(GameDifficulty.Hard);
            Cc.SetShowAbilityTooltip(haste, false);
            Cc.SaveAbilityTooltipSettings();   // GuidePanel
            (data.Flags, data.Collection.Cards[card].Flags) = (data.Flags | PlayerDataStatusFlags.HasNewCards, CardList.Flags.New);   // a pack's cards
            Cc.ClearNewCards();   // CardCollectionUi's Back
            // Reload replaces the client's copy with the server's, so every check below reads what
            // the server kept rather than what the client set locally.
            Reload();
            Assert.True(Cc.Portrait == second && ArtDatabase.Instance.GetFilename(Cc.Portrait) != null);   // shown with its art (CardUtil.LoadTexture)
            Assert.True(Cc.FavoriteCard == card && Cc.FavoriteCardback.CardbackBackground == background && Cc.FavoriteCardback.CardbackTrim == trim);
            Assert.True(Cc.SHints.Get(Hint.Zoom) == 1 && Cc.Difficulty == GameDifficulty.Hard && !Cc.GetShowAbilityTooltip(haste));
            Assert.True(!Cc.HasNewCards() && !Cc.Collection.Cards[card].IsNew);

            data.UnlockedPlayerPortraits.Remove(Globals.DefaultPlayerPortrait);   // the client still lists it as unlocked
            reply = null;
            Cc.ChangePlayerProfile(Globals.DefaultPlayerPortrait, m => reply = m);
            // The refusal leaves the server's portrait on the second one.
            Assert.True(Until(() => reply != null) && Error(reply) == "PortraitLocked" && data.Portrait == second);
            data.UnlockedCardbacks.Remove(background);
            // All three are refused: a cardback no longer unlocked, a card guid used as trim, and
            // the trim guid used as background.
            Assert.All(new[] { Favorite("favcardbackmaterial", background), Favorite("favcardbacktrim", card), Favorite("favcardbackmaterial", trim) }, m => Assert.Equal("InvalidCardback", Error(m)));
            // The earlier favourite background survives the refusals on the server.
            Assert.Equal(background, data.FavoriteCardback.CardbackBackground);

            bool saved = false, all = false;   // Unmake (CraftingPanel.ConfirmUnmakeCoroutine) for a player with two decks
            // Saving a second deck gives the player two decks before the reload.
            Cc.SaveDeck(Cc.CreateDeck("Second"), () => saved = true);
            Assert.True(Until(() => saved));
            Reload();
            Cc.RetrieveAllDecks(ok => all = ok);
            // After the reload, fetching all decks must give one digest per deck.
            Assert.True(Until(() => all) && Cc.HasAllDecks && Cc.DeckDigests.Count == 2);
        }

        [Fact]
        public void LevelUpRewardAndWeeklyChest_PaidOnce()
        {
            var data = LoginGuest().Data;
            (data.Level, data.Emblems) = (2, Cc.GameSettings.WeeklyChestEmblemCost);
            int gold = data.Gold;
            var claimed = (LevelUpRewardClaim_FeCl)Request(t => new LevelUpRewardClaim_ClFe(t, 2));
            // The level-2 reward adds 100 gold and records level 2 as claimed, so the repeat claim
            // is refused.
            Assert.True(claimed.Rewards.Count == 1 && data.Gold == gold + 100 && data.ClaimedLevelRewards.Get(2));
            Assert.Equal("LevelRewardNotAvailable", Error(Request(t => new LevelUpRewardClaim_ClFe(t, 2))));

            string error = "pending"; Rewards rewards = null;
            Cc.OpenWeeklyChest((r, e) => (rewards, error) = (r, e));
            Assert.True(Until(() => error != "pending") && error == null && rewards.Count == 1);
            // Opening spends every emblem, and the chest adds another 100 gold, for gold + 200 in
            // all.
            Assert.True(data.Emblems == 0 && data.Gold == gold + 200);
            // The client's emblem count is taken before the refused open so it can be compared
            // after.
            error = "pending"; int emblems = Cc.PlayerData.Emblems;
            Cc.OpenWeeklyChest((r, e) => error = e);
            Assert.True(Until(() => error != "pending") && error == "WeeklyChestOnCooldown");
            Assert.Equal(emblems, Cc.PlayerData.Emblems);   // a refused open takes no emblems from the client's count
        }

        [Fact]
        public void NameProfileHistoryFindPlayer_UnknownNameFindsNone()
        {
            var account = LoginGuest();
            var other = server.AddAccount("quin@example.com", new byte[] { 1 }, "Quincy");
            NetMessage reply = null;
            // Appending the account id's incrementor keeps the new name tied to this account.
            Cc.ChangePlayerName("Zed" + Cc.AccountId.GetIncrementor(), m => reply = m);
            Assert.True(Until(() => reply != null) && reply is SuccessMessage && account.Data.Name == Cc.PlayerName);
            reply = null;
            Cc.ChangePlayerName("Quincy", m => reply = m);
            // The name already held by the other account is refused.
            Assert.True(Until(() => reply != null) && Error(reply) == "ErrorPlayerNameInUse");

            var profile = ((GetPlayerProfile_FeCl)Request(t => new GetPlayerProfile_ClFe(t, other.Id))).Data;
            // The other account has no connection, so its profile reports offline.
            Assert.True(profile.Name == "Quincy" && profile.Level == other.Data.Level && !profile.Online);
            // A one-player versus game entered into a fresh server-side match history, so the
            // client's history request returns exactly one entry.
            var setup = new GameSetup(DBID.Generate(DBID.Class.Game), 1, MatchType.Versus, GameMode.FreeForAll) { players = { new PlayerSetup { id = account.Id, MatchType = MatchType.Versus } } };
            (account.Data.MatchHistory = new MatchHistory(account.Id)).EnterGame(setup, account.Id);
            Cc.Send(new GetMatchHistoryMessage_ClFe(Cc.AccountId));
            Assert.True(Until(() => Cc.PlayerData.MatchHistory?.Count == 1));

            // Opening one's own profile asks for a link code (PlayerProfileDetailsPanel.UpdateProfileData); the answer has
            // no code, and no refusal reaches the default handler, where the main menu's onErrorMessage shows its dialog.
            NetMessage refusal = null; XResult<string>? link = null;
            MessageResponseTable.MessageHandler dialog = m => refusal = m;
            Cc.DefaultMessageHandler.Register(EMessage.Error, dialog);
            Cc.LinkOAuthBrowser(r => link = r);
            Assert.True(Until(() => link != null));
            Cc.DefaultMessageHandler.Unregister(EMessage.Error, dialog);
            Assert.True(!link.Value.IsFaulted && link.Value.Result == null && refusal == null);

            // Searching by the prefix "quin" finds the other account.
            var found = (SocialFindPlayerResults_FeCl)Request(t => new SocialFindPlayer_ClFe(t, "quin", 10, false));
            Assert.Contains(found.Results, r => r.AccountId == other.Id);
            Assert.Empty(((SocialFindPlayerResults_FeCl)Request(t => new SocialFindPlayer_ClFe(t, "nobody-by-this-name", 10, false))).Results);
        }
    }
}
