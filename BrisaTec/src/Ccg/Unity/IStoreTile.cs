/*
 * A store tile gets its panel and display data through Initialize. It then receives callbacks as
 * the store opens and closes and when it is not qualified to show, and it can zoom, using AnimRoot
 * and ZoomOffset.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public interface IStoreTile
    {
        bool IsActiveSelf { get; }
        MonoBehaviour MonoBehaviour { get; }
        StorePanel StorePanel { get; }
        StoreDisplayData StoreDisplayData { get; }
        bool IsZoomable { get; }
        RectTransform AnimRoot { get; }
        Vector2 ZoomOffset { get; }

        void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData);
        void SetActive(bool active);
        void OnStoreOpening();
        void OnStoreOpened();
        void OnStoreClosing();
        void OnStoreClosed();
        void OnNotQualifiedToShow();
        void Zoom();
        void Unzoom();
    }
}
