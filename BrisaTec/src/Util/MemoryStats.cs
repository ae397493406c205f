/*
 * Memory usage snapshot: current used size, highest used size, and a context string.
 */
namespace BrisaTec.Util {
	public struct MemoryStats {
		public long usedMemorySize;
		public long usedMemoryHighwaterMark;
		public string usedMemoryHighwaterContext;
	}
}
