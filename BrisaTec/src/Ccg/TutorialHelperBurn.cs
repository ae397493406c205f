/*
 * Shows a display-only copy of a card on a stand to demonstrate burning it. Init creates the card
 * once under the "BurnCardTarget" child of lerpToggleTransform and re-initialises it with the
 * given data, revealed to all players and faded out. Both lerp ends are placed at the stand.
 * OnAnimationStart moves the off end to the matching card in the player's hand. ShowCard,
 * BurnThreaten, Burn and HideCard change the card's visibility and threat look. Update sets the
 * animator's show flag, off while the player drags a card or HideTutorial is set.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class TutorialHelperBurn : TutorialHelperBase
    {
        /// <summary>
        /// Created once by the first Init that finds the stand, then reused.
        /// </summary>
        private Card BurnHelperCard;
        public LerpToggleTransform lerpToggleTransform;

        /// <summary>
        /// Linear search of the tutorial player's hand; returns the first card with the same GUID,
        /// or null. Needs TutorialPlayer set by Init.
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
            // Relies on Init having created BurnHelperCard; if the hand holds no matching card,
            // nothing moves.
            Card foundCard = findMatchingCardInHand(BurnHelperCard.CardGuid);
            if (foundCard != null)
            {
                if (XDebug.Verify(lerpToggleTransform != null))
                {
                    lerpToggleTransform.PositionOff = foundCard.transform.position;
                    // Snapping at its own current proportion keeps the progress where it is while
                    // applying the new off end at once.
                    lerpToggleTransform.SnapTo(lerpToggleTransform.ConversionProportion);
                }
            }

        }

        public void ShowCard()
        {
            if (XDebug.Verify(BurnHelperCard != null))
            {
                BurnHelperCard.ShowCard(0.65f, true);
            }
        }

        public void HideCard()
        {
            if (XDebug.Verify(BurnHelperCard != null))
            {
                // Clear the threat first so the effect doesn't stay on a card that is fading out.
                BurnHelperCard.ThreatenBurn(false);
                BurnHelperCard.ShowCard(0f, true);
            }
        }

        public void BurnThreaten()
        {
            if (XDebug.Verify(BurnHelperCard != null))
            {
                // The threat is only applied to a shown card, so calling this before ShowCard does
                // nothing.
                if(BurnHelperCard.IsCardShown)
                {
                    BurnHelperCard.ThreatenBurn(true);
                }
            }
        }

        /// <summary>
        /// As written this has the same effect as HideCard.
        /// </summary>
        public void Burn()
        {
            if (XDebug.Verify(BurnHelperCard != null))
            {
                BurnHelperCard.ThreatenBurn(false);
                BurnHelperCard.ShowCard(0f, true);
            }
        }

        public void Init(Player tutorialPlayer, CardData cardData)
        {
            gameObject.SetActive(true);
            TutorialPlayer = tutorialPlayer;
            HideTutorial = false;
            HelperAnimator = GetComponent<Animator>();
            if (XDebug.Verify(HelperAnimator != null))
            {
                HelperAnimator.SetBool(AnimatorParamShow, false);
            }


            if (XDebug.Verify(lerpToggleTransform != null))
            {
                // Transform.Find with a plain name searches direct children only.
                Transform cardstand = lerpToggleTransform.transform.Find("BurnCardTarget");
                if (XDebug.Verify(cardstand != null))
                {
                    if (BurnHelperCard == null)
                    {
                        BurnHelperCard = Card.Instantiate(cardData);
                        BurnHelperCard.transform.position = cardstand.position;
                        BurnHelperCard.transform.rotation = cardstand.rotation;
                        BurnHelperCard.transform.SetParent(cardstand);
                        // Scales x and y by the stand's local scale and fixes z at 1; a card at 1
                        // on a stand at 0.5 ends at 0.5.
                        BurnHelperCard.transform.localScale = new Vector3(
                            BurnHelperCard.transform.localScale.x * cardstand.transform.localScale.x,
                            BurnHelperCard.transform.localScale.y * cardstand.transform.localScale.y,
                            1);
                    }

                    var revealFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
                    // IID.Invalid marks a card that is not a live game instance.
                    BurnHelperCard.Init(IID.Invalid, cardData, BurnState.Available, 0, CardFlags.None, revealFlags, revealFlags, false, false);
                    BurnHelperCard.SetDisplayOnly(null);
                    BurnHelperCard.SetLayer(gameObject.layer);

                    BurnHelperCard.SetActive(true);
                    // Starts invisible, and fades over 0.7 seconds when shown or hidden later.
                    BurnHelperCard.ShowCard(0f, false);
                    BurnHelperCard.LerpToggle.TransitionSec = 0.7f;

                    if (XDebug.Verify(lerpToggleTransform != null))
                    {
                        lerpToggleTransform.PositionOff = cardstand.position;
                        // Both ends sit at the stand, so toggling moves nothing until
                        // OnAnimationStart sets the off end.
                        lerpToggleTransform.PositionOn = cardstand.position;
                    }
                }
            }
        }

        private void Update()
        {
            if (BurnHelperCard != null)
            {
                var hideCard = false;

                // Only a selected Card counts; any other selected object casts to null.
                var selectedObject = TutorialPlayer.SelectionController.SelectedObject as Card;
                if (selectedObject != null && selectedObject.Dragging)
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
