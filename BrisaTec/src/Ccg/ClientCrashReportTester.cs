/*
 * Provides public methods that deliberately cause each kind of failure the crash reporter listens
 * for: a thrown exception, a null dereference, a logged error, a logged warning and a failed
 * verify, so each can be triggered by hand.
 */
using System;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ClientCrashReportTester : MonoBehaviour
    {
        public void ThrowException()
        {
            throw new System.Exception("this is at test exception");
        }

        public void NullReference()
        {
            GameObject n = null;
            // Calling an instance method through the null local throws a NullReferenceException.
            n.ToString();
        }

        public void LogError()
        {
            XDebug.LogError("Test log error");
        }

        public void LogWarning()
        {
            XDebug.LogWarning("Test log warning");
        }

        public void VerifyFail()
        {
            XDebug.Verify(false, "Test verify fail");
        }
    }
}
