/*
 * Thrown when a faulted result's value is read; the message is the error's ToString, or null for a
 * null error.
 */
using System;

namespace BrisaTec
{
    public class XResultFaultedException : Exception
    {
        public readonly XResultError Error;

        public XResultFaultedException(XResultError error) : base(error != null ? error.ToString() : null)
        {
            Error = error;
        }
    }
}
