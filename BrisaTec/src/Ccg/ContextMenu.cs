/*
 * Shows a popup list of labeled actions at a position and runs the chosen one with a
 * caller-supplied context. Show fills the list and stores each action under its item index. It
 * registers the menu as the ContextMenu modal state with Hide as that state's callback, then
 * places the menu and clamps it within the screen margins. While the menu is shown, the parent
 * panel's CanvasGroup is neither interactable nor blocks raycasts; Hide restores both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ContextMenu<T> : XScrollList, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        #region fields
        /// <summary>
        /// Maps each item's index, as passed to AddItem, to its action; onClickItem reads it back
        /// through the clicked item's Value.
        /// </summary>
        private Dictionary<int, Action<T>> actionLookup = new Dictionary<int, Action<T>>();
        private T Context { get; set; }
        #endregion
        #region public
        public void Show(Vector3 pos, T context, IEnumerable<STuple<string, Action<T>, bool>> items)
        {
            // A null list is refused, and so is a second Show while the ContextMenu modal state is
            // already active.
            if (!XDebug.Verify(items != null &&
                	!ModalStates.Instance.IsActive(ModalState.ContextMenu))) { return; }

            Context = context;
            ModalStates.Instance.Set(ModalState.ContextMenu, null, () =>
            {
                Hide();
            });

            // The lookup and the list are emptied before refilling; without the Clear,
            // Dictionary.Add would throw on the reused index 0.
            actionLookup.Clear();
            ClearItems();
            int index = 0;
            foreach(STuple<string, Action<T>, bool> item in items )
            {
                AddItem(item.Item1, index, item.Item3);
                actionLookup.Add(index, item.Item2);
                index++;
            }
            OnClick = onClickItem;
            Fit();
            transform.position = pos;
            base.Show();

            clampToScreen();

            setParentInteractable(false);
        }
        private void clampToScreen()
        {
            if (!XDebug.Verify(transform.parent != null)) { return; }

            RectTransform screenRect = transform.parent.GetComponentInParent<RectTransform>();
            if (screenRect == null)
            {
                return;
            }

            RectTransform rect = GetComponent<RectTransform>();
            if (!XDebug.Verify(rect != null)) { return; }

            Canvas canvas = GetComponentInParent<Canvas>();
            if (!XDebug.Verify(canvas != null)) { return; }

            RectTransform canvasRect = canvas.GetComponent<RectTransform>();

            RectOffset margins = TooltipManager<UITooltip>.GetMargins();
            // Margins are in screen pixels: on a 1920x1080 screen with 10-pixel margins, min is
            // (10,10) and max is (1910,1070) before conversion into the parent's local space.
            Vector2 min = new Vector2(margins.left, margins.bottom);
            Vector2 max = new Vector2(Screen.width - margins.right, Screen.height - margins.top);

            RectTransformUtility.ScreenPointToLocalPointInRectangle(screenRect, min, canvas.worldCamera, out min);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(screenRect, max, canvas.worldCamera, out max);

            // Subtracting the rect's position makes the bounds relative to the parent rect's
            // bottom-left corner rather than its pivot, the same frame the menu's anchored rect is
            // compared in below.
            min -= screenRect.rect.position;
            max -= screenRect.rect.position;

            Vector2 adjust = Vector2.zero;
            Rect rectTransformRect = rect.rect;
            rectTransformRect.width *= rect.localScale.x;
            rectTransformRect.height *= rect.localScale.y;
            rectTransformRect.position += rect.anchoredPosition; // do this in post to compensate for the pivot
            // Only one side per axis is corrected, with left winning over right and top over
            // bottom, so a menu wider than the space ends flush left; for example, xMax 900
            // against max.x 850 gives adjust.x of -50.
            if (rectTransformRect.xMin < min.x)
            {
                adjust.x += min.x - rectTransformRect.xMin;
            }
            else if (rectTransformRect.xMax > max.x)
            {
                adjust.x -= rectTransformRect.xMax - max.x;
            }

            if (rectTransformRect.yMax > max.y)
            {
                adjust.y -= rectTransformRect.yMax - max.y;
            }
            else if (rectTransformRect.yMin < min.y)
            {
                adjust.y += min.y - rectTransformRect.yMin;
            }

            if (adjust != Vector2.zero)
            {
                rect.anchoredPosition += adjust;
            }
        }
        #endregion
        #region override
        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            setParentInteractable(true);
        }
        #endregion
        #region private
        private void setParentInteractable(bool value)
        {
            if (!XDebug.Verify(ParentPanel != null)) { return; }

            CanvasGroup canvasGroup = ParentPanel.GetComponent<CanvasGroup>();
            if (!XDebug.Verify(canvasGroup != null)) { return; }

            canvasGroup.interactable = value;
            canvasGroup.blocksRaycasts = value;
        }
        #endregion
        #region callback
        private void onClickItem(XScrollListItem item)
        {
            ModalStates.Instance.Clear(ModalState.ContextMenu);

            Action<T> action;
            if (!XDebug.Verify(actionLookup.TryGetValue(item.Value, out action))) { return; }
            if (!XDebug.Verify(action != null)) { return; }

            action(Context);
        }
        #endregion
    }
}
