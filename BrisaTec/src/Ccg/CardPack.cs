/*
 * Drives a card pack in the UI. Each Unity pointer and drag callback is re-raised as a C# event
 * carrying PointerEventArgs of the matching type, so other code can react without implementing the
 * handler interfaces. Initialize chooses art from the item type GUID, instantiates it under
 * ArtParent and links its CardPackArt back to this pack. Animation requests set the same bool or
 * trigger on the pack Animator and on the art's Animator. OnAnimateShown and OnAnimateHidden raise
 * their events and clear the Show or Hide flag set by AnimateShow or AnimateHide, so each flag
 * lasts only until its completion call.
 */
using System;
using BrisaTec.Util;
using BrisaTec.Ccg;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class CardPack : MonoBehaviour,
        IPointerDownHandler,
        IPointerUpHandler,
        IPointerClickHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        public Animator Animator;
        public TextTooltip Tooltip;
        public Transform ArtParent;
        public GameObject Art;
        public GUID ItemTypeGuid;
        public Transform CardSpawnTarget;
        public bool Opened;
        public bool MovedToSocket { get; set; }
        public event EventHandler<PointerEventArgs> OnPointerDownEvent;
        public event EventHandler<PointerEventArgs> OnPointerUpEvent;
        public event EventHandler<PointerEventArgs> OnBeginDragEvent;
        public event EventHandler<PointerEventArgs> OnDragEvent;
        public event EventHandler<PointerEventArgs> OnEndDragEvent;
        public event EventHandler<PointerEventArgs> OnPointerClickEvent;
        public event EventHandler<PointerEventArgs> OnPointerEnterEvent;
        public event EventHandler<PointerEventArgs> OnPointerExitEvent;
        public event EventHandler OnOpenedEvent;
        public event EventHandler AnimatedShown;
        public event EventHandler AnimatedHidden;
        
        /// <summary>
        /// Only CoreBoosterPack maps to a name, "Core"; any other GUID gives null, and Initialize
        /// then loads no art.
        /// </summary>
        public string ItemTypeName {
            get {
                string name = null;

                if(ItemTypeGuid == Item.CoreBoosterPack)
                    name = "Core";

                return name;
            }
        }

        /// <summary>
        /// Found in the art's children; it stays null when there is no art, and then only the pack
        /// Animator is driven.
        /// </summary>
        Animator artAnimator;


        /// <summary>
        /// Art is instantiated only when the type has a name and no Art is assigned yet, so an Art
        /// already set is kept and only its Animator is looked up. For Core the prefab path is
        /// "CardPacks/Core", parented without keeping world position.
        /// </summary>
        public void Initialize(GUID itemTypeGuid)
        {
            ItemTypeGuid = itemTypeGuid;
			var name = ItemTypeName;
            if (name != null && Art == null)
            {
				GameObject artPrefab = AssetBundleLoader.Instance.Load<GameObject>("CardPacks/" + name);
                Art = Instantiate(artPrefab, ArtParent, false);
                Art.name = "Art";
                var cardPackArt = Art.GetComponentInChildren<CardPackArt>();
                if (XDebug.Verify(cardPackArt != null))
                    cardPackArt.CardPack = this;
            }
			if(Art != null)
            {
                artAnimator = Art.gameObject.GetComponentInChildren<Animator>();
            }
        }

        /// <summary>
        /// Drops subscribers of the drag, click, enter, exit and opened events when the pack is
        /// destroyed.
        /// </summary>
        void OnDestroy()
        {
            OnBeginDragEvent = null;
            OnDragEvent = null;
            OnEndDragEvent = null;
            OnPointerClickEvent = null;
            OnPointerEnterEvent = null;
            OnPointerExitEvent = null;
            OnOpenedEvent = null;
        }

        /// <summary>
        /// Hashed once and reused. AnimateShow also passes the Show hash to Animator.Play, so the
        /// controllers need a state with that name as well as a parameter.
        /// </summary>
        static int animatorParamDragging = Animator.StringToHash("Dragging");
        static int animatorParamThreatenOpen = Animator.StringToHash("ThreatenOpen");
        static int animatorParamOpen = Animator.StringToHash("Open");
        static int animatorParamHide = Animator.StringToHash("Hide");
        static int animatorParamShow = Animator.StringToHash("Show");

        public void ThreatenOpen(bool threaten)
        {
            SetAnimatorParam(animatorParamThreatenOpen, threaten);
        }

        public void AnimateOpen()
        {
            SetAnimatorTrigger(animatorParamOpen);
        }

        public void OnOpened()
        {
            OnOpenedEvent?.Invoke(this, EventArgs.Empty);
        }

        public void AnimateShow()
        {
            // Sets the Show flag and also jumps both animators straight to the Show state, instead
            // of waiting for a transition.
            SetAnimatorParam(animatorParamShow, true);
            if (Animator != null)
            {
                Animator.Play(animatorParamShow);
            }
            if (artAnimator != null)
            {
                artAnimator.Play(animatorParamShow);
            }
        }

        public void OnAnimateShown()
        {
            // Subscribers are notified before the Show flag is cleared.
            AnimatedShown?.Invoke(this, EventArgs.Empty);
            SetAnimatorParam(animatorParamShow, false);
        }

        public void AnimateHide()
        {
            SetAnimatorParam(animatorParamHide, true);
        }

        public void OnAnimateHidden()
        {
            // Subscribers are notified before the Hide flag is cleared.
            AnimatedHidden?.Invoke(this, EventArgs.Empty);
            SetAnimatorParam(animatorParamHide, false);
        }

        public void AnimateDragging(bool dragging)
        {
            SetAnimatorParam(animatorParamDragging, dragging);
        }

        /// <summary>
        /// Requires Animator to be assigned; the art animator is optional and skipped when null.
        /// </summary>
        void SetAnimatorParam(int param, bool value)
        {
            Animator.SetBool(param, value);
            if (artAnimator != null)
            {
                artAnimator.SetBool(param, value);
            }
        }

        void SetAnimatorTrigger(int param)
        {
            Animator.SetTrigger(param);
            if (artAnimator != null)
            {
                artAnimator.SetTrigger(param);
            }
        }

        /// <summary>
        /// Each handler wraps the Unity event data with its event type; with no subscribers the
        /// callback does nothing.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            OnPointerDownEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Down, eventData));
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            OnPointerUpEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Up, eventData));
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            OnBeginDragEvent?.Invoke(this, new PointerEventArgs(PointerEventType.BeginDrag, eventData));
        }

        public void OnDrag(PointerEventData eventData)
        {
            OnDragEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Drag, eventData));
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            OnEndDragEvent?.Invoke(this, new PointerEventArgs(PointerEventType.EndDrag, eventData));
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            OnPointerClickEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Click, eventData));
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            OnPointerEnterEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Enter, eventData));
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            OnPointerExitEvent?.Invoke(this, new PointerEventArgs(PointerEventType.Exit, eventData));
        }
    }
}
