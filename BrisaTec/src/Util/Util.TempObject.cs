/*
 * Lazily creates one shared MaterialPropertyBlock and one WaitForFixedUpdate and reuses them for
 * every caller, so a caller may find values that an earlier user left in the block.
 */
using UnityEngine;
namespace BrisaTec.Util
{
	public static class TempObject
	{
		static MaterialPropertyBlock materialPropertyBlock;
		static WaitForFixedUpdate waitForFixedUpdate;

		public static MaterialPropertyBlock MaterialPropertyBlock
		{
			get
			{
				return GetOrCreateTempObject(ref materialPropertyBlock);
			}
		}

        public static WaitForFixedUpdate WaitForFixedUpdate
		{
			get
			{
				return GetOrCreateTempObject(ref waitForFixedUpdate);
			}
		}

		static T GetOrCreateTempObject<T>(ref T tempObject) where T : new()
		{
			if (tempObject == null)
			{
				tempObject = new T();
			}
			return tempObject;
		}
	}
}
