/*
 * Gives XInputField instances the shared selectable proxy behaviour from ProxySelectable.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ProxyInputFieldSelectable : ProxySelectable<XInputField>
    {
    }
}
