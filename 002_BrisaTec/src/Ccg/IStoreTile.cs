using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// An entry in the store panel's tile row.
    /// </summary>
    public interface IStoreTile
    {
        StorePanel StorePanel { get; }
        StoreDisplayData StoreDisplayData { get; }
        MonoBehaviour MonoBehaviour { get; }
        Boolean IsZoomable { get; }
        RectTransform AnimRoot { get; }
        Vector2 ZoomOffset { get; }
        void SetActive(Boolean active);
        void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData);
        void OnStoreOpening();
        void OnStoreOpened();
        void OnStoreClosing();
        void OnStoreClosed();
        void OnNotQualifiedToShow();
        void Zoom();
        void Unzoom();
    }
}
