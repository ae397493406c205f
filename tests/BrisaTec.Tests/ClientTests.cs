global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading;
global using BrisaTec.Ccg;
global using BrisaTec.Util;
global using GameServer;
global using UnityEngine;
global using Xunit;
global using static BrisaTec.Tests.TestHelpers;
global using LP = BrisaTec.Ccg.ClientController.LoginParameters;
global using Object = UnityEngine.Object;
using System.Text;

// One engine loop and one ClientController per process: test classes must not step frames at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaTec.Tests
{
    // The client's own classes against the stand-in game server on 127.0.0.1.
    public class ClientFixture : IDisposable
    {
        public readonly StandInGameServer Server = new StandInGameServer();
        public ClientFixture()
        {
            BrisaTecStart.Program.MakeFirstScenesContent();   // the first scenes' content, as the start makes it
            PlayerPrefs.SetString("ServerAddress", Server.Address);
            MTSingleton<ClientSettings>.Instance.SiteConfigUrl = Server.SiteConfigUrl;
            ClientController.ApplicationInitialize();
            // Every scene of the game has a camera: the empty scene the tests load on a scene change gets one.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        }
        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// Tests in this collection run one after another on the same ClientController, so most of them
    /// begin with a fresh login rather than relying on state an earlier test left.
    /// </summary>
    [Collection("Client")] public class ClientTests
    {
        readonly StandInGameServer server;
        /// <summary>
        /// One password shared by every registered test account, so a login sends the same bytes
        /// AddAccount stored.
        /// </summary>
        static readonly byte[] Pw = Encoding.UTF8.GetBytes("secret");

        public ClientTests(ClientFixture fixture) { server = fixture.Server; }

        /// <summary>
        /// Registers the account on the server, with the part of the address before '@' as its
        /// display name, and logs in with the password. It returns the server-side Account so a
        /// test can change its data directly and watch the client catch up.
        /// </summary>
        Account LoginRegistered(string email)
        {
            var account = server.AddAccount(email, Pw, email.Split('@')[0]);
            // Set before logging in; the restart test later expects RememberMe and token login to
            // still be available from what was saved.
            Cc.RememberMe = true;
            Assert.Null(Login(LP.LoginWithPassword(email, Pw, null, null, null, null)));
            return account;
        }

        [Fact]
        public void LoginGuestPasswordToken_PingKeepsLink_WrongPasswordRefused()
        {
            // The fixture's PlayerPrefs entry is already in effect here, before any login.
            Assert.Equal(server.Address, Cc.ServerAddress);
            LoginGuest();
            Assert.True(Cc.IsLoggedIn && Cc.AccountId.IsValid);
            // Login disconnects first when a link is open, so this password login replaces the
            // guest session rather than adding a second one.
            var account = LoginRegistered("ann@example.com");
            Assert.Equal(account.Id, Cc.AccountId);
            // LastPing is set on the server's side, so a non-zero value shows the client's pings
            // reach it while the client stays logged in.
            Assert.True(Until(() => account.LastPing != 0) && Cc.IsLoggedIn);
            // Uses the account id and token the password login just left in LoginInfo.
            Assert.Null(Login(LP.LoginWithToken(Cc.LoginInfo.AccountId, Cc.LoginInfo.Token, null, null, null)));
            // The refused password comes back as the failure text, and the client is left logged
            // out rather than kept on its earlier session.
            Assert.Equal("InvalidCredentials", Login(LP.LoginWithPassword("ann@example.com", Encoding.UTF8.GetBytes("wrong"), null, null, null, null)));
            Assert.False(Cc.IsLoggedIn);
        }

        [Fact]
        public void ReconnectAfterDrop_ResendsUnacknowledged()
        {
            var account = LoginRegistered("rita@example.com");
            Assert.True(Until(() => account.LastPing != 0));
            Cc.DropConnection();
            Assert.True(Until(() => Cc.IsReconnecting));
            // Gold changes on the server only after reconnecting has begun, so the client can see
            // 4321 only if the request it buffered is resent once the link is back.
            account.Data.Gold = 4321;
            Cc.RetrievePlayerData(force: true);   // buffered while reconnecting, resent after
            Assert.True(Until(() => Cc.ConnectionState == ConnectionState.LoggedIn && Cc.Gold == 4321));
        }

        [Fact]
        public void FramingSequenceAcknowledgement()
        {
            // A bare connection outside ClientController, used to check the framing and sequencing
            // pieces directly.
            var link = new ClientServerConnection();
            link.ConnectTimeout = TimeSpan.FromSeconds(5);
            link.Connect(server.Address);
            Assert.True(Until(() => link.IsConnected));
            link.Send(new ClientHelloMessage(7, "test"), 0);
            ClientServerConnection.MessageDesc reply = default;
            // ReceiveMessage returns a description whose Message stays null until a whole message
            // has arrived; the lambda keeps the last one read in reply.
            Assert.True(Until(() => (reply = link.ReceiveMessage()).Message != null));
            // The greeting echoes the hello's token 7 and carries sequence 0, as the hello itself
            // was sent.
            Assert.True(reply.Message is GreetingsMessage && reply.Message.Token == 7 && reply.Seq == 0);
            link.Close();

            var bytes = new byte[8];
            // The return value is the number of bytes written; a length of 300 takes 2 of the 8.
            Assert.Equal(2, MessageBuffers.EncodeMessageLength(bytes, 8, 300));
            var buffers = new MessageBuffers();
            // GetReadBuffer hands out the buffer and the offset where incoming bytes go. Copying
            // the two encoded bytes there and calling SetReadCount(2) lets GetMessageLength decode
            // 300 back.
            var read = buffers.GetReadBuffer(0, out int offset, out _);
            Array.Copy(bytes, 0, read, offset, 2);
            buffers.SetReadCount(2);
            Assert.Equal(300, buffers.GetMessageLength());

            var reliable = new NetMessageReliableBuffer();
            var sink = new ClientServerConnection();
            // The first message with sequence 1 is accepted and a repeat of sequence 1 is refused
            // as a duplicate.
            Assert.True(reliable.ProcessReceivedMessageSeq(sink, 1));
            Assert.False(reliable.ProcessReceivedMessageSeq(sink, 1));
            for (int i = 0; i < 3; i++) reliable.EnqueueReliableMessage(EMessage.Log, "{}", null, out _);
            // With three reliable messages queued, an acknowledgement up to 2 removes two and
            // leaves one. An acknowledgement of 9, past anything queued, returns false.
            Assert.True(reliable.RemoveAcknowledgedReliableMessages(2));
            Assert.Equal(1, reliable.UnacknowledgedMessageCount);
            Assert.False(reliable.RemoveAcknowledgedReliableMessages(9));
            // Only the start of the sent text is checked: a header carrying 42, then the payload's
            // first character.
            Assert.StartsWith("1:42{", NetMessageReliableProtocol.GetStringForSend("{}", 42));
        }

        [Fact]
        public void PlayerDataInventoryDecks()
        {
            LoginGuest();
            Cc.RetrievePlayerData(true);
            Cc.GetInventory(true);
            Cc.RetrieveDecklist();
            // The three requests were sent together; waiting on all three flags shows each answer
            // arrived.
            Assert.True(Until(() => Cc.HasPlayerData && Cc.HasInventory && Cc.HasDecklist));
            bool got = false;
            // The callback reports whether the equipped deck came back; HasDeck then confirms the
            // client kept it.
            Cc.RetrieveDeck(Cc.DeckList.Equipped, ok => got = ok);
            Assert.True(Until(() => got && Cc.HasDeck(Cc.DeckList.Equipped)));
        }

        [Fact]
        public void MatchmakingOnlineMatch_ActionsRelayed_ResultAndRewards()
        {
            LoginGuest();
            Cc.RetrieveDecklist();
            Assert.True(Until(() => Cc.HasDecklist));
            var opponent = new RawPlayer(server);
            GameResult result = null;
            // Registered before queueing so the result message cannot arrive before there is a
            // handler for it.
            Cc.MessageHandler.Register(EMessage.GameResult, m => result = ((GameResultMessage_FeCl)m).GameResult);
            Cc.JoinMatchmakingQueue(MatchType.Versus, 0);
            // Both players queue for Versus, so the server can pair them.
            opponent.Send(new EnterMatchmakingQueue_ClFe(0, MatchType.Versus, DBID.Invalid, 0));
            Assert.True(Until(() => Cc.IsMatchOnDeck));
            Cc.MatchReady();
            // The opponent confirms the same game id the client was offered, after the client's
            // MatchReady.
            opponent.Send(new MatchOnDeck_ClFe(Cc.MatchOnDeckGameId, true));
            Assert.True(Until(() => Cc.IsInGame && opponent.Get<StartMultiplayerGame_FeCl>(m => true) != null));
            // An invalid action is still relayed: the opponent receives a GameActionMessage_FeCl
            // for it.
            Cc.SendGameAction(0, 0, GameAction.Invalid, 0, 0, 0);
            Assert.True(Until(() => opponent.Get<GameActionMessage_FeCl>(m => true) != null));
            // The opponent leaving makes the client the winner, with rewards in its player result.
            opponent.Send(new ExitGameMessage_ClFe(0, Cc.GameId));
            Assert.True(Until(() => result != null));
            Assert.True(result.IsWinner(Cc.AccountId));
            Assert.NotNull(result.GetPlayerResult(Cc.AccountId).Rewards);
            Cc.EndCombat();
        }

        [Fact]
        public void SinglePlayerModesStartThroughBegin()
        {
            // These modes start from the equipped deck, so player data and the deck list must be
            // loaded first.
            LoginGuest(true);
            void Started(Action begin, MatchType type)
            {
                begin();
                Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup()?.MatchType == type), type.ToString());
                Cc.EndCombat();
            }
            Started(() => Cc.BeginSinglePlayerPractice(Cc.DeckList.Equipped), MatchType.Practice);
            Started(Cc.BeginSinglePlayerBrawl, MatchType.Brawl);
            // The first mission in order that isn't hidden.
            Started(() => Cc.BeginStoryMission(WorldDatabase.Instance.missiondb.inorder.First(m => !m.Hide).Guid, 0), MatchType.Story);
            Started(() => Cc.BeginPuzzleGame(WorldDatabase.PuzzleDatabase.Data[0].guid), MatchType.Puzzle);
            // An arena bout enters a match queue instead of starting a game; cancelling leaves no
            // queue behind for later tests.
            Cc.BeginArenaBout(0);
            Assert.True(Until(() => Cc.InMatchQueue && Cc.MatchQueueMatchType == MatchType.Arena));
            Cc.CancelMatchQueue();
        }

        [Fact]
        public void GauntletArenaTrialsCrucibleStart()
        {
            LoginGuest(true);
            // Null means no answer yet; true or false is the server's answer.
            bool? gauntlet = null, arena = null;
            Cc.StartGauntlet(true, ok => gauntlet = ok);
            Assert.True(Until(() => gauntlet == true) && Cc.GauntletState.State == GauntletState.EState.Drafting && Cc.GauntletInProgress);
            Cc.StartArena(true, ok => arena = ok);   // entry fee refused: a guest has no gold
            Assert.True(Until(() => arena == false));
            // Gold is set to exactly the fee, so a successful start leaves the account at 0, as
            // asserted next.
            server.GetAccount(Cc.AccountId).Data.Gold = Cc.GameSettings.ArenaEntryFeeGold;
            Cc.StartArena(true, ok => arena = ok);
            Assert.True(Until(() => arena == true) && Cc.ArenaState.DraftState != null && server.GetAccount(Cc.AccountId).Data.Gold == 0);

            // The Trials panel is the BrawlPanel (BeginSinglePlayerBrawl); the server's Trials setup is a brawl against a Trials mob.
            Cc.Send(new StartSinglePlayerGameMessage_ClFe(MatchType.Trials, GUID.Invalid, Cc.DeckList.Equipped));
            // For Trials the mode is checked on the second player's setup, not on the game setup's
            // own MatchType.
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup()?.players[1].MatchType == MatchType.Trials));
            Cc.EndCombat();

            CrucibleState crucible = null, loaded = null; GameSetup setup = null;
            Cc.StartCrucible(Cc.DeckList.Equipped, (s, e) => crucible = s);
            Assert.True(Until(() => crucible != null));
            Cc.GetCrucibleState((s, d) => loaded = s);
            Assert.True(Until(() => loaded?.Id == crucible.Id));
            // Node 1's match is a Gauntlet-typed game against an AI, with the client in seat 0.
            Cc.StartCrucibleMatch(crucible.Id, 1, (g, e) => setup = g);
            Assert.True(Until(() => setup != null));
            Assert.True(setup.players[0].id == Cc.AccountId && setup.players[1].isAi && setup.MatchType == MatchType.Gauntlet);
        }

        [Fact]
        public void StoreGoldPackCode_RealMoneyRefused()
        {
            var account = LoginRegistered("sam@example.com");
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasPlayerData));
            account.Data.Gold = 100000;
            // The first gold-priced SKU that grants a pack; buying one takes its PriceGold from
            // 100000.
            var sku = StoreSkuDatabase.Instance.ByGuid.Values.First(s => s.PriceGold > 0 && s.Action == StoreAction.GrantPack);
            PurchaseResult? bought = null;
            Cc.BuyStoreItem(Currency.Gold, sku.Guid, 1, r => bought = r);
            Assert.True(Until(() => bought != null));
            Assert.Equal(PurchaseResult.ResolutionT.Succeeded, bought.Value.Resolution);
            Assert.Equal(100000 - sku.PriceGold, account.Data.Gold);

            // The pack bought above sits in the server-side inventory; opening it returns a
            // non-empty card list.
            var pack = account.Data.Inventory.Items.First(i => Item.IsBooster(i.ItemTypeGuid)).ItemTypeGuid;
            List<GUID> cards = null;
            Cc.OpenPack(pack, (c, e) => cards = c, 0);
            Assert.True(Until(() => cards != null) && cards.Count > 0);

            var gold = new Rewards(); gold.AddGold(50);
            server.Codes["GIFT"] = gold;
            // "pending" tells "no answer yet" apart from a null error, which means success.
            string error = "pending"; Rewards granted = null;
            Cc.RedeemCode("GIFT", (e, r) => { error = e; granted = r; });
            Assert.True(Until(() => error != "pending") && error == null && granted.Count == 1);
            // The same code a second time is refused as already redeemed.
            Cc.RedeemCode("GIFT", (e, r) => error = e);
            Assert.True(Until(() => error == "RedemptionCodeAlreadyRedeemed"));

            PurchaseResult? refused = null;
            // No Until here: the refusal is already set when BuyStoreItem returns.
            Cc.BuyStoreItem(Currency.RealMoney, sku.Guid, 1, r => refused = r);   // through the start's PaymentHandler
            Assert.Equal(PurchaseResult.Failed(PaymentHandler.DisabledError), refused.Value);
            // A payment handler on a fresh GameObject; its purchase fails asynchronously, so this
            // one is awaited.
            var steam = new GameObject().AddComponent<SteamPaymentHandler>();
            refused = null;
            steam.PurchaseStoreItem(sku.Guid, r => refused = r);
            Assert.True(Until(() => refused != null) && refused.Value.Resolution == PurchaseResult.ResolutionT.Failed);
        }

        [Fact]
        public void SettingsAndSavedLoginKeptAcrossRestart()
        {
            var account = LoginRegistered("lea@example.com");
            Cc.IsHintsEnabled = false;
            Cc.SetLoginOnDisk(true);
            Cc.SaveLoginInfo();
            SettingsController.Instance.SetVolume(SettingsController.EAudio.Music, 0.25f);
            // Saved explicitly before the controller and settings objects are destroyed, so the
            // restart reads the values from disk.
            PlayerPrefs.Save();
            Cc.Disconnect();
            // Destroying both objects stands for the program's restart; the settings are rebuilt
            // with Init and must return the saved volume 0.25.
            Object.DestroyImmediate(Cc.gameObject);
            Object.DestroyImmediate(SettingsController.Instance.gameObject);
            SettingsController.GetOrCreateInstance().Init();
            Assert.Equal(0.25f, SettingsController.Instance.GetVolume(SettingsController.EAudio.Music, false));
            BrisaTecStart.Program.MakeFirstScenesContent();   // the restarted program's first scenes
            var restarted = ClientController.Instance;
            restarted.Init(false);
            Assert.Equal(account.Id, restarted.LoginInfo.AccountId);
            Assert.True(restarted.RememberMe && restarted.CanLoginWithToken);
            Assert.Equal(server.Address, restarted.ServerAddress);
            Assert.False(restarted.IsHintsEnabled);
            Assert.True(restarted.LoginOnDisk);
            Assert.Null(Login(LP.LoginWithToken(restarted.LoginInfo.AccountId, restarted.LoginInfo.Token, null, null, null)));
            // Turned back to the defaults so later tests don't start with login on disk and hints
            // off.
            restarted.SetLoginOnDisk(false);
            restarted.IsHintsEnabled = true;
        }

        [Fact]
        public void FollowAndBlock()
        {
            // The account exists only on the server; the client follows and blocks it by name and
            // id without it ever logging in.
            var bob = server.AddAccount("bob@example.com", Pw, "Bob");
            LoginGuest();
            Assert.True(Until(() => Cc.Social != null));
            ClientSocialManager.Instance.Follow("Bob", bob.Id, GUID.Invalid, DateTime.UtcNow, MatchType.None, DBID.Invalid);
            Assert.True(Until(() => Cc.Social.IsFollowing(bob.Id)));
            // The server side records the client as one of the account's followers.
            Assert.True(bob.Social.Followers.ContainsKey(Cc.AccountId));
            ClientSocialManager.Instance.Block("Bob", bob.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => Cc.Social.IsBlocking(bob.Id)));
        }
    }

    // Steps the client's test classes share; MatchTests and GameDataTests share the AI play.
    static class TestHelpers
    {
        /// <summary>
        /// Read anew on every use, so it follows a controller created after the restart test.
        /// </summary>
        internal static ClientController Cc => ClientController.Instance;

        /// <summary>
        /// Checks done before each frame and returns as soon as it holds. Otherwise each frame
        /// advances 0.02 s of engine time and sleeps 2 ms, so 1500 frames give 30 engine seconds
        /// and at least 3 real seconds, with one last check after the loop.
        /// </summary>
        internal static bool Until(Func<bool> done, int frames = 1500)
        {
            for (int i = 0; i < frames; i++)
            {
                if (done()) return true;
                // Scenes are engine content from asset bundles, not shipped: a requested load gets an empty scene.
                if (ClientController.IsInstantiated && Cc.IsSceneChanging) UnityEngine.SceneManagement.SceneManager.LoadScene("Empty");
                EngineLoop.Step(0.02f); Thread.Sleep(2);
            }
            return done();
        }

        // Runs a login through ConnectAndLogin; returns null on success or the failure text.
        internal static string Login(LP p)
        {
            // A failure with no text becomes "failed", so a null return always means success.
            string error = null; bool ok = false;
            p.OnSuccess = () => ok = true; p.OnFail = (lp, e) => error = e ?? "failed";
            // A new login starts on a fresh connection.
            if (Cc.IsConnected) Cc.Disconnect();
            Cc.ConnectAndLogin(p);
            Assert.True(Until(() => ok || error != null));
            return error;
        }

        // A new guest's login; with playerData, its player data and deck list arrive too.
        internal static void LoginGuest(bool playerData = false)
        {
            Assert.Null(Login(LP.CreateGuestAccount(null, null, null)));
            if (!playerData) return;
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasPlayerData && Cc.HasDecklist));
        }

        // Each draft to its end, picking as the Draft screen does (Draft.SendPick, handleDraftResponse; its slugs are engine content);
        // returns how many rounds offered an option twice.
        internal static int DraftAll(SDraft draft)
        {
            int repeated = 0;
            while (!draft.Done)
            {
                // Counts a round whose options hold a repeat: options a, a, b give 2 distinct of
                // 3, adding 1.
                repeated += draft.CurrentOptions.Distinct().Count() < draft.CurrentOptions.Count ? 1 : 0;
                DraftResponse r = null;
                // The returned token ties the server's response to this pick; the handler keeps
                // the response in r.
                ulong token = Cc.RegisterMessageHandler(null, (m, c) => r = ((DraftResponse_FeCl)m).Response);
                // The first offered option is always the one picked.
                Cc.Send(new DraftPick_ClFe(token, draft.Round, draft.CurrentOptions[0], 0));
                Assert.True(Until(() => r != null) && r.Error == null);
                (draft.Round, draft.CurrentOptions, draft.CurrentPicks) = (r.Round, r.CurrentOptions, r.CurrentPicks);
                // HandlePickResponse runs after the round, options and picks are copied from the
                // response.
                draft.HandlePickResponse(r);
            }
            return repeated;
        }

        internal static PlayerSetup Player(int id, params ulong[] cards)
        {
            // Each card is added with 4 copies: Player(1, 5, 6) gives a player named P1 with 8
            // cards.
            var p = new PlayerSetup { id = DBID.Generate(DBID.Class.Player, id), name = "P" + id, Level = 1 };
            foreach (var g in cards) p.deck.Add(new CardCount(new GUID(g), 4));
            return p;
        }

        // Plays the setup's game as GameController.Start and AI.cs join them: SetupGame/BeginGame for `viewer`, then each move
        // chosen by SAI2 (with `ai`, else the setup's AI) and applied with ApplyAction, each move played going into `history`.
        // seen(sgame, seat) comes before each move, applied(seat, action played, error) after it: a refused move, a move past
        // 20 in a turn or any move of seat `passing` ends the turn instead. Stops at the game's end or after `moves` moves.
        internal static SGame Play(GameSetup setup, DBID viewer, GameHistory history, int moves = 3000, int passing = -1, AIData ai = null,
            Action<SGame, int> seen = null, Action<int, GameAction, string> applied = null)
        {
            var sgame = new SGame(setup, true);
            GameSimulator.SetupGame(sgame, viewer);
            GameSimulator.BeginGame(sgame);
            for (int move = 0, turnMoves = 0, turn = 0; !sgame.IsGameOver && move < moves; move++)
            {
                // The seat to move is the lowest-numbered seat that can act.
                int p = Enumerable.Range(0, sgame.players.Count).First(i => sgame.CanPerformAnyAction(i));
                seen?.Invoke(sgame, p);
                // The AI thinks on a clone of the game for seat p, marked not a preview and
                // non-omniscient.
                var view = sgame.Clone(true, true, p);
                view.IsPreview = false;
                view.IsNonOmniscient = true;
                // The seed is the move number plus one, so each move's search differs; the AI data
                // falls back from the argument to the second player's setup and then to the
                // default.
                var sai = new SAI2(ai ?? setup.players[1].AIData ?? AIData.Default, view, p, (ulong)move + 1, new SAILongTermMemory());
                sai.Think(0, 30, CancellationToken.None);
                var action = sai.BestAction;
                // On a new turn the count restarts at 0, so the 22nd move of a turn (count 21) is
                // replaced by a hard end turn.
                turnMoves = sgame.turn == turn ? turnMoves + 1 : 0;
                turn = sgame.turn;
                uint pre = sgame.Checksum();
                // The move is applied to a clone, so a refused move leaves sgame unchanged. The
                // end turn that replaces it goes onto a fresh clone and must succeed.
                var next = sgame.Clone();
                var error = p == passing ? "passing" : turnMoves > 20 ? "long turn" : GameSimulator.ApplyAction(next, p, action);
                if (error != null)
                {
                    action = GameAction.BuildEndTurn(sgame.players[p], EndTurnStage.Hard);
                    next = sgame.Clone();
                    Assert.Null(GameSimulator.ApplyAction(next, p, action));
                }
                sgame = next;
                // Pre and post checksums go into the history; GameEndTests reads them back to send
                // each move as the client would.
                history.Add(0, setup.players[p].id, action, pre, sgame.Checksum());
                applied?.Invoke(p, action, error);
            }
            return sgame;
        }

        // A second player on the raw link: guest login, then unreliable sends (sequence 0).
        internal class RawPlayer
        {
            readonly ClientServerConnection link = new ClientServerConnection { ConnectTimeout = TimeSpan.FromSeconds(5) };
            readonly List<NetMessage> received = new List<NetMessage>();
            public DBID Id;
            public RawPlayer(StandInGameServer server)
            {
                link.Connect(server.Address);
                Assert.True(Until(() => link.IsConnected));
                // The guest account comes back with an id and password; the id is kept in Id and
                // used for the guest login.
                Send(new CreateGuestAccountMessage_ClFe(1));
                CreateGuestAccountResponseMessage_FeCl created = null;
                Assert.True(Until(() => (created = Get<CreateGuestAccountResponseMessage_FeCl>(m => true)) != null));
                Send(new LoginAsGuestMessage_ClFe(0, Id = created.AccountId, created.Password, "Test"));
                Assert.True(Until(() => Get<LoginResponseMessage>(m => true) != null));
            }
            public void Send(NetMessage message) => link.SendUnreliable(message);
            public T Get<T>(Func<T, bool> match) where T : NetMessage
            {
                // Drains every message received so far into the list before searching, so a
                // message once seen stays findable in later calls. With m => true, Get returns the
                // earliest of that type.
                for (NetMessage m; link.IsConnected && (m = link.ReceiveMessage().Message) != null;) received.Add(m);
                return received.OfType<T>().FirstOrDefault(match);
            }
        }
    }
}
