using Caldavo;
using Caldavo.Extended;
using UnityEngine.UI;

namespace BrisaTec.Tests
{
    // Screens hold logic that jobs rest on; tests run in the client collection, which boots game data and audio.
    [Collection("Client")]
    public class ScreensTests
    {
        static CardData Common => CardDatabase.Instance.byguid.Values.First(c => c.rarity == CardRarity.Common && c.type == CardType.Creature && !c.Hide);

        [Fact]
        public void CardFilters_ApplyFilter_KeepsOwnedMatchesAndDropsFilteredTypes()
        {
            var info = new EditorCardInfo(Common.guid, 1, true);
            var result = new CardFilterResult();
            CardFilters.ApplyFilter(info, new FilterInfo { FilterFlags = EditorFilterFlags.All & ~EditorFilterFlags.ShowCraftingMake & ~EditorFilterFlags.ShowCraftingUnmake & ~EditorFilterFlags.HideZero }, result);
            Assert.Same(info, Assert.Single(result.MatchingCards));
            Assert.Equal(GameDatabase.GetMaxCountInDeckByRarity(CardRarity.Common), result.ForCompletionTotal);
            var noCreatures = new CardFilterResult();
            CardFilters.ApplyFilter(info, new FilterInfo { FilterFlags = EditorFilterFlags.AllMana | EditorFilterFlags.ShowCommons }, noCreatures);
            Assert.Empty(noCreatures.MatchingCards);
        }

        [Fact]
        public void CraftingPanel_UndoOfLastCraftTradesBackAtTheSameAmount()
        {
            var cc = ClientController.Instance;
            var card = Common;
            CraftingPanel.UndoCard = GUID.Invalid; CraftingPanel.UndoCount = 0;
            Assert.Equal(cc.GetMakeAmount(card), CraftingPanel.GetMakeAmount(card));
            Assert.Equal(cc.GetUnmakeAmount(card), CraftingPanel.GetUnmakeAmount(card));
            CraftingPanel.UndoCard = card.guid; CraftingPanel.UndoCount = -1;      // just unmade: making it back pays the unmake amount
            Assert.Equal(cc.GetUnmakeAmount(card), CraftingPanel.GetMakeAmount(card));
            CraftingPanel.UndoCount = 1;                                          // just made: unmaking it refunds the make amount
            Assert.Equal(cc.GetMakeAmount(card), CraftingPanel.GetUnmakeAmount(card));
            CraftingPanel.UndoCard = GUID.Invalid; CraftingPanel.UndoCount = 0;
        }

        [Fact]
        public void DeckStats_ShowWinLossAndStreakPerMode()
        {
            var deck = new Deck();
            foreach (var won in new[] { true, true, false, true })
                Assert.True(deck.ApplyGameResult(new GameResultPlayer(DBID.Invalid, 0, MatchType.Brawl, "P", GUID.Invalid, GUID.Invalid, DBID.Invalid, 0, 1, won, !won, false, null)));
            var prefab = new GameObject("DeckStats");
            prefab.SetActive(false);
            var dialog = prefab.AddComponent<DeckStatsDialog>();
            Text NewText() => new GameObject("t").AddComponent<Text>();
            dialog.CasualVsAiWLT = NewText(); dialog.CasualVsAiStrk = NewText();
            dialog.CasualVsHuWLT = NewText(); dialog.CasualVsHuStrk = NewText();
            dialog.RankedVsAiWLT = NewText(); dialog.RankedVsAiStrk = NewText();
            dialog.RankedVsHuWLT = NewText(); dialog.RankedVsHuStrk = NewText();
            dialog.LastPlayed = NewText(); dialog.LastModified = NewText();
            DeckStatsDialog.InstantiateAndShow(dialog, true, deck);
            var shown = DeckStatsDialog.Instance;
            Assert.Equal(Localization.GetFormatted("DeckStatsWLT", 3u, 1u, 0u), shown.CasualVsAiWLT.text);
            Assert.Equal(Localization.GetFormatted("DeckStatsStreak", 1u, 2u), shown.CasualVsAiStrk.text);
            Assert.Equal(Localization.GetFormatted("DeckStatsWLT", 0u, 0u, 0u), shown.RankedVsHuWLT.text);
            Object.Destroy(shown.gameObject); DeckStatsDialog.instance = null;
        }

        [Fact]
        public void PlayerProfilePanel_Refresh_ShowsThePlayersNameLevelAndExperienceBesideTheDefaultPortrait()
        {
            LoginGuest(true);
            var menu = new GameObject("MainMenu").AddComponent<MainMenu2>();      // Awake makes it the instance; no frame runs its Start
            var go = new GameObject("PlayerProfile");
            go.SetActive(false);
            var panel = go.AddComponent<PlayerProfilePanel>();
            T New<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();
            panel.Name = New<Text>(); panel.Level = New<Text>(); panel.Experience = New<Text>(); panel.PortraitArt = New<RawImage>();
            var button = New<XButton>(); button.gameObject.SetActive(false);        // the buttons' prefab
            MainMenuProxyButton Button() { var b = New<MainMenuProxyButton>(); b.Prefab = button; return b; }
            panel.PortraitButton = Button(); panel.DeckButton = Button(); panel.CollectionButton = Button(); panel.PlayButton = Button();
            panel.StoreButton = Button(); panel.MissionsButton = Button(); panel.SocialButton = Button();
            panel.Refresh();
            Assert.NotEmpty(Cc.PlayerName);
            Assert.Equal(Cc.PlayerName, panel.Name.text);
            Assert.Equal(Cc.PlayerLevel.ToString(), panel.Level.text);
            Assert.Equal(string.Format("{0:n0}", Cc.Experience), panel.Experience.text);
            Assert.Equal(Globals.DefaultPlayerPortrait, Cc.Portrait);
            Assert.NotNull(panel.PortraitArt.texture);
            Object.Destroy(go); Object.Destroy(menu.gameObject);
        }

        [Fact]
        public void MusicController_PlaysTheMenuIntroThenItsLoopThroughTheLibrary()
        {
            Assert.NotNull(MManager.Instance);                                     // AudioData.Awake started the library
            MusicObject Music(string name)
            {
                var m = ScriptableObject.CreateInstance<MusicObject>();
                m.name = name; m.MusicProp = new MMusicProp { Bpm = 100, Measure = 4 }; m.LoopStart = 1;   // a tempo of its own: starts at once
                m.PItems.Add(new MPlayableItem(AudioClip.Create(name + "-intro", 44100 * 2, 1, 44100, false)) { PlayNext = 4 });
                m.PItems.Add(new MPlayableItem(AudioClip.Create(name + "-loop", 44100 * 2, 1, 44100, false)) { PlayNext = 4 });
                return m;
            }
            var go = new GameObject("Music");
            go.SetActive(false);
            var mc = go.AddComponent<MusicController>();
            mc.masterGroup = mc.sfxGroup = mc.musicGroup = mc.stingerGroup = mc.cinematicGroup = mc.ambientGroup = ScriptableObject.CreateInstance<MMixerGroup>();
            mc.TimerWarningTones = new MusicController.TimerWarningTone[0];
            mc.menu = Music("menu");
            go.SetActive(true);

            mc.PlayMenu();
            var sched = MusicSchedule.Instance;
            Assert.Equal(MusicController.MusicModeT.Menu, mc.MusicMode);
            Assert.Same(mc.menu, sched.Playing);
            Assert.Equal("menu-intro", sched.Handles[0].GetLongestVoice().Clip.name);
            for (int i = 0; i < 200 && sched.Handles[0].GetLongestVoice()?.Clip.name != "menu-loop"; i++) EngineLoop.Step();
            Assert.Equal("menu-loop", sched.Handles[0].GetLongestVoice().Clip.name);
            Assert.Equal(MusicIndex.Loop, mc.menu.NextIndex);                        // past the end it wraps to the loop again
            mc.Stop(0f);
            Object.Destroy(go);
        }
    }
}
