using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Places a card shown for reading beside its target, kept inside the viewport; its tooltips are
    /// then laid out by the tooltip collection next to it.
    /// </summary>
    public static class CardPositioning
    {
        /// <summary>
        /// Moves the card to the target plus offsets (scaled by parentScale) and clamps it into the
        /// viewport; the result carries no fixed tooltip placement, so the collection places them.
        /// </summary>
        public static CardPosition PositionCard(GameObject cardObject, CardData cardData, SAbilities abilities, int energy, bool isEditor, bool fullZoom,
            Vector3 targetPosition, Vector3 parentScale, IPosition cardPosition, Vector3 cardSize, Func<CardTooltipCollection, bool> customTooltipFunc,
            CardPositioningParams param)
        {
            var offset = Vector3.Scale(param.TooltipOffset, parentScale) + new Vector3(0f, 0f, param.CardZOffset);
            var position = targetPosition + offset;
            var lossy = cardObject.transform.lossyScale;
            position = ViewportClamp.Horizontal(position, Vector3.Scale(lossy, cardSize), 1f, param.ViewportPaddingX);
            cardPosition.Position = position;
            if (param.AllowNudgeY && Camera.main != null)
            {
                ViewportClamp.Vertical(cardPosition, cardSize.y * lossy.y, param.ViewportPaddingYpt / Mathf.Max(1f, Screen.height));
            }
            return null;
        }

        /// <summary>Creature tooltips follow the creature; they are shown when it has a card to show.</summary>
        public static bool PositionCreatureActionMenuCardAndTooltipsNew(Creature creature, Vector3 size)
        {
            if (creature == null || creature.Card == null) return false;
            creature.Card.TooltipPosition = null;
            return true;
        }

        /// <summary>Corners of the card's face (the minimum and maximum corner in its own plane).</summary>
        public static void GetCardCorners(CardData cardData, Vector3 position, Quaternion rotation, Vector3 lossyScale, out Vector3 topLeft, out Vector3 bottomRight)
        {
            var size = GameDatabase.UiData.CardSize;
            var half = new Vector3(size.x * lossyScale.x, size.y * lossyScale.y, 0f) * 0.5f;
            topLeft = position + rotation * -half;
            bottomRight = position + rotation * half;
        }
    }
}
