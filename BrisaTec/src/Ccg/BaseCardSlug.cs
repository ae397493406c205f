/*
 * Shows a card as a flat entry in a collection grid, with a full editor card kept as a hidden
 * child that appears after a hover delay together with its tooltips. Init must run first, because
 * most members reach through Card. Focus starts a delayed coroutine that positions the card,
 * activates it and turns on a lerp component. Unfocus turns the lerp off, and the lerp's
 * completion callback then deactivates the card. Pointer and drag events go to the source card's
 * container or to a slug container, and are handled locally only when neither exists. The slug
 * also acts as the child card's own container, answering zoom and unzoom and returning neutral
 * values for everything else.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// In the deck editor collection grid, "CardSlug" is the flat representation of a card. When the slug is hovered,
    /// the full BaseEditorCard is shown after a delay together with its tooltips. The slug also handles
    /// focus/unfocusing and forwards clicks and drag/drop to its containers.
    /// </summary>
    public abstract class BaseCardSlug : MonoBehaviour, IEditorCardContainer, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerEnterHandler, IPointerExitHandler
    {
        #region TMPro Objects
        public TMPro.TextMeshProUGUI Name;
        public RawImage Art;
        public Canvas Canvas;
        public Image Background;
        #endregion
        /// <summary>
        /// Taken from this same GameObject in Init. Show and hide are driven through its IsOn flag,
        /// and its completion event is what deactivates the card.
        /// </summary>
        private LerpToggleEditorCard CardLerp;
        /// <summary>
        /// Handle of the pending delayed show, or null when none is running. DelayedShowCard sets
        /// it back to null when it finishes.
        /// </summary>
        private Coroutine DelayedShowCardCoroutine;
        public BaseEditorCard Card;
        /// <summary>
        /// Static, so it is shared by every slug and goes up once on each Focus call on any of
        /// them.
        /// </summary>
        private static int ShowIdx;
        #region Public Properties 
        public abstract BaseEditorCard InstantiateCard();
        public abstract float ArtInverseAspectRatio { get; }
        /// <summary>
        /// Reads through Card, so it throws if Init has not set Card yet.
        /// </summary>
        public CardData CardData { get { return Card.CardData; } }
        /// <summary>
        /// False when the card has no data, instead of throwing on the null.
        /// </summary>
        public bool IsPathSlug
        {
            get
            {
                CardData data = CardData;
                return data != null && data.UsePathCard;
            }
        }
        public BaseEditorCard SourceCard { get; set; }
        /// <summary>
        /// The container is derived from SourceCard each time, so it is null whenever no source
        /// card is set.
        /// </summary>
        public IEditorCardContainer Container => SourceCard != null ? SourceCard.container : null; 
        public ISlugContainer SlugContainer { get; set; }
        #endregion
        protected Material artMaterialInstance;
        private Vector3 cardScale = Vector3.one;
        /// <summary>
        /// The setter also writes the scale onto Card's transform, so it needs Card to be set.
        /// </summary>
        public Vector3 CardScale
        {
            get => cardScale;
            set
            {
                cardScale = value;
                Card.transform.localScale = cardScale;
            }
        }
        /// <summary>
        /// Logs and returns when data is null. Otherwise it builds a card with a count of 1. The
        /// gallery is enabled only when a ClientController exists and allows this guid. The result
        /// goes to Init(BaseEditorCard).
        /// </summary>
        public void Init(CardData data, bool phantom = false)
        {
            if ( !XDebug.Verify(data != null))
            {
                return;
            }
            BaseEditorCard card = InstantiateCard();
            bool showGallery = ClientController.IsInstantiated && ClientController.Instance.AllowGallery(data.guid);
            card.info = new EditorCardInfo(data.guid, 1, true, showGallery, phantom);
            card.Setup(false, true);

            Init(card);
        }
        /// <summary>
        /// Parents the card under the slug and hides it. Setting the card's container to this makes
        /// the card's zoom and unzoom callbacks come back to this slug.
        /// </summary>
        public virtual void Init(BaseEditorCard card)
        {
            Card = card;

            Card.transform.SetParent(transform);
            Card.transform.localRotation = Quaternion.identity;
            CardScale = GameDatabase.Instance.uiData.CardSlugTooltipScale;
            Card.SetActive(false);
            Card.container = this;

            // name
            Name.text = Localization.Get(CardData.name).ToUpper();
            // Falls back to the path card type text only for path slugs whose localized name is
            // empty and that are default relics.
            if (IsPathSlug && string.IsNullOrEmpty(Name.text) && CardDatabase.Instance.Relics.IsDefaultRelic(CardData.guid))
            {
                Name.text = CardData.LocalizedPathCardTypeString;
            }

            name = $"CardSlug({CardData.name})";

            // art
            if (artMaterialInstance == null)
            {
                // Copied once per slug so the texture offset and scale set below change only this
                // slug's art. A later Init reuses the same copy.
                artMaterialInstance = Instantiate(Art.material);
                Art.material = artMaterialInstance;
            }

            if (CardData.slug.IsValid)
            {
                // Gets the slug texture from CardData plus an offset and scale fitted to
                // ArtInverseAspectRatio, and applies all three to the art material.
                CardUtil.GetSlugTexture(CardData, ArtInverseAspectRatio, out Texture2D art, out Vector2 artOffset, out Vector2 artScale);
                Art.texture = art;
                Art.material.mainTextureOffset = artOffset;
                Art.material.mainTextureScale = artScale;
            }

            // background
            Background.material = new Material(GameDatabase.UiData.CardSlugBackgroundMaterials[(int)CardData.burn]);

            // When this component is missing, the card can never be shown by Focus, because
            // DelayedShowCard and HideTooltip both need CardLerp.
            CardLerp = GetComponent<LerpToggleEditorCard>();
            if (CardLerp != null)
            {
                CardLerp.EditorCard = card;
                CardLerp.OnLerpComplete += OnCardLerpComplete;
            }
            else
            {
                XDebug.LogWarning("CardLerp null");
            }
        }
        /// <summary>
        /// Frees the copied art material and unsubscribes from the lerp event, so the lerp holds no
        /// reference back to this slug.
        /// </summary>
        protected void onDestroy()
        {
            GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);

            if (CardLerp != null)
            {
                CardLerp.OnLerpComplete -= OnCardLerpComplete;
            }
        }
        /// <summary>
        /// Repositions only when the card is idle and its tooltips are currently visible; otherwise
        /// it does nothing.
        /// </summary>
        public void Redraw()
        {
            if (Card.IsIdle && CardTooltipCollection.IsTooltipVisible(Card.gameObject))
            {
                positionCardAndTooltips();
            }
        }

        /// <summary>
        /// Hook for subclasses to change the collider size used for placement. The base version
        /// leaves it unchanged.
        /// </summary>
        protected virtual void adjustCardSize(ref Vector3 cardSize)
        {

        }

        /// <summary>
        /// Works out where the card and its tooltips should go next to the slug, and stores the
        /// result in Card.TooltipPosition.
        /// </summary>
        protected void positionCardAndTooltips()
        {
            Vector3 parentScale = transform.lossyScale;

            // determine parent scale, where 1 unit = 0.5 pixel
            if (XDebug.Verify(Canvas != null))
            {
                RectTransform rect = Canvas.GetComponent<RectTransform>();
                if (XDebug.Verify(rect != null))
                {
                    // The scale is lossyScale times the canvas size, halved. For example, a
                    // lossyScale of (0.01, 0.01, 1) on an 800×600 canvas gives (4, 3, 0.5). If the
                    // canvas or its RectTransform is missing, the raw lossyScale is used instead.
                    parentScale = new Vector3(parentScale.x * rect.sizeDelta.x, parentScale.y * rect.sizeDelta.y, 1f) * 0.5f;
                }
            }

            Vector3 cardSize = Card.Collider.size;
            adjustCardSize(ref cardSize);

            // determine the best position
            CardPositioningParams cardPositioningParams = new CardPositioningParams();
            cardPositioningParams.TooltipOffset = new Vector3(0.02f, 0.02f, 0f);
            cardPositioningParams.ViewportPaddingYpt = 35f;
            cardPositioningParams.CardZOffset = -0.5f;

            Card.TooltipPosition = CardPositioning.PositionCard(
                            Card.gameObject,
                            Card.CardData,
                            default(SAbilities),
                            Card.CardData.Energy,
                            true,
                            false,
                            transform.position,
                            parentScale,
                            new EditorCardPosition(Card),
                            cardSize,
                            null,
                            cardPositioningParams);
        }
        protected void resetCanvasMesh(Component obj)
        {
            CanvasMesh canvasMesh = obj.gameObject.GetComponent<CanvasMesh>();
            if (canvasMesh != null)
            {
                canvasMesh.Reset();
            }
        }
        protected void resetTypogenicMesh(TypogenicText text)
        {
            // need to redefine mesh to prevent cobalt/utility's collider from being deleted (and thus losing it's meta object with the proper orientation)
            text.enabled = false;
            text.enabled = true;
            text.RebuildMesh();
        }
        #region IPointerHandlers 
        /// <summary>
        /// For hover, a source card's container takes priority over the slug container. With
        /// neither set, the slug focuses itself.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Container != null)
            {
                Container.OnPointerEnter(eventData, SourceCard);
            }
            else if (SlugContainer != null)
            {
                SlugContainer.OnPointerEnter(eventData, this);
            }
            else
            {
                Focus();
            }
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            if (Container != null)
            {
                Container.OnPointerExit(eventData, SourceCard);
            }
            else if (SlugContainer != null)
            {
                SlugContainer.OnPointerExit(eventData, this);
            }
            else
            {
                Unfocus();
            }
        }
        public void OnPointerDown(PointerEventData eventData)
        {
            Focus();
        }
        public void OnPointerUp(PointerEventData eventData) {}
        /// <summary>
        /// For clicks and drags the order is reversed: the slug container is checked before the
        /// source card's container.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (SlugContainer != null)
            {
                SlugContainer.OnPointerClick(eventData, this);
                return;
            }

            if (Container != null)
            {
                Container.OnPointerClick(eventData, SourceCard);
            }
        }
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
            {
                SlugContainer.OnInitializePotentialDrag(eventData, this);
            }
            else if (Container != null)
            {
                Container.OnInitializePotentialDrag(eventData, SourceCard);
            }
        }
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
            {
                SlugContainer.OnBeginDrag(eventData, this);
            }
            else if (Container != null)
            {
                // Unfocusing first cancels any pending delayed show and hides the tooltip before
                // the container takes over the drag.
                Unfocus();
                Container.OnBeginDrag(eventData, SourceCard);
            }
        }
        public void OnDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
            {
                SlugContainer.OnDrag(eventData, this);
            }
            else if (Container != null)
            {
                Container.OnDrag(eventData, SourceCard);
            }
        }
        public void OnEndDrag(PointerEventData eventData)
        {
            if (SlugContainer != null)
            {
                SlugContainer.OnEndDrag(eventData, this);
            }
            else if (Container != null)
            {
                Container.OnEndDrag(eventData, SourceCard);
            }
        }
        #endregion
        /// <summary>
        /// Does nothing while the container is dragging a card. Each call restarts the delay, so
        /// moving across several slugs shows only the last one after a full TooltipDelay.
        /// </summary>
        public void Focus()
        {
            if(Container != null && Container.IsDraggingCard)
            {
                return;
            }
            if (SlugContainer != null)
            {
                SlugContainer.SetFocusSlug(this);
            }
            int idx = ShowIdx++;
            StopDelayedShowCardCoroutine();
            this.SafeStartSingleCoroutine(ref DelayedShowCardCoroutine, DelayedShowCard(idx));

        }
        /// <summary>
        /// Cancels a pending show and turns the lerp off. When the lerp proportion is already 0,
        /// the card is deactivated here at once instead of through the completion event.
        /// </summary>
        public void HideTooltip()
        {
            StopDelayedShowCardCoroutine();
            if (CardLerp != null)
            {
                CardLerp.IsOn = false;
                Card.ShowTooltipCollection(false, false);
                if (Mathf.Approximately(CardLerp.ConversionProportion, 0f))
                {
                    OnCardLerpComplete(false);
                }
            }
        }

        public void Unfocus()
        {
            HideTooltip();
        }

        public void Focus(bool value)
        {
            if(value)
            {
                Focus();
            }
            else
            {
                Unfocus();
            }
        }

        /// <summary>
        /// Raycasts the screen point against this canvas's GraphicRaycaster. It returns true only
        /// when the canvas's own GameObject is among the hits, and false when the canvas has no
        /// raycaster.
        /// </summary>
        public bool ContainsPoint(Vector3 point)
        {
            GraphicRaycaster gr = Canvas.GetComponent<GraphicRaycaster>();
            if (XDebug.Verify(gr != null))
            {
                PointerEventData ped = new PointerEventData(EventSystem.current);
                ped.position = point;
                List<RaycastResult> results = new List<RaycastResult>();

                gr.Raycast(ped, results);
                bool contains = false;
                foreach (RaycastResult r in results)
                {
                    if (r.gameObject == Canvas.gameObject)
                    {
                        contains = true;
                        break;
                    }
                }
                return contains;
            }
            return false;
        }
        private void OnPointerDown(object sender, EventArgs e)
        {
            // unfocus this card upon clicking outside the collection grid
            if (Card != null && Card.IsIdle && !ContainsPoint(Input.mousePosition))
            {
                // don't want to cancel a zoomed in card that was showing its tooltips
                Unfocus();
            }
        }

        /// <summary>
        /// After TooltipDelay it checks again whether showing is allowed, because a drag may have
        /// started or the slug container may have stopped allowing focus while it waited.
        /// </summary>
        private IEnumerator DelayedShowCard(int showIdx)
        {
            yield return new WaitForSeconds(GameDatabase.UiData.TooltipDelay);
            bool allow = true;
            if (Container != null && Container.IsDraggingCard)
            {
                allow = false;
            }
            if (SlugContainer != null && !SlugContainer.CanFocus)
            {
                allow = false;
            }
            // The card is placed before it is activated and the lerp turned on, so it appears at
            // its final spot.
            if (allow && CardLerp != null)
            {
                positionCardAndTooltips();
                Card.SetActive(true);
                Card.ShowTooltipCollection(true, false);
                CardLerp.IsOn = true;
            }
            DelayedShowCardCoroutine = null;
        }

        private void OnCardLerpComplete(object sender, LerpCompleteArgs args)
        {
            OnCardLerpComplete(args.IsOn);
        }

        /// <summary>
        /// Only an "off" completion deactivates the card. An "on" completion leaves it visible.
        /// </summary>
        private void OnCardLerpComplete(bool isOn)
        {
            if(!isOn)
            {
                Card.SetActive(false);
            }
        }

        public void StopDelayedShowCardCoroutine()
        {
            this.SafeStopCoroutine(ref DelayedShowCardCoroutine);
        }
        /// <summary>
        /// Uses "(null)" and GUID.Invalid when the card has no data.
        /// </summary>
        public override string ToString()
        {
            string name = "(null)";
            GUID guid = GUID.Invalid;
            CardData data = CardData;
            if(data != null)
            {
                name = data.name;
                guid = data.guid;
            }
            return $"CardSlug({name}[{guid}])";
        }
        #region IEditorCardContainer Implementation

        /// <summary>
        /// Returns null when there is no card. Otherwise it cancels any pending show and forces the
        /// lerp on. It restores the slug scale and repositions the card before zooming, so the zoom
        /// starts from the card's hover spot. The zoom callback is passed on together with the
        /// card.
        /// </summary>
        public BaseEditorCard Zoom(Transform zoomTarget, CardInfoPanel cardInfoPanel, float zoomSpeed, Action<BaseEditorCard, bool> onZoom = null)
        {
            if (Card == null)
            {
                return null;
            }
            StopDelayedShowCardCoroutine();
            CardLerp.IsOn = true;
            Card.transform.localScale = CardScale;

            positionCardAndTooltips();
            Card.Setup(false, true);
            Card.Zoom(zoomTarget, cardInfoPanel, zoomSpeed, (b) => onZoom?.Invoke(Card, b));
            return Card;
        }

        /// <summary>
        /// Stops a gallery animation still playing on the card's art, then works out where the card
        /// rests at slug scale and animates it back there.
        /// </summary>
        public void Unzoom()
        {
            if (Card != null)
            {
                if(AnimPath.GetActive(Card.artMesh.gameObject) != null) // Stop Gallery from playing for zoomed in card
                {
                    GalleryController.Instance.GalleryEnd();
                }

                // we need to calculate the card rotation proper position
                Vector3 oldPos = Card.transform.position;
                // The card's transform is temporarily set to slug scale and placed with
                // positionCardAndTooltips to get the target position. The old position and scale
                // are then restored so the unzoom animation starts from where the card currently
                // is.
                Vector3 oldScale = Card.transform.localScale;
                Card.transform.localScale = CardScale;
                positionCardAndTooltips();
                Vector3 newPos = Card.transform.position;
                Card.transform.position = oldPos;
                Card.transform.localScale = oldScale;
                Card.DisableInteractableHighlight();
                // The target world scale is the parent's lossyScale times CardScale. For example,
                // (2, 2, 1) × (0.5, 0.5, 0.5) gives (1, 1, 0.5). Without a parent, CardScale is
                // used as is.
                Vector3 cardDestScale = Vector3.Scale(Card.transform.parent != null ? Card.transform.parent.lossyScale : Vector3.one, CardScale);
                Card.Unzoom(newPos, transform.rotation, cardDestScale, GameDatabase.Instance.uiData.EditorUnzoomSpeed, (zoomed) => OnUnzoomed());
            }
        }

        /// <summary>
        /// Unfocus runs once the unzoom animation reports completion, so the card ends hidden
        /// again.
        /// </summary>
        public virtual void OnUnzoomed()
        {
            Unfocus();
        }

        /// <summary>
        /// The slug holds no selection, drag or grid navigation state, so these members return
        /// null, false, 1 or do nothing.
        /// </summary>
        public BaseEditorCard SelectedCard => null;
        public BaseEditorCard LastSelectedCard => null;
        public bool IsDraggingCard => false;
        public ParticleSystem NewCardVfx => null;
        public void Select(BaseEditorCard card) { }
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card) { }
        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card) { }
        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card) { }
        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card) { }
        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card) { }
        public void OnDrag(PointerEventData eventData, BaseEditorCard card) { }
        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card) { }
        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card) { }
        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card) { }
        public bool IsFullyInView(BaseEditorCard card) => false;
        public void ScrollToTarget(BaseEditorCard card, bool instant) { }
        public void SetLastSelectedCard(BaseEditorCard card) { }
        public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap) => null;
        public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap) => null;
        public float GetCanvasScaleFactor() => 1;
        /// <summary>
        /// Forwards unzoom completion to the source card's container, if there is one.
        /// </summary>
        public void OnUnzoomed(BaseEditorCard card)
        {
            if (Container != null)
            {
                Container.OnUnzoomed(SourceCard);
            }
        }
        #endregion
    }
    /// <summary>
    /// Text build settings with IsEditor set to true, shared through the static DefaultInstance.
    /// </summary>
    public class BuildCardTextDataBaseEditorCard : BuildCardTextDataBase
    {
        public override bool IsEditor => true;
        public static readonly BuildCardTextDataBaseEditorCard DefaultInstance = new BuildCardTextDataBaseEditorCard();
    }
}
