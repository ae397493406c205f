/*
 * Builds and runs the store screen. A single instance is created on first use; it spawns one
 * IStoreTile per StoreDisplayDatabase entry, one fixed update after Initialize, and then opens.
 * Show and Close drive the panel's LerpToggle and forward opening, opened, closing and closed
 * notices to every tile. Selecting a zoomable tile sets the StoreConfirmation modal state, slides
 * the chosen tile to a target point and the other tiles off to either side, then zooms the tile.
 * Clearing that state, from a background click, Close or a purchase that disqualifies the tile,
 * unzooms it and animates all tiles back. Qualification hides tiles whose limited offer is outside
 * its time window or whose purchase cap is reached.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;


namespace BrisaTec.Ccg
{
    /// <summary>
    /// Passed as the param of Show; DisplayTarget is compared with each tile's
    /// StoreDisplayData.Name to choose a tile to select on opening.
    /// </summary>
    public class ShowStoreRequest
    {
        public readonly string DisplayTarget;

        public ShowStoreRequest(string displayTarget)
        {
            DisplayTarget = displayTarget;
        }
    }

    public class StorePanel : UIBehaviour
    {
        // ASSETS /////////////////////////////////////////////////////////////////

        [FormerlySerializedAs("scrollRect")]
        public ScrollRect ScrollRect;
        [Tooltip("LerpToggle this panel.")]
        [FormerlySerializedAs("lerpToggle")]

        public LerpToggleBase LerpToggle;

        [FormerlySerializedAs("canvasGroup")]
        public CanvasGroup CanvasGroup;

        [FormerlySerializedAs("scrollLeftButtonLerpToggle")]
        public LerpToggleBase ScrollLeftButtonLerpToggle;

        [FormerlySerializedAs("scrollRightButtonLerpToggle")]
        public LerpToggleBase ScrollRightButtonLerpToggle;

        [FormerlySerializedAs("scrollButtonsGraphicRaycaster")]
        public GraphicRaycaster ScrollButtonsGraphicRaycaster;

        [Tooltip("Shifts scroll target by size of the panel. Used to keep tooltip text on screen.")]
        [FormerlySerializedAs("selectedTileTarget")]
        public Transform SelectedTileTarget;

        [FormerlySerializedAs("infoTitle")]
        public TextMeshProUGUI InfoTitle;

        [FormerlySerializedAs("infoText")]
        public TextMeshProUGUI InfoText;

        [FormerlySerializedAs("errorText")]
        public Text ErrorText;

        [FormerlySerializedAs("errorTextAnimator")]
        public Animator ErrorTextAnimator;

        #region Properties
        private static readonly int AnimatorParamDisplayError = Animator.StringToHash("DisplayError");

        public float LeftOffset { get; private set; }

        /// <summary>
        /// Used as the animation time both when a tile is selected and when tiles return after the
        /// confirmation clears.
        /// </summary>
        private const float StoreConfirmAnimationTime = 0.2f;

        /// <summary>
        /// Set by SelectTile and cleared by onStoreConfirmationCleared; at most one tile is
        /// selected at a time.
        /// </summary>
        private IStoreTile selectedTile;

        private Coroutine DeferredInitializeCoroutine;

        public static StorePanel Instance
        {
            get { return instance; }
        }



        public static StorePanel instance;
        public static bool IsInstantiated { get { return instance != null; } }
        #endregion
        public event EventHandler Closed;

        /// <summary>
        /// Kept in StoreDisplayDatabase order, which doSelectAnimation uses to decide whether each
        /// tile moves left or right.
        /// </summary>
        private readonly List<IStoreTile> Tiles = new List<IStoreTile>();
        /// <summary>
        /// Sign decides direction: PageRight applies -PageVelocity on x, PageLeft applies
        /// +PageVelocity.
        /// </summary>
        public float PageVelocity;

        public static void InstantiateAndShow(Transform parent, bool pushed, object param = null)
        {
            // Once an instance exists it is shown again instead of being rebuilt, and param is
            // forwarded to Show.
            if (instance != null)
            {
                instance.Show(param);
                return;
            }

            var prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.StorePanel;

            if (instance == null && XDebug.Verify(prefab != null && parent != null))
            {
                instance = Instantiate(prefab, parent.transform, false);
            }

            if (!XDebug.Verify(instance != null))
            {
                return;
            }

            // Tiles are not built here; Initialize defers that work, and Show, to a coroutine.
            instance.Initialize(param);
        }

        public void Initialize(object param)
        {
            // The running coroutine is tracked in DeferredInitializeCoroutine.
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DeferredInitializeCoroutine, DeferredInitialize(param));
            StoreActionHandlerCollection.StaticInitialize();
        }

        private IEnumerator DeferredInitialize(object param)
        {
            // Waits for one fixed update before reading the display database and spawning tiles.
            yield return TempObject.WaitForFixedUpdate;

            foreach (var data in MTSingleton<StoreDisplayDatabase>.Instance.Entries)
            {
                IStoreTile tile;
                // An entry with a ProductPrefab path loads that prefab from asset bundles; an
                // entry without one uses the default StoreTile prefab from GameDatabase.
                if (!String.IsNullOrEmpty(data.ProductPrefab))
                {
                    var prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(data.ProductPrefab);

                    if (!XDebug.Verify(prefab != null))
                    {
                        XDebug.LogError("Failed to find store tile prefab at: {0}", data.ProductPrefab);
                        // A prefab that fails to load is logged and skipped, and no tile is added
                        // for that entry.
                        continue;
                    }

                    var newTileObject = Instantiate(prefab, ScrollRect.content, false);
                    // Only the first MonoBehaviour found on the prefab root is tested as an
                    // IStoreTile.
                    tile = newTileObject.GetComponent<MonoBehaviour>() as IStoreTile;

                    if (!XDebug.Verify(tile != null))
                    {
                        XDebug.LogError("Failed to find IStoreTile script in prefab: {0}", data.ProductPrefab);
                        continue;
                    }

                    if (!XDebug.Verify(tile != null))
                    {
                        XDebug.LogError("store tile prefab {0} expected to be of type {1}",
                            newTileObject,
                            typeof(IStoreTile));

                        Destroy(newTileObject.gameObject);
                        continue;
                    }
                }
                else
                {
                    tile = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.StoreTile, ScrollRect.content, false);
                }

                // Initialize comes before the qualification check because IsQualifiedToShow reads
                // the tile's StoreDisplayData.
                tile.Initialize(this, data);
                tile.SetActive(IsQualifiedToShow(tile));
                Tiles.Add(tile);
            }

            // The first Show happens here, after all tiles exist, so the opening loops over Tiles
            // see every tile.
            Show(param);
        }

        /// <summary>
        /// Without a ClientController or player data every tile is hidden. A tile with no ItemLink
        /// is always shown once player data exists. Otherwise an OfferDuration of zero hides it. A
        /// positive duration hides it when there is no offer map, or when the map has a start time
        /// and now is before it or after start plus duration (start 10:00 with 2 hours: hidden at
        /// 12:30, shown at 11:00). A tile whose sku has no entry in the map passes the time check.
        /// A negative duration skips the time check. A PurchaseCap above zero hides the tile once
        /// the owned quantity reaches it: with a cap of 3, a count of 3 hides it.
        /// </summary>
        private bool IsQualifiedToShow(IStoreTile tile)
        {
            if (!ClientController.IsInstantiated || !ClientController.Instance.HasPlayerData)
            {
                return false;
            }

            var skuData = tile.StoreDisplayData.ItemLink;
            if (skuData != null)
            {
                var offerMap = ClientController.Instance.PlayerData.StoreSkuToLimitedOfferData;

                if (skuData.OfferDuration == TimeSpan.Zero)
                {
                    return false;
                }

                if (skuData.OfferDuration > TimeSpan.Zero)
                {
                    if (offerMap == null) return false;

                    DateTime store;
                    if (offerMap.TryGetValue(skuData.Guid, out store)
                        && (DateTime.UtcNow < store || DateTime.UtcNow > store + skuData.OfferDuration))
                    {
                        return false;
                    }
                }

                if (skuData.PurchaseCap > 0 && GetPurchaseCount(skuData.Guid) >= skuData.PurchaseCap)
                {
                    return false;
                }
            }

            return true;
        }

        private int GetPurchaseCount(GUID skuGuid)
        {
            if (!XDebug.Verify(ClientController.IsInstantiated && ClientController.Instance.HasPlayerData))
                return 0;

            var item = ClientController.Instance.PlayerData.Inventory.GetByTypeGuid(skuGuid);

            // Ownership is the Quantity of the inventory item keyed by the sku's Guid; a missing
            // item counts as zero.
            return item == null ? 0 : item.Quantity;
        }

        public void Show(object param = null)
        {
            SetActive(true);

            // The open lerp, the qualification pass and OnStoreOpening run only when the panel is
            // not already shown, so repeat calls while open skip them.
            if (!LerpToggle.IsOn)
            {

                LerpToggle.SetIsOnWithComplete(true, OnShown);
                LerpToggle.IsOn = true;

                foreach (var tile in Tiles)
                {
                    tile.SetActive(IsQualifiedToShow(tile));
                }

                foreach (var tile in Tiles)
                {
                    tile.OnStoreOpening();
                }
            }

            ScrollRect.enabled = true;
            ScrollButtonsGraphicRaycaster.enabled = true;
            // Tiles snap back to their unzoomed local origin with no animation each time the panel
            // is shown.
            resetTilePositions(0f);
            UpdateScrollButtonVisibility();

            GlobalSingleton<ClientController>.Instance.PaymentHandler.UpdatePaymentConfig();

            var displayRequest = param as ShowStoreRequest;
            if (displayRequest != null)
            {
                foreach (var tile in Tiles)
                {
                    if (tile.StoreDisplayData.Name == displayRequest.DisplayTarget)
                    {
                        // The layout is rebuilt now and selection waits a frame so that tile
                        // positions are settled before the select animation reads them. Only the
                        // first tile whose Name matches is selected.
                        LayoutRebuilder.ForceRebuildLayoutImmediate(ScrollRect.content);
                        MonoBehaviourUtil.DoNextFrame(this, () =>
                        {
                            SelectTile(tile);
                        });
                        break;
                    }
                }
            }

            // Resets the info area to the generic store title and tooltip; tile hovers replace it
            // later.
            SetInfoText(Localization.Get("Menu_Store"), Localization.Get("MenuTooltip_Store"));
        }

        private void OnShown(object sender, LerpCompleteArgs args)
        {
            if (args.IsOn)
            {
                // Unsubscribes on the first completion to on, so OnStoreOpened reaches the tiles
                // once per opening.
                LerpToggle.OnLerpComplete -= OnShown;

                foreach (var tile in Tiles)
                {
                    tile.OnStoreOpened();
                }
            }
        }

        public void Close(bool popped)
        {
            // Clearing the confirmation first runs onStoreConfirmationCleared, which unzooms any
            // selected tile before the close begins.
            ModalStates.Instance.Clear(ModalState.StoreConfirmation);
            beginClosing();
        }

        private void beginClosing()
        {
            // Removing OnShown here stops a close that starts before the open lerp finishes from
            // later sending OnStoreOpened to the tiles.
            LerpToggle.OnLerpComplete -= OnShown;

            foreach (var tile in Tiles)
            {
                tile.OnStoreClosing();
            }

            LerpToggle.SetIsOnWithComplete(false, OnCloseComplete);
        }

        private void OnCloseComplete(object sender, LerpCompleteArgs args)
        {
            if (!args.IsOn)
            {
                LerpToggle.OnLerpComplete -= OnCloseComplete;

                foreach (var tile in Tiles)
                {
                    tile.OnStoreClosed();
                }

                // Closed fires only after every tile has received OnStoreClosed and the close lerp
                // has reached off; the panel is then deactivated.
                if (Closed != null) Closed(this, EventArgs.Empty);
                SetActive(false);
            }
        }

        public void OnPurchaseComplete(IStoreTile storeTile, PurchaseResult purchaseResult)
        {
            // On success the local inventory is updated at once: a missing item is created with
            // quantity zero, then the purchased quantity is added, so the cap check below sees the
            // new count. With a cap of 1, the count goes from 0 to 1 and the tile no longer
            // qualifies.
            if (purchaseResult.Resolution == PurchaseResult.ResolutionT.Succeeded)
            {
                var displayData = storeTile.StoreDisplayData;
                var itemLink = MTSingleton<StoreSkuDatabase>.Instance.Get(displayData.ItemLinkGuid, "StorePanel.OnPurchaseComplete");
                if (XDebug.Verify(itemLink != null))
                {
                    var item = GlobalSingleton<ClientController>.Instance.PlayerData.Inventory.GetByTypeGuid(itemLink.Guid);
                    if (item == null)
                    {
                        item = new Item(DBID.Invalid, itemLink.Guid, 0);
                        GlobalSingleton<ClientController>.Instance.PlayerData.Inventory.Add(item);
                    }

                    item.Quantity += purchaseResult.Quantity;
                }
            }

            // A tile that stops qualifying is handed to OnNotQualifiedToShow only when it is the
            // tile currently holding the StoreConfirmation state; clearing the state first unzooms
            // it.
            if (!IsQualifiedToShow(storeTile))
            {
                var confirmedStoreTile = ModalStates.Instance.GetActorForState<MonoBehaviour>(ModalState.StoreConfirmation) as IStoreTile;
                if (ReferenceEquals(confirmedStoreTile, storeTile))
                {
                    ModalStates.Instance.Clear(ModalState.StoreConfirmation);
                    storeTile.OnNotQualifiedToShow();
                }
            }
        }

        public void OnPurchaseOfferExpired(IStoreTile tile)
        {
            // Re-runs the qualification rules and shows or hides the tile to match.
            tile.SetActive(IsQualifiedToShow(tile));
        }

        public void SetInfoText(string titleKey, string infoKey)
        {
            InfoTitle.VerifySetText(titleKey);
            InfoText.VerifySetText(infoKey);
        }

        public void SelectTile(IStoreTile tile)
        {
            // Selection is refused while another confirmation is active and for tiles that are not
            // zoomable, such as headers.
            if (ModalStates.Instance.IsActive(ModalState.StoreConfirmation))
            {
                return;
            }

            if (!tile.IsZoomable)
            {
                return;
            }

            // onStoreConfirmationCleared runs whenever this state is cleared, from any caller, and
            // undoes the selection.
            ModalStates.Instance.Set(ModalState.StoreConfirmation, tile.MonoBehaviour, onStoreConfirmationCleared);
            XDebug.Verify(selectedTile == null);
            selectedTile = tile;

            // The modal state is set before this and before UpdateScrollButtonVisibility, so both
            // scroll buttons hide while the tile is zoomed.
            doSelectAnimation(StoreConfirmAnimationTime);

            tile.Zoom();

            // Blocks clicks on the scroll buttons while a tile is zoomed;
            // onStoreConfirmationCleared turns this back on.
            ScrollButtonsGraphicRaycaster.enabled = false;
            UpdateScrollButtonVisibility();
        }

        private void onStoreConfirmationCleared()
        {
            if (XDebug.Verify(selectedTile != null))
            {
                selectedTile.Unzoom();
                selectedTile = null;
            }

            ScrollRect.enabled = true;
            ScrollButtonsGraphicRaycaster.enabled = true;
            // Tiles animate back over the same time used to select, unlike Show, which snaps them.
            resetTilePositions(StoreConfirmAnimationTime);
            UpdateScrollButtonVisibility();
        }

        public void OnPointerClickBackground()
        {
            // While a redemption or purchase is processing, background clicks leave the
            // confirmation in place.
            if (!ModalStates.Instance.IsActive(ModalState.StoreConfirmationProcessing))
            {
                ModalStates.Instance.Clear(ModalState.StoreConfirmation);
            }
        }

        public void OnPointerClick(IStoreTile tile, PointerEventData eventData)
        {
            SelectTile(tile);
        }

        public void DisplayErrorText(string text)
        {
            ErrorText.text = text;
            ErrorTextAnimator.SetTrigger(AnimatorParamDisplayError);
        }

        /// <summary>
        /// Hooked up as a UI button event action.
        /// </summary>
        public void PageRight()
        {
            SetScrollRectVelocity(ScrollRect, new Vector2(-PageVelocity, 0f));
        }

        /// <summary>
        /// Hooked up as a UI button event action.
        /// </summary>
        public void PageLeft()
        {
            SetScrollRectVelocity(ScrollRect, new Vector2(PageVelocity, 0f));
        }

        public void OnScrollValueChanged()
        {
            UpdateScrollButtonVisibility();
        }

        private void UpdateScrollButtonVisibility()
        {
            if (!ModalStates.Instance.IsActive(ModalState.StoreConfirmation))
            {
                // The left button shows once content has scrolled more than 10 units. The right
                // button shows while more than 10 units of content remain past the viewport: with
                // content 1000 wide and viewport 400, x = -300 gives 300 < 590 (shown) and x =
                // -595 gives 595 < 590 (hidden).
                ScrollLeftButtonLerpToggle.IsOn =
                    ScrollRect.content.localPosition.x < -10f;

                ScrollRightButtonLerpToggle.IsOn =
                    -ScrollRect.content.localPosition.x <
                    ScrollRect.content.rect.width - ScrollRect.viewport.rect.width - 10f;
            }
            else
            {
                ScrollLeftButtonLerpToggle.IsOn = false;
                ScrollRightButtonLerpToggle.IsOn = false;
            }
        }

        private static void SetScrollRectVelocity(ScrollRect scrollRect, Vector2 velocity)
        {
            // Keeps the normalized position strictly inside 0 and 1 before the velocity is
            // applied.
            scrollRect.horizontalNormalizedPosition =
                Mathf.Clamp(scrollRect.horizontalNormalizedPosition, 0.0001f, 0.9999f);
            scrollRect.velocity = velocity;
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        private void getCenterEndPosition(float viewWidth, RectTransform contentRect, RectTransform tileRectTransform, Vector2 zoomOffset, out Vector3 position)
        {
            // With a SelectedTileTarget, the target's world position is converted into the tile's
            // AnimRoot space; without one, the viewport's centre is used. zoomOffset is added in
            // both cases.
            if (SelectedTileTarget != null)
            {
                position = tileRectTransform.InverseTransformPoint(SelectedTileTarget.position);
                position += new Vector3(zoomOffset.x, zoomOffset.y);
            }
            else
            {
                var local = ScrollRect.viewport.transform.TransformPoint(
                    (Vector3)ScrollRect.viewport.rect.center + (Vector3)zoomOffset);

                position = tileRectTransform.InverseTransformPoint(local);
            }
        }

        private void getSelectEndPosition(float viewWidth, RectTransform contentRect, RectTransform tileRectTransform, int ii, int center,
            out Vector3 position)
        {
            // Tiles after the selected index move one viewport width right of their rect x, and
            // earlier tiles move one width left. With a view 800 wide and rect x = -100, they go
            // to 700 and -900 respectively. y is set to the content's centre.
            var localPosition = ii > center
                ? new Vector3(tileRectTransform.rect.x + viewWidth, contentRect.rect.center.y, 0f)
                : new Vector3(tileRectTransform.rect.x - viewWidth, contentRect.rect.center.y, 0f);

            position = localPosition;
        }

        private void doSelectAnimation(float animTime)
        {
            // Scrolling is stopped and disabled so that the ScrollRect does not move the content
            // while the tiles animate.
            ScrollRect.StopMovement();
            ScrollRect.enabled = false;

            var viewWidth = ScrollRect.viewport.rect.width;

            // If the selected tile is not in Tiles, nothing is animated, but scrolling stays
            // disabled until the confirmation clears.
            var center = Tiles.FindIndex(tile => tile == selectedTile);
            if (!XDebug.Verify(center >= 0))
            {
                return;
            }

            for (var ii = 0; ii < Tiles.Count; ++ii)
            {
                var tile = Tiles[ii];
                if (tile == selectedTile)
                {
                    Vector3 position;
                    getCenterEndPosition(viewWidth, ScrollRect.content, tile.AnimRoot, tile.ZoomOffset, out position);

                    // The selected tile slides to its target point; every other tile uses
                    // getSelectEndPosition. All paths use local positions and cubic easing.
                    AnimPath.Animate(tile.AnimRoot.gameObject,
                                     new[] { new AnimPath.Node(position, animTime, AnimPath.FieldFlags.CubicPos) },
                                     null,
                                     AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.PositionLocal);
                }
                else
                {
                    Vector3 position;
                    getSelectEndPosition(viewWidth, ScrollRect.content, tile.AnimRoot, ii, center, out position);

                    AnimPath.Animate(tile.AnimRoot.gameObject,
                                     new[] { new AnimPath.Node(position, animTime, AnimPath.FieldFlags.CubicPos) },
                                     null,
                                     AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.PositionLocal);
                }
            }
        }

        private void resetTilePositions(float animTime)
        {
            // A positive time animates every tile's AnimRoot back to the local origin; zero or
            // less sets it there at once.
            if (animTime > 0f)
            {
                for (var ii = 0; ii < Tiles.Count; ++ii)
                {
                    AnimPath.Animate(Tiles[ii].AnimRoot.gameObject,
                                     new[] { new AnimPath.Node(Vector3.zero, animTime, AnimPath.FieldFlags.CubicPos) },
                                     null,
                                     AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.PositionLocal);
                }
            }
            else
            {
                for (var ii = 0; ii < Tiles.Count; ++ii)
                {
                    Tiles[ii].AnimRoot.localPosition = Vector3.zero;
                }
            }
        }
    }
}
