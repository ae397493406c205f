/*
 * Turns a SpriteRenderer with a Collider into a clickable button driven by EventSystem pointer
 * events. Awake caches the renderer, the collider and the first direct child with a SpriteRenderer
 * as Glow. Interactable switches the collider and the glow object together. Update pulses the glow
 * alpha over time, and pointer events restart or freeze that pulse.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof(Collider))]
    public class ButtonSprite : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, IPointerClickHandler
    {
        public UnityEvent OnClickEvent;

        public Collider Collider { get; set; }
        public SpriteRenderer SpriteRenderer { get; set; }
        public SpriteRenderer Glow { get; set; }
        /// <summary>
        /// Start time of the glow pulse; -1 holds the glow at full strength while pressed.
        /// </summary>
        private float animTime;

        private void Awake()
        {
            SpriteRenderer = GetComponent<SpriteRenderer>();
            Collider = GetComponent<Collider>();

            // Only direct children are searched, and the first SpriteRenderer found becomes Glow.
            foreach (Transform child in transform)
            {
                SpriteRenderer spriteRenderer = child.GetComponent<SpriteRenderer>();
                if (spriteRenderer != null)
                {
                    Glow = spriteRenderer;
                    return;
                }
            }
        }

        public Sprite Sprite
        {
            get { return SpriteRenderer.sprite; }
            set { SpriteRenderer.sprite = value; }
        }

        public bool Interactable
        {
            get { return Collider.enabled; }
            set
            {
                Collider.enabled = value;
                if (Glow)
                {
                    Glow.gameObject.SetActive(value);
                    // Restarting the clock makes a shown glow begin its pulse from the midpoint.
                    animTime = Time.time;
                }
            }
        }

        public void Update()
        {
            if (Glow != null && Glow.gameObject.activeSelf)
            {
                const float speed = 4;
                const float max = 0.5f;
                const float min = 0.25f;

                const float dif = max - min;
                // sin * 0.25 + 0.25 swings alpha between 0 and 0.5 with a period of about 1.57 s;
                // animTime at -1 gives a steady 0.5.
                float glow = animTime < 0 ? max : (Mathf.Sin((Time.time - animTime) * speed) * dif) + min;

                Glow.color = new Color(Glow.color.r, Glow.color.g, Glow.color.b, glow);
            }
        }

        public void OnPointerEnter(PointerEventData data)
        {
            if (Glow)
            {
                animTime = Time.time;
            }
        }

        public void OnPointerExit(PointerEventData data)
        {
            if (Glow)
            {
                animTime = Time.time;
            }
        }

        public void OnPointerDown(PointerEventData data)
        {
            if (Glow)
            {
                // Holds the glow at maximum until the next enter, exit or Interactable change.
                animTime = -1;
            }
        }

        public void OnPointerUp(PointerEventData data)
        {
        }

        public void OnPointerClick(PointerEventData data)
        {
            if (OnClickEvent != null)
            {
                OnClickEvent.Invoke();
            }
        }
    }
}
