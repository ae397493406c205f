// Stand-in for the Unity engine (module UIModule), written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform { }
    public static class RectTransformUtility { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class CanvasRenderer : Component { }
    public class RectOffset { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public class Font : Object { }
    public class Sprite : Object { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
}
