/*
 * Shows a display-only copy of a card and points it from the helper toward the lane where it
 * should be cast. Init creates the card once under the "CastCardTarget" transform found below this
 * helper and re-initialises it with the given data, revealed to all players and faded out. It puts
 * the lerp's off end at the lerp's own position and its on end at targetLane. OnAnimationStart
 * moves the off end to the matching card in the player's hand. Update sets the animator's show
 * flag, off while a card is dragged, targeting is active or HideTutorial is set.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class TutorialHelperCastCard : TutorialHelperBase
    {
        /// <summary>
        /// Created by the first Init that finds the stand and reused by later calls, which only
        /// re-Init it with new data.
        /// </summary>
        private Card HelperCard;
        public LerpToggleTransform lerpToggleTransform;

        /// <summary>
        /// Returns the first hand card with the same GUID, or null; needs TutorialPlayer from Init.
        /// </summary>
        protected Card findMatchingCardInHand(GUID cardGuid)
        {
            foreach (Card card in TutorialPlayer.Hand.Cards)
            {
                if (card.CardGuid == cardGuid)
                {
                    return card;
                }
            }
            return null;
        }

        void OnAnimationStart()
        {
            // Relies on HelperCard existing; with no matching card in hand the lerp keeps its
            // endpoints.
            Card foundCard = findMatchingCardInHand(HelperCard.CardGuid);
            if (foundCard != null)
            {
                if (XDebug.Verify(lerpToggleTransform != null))
                {
                    lerpToggleTransform.PositionOff = foundCard.transform.position;
                    // Snapping at the current proportion keeps progress unchanged but applies the
                    // new off end immediately.
                    lerpToggleTransform.SnapTo(lerpToggleTransform.ConversionProportion);
                }
            }

        }

        public void ShowCard()
        {
            if (XDebug.Verify(HelperCard != null))
            {
                // Fades the card to 0.65, partly see-through.
                HelperCard.ShowCard(0.65f, true);
            }
        }

        public void HideCard()
        {
            if (XDebug.Verify(HelperCard != null))
            {
                HelperCard.ShowCard(0f, true);
            }
        }

        public void Init(Player tutorialPlayer, CardData cardData, Lane targetLane)
        {
            gameObject.SetActive(true);
            TutorialPlayer = tutorialPlayer;
            HideTutorial = false;
            HelperAnimator = GetComponent<Animator>();
            if (XDebug.Verify(HelperAnimator != null))
            {
                HelperAnimator.SetBool(AnimatorParamShow, false);
            }

            var cardstand = GameObjectUtil.FindTransform(base.transform, "CastCardTarget");
            if (XDebug.Verify(cardstand != null))
            {
                if (HelperCard == null)
                {
                    HelperCard = Card.Instantiate(cardData);
                    HelperCard.transform.position = cardstand.position;
                    HelperCard.transform.rotation = cardstand.rotation;
                    HelperCard.transform.SetParent(cardstand);
                    // Multiplies x and y by the stand's local scale and fixes z at 1; a card at 1
                    // on a stand at 0.8 ends at 0.8.
                    HelperCard.transform.localScale = new Vector3(
                        HelperCard.transform.localScale.x * cardstand.transform.localScale.x,
                        HelperCard.transform.localScale.y * cardstand.transform.localScale.y,
                        1);
                }

                // Revealed to every player so the card's face shows.
                var revealFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
                HelperCard.Init(IID.Invalid, cardData, BurnState.Available, 0, CardFlags.None, revealFlags, revealFlags, false, false);
                HelperCard.SetDisplayOnly(null);
                HelperCard.SetLayer(gameObject.layer);

                HelperCard.SetActive(true);
                // Starts invisible; later fades take 0.7 seconds.
                HelperCard.ShowCard(0f, false);
                HelperCard.LerpToggle.TransitionSec = 0.7f;

                if (XDebug.Verify(lerpToggleTransform != null))
                {
                    lerpToggleTransform.PositionOff = lerpToggleTransform.transform.position;
                    // targetLane must be non-null; the on end is fixed per Init.
                    lerpToggleTransform.PositionOn = targetLane.transform.position;
                }
            }
        }

        private void Update()
        {
            if (HelperCard != null)
            {
                var hideCard = false;

                var selectedObject = TutorialPlayer.SelectionController.SelectedObject as Card;
                if (selectedObject != null && selectedObject.Dragging)
                {
                    hideCard = true;
                }

                // Hides the hint while the targeting controller is targeting, in addition to
                // dragging.
                if (SceneSingleton<TargetingController>.Instance.IsTargeting)
                {
                    hideCard = true;
                }

                hideCard |= HideTutorial;

                if (HelperAnimator)
                {
                    HelperAnimator.SetBool(AnimatorParamShow, !hideCard);
                }
            }
        }
    }
}
