// Stand-in for the game's server: listens on 127.0.0.1 and answers the client's messages, computing
// the answers with the project's shared classes (PlayerData, SStore, SRewardsController, the game
// modes' BuildGameSetup and GetRewards, GauntletState/ArenaState.Begin, SDraft and SDraftParameters'
// card pools for drafts, SCrucible, GameHistory).
// Accounts live in memory. Real-money payments are not available.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using MatchType = BrisaTec.Ccg.MatchType;

namespace GameServer
{
    public class Account
    {
        public DBID Id;
        public string Email;
        public byte[] Password;
        public string GuestPassword;
        public string Token;
        public ulong ReconnectToken;
        public long LastPing;
        public PlayerData Data;
        public ClientSocial Social;
        public NetMessageReliableBuffer Buffer = new NetMessageReliableBuffer();
        public StandInConnection Connection;
        public HashSet<string> RedeemedCodes = new HashSet<string>();
    }

    public class Game
    {
        public GameSetup Setup;
        public GameHistory History = new GameHistory();
        public List<Account> Humans = new List<Account>();
        public HashSet<DBID> Ready = new HashSet<DBID>();
        public bool Started, Over;
        public SGame State;   // the game as its record has been applied so far
        /// <summary>The game as its moves stand: the state applied so far, or its record replayed.</summary>
        public SGame Current => State ?? GameRecord.Validate(Setup, History, DBID.Invalid, -1, true);
    }

    public partial class StandInGameServer : IDisposable
    {
        class QueueEntry { public Account Account; public DBID SessionId; public ulong Token; public EnterMatchmakingQueue_ClFe Request; }

        readonly TcpListener listener;
        readonly object sync = new object();
        readonly List<StandInConnection> connections = new List<StandInConnection>();
        readonly Dictionary<DBID, Account> accounts = new Dictionary<DBID, Account>();
        readonly Dictionary<DBID, Game> games = new Dictionary<DBID, Game>();
        readonly List<QueueEntry> queue = new List<QueueEntry>();
        readonly Rng rng = new Rng(Rng.GetClockSeed());
        volatile bool stopped;

        /// <summary>Codes that RedeemCode accepts, with the rewards each grants once per account.</summary>
        public readonly Dictionary<string, Rewards> Codes = new Dictionary<string, Rewards>();

        public int Port { get; }
        public string Address => "ws://127.0.0.1:" + Port;
        /// <summary>A site config pointing at this server, for ClientSettings.SiteConfigUrl.</summary>
        public string SiteConfigUrl { get; }

        static IServerSettings Settings => StandaloneSettingsHandle.Instance.ServerSettings;

        public StandInGameServer(int port = 0)
        {
            DBID.Init(1);
            StoreActionHandlerCollection.StaticInitialize();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var path = Path.Combine(Path.GetTempPath(), "StandInSiteConfig" + Port + ".json");
            File.WriteAllText(path, Json.Write(new SiteConfig { FrontendServerAddress = Address }, ClientServerConnection.DefaultSerializationFlags));
            SiteConfigUrl = new Uri(path).AbsoluteUri;
            new Thread(accept) { IsBackground = true, Name = "StandInGameServer" }.Start();
        }

        void accept()
        {
            while (!stopped)
            {
                try
                {
                    var connection = new StandInConnection(this, listener.AcceptTcpClient());
                    lock (sync) connections.Add(connection);
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            DropConnections();
        }

        /// <summary>Closes every client link, as a network drop would.</summary>
        public void DropConnections()
        {
            lock (sync)
            {
                foreach (var connection in connections.ToList())
                    connection.Close();
            }
        }

        /// <summary>Adds a registered account that logs in with email and password.</summary>
        public Account AddAccount(string email, byte[] password, string name)
        {
            lock (sync)
            {
                var account = newAccount(name);
                account.Email = email;
                account.Password = password;
                return account;
            }
        }

        public Account GetAccount(DBID id)
        {
            lock (sync) return accounts.TryGetValue(id, out var account) ? account : null;
        }

        Account newAccount(string name)
        {
            var save = PlayerSaveData.LoadDefaultPlayer();
            save.fixDeckDbids();
            var data = new PlayerData();
            data.InitFromPlayerSave(save, Settings);
            var account = new Account { Id = DBID.Generate(DBID.Class.Player), Data = data };
            data.AccountId = account.Id;
            data.Name = name;
            data.Level = Math.Max(1, data.Level);
            account.Social = new ClientSocial(account.Id);
            accounts[account.Id] = account;
            return account;
        }

        internal void Closed(StandInConnection connection)
        {
            lock (sync)
            {
                connections.Remove(connection);
                if (connection.Account != null && connection.Account.Connection == connection)
                    connection.Account.Connection = null;
            }
        }

        /// <summary>Sends in the account's reliable sequence; kept for resending until acknowledged.</summary>
        void reliable(Account account, NetMessage message)
        {
            var json = Json.Write(message, ClientServerConnection.DefaultSerializationFlags);
            account.Buffer.EnqueueReliableMessage(message.EMessage, json, null, out ulong seq);
            account.Connection?.SendPreserialized(new NetMessageNode(message.EMessage, json, null, seq));
        }

        void reliable(Account account, List<NetMessage> messages)
        {
            if (messages != null)
                foreach (var message in messages)
                    reliable(account, message);
        }

        internal void Receive(StandInConnection connection, NetMessage message, ulong seq)
        {
            lock (sync)
            {
                var account = connection.Account;
                if (account != null && !account.Buffer.ProcessReceivedMessageSeq(connection, seq))
                    return;
                try
                {
                    if (account == null)
                        receiveLoggedOut(connection, message);
                    else
                        receiveLoggedIn(account, message);
                }
                catch (Exception e)
                {
                    XDebug.LogWarning("Stand-in server failed on {0}: {1}", message.EMessage, e);
                    if (account != null && message.Token != 0)
                        reliable(account, new ErrorMessage(message.Token, "InternalError"));
                }
            }
        }

        void receiveLoggedOut(StandInConnection connection, NetMessage message)
        {
            switch (message)
            {
                case ClientHelloMessage hello:
                    connection.SendUnreliable(new GreetingsMessage(hello.Token, "StandInGameServer", hello.ClientVersion, null, default(TitleTextPair), DateTime.UtcNow));
                    break;
                case CreateGuestAccountMessage_ClFe create:
                    {
                        var account = newAccount("Guest" + accounts.Count);
                        account.GuestPassword = Guid.NewGuid().ToString("N");
                        account.Data.SetFlag(PlayerDataStatusFlags.IsGuestAccount);
                        connection.SendUnreliable(new CreateGuestAccountResponseMessage_FeCl(create.Token, account.Id, account.GuestPassword));
                        break;
                    }
                case LoginAsGuestMessage_ClFe guest:
                    login(connection, message, accounts.Values.FirstOrDefault(a => a.Id == guest.AccountId && a.GuestPassword != null && a.GuestPassword == guest.Password));
                    break;
                case LoginWithPasswordMessage password:
                    login(connection, message, accounts.Values.FirstOrDefault(a => a.Email == password.Email && a.Password != null && password.Password != null && a.Password.SequenceEqual(password.Password)));
                    break;
                case LoginWithTokenMessage token:
                    {
                        var account = accounts.Values.FirstOrDefault(a => a.Id == token.AccountId && a.Token != null && a.Token == token.LoginToken);
                        if (account == null)
                            connection.SendUnreliable(new LoginResponseMessage(token.Token, "Login InvalidToken"));
                        else
                            login(connection, message, account);
                        break;
                    }
                case LoginWithReconnectTokenMessage reconnect:
                    {
                        if (!accounts.TryGetValue(reconnect.Id, out var account) || account.ReconnectToken == 0 || account.ReconnectToken != reconnect.ReconnectToken
                            || !account.Buffer.RemoveAcknowledgedReliableMessages(reconnect.AckSeq))
                        {
                            connection.SendUnreliable(new ReconnectResponseMessage("Reconnect Failed"));
                            break;
                        }
                        attach(connection, account);
                        // The game the account is in, as its moves have been applied: its turn, record and the grace period (the server keeps no turn-time bank).
                        var game = games.Values.FirstOrDefault(g => g.Started && !g.Over && g.Humans.Contains(account));
                        var sgame = game?.Current;
                        connection.SendUnreliable(new ReconnectResponseMessage("Reconnect OK", account.ReconnectToken, account.Buffer.LastRecvSeq, sgame?.turn ?? 0, sgame != null ? new GameRecord(sgame, game.History) : null,
                            new GameAuxInfo(sgame?.turn ?? 0, TimeSpan.Zero, TimeSpan.Zero), new PlayerGameAuxInfo(sgame != null ? Settings.GameSettings.DisconnectedGracePeriod : TimeSpan.Zero, TimeSpan.Zero)));
                        account.Buffer.ResendUnacknowledgedMessages(connection);
                        break;
                    }
                case PingMessage_ClFe ping:
                    connection.SendUnreliable(new PingMessage_FeCl(ping.Time, XTime.Milliseconds, accounts.Count, games.Count));
                    break;
                default:
                    connection.SendUnreliable(new ErrorMessage(message.Token, "NotLoggedIn"));
                    break;
            }
        }

        void attach(StandInConnection connection, Account account)
        {
            if (account.Connection != null && account.Connection != connection)
                account.Connection.Close();
            account.Connection = connection;
            connection.Account = account;
            account.ReconnectToken = (ulong)rng.GenerateUint(uint.MaxValue) + 1;
        }

        void login(StandInConnection connection, NetMessage request, Account account)
        {
            if (account == null)
            {
                connection.SendUnreliable(new ErrorMessage(request.Token, "InvalidCredentials"));
                return;
            }
            account.Buffer = new NetMessageReliableBuffer();
            attach(connection, account);
            account.Token = account.Token ?? Guid.NewGuid().ToString("N");
            reliable(account, new LoginResponseMessage(request.Token, "Login OK", account.Token, account.Id, account.Data.Name, account.Data.Portrait, account.ReconnectToken, 0));
            reliable(account, new ClientSocial_FeCl(account.Id, account.Social));
        }

        /// <summary>The account's rewards controller, over its missions and achievements as a seat's player joins them.</summary>
        SRewardsController rewardsController(Account account) => new ServerPlayer(this, account).Rewards;

        /// <summary>Pays rewards that no game earned (a claim, a code, a chest) and sends their updates.</summary>
        void pay(Account account, Rewards rewards, string source)
        {
            List<NetMessage> updates = null;
            rewardsController(account).Apply(rewards, ref updates, MatchType.None, source);
            reliable(account, updates);
        }

        void receiveLoggedIn(Account account, NetMessage message)
        {
            var data = account.Data;
            var connection = account.Connection;
            switch (message)
            {
                case PingMessage_ClFe ping:
                    account.LastPing = ping.Time;
                    connection?.SendUnreliable(new PingMessage_FeCl(ping.Time, XTime.Milliseconds, accounts.Count, games.Count));
                    break;
                case SeqAckMessage ack:
                    account.Buffer.Receive(ack);
                    break;
                case LogoutMessage _:
                    account.ReconnectToken = 0;
                    leaveQueue(account);
                    break;
                case GetPlayerDataMessage get:
                    reliable(account, new PlayerDataMessage(get.Token, data));
                    break;
                case InventoryGet_ClFe get:
                    reliable(account, new InventoryGetResponse_FeCl(get.Token, data.Inventory ?? new Inventory()));
                    break;
                case GetCollectionMessage get:
                    reliable(account, new CollectionDataMessage(get.Token, data.Collection));
                    break;
                case GetDeckListMessage get:
                    reliable(account, new DeckListDataMessage(get.Token, data.DeckList));
                    break;
                case GetDeckMessage get:
                    {
                        var deck = data.GetDeck(get.Dbid);
                        reliable(account, deck != null ? new DeckDataMessage(deck) { Token = get.Token } : new ErrorMessage(get.Token, "DeckNotFound"));
                        break;
                    }
                case GetPaymentConfig_ClFe payment:
                    reliable(account, new PaymentConfig_FeCl(payment.Token, payment.PaymentProvider, false, null));
                    break;
                case BuyStoreItemWithGold_ClFe buy:
                    purchase(account, buy.Token, SStore.ProcessPurchaseWithGold, buy.StoreSkuGuid, buy.Count);
                    break;
                case BuyStoreItemWithMythril_ClFe buy:
                    purchase(account, buy.Token, SStore.ProcessPurchaseWithMythril, buy.StoreSkuGuid, buy.Count);
                    break;
                case OpenPack_ClFe open:
                    openPack(account, open);
                    break;
                case RedeemCodeMessage_ClFe redeem:
                    {
                        if (!Codes.TryGetValue(redeem.Code ?? "", out var rewards))
                            reliable(account, new RedeemCodeResponseMessage_FeCl(redeem.Token, "RedemptionCodeInvalid"));
                        else if (!account.RedeemedCodes.Add(redeem.Code))
                            reliable(account, new RedeemCodeResponseMessage_FeCl(redeem.Token, "RedemptionCodeAlreadyRedeemed"));
                        else
                        {
                            var granted = rewards.Clone();
                            pay(account, granted, "RedeemCode");
                            reliable(account, new RedeemCodeResponseMessage_FeCl(redeem.Token, granted));
                        }
                        break;
                    }
                case SocialAction_ClFe social when social.Action >= SocialAction.Challenge1v1 && social.Action <= SocialAction.DeclineChallenge:
                    challenge(account, social);
                    break;
                case SocialAction_ClFe social:
                    socialAction(account, social);
                    break;
                case EnterMatchmakingQueue_ClFe enter:
                    enterQueue(account, enter);
                    break;
                case CancelMatchmakingQueue_ClFe _:
                    leaveQueue(account);
                    break;
                case MatchOnDeck_ClFe onDeck:
                    matchOnDeck(account, onDeck);
                    break;
                case StartSinglePlayerGameMessage_ClFe start:
                    startSinglePlayer(account, start);
                    break;
                case GameActionMessage action:
                    gameAction(account, action);
                    break;
                case GameEventMessage gameEventMessage:
                    gameEvent(account, gameEventMessage);
                    break;
                case LinkOAuthProviderBrowser_ClFe link:
                    linkCode(account, link);
                    break;
                case GetGauntletState_ClFe get:
                    reliable(account, new GetGauntletState_FeCl(get.Token, data.GauntletState));
                    break;
                case GauntletActionSendDeck_ClFe send:
                    reliable(account, new GauntletAction_FeCl(send.Token, GauntletState.EAction.Deck, data.GauntletState != null
                        && data.GauntletState.SetDeck(send.Deck, send.PlayerModifiers, send.Name, send.Art, send.Cardback, data.UnlockedCardbacks) == null ? 1 : 0));
                    break;
                case GauntletAction_ClFe start when start.Action == GauntletState.EAction.Start:
                    if ((data.GauntletState ??= new GauntletState()).Begin(rng))
                        deal(data.GauntletState.DraftState);
                    reliable(account, new GetGauntletState_FeCl(start.Token, data.GauntletState));
                    break;
                case GauntletAction_ClFe next when next.Action == GauntletState.EAction.Next:
                    gauntletBout(account, next);
                    break;
                case DraftPick_ClFe pick:
                    draftPick(account, pick);
                    break;
                case GetArenaState_ClFe get:
                    reliable(account, new GetArenaState_FeCl(get.Token, data.ArenaState));
                    break;
                case ArenaActionSendDeck_ClFe send:
                    reliable(account, new ArenaAction_FeCl(send.Token, ArenaState.EAction.Deck, data.ArenaState != null
                        && data.ArenaState.SetDeck(send.Deck, send.PlayerModifiers, send.Name, send.Art, send.CardBack, data.UnlockedCardbacks) == null ? 1 : 0));
                    break;
                case ArenaAction_ClFe start when start.Action == ArenaState.EAction.Start:
                    // The entry fee in gold (Value 0); PlayerData holds no mythril balance.
                    if (start.Value != 0 || data.Gold < Settings.GameSettings.ArenaEntryFeeGold)
                    {
                        reliable(account, new ErrorMessage(start.Token, "InsufficientFunds"));
                        break;
                    }
                    data.Gold -= Settings.GameSettings.ArenaEntryFeeGold;
                    if ((data.ArenaState ??= new ArenaState()).Begin(rng))
                        deal(data.ArenaState.DraftState);
                    reliable(account, new GetArenaState_FeCl(start.Token, data.ArenaState));
                    break;
                case CrucibleGetState_ClFe get:
                    {
                        var expired = SCrucible.IsExpired(data.CrucibleState);
                        reliable(account, new CrucibleGetStateResponse_FeCl(get.Token, expired ? null : data.CrucibleState,
                            expired ? data.DeckList.Decks.Select(d => STuple.Create(d.Dbid, d.Name)).ToList() : null));
                        break;
                    }
                case CrucibleStart_ClFe start:
                    {
                        var deck = data.GetDeck(start.DeckId);
                        if (deck != null)
                            data.CrucibleState = new SCrucible(rng, new CrucibleContext(this, account), deck).State;
                        reliable(account, new CrucibleStartResponse_FeCl(start.Token, deck != null ? data.CrucibleState : null, deck != null ? null : "Crucible_FailedToFindDeck"));
                        break;
                    }
                case CrucibleStartMatch_ClFe match:
                    {
                        if (SCrucible.IsExpired(data.CrucibleState) || data.CrucibleState.Id != match.CrucibleId)
                        {
                            reliable(account, new ErrorMessage(match.Token, "NotAvailable"));
                            break;
                        }
                        var response = new SCrucible(new CrucibleContext(this, account), data.CrucibleState).StartMatch(match.Token, match.NodeId);
                        // StartMatch leaves the human seat unnamed; the standalone client names it (ClientController.StartCrucibleMatch).
                        if (response.GameSetup != null)
                        {
                            var human = response.GameSetup.players[0];
                            human.id = human.controller = account.Id;
                            human.name = data.Name;
                            track(account, response.GameSetup);
                        }
                        reliable(account, response);
                        break;
                    }
                case ExitGameMessage_ClFe exit:
                    exitGame(account, exit);
                    break;
                case Replay_ClFe replay:
                    this.replay(account, replay);
                    break;
                case ResumeGameMessage_ClFe resume:
                    resumeGame(account, resume);
                    break;
                case ResetSaveStateMessage reset:
                    resetSaveState(account, reset);
                    break;
                case LinkRegisterRhinoAccount_ClFe link:
                    linkRegister(account, link);
                    break;
                case ChangePlayerNameMessage change:
                    changeName(account, change);
                    break;
                case SaveDeckMessage_ClFe save:
                    saveDeck(account, save);
                    break;
                case DeleteDeckMessage delete:
                    deleteDeck(account, delete);
                    break;
                case SetEquippedDeckMessage equip:
                    equipDeck(account, equip);
                    break;
                case MakeCard_ClFe make:
                    makeCard(account, make);
                    break;
                case UnmakeCard_ClFe unmake:
                    unmakeCard(account, unmake);
                    break;
                case AutoUnmake_ClFe auto:
                    autoUnmake(account, auto);
                    break;
                case QueueChallengeGame_ClFe queue:
                    queueChallenge(account, queue);
                    break;
                case DailyMissionClaim_ClFe claim:
                    claimMission(account, claim);
                    break;
                case DailyMissionReroll_ClFe reroll:
                    rerollMission(account, reroll);
                    break;
                case DailyMissionGenerateNext_ClFe _:
                    nextMissions(account);
                    break;
                case GetRankedInfo_ClFe get:
                    rankedInfo(account, get);
                    break;
                case JoinLeague_ClFe join:
                    joinLeague(account, join);
                    break;
                case LevelUpRewardClaim_ClFe claim:
                    claimLevelUp(account, claim);
                    break;
                case WeeklyChestOpen_ClFe open:
                    openWeeklyChest(account, open);
                    break;
                case AchievementRewardClaim_ClFl claim:
                    claimAchievement(account, claim);
                    break;
                case ClearDeckRecordMessage clear:
                    clearDeckRecord(account, clear);
                    break;
                case MaatRewardClaim_ClFe claim:
                    claimMaat(account, claim);
                    break;
                case GetPlayerProfile_ClFe get:
                    playerProfile(account, get);
                    break;
                case GetMatchHistoryMessage_ClFe get:
                    reliable(account, new GetMatchHistoryMessage_FeCl(get.Account, GetAccount(get.Account)?.Data.MatchHistory ?? new MatchHistory(get.Account)));
                    break;
                case SocialFindPlayer_ClFe find:
                    findPlayer(account, find);
                    break;
                case SetPlayerProfileDataMessage set:
                    setPortrait(account, set);
                    break;
                case SetOptionMessage set when set.Option.StartsWith("fav"):
                    setFavorite(account, set);
                    break;
                case SetHintMessage _:
                case SetDifficultyMessage _:
                case SetUserSettingsMessage _:
                case ClearNewCardsMessage _:
                    keep(data, message);
                    break;
                case GetAllDecksMessage get:
                    allDecks(account, get);
                    break;
                case EnterGameMessage _:
                case LogMessage _:
                case PaymentMetricsEvent_ClFe _:
                    break;
                default:
                    if (message.Token != 0)
                        reliable(account, new ErrorMessage(message.Token, "NotAvailable"));
                    break;
            }
        }

        void purchase(Account account, ulong token, SStore.ProcessPurchaseDelegate process, GUID sku, int count)
        {
            List<NetMessage> updates = null;
            var result = process(Settings, account.Data, sku, count, false, rewardsController(account), ref updates);
            reliable(account, updates);
            if (result.Resolution == PurchaseResult.ResolutionT.Succeeded)
            {
                reliable(account, new PropertyChange_FeCl<int>(Property.Gold, account.Data.Gold));
                reliable(account, new PropertyChange_FeCl<int>(Property.Mythril, account.Data.Premium));
            }
            reliable(account, new BuyStoreItemPurchaseResponse_FeCl(token, result));
        }

        void openPack(Account account, OpenPack_ClFe open)
        {
            var inventory = account.Data.Inventory;
            int index = inventory != null ? inventory.IndexOfTypeGuid(open.PackType) : -1;
            if (index < 0)
            {
                reliable(account, new OpenPackResponse_FeCl(open.Token, null, "Store_ItemNotFound"));
                return;
            }
            var item = inventory.Items[index];
            var cards = LootTableDatabase.OpenPack(Settings, account.Data, item.DbId, item.ItemTypeGuid, out _, account.Data.Karma, rng);
            if (cards == null)
            {
                reliable(account, new OpenPackResponse_FeCl(open.Token, null, "InternalError"));
                return;
            }
            if (--item.Quantity <= 0)
                inventory.Items.RemoveAt(index);
            foreach (var card in cards)
                account.Data.Collection.AddCard(card, 1, XTime.Milliseconds);
            reliable(account, new OpenPackResponse_FeCl(open.Token, cards, null));
        }

        void socialAction(Account account, SocialAction_ClFe social)
        {
            if (!accounts.TryGetValue(social.AccountId, out var other))
            {
                reliable(account, new SocialAction_FeCl(social.Token, social.Action, null, "PlayerNotFound"));
                return;
            }
            var friend = new NameIdPair(other.Id, other.Data.Name).ToClientSocialFriend();
            var self = new NameIdPair(account.Id, account.Data.Name).ToClientSocialFriend();
            switch (social.Action)
            {
                case SocialAction.Follow:
                    account.Social.AddFollowing(friend);
                    other.Social.AddFollower(self);
                    reliable(account, new SocialAction_FeCl(social.Token, SocialAction.Follow, friend));
                    reliable(other, new SocialAction_FeCl(0, SocialAction.FollowedBy, self));
                    break;
                case SocialAction.Unfollow:
                    account.Social.RemoveFollowing(friend);
                    reliable(account, new SocialAction_FeCl(social.Token, SocialAction.Unfollow, friend));
                    break;
                case SocialAction.Block:
                    account.Social.AddBlocking(friend);
                    reliable(account, new SocialAction_FeCl(social.Token, SocialAction.Block, friend));
                    reliable(other, new SocialAction_FeCl(0, SocialAction.BlockedBy, self));
                    break;
                case SocialAction.Unblock:
                    account.Social.RemoveBlocking(friend);
                    reliable(account, new SocialAction_FeCl(social.Token, SocialAction.Unblock, friend));
                    break;
                default:
                    reliable(account, new SocialAction_FeCl(social.Token, social.Action, friend, "NotAvailable"));
                    break;
            }
        }

        void enterQueue(Account account, EnterMatchmakingQueue_ClFe enter)
        {
            leaveQueue(account);
            var entry = new QueueEntry { Account = account, SessionId = DBID.Generate(DBID.Class.Other), Token = enter.Token, Request = enter };
            reliable(account, new EnterMatchmakingQueue_FeCl(enter.Token, entry.SessionId, enter.MatchType, 0, enter.DeckId));
            var opponent = queue.FirstOrDefault(e => e.Request.MatchType == enter.MatchType && !e.Account.Social.IsBlocking(account.Id) && !account.Social.IsBlocking(e.Account.Id));
            if (opponent == null)
            {
                queue.Add(entry);
                return;
            }
            queue.Remove(opponent);
            var game = new Game();
            var setup = new GameSetup(DBID.Generate(DBID.Class.Game), rng.GenerateUint(uint.MaxValue), enter.MatchType, GameMode.FreeForAll);
            foreach (var e in new[] { opponent, entry })
            {
                game.Humans.Add(e.Account);
                setup.players.Add(playerSetup(e.Account, e.Request.DeckId, enter.MatchType));
            }
            game.Setup = setup;
            games[setup.id] = game;
            foreach (var e in new[] { opponent, entry })
                reliable(e.Account, new MatchOnDeck_FeCl(e.Token, e.SessionId, setup.id, enter.MatchType, 2, 30000, false));
        }

        void leaveQueue(Account account)
        {
            queue.RemoveAll(e => e.Account == account);
        }

        void matchOnDeck(Account account, MatchOnDeck_ClFe onDeck)
        {
            if (!games.TryGetValue(onDeck.GameId, out var game) || game.Started)
                return;
            if (!onDeck.Ready)
            {
                games.Remove(onDeck.GameId);
                foreach (var human in game.Humans)
                    reliable(human, new MatchOnDeckUpdate_FeCl(0, onDeck.GameId, game.Setup.MatchType, 0, game.Humans.Count, human != account));
                return;
            }
            game.Ready.Add(account.Id);
            foreach (var human in game.Humans)
                reliable(human, new MatchOnDeckUpdate_FeCl(0, onDeck.GameId, game.Setup.MatchType, game.Ready.Count, game.Humans.Count, false));
            if (game.Ready.Count == game.Humans.Count)
            {
                game.Started = true;
                foreach (var human in game.Humans)
                    reliable(human, new StartMultiplayerGame_FeCl(game.Setup, human.Id));
            }
        }

        /// <summary>
        /// The account's deck as a player seat, prepared as every game mode prepares a human player.
        /// </summary>
        PlayerSetup playerSetup(Account account, DBID deckId, MatchType matchType)
        {
            var data = account.Data;
            var deck = data.GetDeck(deckId) ?? data.GetDeck(data.EquippedDeckId);
            var collection = data.Collection;
            var relics = data.PlayerModifiers;
            // A gauntlet or arena bout plays the run's deck, drafted cards and relics.
            if (matchType == MatchType.Gauntlet)
                (deck, collection, relics) = (data.GauntletState.Deck, data.GauntletState.Collection, data.GauntletState.Relics);
            else if (matchType == MatchType.Arena && data.ArenaState?.Deck != null)
                (deck, collection, relics) = (data.ArenaState.Deck, data.ArenaState.Collection, data.ArenaState.Relics);
            var player = new PlayerSetup { id = account.Id, name = data.Name, portrait = data.Portrait, Level = data.Level, MatchType = matchType };
            if (deck != null)
                player.ConfigureDeck(deck, collection, relics);
            Modes.InitializePlayer(Settings.GameSettings, player);
            count(account, player, matchType);
            return player;
        }

        class CrucibleContext : ISCrucibleContext
        {
            readonly StandInGameServer server;
            readonly Account account;
            public CrucibleContext(StandInGameServer server, Account account) { this.server = server; this.account = account; }
            public int Gold { get => account.Data.Gold; set => account.Data.Gold = value; }
            public int Level => account.Data.Level;
            public Inventory Inventory => account.Data.Inventory;
            public void SendMessage(NetMessage message) => server.reliable(account, message);
            public IServerSettings IServerSettings => Settings;
            public IPlayerData IPlayerData => account.Data;
        }

        class Modes : BaseGameMode
        {
            public static bool InitializePlayer(GameSettings gameSettings, PlayerSetup player) => initializePlayer(gameSettings, player);
        }

        void startSinglePlayer(Account account, StartSinglePlayerGameMessage_ClFe start)
        {
            var data = account.Data;
            var gameSettings = Settings.GameSettings;
            var player = playerSetup(account, start.DeckId, start.MatchType);
            GameSetup setup = null;
            SGame sgame = null;
            switch (start.MatchType)
            {
                case MatchType.Practice:
                    {
                        var opponent = playerSetup(account, start.DeckId2.IsValid ? start.DeckId2 : start.DeckId, MatchType.Practice);
                        setup = Practice.BuildGameSetup(rng, gameSettings, player, opponent, Localization.English);
                        break;
                    }
                case MatchType.Brawl:
                    setup = Brawl.BuildGameSetup(rng, gameSettings, player, 0, Localization.English);
                    break;
                case MatchType.Trials:
                    setup = Trials.BuildGameSetup(rng, gameSettings, player, Localization.English);
                    break;
                case MatchType.Story:
                    setup = MissionController.BuildGameSetup(rng, gameSettings, account.Id, data.Level, data.Difficulty, WorldDatabase.Instance.GetMission(start.MissionGuid), Localization.English);
                    break;
                case MatchType.Puzzle:
                    if (WorldDatabase.PuzzleDatabase.byguid.TryGetValue(start.MissionGuid, out var puzzle))
                        sgame = Puzzle.BuildGame(rng, puzzle, account.Id, Localization.English);
                    setup = sgame?.GameSetup;
                    break;
            }
            if (setup == null)
            {
                reliable(account, new ErrorMessage(start.Token, "GameNotStarted"));
                return;
            }
            track(account, setup, sgame);
            reliable(account, new StartSinglePlayerGameMessage_FeCl(account.Id, sgame == null ? setup : null, sgame));
        }

        void track(Account account, GameSetup setup, SGame sent = null)
        {
            // The game plays from the server's seed (a mode leaves 0 for the client to pick), so that its record replays here.
            if (setup.rngSeed == 0)
                setup.rngSeed = rng.GenerateUint(uint.MaxValue) + 1ul;
            // A game sent whole (a puzzle) plays on from a clone of the state sent, not from a game dealt from its setup.
            var game = new Game { Setup = setup, Started = true, State = sent?.Clone() };
            game.Humans.Add(account);
            games[setup.id] = game;
            started(account.Data, setup);
            // A seat that a mode built for the account (a story mission, a crucible node) counts its games too.
            foreach (var seat in setup.players.Where(p => p.id == account.Id && p.ServerPlayer == null))
                count(account, seat, setup.MatchType);
        }

        /// <summary>
        /// Deals the draft's next options from the round's pool (DraftParameters.CardPools taken in turn),
        /// under the colour cull in force for the round.
        /// </summary>
        static void deal(SDraft draft)
        {
            var parameters = draft.parameters;
            draft.AdvanceColorCullIndex();
            var cull = parameters.CullParameters != null && parameters.CullParameters.IsValidIdx(draft.ColorCullIndex) ? parameters.CullParameters[draft.ColorCullIndex] : null;
            var pool = parameters.cardPools[parameters.CardPools[draft.Round % parameters.CardPools.Count]];
            var options = pool.GenerateOptions(draft.rng, pool.IsPathOrPower ? parameters.ConcurrentRelicOptions : parameters.ConcurrentOptions, draft.Collection, draft.cardCountByManaType, cull);
            draft.CurrentOptions = options?.Select(c => c.guid).ToList() ?? new List<GUID>();
            draft.CurrentPicks = 0;
        }

        /// <summary>
        /// Takes option index; once the round's picks are made, the next round is dealt.
        /// </summary>
        static DraftResponse pick(SDraft draft, int index)
        {
            draft.CurrentPicks |= 1u << index;
            var response = new DraftResponse { PickedCard = draft.CurrentOptions[index] };
            draft.HandlePickResponse(response);
            if (response.PickRoundDone = draft.PickedCount >= draft.ConcurrentPicks)
            {
                draft.Round++;
                if (response.DraftDone = draft.Done)
                    (draft.CurrentOptions, draft.CurrentPicks) = (new List<GUID>(), 0);
                else
                    deal(draft);
            }
            return response;
        }

        /// <summary>
        /// The pick names its round and option, which tells the drafting run (gauntlet or arena) it belongs to.
        /// </summary>
        void draftPick(Account account, DraftPick_ClFe message)
        {
            var drafts = new[] { account.Data.GauntletState?.DraftState, account.Data.ArenaState?.DraftState }.Where(d => d != null);
            var draft = drafts.FirstOrDefault(d => !d.Done && d.Round == message.Round && d.CurrentOptions.IsValidIdx(message.Index)
                && d.CurrentOptions[message.Index] == message.CardGuid && (d.CurrentPicks & (1u << message.Index)) == 0);
            var response = draft != null ? pick(draft, message.Index) : new DraftResponse { Error = "InvalidPick" };
            draft ??= drafts.FirstOrDefault();
            response.TargetRounds = draft?.TargetRounds ?? 0;
            response.Round = draft?.Round ?? 0;
            response.CurrentOptions = draft?.CurrentOptions ?? new List<GUID>();
            response.CurrentPicks = draft?.CurrentPicks ?? 0;
            response.ConcurrentPicks = response.CurrentOptions.Count > 0 ? draft.ConcurrentPicks : 0;
            reliable(account, new DraftResponse_FeCl(message.Token, response));
        }

        /// <summary>
        /// The current gauntlet stage against an AI of a gauntlet mob: the stage's health and initiative, a deck
        /// drafted with the AI draft parameters from options culled to the mob's colours.
        /// </summary>
        void gauntletBout(Account account, GauntletAction_ClFe next)
        {
            var state = account.Data.GauntletState;
            var stageData = state != null && state.State == GauntletState.EState.OnDeck && state.IsDeckValid ? WorldDatabase.Instance.GetGauntletData(state.Level, state.Stage) : null;
            var mobs = WorldDatabase.Instance.gauntletmobdb.Data;
            if (stageData == null || mobs.Count == 0)
            {
                reliable(account, new ErrorMessage(next.Token, "NotAvailable"));
                return;
            }
            var mob = mobs[rng.GenerateInt(mobs.Count)];
            var stage = new GauntletState.GauntletStage(state.Level, state.Stage, DBID.Generate(DBID.Class.Game, state.Stage))
                { Name = NameGenerator.Generate(rng, mob.NameStyle, mob.NameTraits, state.Level), Art = mob.Portrait, State = GauntletState.GauntletStage.EState.InProgress };
            var player = playerSetup(account, DBID.Invalid, MatchType.Gauntlet);
            player.TurnTime = 0;
            var mobData = new MobData { name = stage.Name, portrait = mob.Portrait, Level = state.Level, HitPoints = stageData.Health, Initiative = stageData.Initiative };
            var ai = BaseGameMode.GetMobPlayerSetup(account.Id, 1, GameDifficulty.Hard, mobData, aiDeck(mob), stage.Name);
            ai.MatchType = MatchType.Gauntlet;
            ai.cardback = mob.Cardback;
            var setup = new GameSetup(stage.Id, 0ul, MatchType.Gauntlet, GameMode.FreeForAll) { players = { player, ai } };
            state.HandleNextBout(stage);
            track(account, setup);
            reliable(account, new GauntletActionNextBout_FeCl(next.Token, stage, setup));
        }

        /// <summary>The AI takes the first options dealt each round; ConstructDeck builds its deck.</summary>
        Deck aiDeck(GauntletMobData mob)
        {
            var colors = Enumerable.Range(0, mob.Mana.Length).Where(i => mob.Mana[i]).Select(i => (ManaType)i).ToList();
            var parameters = SDraftParameters.GetOrLoadFromResource("DraftParameters").Clone();
            parameters.CullParameters = new List<SDraftColorCullParameters> { new SDraftColorCullParameters { SlotParameters =
                Enumerable.Repeat(new SDraftColorCullSlotParameters { AvailableColors = colors }, parameters.ConcurrentOptions).ToList() } };
            var draft = new SDraft(rng, parameters, new HashSet<GUID>(), new CardList(), new HashSet<ManaType>(colors), 0);
            for (deal(draft); !draft.Done;)
                pick(draft, System.Numerics.BitOperations.TrailingZeroCount(~draft.CurrentPicks));
            return draft.ConstructDeck();
        }

        void gameAction(Account account, GameActionMessage action)
        {
            if (!games.TryGetValue(action.GameId, out var game) || game.Over)
            {
                reliable(account, new ErrorMessage(action.Token, "GameNotFound"));
                return;
            }
            // A move is recorded for the seat it names when the sender is that seat's account or its controller (an AI seat).
            var seat = game.Setup.players.IsValidIdx(action.Player) ? game.Setup.players[action.Player] : null;
            var actor = seat != null && (seat.id == account.Id || seat.controller == account.Id) ? seat.id : account.Id;
            game.History.Add(action.Token, actor, action.Action, action.PreChecksum, action.PostChecksum, null, action.MovesConsidered);
            foreach (var human in game.Humans.Where(h => h != account))
                reliable(human, new GameActionMessage_FeCl(action.GameId, action.Index, action.Player, action.Action, action.PreChecksum, action.PostChecksum));
            // The move is applied to the game's state as GameRecord.Validate applies each node, so the record is not replayed at each move.
            var state = game.State ??= GameRecord.Validate(game.Setup, null, DBID.Invalid);
            int index = state.GetPlayer(actor);
            var next = state.CloneForValidation();
            if (index >= 0 && GameSimulator.ValidateAction(state, index, action.Action, out _, out _) == null && GameSimulator.ApplyAction(next, index, action.Action, false, null) == null)
                game.State = state = next;
            if (state.IsGameOver)
                endGame(game, state.turn, i => state.players[i].IsWinner);
        }

        void exitGame(Account account, ExitGameMessage_ClFe exit)
        {
            if (!games.TryGetValue(exit.GameId, out var game))
            {
                reliable(account, new ExitGameMessage_FeCl(exit.Token, account.Id));
                return;
            }
            foreach (var human in game.Humans)
                reliable(human, new ExitGameMessage_FeCl(human == account ? exit.Token : 0, account.Id));
            if (!game.Over && game.Humans.Count > 1)
                endGame(game, game.Current?.turn ?? 0, i => game.Setup.players[i].id != account.Id);
            suspend(account, game);
            game.Humans.Remove(account);
            if (game.Humans.Count == 0)
                games.Remove(exit.GameId);
        }

        /// <summary>
        /// Builds the result, computes each human's rewards with the game modes, applies them to the
        /// server's player data and sends the result.
        /// </summary>
        void endGame(Game game, int turns, Func<int, bool> isWinner)
        {
            game.Over = true;
            var setup = game.Setup;
            played[setup.id] = game;
            var result = new GameResult(setup.id, setup.MatchType, turns);
            bool hadHumans = game.Humans.Count > 1;
            for (int i = 0; i < setup.players.Count; i++)
            {
                var ps = setup.players[i];
                result.Add(new GameResultPlayer(ps.id, ps.flags, ps.MatchType, ps.name, ps.portrait, ps.mobGuid, ps.deckId, ps.RP, ps.Level, isWinner(i), !isWinner(i), hadHumans, null));
            }
            foreach (var human in game.Humans)
            {
                var entry = result.GetPlayerResult(human.Id);
                clearInProgress(human.Data, setup.MatchType);
                entry.Rewards = BaseGameMode.GetRewards(rng, setup, Settings, DateTime.UtcNow, result, human.Data);
                // A match against a player pays Maat (GetGoodGameReward); the seat's own player, which counted the game, pays the
                // rewards and keeps its achievement states; the deck records the result.
                int maat = BaseGameMode.GetGoodGameReward(XDebug.LogInstance, Settings.GameSettings, setup.MatchType, turns);
                if (maat > 0)
                    (entry.Rewards ??= new Rewards()).AddMaat(maat);
                var player = setup.players.Find(p => p.id == human.Id)?.ServerPlayer as ServerPlayer ?? new ServerPlayer(this, human);
                List<NetMessage> updates = null;
                player.Rewards.Apply(entry.Rewards, ref updates, setup.MatchType, "GameResult");
                (human.Data.MatchHistory ??= new MatchHistory(human.Id)).RecordResult(result, entry);
                human.Data.GetDeck(entry.DeckId)?.ApplyGameResult(entry);
                player.Keep(updates);
                var arena = human.Data.ArenaState;
                if (setup.MatchType == MatchType.Arena && arena != null)
                {
                    // The bout's result moves the run on as ArenaState.HandleBoutResult says, here and on the client.
                    var other = setup.players.First(p => p.id != human.Id);
                    var stage = new ArenaState.ArenaStage(arena.Stage, setup.id) { Name = other.name, Art = other.portrait, State = entry.IsWinner ? ArenaState.ArenaStage.EState.Won : ArenaState.ArenaStage.EState.Lost };
                    var bout = new ArenaActionBoutResult_FeCl(0, stage, arena.State, arena.Wins + (entry.IsWinner ? 1 : 0), arena.Losses + (entry.IsWinner ? 0 : 1));
                    arena.HandleBoutResult(bout);
                    reliable(human, bout);
                }
                // A crucible match (a Gauntlet setup that StartMatch recorded as the run's game) ends on its node as SCrucible.OnSGameEnd says.
                if (human.Data.CrucibleState?.CurrentSGameId == setup.id)
                    new SCrucible(new CrucibleContext(this, human), human.Data.CrucibleState).OnSGameEnd(game.State);
            }
            foreach (var human in game.Humans)
                reliable(human, new GameResultMessage_FeCl(result));
        }
    }
}
