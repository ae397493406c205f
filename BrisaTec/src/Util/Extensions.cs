using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

using XDebug = BrisaTec.Util.XDebug;


namespace BrisaTec.Util
{
	public static class Extensions
	{
		// ==================================================================================================================
		// System, generic utils

		public static int GetFieldCount(this Type type)
		{
			BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

			var fields = type.GetFields(flags);

			return fields.Length;
		}

		// ==================================================================================================================
		// Utils for objects in a scene
		public static bool ExistsInScene(this UnityEngine.Object unityObj)
		{
			return unityObj != null;
		}

		public static bool ExistsInScene<T>(this T interfaceOnUnityObj)
		{
			if (interfaceOnUnityObj == null)
			{
				return false;
			}

			// This is really annoing, but necessary for various unity objects
			UnityEngine.Object unityObj = interfaceOnUnityObj as UnityEngine.Object;

			// The cast lets Unity's == apply. A non-Unity object, or a destroyed one, gives false.
			return unityObj != null;
		}

		/// <summary>
		/// Only NaN is rejected; infinities count as valid.
		/// </summary>
		public static bool IsValid(this Vector3 vec)
		{
			return !(float.IsNaN(vec.x) || float.IsNaN(vec.y) || float.IsNaN(vec.z));
		}

		public static bool IsValid(this Quaternion quat)
		{
			return !(float.IsNaN(quat.w) || float.IsNaN(quat.x) || float.IsNaN(quat.y) || float.IsNaN(quat.z));
		}

		// ==================================================================================================================
		// Utils for Unity specific types
		public static void GetScreenCorners(this RectTransform rectTransform, Camera camera, Vector3[] fourCornersArray)
		{
			// fourCornersArray needs at least four elements, and its values are overwritten in
			// place with screen points.
			rectTransform.GetWorldCorners(fourCornersArray);
			for (int i = 0; i < 4; ++i)
			{
				fourCornersArray[i] = camera.WorldToScreenPoint(fourCornersArray[i]);
			}
		}

		/// <summary>
		/// destroys children of gameobject in context.
		/// except param is a child that won't get destroyed.
		/// except must be a child of in context.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="except"></param>
		public static void DestroyChildren(this GameObject obj, GameObject except = null)
		{
			// Children are gathered first and then destroyed. Destroy is deferred to the end of
			// the frame, so they stay in the hierarchy until then.
			List<GameObject> childrenToDestroy = new List<GameObject>();
			foreach (Transform child in obj.transform)
			{
				if (child.gameObject != except)
					childrenToDestroy.Add(child.gameObject);
			}

			childrenToDestroy.ForEach(child => GameObject.Destroy(child));
		}

		public static void DestroySiblings(this GameObject obj)
		{
			// Needs a parent; obj itself survives.
			obj.transform.parent.gameObject.DestroyChildren(except: obj);
		}

		/// <summary>
		/// True for any object whose scene is not valid, not only prefab assets.
		/// </summary>
		public static bool IsPrefab(this GameObject gameObject)
		{
			// Hackalicious, but nothing else even works, hurts my brain.
			if (!gameObject.scene.IsValid())
				return true;

			return false;
		}

		/// <summary>
		/// Executes the <see cref="ExecuteEvents.EventFunction"/> on the GameObject and any ILinkedChildren.
		/// Done recursively in a depth first search of the children and any active links.
		/// </summary>
		/// <remarks>
		/// This is not using unity's root.GetComponentsInChildren because it will not find embedded links.
		/// </remarks>
		public static void ExecuteInChildren<T>(this GameObject root, BaseEventData eventData, ExecuteEvents.EventFunction<T> callbackFunction)
			where T : IEventSystemHandler
		{
			List<GameObject> links = null;
			
			// Order: root components first, then active children depth first, then active links.
			foreach (T comp in root.GetComponents<T>())
			{
				callbackFunction(comp, eventData);
			}
			// Links are gathered before descending, so only those active at this point are
			// visited.
			foreach (ILinkedChildren lc in root.GetComponents<ILinkedChildren>())
			{
				foreach (GameObject go in lc.Links)
				{
					if (go.activeInHierarchy)
					{
						if (links == null)
						{
							links = new List<GameObject>();
						}
						links.Add(go);
					}
				}
			}
			foreach (Transform child in root.transform)
			{
				if (!XDebug.Verify(child != null))
					XDebug.Log("null child in ExecuteInChildren. root: {0}", root);
				else if (!XDebug.Verify(child.gameObject != null))
					XDebug.Log("null child.gameObject in ExecuteInChildren. root: {0}", root);
				else if (child.gameObject.activeInHierarchy)
					child.gameObject.ExecuteInChildren(eventData, callbackFunction);
			}
			if (links != null)
			{
				foreach (GameObject link in links)
				{
					link.ExecuteInChildren(eventData, callbackFunction);
				}
			}
		}

		/// <summary>
		/// RRGGBBAA order: (255, 128, 0, 255) gives "#FF8000FF".
		/// </summary>
		public static string ToHtmlColorString(this Color32 color)
		{
			return string.Format("#{0:X02}{1:X02}{2:X02}{3:X02}", color.r, color.g, color.b, color.a);
		}
	}
}
