/*
 * Copies the two animatable glow values onto a ButtonImage on enable and every frame, then calls
 * ForceUpdate so the image shows the new values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{

    public class AnimatorInputField : MonoBehaviour
    {
        public ButtonImage Art;

        public float Glow;
        public float GlowAdd;
        private void OnEnable() 
        {
            Update();
        }

        private void Update() 
        {
            if( Art != null )
            {
                Art.Glow = Glow;
                Art.GlowAdd = GlowAdd;
                Art.ForceUpdate();
            }
        }
    }
}
