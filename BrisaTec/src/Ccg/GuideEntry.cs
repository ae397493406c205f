using TMPro;
using BrisaTec;
using UnityEngine;
using UnityEngine.UI;

/*
 * A template for the GuideEntry prefab.
 * 
 */

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Holds the prefab's text and background references for other code to fill in.
    /// </summary>
    public class GuideEntry : MonoBehaviour
    {
        public TMP_Text Text;
        public RawImage BackgroundImage;
    }
}
