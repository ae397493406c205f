/*
 * Disposes the object only when it is not null, then nulls the caller's reference, so a second
 * call does nothing.
 */
using System;

namespace BrisaTec
{
    /// <summary>
    /// Dispose IDisposable resources safely.
    /// </summary>
    public static class SafeDispose
    {
        public static void Dispose<T>(ref T toDispose) where T : class, IDisposable
        {
            if (toDispose != null)
            {
                toDispose.Dispose();
                toDispose = null;
            }
        }
    }
}
