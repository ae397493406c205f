/*
 * One scene slot that holds a player modifier and stands in the game as an entity and action
 * target, though it never has a card, lane or abilities of its own. Initialize must run first: it
 * overwrites the id and player index, registers the slot with GameController, places the tooltip
 * target and binds the targetable component. SetPlayerModifier moves a modifier and its chain of
 * sub-modifiers under the slot's transform. Show and Hide drive the animator "Show" bool, while
 * OnShown and OnHidden act only if the matching state is still current. Pointer and drag events
 * are forwarded to the held modifier, if there is one.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class PlayerModifierSlot : Entity, IEntity, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
  {
    // Inspector properties

    [SerializeField]
    private IID iid;

    /// <summary>
    /// Serialized default only; Initialize replaces it with the index it is given.
    /// </summary>
    [SerializeField]
    private int playerIndex = 0;

    /// <summary>
    /// Read through SlotIndex and copied into the held modifier's Index by SetPlayerModifier.
    /// </summary>
    public int slotIndex = 0;

    public Transform TooltipTarget;

    public Animator Animator;

    public GameObject Art;

    public HighlightSelector HighlightSelector;

    public TargetableObject TargetableObject;

    // Members

    private Coroutine showCoroutine;

    /// <summary>
    /// True once the first, delayed show has been started. Hide clears it again only if that
    /// delayed show never got to reveal the art.
    /// </summary>
    private bool initialized = false;

    /// <summary>
    /// The visibility last asked for. It stops Show and Hide from repeating themselves, and lets
    /// OnShown and OnHidden ignore callbacks that arrive after the state has changed.
    /// </summary>
    private bool show = false;

    private PlayerModifier playerModifier;

    /// <summary>
    /// Optional component on the tooltip target. When it is absent, the tooltip sits exactly on the
    /// slot.
    /// </summary>
    private VectorOffset tooltipOffset;

    // Properties

    public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.PlayerModifierSlot; } }

    /// <summary>
    /// The card-related members always describe an empty slot: no card, no card data and an invalid
    /// GUID.
    /// </summary>
    public BaseCard Card { get { return null; } }

    public CardData CardData { get { return null; } }

    public GUID CardGuid { get { return GUID.Invalid; } }

    public string Desc { get { return string.Format("Player[{0}].ModifierSlot[{1}]", PlayerIdx, SlotIndex); } }

    public bool HasCard { get { return false; } }

    public override IEntity IEntity { get { return this; } }

    public int Lane { get { return -1; } }

    /// <summary>
    /// A new, empty SAbilities is built on every read.
    /// </summary>
    public SAbilities Abilities { get { return new SAbilities(); } }

    public int PlayerIdx { get { return playerIndex; } }

    public Transform Transform { get { return this.transform; } }

    public IID Iid { get { return iid; } }

    public ActionTarget BuildActionTarget()
    {
      return ActionTarget.BuildPlayerModifierSlot(this);
    }

    public MonoBehaviour ToMonoBehaviour() { return this; }

    // PlayerModifierSlot

    /// <summary>
    /// The index of this slot within the owning player.
    /// </summary>
    public int SlotIndex { get { return slotIndex; } }

    public PlayerModifier PlayerModifier { get { return playerModifier; } }

    /// <summary>
    /// The parameter hash is computed once and shared by all slots.
    /// </summary>
    private static int animatorParamShow = Animator.StringToHash("Show");

    public void Initialize(IID iid, int playerIndex)
    {
      this.iid = iid;
      this.playerIndex = playerIndex;
      GameController.AddEntity(this);

      if (XDebug.Verify(TooltipTarget != null))
      {
        tooltipOffset = TooltipTarget.GetComponent<VectorOffset>();
        UpdateTooltipTargetPositionAndRotation();
      }

      if (XDebug.Verify(TargetableObject != null))
      {
        // Awake is called directly so the component's own setup has run before Init binds it to
        // this slot.
        TargetableObject.Awake();
        TargetableObject.Init(this);
      }
    }

    /// <summary>
    /// Updates the position and rotation of the card preview tooltip target.
    /// </summary>
    public void UpdateTooltipTargetPositionAndRotation()
    {
      if (XDebug.Verify(TooltipTarget != null))
      {
        // The offset is added in world space and is not rotated with the slot. For example, a slot
        // at (1,0,2) with offset (0,0.5,0) puts the target at (1,0.5,2).
        TooltipTarget.position = transform.position + (tooltipOffset != null ? tooltipOffset.Offset : Vector3.zero);
        TooltipTarget.rotation = transform.rotation;
      }
    }

    /// <summary>
    /// Gets the position and rotation of the card preview tooltip target.
    /// </summary>
    public void GetTooltipTargetPositionAndRotation(out Vector3 pos, out Quaternion rot)
    {
      if (XDebug.Verify(TooltipTarget != null))
      {
        // The position is recomputed before it is read, so callers get values that match the
        // slot's current transform. Without a tooltip target, the slot's own transform is used.
        UpdateTooltipTargetPositionAndRotation();
        pos = TooltipTarget.position;
        rot = TooltipTarget.rotation;
      }
      else
      {
        pos = transform.position;
        rot = transform.rotation;
      }
    }

    public void SetPlayerModifier(PlayerModifier playerModifier)
    {
      // Setting the same modifier again does nothing. Passing null only drops the reference; the
      // old modifier keeps its parent and its Slot.
      if(this.playerModifier != playerModifier)
      {
        this.playerModifier = playerModifier;
        if(this.playerModifier != null)
        {
          playerModifier.Index = SlotIndex;
          playerModifier.transform.SetParent(this.transform);
          playerModifier.transform.localPosition = Vector3.zero;
          playerModifier.transform.localScale = Vector3.one;
          playerModifier.Slot = this;

          // The main modifier becomes the first child, and each sub-modifier is moved to the end.
          // For a chain A→B→C, the order is A, then any other children, then B, then C.
          playerModifier.transform.SetAsFirstSibling();
          PlayerModifier subPlayerModifier = playerModifier.SubEntity as PlayerModifier;
          // The chain is followed through SubEntity and stops at the first value that is not a
          // PlayerModifier.
          while(subPlayerModifier != null)
          {
            subPlayerModifier.Slot = this;
            subPlayerModifier.transform.SetParent(this.transform);
            subPlayerModifier.transform.localPosition = Vector3.zero;
            subPlayerModifier.transform.localScale = Vector3.one;
            subPlayerModifier.transform.SetAsLastSibling();
            subPlayerModifier = subPlayerModifier.SubEntity as PlayerModifier;
          }
          
        }
      }
    }

    public void Show()
    {
      if (!show)
      {
        show = true;
        SetActive(true);

        // The first show, or the first show after a Hide that came before the art appeared,
        // activates the slot with its art hidden and reveals it one physics step later. Any later
        // show plays the animation at once.
        if (!initialized)
        {
          // The handle is kept so that Hide can stop the delayed reveal.
          this.SafeStartSingleCoroutine(ref showCoroutine, showDelayed());

          initialized = true;

          Art.SetActive(false);
        }
        else
        {
          this.doShow();
        }
      }
    }

    private IEnumerator showDelayed()
    {
      yield return TempObject.WaitForFixedUpdate;
      Art.SetActive(true);
      doShow();
    }

    private void doShow()
    {
      Animator.enabled = true;
      Animator.SetBool(animatorParamShow, true);
    }

    public void OnShown()
    {
      if (show)
      {
        Animator.enabled = false;
      }
    }

    public void Hide()
    {
      if (show)
      {
        show = false;
        this.SafeStopCoroutine(ref showCoroutine);
        // If the art is still inactive, the reveal coroutine was stopped before it ran. Clearing
        // the flag sends the next Show through the delayed path again.
        if (!Art.activeSelf)
        {
          initialized = false;
        }
        // The animator is turned back on because OnShown may have disabled it.
        Animator.enabled = true;
        Animator.SetBool(animatorParamShow, false);
      }
    }

    public void OnHidden()
    {
      if (!show)
      {
        // The slot is deactivated only if Show was not called again after the hide began.
        SetActive(false);
      }
    }

    public void SetActive(bool active)
    {
      gameObject.SetActive(active);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      if (this.PlayerModifier != null)
      {
        this.PlayerModifier.OnPointerEnter(eventData);
      }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      // Exit events are ignored when the game is not valid.
      if(!GameController.IsGameValid)
      {
        return;
      }
      if (this.PlayerModifier != null)
      {
        this.PlayerModifier.OnPointerExit(eventData);
      }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
      if (this.PlayerModifier != null)
      {
        this.PlayerModifier.OnPointerDown(eventData);
      }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      if (PlayerModifier != null)
      {
        PlayerModifier.OnPointerClick(eventData);
      }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
      if(PlayerModifier != null) {
        this.PlayerModifier.OnBeginDrag(eventData);
      }else{
        // With no modifier, clearing pointerDrag cancels the drag in the EventSystem, so this slot
        // gets no OnDrag or OnEndDrag for it.
        eventData.pointerDrag = null;
      }

            
    }
    public void OnDrag(PointerEventData eventData)
    {
            
      if (PlayerModifier != null) {
        this.PlayerModifier.OnDrag(eventData);
      }
            
    }
    public void OnEndDrag(PointerEventData eventData)
    {
            
      if (PlayerModifier != null) {
        this.PlayerModifier.OnEndDrag(eventData);
      }
            
    }

    public override string ToString()
    {
      return string.Format("Player[{0}].ModifierSlot[{1}]", PlayerIdx, SlotIndex);
    }
  }
}
