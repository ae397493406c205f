using System;
using System.Linq;
using System.Text;
using System.Threading;
using BrisaTec.Ccg;
using BrisaTec.Util;
using GameServer;
using UnityEngine;
using Xunit;
using LP = BrisaTec.Ccg.ClientController.LoginParameters;

// One engine loop and one ClientController per process: test classes must not step frames at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaTec.Tests
{
    // Issue 6, jobs 1-9: the client's own classes against the stand-in game server on 127.0.0.1.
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

    [Collection("Client")] public class ClientTests
    {
        readonly StandInGameServer server;
        static ClientController Cc => ClientController.Instance;
        static readonly byte[] Pw = Encoding.UTF8.GetBytes("secret");

        public ClientTests(ClientFixture fixture) { server = fixture.Server; }

        static bool Until(Func<bool> done, int frames = 1500)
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
        static string Login(LP p)
        {
            string error = null; bool ok = false;
            p.OnSuccess = () => ok = true; p.OnFail = (lp, e) => error = e ?? "failed";
            if (Cc.IsConnected) Cc.Disconnect();
            Cc.ConnectAndLogin(p);
            Assert.True(Until(() => ok || error != null));
            return error;
        }

        static void LoginGuest() => Assert.Null(Login(LP.CreateGuestAccount(null, null, null)));

        Account LoginRegistered(string email)
        {
            var account = server.AddAccount(email, Pw, email.Split('@')[0]);
            Cc.RememberMe = true;
            Assert.Null(Login(LP.LoginWithPassword(email, Pw, null, null, null, null)));
            return account;
        }

        [Fact]
        public void Job1_LoginGuestPasswordToken_PingKeepsLink_WrongPasswordRefused()
        {
            Assert.Equal(server.Address, Cc.ServerAddress);
            LoginGuest();
            Assert.True(Cc.IsLoggedIn && Cc.AccountId.IsValid);
            var account = LoginRegistered("ann@example.com");
            Assert.Equal(account.Id, Cc.AccountId);
            Assert.True(Until(() => account.LastPing != 0) && Cc.IsLoggedIn);
            Assert.Null(Login(LP.LoginWithToken(Cc.LoginInfo.AccountId, Cc.LoginInfo.Token, null, null, null)));
            Assert.Equal("InvalidCredentials", Login(LP.LoginWithPassword("ann@example.com", Encoding.UTF8.GetBytes("wrong"), null, null, null, null)));
            Assert.False(Cc.IsLoggedIn);
        }

        [Fact]
        public void Job2_ReconnectAfterDrop_ResendsUnacknowledged()
        {
            var account = LoginRegistered("rita@example.com");
            Assert.True(Until(() => account.LastPing != 0));
            Cc.DropConnection();
            Assert.True(Until(() => Cc.IsReconnecting));
            account.Data.Gold = 4321;
            Cc.RetrievePlayerData(force: true);   // buffered while reconnecting, resent after
            Assert.True(Until(() => Cc.ConnectionState == ConnectionState.LoggedIn && Cc.Gold == 4321));
        }

        [Fact]
        public void Job3_FramingSequenceAcknowledgement()
        {
            var link = new ClientServerConnection();
            link.ConnectTimeout = TimeSpan.FromSeconds(5);
            link.Connect(server.Address);
            Assert.True(Until(() => link.IsConnected));
            link.Send(new ClientHelloMessage(7, "test"), 0);
            ClientServerConnection.MessageDesc reply = default;
            Assert.True(Until(() => (reply = link.ReceiveMessage()).Message != null));
            Assert.True(reply.Message is GreetingsMessage && reply.Message.Token == 7 && reply.Seq == 0);
            link.Close();

            var bytes = new byte[8];
            Assert.Equal(2, MessageBuffers.EncodeMessageLength(bytes, 8, 300));
            var buffers = new MessageBuffers();
            var read = buffers.GetReadBuffer(0, out int offset, out _);
            Array.Copy(bytes, 0, read, offset, 2);
            buffers.SetReadCount(2);
            Assert.Equal(300, buffers.GetMessageLength());

            var reliable = new NetMessageReliableBuffer();
            var sink = new ClientServerConnection();
            Assert.True(reliable.ProcessReceivedMessageSeq(sink, 1));
            Assert.False(reliable.ProcessReceivedMessageSeq(sink, 1));
            for (int i = 0; i < 3; i++) reliable.EnqueueReliableMessage(EMessage.Log, "{}", null, out _);
            Assert.True(reliable.RemoveAcknowledgedReliableMessages(2));
            Assert.Equal(1, reliable.UnacknowledgedMessageCount);
            Assert.False(reliable.RemoveAcknowledgedReliableMessages(9));
            Assert.StartsWith("1:42{", NetMessageReliableProtocol.GetStringForSend("{}", 42));
        }

        [Fact]
        public void Job4_PlayerDataInventoryDecks()
        {
            LoginGuest();
            Cc.RetrievePlayerData(true);
            Cc.GetInventory(true);
            Cc.RetrieveDecklist();
            Assert.True(Until(() => Cc.HasPlayerData && Cc.HasInventory && Cc.HasDecklist));
            bool got = false;
            Cc.RetrieveDeck(Cc.DeckList.Equipped, ok => got = ok);
            Assert.True(Until(() => got && Cc.HasDeck(Cc.DeckList.Equipped)));
        }

        [Fact]
        public void Job5_MatchmakingOnlineMatch_ActionsRelayed_ResultAndRewards()
        {
            LoginGuest();
            Cc.RetrieveDecklist();
            Assert.True(Until(() => Cc.HasDecklist));
            var opponent = new RawPlayer(server);
            GameResult result = null;
            Cc.MessageHandler.Register(EMessage.GameResult, m => result = ((GameResultMessage_FeCl)m).GameResult);
            Cc.JoinMatchmakingQueue(MatchType.Versus, 0);
            opponent.Send(new EnterMatchmakingQueue_ClFe(0, MatchType.Versus, DBID.Invalid, 0));
            Assert.True(Until(() => Cc.IsMatchOnDeck));
            Cc.MatchReady();
            opponent.Send(new MatchOnDeck_ClFe(Cc.MatchOnDeckGameId, true));
            Assert.True(Until(() => Cc.IsInGame && opponent.Has<StartMultiplayerGame_FeCl>()));
            Cc.SendGameAction(0, 0, GameAction.Invalid, 0, 0, 0);
            Assert.True(Until(() => opponent.Has<GameActionMessage_FeCl>()));
            opponent.Send(new ExitGameMessage_ClFe(0, Cc.GameId));
            Assert.True(Until(() => result != null));
            Assert.True(result.IsWinner(Cc.AccountId));
            Assert.NotNull(result.GetPlayerResult(Cc.AccountId).Rewards);
            Cc.EndCombat();
        }

        [Fact]
        public void Job6_SinglePlayerModesStartThroughBegin()
        {
            LoginGuest();
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasPlayerData && Cc.HasDecklist));
            void Started(Action begin, MatchType type)
            {
                begin();
                Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup()?.MatchType == type), type.ToString());
                Cc.EndCombat();
            }
            Started(() => Cc.BeginSinglePlayerPractice(Cc.DeckList.Equipped), MatchType.Practice);
            Started(Cc.BeginSinglePlayerBrawl, MatchType.Brawl);
            Started(() => Cc.BeginStoryMission(WorldDatabase.Instance.missiondb.inorder.First(m => !m.Hide).Guid, 0), MatchType.Story);
            Started(() => Cc.BeginPuzzleGame(WorldDatabase.PuzzleDatabase.Data[0].guid), MatchType.Puzzle);
            Cc.BeginArenaBout(0);
            Assert.True(Until(() => Cc.InMatchQueue && Cc.MatchQueueMatchType == MatchType.Arena));
            Cc.CancelMatchQueue();
        }

        [Fact]
        public void Job6_GauntletArenaTrialsCrucibleStart()
        {
            LoginGuest();
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasPlayerData && Cc.HasDecklist));
            bool? gauntlet = null, arena = null;
            Cc.StartGauntlet(true, ok => gauntlet = ok);
            Assert.True(Until(() => gauntlet == true) && Cc.GauntletState.State == GauntletState.EState.Drafting && Cc.GauntletInProgress);
            Cc.StartArena(true, ok => arena = ok);   // entry fee refused: a guest has no gold
            Assert.True(Until(() => arena == false));
            server.GetAccount(Cc.AccountId).Data.Gold = Cc.GameSettings.ArenaEntryFeeGold;
            Cc.StartArena(true, ok => arena = ok);
            Assert.True(Until(() => arena == true) && Cc.ArenaState.DraftState != null && server.GetAccount(Cc.AccountId).Data.Gold == 0);

            // The Trials panel is the BrawlPanel (BeginSinglePlayerBrawl); the server's Trials setup is a brawl against a Trials mob.
            Cc.Send(new StartSinglePlayerGameMessage_ClFe(MatchType.Trials, GUID.Invalid, Cc.DeckList.Equipped));
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup()?.players[1].MatchType == MatchType.Trials));
            Cc.EndCombat();

            CrucibleState crucible = null, loaded = null; GameSetup setup = null;
            Cc.StartCrucible(Cc.DeckList.Equipped, (s, e) => crucible = s);
            Assert.True(Until(() => crucible != null));
            Cc.GetCrucibleState((s, d) => loaded = s);
            Assert.True(Until(() => loaded?.Id == crucible.Id));
            Cc.StartCrucibleMatch(crucible.Id, 1, (g, e) => setup = g);
            Assert.True(Until(() => setup != null));
            Assert.True(setup.players[0].id == Cc.AccountId && setup.players[1].isAi && setup.MatchType == MatchType.Gauntlet);

            // Each draft to its end, picking as the Draft screen does (Draft.SendPick, handleDraftResponse; its slugs are engine content).
            void DraftAll(SDraft draft)
            {
                while (!draft.Done)
                {
                    DraftResponse r = null;
                    ulong token = Cc.RegisterMessageHandler(null, (m, c) => r = ((DraftResponse_FeCl)m).Response);
                    Cc.Send(new DraftPick_ClFe(token, draft.Round, draft.CurrentOptions[0], 0));
                    Assert.True(Until(() => r != null) && r.Error == null);
                    (draft.Round, draft.CurrentOptions, draft.CurrentPicks) = (r.Round, r.CurrentOptions, r.CurrentPicks);
                    draft.HandlePickResponse(r);
                }
            }
            bool? sent = null, bout = null;
            DraftAll(Cc.GauntletState.DraftState);
            Cc.GauntletState.Deck = Cc.GauntletState.DraftState.ConstructDeck();
            GauntletPanel.SendDeck(ok => sent = ok);
            Assert.True(Until(() => sent != null) && sent == true && Cc.GauntletState.State == GauntletState.EState.OnDeck);
            Cc.BeginGauntletBout(ok => bout = ok);
            Assert.True(Until(() => bout != null) && bout == true);
            Cc.LoadCombatScene("Gauntlet", null, null, null);
            Assert.True(Until(() => Cc.IsInGame) && Cc.GauntletState.InCombat && Cc.GetGameSetup().players[1].isAi && Cc.GetGameSetup().players[1].deck.Count > 0);
            Cc.EndCombat();

            DraftAll(Cc.ArenaState.DraftState);
            Cc.ArenaState.Deck = Cc.ArenaState.DraftState.ConstructDeck();
            sent = null;
            ArenaPanel.SendDeck(ok => sent = ok);
            Assert.True(Until(() => sent != null) && sent == true && Cc.ArenaState.IsReady);
            var opponent = new RawPlayer(server);
            Cc.BeginArenaBout(0);
            opponent.Send(new EnterMatchmakingQueue_ClFe(0, MatchType.Arena, DBID.Invalid, 0));
            Assert.True(Until(() => Cc.IsMatchOnDeck));
            Cc.MatchReady();
            opponent.Send(new MatchOnDeck_ClFe(Cc.MatchOnDeckGameId, true));
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Arena));
            Assert.Equal(DeckFlags.Arena, Cc.GetGameSetup().players.First(p => p.id == Cc.AccountId).deckFlags & DeckFlags.Arena);
            Cc.EndCombat();
        }

        [Fact]
        public void Job7_StoreGoldPackCode_RealMoneyRefused()
        {
            var account = LoginRegistered("sam@example.com");
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasPlayerData));
            account.Data.Gold = 100000;
            var sku = StoreSkuDatabase.Instance.ByGuid.Values.First(s => s.PriceGold > 0 && s.Action == StoreAction.GrantPack);
            PurchaseResult? bought = null;
            Cc.BuyStoreItem(Currency.Gold, sku.Guid, 1, r => bought = r);
            Assert.True(Until(() => bought != null));
            Assert.Equal(PurchaseResult.ResolutionT.Succeeded, bought.Value.Resolution);
            Assert.Equal(100000 - sku.PriceGold, account.Data.Gold);

            var pack = account.Data.Inventory.Items.First(i => Item.IsBooster(i.ItemTypeGuid)).ItemTypeGuid;
            System.Collections.Generic.List<GUID> cards = null;
            Cc.OpenPack(pack, (c, e) => cards = c, 0);
            Assert.True(Until(() => cards != null) && cards.Count > 0);

            var gold = new Rewards(); gold.AddGold(50);
            server.Codes["GIFT"] = gold;
            string error = "pending"; Rewards granted = null;
            Cc.RedeemCode("GIFT", (e, r) => { error = e; granted = r; });
            Assert.True(Until(() => error != "pending") && error == null && granted.Count == 1);
            Cc.RedeemCode("GIFT", (e, r) => error = e);
            Assert.True(Until(() => error == "RedemptionCodeAlreadyRedeemed"));

            PurchaseResult? refused = null;
            Cc.BuyStoreItem(Currency.RealMoney, sku.Guid, 1, r => refused = r);   // through the start's PaymentHandler
            Assert.Equal(PurchaseResult.Failed(PaymentHandler.DisabledError), refused.Value);
            var steam = new GameObject().AddComponent<SteamPaymentHandler>();
            refused = null;
            steam.PurchaseStoreItem(sku.Guid, r => refused = r);
            Assert.True(Until(() => refused != null) && refused.Value.Resolution == PurchaseResult.ResolutionT.Failed);
        }

        [Fact]
        public void Job8_SettingsAndSavedLoginKeptAcrossRestart()
        {
            var account = LoginRegistered("lea@example.com");
            Cc.IsHintsEnabled = false;
            Cc.SetLoginOnDisk(true);
            Cc.SaveLoginInfo();
            SettingsController.Instance.SetVolume(SettingsController.EAudio.Music, 0.25f);
            PlayerPrefs.Save();
            Cc.Disconnect();
            UnityEngine.Object.DestroyImmediate(Cc.gameObject);
            UnityEngine.Object.DestroyImmediate(SettingsController.Instance.gameObject);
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
            restarted.SetLoginOnDisk(false);
            restarted.IsHintsEnabled = true;
        }

        [Fact]
        public void Job9_FollowAndBlock()
        {
            var bob = server.AddAccount("bob@example.com", Pw, "Bob");
            LoginGuest();
            Assert.True(Until(() => Cc.Social != null));
            ClientSocialManager.Instance.Follow("Bob", bob.Id, GUID.Invalid, DateTime.UtcNow, MatchType.None, DBID.Invalid);
            Assert.True(Until(() => Cc.Social.IsFollowing(bob.Id)));
            Assert.True(bob.Social.Followers.ContainsKey(Cc.AccountId));
            ClientSocialManager.Instance.Block("Bob", bob.Id, GUID.Invalid, DateTime.UtcNow);
            Assert.True(Until(() => Cc.Social.IsBlocking(bob.Id)));
        }

        // A second player on the raw link: guest login, then unreliable sends (sequence 0).
        class RawPlayer
        {
            readonly ClientServerConnection link = new ClientServerConnection();
            readonly System.Collections.Generic.List<NetMessage> received = new System.Collections.Generic.List<NetMessage>();
            public RawPlayer(StandInGameServer server)
            {
                link.ConnectTimeout = TimeSpan.FromSeconds(5);
                link.Connect(server.Address);
                Assert.True(Until(() => link.IsConnected));
                Send(new CreateGuestAccountMessage_ClFe(1));
                Assert.True(Until(() => Has<CreateGuestAccountResponseMessage_FeCl>()));
                var created = received.OfType<CreateGuestAccountResponseMessage_FeCl>().First();
                Send(new LoginAsGuestMessage_ClFe(0, created.AccountId, created.Password, "Test"));
                Assert.True(Until(() => Has<LoginResponseMessage>()));
            }
            public void Send(NetMessage message) => link.SendUnreliable(message);
            public bool Has<T>()
            {
                for (NetMessage m; link.IsConnected && (m = link.ReceiveMessage().Message) != null;) received.Add(m);
                return received.OfType<T>().Any();
            }
        }
    }
}
