/*
 * Tracks managed heap use as reported by the garbage collector. Each UpdateMemoryStats call stores
 * the current size, raises the high-water mark and its context label when that size is exceeded,
 * and fires OnNewUsedMemoryHighwaterMark once usage climbs more than one quantum above the last
 * notified level. Initialize sets that starting level and the quantum. All shared fields are read
 * and written under one lock, and the event is raised after the lock is released.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Util
{
    public static class MemoryChecker
    {
        #region public static Event(s)
        
        public static event Action<MemoryStats> OnNewUsedMemoryHighwaterMark;
        
        #endregion

        #region public static Method(s)

        public static void Initialize(long notifyUsedMemoryInitial, long notifyUsedMemoryQuantum)
        {
            lock (memoryStatsLock)
            {
                lastNotifylUsedMemory = notifyUsedMemoryInitial;
                MemoryChecker.notifyUsedMemoryQuantum = notifyUsedMemoryQuantum;

                UpdateMemoryStats("Initialize");
            }
        }

        public static MemoryStats GetMemoryStats()
        {
            lock (memoryStatsLock)
            {
                return memoryStats;
            }
        }

        public static MemoryStats UpdateMemoryStats(string context)
        {
            MemoryStats memoryStatsToReturn;
            long currentUsedMemorySize = getUsedMemorySize();
            var notifyNewHighwaterMark = false;
            lock (memoryStatsLock)
            {
                memoryStats.usedMemorySize = currentUsedMemorySize;
                if (currentUsedMemorySize > memoryStats.usedMemoryHighwaterMark)
                {
                    memoryStats.usedMemoryHighwaterMark = currentUsedMemorySize;
                    memoryStats.usedMemoryHighwaterContext = context;
                }
                // The baseline moves only when a notification fires; with initial 100 and quantum
                // 50, 151 fires and becomes the new baseline, while a later 160 does not fire.
                if (currentUsedMemorySize > lastNotifylUsedMemory + notifyUsedMemoryQuantum)
                {
                    notifyNewHighwaterMark = true;
                    lastNotifylUsedMemory = currentUsedMemorySize;
                }
                memoryStatsToReturn = memoryStats;
            }
            if (notifyNewHighwaterMark && OnNewUsedMemoryHighwaterMark != null)
            {
                OnNewUsedMemoryHighwaterMark(memoryStatsToReturn);
            }
            return memoryStatsToReturn;
        }
        #endregion

        #region private Method(s)
        
        private static long getUsedMemorySize()
        {
            // Passing false avoids forcing a collection, so the figure can include garbage not yet
            // collected.
            return GC.GetTotalMemory(false);
        }
        #endregion

        #region private member(s)
        
        private static object memoryStatsLock = new object();
        private static MemoryStats memoryStats;
        private static long lastNotifylUsedMemory;
        private static long notifyUsedMemoryQuantum;
        #endregion
    }
}
