/*
 * Pushes a sorting layer and order onto the Renderer on the same object, at Awake and on inspector
 * edits, in edit mode too. With overrideLayer set, the layer comes from the stored ID if
 * SortingLayerID or SortingLayerName was used, and otherwise from the sortingLayer name. Without
 * it, the layer is copied from the nearest parent Canvas.
 */
namespace BrisaTec.Util
{
	using UnityEngine;

	[ExecuteInEditMode]
	[RequireComponent(typeof(Renderer))]
	public class RendererSortOrder : MonoBehaviour
	{
		public bool overrideLayer = true;
		public int orderInLayer;
		public string sortingLayer = "Default";

		public void Awake()
		{
			UpdateSortOrder();
		}

		public void OnValidate()
		{
			UpdateSortOrder();
		}

		/// <summary>
		/// int.MinValue marks that no ID has been set through the properties, which sends
		/// UpdateSortOrder to the name instead.
		/// </summary>
		private int sortingLayerID = int.MinValue;

		public int SortingLayerID
		{
			get => sortingLayerID;
			set
			{
				sortingLayerID = value;
				sortingLayer = SortingLayer.IDToName(sortingLayerID);
			}
		}

		public string SortingLayerName
		{
			get => sortingLayer;
			set { 
				sortingLayer = value;
				sortingLayerID = SortingLayer.NameToID(sortingLayer);
			}
		}

		public void UpdateSortOrder()
		{
			var renderer = GetComponent<Renderer>();

			if (overrideLayer)
			{
				if (sortingLayerID != int.MinValue)
				{
					renderer.sortingLayerID = sortingLayerID;
				}
				else
				{ 
					renderer.sortingLayerName = sortingLayer;
				}
			}
			else
			{
				// If no parent Canvas exists, the renderer keeps its current sorting layer.
				var c = gameObject.GetComponentInParent<Canvas>();
				if (c != null)
				{
					renderer.sortingLayerID = c.sortingLayerID;
				}
			}

			// The order in layer is applied in every branch, even when no Canvas was found.
			renderer.sortingOrder = orderInLayer;
		}
	}
}
