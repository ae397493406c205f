using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BrisaTec.Ccg;
using BrisaTec.Util;
using GameServer;
using UnityEngine;
using Xunit;
using LP = BrisaTec.Ccg.ClientController.LoginParameters;

namespace BrisaTec.Tests
{
    // Issue 12: games played to their end against the stand-in server; results, rewards, arena, gauntlet, reconnect.
    [Collection("Client")]
    public class GameEndTests
    {
        readonly StandInGameServer server;
        static ClientController Cc => ClientController.Instance;
        static GameResult result;

        public GameEndTests(ClientFixture fixture) { server = fixture.Server; }

        static bool Until(Func<bool> done, int frames = 3000)
        {
            for (int i = 0; i < frames && !done(); i++)
            {
                if (Cc.IsSceneChanging) UnityEngine.SceneManagement.SceneManager.LoadScene("Empty");
                EngineLoop.Step(0.02f); Thread.Sleep(2);
            }
            return done();
        }

        static void OnResult(NetMessage m) => result = ((GameResultMessage_FeCl)m).GameResult;

        static Account Login(StandInGameServer at)
        {
            bool ok = false;
            if (Cc.IsConnected) Cc.Disconnect();
            Cc.ConnectAndLogin(LP.CreateGuestAccount(null, () => ok = true, null));
            Assert.True(Until(() => ok));
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasPlayerData && Cc.HasDecklist));
            Cc.MessageHandler.Register(EMessage.GameResult, OnResult);
            result = null;
            return at?.GetAccount(Cc.AccountId);
        }

        // Plays the game the client is in, both seats choosing with SAI2 as MatchTests does, each move sent with
        // SendGameAction as GamePerformer sends it; stops after `moves` moves or at the game's end.
        static SGame Play(int moves = 3000)
        {
            var setup = Cc.GetGameSetup();
            var sgame = new SGame(setup, true);
            GameSimulator.SetupGame(sgame, Cc.AccountId);
            GameSimulator.BeginGame(sgame);
            for (int move = 0, turnMoves = 0, turn = 0; !sgame.IsGameOver && move < moves; move++)
            {
                int p = Enumerable.Range(0, sgame.players.Count).First(i => sgame.CanPerformAnyAction(i));
                var view = sgame.Clone(true, true, p);
                view.IsPreview = false;
                view.IsNonOmniscient = true;
                var sai = new SAI2(setup.players[1].AIData ?? AIData.Default, view, p, (ulong)move + 1, new SAILongTermMemory());
                sai.Think(0, 30, CancellationToken.None);
                var action = sai.BestAction;
                turnMoves = sgame.turn == turn ? turnMoves + 1 : 0;
                turn = sgame.turn;
                uint pre = sgame.Checksum();
                var next = sgame.Clone();
                if (turnMoves > 20 || GameSimulator.ApplyAction(next, p, action) != null)
                {
                    action = GameAction.BuildEndTurn(sgame.players[p], EndTurnStage.Hard);
                    next = sgame.Clone();
                    Assert.Null(GameSimulator.ApplyAction(next, p, action));
                }
                sgame = next;
                Cc.SendGameAction(move, p, action, pre, sgame.Checksum(), 0);
            }
            return sgame;
        }

        [Fact]
        public void Job1_PracticeAndBrawlPlayedToTheEnd_ResultAndRewardsReachTheClient()
        {
            var account = Login(server);
            Cc.BeginSinglePlayerPractice(Cc.DeckList.Equipped);
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Practice));
            var sgame = Play();
            Assert.True(Until(() => result != null) && result.Turns == sgame.turn);
            Assert.Equal(sgame.players[0].IsWinner, result.IsWinner(Cc.AccountId));
            Cc.EndCombat();

            result = null;
            int xp = Cc.Experience;
            Cc.BeginSinglePlayerBrawl();
            Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Brawl));
            Play();
            Assert.True(Until(() => result != null && Cc.Experience != xp));
            Assert.True(Until(() => Cc.Gold == account.Data.Gold && Cc.Experience == account.Data.Experience));
            Cc.EndCombat();
        }
    }
}
