/*
 * Contract for holding BaseCard objects under a Transform, with separate logical and visual
 * membership, per-card indexes, selection, zooming and placement queries.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	public interface ICardContainer {
		Transform transform {get;}

		void AddLogical(BaseCard card);
		void RemoveLogical(BaseCard card);

		/// <summary>
		/// Visual insertion takes an explicit index, unlike AddLogical.
		/// </summary>
		void AddVisual(BaseCard card, int index);
		void RemoveVisual(BaseCard card);

		int LogicalIndex(BaseCard card);
		int VisualIndex(BaseCard card);

		void Select(BaseCard card, SelectionController selector);
		void Unselect(BaseCard card, SelectionController selector);
		bool SelectNext(int dir);

		/// <summary>
		/// Returns position, rotation and scale through out parameters; the overload below does the
		/// same for a Placeholder.
		/// </summary>
		void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca);
		void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca);

		Transform PlaceholderParent { get; }
		void Unzoom(BaseCard card);
	}
}
