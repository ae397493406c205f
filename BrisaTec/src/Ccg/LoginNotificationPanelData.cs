/*
 * Carries the login notification GUID on its panel instance for acknowledgement.
 */
using UnityEngine;

namespace BrisaTec.Ccg {

    public class LoginNotificationPanelData : MonoBehaviour {
        public GUID Guid;
    }
}
