/*
 * Holds a Vector3 offset set on the component; it has no behaviour of its own.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class VectorOffset : MonoBehaviour
	{
		public Vector3 Offset;
	}
}
