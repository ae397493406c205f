using UnityEngine.UI;
using UnityEngine;

namespace BrisaTec.Util
{
	[RequireComponent ( typeof ( Graphic ) )]
	public class GraphicSortOrder : MonoBehaviour
	{
		public int orderInLayer;

		private Material sortMaterial;

		private void updateOrderInLayer ()
		{
			Graphic graphic = GetComponent<Graphic> ();

			// Clones the current material once and assigns orderInLayer as its render queue;
			// later calls reuse that copy.
			if (graphic && graphic.material)
			{
				if (sortMaterial && graphic.material == sortMaterial)
				{
					sortMaterial.renderQueue = orderInLayer;
				}
				else
				{
					// must create a new instance, otherwise we would set the queue on the same material for all of our cards
					sortMaterial = new Material ( graphic.material ) {
						renderQueue = orderInLayer
					};
					graphic.material = sortMaterial;
				}
			}
		}

		public void Awake ()
		{
			updateOrderInLayer ();
		}

		public void OnValidate ()
		{
			updateOrderInLayer ();
		}
	}
}
