/*
 * Fills a slot in the store list with a header entry that StorePanel creates and lays out like a
 * tile. It only stores the panel and display data given to Initialize, and every lifecycle, zoom
 * and qualification call returns without doing anything. Because IsZoomable is false,
 * StorePanel.SelectTile returns before setting a confirmation, so Zoom and Unzoom are not reached
 * through selection.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class StoreHeader : MonoBehaviour, IStoreTile
    {
        /// <summary>
        /// StorePanel moves this transform during selection animations and resets it to the origin
        /// afterwards, even though the header itself never zooms.
        /// </summary>
        public RectTransform animRoot;
        public Boolean IsActiveSelf
        {
            get { return gameObject.activeSelf; }
        }

        public void SetActive(Boolean active)
        {
            gameObject.SetActive(active);
        }

        public StorePanel StorePanel { get; private set; }                      // from IStoreTile
        public StoreDisplayData StoreDisplayData { get; private set; }          // from IStoreTile

        public MonoBehaviour MonoBehaviour { get { return this; } }             // from IStoreTile

        public Boolean IsZoomable           // from IStoreTile
        {
            // False makes StorePanel.SelectTile return early, so clicking the header never starts
            // a confirmation.
            get { return false; }
        }

        public RectTransform AnimRoot
        {
            get { return animRoot; }
        }

        public Vector2 ZoomOffset
        {
            get { return Vector2.zero; }
        }

        // INITIALIZATION //////////////////////////////////////////////////////////////////////////
        /// <summary>Implements IStoreTile</summary>
        public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
        {
            // StorePanel later reads StoreDisplayData for qualification (ItemLink) and for
            // matching ShowStoreRequest targets (Name).
            StorePanel = storePanel;
            StoreDisplayData = storeDisplayData;
        }


        /// <summary>Implements IStoreTile</summary>
        public void OnStoreOpening()
        {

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
        public void OnNotQualifiedToShow()
        {

        }

        public void Zoom()
        {
        }

        public void Unzoom()
        {
        }
    }
}
