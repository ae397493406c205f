/*
 * Shows a radial menu of a creature's activatable abilities around that creature on screen. It is
 * paged so that at most five buttons appear at once. Init gathers the indexes of alive abilities
 * triggered by Activate, and ShowPage rebuilds the ActionMenuTarget buttons for the current page
 * in a wedge below the creature and sizes the tooltip zone above them. The buttons report hover,
 * click and drag end back to this menu, which remembers the hovered one and on selection either
 * turns the page or activates the ability. Update keeps each button's interactable state current,
 * and Disable removes the buttons and hides the menu and its zone.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// One per scene. The RectTransform is required because ShowPage moves the menu through
    /// anchoredPosition and reads its rect size.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class CreatureActionMenu : SceneSingleton<CreatureActionMenu>
    {
        /// <summary>
        /// ShowPage sets its top offset, and it is shown only for creatures controlled by the front
        /// player.
        /// </summary>
        public CreatureActionMenuTooltipZone ShowCardTooltipZone;
        /// <summary>
        /// Used by both paging buttons; the next-page button mirrors it by negating its x scale.
        /// </summary>
        public Sprite PreviousPageIcon;

        public bool IsActive
        {
            get { return gameObject.activeSelf; }
        }

        /// <summary>
        /// Returns null while the menu is hidden, even though the creature field still holds the
        /// last creature passed to Init.
        /// </summary>
        public Creature ActiveCreature
        {
            get
            {
                if (!IsActive)
                    return null;
                return this.creature;
            }
        }

        public int AbilityCount
        {
            get { return this.abilityIndexes.Count; }
        }

        /// <summary>
        /// Indexes into the creature's ability array, in array order, of the abilities the menu can
        /// show. Paging counts positions in this list, not raw ability indexes.
        /// </summary>
        private readonly List<int> abilityIndexes = new List<int>();
        private readonly List<ActionMenuTarget> actionMenuTargets = new List<ActionMenuTarget>();
        /// <summary>
        /// Button under the pointer, set by OnPointerEnter and cleared by OnPointerExit. A null
        /// value at selection time closes the menu.
        /// </summary>
        private ActionMenuTarget currentTarget;

        private RectTransform rectTransform;
        private Creature creature;
        /// <summary>
        /// Zero-based page. Page 0 holds up to five abilities, or four plus a next button; later
        /// pages hold three or four abilities plus the paging buttons.
        /// </summary>
        private int page;


        private const int MaxTargets = 5;
        /// <summary>
        /// Paging buttons use negative indexes so they cannot clash with real ability indexes,
        /// which are zero or more.
        /// </summary>
        private const int AbilityIndexNextPage = -1;
        private const int AbilityIndexPreviousPage = -2;


        /// <summary>
        /// Stops and returns false when the base singleton Awake fails, leaving rectTransform
        /// unset.
        /// </summary>
        public override bool Awake()
        {
            if (!base.Awake())
                return false;

            this.rectTransform = GetComponent<RectTransform>();

            return true;
        }


        /// <summary>
        /// Hides the menu at start unless Init has already supplied a creature.
        /// </summary>
        public void Start()
        {
            if (creature == null)
                Disable();
        }


        /// <summary>
        /// Page and hover state are reset even for a null creature. In that case the ability list
        /// keeps its old contents and ShowPage is not called.
        /// </summary>
        public void Init(Creature creature)
        {
            this.creature = creature;
            this.currentTarget = null;
            this.page = 0;

            if (XDebug.Verify(this.creature != null))
            {
                this.abilityIndexes.Clear();

                // Positions in this array are the ability indexes that the buttons and the card
                // highlight use.
                SCardAbility[] abilities = creature.Abilities.GetAbilities(creature.card.CardData);

                for (int abilityIndex = 0; abilityIndex < abilities.Length; ++abilityIndex)
                {
                    var ability = abilities[abilityIndex];

                    // ignore permanents as they shouldn't be highlighted
                    if (!ability.IsAlive)
                        continue;

                    // Only abilities triggered by Activate can be picked from the menu.
                    if (!ability.IsTriggered(Trigger.Activate))
                        continue;

                    this.abilityIndexes.Add(abilityIndex);
                }

                // ShowPage disables the menu when no ability passed both checks.
                ShowPage();
            }
        }


        /// <summary>
        /// Page 0 starts at position 0 and holds four abilities when paging is needed. Each later
        /// page holds three, so page 1 starts at 4, page 2 at 7 and page 3 at 10.
        /// </summary>
        private int GetAbilityIndexStartForPage()
        {
            if (page == 0)
                return 0;

            return 4 + (page - 1) * 3;
        }


        /// <summary>
        /// Returns the exclusive end position of the page. On page 0 it is the full count when five
        /// or fewer abilities fit, else 4 to leave a slot for the next button. Later pages end at 4
        /// + page * 3, except that a single leftover ability joins the last page instead of needing
        /// one of its own. With 8 abilities, page 1 covers positions 4 to 7 plus the previous
        /// button: five slots.
        /// </summary>
        private int GetAbilityIndexEndForPage()
        {
            if (page == 0)
            {
                if (this.abilityIndexes.Count <= MaxTargets)
                {
                    return Mathf.Min(this.abilityIndexes.Count, MaxTargets);
                }

                return Mathf.Min(this.abilityIndexes.Count, MaxTargets - 1);
            }

            var se = 4 + page * 3;

            // determine if we should go to the end, this handles the case when there's only 1 item left
            if (this.abilityIndexes.Count <= se + 1)
            {
                return this.abilityIndexes.Count;
            }

            return se;
        }


        /// <summary>
        /// A next page exists when this page ends before the last listed ability.
        /// </summary>
        private bool HasNextPage()
        {
            int abilityIndexPageEnd = GetAbilityIndexEndForPage();
            return abilityIndexPageEnd < this.abilityIndexes.Count;
        }


        /// <summary>
        /// True on every page after the first, since only page 0 starts at position 0.
        /// </summary>
        private bool HasPreviousPage()
        {
            int abilityIndexPageStart = GetAbilityIndexStartForPage();
            return abilityIndexPageStart > 0;
        }


        /// <summary>
        /// Has no bounds check. The next-page button that leads here through OnSelection is created
        /// only when HasNextPage holds.
        /// </summary>
        public void ShowNextPage()
        {
            ++this.page;
            ShowPage();
        }


        public void ShowPreviousPage()
        {
            if (XDebug.Verify(this.page > 0))
            {
                --this.page;
                ShowPage();
            }
        }


        /// <summary>
        /// Rebuilds the buttons for the current page. It needs at least one listed ability and at
        /// least five entries of positioning data; otherwise it falls through to Disable.
        /// </summary>
        private void ShowPage()
        {
            GameDatabase.UIData database = GlobalSingleton<GameDatabase>.Instance.uiData;

            if (this.abilityIndexes.Count > 0)
            {
                if (XDebug.Verify(database.ActionMenuPositioningData.Length >= MaxTargets))
                {
                    // Old buttons fade out before the new set is made, so each page starts from an
                    // empty target list.
                    fadeOutAndDestroyTargets();

                    Camera camera = Camera.main;
                    Vector3 localAnchor = this.creature.transform.position;

                    var sideConfig = this.creature.GetSideConfig();
                    if (XDebug.Verify(sideConfig.ActionMenuDragOffsets.IsValidIdx(creature.Lane)))
                    {
                        localAnchor += sideConfig.ActionMenuDragOffsets[this.creature.Lane];
                    }

                    // Viewport coordinates run from 0 to 1. Subtracting 0.5 and scaling by the
                    // rect size gives an offset measured from the centre, so a viewport x of 0.75
                    // on a 1920-wide rect gives 480.
                    Vector3 localAnchorViewport = camera.WorldToViewportPoint(localAnchor);
                    this.rectTransform.anchoredPosition = new Vector2(
                        (localAnchorViewport.x - 0.5f) * this.rectTransform.rect.width,
                        (localAnchorViewport.y - 0.5f) * this.rectTransform.rect.height);

                    // The previous button is created first so it takes the first wedge slot, and
                    // the next button is created last.
                    if (HasPreviousPage())
                    {
                        CreateActionMenuTarget(AbilityIndexPreviousPage, true, PreviousPageIcon);
                    }

                    int abilityIndexStart = GetAbilityIndexStartForPage();
                    int abilityIndexEnd = GetAbilityIndexEndForPage();

                    int abilityIndexPageEnd = abilityIndexEnd - abilityIndexStart;

                    SCardAbility[] abilities = creature.Abilities.GetAbilities(creature.card.CardData);

                    // The layout depends on the number of listed abilities capped at five, not on
                    // the number of buttons on this page.
                    int targets = Mathf.Min(this.abilityIndexes.Count, MaxTargets);
                    CreatureActionMenuTargetPositioningData targetPositioning = database.ActionMenuPositioningData[targets - 1];

                    // Each slot gets an equal share of the wedge, which is centred on 270 degrees,
                    // where Vector3.right is rotated to point down. With a 180-degree wedge and
                    // three targets, each slot is 60 degrees wide, starting at 180, with centres
                    // at 210, 270 and 330.
                    float wedgeStartDegrees = targetPositioning.WedgeDegrees / targets;
                    float wedgeStartAngle = (180.0f + 90.0f) - (targetPositioning.WedgeDegrees / 2.0f);

                    {
                        for (int abilityIndexPageIdx = 0; abilityIndexPageIdx < abilityIndexPageEnd; ++abilityIndexPageIdx)
                        {
                            int abilityIndex = this.abilityIndexes[abilityIndexStart + abilityIndexPageIdx];
                            var ability = abilities[abilityIndex];

                            bool isInteractable = false;
                            // A button is interactable when ForEachPlayerUntilSuccess reports
                            // success for both the activation check and the valid-target check.
                            isInteractable = SceneSingleton<GameController>.Instance.ForEachPlayerUntilSuccess(player =>
                                creature.CanActivateAbility(player, ability, abilityIndex, false) &&
                                creature.HasValidTargets(player, ability, abilityIndex)
                                 );

                            Sprite icon = CardAbilities.GetActionIcon(ability.Data);

                            CreateActionMenuTarget(abilityIndex, isInteractable, icon);
                        }
                    }

                    if (HasNextPage())
                    {
                        var actionMenuTarget = CreateActionMenuTarget(AbilityIndexNextPage, true, PreviousPageIcon);
                        // Flips the previous-page icon horizontally to serve as the next-page
                        // icon.
                        actionMenuTarget.Icon.transform.localScale = new Vector3(actionMenuTarget.Icon.transform.localScale.x * -1.0f, actionMenuTarget.Icon.transform.localScale.y, actionMenuTarget.Icon.transform.localScale.z);
                    }

                    // Holds the highest viewport y reached by the top edge of any button, taken as
                    // the button's screen centre plus half its icon height.
                    float maxViewHeight = 0.0f;

                    for (int idx = 0; idx < this.actionMenuTargets.Count; ++idx)
                    {
                        var actionMenuTarget = actionMenuTargets[idx];

                        Quaternion rot = Quaternion.AngleAxis(wedgeStartAngle + wedgeStartDegrees * (idx + 0.5f), Vector3.forward);
                        float radius = targetPositioning.Radius;
                        // Back-player creatures use a radius scaled by
                        // ActionMenuBackPlayerModifier.
                        if (creature.Controller.IsBackPlayer)
                        {
                            radius *= database.ActionMenuBackPlayerModifier;
                        }

                        actionMenuTarget.transform.localPosition = rot * Vector3.right * radius;

                        Vector3 actionMenuTargetTop = camera.WorldToScreenPoint(actionMenuTarget.transform.position);
                        actionMenuTargetTop.y += actionMenuTarget.Icon.rectTransform.rect.height * 0.5f;
                        Vector3 actionMenuTargetTopViewport = camera.ScreenToViewportPoint(actionMenuTargetTop);

                        maxViewHeight = Mathf.Max(maxViewHeight, actionMenuTargetTopViewport.y);
                    }

                    Vector3 lowestVertexFromCenter = this.creature.GetBottomVertex();
                    Vector3 lowestVertexFromCenterViewport = camera.WorldToViewportPoint(lowestVertexFromCenter);
                    var rectTransform = ShowCardTooltipZone.GetComponent<RectTransform>();

                    if (rectTransform != null)
                    {
                        // The zone's top offset is set halfway between the creature's bottom
                        // vertex and the highest button top, converted from viewport to menu rect
                        // units.
                        float midBodyPointToHighestViewPoint = (lowestVertexFromCenterViewport.y + maxViewHeight) * 0.5f;
                        rectTransform.offsetMax = new Vector2(0.0f, midBodyPointToHighestViewPoint * this.rectTransform.rect.height);
                    }

                    // The menu is activated only after layout is done.
                    gameObject.SetActive(true);

                    if (creature.Controller.Index == SceneSingleton<GameController>.Instance.FrontPlayerIdx)
                    {
                        ShowCardTooltipZone.gameObject.SetActive(true);
                    }

                    // Returning here skips the Disable below, which runs only when nothing could
                    // be laid out.
                    return;
                }
            }

            Disable();
        }


        /// <summary>
        /// Instantiates the prefab under the menu without keeping world position, so the
        /// localPosition set in ShowPage is relative to the menu.
        /// </summary>
        private ActionMenuTarget CreateActionMenuTarget(int abilityIndex, bool interactable, Sprite icon)
        {
            ActionMenuTarget target = Instantiate<ActionMenuTarget>(GlobalSingleton<GameDatabase>.Instance.prefabs.ActionMenuTarget, this.transform, false);
            target.Init(this, this.creature, abilityIndex, interactable, icon);
            this.actionMenuTargets.Add(target);
            return target;
        }


        /// <summary>
        /// Clears the tooltip and highlight only when a creature with a card is set, then removes
        /// all buttons and hides both the menu and the zone. The creature and currentTarget fields
        /// keep their values.
        /// </summary>
        public void Disable()
        {
            if (this.creature != null && this.creature.card != null)
            {
                CardTooltipController.Hide(this.creature);
                // -1 is the no-highlight value, also passed by OnPointerExit.
                this.creature.card.HighlightAbility(-1);
            }

            fadeOutAndDestroyTargets();
            gameObject.SetActive(false);
            ShowCardTooltipZone.gameObject.SetActive(false);
        }


        /// <summary>
        /// This refreshes interactability every frame. Like ShowPage, it checks both
        /// CanActivateAbility and HasValidTargets.
        /// </summary>
        void Update()
        {
            if (this.creature == null)
                return;

            foreach (ActionMenuTarget actionMenuTarget in this.actionMenuTargets)
            {
                // Paging buttons have no ability to check.
                if (actionMenuTarget.AbilityIndex == AbilityIndexPreviousPage ||
                    actionMenuTarget.AbilityIndex == AbilityIndexNextPage)
                {
                    continue;
                }

                // Skips buttons bound to a different creature.
                if (actionMenuTarget.Creature != this.creature)
                    continue;

                if (actionMenuTarget.AbilityIndex >= 0)
                {
                    SCardAbility ability;
                    // When GetAbility fails for the button's index, its state is left unchanged.
                    if (SceneSingleton<GameController>.IsInstantiated && this.creature.GetAbility(actionMenuTarget.AbilityIndex, out ability))
                    {
                        bool isInteractable = false;
                        isInteractable = SceneSingleton<GameController>.Instance.ForEachPlayerUntilSuccess(player =>
                        {
                            if (this.creature.CanActivateAbility(player, ability, actionMenuTarget.AbilityIndex, false) &&
                                this.creature.HasValidTargets(player, ability, actionMenuTarget.AbilityIndex))
                            {
                                return true;
                            }
                            return false;
                        });

                        // Writes only on change, so the Interactable setter runs only when the
                        // state flips.
                        if (isInteractable != actionMenuTarget.Interactable)
                        {
                            actionMenuTarget.Interactable = isInteractable;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Unparents each button before fading it, so deactivating the menu in Disable does not
        /// also deactivate buttons that are still fading. The menu then stops tracking them.
        /// </summary>
        private void fadeOutAndDestroyTargets()
        {
            foreach (ActionMenuTarget actionMenuTarget in this.actionMenuTargets)
            {
                actionMenuTarget.transform.SetParent(null);
                actionMenuTarget.FadeOutAndDestroy();
            }

            this.actionMenuTargets.Clear();
        }


        /// <summary>
        /// currentTarget is set even when the creature or its card is missing; only the tooltip and
        /// highlight depend on them.
        /// </summary>
        public void OnPointerEnter(ActionMenuTarget target)
        {
            if (this.creature != null && this.creature.card != null)
            {
                this.creature.PositionTooltipCard();
                CardTooltipController.Show(this.creature, this.creature.CardTooltipTarget, this.creature.card);
                this.creature.card.HighlightAbility(target.AbilityIndex);
            }

            this.currentTarget = target;
        }


        public void OnPointerExit(ActionMenuTarget target)
        {
            this.currentTarget = null;
            this.creature.card.HighlightAbility(-1);
        }


        public void OnPointerClick()
        {
            OnSelection(false);
        }


        public void OnEndDrag()
        {
            OnSelection(true);
        }


        private void disable()
        {
            ModalStates.Instance.Clear(ModalState.CreatureDragging);
            ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
            Disable();
        }


        /// <summary>
        /// Releasing over nothing closes the menu. Over a paging button the page turns and the menu
        /// stays open, and when the selection ended a drag, modal targeting begins again on the
        /// creature. Over an ability button the menu closes first, and the ability is then
        /// activated through ForEachPlayerUntilSuccess for a player that passes CanActivateAbility.
        /// </summary>
        private void OnSelection(bool beginModalTargetingOnPage)
        {
            if (this.currentTarget == null)
            {
                disable();
                return;
            }

            switch (this.currentTarget.AbilityIndex)
            {
                case AbilityIndexPreviousPage:
                    ShowPreviousPage();
                    if (beginModalTargetingOnPage)
                    {
                        this.creature.BeginModalTargeting();
                        return;
                    }
                    break;

                case AbilityIndexNextPage:
                    ShowNextPage();
                    if (beginModalTargetingOnPage)
                    {
                        this.creature.BeginModalTargeting();
                        return;
                    }
                    break;

                default:
                    // Unlike Disable, this also clears the dragging and action-menu modal states.
                    // It does not clear currentTarget, so the lambda below still reads the
                    // selected button.
                    disable();

                    // The creature is taken from the button, not from the menu's field.
                    Creature creature = this.currentTarget.Creature;

                    SCardAbility ability;
                    if (SceneSingleton<GameController>.IsInstantiated && creature.GetAbility(this.currentTarget.AbilityIndex, out ability))
                    {
                        SceneSingleton<GameController>.Instance.ForEachPlayerUntilSuccess(player =>
                        {
                            if (creature.CanActivateAbility(player, ability, this.currentTarget.AbilityIndex, false))
                            {
                                creature.ActivateAbilityFromUi(player, ability, this.currentTarget.AbilityIndex);
                                return true;
                            }
                            return false;
                        });
                    }
                    break;
            }
        }


        /// <summary>
        /// Estimates how far the buttons reach from the creature, in world units on the creature's
        /// plane, and passes that extent to CardPositioning. The tooltip is shown when
        /// CardPositioning returns true. The extent starts from the mesh collider's bounds size and
        /// is raised per axis to twice the largest centre-to-corner distance, since that distance
        /// covers only one side.
        /// </summary>
        public void OnCardTooltipZoneEnter(PointerEventData eventData)
        {
            if (this.creature != null && this.creature.card != null)
            {
                Vector3 maxCreatureToTargetEdge = Vector3.zero;
                if (XDebug.Verify(creature.meshCollider != null))
                {
                    maxCreatureToTargetEdge = creature.meshCollider.bounds.size;
                }

                Vector3 maxCreatureToTargetEdgeWithPadding = Vector3.zero;
                foreach (ActionMenuTarget actionMenuTarget in this.actionMenuTargets)
                {
                    // right and top corner check
                    var creatureToTargetEdgeWithPadding = getCreatureToTargetEdgeWithPadding(actionMenuTarget, new Vector2(1.0f, -1.0f));
                    maxCreatureToTargetEdgeWithPadding = new Vector3(
                        maxCreatureToTargetEdgeWithPadding.x.Max(creatureToTargetEdgeWithPadding.x),
                        maxCreatureToTargetEdgeWithPadding.y.Max(creatureToTargetEdgeWithPadding.y),
                        maxCreatureToTargetEdgeWithPadding.z.Max(creatureToTargetEdgeWithPadding.z)
                    );

                    // left and top coner check
                    creatureToTargetEdgeWithPadding = getCreatureToTargetEdgeWithPadding(actionMenuTarget, new Vector2(-1.0f, -1.0f));
                    maxCreatureToTargetEdgeWithPadding = new Vector3(
                        maxCreatureToTargetEdgeWithPadding.x.Max(creatureToTargetEdgeWithPadding.x),
                        maxCreatureToTargetEdgeWithPadding.y.Max(creatureToTargetEdgeWithPadding.y),
                        maxCreatureToTargetEdgeWithPadding.z.Max(creatureToTargetEdgeWithPadding.z)
                    );

                }

                maxCreatureToTargetEdge.x = maxCreatureToTargetEdge.x.Max(maxCreatureToTargetEdgeWithPadding.x * 2.0f);
                maxCreatureToTargetEdge.y = maxCreatureToTargetEdge.y.Max(maxCreatureToTargetEdgeWithPadding.y * 2.0f);
                maxCreatureToTargetEdge.z = maxCreatureToTargetEdge.z.Max(maxCreatureToTargetEdgeWithPadding.z * 2.0f);

                bool shouldPositionCards = CardPositioning.PositionCreatureActionMenuCardAndTooltipsNew(creature, maxCreatureToTargetEdge);

                if (shouldPositionCards)
                {
                    CardTooltipController.Show(creature, creature.CardTooltipTarget, this.creature.Card);
                }
            }
        }


        /// <summary>
        /// Shifts the button's screen position toward the corner picked by mult and casts a ray
        /// through that point onto the plane through the creature that faces its forward axis. It
        /// returns the per-axis absolute distance from the creature's position to the hit, or zero
        /// when the ray misses the plane.
        /// </summary>
        private Vector3 getCreatureToTargetEdgeWithPadding(ActionMenuTarget actionMenuTarget, Vector2 mult)
        {
            Camera camera = Camera.main;
            var actionMenuTargetPosition = camera.WorldToScreenPoint(actionMenuTarget.transform.position);

            // Both sizes use the x lossy scale. With a rect width of 80 and a scale of 0.01, the
            // width becomes 0.8, is doubled to 1.6, and gives an x offset of 1.6 * 0.5 * 100 = 80
            // screen units.
            float width = actionMenuTarget.Background.rectTransform.rect.width * actionMenuTarget.Background.transform.lossyScale.x;
            float height = actionMenuTarget.Background.rectTransform.rect.height * actionMenuTarget.Background.transform.lossyScale.x;

            width *= 2.0f;

            actionMenuTargetPosition.x += width * 0.5f * mult.x * 100.0f;
            actionMenuTargetPosition.y += height * 0.5f * mult.y * 100.0f;

            Ray ray = camera.ScreenPointToRay(actionMenuTargetPosition);
            Plane plane = new Plane(this.creature.transform.rotation * Vector3.forward, this.creature.transform.position);

            float rayDistance;
            if (plane.Raycast(ray, out rayDistance))
            {
                Vector3 pointFromCardPlane = ray.GetPoint(rayDistance);
                float distX = (this.creature.transform.position.x - pointFromCardPlane.x).Abs();
                float distY = (this.creature.transform.position.y - pointFromCardPlane.y).Abs();
                float distZ = (this.creature.transform.position.z - pointFromCardPlane.z).Abs();
                return new Vector3(distX, distY, distZ);
            }

            return Vector3.zero;
        }


        /// <summary>
        /// Clears the modal states without calling Disable.
        /// </summary>
        public void OnCardTooltipZoneClick(PointerEventData eventData)
        {
            ModalStates.Instance.Clear(ModalState.CreatureDragging);
            ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
        }


        /// <summary>
        /// The tooltip is hidden only when this frame's pointer raycast results no longer contain
        /// the zone. The card's TooltipPosition is reset along with it.
        /// </summary>
        public void OnCardTooltipZoneExit(PointerEventData eventData)
        {
            if (this.creature != null && this.creature.card != null)
            {
                if (!FramePointerData.Current.GetRaycastResults().ContainsGameObject(ShowCardTooltipZone.gameObject))
                {
                    this.creature.card.TooltipPosition = null;
                    CardTooltipController.Hide(creature);
                }
            }
        }
    }
}
