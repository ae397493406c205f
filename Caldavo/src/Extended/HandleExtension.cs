/*
 * Null-tolerant accessors for MHandle: a null handle yields null, and GetLongestVoice also yields
 * null when the handle has no instance instead of asking the instance for its longest voice.
 */
using UnityEngine;
using Caldavo;

namespace Caldavo.Extended
{
    public static class HandleExtension
    {
        public static Instance GetInstance(this MHandle target)
        {
            if (target == null)
                return null;
            return target._instance;
        }

        public static Voice GetLongestVoice(this MHandle target)
        {
            if (target == null || target.HasInstance == false)
                return null;
            return target._instance.GetLongestVoice();
        }
    }
}
