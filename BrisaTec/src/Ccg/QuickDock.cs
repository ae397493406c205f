/*
 * Stacks its active XPanel children top to bottom with Spacing between them and animates each one
 * into place. Rearrange runs whenever children are added or removed or the dock's rect changes. If
 * the summed height differs from the dock's Height, it first resizes and returns, leaving the
 * layout to a later call. StopAllMovement freezes the children and blocks rearranging until it is
 * released.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class QuickDock : BrisaTec.Util.XPanel
	{
		#region Variables

		public float Spacing = 5f;
		public float AnimationVelocity = 1000f;

		#endregion

		#region Monobehaviour Functions

		private void OnTransformChildrenChanged()
		{
			Rearrange();
		}

		protected override void OnRectTransformDimensionsChange()
		{
			Rearrange();
		}

		#endregion

		#region MyRegion

		private bool movementStopped = false;
		/// <summary>
		/// When freezing, halts every active child's movement; when unfreezing, lays the children
		/// out again.
		/// </summary>
		public void StopAllMovement(bool value)
		{
			if (movementStopped == value)
			{
				return;
			}
			movementStopped = value;

			if(value)
			{
				foreach(Transform child in transform)
				{
					BrisaTec.Util.XPanel panel = child.GetComponent<BrisaTec.Util.XPanel>();
					if(panel && panel.IsActive())
					{
						panel.StopMovement();
					}
				}
			}
			else
			{
				Rearrange();
			}
		}

		#endregion

		#region Base (override) Functions

		#endregion

		#region Functions (public)
		
		public void Rearrange()
		{
			if(movementStopped)
			{
				return;
			}

			float completeHeight = 0;

			foreach (Transform child in transform)
			{
				BrisaTec.Util.XPanel panel = child.GetComponent<BrisaTec.Util.XPanel>();
				if (panel && panel.IsActive())
				{
					// Each active child adds its height plus one Spacing, including the last one.
					completeHeight += panel.Height + Spacing;
				}
			}

			if(Height != completeHeight)
			{
				Height = completeHeight;
				return;
			}

			Vector2 pos = new Vector2(0, 0);
			
			foreach (Transform child in transform)
			{
				BrisaTec.Util.XPanel panel = child.GetComponent<BrisaTec.Util.XPanel>();
				if (panel && panel.IsActive())
				{
					// Positions are child centers measured down from the top. Example: heights 100
					// and 60 with Spacing 5 give centers at -50 and -135, and a total height of
					// 170.
					panel.MoveTo(pos - new Vector2(0, panel.Height / 2), AnimationVelocity);
					pos.y -= panel.Height + Spacing;
				}
			}
		}
		#endregion
	}
}
