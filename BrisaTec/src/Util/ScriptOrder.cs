/*
 * Attribute for classes only, holding a single integer order value.
 */
namespace BrisaTec.Util
{
	using System;

	[AttributeUsage(AttributeTargets.Class)]
	public class ScriptOrder : System.Attribute
	{
		public int order;
		public ScriptOrder(int order)
		{
			this.order = order;
		}
	}
}
