/*
 * Shows an on/off toggle as sprites on an Image, choosing among base, hover and press sprites from
 * the toggle state, whether the left button is down and whether the pointer is inside. Pointer
 * handlers set the two pointer flags and redraw, and a left click flips the state, which redraws
 * and raises OnToggled.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class SpriteToggle : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public Image TargetGraphic;
        [Tooltip("The sprite to display when toggled on.")]
        public Sprite SpriteOn;
        [Tooltip("The sprite to display when toggled off.")]
        public Sprite SpriteOff;
        [Tooltip("The highlight to display when moused over when on.")]
        public Sprite HighlightOn;
        [Tooltip("The highlight to display when moused over when off.")]
        public Sprite HighlightOff;
        [Tooltip("The highlight to display when toggled on and pressed.")]
        public Sprite PressOn;
        [Tooltip("The highlight to display when toggled off and pressed.")]
        public Sprite PressOff;
        /// <summary>
        /// Serialized so the starting state can be set in the inspector; Start draws it without
        /// raising OnToggled.
        /// </summary>
        [SerializeField]
        private bool isOn = false;
        [Tooltip("Raised when toggled.")]
        public SpriteToggleEvent OnToggled;

        /// <summary>
        /// Setting the same value does nothing, so OnToggled fires only on a real change, after the
        /// sprite is redrawn.
        /// </summary>
        public bool IsOn
        {
            get
            {
                return isOn;
            }
            set
            {
                if (isOn != value)
                {
                    isOn = value;
                    UpdateSprite();
                    RaiseOnToggledEvent();
                }
            }
        }

        public void Toggle()
        {
            IsOn = !isOn;
        }

        private void Start()
        {
            UpdateSprite();
        }

        /// <summary>
        /// Press sprites take priority while the left button is down; otherwise hover or base
        /// sprites apply.
        /// </summary>
        private void UpdateSprite()
        {
            if (pointerDown)
            {
                UpdateSpritePointerDown();
            }
            else
            {
                UpdateSpritePointerUp();
            }
        }

        /// <summary>
        /// Hover sprites fall back to the base sprite when unassigned.
        /// </summary>
        private void UpdateSpritePointerInside()
        {
            if (isOn)
            {
                TargetGraphic.sprite = HighlightOn ?? SpriteOn;
            }
            else
            {
                TargetGraphic.sprite = HighlightOff ?? SpriteOff;
            }
        }

        private void UpdateSpritePointerOutside()
        {
            if (isOn)
            {
                TargetGraphic.sprite = SpriteOn;
            }
            else
            {
                TargetGraphic.sprite = SpriteOff;
            }
        }

        /// <summary>
        /// Without a press sprite, the pressed look falls back to hover when the pointer is inside,
        /// otherwise the base sprite.
        /// </summary>
        private void UpdateSpritePointerDown()
        {
            if (isOn)
            {
                if (PressOn != null)
                {
                    TargetGraphic.sprite = PressOn;
                }
                else
                {
                    if (pointerInside)
                    {
                        TargetGraphic.sprite = HighlightOn ?? SpriteOn;
                    }
                    else
                    {
                        TargetGraphic.sprite = SpriteOn;
                    }
                }
            }
            else
            {
                if (PressOff != null)
                {
                    TargetGraphic.sprite = PressOff;
                }
                else
                {
                    if (pointerInside)
                    {
                        TargetGraphic.sprite = HighlightOff ?? SpriteOff;
                    }
                    else
                    {
                        TargetGraphic.sprite = SpriteOff;
                    }
                }
            }
        }

        private void UpdateSpritePointerUp()
        {
            if (pointerInside)
            {
                UpdateSpritePointerInside();
            }
            else
            {
                UpdateSpritePointerOutside();
            }
        }

        /// <summary>
        /// Pointer state tracked by the handlers below; it selects which sprite set UpdateSprite
        /// uses.
        /// </summary>
        private bool pointerInside = false;
        private bool pointerDown = false;

        /// <summary>
        /// Enter and exit draw hover or base directly even while the button is held, so press
        /// sprites return only on the next press.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            UpdateSpritePointerInside();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            UpdateSpritePointerOutside();
        }

        /// <summary>
        /// Only the left button changes the pressed state; other buttons are ignored.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                pointerDown = true;
                UpdateSpritePointerDown();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                pointerDown = false;
                UpdateSpritePointerUp();
            }
        }

        /// <summary>
        /// The EventSystem sends pointer up before click, so pointerDown is already false and the
        /// new state shows its hover or base sprite.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Toggle();
                UpdateSprite();
            }
        }

        private void RaiseOnToggledEvent()
        {
            if (OnToggled != null)
            {
                OnToggled.Invoke(isOn);
            }
        }

        [Serializable]
        public class SpriteToggleEvent : UnityEvent<bool>
        {
        }
    }
}
