using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// Class for additional gizmo helpers. Only avaialble in Editor mode.
    /// </summary>
    public static class MGizmos
    {
        /// <summary>
        /// The camera is cached only by DrawPanDepthGizmo and IsOnScreen, so DrawPanIndicator draws
        /// its camera line only after one of them has run.
        /// </summary>
        private static Camera cam;
        private static MConfig _config;

        /// <summary>
        /// Draws a gizmo showing the falloff range of a sound/object
        /// </summary>
        /// <param name="position"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public static void DrawFalloffGizmo(Vector3 position, float min, float max)
        {
            // The inner (min) radius is drawn green and the outer (max) radius cyan, both
            // translucent, so overlapping spheres stay visible.
            Gizmos.color = new Color(0, 1, 0, 0.4f);
            Gizmos.DrawWireSphere(position, min);

            SixAchsisGizmo(position, min, new Color(1, 0, 0, 0.8f));

            Gizmos.color = new Color(0, 1, 1, 0.4f);
            Gizmos.DrawWireSphere(position, max);
        }

        /// <summary>
        /// Draws six short lines starting at the given position, in each direction.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="radius"></param>
        /// <param name="col"></param>
        public static void SixAchsisGizmo(Vector3 position, float radius, Color col)
        {
            Gizmos.color = col;

            Vector3 start = position;
            Vector3 end = position;

            start.x += radius;
            end.x -= radius;
            // The ends are world positions, so the lines are drawn in world space.
            Gizmos.DrawLine(start, end);

            start = position;
            end = position;
            start.y += radius;
            end.y -= radius;
            Gizmos.DrawLine(start, end);

            start = position;
            end = position;
            start.z += radius;
            end.z -= radius;
            Gizmos.DrawLine(start, end);
        }

        /// <summary>
        /// Draws the flat panning depth curve, the pan depth, a grid and the flat margins in ViewPort space.
        /// </summary>
        public static void DrawPanDepthGizmo()
        {
            if (cam == null)
            {
                cam = Camera.main;
            }
            if (_config == null)
            {
                _config = MConfig.GetConfig();
            }

            Gizmos.color = new Color(1, 0, 0);


            // Draws one segment per pair of adjacent keys, so a curve with fewer than two keys
            // draws nothing.
            for (int i = 0; i < MManager.Config.FlatPanningDebth.keys.Length - 1; i++)
            {
                Keyframe current = MManager.Config.FlatPanningDebth.keys[i];
                Keyframe next = MManager.Config.FlatPanningDebth.keys[i + 1];

                //does this curve have easing?
                if (current.outTangent != 0 || next.inTangent != 0)
                {
                    //cut segment in parts
                    float stepLength = (next.time - current.time) / 20;

                    // Eased segments are split into 20 straight pieces to follow the curve shape.
                    // For keys at time 0 and 1, each piece spans 0.05.
                    for (int s = 0; s < 20; s++)
                    {
                        float time1 = current.time + s * stepLength;
                        float time2 = current.time + (1 + s) * stepLength;

                        float value1 = MManager.Config.FlatPanningDebth.Evaluate(time1);
                        float value2 = MManager.Config.FlatPanningDebth.Evaluate(time2);

                        Gizmos.color = new Color(1, 1, 0, 1);
                        // Curve time 0..1 maps to the right half of the screen (x 0.5..1), and the
                        // next line mirrors it to the left half. For example, time 0.4 gives x 0.7
                        // and x 0.3.
                        DrawViewPortLine(new Vector2(0.5f + (time1 / 2), value1), new Vector2(0.5f + (time2 / 2), value2));

                        Gizmos.color = new Color(0, 1, 0, 1);
                        DrawViewPortLine(new Vector2(0.5f - (time1 / 2), value1), new Vector2(0.5f - (time2 / 2), value2));
                    }
                }
                else
                {
                    //no easing, draw straight line
                    Gizmos.color = new Color(1, 0, 0, 1);
                    DrawViewPortLine(new Vector2(0.5f + (current.time / 2), current.value), new Vector2(0.5f + (next.time / 2), next.value));
                    Gizmos.color = new Color(0, 1, 0, 1);
                    DrawViewPortLine(new Vector2(0.5f - (current.time / 2), current.value), new Vector2(0.5f - (next.time / 2), next.value));
                }
            }

            Gizmos.color = new Color(1, 0, 1, 1);
            // Pan depth uses the same mapping as the curve, so 0.5 draws vertical lines at x 0.75
            // and x 0.25.
            float panValue = 0.5f + MManager.Config.PanDebth / 2;
            DrawViewPortLine(new Vector2(panValue, 0), new Vector2(panValue, 1));
            DrawViewPortLine(new Vector2(1 - panValue, 0), new Vector2(1 - panValue, 1));

            DrawViewPortGrid(4, new Color(0, 0, 1, 0.5f));

            // Margins are insets from every screen edge. A margin of 0.1 gives a rectangle from
            // 0.1 to 0.9 on both axes.
            Vector2 vpTopLeft = new Vector2(_config.FlatInnerMargin, _config.FlatInnerMargin);
            Vector2 vpBottomRight = new Vector2(1 - _config.FlatInnerMargin, 1 - _config.FlatInnerMargin);
            DrawViewportRect(vpTopLeft, vpBottomRight, new Color(0, 1f, 0.7f, 0.8f));

            vpTopLeft = new Vector2(_config.FlatOuterMargin, _config.FlatOuterMargin);
            vpBottomRight = new Vector2(1 - _config.FlatOuterMargin, 1 - _config.FlatOuterMargin);
            DrawViewportRect(vpTopLeft, vpBottomRight, new Color(1f, 0.5f, 0.2f, 0.8f));
        }

        /// <summary>
        /// Draws a gizmo showing the distance between an object and a listener.
        /// </summary>
        /// <param name="pan"></param>
        /// <param name="distance"></param>
        public static void DrawDistanceIndicator(float pan, float distance)
        {
            // Pan -1..1 maps to viewport x 0..1: -1 gives 0, 0 gives 0.5 and 1 gives 1. Distance
            // is clamped so the marker stays on screen.
            pan = 0.5f + pan / 2;
            distance = Mathf.Clamp01(distance);
            Gizmos.color = Color.magenta;
            DrawViewPortLine(new Vector2(distance, 0), new Vector2(distance, 0.2f));
            Gizmos.color = Color.red;
            DrawViewPortLine(new Vector2(pan, 0.2f), new Vector2(distance, 0));
        }

        /// <summary>
        /// Draws a gizmo showing the stereo positioning of a sound/object.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="pan"></param>
        public static void DrawPanIndicator(Vector3 position, float pan)
        {
            pan = 0.5f + pan / 2;
            Gizmos.color = new Color(1, 0, 0, 0.7f);
            DrawViewPortLine(new Vector2(pan, 0), new Vector2(pan, 0.2f));

            if (cam != null)
            {
                Gizmos.color = new Color(1, 0.7f, 0.2f, 0.7f);
                DrawViewPortLine(new Vector2(pan, 0.2f), cam.WorldToViewportPoint(position));
            }

            Gizmos.color = new Color(1, 0.5f, 0.5f, 0.4f);
            Gizmos.DrawLine(position, ViewPortToWorld(pan, 0.2f));
        }

        /// <summary>
        /// Returns true if a given position is in the viewport
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public static bool IsOnScreen(Vector3 position)
        {
            if (cam == null)
            {
                cam = Camera.main;
            }

            // With no main camera, cam stays null and this call throws.
            Vector3 vp = cam.WorldToViewportPoint(position);
            // The bounds are inclusive, so a point exactly on a screen edge counts as on screen.
            return vp.z > 0 && vp.x >= 0 && vp.x <= 1 && vp.y >= 0 && vp.y <= 1;
        }

        /// <summary>
        /// Returns a world position given in ViewPort coordinates
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static Vector3 ViewPortToWorld(Vector2 input)
        {
            return ViewPortToWorld(input.x, input.y);
        }

        /// <summary>
        /// Returns a world position given in ViewPort coordinates
        /// </summary>
        public static Vector3 ViewPortToWorld(float x, float y)
        {
            // Reads Camera.main on every call; this local hides the cached field.
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Each point is placed one unit beyond the near clip plane, so the lines sit just
                // in front of the camera and are not clipped.
                return cam.ViewportToWorldPoint(new Vector3(x, y, (cam.nearClipPlane + 1)));
            }
            else
            {
                // Without a main camera every point becomes zero, so lines collapse to a single
                // point.
                return MUtil.VectorZero;
            }
        }

        /// <summary>
        /// Draws a grid in ViewPort space
        /// </summary>
        /// <param name="divisions"></param>
        /// <param name="color"></param>
        public static void DrawViewPortGrid(int divisions, Color color)
        {
            // One division or fewer has no inner lines. For 4 divisions, lines are drawn at 0.25,
            // 0.5 and 0.75.
            if (divisions <= 1)
            {
                return;
            }

            // The caller's gizmo color is saved and restored afterwards.
            Color oldCol = Gizmos.color;
            Gizmos.color = color;
            float step = 1f / divisions;

            for (int i = 1; i < divisions; i++)
            {
                float v = i * step;
                DrawViewPortLine(new Vector2(v, 0), new Vector2(v, 1));
                DrawViewPortLine(new Vector2(0, v), new Vector2(1, v));
            }

            Gizmos.color = oldCol;
        }

        /// <summary>
        /// Draws a gizmo line in ViewPort space.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public static void DrawViewPortLine(Vector2 start, Vector2 end)
        {
            Gizmos.DrawLine(ViewPortToWorld(start), ViewPortToWorld(end));
        }

        /// <summary>
        /// Draws a gizmo rectangle in ViewPort space
        /// </summary>
        /// <param name="vpTopLeft"></param>
        /// <param name="vpBottomRight"></param>
        /// <param name="col"></param>
        public static void DrawViewportRect(Vector2 vpTopLeft, Vector2 vpBottomRight, Color col)
        {
            Color oldCol = Gizmos.color;
            Gizmos.color = col;

            //left
            DrawViewPortLine(new Vector2(vpTopLeft.x, vpTopLeft.y), new Vector2(vpTopLeft.x, vpBottomRight.y));
            //top
            DrawViewPortLine(new Vector2(vpTopLeft.x, vpTopLeft.y), new Vector2(vpBottomRight.x, vpTopLeft.y));
            //right
            DrawViewPortLine(new Vector2(vpBottomRight.x, vpBottomRight.y), new Vector2(vpBottomRight.x, vpTopLeft.y));
            //bottom
            DrawViewPortLine(new Vector2(vpBottomRight.x, vpBottomRight.y), new Vector2(vpTopLeft.x, vpBottomRight.y));

            Gizmos.color = oldCol;
        }
    }
}
