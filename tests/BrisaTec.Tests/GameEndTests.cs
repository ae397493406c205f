using System.Diagnostics;

namespace BrisaTec.Tests
{
    // Games played to their end against the stand-in server; results, rewards, arena, gauntlet, reconnect.
    [Collection("Client")]
    public class GameEndTests
    {
        readonly StandInGameServer server;
        static GameResult result;

        public GameEndTests(ClientFixture fixture) { server = fixture.Server; }

        static bool Until(Func<bool> done) => TestHelpers.Until(done, 3000);

        static void OnResult(NetMessage m) => result = ((GameResultMessage_FeCl)m).GameResult;

        static Account Login(StandInGameServer at)
        {
            LoginGuest(true);
            Cc.MessageHandler.Register(EMessage.GameResult, OnResult);
            result = null;
            return at?.GetAccount(Cc.AccountId);
        }

        // Plays the game the client is in, both seats choosing with SAI2 as MatchTests does (seat `passing` only ends
        // its turns), each move sent with SendGameAction as GamePerformer sends it, or by `other` for its own seat;
        // stops after `moves` moves or at the game's end.
        internal static SGame Play(int moves = 3000, int passing = -1, RawPlayer other = null, Action<int, GameAction, string> applied = null)
        {
            var setup = Cc.GetGameSetup();
            var history = new GameHistory();
            RawPlayer last = null;
            return TestHelpers.Play(setup, Cc.AccountId, history, moves, passing, applied: (p, action, error) =>
            {
                int move = history.GameActionCount - 1;
                var played = history.GameAction(move);
                var sender = other != null && setup.players[p].id == other.Id ? other : null;
                if (other != null && sender != last)
                    Sync(last);   // the other link's moves arrive first
                last = sender;
                if (sender != null)
                    sender.Send(new GameActionMessage(0, Cc.GameId, move, p, action, played.PreChecksum, played.PostChecksum, 0, 0, 0));
                else
                    Cc.SendGameAction(move, p, action, played.PreChecksum, played.PostChecksum, 0);
                applied?.Invoke(p, action, error);
            });
        }

        [Fact]
        public void PracticeAndBrawlPlayedToTheEnd_ResultAndRewardsReachTheClient()
        {
            var account = Login(server);
            Cc.BeginSinglePlayerPractice(Cc.DeckList.Equipped);
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Practice));
            var sgame = Play();
            Assert.True(Until(() => result != null) && result.Turns == sgame.turn);
            Assert.Equal(sgame.players[0].IsWinner, result.IsWinner(Cc.AccountId));
            Assert.Equal(result.GameId, account.Data.MatchHistory[0].GameId);
            Cc.EndCombat();

            // The brawl counts the player's summons on the SummonTen mission and the Summoner achievement, once;
            // its deck records the game; after a main-menu load the client shows both, claims the achievement and clears the record.
            account.Data.SetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
            SDailyMissionCollection.RefreshDailyMissions();
            Assert.True(Until(() => account.Data.DailyMissionStateCollection?.DailyMissions?.Count == 3));
            result = null;
            int xp = Cc.Experience, summons = 0;
            Cc.BeginSinglePlayerBrawl();
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Brawl));
            Play(passing: 1, applied: (p, action, error) => summons += p == 0 && error == null && action.type == GameAction.Type.Summon ? 1 : 0);
            Assert.True(Until(() => result != null && Cc.Experience != xp));
            Assert.True(Until(() => Cc.Gold == account.Data.Gold && Cc.Experience == account.Data.Experience));
            Cc.EndCombat();
            void Reload() { var before = Cc.AchievementCollection; Cc.RetrievePlayerData(true); Assert.True(Until(() => Cc.AchievementCollection != before)); }
            Reload();
            GUID summonTen = new GUID(9002), summoner = new GUID(9101);
            Assert.Equal((summons, summons), (Cc.DailyMissionCollection.Get(summonTen).CurrentValue, Cc.AchievementCollection.Get(summoner).Progress));
            var spec = MTSingleton<AchievementDatabase>.Instance.Get(summoner).Levels;   // thresholds 2, 10, 50 paying 20, 100, 500 gold
            int levels = spec.Count(l => l.Threshold <= summons);
            Assert.True(levels > 0 && Cc.AchievementCollection.Get(summoner).LevelCompleted == levels);
            var deck = result.GetPlayerResult(Cc.AccountId).DeckId;
            var record = Cc.DeckList.Get(deck).Record[CompactGameMode.CAi];   // Decks -> Stats, the brawl's mode
            Assert.Equal(result.IsWinner(Cc.AccountId) ? (1u, 0u) : (0u, 1u), (record.W, record.L));

            int gold = account.Data.Gold;
            NetMessage Claim() { NetMessage r = null; Cc.ClaimAchievementReward(summoner, Cc, (m, c) => r = m); Assert.True(Until(() => r != null)); return r; }
            for (int i = 0; i < levels; i++)
                Assert.IsType<SuccessMessage>(Claim());
            Assert.Equal("AchievementRewardClaimed", (Claim() as ErrorMessage)?.Error);   // each completed level pays once
            Assert.True(Until(() => Cc.Gold == gold + spec.Take(levels).Sum(l => l.RewardAmount) && account.Data.Gold == Cc.Gold && Cc.AchievementCollection.Get(summoner).RewardClaimed == levels));
            DBID cleared = DBID.Invalid;
            Cc.ClearDeckRecord(Cc.DeckList.Get(deck), id => cleared = id);
            Assert.True(Until(() => cleared == deck) && Cc.DeckList.Get(deck).Record == null && account.Data.GetDeck(deck).Record == null);
            Reload();
            Assert.True(Cc.AchievementCollection.Get(summoner).RewardClaimed == levels && Cc.DeckList.Get(deck).Record == null);
        }

        // A puzzle begun from the client, played from the state it was sent as GameController resumes it:
        // the human (seat 0) acts first; Retry loses it, the haste creature's summon and attack win and complete it.
        [Fact]
        public void PuzzleFromTheClient_WinningLineWinsRetryLoses()
        {
            var account = Login(server);
            var guid = WorldDatabase.PuzzleDatabase.Data[0].guid;
            SGame Begin()
            {
                result = null;
                Cc.BeginPuzzleGame(guid);
                Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Puzzle));
                var sgame = GlobalSingleton<CombatSceneParameters>.Instance.SGame.Clone();
                GameSimulator.SetupGame(sgame, Cc.AccountId, resume: true);
                GameSimulator.ResumeGame(sgame);
                Assert.True(sgame.CanPerformAnyAction(0) && !sgame.CanPerformAnyAction(1));
                return sgame;
            }
            SGame Send(SGame sgame, int move, GameAction action)   // as GamePerformer sends seat 0's move
            {
                var next = sgame.Clone();
                Assert.Null(GameSimulator.ApplyAction(next, 0, action));
                Cc.SendGameAction(move, 0, action, sgame.Checksum(), next.Checksum(), 0);
                return next;
            }
            // The end-turn button's Retry for the front player (Puzzle.OnClickEndTurn); a blank Player stands for seat 0's.
            Send(Begin(), 0, GameAction.BuildRetry(new GameObject().AddComponent<Player>(), 0));
            Assert.True(Until(() => result != null) && !result.IsWinner(Cc.AccountId));
            Assert.False(Puzzle.IsCompleted(account.Data.PuzzleProgress, guid));
            Cc.EndCombat();

            var played = Begin();
            played = Send(played, 0, GameAction.BuildSummon(played.players[0].hand.First(c => c.HasEffectFlag(CardEffectFlag.Haste)), 0, 0));
            var imp = played.players[0].Lanes.GetCreature(0);
            Send(played, 1, GameAction.BuildAttack(imp, ActionTarget.BuildPlayer(played.players[1], imp.lane)));
            Assert.True(Until(() => result != null) && result.IsWinner(Cc.AccountId));
            Assert.True(Puzzle.IsCompleted(account.Data.PuzzleProgress, guid));
            Cc.EndCombat();
            Cc.RetrievePlayerData(true);   // the result's rewards are applied by the combat scene's GameController, engine content here
            Assert.True(Until(() => Puzzle.IsCompleted(Cc.PuzzleProgress, guid)));
        }

        // A round trip on the client's link (or the raw one): what was sent before has arrived.
        static void Sync(RawPlayer raw)
        {
            bool synced = false;
            var ping = new PingMessage_ClFe(DateTime.UtcNow.Ticks);
            if (raw != null)
                raw.Send(ping);
            else
                Cc.RetrieveArenaState(() => synced = true);
            Assert.True(Until(() => synced |= raw != null && raw.Get<PingMessage_FeCl>(m => m.Time == ping.Time) != null));
        }

        [Fact]
        public void GauntletAndArenaBoutsToTheEnd_RunMovesOnBothSides()
        {
            var account = Login(server);
            bool? ok = null;
            Cc.StartGauntlet(true, r => ok = r);
            Assert.True(Until(() => ok == true));
            DraftAll(Cc.GauntletState.DraftState);
            Cc.GauntletState.Deck = Cc.GauntletState.DraftState.ConstructDeck();
            ok = null;
            GauntletPanel.SendDeck(r => ok = r);
            Assert.True(Until(() => ok == true) && Cc.GauntletState.State == GauntletState.EState.OnDeck);
            ok = null;
            Cc.BeginGauntletBout(r => ok = r);
            Assert.True(Until(() => ok == true));
            Cc.LoadCombatScene("Gauntlet", null, null, null);
            Assert.True(Until(() => Cc.IsInGame) && Cc.GauntletState.InCombat && Cc.GetGameSetup().players[1].isAi && Cc.GetGameSetup().players[1].deck.Count > 0);
            var mob = Cc.GetGameSetup().players[1].name;   // NameGenerator's viking style, male traits: a male first name
            Assert.Contains(mob.Split(' ')[0], new[] { "Hakon", "Ulfar", "Torvald" });
            Play(passing: 1);
            Assert.True(Until(() => result != null) && result.IsWinner(Cc.AccountId));
            Assert.Equal(mob, result.Players[1].Name);
            Cc.EndCombat();
            ok = false;
            Cc.RetrieveGauntletState(() => ok = true);
            Assert.True(Until(() => ok == true));
            Assert.Equal((GauntletState.EState.OnDeck, 1), (account.Data.GauntletState.State, account.Data.GauntletState.Stage));
            Assert.Equal((GauntletState.EState.OnDeck, 1), (Cc.GauntletState.State, Cc.GauntletState.Stage));

            // An arena bout against a second player, who leaves after some moves: the client wins, the turns are counted.
            account.Data.Gold = Cc.GameSettings.ArenaEntryFeeGold;
            ok = null;
            Cc.StartArena(true, r => ok = r);
            Assert.True(Until(() => ok == true));
            DraftAll(Cc.ArenaState.DraftState);
            Cc.ArenaState.Deck = Cc.ArenaState.DraftState.ConstructDeck();
            ok = null;
            ArenaPanel.SendDeck(r => ok = r);
            Assert.True(Until(() => ok == true) && Cc.ArenaState.IsReady);
            var opponent = new RawPlayer(server);
            result = null;
            Cc.BeginArenaBout(0);
            opponent.Send(new EnterMatchmakingQueue_ClFe(0, MatchType.Arena, DBID.Invalid, 0));
            Assert.True(Until(() => Cc.IsMatchOnDeck));
            Cc.MatchReady();
            opponent.Send(new MatchOnDeck_ClFe(Cc.MatchOnDeckGameId, true));
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Arena));
            Assert.Equal(DeckFlags.Arena, Cc.GetGameSetup().players.First(p => p.id == Cc.AccountId).deckFlags & DeckFlags.Arena);
            // The opponent only ends its turns, so the game can't end by itself; the client's last moves arrive before it leaves.
            var sgame = Play(60, Cc.GetGameSetup().players.FindIndex(p => p.id == opponent.Id), opponent);
            Sync(null);
            opponent.Send(new ExitGameMessage_ClFe(0, Cc.GameId));
            Assert.True(Until(() => result != null && Cc.ArenaState.Wins == 1));
            Assert.True(sgame.turn > 0 && result.Turns == sgame.turn);
            Assert.Equal((1, 0, 1, ArenaState.EState.OnDeck), (account.Data.ArenaState.Wins, account.Data.ArenaState.Losses, account.Data.ArenaState.Stage, account.Data.ArenaState.State));
            Assert.Equal((1, 0, 1, ArenaState.EState.OnDeck), (Cc.ArenaState.Wins, Cc.ArenaState.Losses, Cc.ArenaState.Stage, Cc.ArenaState.State));
            var other = server.GetAccount(opponent.Id).Data;   // the played bout names its opponent for ArenaPanel
            Assert.Equal((other.Name, other.Portrait), (Cc.ArenaState.Stages[0].Name, Cc.ArenaState.Stages[0].Art));
            Cc.EndCombat();
        }

        [Fact]
        public void PurchasesAndCode_ClientGoldMatchesServer()
        {
            var account = Login(server);
            account.Data.Gold = 1000;
            var sku = StoreSkuDatabase.Instance.ByGuid.Values.First(s => s.PriceGold > 0 && s.Action == StoreAction.GrantPack);
            for (int i = 0; i < 3; i++)
            {
                PurchaseResult? bought = null;
                Cc.BuyStoreItem(Currency.Gold, sku.Guid, 1, r => bought = r);
                Assert.True(Until(() => bought != null) && bought.Value.Resolution == PurchaseResult.ResolutionT.Succeeded);
            }
            var gold = new Rewards();
            gold.AddGold(50);
            server.Codes["GOLD50"] = gold;
            string error = "pending";
            Cc.RedeemCode("GOLD50", (e, r) => error = e);
            Assert.True(Until(() => error == null));
            Assert.True(Until(() => Cc.Gold == 1000 - 3 * sku.PriceGold + 50) && account.Data.Gold == Cc.Gold);
        }

        [Fact]
        public void LinkDroppedMidGame_ReconnectBringsTurnAndRecord()
        {
            Login(server);
            Cc.BeginSinglePlayerPractice(Cc.DeckList.Equipped);
            Assert.True(Until(() => Cc.IsInGame));
            var sgame = Play(40);
            ReconnectResponseMessage back = null;
            Cc.OnReconnectSuccess = m => back = m;
            Sync(null);
            Cc.DropConnection();
            Assert.True(Until(() => back != null));
            Cc.OnReconnectSuccess = null;
            Assert.True(sgame.turn > 0 && back.Turn == sgame.turn && back.GameAuxInfo.Turn == sgame.turn);
            Assert.Equal(40, back.GameRecord.History.GameActionCount);
            Assert.True(back.PlayerGameAuxInfo.DisconnectedGracePeriodRemaining > TimeSpan.Zero);
            Cc.EndCombat();
        }

        [Fact]
        public void ServerRunAlone_PaysABrawlWin()
        {
            var alone = new Process { StartInfo = new ProcessStartInfo("dotnet", "GameServer.dll 0")
                { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true } };
            string address = null;
            alone.OutputDataReceived += (o, e) => address ??= e.Data != null && e.Data.StartsWith("ws://") ? e.Data : null;   // its address, among its log
            alone.Start();
            alone.BeginOutputReadLine();
            try
            {
                Assert.True(Until(() => address != null));
                Cc.SetServerAddress(address);
                Login(null);
                int xp = Cc.Experience;
                Cc.BeginSinglePlayerBrawl();
                Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Brawl));
                Play(passing: 1);
                Assert.True(Until(() => result != null) && result.IsWinner(Cc.AccountId));
                Assert.NotEmpty(result.GetPlayerResult(Cc.AccountId).Rewards.rewards);
                Assert.True(Until(() => Cc.Experience > xp));
                Cc.EndCombat();
            }
            finally
            {
                Cc.Disconnect();
                Cc.SetServerAddress(server.Address);
                alone.StandardInput.Close();
                if (!alone.WaitForExit(5000)) alone.Kill();
            }
        }

        [Fact]
        public void CrucibleMatchFromItsScreen_LossCountsWinCompletesTheNode()
        {
            var account = Login(server);
            CrucibleState crucible = null;
            Cc.StartCrucible(Cc.DeckList.Equipped, (s, e) => crucible = s);
            Assert.True(Until(() => crucible != null));
            var screen = new GameObject("Crucible");
            screen.SetActive(false);
            // The screen's Engage button hands its private OnCrucibleMatchStarted to StartCrucibleMatch.
            var started = (Action<GameSetup, string>)Delegate.CreateDelegate(typeof(Action<GameSetup, string>), screen.AddComponent<CrucibleController>(), "OnCrucibleMatchStarted");
            var run = account.Data.CrucibleState;
            foreach (bool win in new[] { false, true })
            {
                result = null;
                Cc.StartCrucibleMatch(crucible.Id, 1, started);
                Assert.True(Until(() => Cc.IsInGame && Cc.GameId == run.CurrentSGameId) && run.CurrentNodeId == 1);
                Play(passing: win ? 1 : 0);
                Assert.True(Until(() => result != null) && result.IsWinner(Cc.AccountId) == win);
                Cc.EndCombat();
                Assert.Equal((1, win, -1, DBID.Invalid), (run.LossCount, run.Nodes[1].IsComplete, run.CurrentNodeId, run.CurrentSGameId));
            }
            Assert.Contains(Cc.GetCrucibleMessages(), m => m is CrucibleNodeComplete_FeCl c && c.CrucibleId == crucible.Id && c.NodeId == 1);
            Object.Destroy(screen);
        }

        // A brawl played to its end is watched from the match history (PlayerProfileDetailsPanel's Watch);
        // HandleReplayMessage validates the record with its checksums and loads it as a replay. An unknown id is refused.
        [Fact]
        public void FinishedGameWatchedFromMatchHistory()
        {
            var account = Login(server);
            Cc.BeginSinglePlayerBrawl();
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Brawl));
            Play(passing: 1);
            Assert.True(Until(() => result != null));
            Cc.EndCombat();
            var id = account.Data.MatchHistory[0].GameId;
            var screen = new GameObject("Profile");
            screen.SetActive(false);
            screen.AddComponent<PlayerProfileDetailsPanel>().OnClickContextWatch(new MatchEntryContext(MatchType.Brawl, id, 1, DateTime.UtcNow), Cc.AccountId);
            Assert.True(Until(() => Cc.GameId == id && Cc.ReplayType == ReplayType.Replay));
            Assert.Equal(result.Turns, GlobalSingleton<CombatSceneParameters>.Instance.SGame.turn);
            Cc.ClearGameId();
            Object.Destroy(screen);

            NetMessage refused = null;
            Cc.Send(new Replay_ClFe(Cc.RegisterMessageHandler(null, (m, c) => refused = m), DBID.Generate(DBID.Class.Game)));
            Assert.True(Until(() => refused != null) && ((ErrorMessage)refused).Error == "GameNotFound");
        }

        // A story game left through Suspend (the escape menu's ExitGameAfterFade ends combat) shows Continue after the
        // player data is read again; Continue resumes it at its turn, finishing it clears the flag. Reset Games clears a suspended one.
        [Fact]
        public void StorySuspendedContinuedAndReset()
        {
            Login(server);
            var mission = WorldDatabase.Instance.missiondb.inorder.First(m => !m.Hide);
            int summons = 0;
            SGame Suspend()
            {
                Cc.BeginStoryMission(mission.Guid, 0);
                Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Story));
                var sgame = Play(24, applied: (p, action, error) => summons += p == 0 && error == null && action.type == GameAction.Type.Summon ? 1 : 0);
                Cc.EndCombat();
                Cc.RetrievePlayerData(true);
                Sync(null);
                Assert.Equal(mission, Cc.GetStoryGameInProgress());
                return sgame;
            }
            bool answered = false;
            void Continue()
            {
                answered = false;
                Cc.ContinueSavedGame(() => answered = true);
                Assert.True(Until(() => answered));
            }
            var left = Suspend();
            Continue();
            var resumed = GlobalSingleton<CombatSceneParameters>.Instance.SGame.Clone();
            Assert.True(Cc.IsInGame && left.turn > 0 && resumed.turn == left.turn && resumed.Checksum() == left.Checksum());
            // Finished from where it was left, as GameController resumes it: the seat to act concedes.
            GameSimulator.SetupGame(resumed, Cc.AccountId, resume: true);
            GameSimulator.ResumeGame(resumed);
            int seat = Enumerable.Range(0, resumed.players.Count).First(i => resumed.CanPerformAnyAction(i));
            var concede = GameAction.BuildConcede(resumed.players[seat]);
            var next = resumed.Clone();
            Assert.Null(GameSimulator.ApplyAction(next, seat, concede));
            Cc.SendGameAction(24, seat, concede, resumed.Checksum(), next.Checksum(), 0);
            Assert.True(Until(() => result != null));
            Cc.EndCombat();
            Cc.RetrievePlayerData(true);
            Sync(null);
            Assert.False(Cc.StoryGameInProgress);
            Assert.Equal((true, summons), (summons > 0, Cc.AchievementCollection.Get(new GUID(9101)).Progress));   // the story's summons counted on Summoner

            Suspend();
            answered = false;
            Cc.ResetInProgressGames(null, () => answered = true);
            Assert.True(Until(() => answered) && !Cc.StoryGameInProgress);
            Cc.RetrievePlayerData(true);
            Sync(null);
            Assert.Null(Cc.GetStoryGameInProgress());
            Continue();   // forced: refused
            Assert.False(Cc.IsInGame);
        }

        // A versus game between the client and a second player. The client's emote and hand move, sent as GamePerformer
        // sends a local event, reach the other; its selection (not broadcast) and an emote for the other's seat (fails Validate)
        // reach nobody, with no refusal. The client concedes as the escape menu does, applied on a presentation clone of the game
        // as GamePerformer applies a move, and sends it; its GG after the end still reaches the other.
        [Fact]
        public void VersusEmotesAndHandMovesRelayed_ConcedeFromTheBoard_GGAfterTheEnd()
        {
            Login(server);
            var opponent = new RawPlayer(server);
            Cc.JoinMatchmakingQueue(MatchType.Versus, 0);
            Sync(null);   // queued first: the client takes seat 0
            opponent.Send(new EnterMatchmakingQueue_ClFe(0, MatchType.Versus, DBID.Invalid, 0));
            Assert.True(Until(() => Cc.IsMatchOnDeck));
            Cc.MatchReady();
            opponent.Send(new MatchOnDeck_ClFe(Cc.MatchOnDeckGameId, true));
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Versus) && Cc.GetGameSetup().players[0].id == Cc.AccountId);
            NetMessage refusal = null;
            MessageResponseTable.MessageHandler refused = m => refusal = m;
            Cc.DefaultMessageHandler.Register(EMessage.Error, refused);
            var sgame = new SGame(Cc.GetGameSetup(), true);
            GameSimulator.SetupGame(sgame, Cc.AccountId);
            GameSimulator.BeginGame(sgame);

            // Each emote's text (the portrait menu's, GG, Play Again, Thinking) and the concede lines, through GetWeighted as the bubble reads them.
            Assert.All(Emote.EmoteClasses.Select(e => e.Key).Concat(new[] { "GG", "PlayAgain", "Thinking" }).Select(k => "EmoteText_" + k).Concat(new[] { "ConcedeEmote", "PuzzleConcede" }),
                k => Assert.NotNull(Localization.GetWeighted(k, 0)));
            IGameEvent Event(string type, string fields) { Assert.True(Json.Parse("{\"$type\":\"BrisaTec.Ccg." + type + "\"," + fields + "}", out IGameEvent e)); return e; }
            var card = sgame.players[0].hand[0].Iid.value;
            Cc.SendGameEvent(new EmoteEvent(0, (int)EmoteClass.Greeting, Localization.GetWeightedIndex("EmoteText_Hello")));   // Emote.OnClickItem's event
            Cc.SendGameEvent(Event("HandCardMove", $"\"PlayerIndex\":0,\"CardIid\":\"{card}\",\"DestinationIndex\":1"));   // Hand's drag; the class is internal
            Cc.SendGameEvent(Event("HandCardSelect", $"\"SelectingPlayerIndex\":0,\"CardOwnerIndex\":0,\"CardIid\":\"{card}\",\"Selected\":true"));
            Cc.SendGameEvent(new EmoteEvent(1, (int)EmoteClass.Diss, 0));   // the other's seat
            Sync(null);
            Sync(opponent);
            var relayed = new List<string>();
            opponent.Get<GameEventMessage>(m => { relayed.Add(m.GameEvent.ToString()); return false; });
            Assert.Equal(new[] { "EmoteEvent(PlayerIndex:0; EmoteClass:0; Index:0)", "HandCardMove(PlayerIndex: 0, CardIid: " + card + ", DestinationIndex: 1)" }, relayed);
            Assert.Null(refusal);

            GameDatabase.Instance.uiData ??= new GameDatabase.UIData();   // the combat scene's UI data and presentation queue
            if (!PresentationQueue.IsInstantiated) new PresentationQueue();
            var shown = new SGame(Cc.GetGameSetup(), false);   // the board's game as GameController.Start sets it up, before its intro
            GameSimulator.SetupGame(shown, Cc.AccountId);
            var board = shown.Clone(false);   // GamePerformer.Perform applies a move on a presentation clone
            var concede = GameAction.BuildConcede(new GameObject().AddComponent<Player>(), Localization.GetWeightedIndex("ConcedeEmote"));   // for the front player, seat 0
            Assert.Null(GameSimulator.ApplyAction(board, 0, concede, true));
            Cc.SendGameAction(0, 0, concede, shown.Checksum(), board.Checksum(), 0);
            Assert.True(Until(() => result != null) && !result.IsWinner(Cc.AccountId) && result.IsWinner(opponent.Id));
            Assert.True(Until(() => opponent.Get<GameActionMessage_FeCl>(m => m.Action.type == GameAction.Type.Concede) != null));
            Cc.SendGameEvent(new EmoteEvent(0, (int)EmoteClass.GoodGame, Localization.GetWeightedIndex("EmoteText_GG")));
            Assert.True(Until(() => opponent.Get<GameEventMessage>(m => m.GameEvent is EmoteEvent { Class: (int)EmoteClass.GoodGame }) != null));
            Cc.DefaultMessageHandler.Unregister(EMessage.Error, refused);
            Cc.EndCombat();
        }

        // A versus game played to its end against a second player pays both Maat by its length (GetGoodGameReward);
        // the Maat level reached is claimed once, as MaatRewardSlug claims it, and the claimed bit comes back with the player data.
        [Fact]
        public void VersusGameToItsEnd_PaysMaat_ReachedLevelClaimedOnce()
        {
            var account = Login(server);
            var opponent = new RawPlayer(server);
            Cc.JoinMatchmakingQueue(MatchType.Versus, 0);
            opponent.Send(new EnterMatchmakingQueue_ClFe(0, MatchType.Versus, DBID.Invalid, 0));
            Assert.True(Until(() => Cc.IsMatchOnDeck));
            Cc.MatchReady();
            opponent.Send(new MatchOnDeck_ClFe(Cc.MatchOnDeckGameId, true));
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Versus));
            Play(other: opponent);
            Assert.True(Until(() => result != null));
            Cc.EndCombat();
            int maat = BaseGameMode.GetGoodGameReward(XDebug.LogInstance, Cc.GameSettings, MatchType.Versus, result.Turns), gold = account.Data.Gold;
            Assert.True(Until(() => maat > 0 && Cc.Maat == maat && account.Data.Maat == maat && server.GetAccount(opponent.Id).Data.Maat == maat));
            int index = Cc.MaatIndex;
            NetMessage Claim() { NetMessage r = null; Cc.Send(new MaatRewardClaim_ClFe(Cc.RegisterMessageHandler(null, (m, c) => r = m), index)); Assert.True(Until(() => r != null)); return r; }
            var paid = Assert.IsType<MaatRewardClaim_FeCl>(Claim()).Rewards[0];   // the level's gold, as PlayerMaatDb lists it
            Assert.Equal("MaatRewardNotAvailable", (Claim() as ErrorMessage)?.Error);
            Assert.True(index > 0 && paid.type == Rewards.Type.Gold && paid.value.iValue == WorldDatabase.Instance.GetPlayerMaatData(index).Rewards[0].value.iValue);
            Assert.True(Until(() => Cc.Gold == gold + paid.value.iValue && account.Data.Gold == Cc.Gold));
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.ClaimedMaatRewards?.Get(index) == true));
        }
    }
}
