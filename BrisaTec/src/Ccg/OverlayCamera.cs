/*
 * Scene singleton exposing a camera and a canvas assigned in the inspector.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class OverlayCamera : SceneSingleton<OverlayCamera>
	{
		public Camera Camera;

		public Canvas Canvas;
	}
}
