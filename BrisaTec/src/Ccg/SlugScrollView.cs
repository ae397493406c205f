/*
 * Lays out a list of MonoBehaviour slugs as a fanned horizontal carousel on top of a scroll view.
 * Each slug has a fixed step along the content, and the slug nearest the normalized scroll
 * position becomes current; its neighbours are pushed sideways, back in z, scaled and turned by
 * tables indexed by distance from current. Init hands over the list, and Insert, Remove and Copy
 * edit it, then call resizeContent and onScroll. resizeContent sizes the content and slug scale
 * from the view rect; onScroll picks the current slug, places or animates every slug, and reorders
 * siblings by depth. The Do*Animation methods fly all slugs into edit, copy, delete or hide poses,
 * with the callback on slug 0's animation.
 */
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Caldavo;

namespace BrisaTec.Ccg
{
	public class SlugScrollView<T> : XScrollView where T : MonoBehaviour, ISlug
	{
		/// <summary>
		/// SlugScale times the view height gives the slug scale, and Spacing times that scale gives
		/// the x step between slugs. For example, height 400 with SlugScale 1 and Spacing 0.65
		/// gives scale 400 and step 260.
		/// </summary>
		public float SlugScale = 1f;
		public float Spacing = 0.65f;
		/// <summary>
		/// Update nudges the scroll toward the current slug only once speed is at or below this
		/// value; zero or less turns centering off.
		/// </summary>
		public float CenteringThreshold = 100f;
		/// <summary>
		/// Gain applied to the squared offset, measured in slugs, when centering.
		/// </summary>
		public float CenteringVelocity = 600f;
		public float AnimationTime = 0.1f;
		public float EditAnimationTime = 0.25f;

		List<T> slugs;
		/// <summary>
		/// Slug indices ordered from largest to smallest z, cached so sortInHierarchy can skip work
		/// while the order still holds; clearing it forces a rebuild.
		/// </summary>
		List<int> hierarchyOrder = new List<int>();
		/// <summary>
		/// Placeholder step until resizeContent first computes it from the rect.
		/// </summary>
		float slugSpacing = 100f;
		
		/// <summary>
		/// -1 means no current slug; insert, copy and remove shift it so it keeps pointing at the
		/// same slug.
		/// </summary>
		int currentIndex = -1;
		/// <summary>
		/// Keeps the last positive rect width, so a rect that collapses to zero reuses it.
		/// </summary>
		float viewWidth;
		float contentWidth;

		float slugScale = 1f;

		/// <summary>
		/// Shared by every AnimPath.Animate call in this class; positions and rotations are
		/// animated in local space.
		/// </summary>
		const AnimPath.PathFlags slugAnimPathFlags = AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.PositionLocal | AnimPath.PathFlags.RotationLocal;

		// position
		public float[] OffsetsX = { 0, 0.1f, 0.2f, 0.3f, 0.4f };
		/// <summary>
		/// Optional tables for small lists, blended with the main tables by slug count in
		/// getPositionHelper; null or short tables fall back to the main values.
		/// </summary>
		public float[] OffsetsZLow;
		public float[] OffsetsZ = { -10, 20 };
		/// <summary>
		/// Past the end of OffsetsZ, z grows by ZTerm per extra step. With {-10, 20}, distance 3
		/// gives 20 + (3 - 2 + 1) * 10 = 40.
		/// </summary>
		public float ZTerm = 10f;
		public float[] ScalesLow;
		public float[] Scales = { 1, 0.8f, 0.75f, 0.715f, 0.7f };
		public float[] AnglesYLow;
		public float[] AnglesY = { 0, 5 };
		/// <summary>
		/// Blend weight is clamp((count - 2) / 2 / 4, 0, 1) with integer division first. Count 6
		/// gives 2 / 4 = 0.5, count 10 or more gives 1 (main tables only), and count 2 or fewer
		/// gives 0 (Low tables only).
		/// </summary>
		static readonly int lo_threshold = 4;

		// events
		public int Current { get { return currentIndex; } }
		/// <summary>
		/// Returns default when there is no current slug or the index is out of range.
		/// </summary>
		public T CurrentSlug { get { return (currentIndex < 0 || currentIndex >= slugs.Count) ? default(T) : slugs[currentIndex]; } }
		
		/// <summary>
		/// Fired from onScroll only when AutoSelectOnScroll is set.
		/// </summary>
		public Action OnSelect { get; set; }
		public Action OnCurrentChanged { get; set; }
		public bool AutoSelectOnScroll { get; set; }

		protected override void Start()
		{
			base.Start();
			// onScroll returns early until HasStarted, so this immediate layout is the first one
			// that takes effect.
			onScroll(Vector2.zero, true);
		}

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			// resizeContent returns false with no slugs or no usable size, and then layout is
			// skipped.
			if (resizeContent())
			{
				onScroll(Vector2.zero, immediate);
			}
		}

		// List management
		public void Init(List<T> slugs) { Clear(); this.slugs = slugs; }
		/// <summary>
		/// Destroys every slug's GameObject and empties the list object itself. Init calls this
		/// before storing the new list, so the old list is the one emptied.
		/// </summary>
		public void Clear()
		{
			hierarchyOrder.Clear();

			if (slugs != null)
			{
				foreach (T slug in slugs)
				{
					GameObject.Destroy(slug.gameObject);
				}
				slugs.Clear();
			}
			currentIndex = -1;
		}

		T createSlug(T slugPrefab)
		{
			if (!XDebug.Verify(slugPrefab != null)) { return default(T); }
			// Parented under Content, so the local positions set later are relative to the
			// content.
			T newSlug = Instantiate(slugPrefab, Content.transform);
			if (XDebug.Verify(newSlug != null))
			{
				newSlug.transform.localRotation = Quaternion.identity;
			}
			return newSlug;
		}

		public T AddSlug(T slugPrefab)
		{
			T slug = createSlug(slugPrefab);
			// No resize or relayout here, unlike InsertSlug; call RefreshSlugs once adding is
			// done.
			slugs.Add(slug);
			return slug;
		}

		public T InsertSlug(T slugPrefab, int index)
		{
			// index == Count is allowed and appends.
			if (!XDebug.Verify(index <= slugs.Count)) { return default(T); }
			T slug = createSlug(slugPrefab);
			slugs.Insert(index, slug);
			if (currentIndex >= index) { ++currentIndex; }
			if (resizeContent())
			{
				onScroll(Vector2.zero, immediate:true);
			}
			return slug;
		}

		public void RemoveSlug(int index)
		{
			if (!XDebug.Verify(index >= 0 && index < slugs.Count)) { return; }
			var slug = slugs[index];
			slugs.RemoveAt(index);
			GameObject.Destroy(slug.gameObject);
			// Removing the current slug resets to -1. The next onScroll then picks a new current,
			// sees a change, and fires the callbacks.
			if (currentIndex == index)
			{
				currentIndex = -1;
			}
			else if (currentIndex > index) { --currentIndex; }
			if (resizeContent())
			{
				onScroll(Vector2.zero, immediate: true);
			}

		}

		public T CopySlug(T slugPrefab, int index, out int newIndex)
		{
			newIndex = -1;
			if (!XDebug.Verify(index < slugs.Count)) { return default(T); }
			var origSlug = slugs[index];
			T newSlug = createSlug(slugPrefab);
			if (!XDebug.Verify(newSlug != null)) { return default(T); }
			// The copy goes right after its source, and its index is handed back through newIndex.
			slugs.Insert(index + 1, newSlug);
			newIndex = index + 1;
			if (currentIndex >= newIndex) { ++currentIndex; }
			if (resizeContent())
			{
				onScroll(Vector2.zero, immediate: true);
			}
			return newSlug;
		}

		bool resizeContent()
		{
			if (slugs == null || slugs.Count == 0) { return false; }

			var rect = this.GetComponent<RectTransform>();
			if (!XDebug.Verify(rect != null)) { return false; }
			// With a collapsed rect, the last known width is reused; with none yet, sizing gives
			// up.
			if (rect.rect.width <= 0 || rect.rect.height <= 0)
			{
				if (viewWidth == 0) { return false; }
			}
			else
			{
				viewWidth = XMath.Abs(rect.rect.width);
			}

			// Height is floored at 1 so the scale never reaches zero.
			slugScale = Math.Max(rect.rect.height, 1) * SlugScale;
			slugSpacing = slugScale * Spacing;
			// Content width is view width plus one step per gap. Slug ii sits at viewWidth / 2 +
			// ii * step, so scrolling across the extra (count - 1) * step moves the view centre
			// from slug 0 to the last slug.
			contentWidth = viewWidth + slugSpacing * ((slugs.Count > 0) ? (slugs.Count - 1) : 0);
			Content.sizeDelta = new Vector2(contentWidth, Content.sizeDelta.y);

			foreach (var slug in slugs)
			{
				// Base scale only; onScroll multiplies it by the table scale.
				slug.transform.localScale = new Vector3(slugScale, slugScale, slugScale);

			}
			return true;
		}

		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();
			if (slugs == null) { return; }

			if (!XDebug.Verify(Content != null)) { return; }

			if (resizeContent())
			{
				onScroll(Vector2.zero, immediate: true);
			}
		}

		public override void Update()
		{
			base.Update();
			if (!IsDragging && CenteringThreshold > 0)
			{
				// Strictly inside 0..1, so no nudge is applied at either end of the range.
				if( horizontalNormalizedPosition > 0 && horizontalNormalizedPosition < 1 && Velocity.magnitude <= CenteringThreshold)
				{
					float center = getTargetPosition(currentIndex);
					float offset = horizontalNormalizedPosition - center;
					// Offset is converted from normalized units to slugs. For example, with 5
					// slugs, current 2 (centre 0.5) and position 0.55, the offset is 0.25 slugs,
					// giving 0.0625 * 600 = 37.5.
					float offsetInSlugs = offset * slugs.Count;
					// Only adjusts a scroll that is already moving; at rest nothing is nudged.
					if (Velocity.sqrMagnitude > 0)
					{
						var vel = Mathf.Abs(offsetInSlugs * offsetInSlugs * CenteringVelocity);
						// Capping at 0.99 of the threshold keeps a positive speed inside the
						// magnitude check on the next frame, so centering continues.
						Velocity = new Vector2(Mathf.Min((offsetInSlugs < 0) ? -vel : vel, CenteringThreshold * 0.99f), Velocity.y);
					}
				}
			}
		}

		public void RefreshSlugs(bool immediate)
		{
			// Clearing the cache forces sortInHierarchy to rebuild the sibling order.
			hierarchyOrder.Clear();
			if (resizeContent())
			{
				onScroll(Vector2.zero, immediate: immediate);
			}
		}

		public override void OnEndDrag(PointerEventData data)
		{
			base.OnEndDrag(data);
		}

		/// <summary>
		/// Returns x offset, z offset, scale factor and y angle for distance |center - ii|. X,
		/// scale and angle hold their last table entry past the end, while z extrapolates by ZTerm.
		/// </summary>
		void getPositionHelper(int ii, int center, out float dx, out float dz, out float sc, out float dr)
		{
			var offset = XMath.Abs(center - ii);
			var lerp = XMath.Clamp((slugs.Count - 2) / 2 / (float)lo_threshold, 0f, 1f);
			var i = XMath.Clamp(offset, 0, OffsetsX.Length - 1);
			dx = slugScale * OffsetsX[i];
			if (offset < OffsetsZ.Length)
			{
				if (OffsetsZLow != null && offset < OffsetsZLow.Length)
				{
					// Weight 0 gives the Low entry, and 1 gives the main entry.
					dz = XMath.LerpUnclamped(OffsetsZLow[offset], OffsetsZ[offset], lerp);
				}
				else
				{
					dz = OffsetsZ[offset];
				}
			}
			else
			{
				dz = OffsetsZ[OffsetsZ.Length - 1] + (offset - OffsetsZ.Length + 1) * ZTerm;
			}
			if (offset < AnglesY.Length)
			{
				if (AnglesYLow != null && offset < AnglesYLow.Length)
				{
					dr = XMath.LerpUnclamped(AnglesYLow[offset], AnglesY[offset], lerp);
				}
				else
				{
					dr = AnglesY[offset];
				}
			}
			else
			{
				dr = AnglesY[AnglesY.Length - 1];
			}
			if (offset < Scales.Length)
			{
				if (ScalesLow != null && offset < ScalesLow.Length)
				{
					sc = XMath.LerpUnclamped(ScalesLow[offset], Scales[offset], lerp);
				}
				else
				{
					sc = Scales[offset];
				}
			}
			else
			{
				sc = Scales[Scales.Length - 1];
			}
		}

		void getPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Vector3 scale, out Quaternion rotation)
		{
			Vector3 p, r;
			// Base x; dx pushes slugs away from the centre on both sides, and the angle is
			// mirrored on the left.
			var x = viewWidth / 2f + ii * slugSpacing;
			var dx = 0f;
			var dz = 0f;
			var sc = 0f;
			var dr = 0f;
			getPositionHelper(ii, center, out dx, out dz, out sc, out dr);
			
			// The centre slug takes this branch with distance 0, so it uses the first entry of
			// each table.
			if (ii >= center)
			{
				p = new Vector3(x + dx, 0, dz);
				r = new Vector3(0, dr, 0);
				scale = new Vector3(slugScale, slugScale, slugScale) * sc;
			}
			else
			{
				p = new Vector3(x - dx, 0, dz);
				r = new Vector3(0, -dr, 0);
				scale = new Vector3(slugScale, slugScale, slugScale) * sc;
			}
			position = p;
			rotation = Quaternion.Euler(r);
		}

		protected override bool onScroll(Vector2 scrollDelta, bool immediate)
		{
			// Nothing is laid out when the base scroll rejects the update.
			if (!base.onScroll(scrollDelta, immediate)) { return false; }
			if (slugs == null) { return false; }
			if (!HasStarted) { return false; }


			int oldCurrent = currentIndex;

			// Current is round(pos * (count - 1)), clamped. For example, 5 slugs at position 0.6
			// gives 2.4, which rounds to 2.
			currentIndex = Mathf.Clamp(Mathf.RoundToInt(horizontalNormalizedPosition * (slugs.Count - 1)), 0, slugs.Count - 1);

			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				var slug = slugs[ii];

				Vector3 p;
				Vector3 s;
				Quaternion r;
				getPosition(Content, ii, currentIndex, out p, out s, out r);
				if (immediate)
				{
					slug.Transform.localPosition = p;
					slug.Transform.localScale = s;
					slug.Transform.rotation = r;
				}
				else
				{
					Action call = null;
					// Only slug 0's finish callback re-sorts; all slugs share AnimationTime, so
					// the depth order is rebuilt once from the final z values.
					if (ii == 0) { call = () => { sortInHierarchy(); }; }
					AnimPath.Animate(slug.GameObject, p, r, s, AnimationTime, call, slugAnimPathFlags);
				}
			}

			// Animated moves sort in the slug 0 callback instead.
			if (immediate) { sortInHierarchy(); }
			if (currentIndex != oldCurrent)
			{
				// Sound plays only for animated changes.
				if (!immediate) { SelectSound?.Play2D(); }

				// With AutoSelectOnScroll, the Selected flags move and both callbacks fire;
				// otherwise only the highlight state moves and OnSelect is not called.
				if (AutoSelectOnScroll)
				{
					if (oldCurrent >= 0 && oldCurrent < slugs.Count) { slugs[oldCurrent].Selected = false; }
					if (currentIndex >= 0 && currentIndex < slugs.Count) { slugs[currentIndex].Selected = true; }
					if (OnCurrentChanged != null) { OnCurrentChanged(); }
					if (OnSelect != null) { OnSelect(); }
				}
				else
				{
					if (oldCurrent >= 0 && oldCurrent < slugs.Count) { slugs[oldCurrent].State = SlugState.Normal; }
					if (currentIndex >= 0 && currentIndex < slugs.Count) { slugs[currentIndex].State = SlugState.Highlighted; }
					if (OnCurrentChanged != null) { OnCurrentChanged(); }
				}
			}

			return true;
		}

		/// <summary>
		/// Scans from the end for the last entry whose z is at least this slug's z and inserts
		/// after it, so ties keep index order. For z values 20, -10, 20 this yields [0, 2, 1].
		/// </summary>
		int findInsertionPoint(int slugIndex)
		{
			// inserts right after whoever would be behind it
			for (int ii = hierarchyOrder.Count - 1; ii >= 0; --ii)
			{
				var jj = hierarchyOrder[ii];
				if (slugs[jj].Transform.localPosition.z >= slugs[slugIndex].Transform.localPosition.z)
				{
					return ii + 1;
				}
			}
			return 0;
		}

		bool isHierarchyOrderValid()
		{
			// Valid only when counts match and z never increases along the order.
			if (hierarchyOrder.Count != slugs.Count) { return false; }
			for (int ii = 1; ii < hierarchyOrder.Count; ++ii)
			{
				var i1 = hierarchyOrder[ii - 1];
				var i2 = hierarchyOrder[ii];
				if (slugs[i1].Transform.localPosition.z < slugs[i2].Transform.localPosition.z) { return false; }
			}
			return true;
		}

		void sortInHierarchy()
		{
			if (isHierarchyOrderValid()) { return; }
			hierarchyOrder.Clear();
			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				hierarchyOrder.Insert(findInsertionPoint(ii), ii);
			}
			for (int ii = 0; ii < hierarchyOrder.Count; ++ii)
			{
				// Sibling order follows hierarchyOrder, so larger-z slugs come first.
				slugs[hierarchyOrder[ii]].Transform.SetSiblingIndex(ii);
			}
		}

		/// <summary>
		/// Non-null while a first click waits for a possible second one.
		/// </summary>
		Coroutine DelayedSingleClickCoroutine;
		void handleSlugClick(T slug, int index, PointerEventData eventData)
		{
			// A first click on the current slug starts the delay; a second click within the window
			// cancels it and delivers clickCount 2 at once.
			if( DelayedSingleClickCoroutine == null)
			{
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DelayedSingleClickCoroutine, onSingleClick(index, eventData));
			}
			else
			{
				MonoBehaviourUtil.SafeStopCoroutine(this, ref DelayedSingleClickCoroutine);
				eventData.clickCount = 2;
				slug.OnPointerClick(eventData);
			}
		}

		IEnumerator onSingleClick(int index, PointerEventData eventData)
		{
			// After the double-press window, the single click is delivered only if the view is
			// still interactable and the index is in range.
			yield return new WaitForSeconds(InputNormalizer.DoublePressTimeSensitivity);
			DelayedSingleClickCoroutine = null;
			if (Interactable && index >= 0 && index < slugs.Count)
			{
				slugs[index].OnPointerClick(eventData);
			}
		}

		public override void onClick(PointerEventData eventData)
		{
			// Picks the nearest hit within 1000 units whose parent chain holds a T.
			var results = Physics.RaycastAll(Camera.main.ScreenPointToRay(eventData.position), 1000f);
			var dist = float.PositiveInfinity;
			T ret = default(T);
			foreach (var result in results)
			{
				var slug = result.transform.GetComponentInParent<T>();
				if (slug != null)
				{
					if (result.distance < dist)
					{
						ret = slug;
						dist = result.distance;
					}
				}
			}
			if (ret != null)
			{
				var index = slugs.IndexOf(ret);
				if (index >= 0)
				{
					// A click on the current slug is handled as a click; a click on any other slug
					// scrolls to it.
					if (index == Current)
					{
						handleSlugClick(ret, index, eventData);
						return;
					}
					else
					{
						scrollTo(index, false);
					}
				}
			}
		}

		void scrollTo(int index, bool immediate)
		{
			if (XDebug.Verify(index >= 0 && index < slugs.Count))
			{
				ScrollTo(getTargetPosition(index), immediate);
			}
		}

		public void Select(int index, bool immediate = false)
		{
			// Only the upper bound is checked here; scrollTo repeats the full range check.
			if( XDebug.Verify(index < slugs.Count))
			{
				scrollTo(index, immediate);
			}
		}

		/// <summary>
		/// Index i of n maps to i / (n - 1). For example, index 2 of 5 gives 0.5; a single slug
		/// gives 0.5 and an invalid index gives 0.
		/// </summary>
		float getTargetPosition(int index)
		{
			if( XDebug.Verify(index >= 0 && index < slugs.Count))
			{
				var width = 1f;
				var offset = 0f;
				if (slugs.Count > 1)
				{
					return XMath.Clamp(offset + (index / (float)(slugs.Count - 1)) * width, 0f, 1f);
				}
				return 0.5f;
			}
			return 0f;
		}

		public void SnapTo(int index)
		{
			if (XDebug.Verify(index >= 0 && index < slugs.Count))
			{
				// Skipped until resizeContent has sized the view.
				if( viewWidth <= 0 || contentWidth <= 0) { return; }
				
				base.SnapTo(new Vector2(getTargetPosition(index), -1f));
			}
		}

		/// <summary>
		/// The chosen slug stays at its base x with z 0 and no turn; the others fly one view width
		/// sideways to z 170, turned ±135°.
		/// </summary>
		void getNewEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
		{
			Vector3 p;
			Vector3 r;
			var x = viewWidth / 2f + ii * slugSpacing;
			if (ii == center)
			{
				p = new Vector3(x, 0, 0);
				r = new Vector3(0, 0, 0);
			}
			else if (ii < center)
			{
				p = new Vector3(x - viewWidth, 0, 170);
				r = new Vector3(0, -135, 0);
			}
			else
			{
				p = new Vector3(x + viewWidth, 0, 170);
				r = new Vector3(0, 135, 0);
			}
			position = p;
			rotation = Quaternion.Euler(r);
		}

		public void DoNewAnimation(int index, Action endfn)
		{
			XDebug.Log("DoNewAnimation: {0}", index);
			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				var slug = slugs[ii];

				Vector3 p;
				Quaternion r;
				getNewEndPosition(Content, ii, index, out p, out r);
				// endfn rides only on slug 0's animation, so with no slugs it is never called.
				AnimPath.Animate(slug.GameObject, p, r, EditAnimationTime, (ii == 0) ? endfn : null, slugAnimPathFlags);
			}
		}

		/// <summary>
		/// The source slug moves one step left and back, turned -55°. The copy right after it also
		/// moves one step left, landing at the source's x, and comes forward to z -60.
		/// </summary>
		void getCopyEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
		{
			Vector3 p;
			Vector3 r;
			var x = viewWidth / 2f + ii * slugSpacing;
			if (ii == center)
			{
				p = new Vector3(x - slugSpacing, 0, 170);
				r = new Vector3(0, -55, 0);
			}
			else if (ii == center + 1)
			{
				p = new Vector3(x - slugSpacing, 0, -60);
				r = new Vector3(0, 0, 0);
			}
			else if (ii < center)
			{
				p = new Vector3(x - viewWidth, 0, 170);
				r = new Vector3(0, -135, 0);
			} else
			{
				p = new Vector3(x + viewWidth, 0, 170);
				r = new Vector3(0, 135, 0);
			}
			position = p;
			rotation = Quaternion.Euler(r);
		} 

		public void DoCopyAnimation(int index, Action endfn)
		{
			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				var slug = slugs[ii];

				Vector3 p;
				Quaternion r;
				getCopyEndPosition(Content, ii, index, out p, out r);
				AnimPath.Animate(slug.GameObject, p, r, EditAnimationTime, (ii == 0) ? endfn : null, slugAnimPathFlags);

			}
		}

		/// <summary>
		/// Same as the new pose except the chosen slug comes forward to z -10.
		/// </summary>
		void getEditEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
		{
			Vector3 position_;
			Vector3 rotation_;
			var x = viewWidth / 2f + ii * slugSpacing;
			if (ii == center)
			{
				position_ = new Vector3(x, 0, -10);
				rotation_ = new Vector3(0, 0, 0);
			}
			else if (ii < center)
			{
				position_ = new Vector3(x - viewWidth, 0, 170);
				rotation_ = new Vector3(0, -135, 0);
			}
			else
			{
				position_ = new Vector3(x + viewWidth, 0, 170);
				rotation_ = new Vector3(0, 135, 0);
			}
			position = position_;
			rotation = Quaternion.Euler(rotation_);
		}

		public void DoEditAnimation(int index, Action endfn)
		{
			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				var slug = slugs[ii];

				Vector3 p;
				Quaternion r;
				getEditEndPosition(Content, ii, index, out p, out r);
				AnimPath.Animate(slug.GameObject, p, r, EditAnimationTime,  (ii == 0) ? endfn : null, slugAnimPathFlags);

			}
		}

		/// <summary>
		/// The chosen slug is sent back to z 800 and flipped 180° about x.
		/// </summary>
		void getDeleteEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
		{
			Vector3 p;
			Vector3 r;
			var x = viewWidth / 2f + ii * slugSpacing;
			if (ii == center)
			{
				p = new Vector3(x, 0, 800);
				r = new Vector3(180, 0, 0);
			}
			else if (ii < center)
			{
				p = new Vector3(x - viewWidth, 0, 170);
				r = new Vector3(0, -135, 0);
			}
			else
			{
				p = new Vector3(x + viewWidth, 0, 170);
				r = new Vector3(0, 135, 0);
			}
			position = p;
			rotation = Quaternion.Euler(r);
		}

		public void DoDeleteAnimation(int index, Action endfn)
		{
			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				var slug = slugs[ii];

				Vector3 p;
				Quaternion r;
				getDeleteEndPosition(Content, ii, index, out p, out r);
				Action call = null;
				// endfn is wrapped for slug 0 only, so it runs when that animation finishes.
				if( ii == 0) { call = () => { endfn(); }; }
				AnimPath.Animate(slug.GameObject, p, r, EditAnimationTime, call, slugAnimPathFlags);

			}
		}

		/// <summary>
		/// Sets current directly and animates back to carousel poses without going through
		/// onScroll, so no change callbacks fire. With no slugs, endfn runs at once because no
		/// animation would call it.
		/// </summary>
		public void FinishDeleteAnimation(int index, Action endfn)
		{
			currentIndex = index;
			resizeContent();
			if (slugs.Count <= 0)
			{
				endfn?.Invoke();
				return;
			}
			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				var slug = slugs[ii];

				Vector3 p;
				Vector3 s;
				Quaternion r;
				getPosition(Content, ii, currentIndex, out p, out s, out r);
				Action call = null;
				if (ii == 0) { call = () => { endfn?.Invoke(); }; }
				AnimPath.Animate(slug.GameObject, p, r, s, EditAnimationTime, call, slugAnimPathFlags);
			}
		}

		/// <summary>
		/// Slugs up to and including current leave to the left turned +45°; the rest leave to the
		/// right turned -45°.
		/// </summary>
		void getHideEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
		{
			Vector3 p;
			Vector3 r = Vector3.zero;
			var x = viewWidth / 2f + ii * slugSpacing;

			if (ii <= center)
			{
				p = new Vector3(x - viewWidth, 0, 170);
				r = new Vector3(0, 45, 0);
			}
			else
			{
				p = new Vector3(x + viewWidth, 0, 170);
				r = new Vector3(0, -45, 0);
			}
			position = p;
			rotation = Quaternion.Euler(r);
		}

		public void DoHideAnimation(float animTime, Action endfn)
		{
			// Stops scroll motion before the slugs animate out.
			StopMovement();
			for (int ii = 0; ii < slugs.Count; ++ii)
			{
				var slug = slugs[ii];

				Vector3 p;
				Quaternion r;
				getHideEndPosition(Content, ii, Current, out p, out r);

				AnimPath.Animate(slug.GameObject, p, r, animTime, (ii == 0) ? endfn : null, slugAnimPathFlags);
			}
		}
	}
}
