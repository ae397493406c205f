using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace BrisaTec.Util
{
    public static class Windows
    {
        #region OS Win Tray Minimize Check
        /// <summary>
        /// Cached once found and never cleared; until then every call queries the active window
        /// again.
        /// </summary>
        static IntPtr mainWindowHandle = IntPtr.Zero;
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        static IntPtr GetMainWindowHandle()
        {
            //Grab the main window's process handle if we don't have it already
            if (mainWindowHandle == IntPtr.Zero)
            {
                //This will get the correct Window Handle unlike FindWindow or Process.GetCurrentProcess().MainWindowHandle
                IntPtr activeWindow = GetActiveWindow();

                // GetActiveWindow returns zero while the game is not the active window, so the
                // lookup retries on a later call.
                if (activeWindow != IntPtr.Zero)
                {
                    //These real handle won't be null
                    uint activeWinPID;
                    GetWindowThreadProcessId(activeWindow, out activeWinPID);

                    //We want to avoid true handles to processes other than our own and more specifically the Unity Player;
                    //reverting to our our application for this can get dicey.
                    if (activeWinPID == Process.GetCurrentProcess().Id)
                    {
                        mainWindowHandle = activeWindow;
                    }
                }
            }
            return mainWindowHandle;
        }

        public static bool IsMinimized()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false; // user32 exists only on Windows
            IntPtr handle = GetMainWindowHandle();
            // Reports not minimized while no handle has been cached yet.
            return (handle != IntPtr.Zero) && IsIconic(handle);
        }
    }
    #endregion //OS Win Tray Minimize Check
}
