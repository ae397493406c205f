/*
 * A vertical menu built at runtime from a prefab: AddMenuItem instantiates entries under
 * MenuItemsParent and links each to this panel, which then receives their pointer events. Four
 * item references track interaction: the item under the pointer, the highlighted one, the pressed
 * one and the last selection. Enter and press highlight an item, exit clears it, and a release
 * over the same enabled item that was pressed clicks it. A click dismisses the other items and the
 * cursor, then, after the dismiss clip, hides the panel and runs the item's OnClick or shows its
 * DestinationPanel. Show preshows the items and cursor, then starts a coroutine that sizes the
 * item column and places the items and cursor.
 */
using System;
using Caldavo;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
    /// <summary>
    /// Serializable so a UnityEvent that passes the menu panel can be edited in the inspector.
    /// </summary>
    [Serializable]
    public class XMenuPanelEvent : UnityEvent<XMenuPanel> { }

    public class XMenuPanel : XPanel
    {
        #region Public Properties

        /// <summary>
        /// Tied to the GameObject's name, so renaming the object changes it.
        /// </summary>
        public string Name { get { return gameObject.name; } }

        public XAnimatedPanel TitlePanel;
        public GameObject MenuItemPrefab;
        public RectTransform MenuItemsParent;
        public XMenuCursor Cursor;              // the graphics that highlight the current selection.
        /// <summary>
        /// Added to the computed vertical cursor position in getCursorPosition.
        /// </summary>
        public float CursorBiasY;
        /// <summary>
        /// X offset given to the highlighted item's VisiblePanel; every other item returns to x 0.
        /// </summary>
        public float SelectedItemHorizontalShift;
        /// <summary>
        /// Per-item height bounds that resizeAllItems uses to choose the height of MenuItemsParent.
        /// </summary>
        public float MinItemHeight = 26;
        public float MaxItemHeight = 36;
        /// <summary>
        /// Speed passed to each item's VisiblePanel.MoveTo; CursorMoveVelocity is the speed for the
        /// cursor.
        /// </summary>
        public float MoveVelocity = 150;
        public float CursorMoveVelocity = 450;
        public float AnimationTime = .2f;
        /// <summary>
        /// Duration of the destination title's slide in showDestination.
        /// </summary>
        public float TitleAnimationTime = .3f;
        public RectOffset Margins;

        public MObject HoverSound;  // sound to play when hovering over an item
        public MObject PressSound;  // sound to play when pressing an item
        public MObject ReleaseSound;// sound to play when clicking an item

        public Action OnShow;       // called when the menu becomes visible
        public Action OnHide;       // called when the menu hides
        public Action<bool> OnHoverItem; // bool indicates whether the hovered item differs from the last selection
        public Action OnPressItem;  // called when they press the menu

        public Action<string, string, Color> SetTooltip;

        #endregion Public Properties

        #region Private Properties

        XMenuItem pointerOverItem;  // the item under the pointer;
        XMenuItem highlightedItem;  // the item highlighted by the pointer;
        XMenuItem pressedItem;      // the original item they pressed on;
        /// <summary>
        /// Kept across Show calls; it seeds OnHoverItem's flag and is filled with the first enabled
        /// item if empty.
        /// </summary>
        XMenuItem lastSelection;  // the last selected item.

        #endregion Private Properties

        #region Public Methods

        public XMenuItem HighlightedItem
        {
            get
            {
                return highlightedItem;
            }
        }

        public void Init(bool visible = false)
        {
            if (XDebug.Verify(Cursor != null))
            {
                // The cursor's animator tables must exist before Show calls Preshow on it.
                Cursor.Init();
            }

            // It's always hidden when created to avoid popping until it's first shown.
            if (!visible)
                Hide(true);
        }

        List<XMenuItem> menuItems = new List<XMenuItem>();

        /// <summary>
        /// Yields items one at a time, so callers can enumerate the list but cannot modify it.
        /// </summary>
        public IEnumerable<XMenuItem> MenuItems
        {
            get
            {
                foreach (XMenuItem item in menuItems)
                    yield return item;
            }
        }

        /// <summary>
        /// Requires a non-empty key and at least one of onClick or dest, and returns null when any
        /// check fails, including a prefab with no XMenuItem in its hierarchy. Items start enabled
        /// and are appended, so display order follows call order.
        /// </summary>
        public XMenuItem AddMenuItem(string key, Action<XMenuItem> validate, Action onClick, XMenuPanel dest = null)
        {
            if (!XDebug.Verify(!(String.IsNullOrEmpty(key) || (onClick == null && dest == null))))
                return null;

            if (!XDebug.Verify(MenuItemPrefab != null && MenuItemsParent != null))
                return null;


            GameObject itemInst = Instantiate(MenuItemPrefab, MenuItemsParent);
            if (!XDebug.Verify(itemInst))
                return null;

            XMenuItem menuItem = itemInst.transform.GetComponentInChildren<XMenuItem>();
            if (!XDebug.Verify(menuItem))
                return null;

            // The key names both the instance root and the item object, and it also becomes the
            // label key.
            itemInst.name = key;
            menuItem.gameObject.name = key;

            menuItem.SetLabelKey(key);
            menuItem.Validate = validate;
            menuItem.OnClick = onClick;
            menuItem.DestinationPanel = dest;
            menuItem.Enabled = true;

            menuItems.Add(menuItem);

            // Init runs last, after Enabled and the callbacks are set, so the item's starting
            // animator state reflects Enabled.
            menuItem.Init(this);
            return menuItem;
        }

        public override void Show(bool immediate = false)
        {
            // Items and cursor get Preshow before base.Show, so each starts in Appear, or in
            // Normal/Idle when immediate, as the panel appears.
            foreach (var item in menuItems)
            {
                item.Preshow(immediate);
            }

            if (Cursor != null)
            {
                Cursor.Preshow(immediate);
            }

            base.Show(immediate);

            // Pointer tracking is reset on each show, but lastSelection survives, so OnHoverItem's
            // flag compares against the selection from an earlier showing.
            pressedItem = highlightedItem = pointerOverItem = null;

            if (OnShow != null)
                OnShow();

            // The handle is kept in repositionCoroutine, which repositionItems clears when it
            // finishes.
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref repositionCoroutine, repositionItems());
        }

        Coroutine repositionCoroutine;

        /// <summary>
        /// Resizes the item column, waits for TempObject.WaitForFixedUpdate, then reads positions
        /// only after that wait.
        /// </summary>
        IEnumerator repositionItems()
        {
            resizeAllItems();
            yield return TempObject.WaitForFixedUpdate;

            foreach (XMenuItem item in menuItems)
            {
                // Only the first enabled item is taken, and only when there is no earlier
                // selection; later iterations leave it alone.
                if (lastSelection == null && item.Enabled)
                    lastSelection = item;
            }

            // Right after Show nothing is highlighted, so every item returns to x 0 and the cursor
            // is not moved.
            positionMenuItems(0);
            repositionCoroutine = null;
        }

        public override void Hide(bool immediate = false)
        {
            // OnHide fires only when the panel was active, so hiding it twice does not call OnHide
            // twice.
            if (!IsActive()) // don't process if we're already hidden.
                return;

            base.Hide(immediate);

            if (OnHide != null)
                OnHide();
        }

        public void Refresh()
        {
            foreach (XMenuItem item in menuItems)
            {
                item.Refresh();
            }
        }
        #endregion Public Methods

        #region Implementation

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
        }

        float getMaxAllItemsHeight()
        {
            // Starts from the panel's Height and adds the negative anchored y of MenuItemsParent:
            // Height 300 with the parent at y -40 leaves 260. A parent at y 0 or above fails the
            // check and adds nothing.
            float maxHeight = Height;
            RectTransform menuTransform = MenuItemsParent != null ? MenuItemsParent.GetComponent<RectTransform>() : null;

            if (menuTransform != null)
            {
                if (XDebug.Verify(menuTransform.anchoredPosition.y < 0))
                {
                    maxHeight += menuTransform.anchoredPosition.y;
                }
            }
            return maxHeight;
        }

        void resizeAllItems()
        {
            if (!XDebug.Verify(MenuItemsParent != null))
                return;

            float maxHeight = getMaxAllItemsHeight();

            int count = menuItems.Count;

            float desiredHeight = MenuItemsParent.sizeDelta.y;

            // With 260 available, 12 items give 12 × 26 = 312 ≥ 260, so the column grows to 312; 5
            // items give 5 × 36 = 180 < 260, so it becomes 180; 8 items (208 minimum, 288 maximum)
            // keep the current height.
            if (count * MinItemHeight >= maxHeight)
                desiredHeight = count * MinItemHeight;
            else if (count * MaxItemHeight < maxHeight)
                desiredHeight = count * MaxItemHeight;

            MenuItemsParent.sizeDelta = new Vector2(MenuItemsParent.sizeDelta.x, desiredHeight);
        }

        /// <summary>
        /// Sums the anchored y of MenuItemsParent, the item's parent and the item, then adds half
        /// the height difference between parent and item. Example: -40, -72 and 0 with heights 36
        /// and 30 give -40 - 72 + 0 + 3 = -109, plus CursorBiasY. X is always 0.
        /// </summary>
        Vector2 getCursorPosition(XMenuItem menuItem)
        {
            float yPos = 0;
            RectTransform menuTransform = MenuItemsParent != null ? MenuItemsParent.GetComponent<RectTransform>() : null;
            if (menuTransform != null)
            {
                yPos += menuTransform.anchoredPosition.y;
            }
            RectTransform parentTransform = menuItem.transform.parent != null ? menuItem.transform.parent.GetComponent<RectTransform>() : null;
            if (parentTransform != null)
            {
                yPos += parentTransform.anchoredPosition.y;
            }
            RectTransform itemTransform = menuItem.transform.GetComponent<RectTransform>();
            if (itemTransform != null)
            {
                yPos += itemTransform.anchoredPosition.y;
                if (parentTransform != null)
                {
                    yPos += (parentTransform.rect.height - itemTransform.rect.height) / 2;
                }
            }
            return new Vector2(0, yPos + CursorBiasY);
        }

        /// <summary>
        /// Only the highlighted item slides by SelectedItemHorizontalShift. The cursor moves only
        /// while an item is highlighted, so clearing the highlight leaves it where it was.
        /// </summary>
        void positionMenuItems(float animationTime)
        {
            foreach (XMenuItem item in menuItems)
            {
                float xOffset = (item == highlightedItem) ? SelectedItemHorizontalShift : 0;
                Vector2 newPosition = new Vector2(xOffset, 0);
                if (item.VisiblePanel != null)
                {
                    item.VisiblePanel.MoveTo(newPosition, MoveVelocity);
                }
                if (item == highlightedItem && Cursor != null)
                {
                    Cursor.MoveTo(getCursorPosition(item), CursorMoveVelocity);
                }
            }
        }

        void setHighlightedItem(XMenuItem item)
        {
            // The old highlight is reset to Normal only when the new item is enabled; otherwise it
            // keeps its current state.
            if (highlightedItem != null && item.Enabled)
                highlightedItem.SetState(XMenuItem.EState.Normal);

            highlightedItem = item;

            if (item != null)
            {
                // Computed before lastSelection is updated, so OnHoverItem gets true only when the
                // highlight lands on a different item than last time.
                var justSelected = lastSelection != highlightedItem;

                lastSelection = highlightedItem;

                // This press path is taken right after PointerDown, which sets pressedItem first,
                // and again when the pointer re-enters the pressed item while the press is held.
                if (highlightedItem == pressedItem)
                {
                    highlightedItem.SetState(XMenuItem.EState.Pressed);
                    if (Cursor != null)
                        Cursor.SetState(XMenuCursor.EState.Press);

                    if (OnPressItem != null)
                        OnPressItem();
                }
                else
                {
                    if (highlightedItem.Enabled)
                        highlightedItem.SetState(XMenuItem.EState.Highlighted);
                    if (Cursor != null)
                        Cursor.SetState(XMenuCursor.EState.Idle);

                    if (OnHoverItem != null)
                        OnHoverItem(justSelected);
                }
            }

            positionMenuItems(AnimationTime);
        }

        void clearHighlightedItem(XMenuItem item)
        {
            // Ignores exits from items that are not highlighted, such as an exit from one item
            // arriving after another item was entered.
            if (highlightedItem != item)
                return;

            if (highlightedItem != null)
            {
                highlightedItem.SetState(XMenuItem.EState.Normal);
                if (Cursor != null)
                    Cursor.SetState(XMenuCursor.EState.Idle);
            }

            highlightedItem = null;
            positionMenuItems(AnimationTime);
        }

        #region IPointer handlers

        public void PointerEnter(XMenuItem item, PointerEventData eventData)
        {
            if (!XDebug.Verify(item != null && eventData != null))
                return;

            // Updated before the check below so PointerUp knows where a release happened, even
            // when the highlight is withheld.
            pointerOverItem = item;

            // only process if it wasn't pressed on something else
            if (eventData.pointerPress != null && eventData.pointerPress != item.gameObject)
                return;

            if (XDebug.Verify(SetTooltip != null))
                SetTooltip(item.Tooltip, item.Tooltip2, item.Tooltip2Color);

            if (HoverSound != null)
                HoverSound.Play2D();

            setHighlightedItem(item);
        }

        public void PointerExit(XMenuItem item, PointerEventData eventData)
        {
            if (!XDebug.Verify(item != null && eventData != null))
                return;

            pointerOverItem = (pointerOverItem == item) ? null : pointerOverItem; // if they dragged off the item
            clearHighlightedItem(item);

            if (XDebug.Verify(SetTooltip != null))
                SetTooltip(null, null, Color.clear);
        }

        public void PointerDown(XMenuItem item, PointerEventData eventData)
        {
            if (!XDebug.Verify(item != null && eventData != null))
                return;

            if (PressSound != null)
                PressSound.Play2D();

            pointerOverItem = item;
            // Set before setHighlightedItem so the item takes the press path: Pressed state, Press
            // cursor and OnPressItem.
            pressedItem = item;
            setHighlightedItem(item);
        }

        public void PointerUp(XMenuItem item, PointerEventData eventData)
        {
            if (!XDebug.Verify(item != null && eventData != null))
                return;


            // A release is handled only by the item that was pressed.
            if (pressedItem != item)
                return;

            if (ReleaseSound != null)
                ReleaseSound.Play2D();

            // A release over the pressed, enabled item clicks it and clears all tracking.
            // Otherwise the press is cancelled and the highlight moves to whatever item the
            // pointer now covers, which may be none.
            if (pointerOverItem == pressedItem && pressedItem.Enabled)
            {
                click(pressedItem);
                pointerOverItem = pressedItem = highlightedItem = null;
            }
            else
            {
                clearHighlightedItem(pressedItem);
                pressedItem = null;
                setHighlightedItem(pointerOverItem);
            }
        }

        #endregion IPointer handlers

        /// <summary>
        /// Shows the destination; when it is a menu panel with a title, the title starts at the
        /// clicked item's anchored position and moves back to its own place over
        /// TitleAnimationTime.
        /// </summary>
        void showDestination(XMenuItem item)
        {
            if (item.DestinationPanel != null)
            {
                item.DestinationPanel.Show(false);
                XMenuPanel menuPanel = item.DestinationPanel as XMenuPanel;

                if (menuPanel != null && menuPanel.TitlePanel != null)
                {
                    // Animate the title of the destination panel from where the selected menu item is.
                    Vector2 titlePosition = menuPanel.TitlePanel.AnchoredPosition; // the position we use to move to
                    menuPanel.TitlePanel.AnchoredPosition = item.AnchoredPosition;
                    menuPanel.TitlePanel.MoveTo(titlePosition, item.AnchoredPosition, TitleAnimationTime);
                }
            }
        }

        /// <summary>
        /// Other items play Dismiss, while the clicked one only stops being interactable and keeps
        /// its current state. The cursor switches to Dismiss at once, not after the delay.
        /// </summary>
        void click(XMenuItem item)
        {
            if (XDebug.Verify(menuItems != null))
            {
                foreach (XMenuItem otherItem in menuItems)
                {
                    if (otherItem != item)
                        otherItem.SetState(XMenuItem.EState.Dismiss);
                    else
                        otherItem.Interactable = false;
                }

                // The first item's Dismiss clip length sets the delay before the panel hides and
                // the clicked item's action runs.
                MonoBehaviourUtil.DoAfterDelay(this, menuItems[0].GetAnimLength(XMenuItem.EState.Dismiss), () =>
                {
                    Hide();

                    // Click returns false when the item has no OnClick, so DestinationPanel is
                    // shown in that case only.
                    if (!item.Click())
                        showDestination(item);
                });
            }
            if (Cursor != null)
            {
                Cursor.SetState(XMenuCursor.EState.Dismiss);
            }
        }

        #endregion Implementation
    }
}
