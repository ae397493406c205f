/*
 * Geometry helpers for UI and 2D work: rect containment, a point-in-convex-polygon test built on
 * the sign of a 2D cross product, a RectTransform converted to a screen rect through Camera.main,
 * a point mapped between RectTransforms via screen space, and Margin scaling.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

namespace BrisaTec.Util
{
    public static class Geometry
    {
			public static bool Contains(this Rect containingRect, Rect other)
			{
                // Inclusive on every edge, so a rect contains itself.
                return other.xMin >= containingRect.xMin && other.xMax <= containingRect.xMax
                    && other.yMin >= containingRect.yMin && other.yMax <= containingRect.yMax;
			}

			public static bool ConvexContains(Vector3[] vertices, Vector3 point)
			{
                if (vertices.Length <= 2)
                {
					return false;
                }

				// The point is inside when it lies on the same side of every edge, including the
				// closing edge from the last vertex back to the first; only x and y are used, and
				// a zero result counts as non-negative. For the unit square
				// (0,0),(1,0),(1,1),(0,1) and the point (0.5,0.5), the first edge gives 0.5, which
				// is positive.
				bool startSignNegative = Geometry.DotSign2d(point, vertices[0], vertices[1]) < 0;
				for(var i = 2; i < vertices.Length; ++i)
				{
					bool currentSignNegative = Geometry.DotSign2d(point, vertices[i - 1], vertices[i]) < 0;
					if (currentSignNegative != startSignNegative)
                    {
                        return false;
                    }
				}

                bool closingSignNegative = Geometry.DotSign2d(point, vertices[vertices.Length - 1], vertices[0]) < 0;
                return closingSignNegative == startSignNegative;
			}

			public static float DotSign2d(Vector3 p1, Vector3 p2, Vector3 p3)
			{
				// Calculate the cross product of (p1 - p3) and (p2 - p3)
				return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
			}

			public static Rect RectTransformToScreenSpace(RectTransform transform)
			{
				Vector3[] worldCorners = new Vector3[4];
				transform.GetWorldCorners(worldCorners);
				// World corners come bottom-left, top-left, top-right, bottom-right, so corners 0
				// and 2 span the rect, and corner 0's screen position becomes the origin.
				worldCorners[0] = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[0]);
				worldCorners[2] = RectTransformUtility.WorldToScreenPoint(Camera.main, worldCorners[2]);
				float width = XMath.Abs(worldCorners[2].x - worldCorners[0].x);
				float height = XMath.Abs(worldCorners[2].y - worldCorners[0].y);
				return new Rect(worldCorners[0].x, worldCorners[0].y, width, height);
			}
            
			public static Vector2 TransformPoint(this RectTransform sourceRect, Camera camera, Vector2 localPosition, RectTransform destRect)
			{
                var worldPosition = sourceRect.TransformPoint(localPosition);
                // Goes from local to world, then to screen pixels with the given camera, then into
                // destRect's local space.
                var cameraPosition = camera.WorldToScreenPoint(worldPosition);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(destRect, cameraPosition, camera, out var returnPosition);
                return returnPosition;
            }

            public static Margin Scale(this Margin margin, float scale)
            {
                return new Margin(margin.Left * scale, margin.Right * scale, margin.Top * scale, margin.Bottom * scale);
            }
    }
}
