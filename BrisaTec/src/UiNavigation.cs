/*
 * Adds Tab and Shift+Tab focus movement to Unity UI. StaticUpdate is static, so Unity does not
 * call it by itself; it reads the keys and calls SelectNext or SelectPrevious. These follow the
 * Next or Previous links on UiNavigation components past non-interactable targets, and when no
 * link leads anywhere they fall back to Unity's spatial navigation. SetCurrent applies the
 * selection through the EventSystem.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec
{
    public class UiNavigation : MonoBehaviour
    {
        public Selectable Previous;
        public Selectable Next;

        /// <summary>
        /// A null selectable is ignored; an InputField also gets a simulated click so it is focused
        /// as well as selected.
        /// </summary>
        public static void SetCurrent(Selectable selectable)
        {
            if (selectable != null)
            {
                EventSystem.current.SetSelectedGameObject(selectable.gameObject);
                selectable.Select();

                // Force the input field to get focus.
                InputField inputField = (selectable as InputField);
                if (inputField != null)
                {
                    inputField.OnPointerClick(new PointerEventData(EventSystem.current));
                }
            }
        }

        /// <summary>
        /// Returns true only when a linked target was selected; the spatial fallback returns false
        /// even when it changes the selection.
        /// </summary>
        public static bool SelectPrevious(GameObject cur)
        {
            if (cur != null)
            {
                HashSet<GameObject> visited = new HashSet<GameObject>();
                // visited stops a cycle of non-interactable links; if A.Previous is B (disabled)
                // and B.Previous is A, the walk ends back at A.
                while (!visited.Contains(cur))
                {
                    visited.Add(cur);

                    UiNavigation nav = cur.GetComponent<UiNavigation>();
                    if (nav == null)
                    {
                        break;
                    }

                    if (nav.Previous == null)
                    {
                        break;
                    }

                    if (nav.Previous.interactable)
                    {
                        SetCurrent(nav.Previous);
                        return true;
                    }

                    cur = nav.Previous.gameObject;
                }

                // The fallback starts from the last object reached, which may be a skipped
                // non-interactable one, and tries left, then up.
                Selectable selectable = cur.GetComponent<Selectable>();
                if (XDebug.Verify(selectable != null))
                {
                    Selectable target = selectable.FindSelectableOnLeft() ?? selectable.FindSelectableOnUp();
                    if (target != null)
                    {
                        SetCurrent(target);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors SelectPrevious through Next links. Example: A.Next is B (disabled) and B.Next is
        /// C (interactable), so C is selected and true is returned.
        /// </summary>
        public static bool SelectNext(GameObject cur)
        {
            if (cur != null)
            {
                HashSet<GameObject> visited = new HashSet<GameObject>();
                while (!visited.Contains(cur))
                {
                    visited.Add(cur);

                    UiNavigation nav = cur.GetComponent<UiNavigation>();
                    if (nav == null)
                    {
                        break;
                    }
                    else if (nav.Next == null)
                    {
                        break;
                    }

                    if (nav.Next.interactable)
                    {
                        SetCurrent(nav.Next);
                        return true;
                    }

                    cur = nav.Next.gameObject;
                }

                // The fallback tries right, then down.
                Selectable selectable = cur.GetComponent<Selectable>();
                if (XDebug.Verify(selectable != null))
                {
                    Selectable target = selectable.FindSelectableOnRight() ?? selectable.FindSelectableOnDown();
                    if (target != null)
                    {
                        SetCurrent(target);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when no object is selected; either Shift key reverses the direction.
        /// </summary>
        public static void StaticUpdate()
        {
            GameObject cur = EventSystem.current.currentSelectedGameObject;
            if (cur != null && Input.GetKeyDown(KeyCode.Tab))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    SelectPrevious(cur);
                }
                else
                {
                    SelectNext(cur);
                }
            }

            return;
        }
    }
}
