/*
 * Moves a draft option card to the zoom target and back, built on the base zoom adapter. Zoom
 * records the card's current world pose as the return pose, hides tooltips through the container,
 * and registers a CardZoom modal state whose end callback unzooms the card; Unzoom clears that
 * modal state.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Copied from EditorCards.cs as appropriate.
    /// </summary>
    class DraftOptionContainerZoomAdapter : EditorCardZoomAdapter
    {
        private DraftOptionContainer container;

        public DraftOptionContainerZoomAdapter(
            DraftOptionContainer container,
            BaseEditorCard card,
            Transform zoomTransform,
            Transform unzoomTransform,
            Vector3 unzoomedCardScale,
            Action<bool> onZoom = null)
            : base(
                  card,
                  zoomTransform.position,
                  zoomTransform.rotation,
                  zoomTransform.lossyScale,
                  GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed,
                  unzoomTransform.position,
                  unzoomTransform.rotation,
                  Vector3.Scale(unzoomTransform.lossyScale, unzoomedCardScale),
                  GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed,
                  onZoom)
        {
            this.container = container;
        }

        public override void Zoom()
        {
            // The card may have been lerped forward by selectAnimate since construction, so the
            // unzoom pose is captured fresh from where it sits now.
            UnzoomPosition = Card.transform.position;
            UnzoomRotation = Card.transform.rotation;
            UnzoomScale = Card.transform.lossyScale;

            container.OnCardZoomBegin();
            base.Zoom();
            ModalStates.Instance.Set(ModalState.CardZoom, Card, OnCardZoomEnd);
        }

        public override void Unzoom()
        {
            base.Unzoom();
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        private void OnCardZoomEnd()
        {
            // Calls base.Unzoom rather than Unzoom, so the CardZoom state is not cleared again
            // from inside its own end callback.
            if (CanBeUnzoomed())
                base.Unzoom();
        }
    }
}
