using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class TooltipManager<T> : SceneSingleton<TooltipManager<T>> where T : MonoBehaviour, ITooltip
	{
		public RectOffset Margins;
		public Canvas DefaultCanvas;
		public RectTransform DefaultCanvasContent;
		public Canvas AboveOverlayCanvas;
		public RectTransform AboveOverlayCanvasContent;
		public T TooltipPrefab;
		public float TooltipDelay = 0.3f;

		private class Node
		{
			public IEnumerator CreateDelayedCoroutine;
			public T Tooltip;
			public Vector3 Bias;
			public Func<T, bool> SetValues;
		}

		/// <summary>
		/// Identifies a tooltip by host object and style, so one host can carry several tooltips of
		/// different styles. A null style is its own key, distinct from any named style.
		/// </summary>
		private struct Key : IEquatable<Key>
		{
			public GameObject gameObject;
			public string style;

			public Key(GameObject gameObject, string style = null)
			{
				this.gameObject = gameObject;
				this.style = style;
			}

			public override int GetHashCode()
			{
				// XOR of both hashes; a null part contributes 0.
				return (gameObject != null ? gameObject.GetHashCode() : 0) ^ (style != null ? style.GetHashCode() : 0);
			}

			public bool Equals(Key other)
			{
				return gameObject == other.gameObject && style == other.style;
			}
		}

		private Dictionary<Key, Node> lookup = new Dictionary<Key, Node>();

		public Camera DefaultCamera => DefaultCanvas != null ? DefaultCanvas.worldCamera : null;
		public Camera AboveOverlayCamera => AboveOverlayCanvas != null ? AboveOverlayCanvas.worldCamera : null;

		private CardTooltipCollection cardTooltipTemplate { get; set; }

		#region Public_Methods

		// verify default/aboveOverlay canvas settings
		protected void Start()
		{
			XDebug.Verify(DefaultCanvas != null && DefaultCanvas.worldCamera != null && DefaultCanvasContent != null);
			XDebug.Verify(AboveOverlayCanvas != null && AboveOverlayCanvas.worldCamera != null && AboveOverlayCanvasContent != null);
		}

		public static void Clear()
		{
			if (IsInstantiated)
			{
				Instance.clearAll();
			}
		}

		// this static method will return margins for the above overlay canvas, which is intended to display card previews.
		// we use some reasonable default marging (in case TooltipManager is not instantiated)
		public static RectOffset GetMargins()
		{
			// Fallback of 10 units on each side so layout code still works before the manager
			// exists.
			return IsInstantiated ? Instance.Margins : new RectOffset(10, 10, 10, 10);
		}

		public static void ShowTooltip(GameObject rootObject, Vector3 bias, Func<T, bool> setValues)
		{
			// I need rootObject, because I need a lookup to check whether tooltip needs to be activated
			// I used parent, but that has one drawback its calling point needs to produce representation, e.g. have description text
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				Instance.showTooltip(rootObject, null, bias, setValues);
			}
		}

		// this method clones a tooltip definied by template (as opposed to instantiating template), this will save on some instantiation time if tooltip definition is complex
		// please note, only instantiation is saved, the initialzation of cloned tooltip has to happen until tooltip is shown
		public static void ShowTooltip(GameObject rootObject, Vector3 bias, T tooltip, Func<T, bool> setValues = null)
		{
			// I need rootObject, because I need a lookup to check whether tooltip needs to be activated
			// I used parent, but that has one drawback its calling point needs to produce representation, e.g. have description text
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				Instance.showTooltip(rootObject, null, bias, tooltip, null, setValues);
			}
		}

		public static void ShowTooltip(GameObject rootObject, Vector3 bias, T tooltip, string style, Func<T, bool> setValues = null)
		{
			// I need rootObject, because I need a lookup to check whether tooltip needs to be activated
			// I used parent, but that has one drawback its calling point needs to produce representation, e.g. have description text
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				Instance.showTooltip(rootObject, null, bias, tooltip, style, setValues);
			}
		}

		public static void ShowTooltipEx(GameObject rootObject, Vector3 bias, T tooltip, string style, float delay = -1, Func<T, bool> setValues = null)
		{
			// I need rootObject, because I need a lookup to check whether tooltip needs to be activated
			// I used parent, but that has one drawback its calling point needs to produce representation, e.g. have description text
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				var manager = Instance;
				Transform parent = null;

				// Hosts on the AboveOverlay layer get their tooltip on the overlay canvas; if that
				// content is missing it falls back to the default canvas.
				if (rootObject.layer == Layers.AboveOverlay)
				{
					if (XDebug.Verify(manager.AboveOverlayCanvasContent != null))
					{
						parent = manager.AboveOverlayCanvasContent;
					}
				}

				if (parent == null)
				{
					parent = manager.DefaultCanvasContent;
				}

				manager.showTooltip(rootObject, parent, bias, tooltip, style, setValues, delay);
			}
		}

		public static void UpdateTooltip(GameObject rootObject, Vector3 bias, string style, Func<T, bool> setValues = null)
		{
			// I need rootObject, because I need a lookup to check whether tooltip needs to be activated
			// I used parent, but that has one drawback its calling point needs to produce representation, e.g. have description text
			if (!XDebug.Verify(rootObject != null))
			{
				return;
			}

			if (IsInstantiated)
			{
				var manager = Instance;
				Transform parent = null;

				if (rootObject.layer == Layers.AboveOverlay)
				{
					if (XDebug.Verify(manager.AboveOverlayCanvasContent != null))
					{
						parent = manager.AboveOverlayCanvasContent;
					}
				}

				if (parent == null)
				{
					parent = manager.DefaultCanvasContent;
				}

				manager.updateTooltip(rootObject, parent, bias, style, setValues);
			}
		}

		public static bool IsTooltipVisible(GameObject rootObject, string style = null)
		{
			return IsInstantiated ? Instance.isTooltipVisible(rootObject, style) : false;
		}

		// I do not need style here. I would either need to keep track where they get shown to make sure 
		// I can hide them all at once'
		public static void HideTooltip(GameObject rootObject)
		{
			if (!IsInstantiated)
			{
				return;
			}

			Instance.hideTooltips(rootObject);
		}

		// I assume we would want to call this when switching screens. E.g. we do not want stay open after screen went away
		public static void HideAll()
		{
			if (!IsInstantiated)
			{
				return;
			}

			Instance.hideTooltips((GameObject)null);
		}

		// is final tooltip needs to be closed explicitly, we can advertise global predicate.
		// This will guarantee that only some tooltips are selected for closure
		public static void HideAll(Func<T, bool> predicate)
		{
			if (!IsInstantiated)
			{
				return;
			}

			Instance.hideTooltips(predicate);
		}

		public static void HideAll(string style)
		{
			if (!IsInstantiated)
			{
				return;
			}

			Instance.hideTooltips(style);
		}

		#endregion Public_Methods

		#region Private_Methods

		private void showTooltip(GameObject rootObject, Transform parent, Vector3 bias, Func<T, bool> setValues, float delay = -1)
		{
			var key = new Key(rootObject);

			var node = lookup.GetOrAdd(key);
			node.Bias = bias;
			node.SetValues = setValues;

			// A negative delay means the TooltipDelay setting is used; zero still waits one frame
			// through WaitForSeconds.
			if (delay < 0)
			{
				delay = TooltipDelay;
			}

			// if we do find the tooltip (it was created) than try to assign it some values
			if (node.Tooltip != null)
			{
				var shouldShow = setTooltipValues(node);
				// if not, that means we do not not want to show that tooltip. remove that entry and destroy tooltip
				if (!shouldShow)
				{
					// note: destroy/remove is kind of code duplication, but is better than cascading ifs for several cases
					lookup.Remove(key);
					destroyTooltip(node);
				}
				else
				{
					// we may have been fading out, reverse that
					node.Tooltip.FadeIn();
				}

				return;
			}

			// this is the case if we are creating a tooltip for the first time
			if (node.CreateDelayedCoroutine == null)
			{
				// Only one delayed creation runs per key; repeated show calls during the delay
				// just refresh Bias and SetValues, which the coroutine reads when it fires.
				node.CreateDelayedCoroutine = tooltipCreateDelayed(rootObject, parent, TooltipPrefab, delay);
				StartCoroutine(node.CreateDelayedCoroutine);
			}
		}

		private void showTooltip(GameObject rootObject, Transform parent, Vector3 bias, T template, string style, Func<T, bool> setValues, float delay = -1)
		{
			// I need rootObject, because I need a lookup to check whether tooltip needs to be activated
			// I used parent, but that has one drawback its calling point needs to produce representation, e.g. have description text
			if (!XDebug.Verify(rootObject != null && template != null))
			{
				return;
			}

			var key = new Key(rootObject, style);

			var node = lookup.GetOrAdd(key);
			node.Bias = bias;
			node.SetValues = setValues;

			if (delay < 0)
			{
				delay = TooltipDelay;
			}

			// if we do find the tooltip (it was created) than try to assign it some values
			if (node.Tooltip != null)
			{
				var shouldShow = setTooltipValues(node);
				// if not, that means we do not not want to show that tooltip. remove that entry and destroy tooltip
				if (!shouldShow)
				{
					// note: destroy/remove is kind of code duplication, but is better than cascading ifs for several cases
					lookup.Remove(key);
					destroyTooltip(node);
				}
				else
				{
					// we may have been fading out, reverse that
					node.Tooltip.FadeIn();
				}

				return;
			}

			// this is the case if we are creating a tooltip for the first time
			if (node.CreateDelayedCoroutine == null)
			{
				node.CreateDelayedCoroutine = tooltipCreateDelayed(rootObject, parent, template, delay, style);
				StartCoroutine(node.CreateDelayedCoroutine);
			}
		}

		private bool updateTooltip(GameObject rootObject, Transform parent, Vector3 bias, string style, Func<T, bool> setValues)
		{
			// I need rootObject, because I need a lookup to check whether tooltip needs to be activated
			// I used parent, but that has one drawback its calling point needs to produce representation, e.g. have description text
			if (!XDebug.Verify(rootObject != null))
			{
				return false;
			}

			var key = new Key(rootObject, style);

			if (!lookup.TryGetValue(key, out Node node))
			{
				return false;
			}

			// Note: this can happen if tooltip is being created with delay, rather than it is done instantly. for now we just return (silent)
			if (node.Tooltip == null)
			{
				return false;
			}

			node.Bias = bias;
			node.SetValues = setValues;

			// Reparents when the host moves between the overlay layer and the default canvas after
			// the tooltip was shown.
			if (node.Tooltip.transform.parent != parent)
			{
				node.Tooltip.transform.SetParent(parent);
			}

			var shouldShow = setTooltipValues(node);
			// if not, that means we do not not want to show that tooltip. remove that entry and destroy tooltip
			if (!shouldShow)
			{
				lookup.Remove(key);
				destroyTooltip(node);
				return false;
			}

			return true;
		}

		private static bool setTooltipValues(Node node)
		{
			// A null SetValues keeps the tooltip shown; a callback returning false makes the caller
			// remove and destroy it.
			var shouldShow = true;

			if (node.SetValues != null)
			{
				shouldShow = node.SetValues.Invoke(node.Tooltip);
			}

			// The bias is applied even when the tooltip is about to be destroyed, which is
			// harmless because it runs before removal.
			node.Tooltip.SetBias(node.Bias);
			return shouldShow;
		}

		private IEnumerator tooltipCreateDelayed(GameObject rootObject, Transform parent, T prefab, float delay, string style = null)
		{
			if (!XDebug.Verify(prefab != null))
			{
				yield break;
			}

			yield return new WaitForSeconds(delay);

			var key = new Key(rootObject, style);

			// The entry may have been removed by a hide call during the wait; then nothing is
			// created. A tooltip that already exists is also left untouched.
			if (lookup.ContainsKey(key))
			{
				var node = lookup[key];

				if (node.Tooltip == null)
				{
					// Cleared before instantiating so that a later show with no live tooltip can
					// start a fresh delayed creation.
					node.CreateDelayedCoroutine = null;

					if (parent == null)
					{
						parent = rootObject.transform;
					}

					// Parent falls back to the host's own transform only when no canvas content
					// was passed, which is the case for the plain ShowTooltip overloads.
					node.Tooltip = Instantiate<T>(prefab, parent, false);
					node.Tooltip.gameObject.SetActive(true);

					var shouldShow = setTooltipValues(node);
					// if not, that means we do not not want to show that tooltip. remove that entry and destroy tooltip
					if (!shouldShow)
					{
						// note: destroy/remove is kind of code duplication, but is better than cascading ifs for several cases
						lookup.Remove(key);
						destroyTooltip(node);
						yield break;
					}

					node.Tooltip.OnFade = isOn => onTooltipFade(isOn, node);
					node.Tooltip.FadeIn();
				}
			}

			yield break;
		}

		private static void destroyTooltip(TooltipManager<T>.Node node)
		{
			if (node != null && node.Tooltip != null)
			{
				node.Tooltip.Destroy();
				node.Tooltip = null;
			}
		}

		// once the tooltip has faded out, it gets destroyed
		private void onTooltipFade(bool isOn, Node node)
		{
			if (!isOn)
			{
				destroyTooltip(node);
			}
		}

		private bool isTooltipVisible(GameObject rootObject, string style)
		{
			var key = new Key(rootObject, style);
			return lookup.ContainsKey(key);
		}

		private void hideTooltips(GameObject rootObject)
		{
			List<KeyValuePair<Key, Node>> toRemove = null;

			// I have this check, because we treat TooltipManager as global object and I have seen case where tooltip objects can outlive original hosts
			foreach (var pair in lookup)
			{
				// A host that has been destroyed or has left the scene is always collected,
				// whatever the filter, so a tooltip cannot outlive its host; a null rootObject
				// collects every entry.
				if (rootObject == null || pair.Key.gameObject == null || !pair.Key.gameObject.ExistsInScene() || pair.Key.gameObject == rootObject)
				{
					XList.GetAndCreateIfNull(ref toRemove).Add(pair);
				}
			}

			hideTooltips(toRemove);
		}

		private void hideTooltips(string style)
		{
			List<KeyValuePair<Key, Node>> toRemove = null;

			// I have this check, because we treat TooltipManager as global object and I have seen case where tooltip objects can outlive original hosts
			foreach (var pair in lookup)
			{
				// A null style collects every entry; string.Compare returning 0 matches equal
				// styles, including two nulls.
				if (style == null || pair.Key.gameObject == null || !pair.Key.gameObject.ExistsInScene() || string.Compare(pair.Key.style, style) == 0)
				{
					XList.GetAndCreateIfNull(ref toRemove).Add(pair);
				}
			}

			hideTooltips(toRemove);
		}

		private void hideTooltips(Func<T, bool> predicate)
		{
			List<KeyValuePair<Key, Node>> toRemove = null;

			// I have this check, because we treat TooltipManager as global object and I have seen case where tooltip objects can outlive original hosts
			foreach (var pair in lookup)
			{
				// The predicate receives the Tooltip, which is null for entries still waiting on
				// delayed creation.
				if (predicate == null || pair.Key.gameObject == null || !pair.Key.gameObject.ExistsInScene() || predicate.Invoke(pair.Value.Tooltip))
				{
					XList.GetAndCreateIfNull(ref toRemove).Add(pair);
				}
			}

			hideTooltips(toRemove);
		}

		/// <summary>
		/// Entries leave the lookup at once, so IsTooltipVisible turns false immediately even while
		/// a tooltip is still fading out. Pending creations are stopped, and live tooltips fade and
		/// are destroyed when the fade reports off.
		/// </summary>
		private void hideTooltips(List<KeyValuePair<Key, Node>> toRemove)
		{
			if (toRemove != null)
			{
				foreach (var pair in toRemove)
				{
					lookup.Remove(pair.Key);

					var value = pair.Value;

					if (value != null)
					{
						if (value.Tooltip != null)
						{
							// The fade callback is set again here because a tooltip removed before
							// it ever finished creating would otherwise have no callback to
							// destroy it.
							value.Tooltip.OnFade = isOn => onTooltipFade(isOn, value);
							value.Tooltip.FadeOut();
						}
						else if (value.CreateDelayedCoroutine != null)
						{
							StopCoroutine(value.CreateDelayedCoroutine);
							value.CreateDelayedCoroutine = null;
						}
					}
				}
			}
		}

		private void clearAll()
		{
			// Destroys right away without fading, and stops pending creations so they cannot
			// instantiate after the lookup is emptied.
			foreach (var pair in lookup)
			{
				if (pair.Value != null)
				{
					var node = pair.Value;

					if (node != null)
					{
						if (node.CreateDelayedCoroutine != null)
						{
							StopCoroutine(node.CreateDelayedCoroutine);
							node.CreateDelayedCoroutine = null;
						}

						destroyTooltip(node);
					}
				}
			}

			lookup.Clear();
		}

		#endregion Private_Methods

		public CardTooltipCollection GetOrCreateCardTooltipCollectionTemplate()
		{
			// The template is created once and cached; later calls return the same instance.
			if (cardTooltipTemplate != null)
			{
				return cardTooltipTemplate;
			}

			if (!XDebug.Verify(GameDatabase.Instance.prefabs.CardTooltipCollection != null && DefaultCanvasContent))
			{
				return null;
			}

			// Kept under the default canvas content but invisible, non-blocking and
			// non-interactive, so it can be cloned without showing up.
			cardTooltipTemplate = Instantiate(GameDatabase.Instance.prefabs.CardTooltipCollection, DefaultCanvasContent);

			if (XDebug.Verify(cardTooltipTemplate.CanvasGroup != null))
			{
				// turn alpha of template completely off
				cardTooltipTemplate.CanvasGroup.alpha = 0;
				// make big card preview not obstruct view of things beneath it, i.e. disable its ray casting
				cardTooltipTemplate.CanvasGroup.blocksRaycasts = false;
				// make big card unresponsive to any kind of events (including drag, scroll, etc) 
				cardTooltipTemplate.CanvasGroup.interactable = false;

				// move template away from Canvas, well actually away by one horizontal unit of Canvas 
				var rectTransform = cardTooltipTemplate.GetComponent<RectTransform>();

				if (XDebug.Verify(rectTransform != null))
				{
					// Placed one canvas width to the right so it sits outside the visible area
					// even if alpha changes.
					rectTransform.localPosition = new Vector2(DefaultCanvasContent.rect.width, 0);
				}
			}

			return cardTooltipTemplate;
		}

		/// <summary>
		/// Returns the usable rectangle of the default canvas content inside the margins, with its
		/// centre as origin. For an 800 by 600 rect with margins of 10, TR is (390, 290), BL is
		/// (-390, -290), and the size is 780 by 580.
		/// </summary>
		public bool GetCanvasCoordinates(out Vector2 canvasTR, out Vector2 canvasBL, out float canvasWidth, out float canvasHeight)
		{
			canvasTR = canvasBL = Vector2.zero;
			canvasWidth = canvasHeight = 0;

			var canvasRect = DefaultCanvasContent;
			if (!XDebug.Verify(canvasRect != null))
			{
				return false;
			}

			var margins = GetMargins();
			canvasTR = new Vector2((canvasRect.rect.width / 2.0f) - margins.right, (canvasRect.rect.height / 2.0f) - margins.top);
			canvasBL = new Vector2(-((canvasRect.rect.width / 2.0f) - margins.left), -((canvasRect.rect.height / 2.0f) - margins.bottom));

			// Clamped at zero so margins larger than the canvas give an empty area rather than a
			// negative one.
			canvasWidth = XMath.Max(canvasTR.x - canvasBL.x, 0);
			canvasHeight = XMath.Max(canvasTR.y - canvasBL.y, 0);

			// An area of 100 units or less on either axis is treated as unusable and reported as
			// failure, even though the out values stay filled.
			if (!XDebug.Verify(canvasWidth > 100 && canvasHeight > 100))
			{
				return false;
			}

			return true;
		}
	}
}
