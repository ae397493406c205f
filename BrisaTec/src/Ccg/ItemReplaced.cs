/*
 * Event arguments carrying the old and new values of a replacement.
 */
using System;

namespace BrisaTec.Ccg
{
	public class ItemReplaced<T> : EventArgs
	{
		public readonly T Old;
		public readonly T New;
		public ItemReplaced(T old, T _new)
		{
			Old = old;
			New = _new;
		}
	}
}
