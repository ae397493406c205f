using UnityEngine;

namespace BrisaTec.Util
{
	/// <summary>
	/// When a button's on/click is set to this object's "Destroy" the gameObject will destroy itself.
	/// </summary>
	public class DestroyGameObject : MonoBehaviour
	{
		/// <summary>
		/// Destroys gameObject
		/// </summary>
		public void Destroy ()
		{
			// Removes the whole GameObject, not just this component.
			Destroy ( gameObject );
		}
	}

}
