/*
 * Acts as a visual-only container for at most one card. Adding a card visually reparents it under
 * this transform and makes it the held card. Removing it detaches it to the scene root and clears
 * the slot. Logical membership and selection calls do nothing, so LogicalIndex reports -1 for any
 * card.
 */
using BrisaTec.Util;
using UnityEngine;
using static BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
	public class CardTarget : MonoBehaviour, ICardContainer
	{
		private BaseCard card;
		public BaseCard Card { get { return card; } }

		public void AddLogical (BaseCard card)
		{
		}

		public void RemoveLogical (BaseCard card)
		{
		}

		public void Select (BaseCard card, SelectionController selector)
		{
		}

		public void Unselect (BaseCard card, SelectionController selector)
		{
		}

		public bool SelectNext (int dir)
		{
			return false;
		}

		public void Unzoom (BaseCard card)
		{
			LogError ("Unzoom() not implemented for CardTarget", new ParamGuard ());
		}

		public Transform PlaceholderParent { get { return transform; } }

		/// <summary>
		/// A new card replaces any previously held reference; index is ignored because there is
		/// only one slot.
		/// </summary>
		public void AddVisual (BaseCard card, int index)
		{
			card.transform.SetParent (transform);
			this.card = card;
		}

		public void RemoveVisual (BaseCard card)
		{
			card.transform.SetParent (null);
			this.card = null;
		}

		public void GetCardPosition (BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			pos = transform.position;
			rot = transform.rotation;
			sca = Vector3.one;
		}

		public void GetCardPosition (Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			Verify (false, new ParamGuard ());
			GetCardPosition (placeholder.card, out pos, out rot, out sca);
		}

		public int LogicalIndex (BaseCard card)
		{
			return -1;
		}

		public int VisualIndex (BaseCard card)
		{
			// Only the held card gets index 0; any other card gets -1.
			return (Card == card ? 0 : -1);
		}
	}
}
