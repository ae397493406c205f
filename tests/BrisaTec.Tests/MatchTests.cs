using Xunit.Abstractions;

namespace BrisaTec.Tests
{
    // A practice match between two AI players; replay and checksums.
    public class MatchTests
    {
        readonly ITestOutputHelper output;
        public MatchTests(ITestOutputHelper output) { this.output = output; }

        // Card guids of Resources/GameData/CardDb.json: a blue and a red deck.
        static readonly ulong[] Blue = { 200001, 200002, 200003 }, Red = { 200004, 200005, 200006 };

        // As GameController.Start and AI.cs join them: SetupGame/BeginGame, then each move from
        // SAI2 applied with ApplyAction, which must accept it.
        static (SGame, GameHistory) PlayMatch()
        {
            var setup = PracticeSetup();
            var history = new GameHistory();
            return (Play(setup, setup.players[0].id, history, applied: (p, action, error) => Assert.Null(error)), history);
        }

        static GameSetup PracticeSetup()
        {
            DBID.Init(0);
            if (!GameDatabase.IsInstantiated)
                GameDatabase.GetOrCreateInstance().gameData = Json.FromJsonResouceFile<GameData>("GameData");
            var setup = Practice.BuildGameSetup(new Rng(3), new GameSettings(), Player(7, Blue), Player(2, Red), "en");
            setup.rngSeed = 11;
            return setup;
        }

        // The same match at its first turn, before any move.
        static SGame FirstTurn()
        {
            var setup = PracticeSetup();
            return Play(setup, setup.players[0].id, new GameHistory(), moves: 0);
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

            // Replaying to a turn (GameRecorder.BeginReplay) truncates the history: its clone and replay hold only the kept actions.
            history.TruncateAtNode(history.Count / 4);
            Assert.Equal(history.GameActionCount, history.Clone().GameActionCount);
            Assert.NotNull(GameRecord.Validate(setup, history, setup.players[0].id));
        }

        // A discard effect whose count outgrew the target's hand (P1 chooses from P2's hand): the AI's
        // choice and a forced decision each discard P2's whole hand.
        [Fact]
        public void DiscardEffectPastTheHandSize_AiAndForcedDecisionDiscardTheWholeHand()
        {
            var sgame = FirstTurn();
            int hand = sgame.players[1].HandCount, own = sgame.players[0].HandCount;
            sgame.PushPhaseState(new DiscardEffectPhaseState(sgame.GenerateIID(), sgame.players[0], sgame.players[1], GUID.Invalid, GUID.Invalid, hand + 1));
            var sai = new SAI2(AIData.Default, sgame.Clone(), 0, 1, new SAILongTermMemory());
            sai.Think(0, 30, CancellationToken.None);
            foreach (var action in new[] { sai.BestAction, GameAction.BuildForceDecision(sgame.players[0]) })
            {
                var next = sgame.Clone();
                Assert.Null(GameSimulator.ApplyAction(next, 0, action));
                Assert.Equal(0, next.players[1].HandCount);
                Assert.Equal(hand, next.players[1].graveyard.Count);
                Assert.Equal(own, next.players[0].HandCount);
            }
        }

        // At the first turn of the same match: an ability's life cost is taken from the payer's health, an own creature
        // whose mana is not there can't be summoned, and an opposing-player target means the opponent player.
        [Fact]
        public void LifeCostIsPaid_UnpaidCreatureNotSummoned_OpposingPlayerTargetsTheOpponent()
        {
            var sgame = FirstTurn();
            var sp = sgame.players[sgame.curPlayerIdx];

            int health = sp.CurHealth;
            var ability = new SCardAbility(CardAbilityDatabase.Instance.GetByName("Defender"), GUID.Invalid, new SCardAbilityCost { costPlayerLife = 3 }, SCardAbility.Flags.None, new AbilityValue[0], 0);
            var context = new SActivationContext(sgame, sp, Trigger.Activate, sp);
            Assert.True(sp.PayAbilityCost(sgame, sp, ability, ref context));
            Assert.Equal(health - 3, sp.CurHealth);

            var creature = sp.hand.First(c => c.CardData.type == CardType.Creature);
            Array.Clear(sp.mana);
            sp.GetLaneIndexes(out int lane, out _);
            Assert.False(sp.CanSummonInLane(creature, lane));

            var flags = new TargetFlagSet(TargetFlag.OpposingPlayer);
            flags.PostProcess();   // Game.GetTargets hands such a card the opponent for exactly this set
            Assert.Equal(new TargetFlagSet(TargetFlag.OpposingPlayer, TargetFlag.Opponent, TargetFlag.Player), flags);
        }

        // At the first turn of the same match: a summon effect's targeting check leaves its stealthed actor hidden, and an
        // attacker whose damage clamp comes with a tag immunity that the defender's tags miss still takes only the clamp.
        [Fact]
        public void SummonCheckKeepsStealth_ClampHoldsWhenTheTagImmunityMisses()
        {
            var sgame = FirstTurn();
            var sp = sgame.players[sgame.curPlayerIdx]; var foe = sgame.players[1 - sgame.curPlayerIdx];
            sp.GetLaneIndexes(out int lane, out int free);
            SActivationContext At(ISEntity actor, SPlayer side, int at) => new SActivationContext(sgame, actor, Relation.Owner, Trigger.Activate, new SLaneEntity(sgame, side.TeamIndex, at), -1, -1);
            SCardAbility Ability(CardAbilityData data, long value) => new SCardAbility(data, GUID.Invalid, SCardAbility.Flags.None, new[] { new AbilityValue(value) }, 0);
            var summon = CardAbilityDatabase.Instance.GetByName("Haste");   // any ability data: the effect reads the card from its value
            SCreature Summon(SPlayer side, ulong guid)
            {
                var context = At(side, side, lane);
                Assert.Null(new SummonEffect().Activate(ref context, Ability(summon, (long)guid), 0).Error);
                return side.Team.GetCreatureFromLane(lane);
            }
            var attacker = Summon(sp, 200005);   // Fire Brute, 4/3
            Summon(foe, 200011);                 // Lava Golem, 4/4
            var grant = new SActivationContext(sgame, sp, Trigger.Activate, attacker);
            Assert.True(attacker.AddAbility(ref grant, Ability(CardAbilityDatabase.Instance.GetByName("Stealth"), 0)));
            Assert.True(attacker.HasStealth);
            Assert.True(new SummonEffect().CanTarget(At(attacker, sp, free), Ability(summon, 200001), 0, false));
            Assert.False(attacker.HasBrokenStealth);

            var clampData = new CardAbilityData { name = "Clamp" };
            clampData.effects[0] = new CardAbilityData.EffectData { effectType = CardEffect.Type.CombatDamageClamp };
            clampData.PostProcess(CardAbilityDatabase.Instance);
            var clamp = Ability(clampData, 1);
            clamp.AddDamageImmunityFromTag("Dragon");
            Assert.True(attacker.AddAbility(ref grant, clamp));
            new GameSimulator.CombatContext(sgame, sp, attacker, foe.Team, lane, GameSimulator.GetAttackLanes(attacker, foe.Team, lane)).ResolveCombat();
            Assert.Equal(2, attacker.CurHealth);
        }
    }
}
