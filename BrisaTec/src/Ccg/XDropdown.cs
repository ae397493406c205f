/*
 * Extends Unity's Dropdown so that the popup list it creates is drawn with the dropdown's own
 * canvas. Pointer clicks go straight to the base class.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class XDropdown : Dropdown
    {
        public override void OnPointerClick(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);
        }

        protected override GameObject CreateDropdownList(GameObject template)
        {
            var list = base.CreateDropdownList(template);
            if (list != null)
            {
                var canvas = list.GetComponent<Canvas>();
                if (canvas != null)
                {
                    // If the base list has its own Canvas, it takes the sorting layer of the
                    // nearest parent Canvas. The whole list hierarchy also takes that canvas
                    // object's layer.
                    var parent = GetComponentInParent<Canvas>();
                    if (XDebug.Verify(parent != null))
                    {
                        canvas.sortingLayerID = parent.sortingLayerID;
                        list.gameObject.SetLayerRecursively(parent.gameObject.layer);
                    }
                }
            }

            return list;
        }
    }
}
