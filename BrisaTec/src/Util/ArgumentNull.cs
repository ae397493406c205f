/*
 * Throws ArgumentNullException carrying the given parameter name when obj is null.
 */
using System;

namespace BrisaTec.Util
{
    public static class ArgumentNull
    {
        public static void ThrowIf(object obj, string parameterName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }
    }
}
