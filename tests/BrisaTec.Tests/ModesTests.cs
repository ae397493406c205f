/*
 * Unit tests for game logic that runs without the client: a parser for ":=" expressions,
 * match-type setups and their rewards, crucible event tables, AI move choice, ranked RP and MMR, a
 * league ladder, deck and draft card limits, and daily missions with achievements. Shared helpers
 * build player setups and a small two-seat server game in which seat 0 wins. Boot loads the
 * shipped game data into the game database when it isn't there yet, before tests that need card,
 * deck or mission data. Each test builds its own objects, except DBID, which the static
 * constructor initializes before any id is generated.
 */
namespace BrisaTec.Tests
{
    // Game modes, rewards and ranking; Eval; decks and drafts; missions.
    public class ModesTests
    {
        // Guids of the shipped game data (Resources/GameData/DailyMissionDb.json, AchievementDb.json).
        static readonly GUID WinMission = new GUID(9001), SummonMission = new GUID(9002), SummonAchievement = new GUID(9101);

        /// <summary>
        /// A static constructor runs before the first member of the class is used, so DBID is set
        /// up before Player or Game call DBID.Generate.
        /// </summary>
        static ModesTests() { DBID.Init(0); }

        static void Boot()
        {
            var db = GameDatabase.GetOrCreateInstance();
            // The null-conditional chain yields null when gameData or its limit array is absent,
            // and null > 0 is false. So data is loaded in that case as well as when the first
            // rarity limit is 0 or less. A database that already holds data is left as it is, so
            // repeated Boot calls across tests don't reload it.
            if (!(db.gameData?.MaxCountInDeckByRarity?[0] > 0)) db.gameData = Json.FromJsonResouceFile<GameData>("GameData");
        }

        /// <summary>
        /// Every setup is a ranked-type level-1 player with 20 health. rp defaults to -1 and mmr to
        /// 0 unless a test passes its own values.
        /// </summary>
        static PlayerSetup Player(int id, int rp = -1, int mmr = 0) =>
            new PlayerSetup { id = DBID.Generate(DBID.Class.Player, id), name = "P" + id, Level = 1, health = 20, RP = rp, MMR = mmr, MatchType = MatchType.Ranked };

        /// <summary>
        /// Gives the setup the deck of the first MobSelector entry, so mode builders that need a
        /// human deck have one.
        /// </summary>
        static PlayerSetup Human(int id) { var p = Player(id); p.ConfigureDeck(MobSelector.Entries[0].Deck); return p; }

        /// <summary>
        /// Needs at least two setups, since players[1] is written before the game exists; with
        /// fewer, the indexer throws IndexOutOfRangeException. Returns the server players in seat
        /// order.
        /// </summary>
        static SPlayer[] Game(MatchType matchType, params PlayerSetup[] players)
        {
            var setup = new GameSetup(DBID.Generate(DBID.Class.Game), 0, matchType, GameMode.FreeForAll);
            setup.players.AddRange(players);
            players[1].health = 0; // player 0 wins
            var sgame = new SGame(setup, false);
            // Every team slot is filled before the AddPlayer loop runs, and that loop seats setup
            // i at index i.
            for (int i = 0; i < sgame.teams.Length; ++i) sgame.teams[i] = new STeam(sgame, i);
            for (int i = 0; i < players.Length; ++i) sgame.AddPlayer(new SPlayer(sgame, i, players[i]));
            return sgame.players.ToArray();
        }

        /// <summary>
        /// Minimal crucible context. Gold is settable so gold events can pay into it and the test
        /// can reset it between runs. Messages are dropped, and settings and player data are null.
        /// </summary>
        class CrucibleRun : ISCrucibleContext
        {
            public int Gold { get; set; }
            public int Level => 1;
            public Inventory Inventory { get; } = new Inventory();
            public void SendMessage(NetMessage message) { }
            public IServerSettings IServerSettings => null;
            public IPlayerData IPlayerData => null;
        }

        [Fact]
        public void EvalParsesEvaluatesAndReportsMalformed()
        {
            var ctx = default(SActivationContext);
            // Multiplication binds first: 2 * 3 gives 6, and 1 + 6 gives 7.
            Assert.True(EvalParser.TryParse(":= 1 + 2 * 3", out IEval<long> sum, out string error));
            Assert.Equal(7, sum.Evaluate(ref ctx));
            // 2 > 1 holds, so the Then branch runs, and Max over 4 and 9 gives 9.
            Assert.True(EvalParser.TryParse(":= If 2 > 1 Then Max(4 | 9) Else 0", out IEval<long> cond, out error));
            Assert.Equal(9, cond.Evaluate(ref ctx));
            // A trailing operator fails the parse: the out value is null and the error text is
            // filled in.
            Assert.False(EvalParser.TryParse(":= 1 +", out IEval<long> bad, out error));
            Assert.Null(bad);
            Assert.False(string.IsNullOrEmpty(error));
            // Text without the ":=" prefix is rejected, and the error quotes the input.
            Assert.False(EvalParser.TryParse("hello", out bad, out error));
            Assert.Contains("hello", error);
            // A lane on a side with no player seated tells whether it is its team's turn.
            var sgame = Game(MatchType.Practice, Player(1), Player(2))[0].SGame;
            // The second player is removed after seating while seat 1 is made current, so the
            // current turn sits on a seat with no player behind it.
            sgame.players.RemoveAt(1);
            sgame.curPlayerIdx = 1;
            Assert.True(EvalParser.TryParse(":= Target.IsCurrentTurn", out IEval<long> turn, out error));
            // The lane entity is built for side 1, the empty seat, while the context's owner is
            // player 0.
            var lane = new SActivationContext(sgame, sgame.players[0], Relation.Owner, Trigger.Activate, new SLaneEntity(sgame, 1, 0), -1, -1);
            Assert.Equal(1, turn.Evaluate(ref lane));
        }

        [Fact]
        public void ModeSetupsAndRewardsPerMatchType()
        {
            Boot();
            var rng = new Rng(7);
            // The same human setup is passed for both seats; the practice builder is expected to
            // turn seat 1 into an AI.
            var practice = Practice.BuildGameSetup(rng, new GameSettings(), Human(1), Human(1), Localization.English);
            Assert.True(practice.players[1].isAi);
            Assert.Equal(MatchType.Practice, practice.MatchType);
            // The brawl opponent gets a mob guid, the Trials opponent's setup carries
            // MatchType.Trials, and the story setup keeps the guid of the first visible mission.
            var brawl = Brawl.BuildGameSetup(rng, new GameSettings(), Human(1), 0, Localization.English);
            Assert.NotEqual(GUID.Invalid, brawl.players[1].mobGuid);
            var trials = Trials.BuildGameSetup(rng, new GameSettings(), Human(1), Localization.English);
            Assert.Equal(MatchType.Trials, trials.players[1].MatchType);
            var mission = WorldDatabase.Instance.Missions.First(m => !m.Hide);
            var story = MissionController.BuildGameSetup(rng, new GameSettings(), DBID.Generate(DBID.Class.Player, 1), 1, GameDifficulty.Easy, mission, Localization.English);
            Assert.Equal(mission.Guid, story.MissionGuid);

            // Loot rolls read ClientController's server time, so the portrait roll is off and the day's wins are used up.
            var settings = new StandaloneServerSettings();
            ((IServerSettings)settings).GameSettings.VsAiPortraitProbability = 0;
            // The account id is the brawl's first player id, so the result below names the player
            // whom the setup seats.
            var playerData = new PlayerData { AccountId = brawl.players[0].id, Name = "P1", Level = 1, DailyWins = 3, LastBonusRefreshTime = DateTime.UtcNow };
            var result = new GameResult(brawl.id, MatchType.Brawl, 8);
            result.Add(new GameResultPlayer(playerData.AccountId, 0, MatchType.Brawl, "P1", GUID.Invalid, GUID.Invalid, DBID.Invalid, -1, 1, true, false, false, null));
            // The single result entry is marked as a win. The brawl is expected to pay experience
            // above 0 even though the day's win bonus is used up.
            var brawlRewards = BaseGameMode.GetRewards(rng, brawl, settings, DateTime.UtcNow, result, playerData);
            Assert.Contains(brawlRewards.rewards, r => r.type == Rewards.Type.Experience && r.value.iValue > 0);
            // The same winning result yields null for practice: that mode pays no rewards.
            Assert.Null(BaseGameMode.GetRewards(rng, practice, settings, DateTime.UtcNow, result, playerData));
            // A crucible node's weighted choice after a gold event pays what its hint shows, whatever the node's seed.
            var args = new CrucibleEventTableHandlerBaseArguments(new GUID(1), "E");
            var oneOf = new CrucibleEventOneOf(args);
            oneOf.Entries.Add(new CrucibleEventOneOf.Entry { Handler = new CrucibleEventChest(args, GUID.Invalid), Weight = 1 });
            oneOf.Entries.Add(new CrucibleEventOneOf.Entry { Handler = new CrucibleEventGold(args, 1000, 1000), Weight = 1 });
            var allOf = new CrucibleEventAllOf(args);
            // The all-of table runs both of its entries: first a small gold payment, then the
            // one-of, which picks either a chest or the 1000-gold event.
            allOf.Entries.Add(new CrucibleEventAllOf.Entry { Handler = new CrucibleEventGold(args, 1, 10) });
            allOf.Entries.Add(new CrucibleEventAllOf.Entry { Handler = oneOf });
            var run = new CrucibleRun();
            // Each seed from 1 to 20 gets a fresh node and a fresh crucible state.
            for (ulong seed = 1; seed <= 20; seed++)
            {
                var node = new CrucibleNodeState(GUID.Invalid, GUID.Invalid, GUID.Invalid, seed);
                // The node state is initialized from the table before evaluation. Its hint is
                // compared with the payout afterwards.
                allOf.InitializeNodeState(node);
                var crucible = new SCrucible(run, new CrucibleState { LayoutGuid = new GUID(800001), Nodes = { node } });
                // Gold is reset for each seed so that each evaluation is measured on its own.
                run.Gold = 0;
                allOf.Evaluate(new SCrucibleEventContext(crucible, run, new SCrucibleNode(crucible, node, 0)));
                // A gold pick adds 1000 to the small first payment, ending at 1000 or more; a
                // chest pick leaves only the small amount, below 1000. So gold under 1000 must
                // coincide exactly with a chest hint.
                Assert.Equal(node.EventHint == CrucibleEventHint.Chest, run.Gold < 1000);
            }
        }

        [Fact]
        public void Sai3AndScriptedAisChooseLegalActions()
        {
            Boot();
            var setup = Practice.BuildGameSetup(new Rng(3), new GameSettings(), Human(1), Human(2), Localization.English);
            var sgame = new SGame(setup, true);
            // The game is set up for seat 0's id and begun before the test reads whose turn it is.
            GameSimulator.SetupGame(sgame, setup.players[0].id);
            GameSimulator.BeginGame(sgame);
            int p = sgame.curPlayerIdx;
            // Each AI thinks on its own clone of the game, taken from seat p's view.
            foreach (var sai in new SAIBase[] { new SAI3(AIData.Default, sgame.Clone(true, true, p), p, 1, new SAILongTermMemory()),
                new AITutorial01(AIData.Default, sgame.Clone(true, true, p), p, 1), new AIStoryTutorial02(AIData.Default, sgame.Clone(true, true, p), p, 1) })
            {
                sai.Think(20, 10, CancellationToken.None);
                // The chosen action is applied to a fresh clone of the live game. A null return is
                // what the test counts as a legal action.
                Assert.Null(GameSimulator.ApplyAction(sgame.Clone(), p, sai.BestAction));
            }
        }

        [Fact]
        public void RankedRpAndMmr()
        {
            var settings = new StandaloneServerSettings();
            var vsAi = Game(MatchType.Ranked, Player(1, rp: 1500), Player(2, rp: 0));
            // The opponent has a mob guid and 0 RP; the reward is read for the winner, who has
            // 1500 RP.
            vsAi[1].SetupData.mobGuid = new GUID(1);
            var rp = Ranked.GetRpReward(settings, vsAi[0].SGame, vsAi[0]).rewards.Single(r => r.type == Rewards.Type.RP);
            Assert.True(rp.value.iValue > 0);
            // jValue carries the new total: the old 1500 plus the gain in iValue.
            Assert.Equal(1500 + rp.value.iValue, rp.value.jValue);
            // 1500 RP is expected to rank Bronze and 99999 Mythril.
            Assert.Equal(RankTier.Bronze, Ranking.GetRankTierFromRP(1500));
            Assert.Equal(RankTier.Mythril, Ranking.GetRankTierFromRP(99999));

            // With equal MMR of 1000, the winner in seat 0 is expected to gain exactly 100 and the
            // loser in seat 1 to lose 100.
            var humans = Game(MatchType.Ranked, Player(1, mmr: 1000), Player(2, mmr: 1000));
            Assert.Equal(1100, Ranked.GetMmrReward(settings, humans[0].SGame, humans[0]).rewards[0].value.jValue);
            Assert.Equal(900, Ranked.GetMmrReward(settings, humans[1].SGame, humans[1]).rewards[0].value.jValue);
        }

        [Fact]
        public void LeagueInfoUpdatesLadderFromMatchResult()
        {
            var a = DBID.Generate(DBID.Class.Player, 1); var b = DBID.Generate(DBID.Class.Player, 2);
            // B starts ahead of A on the ladder, with 1200 RP against 1000.
            var league = new LeagueInfo(RankTier.Bronze, 0, DBID.Generate(DBID.Class.Player, 9));
            league.Add(new LeagueInfo.LadderEntry(a, GUID.Invalid, "A", 1000));
            league.Add(new LeagueInfo.LadderEntry(b, GUID.Invalid, "B", 1200));
            var game = DBID.Generate(DBID.Class.Game);
            // The match is added as live first; UpdateMatch applies a result only to such a match.
            league.AddMatch(XDebug.LogInstance, new RnkMatchEntry(game) { Players = new[] {
                new BaseMatchEntry.Player(MatchType.Ranked, a, GUID.Invalid, GUID.Invalid, "A", 1000, 1),
                new BaseMatchEntry.Player(MatchType.Ranked, b, GUID.Invalid, GUID.Invalid, "B", 1200, 1) } }, DateTime.UtcNow);
            // A's reward is 300 RP, for a new total of 1300.
            var won = new Rewards(); won.AddRp(300, 1300);
            var result = new GameResult(game, MatchType.Versus, 10);
            result.Add(new GameResultPlayer(a, 0, MatchType.Ranked, "A", GUID.Invalid, GUID.Invalid, DBID.Invalid, 1000, 1, true, false, true, won));
            result.Add(new GameResultPlayer(b, 0, MatchType.Ranked, "B", GUID.Invalid, GUID.Invalid, DBID.Invalid, 1200, 1, false, true, true, null));
            // With 1300 against B's 1200, A moves to the top. A gets the win, and B, now second,
            // gets the loss.
            Assert.True(league.UpdateMatch(XDebug.LogInstance, result, DateTime.UtcNow));
            Assert.Equal(a, league.Ladder[0].Id);
            Assert.Equal((1300, 1, 1), (league.Ladder[0].RP, league.Ladder[0].W, league.Ladder[1].L));
            Assert.False(league.UpdateMatch(XDebug.LogInstance, result, DateTime.UtcNow)); // no longer live
        }

        [Fact]
        public void DeckRarityLimitsValidateAndDraftPicks()
        {
            Boot();
            var common = CardDatabase.Instance.byguid.Values.First(c => c.rarity == CardRarity.Common && c.type == CardType.Creature && !c.Hide);
            var max = GameDatabase.GetMaxCountInDeckByRarity(CardRarity.Common);
            var deck = new Deck();
            // AddCard returns how many copies it added: asking for max + 5 adds only max, and a
            // further copy then adds 0.
            Assert.Equal(max, deck.AddCard(common.guid, max + 5));
            Assert.Equal(0u, deck.AddCard(common.guid, 1));
            var owned = new CardList(); owned.AddCard(common.guid, 1);
            var unknown = new GUID(999999);
            deck.Cards.AddCard(unknown, 1);   // a card that has left the card database since the deck was saved
            // Validate is given a collection that owns one copy of the common card.
            deck.Validate(owned, null, false, new GameSettings());
            Assert.True((deck.Flags & DeckFlags.Phantom) != 0);
            // The unknown card is removed and the deck is flagged Phantom, while the count stays
            // at max.
            Assert.Equal((0u, max), (deck.GetCardCount(unknown), deck.Count));
            var picks = new CardList(); picks.AddCard(common.guid, max + 2);
            Assert.True(picks.Prune(owned, false));                              // down to the one owned copy
            Assert.Equal((1u, 1u), (picks.GetCardCount(common.guid), picks.Count));
            var many = new CardList(); many.AddCard(common.guid, max + 2);
            // 1 + (max + 1) gives max + 2 copies, pruned against max + 2 available. With the flag
            // true, the rarity limit cuts them to max.
            picks.AddCard(common.guid, max + 1);
            Assert.True(picks.Prune(many, true));                                // down to the rarity's limit
            Assert.Equal((max, max), (picks.GetCardCount(common.guid), picks.Count));

            // Picking a card in a draft adds one copy of it to the draft's collection.
            var draft = new SDraft(new Rng(3), SDraftParameters.GetOrLoadFromResource("DraftParameters"), new HashSet<GUID>(), new CardList(), new HashSet<ManaType>(), 0);
            draft.HandlePickResponse(new DraftResponse { PickedCard = common.guid });
            Assert.Equal(1u, draft.Collection.GetCardCount(common.guid));
            // Every card of the pool already drafted up to its deck limit: the slot stays empty instead of retrying forever.
            var pool = new SDraftParameters.CardPool(false); pool.Add(common);
            var drafted = new CardList(); drafted.AddCard(common.guid, max);
            List<CardData> options = null;
            // Generation runs on a worker with a 10-second wait, so a generator that loops forever
            // fails the test instead of hanging it. The mana counts passed in are all zero.
            Assert.True(System.Threading.Tasks.Task.Run(() => options = pool.GenerateOptions(new Rng(3), 1, drafted, new int[(int)ManaType.Count], null)).Wait(10000));
            Assert.Empty(options);
        }

        [Fact]
        public void DailyMissionsAndAchievementsCountEventsClaimAndReroll()
        {
            Boot();
            var state = new SDailyMissionStateCollection { RollSeed = 5 };
            var dispatcher = new SGameEventDispatcher();
            var missions = new SDailyMissionCollection(XDebug.LogInstance, dispatcher, state);
            var achievements = new SAchievementCollection(new List<AchievementState> { new AchievementState(SummonAchievement) });
            // The dispatcher is given both collections before any event fires, so the events below
            // reach them.
            dispatcher.InitializeRefereneces(achievements, missions);
            missions.AddMission(WinMission);
            missions.AddMission(SummonMission);

            List<NetMessage> messages = null;
            // A Summon event with a count of 2 and then a WinMatch event, both in a brawl.
            dispatcher.Fire(ref messages, GameScriptEvent.Summon, MatchType.Brawl, null, 2);
            dispatcher.Fire(ref messages, GameScriptEvent.WinMatch, MatchType.Brawl, null);
            // The summon achievement counts the 2 from a single event.
            Assert.Equal(2, achievements.Get(SummonAchievement).Progress);
            // Saved progress on an achievement no longer in the database is skipped, not dereferenced.
            var retired = new SAchievementCollection(new List<AchievementState> { new AchievementState(new GUID(9199)) { Progress = 1 } });
            retired.OnGameEvent(ref messages, new GameScriptEventSet(GameScriptEvent.Summon), MatchType.Brawl, null, 1);
            // GetActiveAchievements may return null, so the check then runs on an empty list.
            Assert.DoesNotContain(new GUID(9199), retired.GetActiveAchievements(MatchType.Brawl) ?? new List<GUID>());
            Assert.True(missions.Get(WinMission).IsComplete);
            Assert.False(missions.Get(SummonMission).IsComplete);

            var playerData = new PlayerData { AccountId = DBID.Generate(DBID.Class.Player, 1), Name = "P1", Level = 1 };
            var rewards = new SRewardsController(XDebug.LogInstance, playerData, StandaloneSettingsHandle.Instance, dispatcher);
            var changed = PersistenceTableAsFlags.None;
            // Claiming the incomplete summon mission fails, while claiming the completed win
            // mission succeeds.
            Assert.False(missions.TryClaim(1, SummonMission, playerData, rewards, ref changed).Success);
            Assert.True(missions.TryClaim(2, WinMission, playerData, rewards, ref changed).Success);
            // Gold is compared with the mission's reward alone, so nothing else in the claim is
            // expected to pay gold.
            Assert.Equal(MTSingleton<DailyMissionDatabase>.Instance.Get(WinMission).RewardGold, playerData.Gold);

            // The reroll replaces the summon mission: it leaves the collection, and Result holds
            // its replacement.
            var rerolled = missions.Reroll(new GameSettings(), playerData, SummonMission);
            Assert.True(rerolled.Success);
            Assert.Null(missions.Get(SummonMission));
            Assert.False(missions.Reroll(new GameSettings(), playerData, rerolled.Result.Guid).Success); // once per refresh
        }
    }
}
