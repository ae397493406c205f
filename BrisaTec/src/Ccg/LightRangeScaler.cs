using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// This class is to modify the range of a light at in editor of game time by scaling the raw range value by the object's scale.
	/// Unity doesn't provide any actual scaling for lights.
	/// </summary>
	[ExecuteInEditMode]
	[RequireComponent(typeof(Light))]
	public class LightRangeScaler : MonoBehaviour
	{
		private Light Light;

		[SerializeField]
		private float _Range;
		public float Range { get { return _Range; } set { _Range = value; UpdateRange(); } }

		private void Awake()
		{
			Light = this.GetComponent<Light>();
		}

		private void Update()
		{
			if (transform.hasChanged)
			{
				UpdateRange();
				transform.hasChanged = false;
			}
		}

		private void UpdateRange()
		{
			if (Light != null)
			{
				// Only the x axis of the world scale counts; a _Range of 10 under a lossy scale of
				// 2 gives a light range of 20.
				Light.range = _Range * transform.lossyScale.x;
			}
		}

		private void OnValidate()
		{
			UpdateRange();
		}
	}
}
