/*
 * Lets a Selectable stand in for a Selectable instantiated by a ProxyPrefabBase<T> on the same
 * object. The generic class forwards navigation queries, interactability, and pointer and
 * selection events to the proxy's Instance, and that getter creates the instance if it is missing.
 * The static helper writes Next and Previous onto a UiNavigation component on the instance.
 */
namespace BrisaTec.Util
{
	using UnityEngine;
	using UnityEngine.UI;

	public static class ProxySelectable
	{
		public static void UpdateNavigation<T> (ProxyPrefabBase<T> proxy, Selectable next, Selectable previous) where T : Selectable
		{
			// IsInstantiated is checked first so this helper never creates an instance through the
			// Instance getter.
			if (proxy.IsInstantiated)
			{
				var instance = proxy.Instance;
				if (instance != null)
				{
					var navigation = instance.gameObject.GetComponent<UiNavigation>();
					if (navigation == null)
					{
						// The component is added on demand, so later calls reuse the same
						// UiNavigation.
						navigation = instance.gameObject.AddComponent<UiNavigation>();
					}

					navigation.Next = next;
					navigation.Previous = previous;
				}
			}
		}
	}

	public class ProxySelectable<T> : Selectable where T : Selectable
	{
		public ProxyPrefabBase<T> Proxy;

		public override Selectable FindSelectableOnDown()
		{
			// Only Proxy is checked here; the Instance getter creates the instance if it has not
			// been made yet.
			if (!IsProxyInstanceAvailable) { return null; }
			else return Proxy.Instance.FindSelectableOnDown();
		}

		public override Selectable FindSelectableOnLeft()
		{
			if (!IsProxyInstanceAvailable) { return null; }
			else return Proxy.Instance.FindSelectableOnLeft();
		}

		public override Selectable FindSelectableOnRight()
		{
			if (!IsProxyInstanceAvailable) { return null; }
			else return Proxy.Instance.FindSelectableOnRight();
		}

		public override Selectable FindSelectableOnUp()
		{
			if (!IsProxyInstanceAvailable) { return null; }
			else return Proxy.Instance.FindSelectableOnUp();
		}

		public override bool IsInteractable()
		{
			if (!IsProxyInstanceAvailable) { return false; }
			else return Proxy.Instance.IsInteractable();
		}

		public override void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
		{
			Proxy.Instance.OnDeselect(eventData);
		}

		public override void OnMove(UnityEngine.EventSystems.AxisEventData eventData)
		{
			Proxy.Instance.OnMove(eventData);
		}

		public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
		{
			Proxy.Instance.OnPointerDown(eventData);
		}

		public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
		{
			Proxy.Instance.OnPointerEnter(eventData);
		}

		public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
		{
			Proxy.Instance.OnPointerExit(eventData);
		}

		public override void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
		{
			Proxy.Instance.OnPointerUp(eventData);
		}

		public override void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
		{
			Proxy.Instance.Select();
		}

		public override void Select()
		{
			Proxy.Instance.Select();
		}

		private bool IsProxyInstanceAvailable
        {
			get { return Proxy != null; }
        }

		protected override void Awake()
		{
			base.Awake();
			// Overwrites any Proxy assigned in the inspector with the component found on this
			// GameObject.
			Proxy = this.gameObject.GetComponent<ProxyPrefabBase<T>>();
			if (Proxy == null)
			{
				XDebug.LogWarning($"{this}.Proxy == null");
			}
		}
	}
}
