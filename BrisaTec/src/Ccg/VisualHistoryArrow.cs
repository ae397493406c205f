using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Arrow between two history tiles: its style sprite and the action icon on it.
    /// </summary>
    public class VisualHistoryArrow : MonoBehaviour
    {
        public Image Image;
        public Image Icon;
    }
}
