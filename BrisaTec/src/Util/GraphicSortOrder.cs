using UnityEngine.UI;
using UnityEngine;

namespace BrisaTec.Util
{
	[RequireComponent ( typeof ( Graphic ) )]
	public class GraphicSortOrder : MonoBehaviour
	{
		public int orderInLayer;

		private void updateOrderInLayer ()
		{
			Graphic graphic = GetComponent<Graphic> ();

			// Each call clones the current material and assigns orderInLayer as its render queue,
			// so every edit-time validation makes another copy.
			if (graphic && graphic.material)
			{
				// must create a new instance, otherwise we would set the queue on the same material for all of our cards
				graphic.material = new Material ( graphic.material ) {
					renderQueue = orderInLayer
				};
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
