using System;
using System.IO;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public static class ScreenShots
    {
        /// <summary>Captures the screen to a time-stamped PNG in the persistent data folder.</summary>
        public static void Save()
        {
            var path = Path.Combine(Application.persistentDataPath, "Screenshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
            ScreenCapture.CaptureScreenshot(path);
            XDebug.Log("Screenshot saved: {0}", path);
        }
    }
}
