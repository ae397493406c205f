using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A card's world position, carrying the tooltip placement worked out for it.
    /// </summary>
    public class CardPosition : CardTooltipPosition, IPosition
    {
        public CardPosition(BaseCard card) : this(card.transform, Vector2.zero, 0f, 1f) { }

        public CardPosition(Transform transform, Vector2 tooltipPos, float anchoredHeight, float tooltipScale)
            : base(tooltipPos, anchoredHeight, tooltipScale)
        {
            Transform = transform;
        }

        public Transform Transform { get; private set; }
        public Vector3 Position { get { return Transform.position; } set { Transform.position = value; } }
    }
}
