/*
 * One icon button in a creature's action menu, tied to a creature and an ability index. Pointer
 * events and the Visible and Interactable flags feed updateAnimator. It clears all five triggers
 * and sets one for the current state. Entering an interactable target while a creature is modal in
 * the action menu, or being dragged, places a child StickyTarget on the battle mat under the icon
 * and gives it to that creature as its action target; leaving clears it. Enter, exit and click
 * reach the owning menu only after Init.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg;

public class ActionMenuTarget : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    private static readonly int AnimatorParamHidden = Animator.StringToHash("Hidden");

    private static readonly int AnimatorParamNormal = Animator.StringToHash("Normal");

    private static readonly int AnimatorParamHover = Animator.StringToHash("Hover");

    private static readonly int AnimatorParamPressed = Animator.StringToHash("Pressed");

    private static readonly int AnimatorParamDisabled = Animator.StringToHash("Disabled");

    private int frameCreated = int.MaxValue;

    public Image Icon;

    public Image Background;

    public Animator Animator;

    public RectTransform RectTransform;

    private GameObject StickyTarget;

    private bool initialized;

    private Coroutine updateAnimatorDelayedCoroutine;

    private bool pointerInside;

    private bool interactable;

    private bool visible;

    public CreatureActionMenu ActionMenu { get; private set; }

    public Creature Creature { get; private set; }

    public int AbilityIndex { get; private set; }

    /// <summary>
    /// Each of these setters refreshes the animator only when the value actually changes.
    /// </summary>
    private bool PointerInside
    {
        get
        {
            return pointerInside;
        }
        set
        {
            if (pointerInside != value)
            {
                pointerInside = value;
                updateAnimator();
            }
        }
    }

    public bool Interactable
    {
        get
        {
            return interactable;
        }
        set
        {
            if (interactable != value)
            {
                interactable = value;
                updateAnimator();
            }
        }
    }

    public bool Visible
    {
        get
        {
            return visible;
        }
        set
        {
            if (visible != value)
            {
                visible = value;
                updateAnimator();
            }
        }
    }

    /// <summary>
    /// Flags are set through the properties, so the animator updates if the object is enabled.
    /// Visible starts false, so setting it here always triggers a refresh.
    /// </summary>
    public void Init(CreatureActionMenu actionMenu, Creature creature, int abilityIndex, bool interactable, Sprite icon)
    {
        ActionMenu = actionMenu;
        Creature = creature;
        AbilityIndex = abilityIndex;
        Interactable = interactable;
        Visible = true;
        Icon.sprite = icon;
        RectTransform = GetComponent<RectTransform>();
        initialized = true;
    }

    public void FadeOutAndDestroy()
    {
        Visible = false;
        UnityEngine.Object.Destroy(base.gameObject);
    }

    private void Start()
    {
        frameCreated = Time.frameCount;
    }

    private void OnEnable()
    {
        updateAnimator();
    }

    /// <summary>
    /// All triggers are reset first so a stale one cannot fire later. Priority runs Hidden, then
    /// Disabled, then Pressed, then Hover, then Normal. Pressed needs the left button held while
    /// the creature is not dragging.
    /// </summary>
    private void updateAnimator()
    {
        if (!base.isActiveAndEnabled)
        {
            return;
        }
        Animator.ResetTrigger(AnimatorParamHidden);
        Animator.ResetTrigger(AnimatorParamHover);
        Animator.ResetTrigger(AnimatorParamNormal);
        Animator.ResetTrigger(AnimatorParamPressed);
        Animator.ResetTrigger(AnimatorParamDisabled);
        if (Visible)
        {
            if (Interactable)
            {
                if (PointerInside)
                {
                    if (Input.GetMouseButton(0) && !Creature.Dragging)
                    {
                        Animator.SetTrigger(AnimatorParamPressed);
                    }
                    else
                    {
                        Animator.SetTrigger(AnimatorParamHover);
                    }
                }
                else
                {
                    Animator.SetTrigger(AnimatorParamNormal);
                }
            }
            else
            {
                Animator.SetTrigger(AnimatorParamDisabled);
            }
        }
        else
        {
            Animator.SetTrigger(AnimatorParamHidden);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        PointerInside = true;
        if (initialized)
        {
            if (Interactable)
            {
                Creature modalOrDraggingCreature = GetModalOrDraggingCreature();
                if (modalOrDraggingCreature != null)
                {
                    if (StickyTarget == null)
                    {
                        StickyTarget = new GameObject("StickyTarget");
                        StickyTarget.transform.SetParent(base.transform);
                    }
                    // A horizontal plane 0.06 units above the battle mat, cut by the ray from the
                    // main camera through the icon. If the raycast misses, the sticky target keeps
                    // its previous position.
                    Plane plane = new Plane(Vector3.up, SceneSingleton<GameController>.Instance.BattleMat.transform.position + Vector3.up * 0.06f);
                    Vector3 position = Camera.main.transform.position;
                    Vector3 direction = Icon.transform.position - position;
                    Ray ray = new Ray(position, direction);
                    if (plane.Raycast(ray, out var enter))
                    {
                        StickyTarget.transform.position = ray.GetPoint(enter);
                    }
                    modalOrDraggingCreature.SetActionTarget(StickyTarget);
                }
            }
            ActionMenu.OnPointerEnter(this);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // While the game is invalid the exit is ignored and PointerInside stays true.
        if (!GameController.IsGameValid)
        {
            return;
        }
        PointerInside = false;
        if (initialized)
        {
            ActionMenu.OnPointerExit(this);
            if (Interactable)
            {
                Creature modalOrDraggingCreature = GetModalOrDraggingCreature();
                if (modalOrDraggingCreature != null)
                {
                    modalOrDraggingCreature.SetActionTarget(null);
                }
            }
            updateAnimator();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (initialized && Interactable && eventData.button == PointerEventData.InputButton.Left)
        {
            ActionMenu.OnPointerClick();
        }
    }

    /// <summary>
    /// A creature in the action menu modal state takes precedence over one being dragged.
    /// </summary>
    public static Creature GetModalOrDraggingCreature()
    {
        Creature creature = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
        if (creature == null)
        {
            creature = SceneSingleton<GameController>.Instance.GetDraggingCreature();
        }
        return creature;
    }

    public override string ToString()
    {
        return $"ActionMenuTarget({this.Creature}[{AbilityIndex}])";
    }

    /// <summary>
    /// Down and up re-evaluate the state so Pressed follows the mouse button.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        updateAnimator();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        updateAnimator();
    }
}
