/*
 * Compares the low 16 bits of the exception's HRESULT with 32, so 0x80070020 counts as a sharing
 * violation.
 */
using System;
using System.Runtime.InteropServices;

namespace BrisaTec.Util
{
    public class HResultUtil
    {
        public static bool IsSharingViolation(Exception ex)
        {
            int hr = Marshal.GetHRForException(ex);
            const int SHARING_VIOLATION = 32;
            const int mask = 0xFFFF;

            return (hr & mask) == (SHARING_VIOLATION & mask);
        }
    }
}
