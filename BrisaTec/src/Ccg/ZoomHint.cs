/*
 * Shows a sequence of one-time hint panels when a card is zoomed, and holds that zoomed card as a
 * visual-only container. Awake builds a static list of stages from this component's lerp panels,
 * and each stage pairs a hint with a check on the card. initOrdering picks the first unseen stage
 * that accepts the card, plus any later stages of the same group. OnZoom shows the first picked
 * panel and routes overlay clicks and scroll steps to OnClick. OnClick lerps the current panel out
 * and lets onNext either show the next stage or, after the last, unhook input, end the CardZoom
 * modal state and run the end callback. Static helpers animate a card toward the mana bar or
 * across the player's lanes.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ZoomHint : MonoBehaviour, ICardContainer
    {
        public Transform CardParent;
        public LerpToggleBase MinionHint;
        public LerpToggleBase EnchantmentHint;
        public LerpToggleBase SpellHint;
        public LerpToggleBase ArtifactHint;
        public LerpToggleBase NoBurnHint;
        public LerpToggleBase EphemeralHint;

        /// <summary>
        /// Run once by onNext after the last stage is dismissed, then cleared. Disable does not
        /// call it.
        /// </summary>
        private Action endFn;
        /// <summary>
        /// The zoomed card stored by AddVisual. Stage checks and DoFn receive it, and RemoveVisual
        /// or onDisable clear it.
        /// </summary>
        private BaseCard card;
        /// <summary>
        /// Index into ordering of the stage now on screen. OnZoom resets it to 0 and onNext
        /// advances it.
        /// </summary>
        private int current;
        /// <summary>
        /// Minimum number of seconds between scroll-wheel steps; see scrollWheelHandler.
        /// </summary>
        private static float scrollWheelThreshold = 0.5f;
        private float lastScrollWheelTime;
        /// <summary>
        /// Shared by all instances. Its indexes are the keys kept in sessionLocalTracker, so the
        /// order set in initStageList must not change while a tracker holds indexes.
        /// </summary>
        private static List<Stage> stages;
        /// <summary>
        /// Indexes of stages already shown this session. initOrdering skips these even when their
        /// hint reads as unset, and Clear or ClearGroup forget them.
        /// </summary>
        private HashSet<int> sessionLocalTracker = new HashSet<int>();
        /// <summary>
        /// Stages picked for the current zoom, in the same order as stages.
        /// </summary>
        private List<Stage> ordering = new List<Stage>();

        #region children

        Transform ICardContainer.transform { get { return transform; } }

        public void AddLogical(BaseCard card) { }
        public void RemoveLogical(BaseCard card) { }
        /// <summary>
        /// Activates this object and reparents the card under CardParent, or under this transform
        /// when CardParent is missing. The card keeps its world pose, and only the most recently
        /// added card is remembered.
        /// </summary>
        public void AddVisual(BaseCard card, int index)
        {
            gameObject.SetActive(true);
            var parent = XDebug.Verify(CardParent != null) ? CardParent : transform;
            card.transform.SetParent(parent, true);
            this.card = card;
        }
        /// <summary>
        /// Detaches the card to the scene root, keeping its world pose, and switches off its burn
        /// threat before forgetting it.
        /// </summary>
        public void RemoveVisual(BaseCard baseCard)
        {
            baseCard.transform.SetParent(null, true);
            var card = baseCard as Card;
            if (card != null)
            {
                card.ThreatenBurn(false);
            }
            this.card = null;
        }
        /// <summary>
        /// Selection and logical membership do nothing here. The container reports its one card at
        /// visual index 0 and logical index -1.
        /// </summary>
        public void Select(BaseCard card, SelectionController selector) { }
        public void Unselect(BaseCard card, SelectionController selector) { }
        public bool SelectNext(int dir) { return false; }
        public int LogicalIndex(BaseCard card) { return -1; }
        public int VisualIndex(BaseCard card) { return 0; }
        public void Unzoom(BaseCard card)
        {
            XDebug.LogError("Unzoom() not implemented for ZoomHint");
        }
        public Transform PlaceholderParent
        {
            get
            {
                return transform;
            }
        }
        /// <summary>
        /// Returns CardParent's world position and rotation, or this object's when CardParent is
        /// missing. It keeps the card's current local scale, so moving into the zoom does not
        /// rescale the card.
        /// </summary>
        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            sca = card.transform.localScale;

            if (!XDebug.Verify(CardParent != null))
            {
                pos = transform.position;
                rot = transform.rotation;
            }
            else
            {
                pos = CardParent.position;
                rot = CardParent.rotation;
            }
        }
        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            XDebug.Verify(false);
            // Resolves the placeholder to its card and reuses the card overload.
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        #endregion 

        public void SetEndFn(Action endFn)
        {
            // A later call replaces a callback that has not run yet.
            this.endFn = endFn;
        }

        /// <summary>
        /// One hint panel. The stage can trigger when any of its Hints is unset, and SetHint is the
        /// hint recorded once the stage has been shown. ValidateFn decides whether the zoomed card
        /// qualifies, Lerp animates the panel, and DoFn, when set, runs on the card after the panel
        /// has fully appeared. Stages that share a Group can be shown in one sequence.
        /// </summary>
        private class Stage
        {
            public int Group;
            public List<Hint> Hints;
            public Hint SetHint;
            public LerpToggleBase Lerp;
            public Func<BaseCard, bool> ValidateFn;
            public Action<BaseCard> DoFn;
            
            public Stage(int group, IEnumerable<Hint> hints, Hint setHint, Func<BaseCard, bool> validateFn, LerpToggleBase lerp, Action<BaseCard> doFn = null)
            {
                Group = group;
                Hints = new List<Hint>(hints);
                SetHint = setHint;
                ValidateFn = validateFn;
                Lerp = lerp;
                DoFn = doFn;
            }
        }

        /// <summary>
        /// Starts each panel fully hidden: transparent, inactive and snapped to its off value. Only
        /// a stage that OnZoom or onNext activates becomes visible. With a null lerp, the stage is
        /// added with no panel.
        /// </summary>
        static void addStage(int group, IEnumerable<Hint> hints, Hint setHint, Func<BaseCard, bool> validateFn, 
            LerpToggleBase lerp, Action<BaseCard> doFn = null)
        {
            if (lerp != null)
            {
                var cg = lerp.GetComponent<CanvasGroup>();
                if (XDebug.Verify(cg))
                {
                    cg.alpha = 0f;
                }

                lerp.gameObject.SetActive(false);
                lerp.SnapTo(0f);
            }

            stages.Add(new Stage(group, hints, setHint, validateFn, lerp, doFn));
        }

        static bool validateZoomMinion(BaseCard card)
        {
            return card != null && card.CardData.type == CardType.Creature;
        }
        static bool validateZoomEnchant(BaseCard card)
        {
            return card != null && card.CardData.type == CardType.LaneEnchantment;
        }
        static bool validateZoomSpell(BaseCard card)
        {
            return card != null && card.CardData.type == CardType.Spell;
        }
        static bool validateZoomArtifact(BaseCard card)
        {
            return card != null && card.CardData.type == CardType.Artifact;
        }

        static bool validateSpentGem(BaseCard baseCard)
        {
            // Only Card instances carry a burn state, so any other BaseCard fails;
            // validateEphemeral works the same way.
            var card = baseCard as Card;
            return card != null && card.BurnState == BurnState.Burned;
        }

        static bool validateEphemeral(BaseCard baseCard)
        {
            var card = baseCard as Card;
            return card != null && card.IsEphemeral;
        }
      
        /// <summary>
        /// With an instance, rebuilds the static list from that instance's panels and replaces any
        /// earlier build. With null, it builds only when the list is empty, leaving the stages
        /// without panels. Because the group numbers here are all different, each zoom picks at
        /// most one stage.
        /// </summary>
        static void initStageList(ZoomHint zoomHint)
        {
            if (stages == null)
            {
                stages = new List<Stage>();
            }

            if (zoomHint != null)
            {
                stages.Clear();
            }

            if (stages.Count > 0)
            {
                return;
            }

            addStage(1, new[] { Hint.ZoomMinion }, Hint.ZoomMinion, validateZoomMinion,
                zoomHint != null ? zoomHint.MinionHint : null);

            addStage(2, new[] { Hint.ZoomEnchant }, Hint.ZoomEnchant, validateZoomEnchant,
                zoomHint != null ? zoomHint.EnchantmentHint : null);

            addStage(3, new[] { Hint.ZoomSpell }, Hint.ZoomSpell, validateZoomSpell,
                zoomHint != null ? zoomHint.SpellHint : null);

            addStage(4, new[] { Hint.ZoomArtifact }, Hint.ZoomArtifact, validateZoomArtifact, 
                zoomHint != null ? zoomHint.ArtifactHint : null);

            addStage(5, new[] { Hint.SpentGem }, Hint.SpentGem, validateSpentGem, 
                zoomHint != null ? zoomHint.NoBurnHint : null);

            addStage(6, new[] { Hint.EphemeralZ }, Hint.EphemeralZ, validateEphemeral,
                zoomHint != null ? zoomHint.EphemeralHint : null);
        }

        void Awake()
        {
            initStageList(this);
        }

        public void Clear()
        {
            // Only the session record is cleared; hints already marked in the persistent set stay
            // marked.
            sessionLocalTracker.Clear();
        }

        /// <summary>
        /// Records a shown stage by its index in stages, matched by reference. It also marks its
        /// SetHint in the game's persistent hints, so initOrdering passes over the stage on later
        /// zooms.
        /// </summary>
        void track(Stage stage)
        {
            if (XDebug.Verify(stage != null))
            {
                sessionLocalTracker.Add(stages.FindIndex(ii => ii == stage));

                // Adds the hint to the persistent set only once, and never for Hint.None.
                if (stage.SetHint != Hint.None
                    && !SceneSingleton<GameController>.Instance.Hints.IsSet(stage.SetHint))
                {
                    SceneSingleton<GameController>.Instance.Hints.Add(stage.SetHint);
                }
            }
        }

        /// <summary>
        /// Runs when the current panel has finished lerping out after OnClick. While later stages
        /// remain, it records and hides the current stage and brings in the next. After the last
        /// stage, it records it, unhooks click and scroll input, ends the CardZoom modal state,
        /// runs endFn once and deactivates.
        /// </summary>
        void onNext(object sender, LerpCompleteArgs args)
        {
            if (current < ordering.Count - 1)
            {
                var prev = ordering[current];
                track(prev);

                prev.Lerp.ClearOnLerpComplete();
                prev.Lerp.gameObject.SetActive(false);

                // The pre-increment moves current forward. With two stages, current goes from 0 to
                // 1, and the next click then fails 1 < 1 and takes the closing branch.
                var next = ordering[++current];
                next.Lerp.gameObject.SetActive(true);
                next.Lerp.ClearOnLerpComplete();
                // A stage with DoFn gets onShow as its lerp-in completion, so the action runs only
                // after the panel is fully shown.
                if (next.DoFn != null)
                {
                    next.Lerp.SetIsOnWithComplete(true, onShow);
                }
                else
                {
                    next.Lerp.SetIsOnWithComplete(true);
                }
            }
            else
            {
                var last = ordering[current];
                track(last);

                last.Lerp.ClearOnLerpComplete();
                last.Lerp.gameObject.SetActive(false);

                SceneSingleton<FullScreenOverlay>.Instance.OnPointerClickEvent -= OnClick;
                SceneSingleton<GameController>.Instance.OnScrollWheel = null;
                ModalStates.Instance.Clear(ModalState.CardZoom);

                if (endFn != null)
                {
                    endFn();
                    endFn = null;
                }

                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs the current stage's DoFn on the zoomed card once its panel has lerped in. current
        /// already points at that stage, because it is advanced before the lerp starts.
        /// </summary>
        void onShow(object sender, LerpCompleteArgs args)
        {
            var next = ordering[current];
            next.Lerp.ClearOnLerpComplete();

            if (XDebug.Verify(next.DoFn != null))
            {
                next.DoFn(card);
            }
        }

        /// <summary>
        /// Handles overlay clicks and throttled scroll steps. It lerps the current panel out and
        /// chains onNext, so each click advances exactly one stage.
        /// </summary>
        public void OnClick(object sender, EventArgs args)
        {
            var current = ordering[this.current];
            current.Lerp.ClearOnLerpComplete();
            current.Lerp.SetIsOnWithComplete(false, onNext);
        }

        /// <summary>
        /// Completion of the lerp-out started by Disable. It releases the card from its visual
        /// container, drops the ordering and unhooks input before deactivating.
        /// </summary>
        void onDisable(object sender, LerpCompleteArgs args)
        {
            if (card != null)
            {
                card.SetVisualContainer(null);
                card = null;
            }

            ordering.Clear();

            SceneSingleton<FullScreenOverlay>.Instance.OnPointerClickEvent -= OnClick;
            SceneSingleton<GameController>.Instance.OnScrollWheel = null;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Closes the hints early. With a stage on screen, it records that stage as seen and lerps
        /// it out into onDisable. After an OnZoom that found nothing, ordering is empty and current
        /// is 0, so 0 &lt; 0 fails and the card is released at once. Neither path clears the
        /// CardZoom modal state or calls endFn.
        /// </summary>
        public void Disable()
        {
            if (XDebug.Verify(ordering != null))
            {
                if (current < ordering.Count)
                {
                    var current = ordering[this.current];
                    track(current);

                    current.Lerp.ClearOnLerpComplete();
                    current.Lerp.SetIsOnWithComplete(false, onDisable);
                }
                else
                {
                    if (card != null)
                    {
                        XDebug.Log("Set card visual container");
                        card.SetVisualContainer(null);
                        card = null;
                    }

                    gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Scans stages in order. The first stage that both triggers (an unset hint not tracked
        /// this session, or no hint list) and accepts the card fixes the group. After that, only
        /// stages of that group can be appended, and a stage that fails its check does not fix the
        /// group. Example: for a burned creature with ZoomMinion unset, only the minion stage
        /// (group 1) is picked. Once ZoomMinion has been recorded, a later zoom of the same card
        /// falls through to the spent-gem stage.
        /// </summary>
        static bool initOrdering(List<Stage> stagelist, BaseCard card, HashSet<int> sessionLocalTracker = null)
        {
            if (!XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
            { return false; }

            // Makes sure the list exists without replacing panels set by an awakened instance.
            initStageList(null);
            var hints = SceneSingleton<GameController>.Instance.Hints;

            int group = -1;
            for (int ii = 0; ii < stages.Count; ii++)
            {
                var stage = stages[ii];
                if (group < 0 || stage.Group == group)
                {
                    if (stage.Hints != null)
                    {
                        var stageTriggered = false;
                        foreach (var hint in stage.Hints)
                        {
                            if (!hints.IsSet(hint))
                            {
                                if (sessionLocalTracker == null || 
                                    !sessionLocalTracker.Contains(ii))
                                {
                                    stageTriggered = true;
                                    break;
                                }
                                else
                                {
                                    // In this case it means a cascade was already triggered
                                    // and the player is dismissing it by zooming the card again
                                }
                            }
                        }

                        if (!stageTriggered)
                        { continue; }
                    }

                    if (stage.ValidateFn(card))
                    {
                        group = stage.Group;
                        if (stagelist == null)
                        {
                            return true;
                        }

                        stagelist.Add(stage);
                    }
                }
            }

            // group stays -1 when nothing matched, so the result is false.
            return group >= 0;
        }
        /// <summary>
        /// Makes every stage of the group eligible again: it removes their indexes from this
        /// session's tracker and clears their hints in the persistent set.
        /// </summary>
        public void ClearGroup(int group)
        {
            initStageList(null);

            var hints = SceneSingleton<GameController>.Instance.Hints;
            if (stages != null && sessionLocalTracker != null)
            {
                for (int ii = 0; ii < stages.Count; ii++)
                {
                    if (stages[ii].Group == group)
                    {
                        sessionLocalTracker.Remove(ii);

                        if (stages[ii].Hints != null)
                        {
                            foreach (var hint in stages[ii].Hints)
                            {
                                hints.Clear(hint);
                            }
                        }
                    }
                }
            }
        }

        public static bool HasZoomHint(BaseCard card)
        {
            // Passes no session tracker, so stages already shown this session whose hints are
            // still unset still count.
            return initOrdering(null, card);
        }

        /// <summary>
        /// Hints run only in a live game, with the hint system enabled and the tutorial allowing
        /// hints.
        /// </summary>
        public static bool AllowZoomHint()
        {
            if (!GameRecorder.IsLive)
            { return false; }

            if (!SceneSingleton<GameController>.Instance.Hints.Enabled)
            { return false; }

            if (!TutorialController.AllowHints)
            { return false; }

            return true;
        }

        /// <summary>
        /// Builds the stage ordering for the zoomed card and shows the first panel. It needs hints
        /// to be allowed and the CardZoom modal state to be active. When no stage triggers, no
        /// input is hooked.
        /// </summary>
        public void OnZoom()
        {
            if (!AllowZoomHint())
            { return; }

            if (!ModalStates.Instance.IsActive(ModalState.CardZoom))
            { return; }

            ordering.Clear();
            current = 0;

            if (initOrdering(ordering, card, sessionLocalTracker) && ordering.Count > 0)
            {
                var realCard = card as Card;
                if (realCard != null)
                {
                    // The card's burn button is locked while the hints are showing.
                    realCard.SetBurnButtonInteractable(false);
                }

                var next = ordering[0];
                next.Lerp.gameObject.SetActive(true);
                next.Lerp.ClearOnLerpComplete();
                if (next.DoFn != null)
                {
                    next.Lerp.SetIsOnWithComplete(true, onShow); // "onShow" for 1st stage since it's called onNext for subsequent stages
                }
                else
                {
                    next.Lerp.SetIsOnWithComplete(true);
                }

                // Click-to-clear is turned off on the zoom modal, and overlay clicks go to OnClick
                // to step through the hints.
                ModalStates.Instance.DisableClickToClear(ModalState.CardZoom);
                SceneSingleton<FullScreenOverlay>.Instance.OnPointerClickEvent += OnClick;
                SceneSingleton<GameController>.Instance.Hints.OnZoomed();
                SceneSingleton<GameController>.Instance.OnScrollWheel = scrollWheelHandler;
                // Resetting to 0 lets the first scroll step through as soon as Time.time reaches
                // the 0.5 second threshold.
                lastScrollWheelTime = 0f;
            }
        }

        /// <summary>
        /// Any nonzero scroll acts as a click, at most once per threshold. After a step at 10.0 s,
        /// a scroll at 10.3 s is ignored and one at 10.5 s advances.
        /// </summary>
        private void scrollWheelHandler(float value)
        {
            if (value != 0f && (lastScrollWheelTime + scrollWheelThreshold) <= Time.time)
            {
                lastScrollWheelTime = Time.time;
                OnClick(this, null);
            }
        }

        #region burn

        /// <summary>
        /// Moves the card along a single node to the front player's mana bar at its current scale.
        /// It switches on the card's burn threat in the callback passed to AnimPath.Animate.
        /// </summary>
        static void animateBurn(BaseCard baseCard)
        {
            var card = baseCard as Card;
            if (!XDebug.Verify(card != null && SceneSingleton<GameController>.IsInstantiated))
            { return; }

            var player = SceneSingleton<GameController>.Instance.FrontPlayer;
            if (!XDebug.Verify(player != null && player.ManaBar != null))
            { return; }

            var burnPos = player.ManaBar.transform.position;
            var burnRot = player.ManaBar.transform.rotation;
            var burnSca = card.transform.localScale;

            var nodes = new AnimPath.Node[]
            {
                new AnimPath.Node(burnPos, burnRot, burnSca, 1.1f),
            };

            AnimPath.Animate(
                 card.gameObject,
                 nodes,
                 () =>
                 {
                     card.ThreatenBurn(true);
                 });
        }
        #endregion

        #region summon
        /// <summary>
        /// Appends one node hovering 0.5 units above the creature position of lane next, at time t
        /// plus delta. t is updated through ref, so successive calls build a timeline. Reaching the
        /// node runs fn and moves the threaten highlight from the prev lane to the next lane. A
        /// prev below the player's minimum index, or a next above the maximum, gives no lane. With
        /// no next lane, nothing is added and t stays unchanged.
        /// </summary>
        static void addSummonAnimationNode(List<AnimPath.Node> nodes, Player player, int prev, int next,
            ref float t, float delta, Action<Lane, bool> setThreaten, Action fn = null)
        {
            Vector3 pos, sca;
            Quaternion rot;
            int minIndex, maxIndex;
            player.GetLaneIndexes(out minIndex, out maxIndex);

            var prevLane = prev >= minIndex
                ? player.Team.GetLaneByIndex(prev)
                : null;
            var nextLane = next <= maxIndex
                ? player.Team.GetLaneByIndex(next)
                : null;

            if (nextLane != null)
            {
                nextLane.GetCreaturePosition(out pos, out rot, out sca);
                pos = pos + (Vector3.up * 0.5f);
                t = t + delta;
                nodes.Add(new AnimPath.Node(pos, rot, () =>
                {
                    if (fn != null)
                    {
                        fn();
                    }

                    setThreaten(prevLane, false);
                    setThreaten(nextLane, true);
                }, t));
            }
        }
        static void setSummonTargeting(Lane lane, bool value)
        {
            if (lane != null)
            {
                lane.SummonTargeting = value;
            }
        }
        static void setSummonThreaten(Lane lane, bool value)
        {
            if (lane != null)
            {
                lane.SummonThreaten = value;
            }
        }
        /// <summary>
        /// Enchant highlights skip lanes that already hold an enchantment; setEnchantThreaten does
        /// the same.
        /// </summary>
        static void setEnchantTargeting(Lane lane, bool value)
        {
            if (lane != null && lane.Enchantment == null)
            {
                lane.EnchantTargeting = value;
            }
        }
        static void setEnchantThreaten(Lane lane, bool value)
        {
            if (lane != null && lane.Enchantment == null)
            {
                lane.EnchantThreaten = value;
            }
        }

        /// <summary>
        /// Sweeps a creature or lane-enchantment card across the front player's lanes. Every lane
        /// is marked as targeting first, then the card moves to lane 0 over the first second. It
        /// then steps up to the highest lane and back down to the lowest, carrying the threaten
        /// highlight along.
        /// </summary>
        static void animateCast(BaseCard baseCard, CardType cardType)
        {
            var card = baseCard as Card;
            if (!XDebug.Verify(card != null && card.CardData.type == cardType
                && SceneSingleton<GameController>.IsInstantiated))
            { return; }

            var player = SceneSingleton<GameController>.Instance.FrontPlayer;
            if (!XDebug.Verify(player != null))
            { return; }

            // Targeting is activity selectable
            Action<Lane, bool> setTargeting = null;
            Action<Lane, bool> setThreaten = null;

            switch (cardType)
            {
            case CardType.Creature:
                setTargeting = setSummonTargeting;
                setThreaten = setSummonThreaten;
                break;
            case CardType.LaneEnchantment:
                setTargeting = setEnchantTargeting;
                setThreaten = setEnchantThreaten;
                break;
            default:
                XDebug.LogError("Unexpected card type");
                return;
            }

            int min, max;
            player.GetLaneIndexes(out min, out max);
            for (int ii = min; ii <= max; ii++)
            {
                var lane = player.Team.GetLaneByIndex(ii);
                setTargeting(lane, true);
            }

            var nodes = new List<AnimPath.Node>();
            float t = 0f;

            addSummonAnimationNode(nodes, player, -1, 0, ref t, 1f, setThreaten,
                () => 
                {
                    card.ThreatenCast(true);
                });

            // With lanes 0 to 2, the nodes land on lanes 0, 1, 2, 1, 0 at t = 1, 1.1666, 1.3332,
            // 1.4998 and 1.6664.
            for (int ii = min + 1; ii <= max; ii++)
            {
                addSummonAnimationNode(nodes, player, ii - 1, ii, ref t, 0.1666f, setThreaten);
            }

            for (int ii = max - 1; ii >= min; ii--)
            {
                addSummonAnimationNode(nodes, player, ii + 1, ii, ref t, 0.1666f, setThreaten);
            }

            // At the last lane's time, the placeholder is destroyed. A final node at the same pose
            // with time float.MaxValue keeps the card there.
            var final = nodes[nodes.Count - 1];
            nodes.Add(new AnimPath.Node(final.position, final.rotation, () =>
            {
                card.DestroyPlaceholder();
            }, t));

            nodes.Add(new AnimPath.Node(final.position, final.rotation, float.MaxValue));

            AnimPath.Animate(
                 card.gameObject,
                 nodes,
                 () =>
                 {
                    // Skips cleanup once the game controller is no longer active. Otherwise it
                    // removes the cast threat and resets targeting and threaten on each of the
                    // player's lanes.
                    if (!GameController.IsActive)
                    { return; }

                    card.ThreatenCast(false);

                    foreach (var lane in player.Lanes)
                    {
                        setTargeting(lane, false);
                        setThreaten(lane, false);
                    }
                 }
            );
        }
        #endregion
    }
}
