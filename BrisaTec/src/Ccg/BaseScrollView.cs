/*
 * A scroll view whose up and down buttons page through content by adding velocity, and fade in or
 * out depending on how far the content has scrolled. Awake binds the Button under each LerpToggle
 * to pageUp or pageDown, and OnScroll recomputes each toggle's IsOn. The ScrollRect's horizontal
 * flag picks the axis throughout.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class BaseScrollView : MonoBehaviour
    {
        public ScrollRect ScrollRect;       // public accessed

        public RectTransform Content
        {
            get { return ScrollRect.content; }
        }

        /// <summary>
        /// Distance in content local units the content must move from an end before the matching
        /// button turns on.
        /// </summary>
        public float ScrollButtonFadeThreshold = 30f;
        public float PageScrollVelocity = 2000f;
        public float MaxPageScrollVelocity = 10000f;
        public LerpToggleBase ScrollUpButtonLerpToggle;
        public LerpToggleBase ScrollDownButtonLerpToggle;

        public virtual void Awake()
        {
            if( XDebug.Verify( ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null ) )
            {
                Button buttonUp = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>(), buttonDown = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();
                if( XDebug.Verify( buttonUp != null && buttonDown != null ) )
                {
                    // Listeners added in code are cleared first, so a click runs only the page
                    // handler.
                    buttonUp.onClick.RemoveAllListeners();
                    buttonUp.onClick.AddListener( () => {
                        pageUp();
                    } );
                    buttonDown.onClick.RemoveAllListeners();
                    buttonDown.onClick.AddListener( () => {
                        pageDown();
                    } );
                }
            }
        }

        public virtual void OnScroll( Vector2 delta )
        {
            updateScrollButtonVisibility();
        }

        void updateScrollButtonVisibility()
        {
            // Button visibility is frozen while the card zoom modal is active.
            if( ! ModalStates.Instance.IsActive( ModalState.CardZoom ) )
            {
                if( ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null )
                {
                    if( ScrollRect.horizontal )
                    {
                        // Example: x = -50, width 1000, viewport 400, threshold 30: the up toggle
                        // is on because -50 < -30, and the down toggle is on because 950 > 430.
                        ScrollUpButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
                        ScrollDownButtonLerpToggle.IsOn = Content.localPosition.x + Content.rect.width > ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold;
                    }
                    else
                    {
                        // Vertical content y grows as it scrolls down, so y above the threshold
                        // means there is content above the view.
                        ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
                        ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold;
                    }
                }
            }
        }

        private void setScrollRectVelocity( float velocity )
        {
            if( !XDebug.Verify( ScrollRect != null ) )
                return;

            if( ScrollRect.horizontal )
            {
                // The normalized position is pulled just inside 0 to 1 before the new velocity is
                // applied.
                ScrollRect.horizontalNormalizedPosition = Mathf.Clamp( ScrollRect.horizontalNormalizedPosition, .001f, .999f );
                ScrollRect.velocity = new Vector2( velocity, 0f );
            }
            else
            {
                ScrollRect.verticalNormalizedPosition = Mathf.Clamp( ScrollRect.verticalNormalizedPosition, .001f, .999f );
                ScrollRect.velocity = new Vector2( 0f, velocity );
            }
        }

        private float pageScrollVelocity
        {
            // Scales with viewport height even for horizontal scrolling: with the default 2000 and
            // a 250-high viewport, one page is 1000.
            get { return PageScrollVelocity * ScrollRect.viewport.rect.height / 500f; }
        }

        private void pageUp()
        {
            if( ScrollRect.horizontal )
            {
                // Velocity in the paging direction is kept and opposite velocity dropped, then one
                // page is added and clamped; for example, 9500 plus 1000 gives 10000, and repeated
                // clicks build up speed.
                var newVelocity = XMath.Clamp( XMath.Max( 0f, ScrollRect.velocity.x ) + pageScrollVelocity, 0f, MaxPageScrollVelocity );
                setScrollRectVelocity( newVelocity );
            }
            else // vertical
            {
                // Upward vertical paging uses negative velocity, so the same rule is mirrored into
                // the range from -Max to 0.
                var newVelocity = XMath.Clamp( XMath.Min( 0f, ScrollRect.velocity.y ) - pageScrollVelocity, -MaxPageScrollVelocity, 0f );
                setScrollRectVelocity( newVelocity );
            }
        }

        private void pageDown()
        {
            if( ScrollRect.horizontal )
            {
                // Mirrors pageUp on both axes.
                var newVelocity = XMath.Clamp( XMath.Min( 0f, ScrollRect.velocity.x ) - pageScrollVelocity, -MaxPageScrollVelocity, 0f );
                setScrollRectVelocity( newVelocity );
            }
            else // vertical
            {
                var newVelocity = XMath.Clamp( XMath.Max( 0f, ScrollRect.velocity.y ) + pageScrollVelocity, 0f, MaxPageScrollVelocity );
                setScrollRectVelocity( newVelocity );
            }
        }
    }
}
