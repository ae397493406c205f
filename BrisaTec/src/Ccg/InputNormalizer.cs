using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Makes input feel the same on every screen: drag threshold and scroll speeds are set in points
    /// and turned into pixels for the display's dpi; press timings come from the game database.
    /// </summary>
    public static class InputNormalizer
    {
        /// <summary>Scroll distance of one wheel step, in points.</summary>
        public const float ScrollStepPoints = 20f;

        public static float DoublePressTimeSensitivity { get { return GameDatabase.UiData.DoubleClickTimeSensitivity; } }

        public static float LongPressSeconds { get { return GameDatabase.UiData.LongPressSeconds; } }

        public static float PointsToPixels(float points)
        {
            return points * ScreenSizeCanvasScaler.EstimateViewportDpi() / 72f;
        }

        public static void Normalize()
        {
            if (EventSystem.current != null)
                EventSystem.current.pixelDragThreshold = Mathf.RoundToInt(PointsToPixels(GameDatabase.UiData.TouchDragThresholdPoints));
        }

        public static void Normalize(ScrollRect scrollRect, float directionalMultiplier = 1f)
        {
            if (scrollRect != null) scrollRect.scrollSensitivity = PointsToPixels(ScrollStepPoints) * directionalMultiplier;
        }

        public static void Normalize(Dropdown dropdown)
        {
            if (dropdown != null && dropdown.template != null) Normalize(dropdown.template.GetComponent<ScrollRect>());
        }

        /// <summary>A right click; with includeLongPress, a left press held for LongPressSeconds counts too.</summary>
        public static bool IsAltMouseButtonClicked(PointerEventData eventData, bool includeLongPress = false)
        {
            return eventData.button == PointerEventData.InputButton.Right
                || (includeLongPress && eventData.button == PointerEventData.InputButton.Left && Time.unscaledTime - eventData.clickTime >= LongPressSeconds);
        }

        public static bool IsContextButtonClicked(PointerEventData eventData)
        {
            return eventData.button == PointerEventData.InputButton.Right;
        }
    }
}
