/*
 * Runs the first story mission's tutorial in a hand-built combat scene and checks which actions
 * TutorialController allows at each step. Blank and Fill create components by reflection and fill
 * their unset serialized Component, GameObject and Material fields with further blanks down to a
 * given depth, so GameController, Player, Team and TutorialController can start without scene
 * content. The test builds prefabs under an inactive assets object and the combat tree under an
 * inactive root, and adds the named children that the code looks up by name. It then activates
 * root so the match starts, and Run steps the engine loop, dismissing dialogs, until a step's
 * condition holds. The finally block unloads the scene and clears the shared prefabs, music and
 * game setup.
 */
using System.Reflection;
using Caldavo;

namespace BrisaTec.Tests
{
    // The tutorial's rule checks through its own code. The match screen is engine content, so it is built
    // here as blank placeholders: the project's own components, their prefab and part fields pointing at more blanks.
    [Collection("Client")]
    public class TutorialTests
    {
        static Transform parts;   // a scene object's parts, kept apart so that they don't count as its children
        /// <summary>
        /// An abstract type becomes the first non-abstract, non-generic type in its assembly that
        /// derives from it; concrete types pass through unchanged.
        /// </summary>
        static Type Concrete(Type t) => t.IsAbstract ? t.Assembly.GetTypes().First(x => t.IsAssignableFrom(x) && !x.IsAbstract && !x.ContainsGenericParameters) : t;

        // A component of type t (a concrete one for an abstract type) whose unset Component/GameObject/Material
        // fields point at more blanks, down to `depth`; a prefab's parts are its (active) children.
        static Component Blank(Type t, Transform parent, bool active, int depth, bool kidsActive = false)
        {
            t = Concrete(t);
            var go = new GameObject(t.Name);
            go.SetActive(active);
            if (parent != null) go.transform.SetParent(parent, false);
            // Types exposing a rectTransform property get a RectTransform before the component
            // itself is added.
            if (t.GetProperty("rectTransform") != null) go.AddComponent<RectTransform>();
            for (var b = t; b != null; b = b.BaseType)   // a LerpToggleGraphic<Image> needs its Image
                foreach (var a in b.GetGenericArguments().Where(a => typeof(Component).IsAssignableFrom(a) && !a.IsAssignableFrom(t))) go.AddComponent(Concrete(a));
            // When AddComponent gives null, the component already on the object is used instead.
            var c = go.AddComponent(t) ?? go.GetComponent(t);
            if (c is Renderer r) r.sharedMaterial = new Material((Shader)null);
            // Children go under the scene-wide parts holder unless kidsActive, in which case they
            // become real children of this object.
            if (depth > 0) Fill(c, kidsActive ? go.transform : parts, depth - 1, kidsActive);
            return c;
        }

        /// <summary>
        /// Walks the type and its bases up to MonoBehaviour. Only public or [SerializeField] fields
        /// that are still null are filled, and GameObject fields get a bare Transform object with
        /// no deeper fill.
        /// </summary>
        static void Fill(object o, Transform parent, int depth, bool active = false)
        {
            for (var t = o.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.GetValue(o) != null) continue;
                    if (typeof(Component).IsAssignableFrom(f.FieldType))
                        f.SetValue(o, Blank(f.FieldType, parent, active, depth, active));
                    else if (f.FieldType == typeof(Material)) f.SetValue(o, new Material((Shader)null));
                    else if (f.FieldType == typeof(GameObject))
                        f.SetValue(o, Blank(typeof(Transform), parent, active, 0).gameObject);
                }
        }

        [Fact]
        public void Tutorial_Story001_OnlyTheScriptedBurnThenSummonIsAllowed()
        {
            var cc = ClientController.Instance;
            // The setup for the Story001 mission; setup.rngSeed is then fixed so the match's
            // random draws repeat.
            var setup = MissionController.BuildGameSetup(cc.Rng, cc.GameSettings ?? new GameSettings(), new DBID(1), 1, GameDifficulty.Easy, WorldDatabase.Instance.GetMission(MissionDatabase.Story001Guid), "en");
            setup.rngSeed = 1;
            cc.SetGameSetup(setup);
            var db = GameDatabase.Instance;
            db.uiData ??= new GameDatabase.UIData();
            db.uiData.CardBurnMaterial = Enumerable.Range(0, 16).Select(_ => new Material((Shader)null)).ToArray();
            // Adds an EventSystem only when none exists yet.
            if (UnityEngine.EventSystems.EventSystem.current == null) new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            parts = new GameObject("parts").transform;
            var assets = new GameObject("assets");   // prefabs: active objects that run only once instantiated
            assets.SetActive(false);
            // Prefab fields are filled two levels deep with active children, under the inactive
            // assets object so they do not run until instantiated.
            Fill(db.prefabs = new GameDatabase.Prefabs(), assets.transform, 2, true);
            db.prefabs.placeholder = Blank(typeof(Placeholder), assets.transform, true, 1).gameObject;
            var root = new GameObject("combat");
            // root stays inactive while its tree is built, so no Start runs on a half-filled
            // scene.
            root.SetActive(false);
            var gc = (GameController)Blank(typeof(GameController), root.transform, true, 1);
            // Put adds inactive components to a zone; Named adds active, named children for the
            // code's lookups by name.
            void Put(GameObject zone, params Type[] types) { foreach (var t in types) Blank(t, zone.transform, false, 1); }
            void Named(Type t, Transform parent, params string[] names) { foreach (var n in names) Blank(t, parent, true, 1, true).name = n; }
            // Two players, each with its own team and nine lanes.
            for (int i = 0; i < 2; i++)
            {
                var p = (Player)Blank(typeof(Player), gc.transform, true, 1);
                Put(p.portraitZone, typeof(Portrait)); Put(p.handZone, typeof(Hand)); Put(p.sharedHealthIndicatorZone, typeof(BurnHealthIndicator));
                Put(p.manaBarZone, typeof(ManaBubble), typeof(ManaBarBase)); Put(p.battlematZone, typeof(Library), typeof(Graveyard));
                Put(p.pathZone, typeof(PathObject)); Put(p.powerZone, typeof(PowerObject)); Put(p.endTurnButtonZone1v1, typeof(EndTurnButton));
                Named(typeof(Transform), p.portraitZone.transform, "CombatPreviewTarget");
                Named(typeof(Transform), p.cameraTargetZone1v1.transform, "AddToHandTarget", "BanishLibraryCardTarget", "BanishTarget", "DepletionTarget", "DrawRevealTarget", "DrawTarget", "InitialDrawTarget", "SideCenterTarget", "SideTarget");
                Named(typeof(CardTarget), p.cameraTargetZone1v1.transform, "BurnTarget", "CastTarget");
                var lanes = (Lanes)Blank(typeof(Lanes), ((Team)Blank(typeof(Team), gc.transform, true, 1)).lanesZone1v1.transform, false, 1);
                lanes.LaneList = Enumerable.Range(0, 9).Select(_ => (Lane)Blank(typeof(Lane), lanes.transform, true, 1)).ToList();
            }
            var tc = (TutorialController)Blank(typeof(TutorialController), root.transform, true, 1);
            // The controller, the overlay and the tracker each get a Canvas with the main camera
            // as its camera.
            foreach (var c in new Component[] { tc, Blank(typeof(FullScreenOverlay), root.transform, true, 1), Blank(typeof(CardTracker), root.transform, true, 1) })
                c.gameObject.AddComponent<Canvas>().worldCamera = Camera.main;
            foreach (var area in new[] { tc.TutorialArea, tc.TutorialBurnTarget, tc.TopDialog, tc.CenterDialog, tc.BottomDialog }) area.gameObject.SetActive(true);
            // Each of the controller's fields ending in Prefab is filled one level deep with
            // active children.
            foreach (var f in typeof(TutorialController).GetFields().Where(f => f.Name.EndsWith("Prefab"))) Fill(f.GetValue(tc), ((Component)f.GetValue(tc)).transform, 1, true);
            // Both hint prefabs need a Text child and a Layout child holding four arrows, all
            // found by name.
            foreach (var hint in new[] { tc.TutorialInfoHintPrefab, tc.TutorialInfoHintMutedPrefab })
            {
                hint.gameObject.AddComponent<RectTransform>();
                Named(typeof(UnityEngine.UI.Text), hint.transform, "Text");
                Named(typeof(RectTransform), hint.transform, "Layout");
                Named(typeof(RectTransform), hint.transform.Find("Layout"), "ArrowUp", "ArrowDown", "ArrowLeft", "ArrowRight");
            }
            Named(typeof(UnityEngine.UI.Text), tc.TutorialPopupPrefab.transform, "Text");
            Named(typeof(ProxyButton), tc.TutorialPopupPrefab.transform, "Button");
            var music = GlobalSingleton<AudioData>.Instance.MusicController;
            music.intro = ScriptableObject.CreateInstance<MusicObject>();
            // The intro gets two clips of 4410 samples at 44100 Hz, a tenth of a second each.
            for (int i = 0; i < 2; i++) music.intro.PItems.Add(new MPlayableItem(AudioClip.Create("intro", 4410, 1, 44100, false)));

            Assert.False(TutorialController.IsTutorialActive());   // no running tutorial: every gate is open
            Assert.True(TutorialController.CanMove(null) && TutorialController.CanCast(null) && TutorialController.CanTarget(NullEntity.Instance));
            root.SetActive(true);                                  // GameController.Start runs the match; TutorialController.Init
            List<Card> hand = null;
            bool Run(Func<bool> done)   // steps frames, clicking through the tutorial's popup and Percy's dialogs as a player would
            {
                // At most 3000 steps of 0.05 s; returns false if the condition never holds.
                for (int i = 0; i < 3000; i++)
                {
                    // hand is refreshed before done runs, so each condition sees the current
                    // cards.
                    if (TutorialController.IsTutorialActive() && (hand = gc.FrontPlayer.Hand.Cards) != null && done()) return true;
                    if (i % 10 == 0 && TutorialController.IsTutorialActive())
                    {
                        // Every tenth step, while the tutorial darkens the screen, every button in
                        // its area is clicked and any modal is escaped.
                        if (ModalStates.Instance.IsActive(ModalState.TutorialDarken))
                            foreach (var b in tc.TutorialArea.GetComponentsInChildren<XButton>()) b.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
                        ModalStates.TryEscape();
                    }
                    EngineLoop.Step(0.05f); Thread.Sleep(1);
                }
                return false;
            }
            try
            {
                // The burn step is reached when some card can be burned but not all, which singles
                // out the scripted card.
                Assert.True(Run(() => hand.Any(TutorialController.CanBurn) && !hand.All(TutorialController.CanBurn)));   // the burn step
                var burn = hand.First(TutorialController.CanBurn);
                Assert.DoesNotContain(hand, TutorialController.CanCast);
                Assert.False(TutorialController.CanMove(null));
                // Burning the scripted card moves the tutorial on to its next step.
                burn.BurnFromUi();
                // The summon step works the same way: exactly one kind of card becomes castable.
                Assert.True(Run(() => hand.Any(TutorialController.CanCast) && !hand.All(TutorialController.CanCast)));   // the summon step
                var creature = hand.First(TutorialController.CanCast);
                Assert.Equal(CardType.Creature, creature.CardData.type);
                // Every other card in hand stays blocked while the creature is the one allowed.
                Assert.All(hand.Where(c => c.CardGuid != creature.CardGuid), c => Assert.False(TutorialController.CanCast(c)));
                Assert.DoesNotContain(hand, TutorialController.CanBurn);
                Assert.False(TutorialController.CanMove(null));
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("Empty");   // leaves the match as the game does
                EngineLoop.Step(0.05f);
                // Shared singletons are reset so later tests in the collection do not see this
                // match's prefabs, intro or setup.
                db.prefabs = null; music.intro = null; cc.SetGameSetup(null);
                Object.DestroyImmediate(assets);
            }
        }
    }
}
