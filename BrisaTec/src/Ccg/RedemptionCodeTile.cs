/*
 * Runs a store tile where the player types a code and redeems it. Clicking the product button asks
 * StorePanel to select the tile, and StorePanel then calls Zoom and later Unzoom. Zoom swaps the
 * product button for the details view. Submitting sets the StoreConfirmationProcessing modal
 * state, shows the processing lerp and sends the typed code to ClientController.RedeemCode. On an
 * error reply the tile shows a dialog. On success it applies the rewards and shows them, and
 * HideProcessing runs once the rewards view reports back. The initialized flag becomes true one
 * frame after Initialize.
 */
using BrisaTec.Util;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class RedemptionCodeTile : MonoBehaviour, IStoreTile
    {
        #region Assets and patching

        public Text Title;
        public MainMenuProxyButton ProductButton;
        public Animator ProductAnimator;

        public ProxyInputField ProxyCodeInputField;
        public ProxyButton ProxySubmitButton;

        /// <summary>
        /// Shown while the tile is unzoomed, and swapped with DetailsLerpToggle by Zoom and Unzoom.
        /// </summary>
        public LerpToggleBase ProductButtonLerpToggle;               // ProductButton
        public LerpToggleBase DetailsLerpToggle;
        public LerpToggleBase ProcessingLerpToggle;

        public RectTransform animRoot;
        /// <summary>
        /// Hashed once so that tryAnimatorSetBool can compare it with each animator parameter's
        /// nameHash.
        /// </summary>
        private static readonly Int32 AnimatorBoolHighlight = Animator.StringToHash("Highlight");

        /// <summary>
        /// False until the frame after Initialize, when DeferredInitialized sets it.
        /// </summary>
        private Boolean initialized;

        #endregion

        #region Properties
        public StorePanel StorePanel { get; private set; }                      // from IStoreTile
        public StoreDisplayData StoreDisplayData { get; private set; }          // from IStoreTile

        public MonoBehaviour MonoBehaviour { get { return this; } }             // from IStoreTile

        public Boolean IsZoomable           // from IStoreTile
        {
            get { return true; }
        }

        public RectTransform AnimRoot
        {
            get { return animRoot; }
        }

        public Vector2 ZoomOffset
        {
            get { return Vector2.zero; }
        }

        /// <summary>
        /// True while any tile holds the StoreConfirmation state, not only this one, so hover
        /// highlights are suppressed for every tile during a confirmation.
        /// </summary>
        private Boolean IsZoomed()
        {
            return ModalStates.Instance.IsActive(ModalState.StoreConfirmation);
        }
        #endregion



        /// <summary>Implements IStoreTile</summary>
        public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
        {
            StorePanel = storePanel;
            StoreDisplayData = storeDisplayData;

            // DisplayName is used when it is non-empty, otherwise Name; either one is passed
            // through Localization.Get as a key.
            Title.VerifySetText(Localization.Get(String.IsNullOrEmpty(StoreDisplayData.DisplayName) ? StoreDisplayData.Name : StoreDisplayData.DisplayName));

            ProxyButton.VerifySetButtonClickHandler(ProductButton, OnProductButtonClicked);
            // Hover state changes drive the Highlight animator bool and the panel info text (see
            // onProductButtonStateTransition).
            ProductButton.Instance.OnStateTransitionEvent.AddListener(onProductButtonStateTransition);

            #region Submit button hookup
            ProxyButton.VerifySetButtonClickHandler(ProxySubmitButton, OnSubmitButtonClicked);
            #endregion

            #region Lerp It
            // Snapping rather than lerping starts the tile unzoomed without a visible transition:
            // details hidden, product button shown.
            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.SnapTo(0f);
            }

            if (ProductButtonLerpToggle != null)
            {
                ProductButtonLerpToggle.SnapTo(0f);
                ProductButtonLerpToggle.IsOn = true;
            }

            #endregion


            // Runs before initialized is set, so OnStoreOpening reschedules itself until the next
            // frame.
            OnStoreOpening();

            MonoBehaviourUtil.DoNextFrame(this, DeferredInitialized);
        }

        private void OnProductButtonClicked()
        {
            // A synthetic pointer event on the current EventSystem routes the click through the
            // panel's selection logic, which ignores it if another confirmation is already active.
            StorePanel.OnPointerClick(this, new PointerEventData(EventSystem.current));
        }


        private void DeferredInitialized()
        {
            initialized = true;
        }

        /// <summary>Implements IStoreTile</summary>
        public void OnStoreOpening()
        {
            // Calls that arrive before DeferredInitialized has run are retried every frame until
            // the flag is set.
            if (!initialized)
            {
                MonoBehaviourUtil.DoNextFrame(this, OnStoreOpening);
                return;
            }
        }

        /// <summary>Implements IStoreTile</summary>
        public void OnStoreOpened()
        {

        }

        /// <summary>Implements IStoreTile</summary>
        public void OnStoreClosing()
        {

        }

        /// <summary>Implements IStoreTile</summary>
        public void OnStoreClosed()
        {

        }

        /// <summary>Implements IStoreTile</summary>
        public void Zoom()
        {
            // Clears any hover highlight left on before the tile zoomed.
            tryAnimatorSetBool(AnimatorBoolHighlight, false);

            if (ProductButtonLerpToggle != null)
            {
                ProductButtonLerpToggle.IsOn = false;
            }

            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.IsOn = true;
            }

            // Force-selecting the button and making it non-interactable keeps it visually selected
            // and stops further clicks while zoomed.
            if (XDebug.Verify(ProductButton != null))
            {
                ProductButton.SetButtonForceSelected(true);
                ProductButton.Interactable = false;
            }

            // Null keys clear the panel's title and info text while the details view is open.
            StorePanel.SetInfoText(null, null);
        }

        /// <summary>Implements IStoreTile</summary>
        public void Unzoom()
        {
            #region Lerp It
            if (ProductButtonLerpToggle != null)
            {
                ProductButtonLerpToggle.IsOn = true;
            }

            if (DetailsLerpToggle != null)
            {
                DetailsLerpToggle.IsOn = false;
            }
            #endregion
            if (XDebug.Verify(ProductButton != null))
            {
                ProductButton.SetButtonForceSelected(false);
                ProductButton.Interactable = true;
            }
        }

        private void onProductButtonStateTransition(BrisaTec.Util.XButton.EState state)
        {
            // The highlight is shown only when the button is Highlighted and no confirmation is
            // active; every other state, or any zoom, turns it off.
            var show = !IsZoomed() && state == BrisaTec.Util.XButton.EState.Highlighted;
            tryAnimatorSetBool(AnimatorBoolHighlight, show);
            if (show)
            {
                updateStoreInfoText();
            }
        }

        private void updateStoreInfoText()
        {
            StorePanel.SetInfoText(StoreTile.GetProductName(StoreDisplayData), StoreTile.GetShortProductDescription(StoreDisplayData));
        }

        private void OnSubmitButtonClicked()
        {
            // Setting this state first makes StorePanel.OnPointerClickBackground ignore background
            // clicks, so the confirmation cannot be dismissed while the request is pending.
            ModalStates.Instance.Set(ModalState.StoreConfirmationProcessing, null, null);

            #region Lerp it
            ProcessingLerpToggle.gameObject.SetActive(true);
            ProcessingLerpToggle.IsOn = true;

            #endregion

            if (XDebug.Verify(ProxyCodeInputField != null))
            {
                // The raw text of the input field is sent unchanged; OnCodeRedeemResponse receives
                // the reply.
                GlobalSingleton<ClientController>.Instance.RedeemCode(ProxyCodeInputField.Text, OnCodeRedeemResponse);
            }
        }

        private void OnCodeRedeemResponse(String error, Rewards rewards)
        {
            // A non-null error means failure; TryLocalize lets the server message act as a
            // localization key. The code is kept in the field so it can be retried.
            if (error != null)
            {
                GameDialog.ShowOk(Localization.TryLocalize(error), null);
                HideProcessing();
            }
            else
            {
                ProxyCodeInputField.Text = String.Empty;
                // The third argument is true only when the client is not standalone.
                GlobalSingleton<ClientController>.Instance.ApplyRewards(rewards, MatchType.None, !GlobalSingleton<ClientController>.Instance.IsStandAlone);
                // Processing is hidden only after the rewards view calls back, so the spinner
                // covers the tile until then.
                RewardsController.InstantiateAndShow(null, rewards, OnShownRewards);
            }
        }

        private void OnShownRewards()
        {
            SceneSingleton<RewardsController>.Instance.Hide();
            HideProcessing();
        }


        private void HideProcessing()
        {
            // Clearing the processing state lets background clicks close the confirmation again;
            // the confirmation itself stays active.
            ModalStates.Instance.Clear(ModalState.StoreConfirmationProcessing);
            #region Lerp it
            ProcessingLerpToggle.gameObject.SetActive(true);
            // The lerp animates to off and OnProcessingLerpToggleComplete deactivates the object
            // when it finishes.
            ProcessingLerpToggle.SetIsOnWithComplete(false, OnProcessingLerpToggleComplete);
            #endregion
        }

        public Boolean IsActiveSelf
        {
            get { return gameObject.activeSelf; }
        }

        public void SetActive(Boolean active)
        {
            gameObject.SetActive(active);
        }

        /// <summary>
        /// Runs only for the completion to off, then unsubscribes, so each hide deactivates the
        /// object once.
        /// </summary>
        private void OnProcessingLerpToggleComplete(object sender, LerpCompleteArgs args)
        {
            if (!args.IsOn)
            {
                ProcessingLerpToggle.OnLerpComplete -= OnProcessingLerpToggleComplete;
                ProcessingLerpToggle.gameObject.SetActive(false);
            }
        }

        /// <summary>Implements IStoreTile</summary>
        public void OnNotQualifiedToShow()
        {
            SetActive(false);

        }

        /// <summary>
        /// Does nothing when the animator is missing or inactive, or when its controller has no
        /// parameter with this hash.
        /// </summary>
        private void tryAnimatorSetBool(Int32 animParam, Boolean paramValue)
        {
            if (ProductAnimator != null && ProductAnimator.isActiveAndEnabled)
            {
                if (Enumerable.Any(ProductAnimator.parameters, (value) => { return value.nameHash == animParam; }))
                {
                    ProductAnimator.SetBool(animParam, paramValue);
                }
            }
        }
    }
}
