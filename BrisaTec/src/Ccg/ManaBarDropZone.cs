/*
 * Drop target for burning a dragged card into its owner's mana. A card is captured when the
 * pointer enters the zone with a same-team card. The area below the zone, down to one zone height,
 * also counts after the pointer exits through it. UpdateDragDrop turns that into a burn threat and
 * sets OnDrop as the card's drop action. On drop, the card is burned, or a tutorial or error
 * message handles the failure.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ManaBarDropZone : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
    {
        public Graphic mask;
        /// <summary>
        /// Team index from Init; cards of other teams are ignored.
        /// </summary>
        private int team;
        private RectTransform rectTransform;
        /// <summary>
        /// Set when the pointer exits into the region just below the zone, and cleared once it
        /// leaves that region.
        /// </summary>
        private bool underZoneBurn;

        private Vector3[] screenCorners = new Vector3[4];
        public IID CapturedCardIid { get; private set; }

        public void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        public void Init(Player player)
        {
            team = player.TeamIndex;
        }

        /// <summary>
        /// Returns early unless a same-team card is being dragged. The drop action is only cleared
        /// when it is still this zone's OnDrop, so other zones' actions survive.
        /// </summary>
        public void UpdateDragDrop(bool enable)
        {
            var card = Card.GetDraggingCard();

            if (card == null || card.Owner.TeamIndex != team)
            {
                return;
            }

            if (XDebug.Verify(mask != null))
            {
                mask.raycastTarget = enable;
            }

            if (underZoneBurn && !isPointerUnderZone())
            {
                underZoneBurn = false;
            }

            bool validDrop = enable && (card.Iid == CapturedCardIid || underZoneBurn);
            bool willBurn = validDrop && card.CanBeBurned();
            card.ThreatenBurn(willBurn);
            card.Owner.ManaBar?.ThreatenBurn(willBurn);

            if (validDrop)
            {
                card.SetDropAction(OnDrop);
            }
            else if (card.DropAction == OnDrop)
            {
                card.SetDropAction(null);
            }
        }

        public void OnPointerEnter(PointerEventData data)
        {
            underZoneBurn = false;

            Card dragging = Card.GetDraggingCard();
            if (dragging != null && dragging.Owner.TeamIndex == team)
            {
                CapturedCardIid = dragging.Iid;
            }
        }

        /// <summary>
        /// Leaving downward into the extended region keeps the drop valid through underZoneBurn.
        /// </summary>
        public void OnPointerExit(PointerEventData data)
        {
            CapturedCardIid = IID.Invalid;
            underZoneBurn = isPointerUnderZone();
        }
        /// <summary>
        /// Covers the rect plus one height below it: with a bottom y of 100 and a top y of 150, y
        /// passes in the range (50, 150], with x between corners 0 and 3.
        /// </summary>
        private bool isPointerUnderZone()
        {
            rectTransform?.GetScreenCorners(Camera.main, screenCorners);
            return Input.mousePosition.x >= screenCorners[0].x && Input.mousePosition.x <= screenCorners[3].x &&
                Input.mousePosition.y <= screenCorners[1].y && Input.mousePosition.y > screenCorners[0].y - (screenCorners[1].y - screenCorners[0].y);
        }

        public void OnDrop(Card card)
        {
            // The drop action is cleared first so this handler runs once per drop.
            card.SetDropAction(null);
            CapturedCardIid = IID.Invalid;
            underZoneBurn = false;

            ManaBarBase manaBar = card.Owner.ManaBar;
            if (manaBar != null && manaBar.CanReactToCard(card))
            {
                if (card.CanBeBurned())
                {
					card.BurnFromUi();
					return;
				}
                // A tutorial handler may take over the error; otherwise an error is shown and the
                // card snaps back.
                if (TutorialController.HandleCardDropError(card))
                {
                    return;
                }

                SceneSingleton<GameController>.Instance.DisplayError(card.GetBurnError());
                card.SnapBackToHand();
            }
        }
    }
}
