/*
 * Exposes a UILineRenderer's colour, thickness and point list through the
 * TouchableBorderLineRenderer interface. Every read and write goes straight to the wrapped
 * renderer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI.Extensions;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TouchableBorderUILineRenderer : TouchableBorderLineRenderer
	{
		public UILineRenderer UILineRenderer;

		public override Color Color
		{
			get { return UILineRenderer.color; }
			set { UILineRenderer.color = value; }
		}

		public override float LineThickness
		{
			get { return UILineRenderer.LineThickness; }
			set { UILineRenderer.LineThickness = value; }
		}

		public override List<Vector2> Points
		{
			get { return UILineRenderer.Points; }
			set { UILineRenderer.Points = value; }
		}
	}
}
