/*
 * Adapts an editor card to the zoomable-object interface by storing one zoomed pose and one
 * unzoomed pose, each with a duration, and passing them to the card's Zoom and Unzoom. The state
 * checks defer to the card: it can zoom while idle and unzoom while zoomed.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    internal class EditorCardZoomAdapter : IZoomableObject
    {
        protected BaseEditorCard Card;

        protected Vector3 ZoomPosition;
        protected Quaternion ZoomRotation;
        protected Vector3 ZoomScale;
        protected float ZoomSec;

        protected Vector3 UnzoomPosition;
        protected Quaternion UnzoomRotation;
        protected Vector3 UnzoomScale;
        protected float UnzoomSec;

        protected Action<bool> OnZoom;

        public bool IsZoomed { get { return this.Card.IsZoomed; } }

        /// <summary>
        /// Position, rotation and lossy scale are read from the transforms once here, so moving
        /// them later does not affect the adapter; durations come from the game database's editor
        /// zoom and unzoom speeds, and no callback is set.
        /// </summary>
        public EditorCardZoomAdapter(BaseEditorCard card, Transform zoomTransform, Transform unzoomTransform) : this(card, zoomTransform.position, zoomTransform.rotation, zoomTransform.lossyScale, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, unzoomTransform.position, unzoomTransform.rotation, unzoomTransform.lossyScale, GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed, null) { }
        /// <summary>
        /// Same as above, but with caller-given durations.
        /// </summary>
        public EditorCardZoomAdapter(BaseEditorCard card, Transform zoomTransform, float zoomSec, Transform unzoomTransform, float unzoomSec) : this(card, zoomTransform.position, zoomTransform.rotation, zoomTransform.lossyScale, zoomSec, unzoomTransform.position, unzoomTransform.rotation, unzoomTransform.lossyScale, unzoomSec, null) { }
        public EditorCardZoomAdapter(BaseEditorCard card, Vector3 zoomPosition, Quaternion zoomRotation, Vector3 zoomScale, float zoomSec, Vector3 unzoomPosition, Quaternion unzoomRotation, Vector3 unzoomScale, float unzoomSec, Action<bool> onZoom = null)
        {
            Card = card;
            ZoomPosition = zoomPosition;
            ZoomRotation = zoomRotation;
            ZoomScale = zoomScale;
            ZoomSec = zoomSec;
            UnzoomPosition = unzoomPosition;
            UnzoomRotation = unzoomRotation;
            UnzoomScale = unzoomScale;
            UnzoomSec = unzoomSec;
            OnZoom = onZoom;
        }

        public bool CanBeUnzoomed() { return Card.IsZoomed; }
        public bool CanBeZoomed() { return Card.IsIdle; }

        /// <summary>
        /// The same callback is passed to both zoom and unzoom.
        /// </summary>
        public virtual void Unzoom()
        {
            Card.Unzoom(UnzoomPosition, UnzoomRotation, UnzoomScale, UnzoomSec, OnZoom);
        }

        public virtual void Zoom()
        {
            Card.Zoom(ZoomPosition, ZoomRotation, ZoomScale, null, ZoomSec, OnZoom);
        }
    }
}
