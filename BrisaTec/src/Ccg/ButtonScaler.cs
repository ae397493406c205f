/*
 * Resizes a button to follow its parent's height, both in edit mode and at runtime. The scale is
 * the parent's height divided by referenceHeight, clamped to the range 0 to maxScale. The
 * sizeDelta is then set to the parent's size divided by that scale, so that after scaling it
 * matches the parent's size. The scale is recomputed at Start and on every Update, and the parent
 * reference is refreshed when the object is reparented.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
[ExecuteInEditMode]
public class ButtonScaler : UIBehaviour
{
    public float maxScale = 0.66f;
    public float referenceHeight = 96;

    private RectTransform rectTransform;
    private RectTransform parentRectTransform;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();

        if (transform.parent != null)
        {
            parentRectTransform = transform.parent.GetComponent<RectTransform>();
        }

        // UpdateScale only runs once a parent RectTransform has been found, either here or in
        // OnTransformParentChanged.
        rectTransform = GetComponent<RectTransform>();

        UpdateScale();
    }

    private void Update()
    {
        UpdateScale();
    }

    private void UpdateScale()
    {
        if (parentRectTransform != null)
        {
            Rect parentRect = parentRectTransform.rect;

            // Note: Scaling down _will_ be much easier to see with, e.g.
            // 50 x 50 buttons.  If we introduce smaller buttons, we'll need
            // to add that.
            float uniformScale = referenceHeight != 0 ? parentRect.height / referenceHeight : 0;
            // Example: a 120 by 48 parent with referenceHeight 96 gives a scale of 0.5 and a size
            // of 240 by 96. A 192-high parent would give 2, which is clamped to 0.66.
            uniformScale = Mathf.Clamp(uniformScale, 0, maxScale);

            // A zero scale, from a zero referenceHeight or a zero parent height, sets the size to
            // zero instead of dividing by zero.
            float newWidth = uniformScale != 0 ? parentRect.width / uniformScale : 0;
            float newHeight = uniformScale != 0 ? parentRect.height / uniformScale : 0;

            // only set values when they differ (to prevent infinite loops)
            if(Mathf.Approximately(uniformScale, rectTransform.localScale.y) == false)
            {
                // Only x and y are scaled, and the existing z scale is kept.
                rectTransform.localScale = new Vector3(uniformScale, uniformScale, rectTransform.localScale.z);
            }
            if (Mathf.Approximately(newWidth, rectTransform.sizeDelta.x) == false ||
                Mathf.Approximately(newHeight, rectTransform.sizeDelta.y) == false)
            {
                rectTransform.sizeDelta = new Vector2(newWidth, newHeight);
            }
        }
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
    }

    protected override void OnTransformParentChanged()
    {
        base.OnTransformParentChanged();

        if (transform.parent != null)
        {
            parentRectTransform = transform.parent.GetComponent<RectTransform>();
        }
        else
        {
            parentRectTransform = null;
        }
    }
}
}
