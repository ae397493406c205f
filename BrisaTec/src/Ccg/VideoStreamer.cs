/*
 * Holds a RawImage reference; the component has no logic of its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class VideoStreamer : MonoBehaviour
	{
		public RawImage Image;
	}
}
