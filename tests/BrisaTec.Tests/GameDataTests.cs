/*
 * Tests the shipped game data against the rules, screens and servers that read it, sharing the
 * Client collection's fixture and the client reached through Cc. Whole games are played between
 * two AI seats to check Smite's targets and how a Brawl's summons and burns feed daily missions
 * and an achievement, which GameRecord.Validate credits while it replays the recorded history into
 * a counting Holder. Other tests cover deck limits and draft, collection search filters and loot
 * grants. Two tests scan source trees, found by walking up from the test binary, for localization
 * and refusal keys that must have English text.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit.Abstractions;

namespace BrisaTec.Tests
{
    // The shipped game data carries what the rules and screens read. On the client collection's fixture (game data, strings).
    [Collection("Client")]
    public class GameDataTests
    {
        /// <summary>
        /// Each test writes the counts it saw, so a failed equality can be read against them.
        /// </summary>
        readonly ITestOutputHelper output;
        /// <summary>
        /// The fixture is only requested so xUnit sets up the collection; it is not kept.
        /// </summary>
        public GameDataTests(ClientFixture fixture, ITestOutputHelper output) { this.output = output; }
        /// <summary>
        /// Ids from the shipped data: Smite is a card, SummonTen and BurnFive are daily missions,
        /// Summoner is an achievement.
        /// </summary>
        static readonly GUID Smite = new GUID(200006), SummonTen = new GUID(9002), BurnFive = new GUID(9003), Summoner = new GUID(9101);

        // Two SAI2 players play the setup as MatchTests does; seen(sgame, player) before each move, applied(player, action, error) after.
        static GameHistory Play(GameSetup setup, Action<SGame, int> seen, Action<int, GameAction, string> applied)
        {
            // A fixed seed fixes the game's random draws, so the counts below come out the same on
            // each run.
            setup.rngSeed = 11;
            var history = new GameHistory();
            // Both seats are driven by AIData.Default and the game must reach its end; the history
            // is returned for replay.
            Assert.True(TestHelpers.Play(setup, setup.players[0].id, history, ai: AIData.Default, seen: seen, applied: applied).IsGameOver);
            return history;
        }

        [Fact]
        public void SmiteDestroysAnOpposingCreature_RefusedOnThePlayer_TheAiCastsIt()
        {
            // A moment is a turn where the seat to move can cast Smite at a foe's creature; each
            // must both destroy the target and refuse the foe player as target.
            int moments = 0, destroyed = 0, refusedOnPlayer = 0, aiCasts = 0;
            var setup = Practice.BuildGameSetup(new Rng(3), new GameSettings(), Player(7, 200004, 200005, 200006), Player(2, 200001, 200002, 200003), Localization.English);
            // Before each move the seen callback probes Smite on copies of the game; after each
            // move the applied callback counts every accepted CastSpell of either seat, whatever
            // the spell.
            Play(setup, (sgame, p) =>
            {
                var smite = sgame.players[p].hand.FirstOrDefault(c => c.CardData.guid == Smite);
                var foe = sgame.players[1 - p];
                // Only the current seat may act, so Smite held by the other seat or unaffordable
                // is skipped, as is a foe with no creature.
                if (smite == null || p != sgame.curPlayerIdx || !sgame.players[p].CanPayCastingCost(smite) || !foe.Lanes.Creatures.Any())
                    return;
                moments++;
                var target = foe.Lanes.Creatures.First();
                // Each probe runs on a clone, so the game the AI goes on to play is never changed.
                var cast = sgame.Clone();
                // Success needs both a null error and the target's Iid gone from every foe lane.
                if (GameSimulator.ApplyAction(cast, p, GameAction.BuildCastSpell(smite, new[] { ActionTarget.BuildCreature(target) })) == null
                    && cast.players[1 - p].Lanes.Creatures.All(c => c.Iid != target.Iid))
                    destroyed++;
                // A non-null error for the player target counts as a refusal.
                if (GameSimulator.ApplyAction(sgame.Clone(), p, GameAction.BuildCastSpell(smite, new[] { ActionTarget.BuildPlayer(foe) })) != null)
                    refusedOnPlayer++;
            }, (p, action, error) => aiCasts += action.type == GameAction.Type.CastSpell && error == null ? 1 : 0);
            output.WriteLine($"moments={moments} destroyed={destroyed} refusedOnPlayer={refusedOnPlayer} aiCasts={aiCasts}");
            Assert.True(moments > 0 && aiCasts > 0);
            // Every moment must give both results, so the pair must equal (moments, moments).
            Assert.Equal((moments, moments), (destroyed, refusedOnPlayer));
        }

        [Fact]
        public void BrawlSummonsAndBurnsAdvanceTheHoldersMissionsByItsOwnCounts()
        {
            // Seat 0 is the holder whose missions and achievement are set just below, before play,
            // so the replay finds them in the setup.
            var setup = Brawl.BuildGameSetup(new Rng(5), new GameSettings(), Player(1, 200001, 200002, 200003, 200007, 200010), 0, Localization.English);
            var holder = setup.players[0];
            holder.DailyMissionCollection = new List<GUID> { SummonTen, BurnFive };
            holder.ActiveAchievements = new List<GUID> { Summoner };
            int summons = 0, burns = 0;
            // Only seat 0's accepted Summon and Burn actions count, matching what is credited to
            // the holder.
            var history = Play(setup, (sgame, p) => { }, (p, action, error) =>
            {
                summons += p == 0 && error == null && action.type == GameAction.Type.Summon ? 1 : 0;
                burns += p == 0 && error == null && action.type == GameAction.Type.Burn ? 1 : 0;
            });
            // The Holder is attached only after play, so any progress it holds comes from the
            // replay in Validate alone.
            var counts = new Holder();
            holder.ServerPlayer = counts;
            Assert.NotNull(GameRecord.Validate(setup, history, DBID.Invalid, -1, true));   // as the stand-in server replays at a game's end
            output.WriteLine($"summons={summons} burns={burns} SummonTen={counts.Get(SummonTen)} BurnFive={counts.Get(BurnFive)} Summoner={counts.Get(Summoner)}");
            Assert.True(summons > 0 && burns > 0);
            // SummonTen and Summoner both advance by one per summon and BurnFive by one per burn,
            // so summons appears twice in the expected triple.
            Assert.Equal((summons, burns, summons), (counts.Get(SummonTen), counts.Get(BurnFive), counts.Get(Summoner)));
        }

        [Fact]
        public void StarterDeckLegalAndEquips_OverRarityOrShortRefused_DraftRoundsDistinct()
        {
            bool got = false;
            LoginGuest(true);
            Cc.RetrieveDeck(Cc.DeckList.Equipped, r => got = r);
            // RetrieveDeck answers later; Until polls until the callback has set got.
            Assert.True(Until(() => got));
            output.WriteLine($"starter: {Cc.DeckList.EquippedDeck.Count} cards, usable={Cc.IsEquippedDeckUsable}");
            Assert.True(Cc.IsEquippedDeckUsable);   // the deck screen selects only an equippable deck (DeckManager.selectDeck)
            // Every deck MobSelector offers is validated without a collection and must be
            // standard-legal.
            Assert.All(MobSelector.Entries, mob => { mob.Deck.Validate(null, null, false, Cc.GameSettings); Assert.True(mob.Deck.IsStandardLegal); });

            var deck = Cc.DeckList.EquippedDeck;
            // Picks a card already at its rarity's maximum count in the deck, so one more copy
            // must be refused.
            var full = deck.Cards.Cards.Keys.First(g => deck.GetCardCount(g) == GameDatabase.GetMaxCountInDeckByRarity(CardDatabase.Instance.GetCardData(g).rarity));
            Assert.False(deck.AddCardFromCollection(Cc.Collection, full, 1, out _));   // the deck editor's add, over the rarity limit
            // Removing that card leaves the deck a card short, and validated against the
            // collection it is no longer equippable.
            deck.RemoveCard(full);
            deck.Validate(Cc.Collection, null, false, Cc.GameSettings);
            Assert.False(deck.IsEquippable);

            bool? started = null;
            // started stays null until the callback answers; only a true answer passes.
            Cc.StartGauntlet(true, r => started = r);
            Assert.True(Until(() => started == true));
            var draft = Cc.GauntletState.DraftState;
            int repeated = DraftAll(draft);
            output.WriteLine($"draft rounds={draft.TargetRounds} repeated={repeated}");
            Assert.Equal(0, repeated);
        }

        [Fact]
        public void CollectionSearchByNameFindsTheCard_UnknownNameNothing_CostFilter()
        {
            // Every filter except crafting make and unmake and HideZero, so a card shows whatever
            // count is owned.
            var shown = EditorFilterFlags.All & ~EditorFilterFlags.ShowCraftingMake & ~EditorFilterFlags.ShowCraftingUnmake & ~EditorFilterFlags.HideZero;
            // Runs every card of the database through ApplyFilter, each as an EditorCardInfo, and
            // returns the data of the matching ones.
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
            // A '|' between terms matches cards that meet either term.
            Assert.Equal(new[] { "Ember Imp", "Tide Sprite" }, Find("imp | sprite", shown).Select(c => c.name).OrderBy(n => n));
            Assert.Empty(Find("dragonfly", shown));
            // A term led by '-' or '!' excludes the cards it matches; either form must leave Tide
            // Sprite alone.
            Assert.Equal("Tide Sprite", Assert.Single(Find("sprite -ember", shown)).name);
            Assert.Equal("Tide Sprite", Assert.Single(Find("sprite !imp", shown)).name);
            // Clearing the other cost bits leaves cost 2 as the only cost shown, so every match
            // must have converted mana cost 2.
            var costTwo = shown & ~(EditorFilterFlags.ShowCost1 | EditorFilterFlags.ShowCost3 | EditorFilterFlags.ShowCost4 | EditorFilterFlags.ShowCost5 | EditorFilterFlags.ShowCost6Plus);
            Assert.All(Find(null, costTwo), c => Assert.Equal(2, c.ConvertedManaCost));
        }

        // Each key that the client's code names as a literal stands in the loaded English tables. So does
        // each name and text that the shipped data names and the Story, Puzzle, Daily Missions, Achievements and Store
        // screens (and the loading tips) look up.
        [Fact]
        public void EveryKeyTheCodeOrTheDataNamesIsInTheEnglishTables()
        {
            // Walks up from the test binary to the folder holding BrisaTec/src; past the file
            // system's root Parent is null and the loop throws.
            var root = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
            while (!System.IO.Directory.Exists(System.IO.Path.Combine(root.FullName, "BrisaTec", "src")))
                root = root.Parent;
            // The pattern takes only a string literal passed first to Localization.Get,
            // GetFormatted or TryGet, so keys built at run time are not found.
            var keys = System.IO.Directory.EnumerateFiles(System.IO.Path.Combine(root.FullName, "BrisaTec", "src"), "*.cs", System.IO.SearchOption.AllDirectories)
                .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(f), @"Localization\.(Get|GetFormatted|TryGet)\(\s*""([^""]+)""").Select(m => m.Groups[2].Value))
                .Distinct().ToList();
            // More than 300 keys shows the scan found the sources and matched.
            Assert.True(keys.Count > 300);
            var world = WorldDatabase.Instance;
            // A puzzle's description key is its name plus "desc"; a store entry is checked by its
            // DisplayName, or by Name when that is empty.
            var named = world.missiondb.inorder.SelectMany(m => new[] { m.Name, m.Synopsis }).Concat(world.Chapters.Select(c => c.Name))
                .Concat(WorldDatabase.PuzzleDatabase.Data.SelectMany(p => new[] { p.name, p.name + "desc", p.guide }))
                .Concat(DailyMissionDatabase.Instance.ByGuid.Values.SelectMany(d => new[] { d.Name, d.Instructions }))
                .Concat(AchievementDatabase.Instance.ByGuid.Values.SelectMany(a => new[] { a.Name, a.Instructions }))
                .Concat(StoreDisplayDatabase.Instance.Entries.Select(e => string.IsNullOrEmpty(e.DisplayName) ? e.Name : e.DisplayName))
                .Concat(LoadingTipsDatabase.Instance.Tips.Select(t => t.StringKey)).ToList();
            // A null name from the data fails as well, as does any key missing from the English
            // tables.
            Assert.Empty(keys.Concat(named).Where(k => k == null || !Localization.HasKey(Localization.English, k)));
        }

        // Each refusal key that the stand-in server sends, or passes on from the shared classes that it calls, stands in the
        // loaded English tables (the main menu's onErrorMessage shows the key itself otherwise). In the server's files: the literals
        // and Globals' keys of each statement that sends an error or an answer; in the shared classes: the keys they refuse with.
        [Fact]
        public void EveryRefusalKeyHasEnglishText()
        {
            // The same upward walk, here to the folder holding stubs/GameServer.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "GameServer")))
                root = root.Parent;
            // The files are cut at each ';' into rough statements, keeping those that mention
            // Error or call a _FeCl( constructor.
            var statements = Directory.EnumerateFiles(Path.Combine(root.FullName, "stubs", "GameServer"), "*.cs")
                .SelectMany(f => File.ReadAllText(f).Split(';')).Where(s => Regex.IsMatch(s, @"Error|_FeCl\("));
            // A capitalised word literal counts as a key; each Globals.X reference is read by
            // reflection as the string in that static field, and a name with no such public field
            // throws.
            var keys = statements.SelectMany(s => Regex.Matches(s, @"""([A-Z]\w+)""").Select(m => m.Groups[1].Value)
                .Concat(Regex.Matches(s, @"Globals\.(\w+)").Select(m => (string)typeof(Globals).GetField(m.Groups[1].Value).GetValue(null))));
            var shared = new[] { "Store.s.cs", "StoreActionGrantPack.cs", "StoreActionGrantMythril.cs", "DailyMission.s.cs", "StoreWeeklyChest.s.cs", "Crucible.s.cs", "AchievementCollection.s.cs", "AccountDataShared.cs", "Social.cs" };
            // In the shared files a key is a word literal after Failed(, FromError(, an error,
            // errorTag or clientErrorKey assignment, insufficientBalance:, an Error constant or
            // yield return.
            keys = keys.Concat(shared.SelectMany(f => Regex.Matches(File.ReadAllText(Path.Combine(root.FullName, "BrisaTec", "src", "Ccg", f)),
                @"(?:Failed\(|FromError\(\s*|(?:error|errorTag|clientErrorKey)\s*=\s*|insufficientBalance:\s*|const string Error\w*\s*=\s*|yield return )""(\w+)""").Select(m => m.Groups[1].Value)));
            // More than 40 distinct keys shows both scans matched.
            Assert.True(keys.Distinct().Count() > 40);
            Assert.Empty(keys.Distinct().Where(k => !Localization.HasKey(Localization.English, k)));
        }

        // A loot table's entries of Experience and Maat, both item names of the data, are granted as those currencies
        // (loot rolls read the client's server time).
        [Fact]
        public void LootOfExperienceAndMaatIsGranted()
        {
            var loot = new List<Item>();
            // Equal minimum and maximum quantities make each roll exact: 5 Experience and 2 Maat.
            var table = new StandardLootTable { PickAllEntries = new List<LootTableEntry> {
                new LootTableEntry { Guid = Item.Experience, QuantityMin = 5, QuantityMax = 5 }, new LootTableEntry { Guid = Item.Maat, QuantityMin = 2, QuantityMax = 2 } } };
            // Both entries must be granted, and in the table's order, since the comparison is
            // ordered.
            Assert.Equal(LootTableResult.Success, table.GenerateItems(loot, new StandaloneServerSettings(), new PlayerData(), new Rng(1)));
            Assert.Equal(new[] { (Item.Experience, 5), (Item.Maat, 2) }, loot.Select(i => (i.ItemTypeGuid, i.Quantity)));
        }

        /// <summary>
        /// Records progress by guid for the replay in GameRecord.Validate; missions and
        /// achievements share one dictionary, kept apart by their distinct guids.
        /// </summary>
        class Holder : IServerPlayer
        {
            readonly Dictionary<GUID, long> progress = new Dictionary<GUID, long>();
            /// <summary>
            /// A guid never incremented reads 0.
            /// </summary>
            public long Get(GUID guid) => progress.GetValueOrDefault(guid);
            public void DailyMissionProgressIncrement(GUID guid, long amount) => progress[guid] = Get(guid) + amount;
            public void AchievementProgressIncrement(GUID guid, long amount) => progress[guid] = Get(guid) + amount;
        }
    }
}
