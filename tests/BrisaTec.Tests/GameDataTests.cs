using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace BrisaTec.Tests
{
    // Issue 14: the shipped game data carries what the rules and screens read. On the client collection's fixture (game data, strings).
    [Collection("Client")]
    public class GameDataTests
    {
        readonly ITestOutputHelper output;
        public GameDataTests(ClientFixture fixture, ITestOutputHelper output) { this.output = output; }
        static ClientController Cc => ClientController.Instance;
        static readonly GUID Smite = new GUID(200006), SummonTen = new GUID(9002), BurnFive = new GUID(9003), Summoner = new GUID(9101);

        static PlayerSetup Player(int id, params ulong[] cards)
        {
            var p = new PlayerSetup { id = DBID.Generate(DBID.Class.Player, id), name = "P" + id, Level = 1 };
            foreach (var g in cards) p.deck.Add(new CardCount(new GUID(g), 4));
            return p;
        }

        // Two SAI2 players play the setup as MatchTests does; seen(sgame, player) before each move, applied(player, action, error) after.
        static GameHistory Play(GameSetup setup, Action<SGame, int> seen, Action<int, GameAction, string> applied)
        {
            setup.rngSeed = 11;
            var sgame = new SGame(setup, true);
            var history = new GameHistory();
            GameSimulator.SetupGame(sgame, setup.players[0].id);
            GameSimulator.BeginGame(sgame);
            for (int move = 0, turnMoves = 0, turn = 0; !sgame.IsGameOver && move < 3000; move++)
            {
                int p = Enumerable.Range(0, sgame.players.Count).First(i => sgame.CanPerformAnyAction(i));
                seen(sgame, p);
                var view = sgame.Clone(true, true, p);
                view.IsPreview = false;
                view.IsNonOmniscient = true;
                var sai = new SAI2(AIData.Default, view, p, (ulong)move + 1, new SAILongTermMemory());
                sai.Think(0, 30, CancellationToken.None);
                var action = sai.BestAction;
                turnMoves = sgame.turn == turn ? turnMoves + 1 : 0;
                turn = sgame.turn;
                uint pre = sgame.Checksum();
                var next = sgame.Clone();
                var error = turnMoves > 20 ? "long turn" : GameSimulator.ApplyAction(next, p, action);
                applied(p, action, error);
                if (error != null)
                {
                    action = GameAction.BuildEndTurn(sgame.players[p], EndTurnStage.Hard);
                    next = sgame.Clone();
                    Assert.Null(GameSimulator.ApplyAction(next, p, action));
                }
                sgame = next;
                history.Add(0, setup.players[p].id, action, pre, sgame.Checksum());
            }
            Assert.True(sgame.IsGameOver);
            return history;
        }

        [Fact]
        public void Job1_SmiteDestroysAnOpposingCreature_RefusedOnThePlayer_TheAiCastsIt()
        {
            int moments = 0, destroyed = 0, refusedOnPlayer = 0, aiCasts = 0;
            var setup = Practice.BuildGameSetup(new Rng(3), new GameSettings(), Player(7, 200004, 200005, 200006), Player(2, 200001, 200002, 200003), Localization.English);
            Play(setup, (sgame, p) =>
            {
                var smite = sgame.players[p].hand.FirstOrDefault(c => c.CardData.guid == Smite);
                var foe = sgame.players[1 - p];
                if (smite == null || p != sgame.curPlayerIdx || !sgame.players[p].CanPayCastingCost(smite) || !foe.Lanes.Creatures.Any())
                    return;
                moments++;
                var target = foe.Lanes.Creatures.First();
                var cast = sgame.Clone();
                if (GameSimulator.ApplyAction(cast, p, GameAction.BuildCastSpell(smite, new[] { ActionTarget.BuildCreature(target) })) == null
                    && cast.players[1 - p].Lanes.Creatures.All(c => c.Iid != target.Iid))
                    destroyed++;
                if (GameSimulator.ApplyAction(sgame.Clone(), p, GameAction.BuildCastSpell(smite, new[] { ActionTarget.BuildPlayer(foe) })) != null)
                    refusedOnPlayer++;
            }, (p, action, error) => aiCasts += action.type == GameAction.Type.CastSpell && error == null ? 1 : 0);
            output.WriteLine($"moments={moments} destroyed={destroyed} refusedOnPlayer={refusedOnPlayer} aiCasts={aiCasts}");
            Assert.True(moments > 0 && aiCasts > 0);
            Assert.Equal((moments, moments), (destroyed, refusedOnPlayer));
        }

        [Fact]
        public void Job4_BrawlSummonsAndBurnsAdvanceTheHoldersMissionsByItsOwnCounts()
        {
            var setup = Brawl.BuildGameSetup(new Rng(5), new GameSettings(), Player(1, 200001, 200002, 200003, 200007, 200010), 0, Localization.English);
            var holder = setup.players[0];
            holder.DailyMissionCollection = new List<GUID> { SummonTen, BurnFive };
            holder.ActiveAchievements = new List<GUID> { Summoner };
            int summons = 0, burns = 0;
            var history = Play(setup, (sgame, p) => { }, (p, action, error) =>
            {
                summons += p == 0 && error == null && action.type == GameAction.Type.Summon ? 1 : 0;
                burns += p == 0 && error == null && action.type == GameAction.Type.Burn ? 1 : 0;
            });
            var counts = new Holder();
            holder.ServerPlayer = counts;
            Assert.NotNull(GameRecord.Validate(setup, history, DBID.Invalid, -1, true));   // as the stand-in server replays at a game's end
            output.WriteLine($"summons={summons} burns={burns} SummonTen={counts.Get(SummonTen)} BurnFive={counts.Get(BurnFive)} Summoner={counts.Get(Summoner)}");
            Assert.True(summons > 0 && burns > 0);
            Assert.Equal((summons, burns, summons), (counts.Get(SummonTen), counts.Get(BurnFive), counts.Get(Summoner)));
        }

        static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 1500 && !done(); i++) { EngineLoop.Step(0.02f); Thread.Sleep(2); }
            return done();
        }

        [Fact]
        public void Job2_StarterDeckLegalAndEquips_OverRarityOrShortRefused_DraftRoundsDistinct()
        {
            bool ok = false, got = false;
            if (Cc.IsConnected) Cc.Disconnect();
            Cc.ConnectAndLogin(ClientController.LoginParameters.CreateGuestAccount(null, () => ok = true, null));
            Assert.True(Until(() => ok));
            Cc.RetrievePlayerData(true);
            Assert.True(Until(() => Cc.HasPlayerData && Cc.HasDecklist));
            Cc.RetrieveDeck(Cc.DeckList.Equipped, r => got = r);
            Assert.True(Until(() => got));
            output.WriteLine($"starter: {Cc.DeckList.EquippedDeck.Count} cards, usable={Cc.IsEquippedDeckUsable}");
            Assert.True(Cc.IsEquippedDeckUsable);   // the deck screen selects only an equippable deck (DeckManager.selectDeck)
            Assert.All(MobSelector.Entries, mob => { mob.Deck.Validate(null, null, false, Cc.GameSettings); Assert.True(mob.Deck.IsStandardLegal); });

            var deck = Cc.DeckList.EquippedDeck;
            var full = deck.Cards.Cards.Keys.First(g => deck.GetCardCount(g) == GameDatabase.GetMaxCountInDeckByRarity(CardDatabase.Instance.GetCardData(g).rarity));
            Assert.False(deck.AddCardFromCollection(Cc.Collection, full, 1, out _));   // the deck editor's add, over the rarity limit
            deck.RemoveCard(full);
            deck.Validate(Cc.Collection, null, false, Cc.GameSettings);
            Assert.False(deck.IsEquippable);

            bool? started = null;
            Cc.StartGauntlet(true, r => started = r);
            Assert.True(Until(() => started == true));
            var draft = Cc.GauntletState.DraftState;
            int repeated = 0;
            while (!draft.Done)
            {
                repeated += draft.CurrentOptions.Distinct().Count() < draft.CurrentOptions.Count ? 1 : 0;
                DraftResponse r = null;
                ulong token = Cc.RegisterMessageHandler(null, (m, c) => r = ((DraftResponse_FeCl)m).Response);
                Cc.Send(new DraftPick_ClFe(token, draft.Round, draft.CurrentOptions[0], 0));
                Assert.True(Until(() => r != null) && r.Error == null);
                (draft.Round, draft.CurrentOptions, draft.CurrentPicks) = (r.Round, r.CurrentOptions, r.CurrentPicks);
                draft.HandlePickResponse(r);
            }
            output.WriteLine($"draft rounds={draft.TargetRounds} repeated={repeated}");
            Assert.Equal(0, repeated);
        }

        [Fact]
        public void Job3_CollectionSearchByNameFindsTheCard_UnknownNameNothing_CostFilter()
        {
            var shown = EditorFilterFlags.All & ~EditorFilterFlags.ShowCraftingMake & ~EditorFilterFlags.ShowCraftingUnmake & ~EditorFilterFlags.HideZero;
            CardData[] Find(string search, EditorFilterFlags flags)
            {
                var result = new CardFilterResult();
                var filter = new FilterInfo { FilterFlags = flags, SearchString = FilterInfo.Parse(search) };
                foreach (var card in CardDatabase.Instance.byguid.Values)
                    CardFilters.ApplyFilter(new EditorCardInfo(card.guid, 1, true), filter, result);
                return result.MatchingCards.Select(i => i.Data).ToArray();
            }
            output.WriteLine($"brute: {Find("brute", shown).Length}, imp | sprite: {Find("imp | sprite", shown).Length}");
            Assert.Equal("Fire Brute", Assert.Single(Find("brute", shown)).name);
            Assert.Equal(new[] { "Ember Imp", "Tide Sprite" }, Find("imp | sprite", shown).Select(c => c.name).OrderBy(n => n));
            Assert.Empty(Find("dragonfly", shown));
            var costTwo = shown & ~(EditorFilterFlags.ShowCost1 | EditorFilterFlags.ShowCost3 | EditorFilterFlags.ShowCost4 | EditorFilterFlags.ShowCost5 | EditorFilterFlags.ShowCost6Plus);
            Assert.All(Find(null, costTwo), c => Assert.Equal(2, c.ConvertedManaCost));
        }

        class Holder : IServerPlayer
        {
            readonly Dictionary<GUID, long> progress = new Dictionary<GUID, long>();
            public long Get(GUID guid) => progress.GetValueOrDefault(guid);
            public void DailyMissionProgressIncrement(GUID guid, long amount) => progress[guid] = Get(guid) + amount;
            public void AchievementProgressIncrement(GUID guid, long amount) => progress[guid] = Get(guid) + amount;
        }
    }
}
