/*
 * Each time this panel is enabled or disabled, finds the nearest QuickDock on it or its parents
 * and asks it to rearrange.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [RequireComponent(typeof(XPanel))]
    public class DockItem : UIBehaviour
    {
        protected override void OnEnable()
        {
            rearrangeDock();
        }

        protected override void OnDisable()
        {
            rearrangeDock();
        }

        void rearrangeDock()
        {
            QuickDock dock = GetComponentInParent<QuickDock>();
            if (dock != null)
            {
                dock.Rearrange();
            }
        }
    }
}
