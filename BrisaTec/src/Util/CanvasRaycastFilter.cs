/*
 * Restricts UI raycast hits to visible pixels of an image. The screen point is turned into a
 * rect-local point, normalized to 0..1 across the rect, and mapped onto the alpha mask or onto the
 * sprite's region of its texture. A hit needs alpha above 0 and, when ExcludeBlack is set, at
 * least one colour channel above 0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util
{
    public class CanvasRaycastFilter : MonoBehaviour, ICanvasRaycastFilter
    {
        [Tooltip("Optional alpha mask texture. If none is provided, the texture from an attached Image component will be used. In either case, the texture must have Read/Write mode enabled in the import settings.")]
        public Texture2D optionalAlphaMask;
        public bool ExcludeBlack;

        private RectTransform rectTransform;
        private Image image;

        public void Awake()
        {
            rectTransform = transform as RectTransform;
            image = GetComponent<Image>();
        }

        /// <summary>
        /// Example: the rect centre (0.5, 0.5) on a texRect of (64, 0, 128, 128) samples pixel
        /// (128, 64).
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out local);

            Vector2 normalized = local - rectTransform.rect.min;
            normalized.x /= rectTransform.rect.width;
            normalized.y /= rectTransform.rect.height;

            Texture2D texture = optionalAlphaMask != null ? optionalAlphaMask : image.sprite.texture;
            Rect texRect = optionalAlphaMask != null ? new Rect(0, 0, texture.width, texture.height) : image.sprite.textureRect;
            Color color = texture.GetPixel(
                (int) (texRect.x + normalized.x * texRect.width),
                (int) (texRect.y + normalized.y * texRect.height)
            );
            return color.a > 0 && (!ExcludeBlack || ExcludeBlack && (color.r > 0 || color.g > 0 || color.b > 0));
        }
    }
}
