using System;
using System.Linq;
using System.Threading;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Xunit;
using Xunit.Abstractions;

namespace BrisaTec.Tests
{
    // Jobs 1 and 4 of issue 5: a practice match between two AI players; replay and checksums.
    public class MatchTests
    {
        readonly ITestOutputHelper output;
        public MatchTests(ITestOutputHelper output) { this.output = output; }

        // Card guids of Resources/GameData/CardDb.json: a blue and a red deck.
        static readonly ulong[] Blue = { 200001, 200002, 200003 }, Red = { 200004, 200005, 200006 };

        static PlayerSetup Player(int id, ulong[] cards)
        {
            var p = new PlayerSetup { id = DBID.Generate(DBID.Class.Player, id), name = "P" + id, Level = 1 };
            foreach (var g in cards) p.deck.Add(new CardCount(new GUID(g), 4));
            return p;
        }

        // As GameController.cs:562 and AI.cs join them: SetupGame/BeginGame, then each move from
        // SAI2 applied with ApplyAction, which must accept it.
        static (SGame, GameHistory) PlayMatch()
        {
            DBID.Init(0);
            if (!GameDatabase.IsInstantiated)
                GameDatabase.GetOrCreateInstance().gameData = Json.FromJsonResouceFile<GameData>("GameData");
            var setup = Practice.BuildGameSetup(new Rng(3), new GameSettings(), Player(7, Blue), Player(2, Red), "en");
            setup.rngSeed = 11;
            var sgame = new SGame(setup, true);
            var history = new GameHistory();
            GameSimulator.SetupGame(sgame, setup.players[0].id);
            GameSimulator.BeginGame(sgame);
            for (int move = 0; !sgame.IsGameOver && move < 3000; move++)
            {
                int p = Enumerable.Range(0, sgame.players.Count).First(i => sgame.CanPerformAnyAction(i));
                var view = sgame.Clone(true, true, p);
                view.IsPreview = false;
                view.IsNonOmniscient = true;
                var sai = new SAI2(setup.players[1].AIData, view, p, (ulong)move + 1, new SAILongTermMemory());
                sai.Think(0, 30, CancellationToken.None);
                var action = sai.BestAction;
                uint pre = sgame.Checksum();
                var next = sgame.Clone();
                Assert.Null(GameSimulator.ApplyAction(next, p, action));
                sgame = next;
                history.Add(0, setup.players[p].id, action, pre, sgame.Checksum());
            }
            return (sgame, history);
        }

        [Fact]
        public void PracticeMatchBetweenTwoAisEndsWithAWinner()
        {
            var (sgame, history) = PlayMatch();
            Assert.True(sgame.IsGameOver);
            var winner = Assert.Single(sgame.Winners);
            var result = new GameResult(sgame.GameId, sgame.MatchType, sgame.turn);
            foreach (var sp in sgame.players)
            {
                var ps = sgame.GameSetup.players[sp.Index];
                result.Add(new GameResultPlayer(ps.id, ps.flags, ps.MatchType, ps.name, ps.portrait, ps.mobGuid, ps.deckId, ps.RP, ps.Level, sp.IsWinner, sp.IsLoser, false, null));
            }
            Assert.Null(Practice.GetRewards(new Rng(1), sgame.GameSetup, null, null, result));
            output.WriteLine($"turns={sgame.turn} actions={history.GameActionCount} winner=P{winner.Index + 1}");
        }

        [Fact]
        public void ReplayValidatesAndAChangedChecksumFails()
        {
            var (sgame, history) = PlayMatch();
            var setup = sgame.GameSetup;
            var replay = GameRecord.Validate(setup, history, setup.players[0].id);
            Assert.NotNull(replay);
            Assert.Equal(sgame.Checksum(), replay.Checksum());
            history.GameAction(history.GameActionCount / 2).PostChecksum ^= 1;
            Assert.Null(GameRecord.Validate(setup, history, setup.players[0].id));
        }
    }
}
