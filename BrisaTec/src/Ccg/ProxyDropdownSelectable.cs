/*
 * Gives Dropdown instances the shared selectable proxy behaviour from ProxySelectable.
 */
using BrisaTec.Util;

using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ProxyDropdownSelectable : ProxySelectable<Dropdown>
    {
    }
}
