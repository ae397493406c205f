/*
 * Base for main menu band panels that list a row of clickable items built from ItemPrefab under
 * ItemContainer. AddItem instantiates an item, wires its click handler and returns its
 * MainMenuProxyButton. The fuller overload also fills in the label, the art and an optional second
 * tooltip line. Every created item is kept in a list, so ClearItems can destroy them and the page
 * handlers can move the UI selection between them with wraparound.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class MainMenuBuffetPanel<T> : XBandPanel<T>
        where T : MainMenuBuffetPanel<T>
    {
        public GameObject ItemPrefab;
        public RectTransform ItemContainer;
        /// <summary>
        /// Font size for the optional second tooltip line of items created through the fuller
        /// AddItem overload.
        /// </summary>
        public int Tooltip2Size = 18;

        /// <summary>
        /// Items in creation order; the paging handlers index into this list.
        /// </summary>
        private readonly List<GameObject> items = new List<GameObject>();
        
        protected override void Awake()
        {
            base.Awake();
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);
        }
        
        private void selectItem(int itemIndex)
        {
            if (XDebug.Verify(itemIndex >= 0 && itemIndex < items.Count))
            {
                UiNavigation.SetCurrent(items[itemIndex].GetComponentInChildren<ProxyButton>().Instance);
            }
        }

        private void onPageLeft()
        {
            if (items.Count == 0)
            {
                return;
            }
            
            // Finds the item whose button is currently highlighted; if none is highlighted, paging
            // left starts at the last item.
            var itemIndex = items.FindIndex(gameObject => gameObject.GetComponentInChildren<MainMenuProxyButton>().Instance.CurrentSelectionState == XButton.EState.Highlighted);
            if (itemIndex < 0)
            {
                selectItem(items.Count - 1);
                return;
            }
            
            // Adding Count before the modulo wraps from the first item to the last: with 4 items,
            // index 0 goes to (0 - 1 + 4) % 4 = 3.
            selectItem((itemIndex - 1 + items.Count) % items.Count);
        }
        
        private void onPageRight()
        {
            if (items.Count == 0)
            {
                return;
            }
            
            var itemIndex = items.FindIndex(gameObject => gameObject.GetComponentInChildren<ProxyButton>().Instance.CurrentSelectionState == XButton.EState.Highlighted);
            if (itemIndex < 0)
            {
                selectItem(0);
                return;
            }
            
            // With 4 items, index 3 wraps to (3 + 1) % 4 = 0.
            selectItem((itemIndex + 1) % items.Count);            
        }
        
        public void ClearItems()
        {
            foreach (var item in items)
            {
                Destroy(item);
            }
            // Clearing the list after destroying the objects keeps paging from indexing destroyed
            // items.
            items.Clear();
        }

        public MainMenuProxyButton AddItem(UnityEngine.Events.UnityAction onClick)
        {
            var itemGameObject = Instantiate(ItemPrefab, ItemContainer);
            if (XDebug.Verify(itemGameObject != null))
            {
                items.Add(itemGameObject);
                var proxyButton = itemGameObject.GetComponentInChildren<MainMenuProxyButton>();
                // The click handler is attached to the button found inside the instantiated
                // prefab; a failed instantiation adds nothing and returns null.
                ProxyButton.VerifySetButtonClickHandler(proxyButton, onClick);
                return proxyButton;
            }

            return null;
        }

        public MainMenuProxyButton AddItem(UnityEngine.Events.UnityAction onClick, string label, Texture2D artTexture, Texture2D highlightTexture, string tooltip2 = "", Color tooltip2Color = default)
        {
            var item = AddItem(onClick);
            // The label is localized by UpdateItem; tooltip2 is inserted as given.
            item.UpdateItem(label, artTexture, highlightTexture, tooltip2, tooltip2Color, Tooltip2Size);
            return item;
        }
    }
}
