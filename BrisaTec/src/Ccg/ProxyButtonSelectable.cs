/*
 * Gives XButton instances the shared selectable proxy behaviour from ProxySelectable.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ProxyButtonSelectable : ProxySelectable<XButton>
    {
    }
}
