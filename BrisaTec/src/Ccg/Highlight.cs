/*
 * Base highlight that shows its GameObject only for a non-None flag value, while its texture
 * members do nothing so that subclasses can override them.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class Highlight : MonoBehaviour
    {
        public virtual void SetVisibleStyleFlag(HighlightStyleFlags highlightStyleFlags)
        {
            gameObject.SetActive(highlightStyleFlags != HighlightStyleFlags.None);
        }

        public virtual Texture Texture
        {
            get { return null; }
        }

        public virtual void SetTexture(Texture texture)
        {
            
        }
    }
}
