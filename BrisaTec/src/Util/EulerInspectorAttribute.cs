/*
 * An empty PropertyAttribute that serves only as a marker on fields.
 */
using UnityEngine;

namespace BrisaTec.Util
{
	public class EulerInspectorAttribute : PropertyAttribute
	{
		public EulerInspectorAttribute ()
		{
		}
	}
}
