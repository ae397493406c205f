using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// One row of the social feed. Clicking it hit-tests the row's text to find the character under
    /// the pointer.
    /// </summary>
    public class SocialLogEntry : XPanel, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        // **************************************
        // Partial interface
        // **************************************

        public Text Text;

        public Image Icon;

        public Button Button;
        
        private Canvas Canvas { get; set; }

        public SocialNotify Type { get; set; }

        public UInt64 Ticket { get; set; }

        // **************************************
        // MonoBehaviour interface
        // **************************************

        protected override void Awake()
        {
            base.Awake();
            
            // Activates the row on creation, whatever active state the prefab was saved with.
            gameObject.SetActive(true);
        }
                
        protected override void Start()
        {
            base.Start();
            
            // The parent canvas is only known from Start onward. A click before then finds no
            // canvas, and the hit-test returns -1.
            Canvas = GetComponentInParent<Canvas>();
            
            Show(false);
        }

        // **************************************
        // IPointerClickHandler interface
        // **************************************

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerUp(PointerEventData eventData)
        {
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (XDebug.Verify(Text != null))
            {
                generateTextInfo(eventData);
            }
        }

        // **************************************
        // Private interface
        // **************************************
        
        private int generateTextInfo(PointerEventData eventData)
        {
            // Returns -1 if a part is missing, if the canvas scale is 0.01 or below, or if the
            // text is empty.
            if (!XDebug.Verify(Canvas != null && Text != null && Text.text != null && Canvas.scaleFactor > 0.01f) || Text.text.Length <= 0)
            {
                return -1;
            }

            // Make a copy of the mouse press position relative to this rect.
            Vector2 relativePoint;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Text.rectTransform, eventData.position, eventData.pressEventCamera, out relativePoint))
            {
                return -1;
            }

            // Calc the rect with respect to the canvas.
            Vector2 canvasSpaceRect = new Vector2(Text.rectTransform.rect.width * Canvas.scaleFactor, Text.rectTransform.rect.height * Canvas.scaleFactor);

            // Generate text with canvasRect size to get the vertex.
            TextGenerationSettings settings = Text.GetGenerationSettings(canvasSpaceRect);
            if (!XDebug.Verify(settings.scaleFactor > float.Epsilon))
            {
                return -1;
            }

            // The text rect might be modified by the scale factor in the text generator.
            // Save the local scale factor to applied to inverse transform the vertex position back to our local rect.
            float inverseApply  = 1 / settings.scaleFactor;
            IList<UIVertex> verts = Text.cachedTextGenerator.verts;
            if (!XDebug.Verify(verts != null && verts.Count > 0))
            {
                return -1;
            }

            int linkIndex = -1;
            Vector2 topLeft = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 bottomRight = new Vector2(float.MinValue, float.MinValue);
            // Each character is a quad of four vertices. Stopping at the shorter of text length
            // and verts/4 keeps every index inside the vertex list.
            for (int i = 0; i < Text.text.Length && i < verts.Count / 4; ++i)
            {
                // Ignore a character whose first and third vertex share the same position.
                if (verts[i * 4].position == verts[i * 4 + 2].position)
                {
                    // A quad whose corners coincide covers no area and cannot be hit.
                    continue;
                }
                
                // Vertex 0 is treated as the bottom-left corner and vertex 2 as the top-right.
                // Both are scaled into local space.
                Vector3 botLeft = verts[i * 4].position * inverseApply;
                Vector3 topRit = verts[i * 4 + 2].position * inverseApply;

                topLeft.x = XMath.Min(botLeft.x, topLeft.x);
                topLeft.y = XMath.Min(topRit.y, topLeft.y);
                bottomRight.x = XMath.Max(topRit.x, bottomRight.x);
                bottomRight.y = XMath.Max(botLeft.y, bottomRight.y);
                
                // Text width is not linear. First char might be longer than last char. Hence we really need to verify one by one.
                if (relativePoint.x >= botLeft.x && relativePoint.x <= topRit.x && relativePoint.y >= topRit.y && relativePoint.y <= botLeft.y)
                {
                    // The loop keeps going after a hit, so if quads overlap, the last character
                    // containing the point wins.
                    linkIndex = i;
                }
            }

            // This is -1 when the point falls on no character.
            return linkIndex;
        }
    }
}
