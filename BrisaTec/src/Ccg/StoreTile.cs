/*
 * Drives one store product tile. Initialize fills in the title and prices and binds three buttons.
 * The product button passes clicks to the StorePanel, Zoom and Unzoom open and close the details,
 * and the buy buttons start a purchase whose result goes back to the panel. Initialize must run
 * before any button press, Zoom or purchase, because all of them read StorePanel and
 * StoreDisplayData.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Store tile for one product: selecting it zooms into its details, where it is bought with gold
    /// or mythril; the result goes back to the store panel.
    /// </summary>
    public class StoreTile : MonoBehaviour, IStoreTile
    {
        public Text Title;
        public Text GoldPriceText;
        public Text MythrilPriceText;
        public MainMenuProxyButton ProductButton;
        public ProxyButton BuyGoldButton;
        public ProxyButton BuyMythrilButton;
        public LerpToggleBase DetailsLerpToggle;
        public RectTransform animRoot;

        public StorePanel StorePanel { get; private set; }
        public StoreDisplayData StoreDisplayData { get; private set; }
        public MonoBehaviour MonoBehaviour { get { return this; } }
        public Boolean IsActiveSelf { get { return gameObject.activeSelf; } }
        public Boolean IsZoomable { get { return true; } }
        public RectTransform AnimRoot { get { return animRoot; } }
        public Vector2 ZoomOffset { get { return Vector2.zero; } }

        public static string GetProductName(StoreDisplayData data)
        {
            // Falls back to the internal Name when no DisplayName is set; either way the text goes
            // through localization.
            return Localization.Get(String.IsNullOrEmpty(data.DisplayName) ? data.Name : data.DisplayName);
        }

        /// <summary>Null when the product has no description, which clears the info line.</summary>
        public static string GetShortProductDescription(StoreDisplayData data)
        {
            return String.IsNullOrEmpty(data.ProductDescription) ? null : Localization.Get(data.ProductDescription);
        }

        public void SetActive(Boolean active)
        {
            gameObject.SetActive(active);
        }

        public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
        {
            StorePanel = storePanel;
            StoreDisplayData = storeDisplayData;
            UITextUtility.VerifySetText(Title, GetProductName(storeDisplayData));
            var sku = storeDisplayData.ItemLink;
            // Without an item link, the price texts are left as they were.
            if (sku != null)
            {
                UITextUtility.VerifySetText(GoldPriceText, sku.PriceGold.ToString());
                UITextUtility.VerifySetText(MythrilPriceText, sku.PriceMythril.ToString());
            }
            // The click is forwarded as a new pointer event on the current EventSystem, so the
            // panel's pointer-click handler receives it with this tile as the sender.
            ProxyButton.VerifySetButtonClickHandler(ProductButton, () => StorePanel.OnPointerClick(this, new PointerEventData(EventSystem.current)));
            ProxyButton.VerifySetButtonClickHandler(BuyGoldButton, () => buy(Currency.Gold));
            ProxyButton.VerifySetButtonClickHandler(BuyMythrilButton, () => buy(Currency.Mythril));
            // The tile starts with its details collapsed, jumping to proportion 0 without
            // animating.
            if (DetailsLerpToggle != null) DetailsLerpToggle.SnapTo(0f);
        }

        private void buy(Currency currency)
        {
            // The processing modal is raised before the request and cleared in the callback, so it
            // covers the whole wait.
            ModalStates.Instance.Set(ModalState.StoreConfirmationProcessing, null, null);
            // Buys a quantity of 1 of the linked item in the chosen currency.
            GlobalSingleton<ClientController>.Instance.BuyStoreItem(currency, StoreDisplayData.ItemLinkGuid, 1, result =>
            {
                ModalStates.Instance.Clear(ModalState.StoreConfirmationProcessing);
                // A dialog appears only for failed purchases that carry a message; the panel is
                // told the result in every case.
                if (result.Resolution == PurchaseResult.ResolutionT.Failed && result.LocalizedMessage != null)
                {
                    GameDialog.ShowOk(result.LocalizedMessage, null);
                }
                StorePanel.OnPurchaseComplete(this, result);
            });
        }

        public void OnStoreOpening() { }
        public void OnStoreOpened() { }
        public void OnStoreClosing() { }
        public void OnStoreClosed() { }

        public void OnNotQualifiedToShow()
        {
            SetActive(false);
        }

        public void Zoom()
        {
            if (DetailsLerpToggle != null) DetailsLerpToggle.IsOn = true;
            // Zooming also sends the product's name and short description to the panel's info
            // line.
            StorePanel.SetInfoText(GetProductName(StoreDisplayData), GetShortProductDescription(StoreDisplayData));
        }

        public void Unzoom()
        {
            if (DetailsLerpToggle != null) DetailsLerpToggle.IsOn = false;
        }
    }
}
