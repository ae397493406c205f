using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Where a zoomed card goes: the main card sits at MainTarget, an alt-zoomed card beside it; with
    /// clicks enabled, a click on the zoom area unzooms the alt card.
    /// </summary>
    public class ZoomTarget : MonoBehaviour, IPointerClickHandler
    {
        public Transform MainTarget;
        public GameObject ClickArea;

        public BaseCard Main { get; private set; }
        public BaseCard Alt { get; private set; }

        public void SetMain(BaseCard card) { Main = card; }

        public void SetAlt(BaseCard card) { Alt = card; }

        public void GetMainCardPosition(out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            var t = MainTarget != null ? MainTarget : transform;
            position = t.position;
            rotation = t.rotation;
            scale = t.localScale;
        }

        public void OnUnzoom(BaseCard card)
        {
            if (Main == card) Main = null;
            if (Alt == card) { Alt = null; EnableClick(false); }
        }

        public void Unzoom()
        {
            Main = null;
            Alt = null;
            EnableClick(false);
        }

        public void EnableClick(bool enable)
        {
            if (ClickArea != null) ClickArea.SetActive(enable);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Alt != null) Alt.AltUnzoom();
        }
    }
}
