using Caldavo;
using Caldavo.Extended;
using UnityEngine.UI;

namespace BrisaTec.Tests
{
    // Screens hold logic that the game rests on; tests run in the client collection, which boots game data and audio.
    [Collection("Client")]
    public class ScreensTests
    {
        /// <summary>
        /// The fixture's server lets a test edit an account's data directly, as the store test does
        /// with gold.
        /// </summary>
        readonly StandInGameServer server;
        public ScreensTests(ClientFixture fixture) { server = fixture.Server; }

        /// <summary>
        /// Each call makes a new GameObject named after the component type and returns the added
        /// component.
        /// </summary>
        static T New<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();
        static ProxyButton Button()   // a proxy button over an inactive XButton prefab, as the screens' buttons are
        {
            var b = New<ProxyButton>();
            b.Prefab = New<XButton>();
            b.Prefab.gameObject.SetActive(false);
            return b;
        }
        /// <summary>
        /// The click goes to the proxy's instance, not to the prefab; the pointer event is built
        /// without an event system.
        /// </summary>
        static void Click(ProxyButton b) => b.Instance.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));

        /// <summary>
        /// The first visible common creature in the card database, so every test that reads it gets
        /// the same card while the database is unchanged.
        /// </summary>
        static CardData Common => CardDatabase.Instance.byguid.Values.First(c => c.rarity == CardRarity.Common && c.type == CardType.Creature && !c.Hide);

        [Fact]
        public void CardFilters_ApplyFilter_KeepsOwnedMatchesAndDropsFilteredTypes()
        {
            var info = new EditorCardInfo(Common.guid, 1, true);
            var result = new CardFilterResult();
            // Every filter is on except the crafting views and HideZero, so the card matches.
            // ForCompletionTotal is then the common rarity's deck limit.
            CardFilters.ApplyFilter(info, new FilterInfo { FilterFlags = EditorFilterFlags.All & ~EditorFilterFlags.ShowCraftingMake & ~EditorFilterFlags.ShowCraftingUnmake & ~EditorFilterFlags.HideZero }, result);
            Assert.Same(info, Assert.Single(result.MatchingCards));
            Assert.Equal(GameDatabase.GetMaxCountInDeckByRarity(CardRarity.Common), result.ForCompletionTotal);
            var noCreatures = new CardFilterResult();
            // Only mana and common-rarity flags are set, with no type flag, so the creature is
            // expected to be filtered out.
            CardFilters.ApplyFilter(info, new FilterInfo { FilterFlags = EditorFilterFlags.AllMana | EditorFilterFlags.ShowCommons }, noCreatures);
            Assert.Empty(noCreatures.MatchingCards);
        }

        // The deck editor's ResetFilter sets the filters up again each time it runs.
        [Fact]
        public void CardFilters_InitButtonsRunsAgainForTheNextEditorShow()
        {
            var go = new GameObject("Filters");
            // Inactive, so CardFilters' Awake waits. The four toggle arrays are empty, so no
            // per-value buttons exist.
            go.SetActive(false);
            var filters = go.AddComponent<CardFilters>();
            filters.GemButtons = filters.CostButtons = filters.TypeButtons = filters.RarityButtons = new XToggle[0];
            (XButton, Animator) Group()
            {
                var button = New<XButton>(); button.gameObject.AddComponent<RectTransform>();
                New<TMPro.TextMeshProUGUI>().transform.SetParent(button.transform);
                var animator = New<Animator>();
                var sizer = new GameObject("GroupSizer"); sizer.AddComponent<RectTransform>(); sizer.AddComponent<AnimateRectSize>();
                sizer.transform.SetParent(animator.transform);
                return (button, animator);
            }
            (filters.GemGroupButton, filters.GemGroupAnimator) = Group(); (filters.CostGroupButton, filters.CostGroupAnimator) = Group();
            (filters.TypeGroupButton, filters.TypeGroupAnimator) = Group(); (filters.RarityGroupButton, filters.RarityGroupAnimator) = Group();
            // The second call, with the last argument true, runs on filters already set up by the
            // first. The test passes if neither call throws.
            filters.InitButtons(() => { }, new CardList(), null, false);
            filters.InitButtons(() => { }, new CardList(), null, true);
            Object.Destroy(go);
        }

        [Fact]
        public void CraftingPanel_UndoOfLastCraftTradesBackAtTheSameAmount()
        {
            var cc = ClientController.Instance;
            var card = Common;
            // The undo state is static, so it is cleared before and after the test to keep other
            // tests unaffected.
            CraftingPanel.UndoCard = GUID.Invalid; CraftingPanel.UndoCount = 0;
            // With no undo pending, the panel's amounts are the controller's.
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
            // Four brawl results in the order win, win, loss, win. ApplyGameResult must accept
            // each one.
            foreach (var won in new[] { true, true, false, true })
                Assert.True(deck.ApplyGameResult(new GameResultPlayer(DBID.Invalid, 0, MatchType.Brawl, "P", GUID.Invalid, GUID.Invalid, DBID.Invalid, 0, 1, won, !won, false, null)));
            var prefab = new GameObject("DeckStats");
            // The prefab stays inactive; the dialog that InstantiateAndShow shows is read back
            // through DeckStatsDialog.Instance.
            prefab.SetActive(false);
            var dialog = prefab.AddComponent<DeckStatsDialog>();
            Text NewText() => new GameObject("t").AddComponent<Text>();
            dialog.CasualVsAiWLT = NewText(); dialog.CasualVsAiStrk = NewText();
            dialog.CasualVsHuWLT = NewText(); dialog.CasualVsHuStrk = NewText();
            dialog.RankedVsAiWLT = NewText(); dialog.RankedVsAiStrk = NewText();
            dialog.RankedVsHuWLT = NewText(); dialog.RankedVsHuStrk = NewText();
            dialog.LastPlayed = NewText(); dialog.LastModified = NewText();
            dialog.Panel = New<XPanel>();   // a panel without a fade
            DeckStatsDialog.InstantiateAndShow(dialog, true, deck);
            var shown = DeckStatsDialog.Instance;
            // Brawl games land in the casual vs-AI row: 3 wins, 1 loss, 0 ties. For the streak,
            // the final win gives a run of 1 and the opening two wins a run of 2. The ranked
            // vs-human row stays at zero.
            Assert.Equal(Localization.GetFormatted("DeckStatsWLT", 3u, 1u, 0u), shown.CasualVsAiWLT.text);
            Assert.Equal(Localization.GetFormatted("DeckStatsStreak", 1u, 2u), shown.CasualVsAiStrk.text);
            Assert.Equal(Localization.GetFormatted("DeckStatsWLT", 0u, 0u, 0u), shown.RankedVsHuWLT.text);
            // Closing hides the panel and then the dialog.
            ModalStates.Instance.Clear(ModalState.DeckStatsDialog);
            Assert.False(shown.Panel.gameObject.activeSelf);
            Assert.False(shown.gameObject.activeSelf);
            Object.Destroy(shown.Panel.gameObject);
            // The static instance is cleared so that the next show doesn't find this destroyed
            // dialog.
            Object.Destroy(shown.gameObject); DeckStatsDialog.instance = null;
        }

        [Fact]
        public void PlayerProfilePanel_Refresh_ShowsThePlayersNameLevelAndExperienceBesideTheDefaultPortrait()
        {
            // The guest login comes first, so the panel has a name, level and experience to read.
            LoginGuest(true);
            var menu = new GameObject("MainMenu").AddComponent<MainMenu2>();      // Awake makes it the instance; no frame runs its Start
            var go = new GameObject("PlayerProfile");
            go.SetActive(false);
            var panel = go.AddComponent<PlayerProfilePanel>();
            // All seven buttons share one inactive XButton prefab.
            panel.Name = New<Text>(); panel.Level = New<Text>(); panel.Experience = New<Text>(); panel.PortraitArt = New<RawImage>();
            var button = New<XButton>(); button.gameObject.SetActive(false);        // the buttons' prefab
            MainMenuProxyButton Button() { var b = New<MainMenuProxyButton>(); b.Prefab = button; return b; }
            panel.PortraitButton = Button(); panel.DeckButton = Button(); panel.CollectionButton = Button(); panel.PlayButton = Button();
            panel.StoreButton = Button(); panel.MissionsButton = Button(); panel.SocialButton = Button();
            panel.Refresh();
            Assert.NotEmpty(Cc.PlayerName);
            Assert.Equal(Cc.PlayerName, panel.Name.text);
            Assert.Equal(Cc.PlayerLevel.ToString(), panel.Level.text);
            // The n0 format groups thousands with no decimals; for example, 12345 reads "12,345"
            // under an English culture.
            Assert.Equal(string.Format("{0:n0}", Cc.Experience), panel.Experience.text);
            // A new guest keeps the default portrait, and Refresh still gives the art a texture.
            Assert.Equal(Globals.DefaultPlayerPortrait, Cc.Portrait);
            Assert.NotNull(panel.PortraitArt.texture);
            Object.Destroy(go); Object.Destroy(menu.gameObject);
        }

        // A new guest wins brawls played to their end; each mode that the main menu gates on a level is locked below it
        // and unlocked once the account reaches it (Ranked through RankedModeUnlocked, which the profile and rewards screens ask).
        [Fact]
        public void MainMenu2_EachGatedModeUnlocksAtItsLevel_AsWonGamesLiftTheAccount()
        {
            LoginGuest(true);
            bool got = false;
            Cc.RetrieveDeck(Cc.DeckList.Equipped, r => got = r);   // Casual 2v2 and Trials also ask for a usable deck
            // Until waits for the retrieve callback to set got to true.
            Assert.True(Until(() => got));
            var menu = new GameObject("MainMenu").AddComponent<MainMenu2>();
            menu.enabled = false;   // no frame runs its Start
            // Each pair holds the level at which a mode opens and the check for that mode. The
            // levels climb from 2 to 8, so one pass through the list raises the account step by
            // step.
            var gates = new (int Level, Func<bool> Unlocked)[] { (2, () => menu.MenuValidate(EPanel.Puzzle)), (3, () => menu.MenuValidate(EPanel.Gauntlet)),
                (4, () => menu.MenuValidate(EPanel.Casual2v2)), (5, () => Cc.RankedModeUnlocked), (6, () => menu.MenuValidate(EPanel.Arena)),
                (7, () => menu.MenuValidate(EPanel.Trials)), (8, () => menu.MenuValidate(EPanel.TourneySchedule)) };
            // games counts across all the gates, so no more than 39 brawls run in total before the
            // loop stops.
            int games = 0;
            foreach (var (level, unlocked) in gates)
            {
                Assert.False(unlocked());
                // The cap ends the loop if experience never lifts the level, so the assertion
                // below fails instead of the test running on.
                while (Cc.PlayerLevel < level && ++games < 40)
                {
                    // Experience is read before the brawl so that the wait below can see the brawl
                    // pay out.
                    int xp = Cc.Experience;
                    Cc.BeginSinglePlayerBrawl();
                    Assert.True(Until(() => Cc.IsInGame && Cc.GetGameSetup().MatchType == MatchType.Brawl));
                    GameEndTests.Play(passing: 1);
                    Assert.True(Until(() => Cc.Experience > xp));
                    // The combat ends only after the experience arrives, so the next brawl starts
                    // from outside a game.
                    Cc.EndCombat();
                }
                // The level must match exactly, so a single brawl is expected not to skip past a
                // gate's level.
                Assert.Equal(level, Cc.PlayerLevel);
                Assert.True(unlocked(), $"level {level}");
            }
            Object.Destroy(menu.gameObject);
        }

        // The store screen lists the core pack's tile with its name and gold price; its gold button buys the tile's sku.
        [Fact]
        public void StorePanel_ListsTheCorePackWithNameAndPrice_ItsGoldButtonBuysIt()
        {
            LoginGuest(true);
            var data = server.GetAccount(Cc.AccountId).Data;
            // Gold is set to 1000 on the server's account, so a price of 100 leaves 900.
            data.Gold = 1000;
            var go = new GameObject("Store");
            go.SetActive(false);
            var store = go.AddComponent<StorePanel>();
            (store.ScrollRect = New<ScrollRect>()).content = New<RectTransform>();
            store.ScrollRect.viewport = New<RectTransform>();
            (store.LerpToggle, store.ScrollLeftButtonLerpToggle, store.ScrollRightButtonLerpToggle) = (New<LerpToggleBase>(), New<LerpToggleBase>(), New<LerpToggleBase>());
            store.ScrollButtonsGraphicRaycaster = New<GraphicRaycaster>();
            // The tile prefab: a title, a gold price text, a proxy gold button, and a
            // RectTransform added as its animation root.
            var tile = New<StoreTile>();   // the tile prefab
            (tile.Title, tile.GoldPriceText, tile.BuyGoldButton, tile.animRoot) = (New<Text>(), New<Text>(), Button(), tile.gameObject.AddComponent<RectTransform>());
            tile.gameObject.SetActive(false);
            (GameDatabase.Instance.prefabs ??= new GameDatabase.Prefabs()).StoreTile = tile;
            go.SetActive(true);
            store.Initialize(null);
            StoreTile listed = null;
            // The search includes inactive children, so a tile that has been created but is hidden
            // is still found for the next check.
            Assert.True(Until(() => (listed = store.ScrollRect.content.GetComponentInChildren<StoreTile>(true)) != null));
            Assert.True(listed.gameObject.activeSelf);   // IsQualifiedToShow
            Assert.Equal(("Core Pack", "100"), (listed.Title.text, listed.GoldPriceText.text));
            Click(listed.BuyGoldButton);
            // Both changes come from the server: gold drops by the price, 1000 − 100 = 900, and a
            // booster item joins the inventory.
            Assert.True(Until(() => data.Gold == 1000 - 100 && data.Inventory.Items.Any(i => Item.IsBooster(i.ItemTypeGuid))));
            Object.Destroy(go);
        }

        // The matchmaking panels show loading tips while searching. Casual 1v1's Enter shows the search state with its
        // Cancel and a tip, and Cancel leaves the queue; the Ranked panel's Enter joins the queue.
        [Fact]
        public void MatchmakingPanels_CasualSearchShowsCancelAndATip_CancelLeaves_RankedEnterJoins()
        {
            LoginGuest(true);
            var menu = new GameObject("MainMenu").AddComponent<MainMenu2>();   // the coin-limit warning's parent
            menu.enabled = false;
            // UI data is created only if the database has none.
            GameDatabase.Instance.uiData ??= new GameDatabase.UIData();
            // A LoadingTipsController with its two texts and two lerp toggles, set as the prefab
            // of a proxy object.
            ProxyGameObject Tips()
            {
                var tips = New<LoadingTipsController>();
                (tips.LoadingTipText0, tips.LoadingTipText1, tips.LoadingTipLerpToggle0, tips.LoadingTipLerpToggle1) = (New<Text>(), New<Text>(), New<LerpToggleBase>(), New<LerpToggleBase>());
                var proxy = New<ProxyGameObject>();
                proxy.Prefab = tips.gameObject;
                return proxy;
            }
            var go = new GameObject("Casual1v1");
            go.SetActive(false);
            var casual = go.AddComponent<Casual1v1Panel>();
            (casual.MatchMakingText, casual.MatchMakingTime, casual.OkButton, casual.CancelButton, casual.LoadingTipsProxy) = (New<Text>(), New<Text>(), Button(), Button(), Tips());
            go.SetActive(true);
            Assert.True(Until(() => casual.MatchMakingText.text == Localization.Get("CasualMenu_Intro1v1")));   // Start shows the intro with its Enter
            Click(casual.OkButton);
            // The Enter button queues the player for the Versus match type.
            Assert.True(Until(() => Cc.InMatchQueue && Cc.MatchQueueMatchType == MatchType.Versus));
            // The tips controller is read from the proxy's instance, which exists once the search
            // state shows.
            var tip = casual.LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();
            Assert.Equal(Localization.Get("Match_EnteringQueue"), casual.MatchMakingText.text);
            Assert.True(casual.CancelButton.gameObject.activeSelf && casual.CancelButton.Instance.Interactable && tip.IsShowing);
            // Either of the two tip texts shows LoadingTip1 or LoadingTip2.
            Assert.Contains(new[] { tip.LoadingTipText0.text, tip.LoadingTipText1.text }, t => t == Localization.Get("LoadingTip1") || t == Localization.Get("LoadingTip2"));
            Click(casual.CancelButton);
            Assert.True(Until(() => !Cc.InMatchQueue));
            Object.Destroy(go);

            var ranked = new GameObject("Match");
            ranked.SetActive(false);
            var match = ranked.AddComponent<MatchPanel>();
            (match.Text, match.TimeText, match.Button0, match.Button1, match.DiscordPanel, match.LoadingTipsProxy) = (New<Text>(), New<Text>(), Button(), Button(), new GameObject("Discord"), Tips());
            ranked.SetActive(true);
            match.Init(MatchType.Ranked, () => Cc.JoinMatchmakingQueue(MatchType.Ranked, 0), null, Cc.CancelMatchQueue, false, false);   // as RankedPanel joins it
            match.ShowIntro("RankedMenu_Intro");
            Assert.True(Until(() => match.Text.text == Localization.Get("RankedMenu_Intro")));   // with its Enter
            // On this panel, Button1 is the Enter.
            Click(match.Button1);
            Assert.True(Until(() => Cc.InMatchQueue && Cc.MatchQueueMatchType == MatchType.Ranked));
            // The queue is left by calling CancelMatchQueue directly rather than through the
            // panel.
            Cc.CancelMatchQueue();
            Assert.True(Until(() => !Cc.InMatchQueue));
            Object.Destroy(ranked); Object.Destroy(menu.gameObject);
        }

        // A vertical list lays item 0 at the top (as the puzzle list shows its puzzles): scrolling it into view from the
        // bottom ends at the top.
        [Fact]
        public void XScrollList_ScrollIntoView_TheFirstItemScrollsToTheTop()
        {
            var list = New<XScrollList>();
            list.ScrollRect.horizontal = false;
            (list.ScrollRect.viewport = list.RectTransform).sizeDelta = new Vector2(100, 100);
            list.ScrollRect.content = New<RectTransform>();
            list.Content.SetParent(list.transform, false);
            // A top-left pivot and anchors make the content grow downwards from the top, which
            // puts item 0 at the top.
            list.Content.pivot = list.Content.anchorMin = list.Content.anchorMax = new Vector2(0, 1);
            list.ListItemPrefab = New<XScrollListItem>();
            // Ten items 40 high stack to 400, more than the 100-high viewport.
            list.ListItemPrefab.RectTransform.sizeDelta = new Vector2(100, 40);
            for (int i = 0; i < 10; i++) list.AddItem("", i);
            // In a ScrollRect, a normalized vertical position of 0 is the bottom.
            list.ScrollRect.verticalNormalizedPosition = 0;
            bool done = false;
            list.ScrollIntoView(list.GetItem(0), 2f, () => done = true);
            Assert.True(Until(() => done));
            // 1 is the top; the check allows a difference at the fourth decimal place.
            Assert.Equal(1f, list.ScrollRect.verticalNormalizedPosition, 3);
            Object.Destroy(list.gameObject); Object.Destroy(list.ListItemPrefab.gameObject);
        }

        // A line's vertices read and assigned back stay where they were on a moved object.
        [Fact]
        public void XLineRenderer_VerticesReadAndAssignedBack_StayInPlace()
        {
            var line = New<XLineRenderer>();
            // The object is moved to x = 5, so local and world positions differ.
            line.transform.position = new Vector3(5, 0, 0);
            line.AddVertices(new[] { Vector3.zero, Vector3.up });
            // If the getter and setter worked in different spaces, each round trip would shift the
            // points by the object's 5 on x.
            line.Vertices = line.Vertices;
            Assert.Equal(new[] { Vector3.zero, Vector3.up }, line.Vertices);
            Object.Destroy(line.gameObject);
        }

        // A button's hotkey hint shows only while the button is interactable, also when it turns interactable later.
        [Fact]
        public void XButton_HotkeyHintFollowsInteractable()
        {
            var button = New<XButton>();
            button.HotkeyHint = New<Image>();
            // The hint gets a sprite, so it has something to show.
            button.HotkeyHint.sprite = new Sprite();
            button.Interactable = false;
            // The binding is set while the button isn't interactable, so the hint starts hidden.
            button.SetHotkeyBinding("escape");
            Assert.False(button.HotkeyHint.gameObject.activeSelf);
            // The hint turns on here without a new binding call.
            button.Interactable = true;
            Assert.True(button.HotkeyHint.gameObject.activeSelf);
            button.Interactable = false;
            Assert.False(button.HotkeyHint.gameObject.activeSelf);
            Object.Destroy(button.gameObject); Object.Destroy(button.HotkeyHint.gameObject);
        }

        // A path icon's first tooltip card may be none, as PathObject passes it; nothing is parented then.
        [Fact]
        public void PathIcon_FirstTooltipCardNone_IsSkipped()
        {
            var icon = New<PathIcon>();
            icon.CardTooltipTarget = New<RectTransform>();
            icon.InitTooltipCard(null);
            Assert.Equal(0, icon.CardTooltipTarget.childCount);
            Object.Destroy(icon.gameObject);
        }

        // A path of one node runs that node's action when it ends.
        [Fact]
        public void AnimPath_OneNodeWithAnAction_RunsItAtTheEnd()
        {
            var go = new GameObject("Path");
            bool ran = false;
            // One node at Vector3.one with identity rotation and an action. The loop then steps
            // the engine up to 100 frames until the animation ends.
            AnimPath.Animate(go, new[] { new AnimPath.Node(Vector3.one, Quaternion.identity, () => ran = true, 0.1f) });
            for (int i = 0; i < 100 && AnimPath.IsAnimating(go); i++) EngineLoop.Step();
            Assert.False(AnimPath.IsAnimating(go));
            Assert.True(ran);
            // The object ends exactly at the node's position.
            Assert.Equal(Vector3.one, go.transform.position);
            Object.Destroy(go);
        }

        // A template tooltip shown without a setValues callback, which the overload leaves optional, is created and stays.
        [Fact]
        public void TooltipManager_TemplateShownWithoutSetValues_Stays()
        {
            var manager = New<UITooltipManager>();
            // A delay of 0 lets the tooltip show without waiting.
            manager.TooltipDelay = 0;
            var template = New<UITooltip>();
            template.LerpToggle = template.gameObject.AddComponent<LerpToggleBase>();
            var host = new GameObject("Host");
            TooltipManager<UITooltip>.ShowTooltip(host, Vector3.zero, template);
            // The wait passes once the host has exactly one child, the created tooltip.
            Assert.True(Until(() => host.transform.childCount == 1, 10));
            Assert.True(TooltipManager<UITooltip>.IsTooltipVisible(host));
            Object.Destroy(host); Object.Destroy(template.gameObject); Object.Destroy(manager.gameObject);
        }

        // A card on the default layer gets its tooltip panel on the default canvas, whose camera places it.
        [Fact]
        public void CardTooltipCollection_DefaultLayerCard_PanelGoesToTheDefaultCanvas()
        {
            var manager = New<UITooltipManager>();
            manager.Margins = new RectOffset();
            (manager.DefaultCanvas = New<Canvas>()).worldCamera = New<Camera>();
            (manager.DefaultCanvasContent = New<RectTransform>()).sizeDelta = new Vector2(800, 600);
            manager.AboveOverlayCanvasContent = New<RectTransform>();
            var panel = New<CardTooltipCollection>();
            panel.gameObject.AddComponent<RectTransform>();
            (panel.ScrollRect = New<ScrollRect>()).viewport = New<RectTransform>();
            panel.ScrollRect.content = New<RectTransform>();
            // A new GameObject is on layer 0, Unity's default layer.
            var card = new GameObject("Card");
            panel.Init(card, Common, default, -1, true, false, null, null);
            // SetBias places the panel, after which its parent is checked.
            panel.SetBias(Vector3.zero);
            Assert.Same(manager.DefaultCanvasContent, panel.transform.parent);
            Object.Destroy(card); Object.Destroy(panel.gameObject); Object.Destroy(manager.gameObject);
        }

        // A slot's find-player dialog, opened for an ally and later for a challenger, offers the challenge then.
        [Fact]
        public void MatchPlayerSlot_DialogReopenedForAChallenger_OffersTheChallenge()
        {
            var overlay = New<OverlayCamera>();
            overlay.Canvas = New<Canvas>();
            var prefab = New<FindPlayerDialog>();
            prefab.gameObject.SetActive(false);
            (prefab.TabPrefab, prefab.TabContainer, prefab.SelectButton, prefab.TitleText) = (New<Toggle>(), New<RectTransform>(), Button(), New<TMPro.TextMeshProUGUI>());
            var slot = New<MatchPlayerSlot>();
            (slot.FindPlayerDialogPrefab, slot.PlayerNameText, slot.StatusText, slot.Button0, slot.ButtonX) = (prefab, New<Text>(), New<Text>(), Button(), Button());
            // The slot is first updated for an ally and then for a challenger, and Button0 opens
            // the dialog each time.
            foreach (var ally in new[] { true, false })
            {
                slot.UpdateState(true, true, DBID.Invalid, DBID.Invalid, DBID.Invalid, ally, "");
                Click(slot.Button0);
            }
            Assert.Equal(Localization.Get("MatchPlayerSlotChallenge"), prefab.SelectButton.Text);
            // The modal state is cleared for this slot, which closes its dialog.
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, slot);
            Object.Destroy(slot.gameObject); Object.Destroy(prefab.gameObject); Object.Destroy(overlay.Canvas.gameObject); Object.Destroy(overlay.gameObject);
        }

        [Fact]
        public void MusicController_PlaysTheMenuIntroThenItsLoopThroughTheLibrary()
        {
            Assert.NotNull(MManager.Instance);                                     // AudioData.Awake started the library
            MusicObject Music(string name)
            {
                var m = ScriptableObject.CreateInstance<MusicObject>();
                m.name = name; m.MusicProp = new MMusicProp { Bpm = 100, Measure = 4 }; m.LoopStart = 1;   // a tempo of its own: starts at once
                // 44100 * 2 samples at 44100 Hz on one channel make a 2-second clip. Item 0 is the
                // intro and item 1 the loop, which LoopStart points at.
                m.PItems.Add(new MPlayableItem(AudioClip.Create(name + "-intro", 44100 * 2, 1, 44100, false)) { PlayNext = 4 });
                m.PItems.Add(new MPlayableItem(AudioClip.Create(name + "-loop", 44100 * 2, 1, 44100, false)) { PlayNext = 4 });
                return m;
            }
            var go = new GameObject("Music");
            go.SetActive(false);
            var mc = go.AddComponent<MusicController>();
            // All six mixer groups share one instance, and there are no timer warning tones.
            mc.masterGroup = mc.sfxGroup = mc.musicGroup = mc.stingerGroup = mc.cinematicGroup = mc.ambientGroup = ScriptableObject.CreateInstance<MMixerGroup>();
            mc.TimerWarningTones = new MusicController.TimerWarningTone[0];
            mc.menu = Music("menu");
            // The object is activated only after the groups and the menu music are set.
            go.SetActive(true);

            mc.PlayMenu();
            var sched = MusicSchedule.Instance;
            Assert.Equal(MusicController.MusicModeT.Menu, mc.MusicMode);
            Assert.Same(mc.menu, sched.Playing);
            Assert.Equal("menu-intro", sched.Handles[0].GetLongestVoice().Clip.name);
            // Steps up to 200 frames until the longest voice switches to the loop clip; the
            // null-conditional covers a frame with no voice.
            for (int i = 0; i < 200 && sched.Handles[0].GetLongestVoice()?.Clip.name != "menu-loop"; i++) EngineLoop.Step();
            Assert.Equal("menu-loop", sched.Handles[0].GetLongestVoice().Clip.name);
            Assert.Equal(MusicIndex.Loop, mc.menu.NextIndex);                        // past the end it wraps to the loop again
            // The matchmaking flag is set before PlayMenu is called again.
            mc.SetMatchmaking(true);
            mc.PlayMenu();                                                           // a menu shown while queued keeps the matchmaking music
            Assert.Equal(MusicController.MusicModeT.Matchmaking, mc.MusicMode);
            // The music is stopped before the object is destroyed.
            mc.Stop(0f);
            Object.Destroy(go);
        }
    }
}
