/*
 * Runs the interactive targeting flow for a card game UI: a caller starts targeting with a
 * validator and an end callback, and this controller highlights the targetable objects, draws an
 * arrow from the source and tracks the hovered target. Pointer events from targetable objects move
 * the sticky target; a click, a drag release or a modal click-away ends the session through end,
 * which resets all state before the end callback runs. Only one session exists at a time, because
 * starting a new one silently cancels the old one. Separate casting arrows are kept per source
 * IID, and hand, graveyard and library targeting go through the shared card wheel instead of the
 * arrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Runs one targeting at a time: marks the targetable objects, draws the arrow from the source,
    /// keeps the hovered valid target sticky and ends with the clicked target (or NullEntity on cancel).
    /// Drag targeting ends when the button is released. Also draws casting arrows and opens the card
    /// wheel for hand, graveyard and library targets.
    /// </summary>
    public class TargetingController : SceneSingleton<TargetingController>
    {
        /// <summary>
        /// Passed to the end callback; target is NullEntity.Instance when targeting was cancelled
        /// rather than a target clicked.
        /// </summary>
        public class TargetingEndParams
        {
            public IEntity target;
            public bool isLocalUIAction;
        }

        /// <summary>
        /// Raised with the old and new sticky target whenever it changes, including the change to
        /// null when targeting ends.
        /// </summary>
        public event EventHandler<ItemReplaced<TargetableObject>> OnStickyTargetChanged;

        public bool IsTargeting { get; private set; }
        public IEntity Source { get; private set; }
        public object TargetingParam { get; private set; }
        public TargetableObject StickyTarget { get; private set; }

        /// <summary>
        /// Backing field for TargetingArrow; other code checks it directly so that it never creates
        /// an arrow just to end or update it.
        /// </summary>
        private TargetingArrowBase targetingArrow;
        private Func<IEntity, bool> isValidTarget;
        private Action<TargetingEndParams> onEnd;
        private Action<IEntity> onEnterTarget, onExitTarget;
        private bool dragging;
        /// <summary>
        /// A list rather than a dictionary, so one source IID can own several casting arrows at
        /// once.
        /// </summary>
        private readonly List<KeyValuePair<IID, TargetingArrowBase>> castingArrows = new List<KeyValuePair<IID, TargetingArrowBase>>();

        /// <summary>The shared arrow, made from the game database prefab on first use.</summary>
        public TargetingArrowBase TargetingArrow
        {
            get
            {
                if (targetingArrow == null) targetingArrow = Instantiate(GameDatabase.Instance.prefabs.TargetingArrow, transform);
                return targetingArrow;
            }
        }

        public void StartTargeting(int playerIndex, IEntity source, TargetingStyle style, Func<IEntity, bool> isValidTarget,
            Action<TargetingEndParams> onEnd, Action<IEntity> onEnterTarget = null, Action<IEntity> onExitTarget = null,
            Action onRefresh = null, Action onFailed = null, object targetParams = null)
        {
            begin(source, style, isValidTarget, onEnd, onEnterTarget, onExitTarget, targetParams, false);
        }

        public void StartDragTargeting(int playerIndex, IEntity source, TargetingStyle style, Func<IEntity, bool> isValidTarget,
            Action<TargetingEndParams> onEnd, Action<IEntity> onEnterTarget = null, Action<IEntity> onExitTarget = null, object targetParams = null)
        {
            begin(source, style, isValidTarget, onEnd, onEnterTarget, onExitTarget, targetParams, true);
        }

        private void begin(IEntity source, TargetingStyle style, Func<IEntity, bool> isValid, Action<TargetingEndParams> end,
            Action<IEntity> enter, Action<IEntity> exit, object targetParams, bool drag)
        {
            // Ends any session already running without calling its end callback, so the new start
            // replaces it.
            CancelTargeting(false, true);
            IsTargeting = true;
            Source = source;
            isValidTarget = isValid;
            onEnd = end;
            onEnterTarget = enter;
            onExitTarget = exit;
            TargetingParam = targetParams;
            dragging = drag;
            ModalStates.Instance.Set(ModalState.Targeting, this);
            // A click handled by the modal system while targeting cancels with notification, so
            // the caller's end callback gets NullEntity.
            ModalStates.Instance.SetClickAction(ModalState.Targeting, this, () => { CancelTargeting(true, true); return true; });
            // No arrow is drawn when the source is not a Component, but highlighting and clicking
            // still work.
            var anchor = (source as Component)?.transform;
            if (anchor != null) TargetingArrow.Begin(arrowColor(style), anchor);
            // Reapplies highlight states to every targetable under the new validator.
            foreach (var targetable in TargetableObject.All.ToArray()) UpdateTargetable(targetable);
        }

        private static Color arrowColor(TargetingStyle style)
        {
            var ui = GameDatabase.UiData;
            switch (style)
            {
                // Both summon phases share one colour; any style not listed falls to the spell
                // ability colour.
                case TargetingStyle.Summon: case TargetingStyle.SummonSecondPhase: return ui.SummonTargetingArrowColor;
                case TargetingStyle.StandardAction: return ui.StandardActionTargetingArrowColor;
                case TargetingStyle.Default: return ui.DefaultTargetingArrowColor;
                default: return ui.SpellAbilityTargetingArrowColor;
            }
        }

        public bool IsValidTarget(IEntity target)
        {
            // A null validator accepts any non-null entity, but only while a session is running.
            return IsTargeting && target != null && (isValidTarget == null || isValidTarget(target));
        }

        private bool isValid(TargetableObject targetable)
        {
            return targetable != null && targetable.Entity != null && IsValidTarget(targetable.Entity.IEntity);
        }

        public void UpdateTargetable(TargetableObject targetable)
        {
            // Invalid gives None, valid and sticky gives Targeted, other valid objects give
            // Targetable.
            targetable.ApplyTargetState(!isValid(targetable) ? TargetableObject.TargetStateT.None
                : targetable == StickyTarget ? TargetableObject.TargetStateT.Targeted : TargetableObject.TargetStateT.Targetable);
        }

        private void setStickyTarget(TargetableObject target)
        {
            var old = StickyTarget;
            if (old == target) return;
            // Assigned before the updates below, so the old target drops to Targetable or None and
            // the new one becomes Targeted.
            StickyTarget = target;
            // The exit callback is skipped when the old object has lost its entity.
            if (old != null) { UpdateTargetable(old); if (old.Entity != null) onExitTarget?.Invoke(old.Entity.IEntity); }
            if (target != null) { UpdateTargetable(target); onEnterTarget?.Invoke(target.Entity.IEntity); }
            if (targetingArrow != null) targetingArrow.StickyTarget = target != null ? target.transform : null;
            OnStickyTargetChanged?.Invoke(this, new ItemReplaced<TargetableObject>(old, target));
        }

        public void OnPointerEnter(TargetableObject target)
        {
            // Hovering an invalid object leaves the current sticky target in place.
            if (isValid(target)) setStickyTarget(target);
        }

        public void OnPointerExit(TargetableObject target)
        {
            // Only leaving the current sticky target clears it, so exits from other objects are
            // ignored.
            if (StickyTarget == target) setStickyTarget(null);
        }

        public void OnPointerClick(TargetableObject target)
        {
            if (isValid(target)) end(target.Entity.IEntity, true, true);
        }

        public void CancelTargeting(bool notify, bool isLocalUIAction)
        {
            // Does nothing when no session is running.
            if (IsTargeting) end(NullEntity.Instance, notify, isLocalUIAction);
        }

        private void end(IEntity target, bool notify, bool isLocalUIAction)
        {
            // The callback is kept aside so it can run after every field is reset; it sees
            // IsTargeting false and may start a new session without being cancelled by it.
            var endFn = onEnd;
            // Cleared while onExitTarget is still set, so the exit callback fires for the last
            // hovered target.
            setStickyTarget(null);
            IsTargeting = false;
            dragging = false;
            onEnd = null;
            onEnterTarget = onExitTarget = null;
            isValidTarget = null;
            if (targetingArrow != null) targetingArrow.End();
            // With IsTargeting now false every object is invalid, so all highlights return to
            // None.
            foreach (var targetable in TargetableObject.All.ToArray()) UpdateTargetable(targetable);
            ModalStates.Instance.Clear(ModalState.Targeting, this);
            Source = null;
            TargetingParam = null;
            if (notify) endFn?.Invoke(new TargetingEndParams { target = target, isLocalUIAction = isLocalUIAction });
        }

        public void Update()
        {
            // Drag sessions end when the left button is released: over a sticky target it counts
            // as a click, elsewhere as a cancel.
            if (IsTargeting && dragging && Input.GetMouseButtonUp(0))
            {
                if (StickyTarget != null) OnPointerClick(StickyTarget);
                else CancelTargeting(true, true);
            }
        }

        /// <summary>Asks for one of the target player's artifact slots; the callback gets null on cancel.</summary>
        public void GetArtifactCastTarget(Player targetPlayer, IEntity source, CardData cardData, Action<PlayerModifierSlot> onTarget)
        {
            // Only slots of the target player are valid; on cancel NullEntity fails the cast, so
            // onTarget receives null.
            StartTargeting(GameController.GetActiveController(source), source, TargetingStyle.Default,
                e => e is PlayerModifierSlot slot && slot.PlayerIdx == targetPlayer.Index,
                args => onTarget(args.target as PlayerModifierSlot));
        }

        /// <summary>
        /// Casting arrows are new instances, separate from the shared targeting arrow; a null
        /// target transform is passed through as is.
        /// </summary>
        public void CreateCastingArrow(Color color, IEntity source, IEntity target)
        {
            var from = (source as Component)?.transform;
            if (from == null) return;
            var arrow = Instantiate(GameDatabase.Instance.prefabs.TargetingArrow, transform);
            arrow.Begin(color, from, (target as Component)?.transform);
            castingArrows.Add(new KeyValuePair<IID, TargetingArrowBase>(source.Iid, arrow));
        }

        public void CancelCastingArrows(IID iid)
        {
            // Matches are copied first because the list is changed inside the loop.
            foreach (var pair in castingArrows.Where(p => p.Key == iid).ToList())
            {
                castingArrows.Remove(pair);
                // Arrows whose objects were already destroyed are only removed from the list.
                if (pair.Value != null) { pair.Value.End(); Destroy(pair.Value.gameObject); }
            }
        }

        public bool BeginHandTargeting(int playerIndex, IEntity source, SCardAbility ability, int abilityIndex, Player targetPlayer, Action<SCardAbility, int, List<IEntity>> onEnd)
        {
            // Hand and graveyard cards already exist, so a return state is given and no temporary
            // card map.
            return beginWheel(playerIndex, source, ability, targetPlayer, CardWheelType.HandTargeting, targetPlayer.Hand, targetPlayer.Hand.Cards, null,
                cards => onEnd(ability, abilityIndex, cards?.Cast<IEntity>().ToList()), CardState.IdleInHand);
        }

        public bool BeginGraveyardTargeting(int playerIndex, IEntity source, SCardAbility ability, int abilityIndex, Player targetPlayer, Action<SCardAbility, int, List<IEntity>> onEnd)
        {
            return beginWheel(playerIndex, source, ability, targetPlayer, CardWheelType.GraveyardTargeting, targetPlayer.Graveyard, targetPlayer.Graveyard.Cards, null,
                cards => onEnd(ability, abilityIndex, cards?.Cast<IEntity>().ToList()), CardState.IdleInGraveyard);
        }

        /// <summary>Library cards have no objects: each candidate is drawn as a temporary card and goes back on top afterwards.</summary>
        public bool BeginLibraryTargeting(int playerIndex, IEntity source, SCardAbility ability, int abilityIndex, Player targetPlayer, Action<SCardAbility, int, List<ActionTarget>> onEnd)
        {
            var sTargetPlayer = SceneSingleton<GameController>.Instance.SGame.GetPlayer(targetPlayer.Index);
            var map = new Dictionary<Card, ActionTarget>();
            foreach (var sLibCard in sTargetPlayer.library)
            {
                // Skips entries without a valid IID and cards whose target type the ability's
                // flags reject.
                if (sLibCard.iid == IID.Invalid || !ability.Data.targetFlags.CanTargetType(sLibCard.Data.ActionTargetType)) continue;
                uint reveal = SPlayer.Reveal(sLibCard.revealed, playerIndex, true);
                // Each candidate is drawn out of the library view as a real card so the wheel can
                // show it.
                var card = targetPlayer.Library.DrawCard(sLibCard.iid, sLibCard.Guid, sLibCard.BurnState, reveal, reveal, sLibCard.Flags);
                // Maps each drawn card back to the library target the callback receives.
                map.Add(card, ActionTarget.BuildLibraryCard(sLibCard.iid, targetPlayer.Index, sLibCard.Guid));
            }
            return beginWheel(playerIndex, source, ability, targetPlayer, CardWheelType.LibraryTargeting, targetPlayer.Library, map.Keys.ToList(), map,
                cards => onEnd(ability, abilityIndex, cards?.Select(c => map[c]).ToList()), null);
        }

        private bool beginWheel(int playerIndex, IEntity source, SCardAbility ability, Player targetPlayer, CardWheelType type, ICardContainer container,
            IEnumerable<Card> cards, Dictionary<Card, ActionTarget> tempCards, Action<List<Card>> onClose, CardState? returnState)
        {
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
            var ssource = sgame.GetEntity(source.Iid);
            // The acting player is set before candidates are checked against the ability.
            sgame.ActingPlayer = playerIndex;
            // Temporary library cards were already filtered by target flags; other cards must pass
            // the ability's Activate trigger check with the card as target.
            var candidates = tempCards != null ? cards.ToList() : cards.Where(c =>
                ability.IsTriggeredOnTarget(new SActivationContext(sgame, ssource, Trigger.Activate, sgame.GetEntity(c.Iid)))).ToList();
            // When no wheel can open, drawn library cards are animated back to the top and false
            // tells the caller nothing was shown.
            if (cardWheel == null || ssource == null || candidates.Count == 0 || cardWheel.IsActive)
            {
                if (tempCards != null) foreach (var c in tempCards.Keys) c.Owner.Library.AnimateAddCardTop(c, GameDatabase.UiData.UnzoomTime);
                return false;
            }
            // Stays set until the wheel closes.
            ModalStates.Instance.Set(ModalState.TargetingPlayerCard);
            cardWheel.Cancel();
            cardWheel.ClearValues();
            cardWheel.ControlFlags = CardWheelControlFlags.Ok | CardWheelControlFlags.Cancel;
            cardWheel.TargetingMode = TargetingMode.Single;
            cardWheel.ControllingPlayer = GameController.GetPlayer(playerIndex);
            cardWheel.SetInstructions(ability.Data.WheelTitle, ability.CardGuid, 1, 1);
            cardWheel.OnClose += delegate (object sender, CardWheel.SelectionEventArgs args)
            {
                // Anything other than exactly Ok counts as cancel; selected stays null, so the
                // callback gets a null list.
                bool ok = args.SelectionControlFlags == CardWheelControlFlags.Ok;
                var selected = ok ? cardWheel.SelectedCards.ToList() : null;
                // Cards with a return state are put back in that state; the second argument is
                // true on cancel.
                if (returnState.HasValue) cardWheel.RemoveAll(returnState.Value, !ok, true);
                else
                    foreach (var c in tempCards.Keys)
                    {
                        // A chosen library card leaves its visual container; every other drawn
                        // card goes back on top of the library.
                        if (ok && selected.Contains(c)) c.SetVisualContainer(null, 0);
                        else c.Owner.Library.AnimateAddCardTop(c, GameDatabase.UiData.UnzoomTime);
                    }
                ModalStates.Instance.Clear(ModalState.TargetingPlayerCard);
                // Runs after the modal state is cleared, so the callback can open another
                // targeting step.
                onClose(selected);
            };
            cardWheel.Show(type, container, candidates);
            return true;
        }
    }
}
