/*
 * Builds and shows a scrollable list of achievement entries as a scene singleton. Show creates the
 * panel from a prefab the first time, or when the old instance is gone, and fills it with one slug
 * per enabled achievement that has player state. The slugs are laid out after a fixed-update wait,
 * and later calls only reactivate the panel and fade it in. Hide fades or snaps the canvas group
 * out. When a fade-out completes, the callback raises Closed and deactivates the object, which in
 * turn clears the Achievements modal state. UpdateProgress redraws a single slug by GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AchievementPanel : MonoBehaviour
    {
        public ScrollRect ScrollRect;
        public LerpToggleBase CanvasGroupLerpToggle;
        public float SlugSpacing;
        public float SlugSpacingInitial;

        /// <summary>
        /// Maps achievement GUID to slug. Only refresh fills it, and both the layout step and the
        /// targeted redraws in UpdateProgress read from it.
        /// </summary>
        private Dictionary<GUID, AchievementSlug> guidToSlugs = new Dictionary<GUID, AchievementSlug>();

        public event EventHandler Closing;
        public event EventHandler Closed;

        public static bool IsInstantiated { get { return Instance != null; } }
        /// <summary>
        /// The single live panel. Show replaces it only when it no longer exists in the scene.
        /// </summary>
        public static AchievementPanel Instance;

        private void Awake()
        {
            if (XDebug.Verify(CanvasGroupLerpToggle != null, XDebug.Params))
            {
                // All close handling hangs off this lerp callback, and onCloseFadeOut ignores
                // completions that end in the on state.
                CanvasGroupLerpToggle.OnLerpComplete += onCloseFadeOut;
            }
        }

        private void OnEnable()
        {
            // The modal state follows the GameObject's active flag, so deactivating the panel
            // after a fade-out clears it.
            ModalStates.Instance.Set(ModalState.Achievements);
        }

        private void OnDisable()
        {
            ModalStates.Instance.Clear(ModalState.Achievements);
        }

        private void OnDestroy()
        {
            if (CanvasGroupLerpToggle != null)
            {
                CanvasGroupLerpToggle.OnLerpComplete -= onCloseFadeOut;
            }
        }

        public static AchievementPanel Show(Transform parent)
        {
            if (!Instance.ExistsInScene())
            {
                // refresh runs only on this path, so slugs are built once per instance and later
                // shows reuse them.
                Instance = Instantiate(GameDatabase.Instance.prefabs.AchievementPanel, parent, false);
                Instance.setActive(true);
                Instance.refresh();
            }

            Instance.setActive(true);
            Instance.CanvasGroupLerpToggle.IsOn = true;

            return Instance;
        }

        /// <summary>
        /// Counts as visible only when the GameObject is active and the lerp toggle targets on, so
        /// a panel that is mid fade-out reports false.
        /// </summary>
        public bool IsActive()
        {
            if (!gameObject.activeSelf)
            {
                return false;
            }

            if (!CanvasGroupLerpToggle.IsOn)
            {
                return false;
            }

            return true;
        }

        public void Hide(bool immediate = false)
        {
            if (IsActive())
            {
                if (Closing != null)
                {
                    Closing(this, EventArgs.Empty);
                }

                if (!immediate)
                {
                    CanvasGroupLerpToggle.IsOn = false;
                }
                else
                {
                    CanvasGroupLerpToggle.SnapTo(0);
                }
            }
            else if (immediate)
            {
                if (!CanvasGroupLerpToggle.IsLerpComplete)
                {
                    CanvasGroupLerpToggle.SnapTo(0);
                }
            }
        }

        /// <summary>
        /// Fires for both directions, but only a completed fade to off raises Closed and
        /// deactivates the object.
        /// </summary>
        private void onCloseFadeOut(object sender, LerpCompleteArgs args)
        {
            if (!args.IsOn)
            {
                if (Closed != null)
                {
                    Closed(this, EventArgs.Empty);
                }

                setActive(false);
            }
        }

        private void setActive(bool active)
        {
            gameObject.SetActive(active);
        }

        private SAchievementState get(GUID guid)
        {
            // Returns null while the client controller, player data or achievement collection is
            // not ready. In that case refresh reports every enabled achievement as missing.
            if (!ClientController.IsInstantiated || ClientController.Instance.PlayerData == null || ClientController.Instance.AchievementCollection == null)
            {
                return null;
            }

            return ClientController.Instance.AchievementCollection.Get(guid);
        }

        private void refresh()
        {
            foreach (AchievementSpec spec in AchievementDatabase.Instance.ByGuid.Values)
            {
                // A disabled spec gets no slug. An enabled spec without state is reported through
                // XDebug and skipped, so UpdateProgress later ignores its GUID.
                if (spec.Enabled)
                {
                    SAchievementState state = get(spec.Guid);

                    if (state != null)
                    {
                        AchievementSlug slug = Instantiate(GameDatabase.Instance.prefabs.AchievementSlug, ScrollRect.content.transform);
                        slug.Initialize(spec, state);
                        guidToSlugs.Add(spec.Guid, slug);
                    }
                    else
                    {
                        XDebug.Verify(false, "Failed to find achievement state: {0}", spec.Guid, XDebug.Params);
                    }
                }
            }

            StartCoroutine(delayedInitializeScrollRect());
        }

        private IEnumerator delayedInitializeScrollRect()
        {
            yield return TempObject.WaitForFixedUpdate;

            // Content height is spacing times slug count and leaves out SlugSpacingInitial. For
            // example, 10 slugs at spacing 120 give 1200.
            float minimumHeight = SlugSpacing * guidToSlugs.Count;
            ScrollRect.content.sizeDelta = new Vector2(0, minimumHeight);

            List<AchievementSlug> sortedSlugs = new List<AchievementSlug>(guidToSlugs.Values);
            sortedSlugs.Sort(compareSortOrder);

            for (int i = 0; i < sortedSlugs.Count; ++i)
            {
                RectTransform slugRect = sortedSlugs[i].GetComponent<RectTransform>();
                if (XDebug.Verify(slugRect != null, XDebug.Params))
                {
                    // Slugs are stacked downward in sorted order and keep their x. With
                    // SlugSpacingInitial 20 and SlugSpacing 120, index 2 sits at y = -20 - 240 =
                    // -260.
                    slugRect.localPosition = new Vector3(slugRect.localPosition.x, -SlugSpacingInitial - SlugSpacing * i);
                }
            }

            InputNormalizer.Normalize(ScrollRect);
        }

        public void UpdateProgress(GUID achievementGuid)
        {
            // Does nothing when no panel exists or the client has no achievement collection. It
            // reads the static Instance, not this object.
            if (!Instance.ExistsInScene() || !ClientController.IsInstantiated || ClientController.Instance.AchievementCollection == null)
            {
                return;
            }

            if (!XDebug.Verify(ClientController.Instance.AchievementCollection.Get(achievementGuid) != null, XDebug.Params))
            {
                return;
            }

            AchievementSlug slug;
            // A GUID with no slug, because its spec was disabled or its state was missing at build
            // time, is ignored.
            if (Instance.guidToSlugs.TryGetValue(achievementGuid, out slug))
            {
                slug.UpdateDisplay();
            }
        }

        /// <summary>
        /// Slugs with a completed but unclaimed level sort first, because false sorts before true,
        /// and then by ascending SortOrder. For example, RewardClaimed 1 with LevelCompleted 2
        /// counts as not complete, so it sorts ahead of an entry where both are 2.
        /// </summary>
        private static int compareSortOrder(AchievementSlug a, AchievementSlug b)
        {
            bool isAComplete = a.AchievementState.RewardClaimed >= a.AchievementState.LevelCompleted;
            bool isBComplete = b.AchievementState.RewardClaimed >= b.AchievementState.LevelCompleted;

            int comparison = isAComplete.CompareTo(isBComplete);

            // if the sort order is the same, we can just check the SortOrder value.
            if (comparison == 0)
            {
                return a.AchievementSpec.SortOrder.CompareTo(b.AchievementSpec.SortOrder);
            }
            else
            {
                return comparison;
            }
        }

        private void Update()
        {

        }
    }
}
