namespace BrisaTec.Util
{
	using System.Collections.Generic;
	using UnityEngine;

	/// <summary>
	///     Base class for line renderers that draw a border
	/// </summary>
	public abstract class TouchableBorderLineRenderer : MonoBehaviour
	{
		/// <summary>
		/// Subclasses decide how colour, thickness and points reach their renderer.
		/// </summary>
		public abstract Color Color { get; set; }
		public abstract float LineThickness { get; set; }
		public abstract List<Vector2> Points { get; set; }
	}
}
