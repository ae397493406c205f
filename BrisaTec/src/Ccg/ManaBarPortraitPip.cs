/*
 * Holds the gem image and count text that the portrait bar fills for one pip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ManaBarPortraitPip : MonoBehaviour
    {
        public Image Gem;
        public TypogenicText Count;
    }
}
