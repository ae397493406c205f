/*
 * Keeps objects inside the main camera's viewport and tests whether they fit. The clamp helpers
 * take the edge at half an extent from the centre and convert it to viewport space. If that edge
 * fails the predicate against a padded bound, they move the point back in world space so the edge
 * lies on the bound. Each public clamp checks the upper edge against 1 minus padding first, then
 * the lower edge against 0 plus padding. The IsFullyInViewport family makes the same edge test
 * without moving anything.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public static class ViewportClamp
	{
		/// <summary>
		/// The edge is offset by half of additionalScaleY along the object's local y (dyMultiplier
		/// is 1 for the top and -1 for the bottom), so the object's rotation and scale apply. When
		/// the edge is out of bounds, the position is set to the clamped edge point at the same
		/// viewport x and depth. It is then stepped back by the same local offset so that the edge,
		/// not the centre, sits on the bound.
		/// </summary>
		private static void Vertical(Camera camera, IPosition iposition, float additionalScaleY, float dyMultiplier, float viewportBound, Func<float, float, bool> isInBounds)
		{
			Vector3 dposition = new Vector3(0f, additionalScaleY * .5f * dyMultiplier, 0f);
			Vector3 position = iposition.Transform.TransformPoint(dposition);
			Vector3 viewportPosition = camera.WorldToViewportPoint( position );
			if ( !isInBounds(viewportPosition.y, viewportBound ) )
			{
				viewportPosition.y = viewportBound;
				iposition.Position = camera.ViewportToWorldPoint( viewportPosition );
				iposition.Position = iposition.Transform.TransformPoint(-dposition);
			}
		}

		public static void Vertical(Transform obj, float additionalScaleY, float viewportPadding = 0f)
		{
			var camera = Camera.main;
			TransformPosition iposition = new TransformPosition( obj );
			// Top is clamped before bottom, so an object taller than the padded viewport ends up
			// with its bottom clamp applied last.
			Vertical(camera, iposition, additionalScaleY, 1, 1 - viewportPadding, XFunc.LessThan);
			Vertical(camera, iposition, additionalScaleY, -1, 0 + viewportPadding, XFunc.GreaterThan);
		}

		public static void Vertical(IPosition iposition, float additionalScaleY, float viewportPadding = 0f)
		{
			var camera = Camera.main;
			Vertical(camera, iposition, additionalScaleY, 1, 1 - viewportPadding, XFunc.LessThan);
			Vertical(camera, iposition, additionalScaleY, -1, 0 + viewportPadding, XFunc.GreaterThan);
		}

		/// <summary>
		/// Unlike Vertical, the half-width offset runs along world x and uses lossyScale.x; for
		/// example, lossyScale.x 2 and additionalScaleX 1.5 put the edge 1.5 units from the centre.
		/// The viewport z is kept, so the clamped point stays at the same camera depth.
		/// </summary>
		private static Vector3 Horizontal(Camera camera, Vector3 position, Vector3 lossyScale, float additionalScaleX, float dxMultiplier, float viewportBound, Func<float, float, bool> isInBounds)
		{
			Vector3 adjustedposition = position;
			adjustedposition.x += lossyScale.x * additionalScaleX * .5f * dxMultiplier;

			Vector3 viewportPosition = camera.WorldToViewportPoint(adjustedposition);
			if (!isInBounds(viewportPosition.x, viewportBound))
			{
				viewportPosition.x = viewportBound;
				Vector3 worldClampedPosition = camera.ViewportToWorldPoint(viewportPosition);

				// inset back to the offset
				worldClampedPosition.x -= lossyScale.x * additionalScaleX * .5f * dxMultiplier;

				return worldClampedPosition;
			}
			return position;
		}

		public static Vector3 Horizontal(Vector3 position, Vector3 lossyScale, float additionalScaleX, float viewportPadding = 0f)
		{
			var camera = Camera.main;
			// With a padding of 0.05 the bounds are 0.95 on the right and 0.05 on the left.
			position = Horizontal(camera, position, lossyScale, additionalScaleX, 1, 1 - viewportPadding, XFunc.LessThan);
			position = Horizontal(camera, position, lossyScale, additionalScaleX, -1, 0 + viewportPadding, XFunc.GreaterThan);
			return position;
		}

		public static void Horizontal(Transform obj, float additionalScaleX, float viewportPadding = 0f)
		{
			var camera = Camera.main;
			obj.position = Horizontal(camera, obj.position, obj.lossyScale, additionalScaleX, 1, 1 - viewportPadding, XFunc.LessThan);
			obj.position = Horizontal(camera, obj.position, obj.lossyScale, additionalScaleX, -1, 0 + viewportPadding, XFunc.GreaterThan);
		}

		/// <summary>
		/// The Transform overloads pass lossyScale times scale as the full extent, and the private
		/// checks step only half of it from the centre to the edge.
		/// </summary>
		public static bool IsFullyInViewportX(Transform obj, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportX(obj.position, obj.rotation, obj.lossyScale.x * scale, viewportPadding);
		}
		public static bool IsFullyInViewportX(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportLeft(position, rotation, scale, viewportPadding) && IsFullyInViewportRight(position, rotation, scale, viewportPadding);
		}

		public static bool IsFullyInViewportY(Transform obj, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportY(obj.position, obj.rotation, obj.lossyScale.y * scale, viewportPadding);
		}
		public static bool IsFullyInViewportY(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportTop(position, rotation, scale, viewportPadding) && IsFullyInViewportBottom(position, rotation, scale, viewportPadding);
		}

		public static bool IsFullyInViewportLeft(Transform obj, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportLeft(obj.position, obj.rotation, obj.lossyScale.x * scale, viewportPadding);
		}
		public static bool IsFullyInViewportLeft(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportX(position, rotation, scale, -1f, 0f + viewportPadding, XFunc.GreaterThan);
		}

		public static bool IsFullyInViewportRight(Transform obj, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportRight(obj.position, obj.rotation, obj.lossyScale.x * scale, viewportPadding);
		}
		public static bool IsFullyInViewportRight(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportX(position, rotation, scale, 1f, 1f - viewportPadding, XFunc.LessThan);
		}

		public static bool IsFullyInViewportTop(Transform obj, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportTop(obj.position, obj.rotation, obj.lossyScale.y * scale, viewportPadding);
		}
		public static bool IsFullyInViewportTop(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportY(position, rotation, scale, 1f, 1f - viewportPadding, XFunc.LessThan);
		}

		public static bool IsFullyInViewportBottom(Transform obj, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportBottom(obj.position, obj.rotation, obj.lossyScale.y * scale, viewportPadding);
		}
		public static bool IsFullyInViewportBottom(Vector3 position, Quaternion rotation, float scale, float viewportPadding = 0f)
		{
			return IsFullyInViewportY(position, rotation, scale, -1f, 0f + viewportPadding, XFunc.GreaterThan);
		}

		/// <summary>
		/// With no main camera every IsFullyInViewport check reports false.
		/// </summary>
		private static bool IsFullyInViewportX(Vector3 position, Quaternion rotation, float scale, float dxMultiplier, float viewportBounds, Func<float, float, bool> isInBounds)
		{
			if (Camera.main == null)
			{
				return false;
			}
			var edgePosition = position;
			edgePosition.x += scale * dxMultiplier * .5f;
			var screenpoint = Camera.main.WorldToViewportPoint(edgePosition);
			return isInBounds(screenpoint.x, viewportBounds);
		}

		private static bool IsFullyInViewportY(Vector3 position, Quaternion rotation, float scale, float dyMultiplier, float viewportBounds, Func<float, float, bool> isInBounds)
		{
			if (Camera.main == null)
			{
				return false;
			}
			var edgePosition = position;
			// The vertical edge follows the given rotation's up axis, while the horizontal check
			// offsets only along world x.
			edgePosition += rotation * Vector3.up * scale * dyMultiplier * .5f;
			var screenpoint = Camera.main.WorldToViewportPoint(edgePosition);
			return isInBounds(screenpoint.y, viewportBounds);
		}
	}
}
