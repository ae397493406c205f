/*
 * Lays out a CardWheel's cards along a horizontal scroll view. Cards in the visible middle stay
 * flat, and those past either edge bend back in depth like a wheel. Every scroll change, and every
 * Rearrange call, animates each card to the slot computed by GetCardPosition. That method turns
 * the scroll position into an offset and maps overflow past the edges onto a quarter circle. Cards
 * bent the full quarter turn are reported invisible, so their faces are disabled when the
 * animation ends.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    public class CardWheelScroll : ScrollRect
    {
        public CardWheel CardWheel;

        /// <summary>
        /// The forwarding properties below fall back to fixed defaults when no CardWheel is set, so
        /// the layout math never reads a null wheel.
        /// </summary>
        public float Interval
        {
            get
            {
                CardWheel cw = this.CardWheel;
                return (cw != null ? cw.Interval : 100f);
            }
        }

        public Vector3 CardScale
        {
            get
            {
                CardWheel cw = this.CardWheel;
                return (cw != null ? cw.CardScale : Vector3.one);
            }
        }

        public float Side
        {
            get
            {
                CardWheel cw = this.CardWheel;
                return (cw != null ? cw.Side : 1f);
            }
        }

        public float RMult
        {
            get
            {
                CardWheel cw = this.CardWheel;
                return (cw != null ? cw.RMult : 1f);
            }
        }

        public float XSplay
        {
            get
            {
                CardWheel cw = this.CardWheel;
                return (cw != null ? cw.XSplay : 1f);
            }
        }

        public float ZSplay
        {
            get
            {
                CardWheel cw = this.CardWheel;
                return (cw != null ? cw.ZSplay : 1f);
            }
        }

        public List<Card> Cards
        {
            get
            {
                if (!XDebug.Verify(this.CardWheel != null && this.CardWheel.cards != null))
                {
                    return null;
                }

                return this.CardWheel.cards;
            }
        }

        public int Count
        {
            get
            {
                if (!XDebug.Verify(this.CardWheel != null && this.CardWheel.cards != null))
                {
                    return 0;
                }

                return this.CardWheel.cards.Count;
            }
        }

        internal void Init(CardWheel cardWheel)
        {
            this.CardWheel = cardWheel;
            // Hooking onValueChanged makes every scroll movement reposition all cards; each call
            // to Init adds another listener.
            this.onValueChanged.AddListener(onScroll);
        }

        public void SetSize()
        {
            if (XDebug.Verify(this.content != null) && this.CardWheel != null)
            {
                float w = (this.viewport != null ? this.viewport.rect.width : 0f);
                // Content width is one Interval per card. Once that exceeds the viewport, half a
                // viewport is added as slack: 10 cards at 100 with a 600-wide viewport gives 1300.
                float s = Count * Interval;
                if (s > w)
                {
                    s += w * 0.5f;
                }
                this.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s);
            }
        }

        void onScroll(Vector2 scrollDelta)
        {
            onScroll(scrollDelta, false);
        }

        internal void RepositionCard(Card card, int index, float animationTime, bool isInitialAnimation, System.Action action)
        {
            Vector3 pos;
            Quaternion rot;
            Vector3 sca;
            bool visible = GetCardPosition(index, out pos, out rot, out sca);

            card.SetActive(true, true);
            if (isInitialAnimation)
            {
                card.BeginAnimating();
            }
            // Only position and rotation are animated. Face visibility is applied in the
            // completion callback, so a card turns its face off only after it reaches its hidden
            // slot.
            AnimPath.Animate(card.gameObject, pos, rot, animationTime, delegate ()
            {
                card.IsFaceDisabled = !visible;
                card.UpdateFaceActive();
                if (action != null) action();
            });

            return;
        }

        public void Rearrange()
        {
            if (this.CardWheel != null && this.CardWheel.cards != null)
            {
                onScroll(Vector2.zero, false);
            }
        }

        protected void onScroll(Vector2 scrollDelta, bool immediate)
        {
            if (!XDebug.Verify(this.CardWheel != null && this.CardWheel.cards != null))
            {
                return;
            }

            // Once the wheel is active, cards move with RearrangeTime; before that, AnimateInTime
            // is used.
            float duration = (this.CardWheel.Active ? this.CardWheel.RearrangeTime : this.CardWheel.AnimateInTime);
            for (int i = 0; i < this.CardWheel.cards.Count; ++i)
            {
                Card card = this.CardWheel.cards[i];
                // Null and zoom-locked cards are left where they are.
                if (card == null || card.ZoomLocked)
                {
                    continue;
                }

                RepositionCard(card, i, duration, false, null);
            }
        }

        public bool GetCardPosition(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            int n = this.Count;
            // t is the laid-out width, at least the content width. o shifts the centre by the
            // scroll position, from -(t-w)/2 at the left end to +(t-w)/2 at the right.
            float t = XMath.Max(Interval * n, this.content.rect.width);
            float w = this.viewport.rect.width;
            float hw = w * 0.5f;
            float o = XMath.Max((t - w), 0f) * (horizontalNormalizedPosition - 0.5f);
            // dr is the bend radius and also how far in from each viewport edge the bending
            // starts. It is zero when everything fits, which keeps all cards flat.
            float dr = XMath.Min(Interval * Side, w / 4);
            if (t <= w)
            {
                dr = 0f;
            }
            // host and hoxt bound the flat middle region in content coordinates.
            float host = o - hw + dr;
            float hoxt = o + hw - dr;


            // Slots are spaced by Interval around the content centre: 5 cards at 100 sit at -200,
            // -100, 0, 100 and 200.
            float midX = Interval * (index - (n - 1) * 0.5f);
            float midZ = 0f;

            //Wheel shape
            bool visible = true;

            // The 2-unit margin keeps cards right at the edge flat. Distance past the edge, scaled
            // by RMult, is treated as arc length on a circle of radius dr. For example, w 300, t
            // 650, a centred scroll and Side 1 give dr 75 and host -75, so a slot at -100 gets an
            // angle of 25/75 ≈ 0.33 rad, x ≈ -99.5 and z ≈ 4.1.
            if (midX < host - 2f)
            {
                float arc = (host - midX) * RMult;
                float rad = dr;
                float rat = arc / rad;
                // Beyond a quarter turn, the card is pinned at the end of the circle and flagged
                // invisible.
                if (rat > Mathf.PI * 0.5f)
                {
                    rat = Mathf.PI * 0.5f;
                    visible = false;
                }
                midX = host - rad * Mathf.Sin(rat) * XSplay;
                midZ = rad * (1f - Mathf.Cos(rat)) * ZSplay;
            }
            else if (midX > hoxt + 2f)
            {
                // Mirror of the left side, for slots past the right flat edge.
                float arc = (midX - hoxt) * RMult;
                float rad = dr;
                float rat = arc / rad;
                if (rat > Mathf.PI * 0.5f)
                {
                    rat = Mathf.PI * 0.5f;
                    visible = false;
                }
                midX = hoxt + rad * Mathf.Sin(rat) * XSplay;
                midZ = rad * (1f - Mathf.Cos(rat)) * ZSplay;
            }

            // Slot coordinates are local to content and converted to world space; rotation follows
            // the scroll view's own transform.
            pos = this.content.TransformPoint(new Vector3(midX, 0f, midZ));
            sca = CardScale;
            rot = this.transform.rotation;

            return visible;
        }
    }
}
