/*
 * Shows login notifications as panels on the main menu and acknowledges each one when it is
 * hidden. TryShow resolves a notification GUID through LoginNotificationDatabase and loads its
 * prefab under the LoginNotifications path. It tags the instance with LoginNotificationPanelData
 * holding the GUID and asks MainMenu2 to show it. PanelStackShow records the panel in a static
 * field and sets its modal state. PanelStackHide reads that field, clears it, releases the modal
 * state, acknowledges the GUID and hides the panel.
 */
using UnityEngine;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Manages all notifications shown to a player right after login
    /// </summary>
    public class LoginNotificationPanel {

        private static XPanel loginNotificationPanel;

        /// <summary>
        /// The pending GUID is cleared only when the panel was shown, so a notification that was
        /// not shown can be tried again later.
        /// </summary>
        public static void TryShow() {
            if (TryShow(GlobalSingleton<ClientController>.Instance.LoginNotificationGuid)) {
                GlobalSingleton<ClientController>.Instance.LoginNotificationGuid = GUID.Invalid;
            }
        }

        public static bool TryShow(GUID notificationGuid) {
            var showed = false;
            // Nothing is shown for an invalid GUID, when MainMenu2 is not instantiated, for an
            // unknown notification, or when the prefab fails to load. Only the last case logs.
            if (notificationGuid.IsValid && SceneSingleton<MainMenu2>.IsInstantiated) {
                var notification = MTSingleton<LoginNotificationDatabase>.Instance.Get(notificationGuid);
                if (notification != null) {
                    var prefabPath = "LoginNotifications/" + notification.Prefab;
                    var prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(prefabPath);
                    if (prefab != null) {
                        var prefabInstance = Object.Instantiate(prefab, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent);
                        // The GUID travels on the instance so that PanelStackHide can acknowledge
                        // the right notification.
                        var clientData = prefabInstance.AddComponent<LoginNotificationPanelData>();
                        clientData.Guid = notificationGuid;
                        SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.LoginNotification, false, prefabInstance);
                        showed = true;
                    }
                    else {
                        XDebug.LogWarning("Could not load login notification resource {0}", prefabPath);
                    }
                }
            }
            return showed;
        }

        /// <summary>
        /// Accepts either an XPanel or a GameObject carrying one, such as the instance TryShow
        /// passes to ShowPanel. Anything else fails verification, and nothing is shown.
        /// </summary>
        public static void PanelStackShow(bool pushed, bool immediate, object untypedPanel) {
            var panel = untypedPanel as XPanel;
            if (panel == null) {
                var gameObject = untypedPanel as GameObject;
                if (gameObject != null) {
                    panel = gameObject.GetComponent<XPanel>();
                }
            }
            if (XDebug.Verify(panel != null)) {
                loginNotificationPanel = panel;
                ClientController.SetModalStateForPanel(EPanel.LoginNotification, ModalState.LoginNotification, panel, pushed, null);
                panel.Show(immediate);
            }
        }

        public static void PanelStackHide(bool popped, bool immediate) {
            // The static field is cleared first, so a second hide finds nothing to do.
            var panel = loginNotificationPanel;
            loginNotificationPanel = null;
            if (panel != null) {
                ClientController.ClearOrSuppressModalStateForPanel(ModalState.LoginNotification, panel, popped);
                var clientData = panel.GetComponent<LoginNotificationPanelData>();
                if (XDebug.Verify(clientData != null)) {
                    GlobalSingleton<ClientController>.Instance.AcknowledgeLoginNotification(clientData.Guid);
                }
                // Acknowledgement happens even when the panel is already inactive. Only the hide
                // and its sound depend on the panel being active.
                if (panel.IsActive()) {
                    if (popped) {
                        GlobalSingleton<AudioData>.Instance.UiPanelTransition?.Play2D();
                    }
                    panel.Hide(immediate);
                }
            }
        }
    }
}
