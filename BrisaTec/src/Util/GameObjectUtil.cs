/*
 * GameObject helpers that find objects by name in the active scene or under a transform, destroy
 * objects while clearing the caller's reference, build a dot-separated hierarchy path, collect
 * components from descendants, and shift render sort orders in a subtree. The proxy-aware searches
 * walk the subtree with an explicit stack. At any ProxyPrefabBase whose prefab holds the sought
 * component but is not yet instantiated, they ask it to create its instance before moving on to
 * that object's children. The removal helpers take their argument by ref, so the caller's field is
 * nulled in the same call.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Util
{
	public static class GameObjectUtil {

		/// <summary>
		/// Breadth-first search from the active scene's roots, so the shallowest match wins and
		/// null comes back when nothing matches. Enumerating a transform also yields inactive
		/// children, so inactive objects are found.
		/// </summary>
		public static GameObject SlowFindByNameIncludeInactive(string name)
		{
			List<GameObject> roots = new List<GameObject>();
			SceneManager.GetActiveScene().GetRootGameObjects(roots);
			Queue<GameObject> queue = new Queue<GameObject>(roots);
			while (queue.Count > 0)
			{
				GameObject current = queue.Dequeue();
				if (current.name == name)
					return current;

				foreach (Transform t in current.transform)
				{
					queue.Enqueue(t.gameObject);
				}
			}
			return null;
		}
			
		public static void SafeDestroy(ref GameObject gameObject)
		{
			// Unity's overloaded == treats destroyed objects as null, so a repeated call does
			// nothing.
			if (gameObject != null)
			{
				Object.Destroy(gameObject);
				gameObject = null;
			}
		}

		public static void SafeDestroy<TMonoBehaviour>(ref TMonoBehaviour behaviour) where TMonoBehaviour : MonoBehaviour
		{
			if (behaviour != null)
			{
				// Destroys the whole GameObject the behaviour sits on, not just the component.
				Object.Destroy(behaviour.gameObject);
				behaviour = null;
			}
		}

		public static void SafeDestroyMaterial(ref Material material)
		{
			if (material != null)
			{
				Object.Destroy(material);
				material = null;
			}
		}

        public static string SafeName(this GameObject obj)
        {
            return (obj == null) ? "null" : obj.name;
        }

        /// <summary>
        /// Gets the hierarchy path of the GameObject instance.
        /// </summary>
        /// <param name="gameObject">GameObject</param>
        /// <returns>String containing the hierarchy path for gameObject</returns>
        public static string HierarchyPath(this GameObject gameObject)
        {
            var builder = new StringBuilder();
            var hierarchy = new Stack<Transform>();
            // The walk goes from leaf to root and the stack reverses it, so Root > Panel > Button
            // gives "Root.Panel.Button".
            for (Transform current = gameObject.transform; current != null; current = current.parent)
                hierarchy.Push(current);

            if (hierarchy.Count > 0)
                builder.Append(hierarchy.Pop().gameObject.name);

            while (hierarchy.Count > 0)
            {
                builder.Append('.');
                builder.Append(hierarchy.Pop().gameObject.name);
            }
            return builder.ToString();
        }

        public static void GetComponentsInChildrenCreateProxies<T>(this GameObject gameObject, List<T> results) where T : Component
        {
            var descendants = new Stack<Transform>();
            descendants.Push(gameObject.transform);

            while (descendants.Count > 0)
            {
                Transform current = descendants.Pop();

                // GetComponent returns at most one T per object, so an object carrying several T
                // adds only one of them.
                T component = current.GetComponent<T>();
                if (component != null)
                    results.Add(component);

                ProxyPrefabBase proxy = current.GetComponent<ProxyPrefabBase>();
                if (proxy != null && proxy.PrefabGameObject != null)
                {
                    // Proxies whose prefab holds no T stay uninstantiated.
                    if (!proxy.IsInstantiated && proxy.PrefabGameObject.GetComponentInChildren<T>() != null)
                    {
                        proxy.CreateInstanceIfNotCreated();
                    }
                }

                // Children are pushed after the proxy step, so the walk sees the children present
                // at that moment; the stack visits siblings last-first.
                foreach (Transform child in current)
                    descendants.Push(child);
            }
        }

        public static T[] GetComponentsInChildrenCreateProxies<T>(this GameObject gameObject) where T : UnityEngine.Component
        {
            List<T> results = new List<T>();
            GetComponentsInChildrenCreateProxies<T>(gameObject, results);
            return results.ToArray();
        }

        public static T GetComponentInChildrenCreateProxies<T>(this GameObject gameObject) where T : Component
        {
            var descendants = new Stack<Transform>();
            descendants.Push(gameObject.transform);

            while (descendants.Count > 0)
            {
                Transform current = descendants.Pop();

                T component = current.GetComponent<T>();
                // Returns at the first hit in depth-first order, before the proxy check on that
                // object.
                if (component != null) return component;

                ProxyPrefabBase proxy = current.GetComponent<ProxyPrefabBase>();
                if (proxy != null && proxy.PrefabGameObject != null)
                {
                    if (!proxy.IsInstantiated && proxy.PrefabGameObject.GetComponentInChildren<T>() != null)
                    {
                        proxy.CreateInstanceIfNotCreated();
                    }
                }

                foreach (Transform child in current)
                    descendants.Push(child);
            }

            return null;
        }

        public static void GetComponentsInChildrenOnly<T>(this GameObject gameObject, bool includeInactive, List<T> components) where T : Component
        {
            gameObject.GetComponentsInChildren<T>(includeInactive, components);
            // Drops components on the object itself, leaving only those on descendants.
            components.RemoveAll(x => (x.gameObject == gameObject));
        }

        public static T[] GetComponentsInChildrenOnly<T>(this GameObject gameObject, bool includeInactive) where T : Component
        {
            return System.Array.FindAll(gameObject.GetComponentsInChildren<T>(includeInactive),
                x => x.gameObject != gameObject);
        }

        public static Transform FindTransform(Transform parent, string name)
		{
			// Depth-first pre-order recursion that includes the parent itself; the first name
			// match wins, and null comes back if there is none.
			if (parent.name.Equals(name))
			{
				return parent;
			}
			foreach (Transform t in parent)
			{
				Transform ret = FindTransform(t, name);
				if (ret != null)
				{
					return ret;
				}
			}
			return null;
		}

		public static void IncrementSortOrder(GameObject gameObject, int delta)
		{
			// Inactive objects are included, and each RendererSortOrder is told to apply its new
			// order. Canvases and particle renderers shift by the same delta, so a delta of -2
			// moves an order of 5 to 3.
			foreach (RendererSortOrder rendererSortOrder in gameObject.GetComponentsInChildren<RendererSortOrder>(true))
			{
				rendererSortOrder.orderInLayer += delta;
				rendererSortOrder.UpdateSortOrder();
			}
			foreach (Canvas canvas in gameObject.GetComponentsInChildren<Canvas>(true))
			{
				canvas.sortingOrder += delta;
			}
			foreach (ParticleSystemRenderer ps in gameObject.GetComponentsInChildren<ParticleSystemRenderer>(true))
			{
				ps.sortingOrder += delta;
			}
        }
	}
}
