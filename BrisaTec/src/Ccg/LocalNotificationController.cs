/*
 * Schedules local device notifications from a singleton game object. Every SendNotification
 * overload funnels into the millisecond-delay variant, which also checks whether the signed-in
 * player has opted into mobile notifications. Startup and focus changes are both routed through
 * OnApplicationPause, so pause handling is the one place that reacts to the app leaving or
 * returning to the foreground. Action entries describe notification buttons by naming a scene
 * object and a handler method, and ToInt packs an optional color into an RGB integer.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class LocalNotificationController : GlobalSingleton<LocalNotificationController>
    {
        /// <summary>
        /// Read from Application.identifier on every access, so it always matches the running
        /// build.
        /// </summary>
        private static string bundleIdentifier { get { return Application.identifier; } }

        private void Start()
        {
            // Start reports an unpaused state, so the path used on resume also runs once at
            // launch.
            OnApplicationPause(false);
        }

        private void OnApplicationFocus(bool isFocused)
        {
            // Focus is mapped onto pause with the flag inverted: losing focus arrives as
            // OnApplicationPause(true), and gaining it arrives as false.
            OnApplicationPause(!isFocused);
        }

        private void OnApplicationPause(bool isPaused)
        {
        }

        public int SendNotification(int id,
                                    TimeSpan delay, 
                                    string title, 
                                    string message, 
                                    NotificationImportance importance, 
                                    Color32? bgColor = null, 
                                    bool sound = false, 
                                    bool vibrate = false, 
                                    bool lights = true, 
                                    string bigIcon = "", 
                                    string soundName = null, 
                                    string channel = "default", 
                                    params Action[] actions)
        {
            // The cast applies before the multiply, so fractional seconds are dropped: 2.7 s
            // becomes 2 and then 2000 ms, and -1.5 s becomes -1000 ms.
            return SendNotification(id, 
                                    (long)delay.TotalSeconds * 1000,
                                    title, 
                                    message, 
                                    importance, 
                                    bgColor, 
                                    sound, 
                                    vibrate, 
                                    lights, 
                                    bigIcon, 
                                    soundName, 
                                    channel, 
                                    actions);
        }

        public int SendNotification(int id,
                                    DateTime notificationTime,
                                    string title,
                                    string message,
                                    NotificationImportance importance,
                                    Color32? bgColor = null,
                                    bool sound = false,
                                    bool vibrate = false,
                                    bool lights = true,
                                    string bigIcon = "",
                                    string soundName = null,
                                    string channel = "default",
                                    params Action[] actions)
        {
            // Subtracting DateTime.UtcNow treats notificationTime as UTC, since DateTime
            // subtraction ignores Kind, so callers must pass a UTC time. A time already in the
            // past yields a negative delay.
            var delay = notificationTime - DateTime.UtcNow;
            return SendNotification(id,
                                    (long)delay.TotalSeconds * 1000, 
                                    title, 
                                    message, 
                                    importance, 
                                    bgColor, 
                                    sound, 
                                    vibrate, 
                                    lights, 
                                    bigIcon, 
                                    soundName, 
                                    channel, 
                                    actions);
        }

        /// <summary>
        /// Both other overloads end here with the delay in whole-second steps of 1000 ms and the
        /// same options passed through unchanged.
        /// </summary>
        public int SendNotification(int id,
                                    long delayMs,
                                    string title,
                                    string message,
                                    NotificationImportance importance,
                                    Color32? bgColor = null,
                                    bool sound = false,
                                    bool vibrate = false,
                                    bool lights = true,
                                    string bigIcon = "",
                                    string soundName = null,
                                    string channel = "default",
                                    params Action[] actions)
        {
            // IsInstantiated is checked before Instance, so a missing ClientController yields null
            // here.
            var clientController = GlobalSingleton<ClientController>.IsInstantiated ? GlobalSingleton<ClientController>.Instance : null;
            // True only when all three hold: a ClientController exists, it has player data, and
            // that player signed up for mobile notifications. Short-circuiting keeps PlayerData
            // from being read when there is none.
            bool isEnabled = clientController != null 
                            && clientController.HasPlayerData 
                            && clientController.PlayerData.IsSignedUpForMobileNotifications;

            return 0;
        }

        public void CancelNotification(int id)
        {
        }

        public void ClearNotifications()
        {
        }

        /// <summary>
        /// Describes one button on a notification. The handler is recorded by its game object's
        /// name and a fixed method name rather than by reference.
        /// </summary>
        public class Action
        {
            public string Identifier;
            public string Title;
            public string Icon;
            public string GameObject;
            public string HandlerMethod;
            /// <summary>
            /// Defaults to true, and the constructor leaves it unchanged.
            /// </summary>
            public bool Foreground = true;

            public Action(string identifier, string title, MonoBehaviour handler)
            {
                this.Identifier = identifier;
                this.Title = title;
                // With a null handler, GameObject and HandlerMethod stay null, so only the
                // identifier and title are set.
                if (handler != null)
                {
                    this.GameObject = handler.gameObject.name;
                    this.HandlerMethod = "OnAction";
                }
            }
        }

        /// <summary>
        /// Packs red, green and blue as 0xRRGGBB and drops alpha; a null color becomes
        /// default(Color32) and gives 0. Example: (255, 128, 0) gives 255*65536 + 128*256 + 0 =
        /// 16744448.
        /// </summary>
        private static int ToInt(Color32? maybeColor)
        {
            Color32 color = maybeColor.HasValue ? maybeColor.Value : default(Color32);
            return (color.r * 65536) + (color.g * 256) + color.b;
        }
    }
}
