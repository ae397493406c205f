using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Shows the bonus left today for PvE and PvP as fills of the daily amount, and the persistent
    /// bonus pool as a number.
    /// </summary>
    public class BonusPoolProgressBar : MonoBehaviour
    {
        public Image PveFill;
        public Image PvpFill;
        public Text PersistentText;

        private int pvePool, pvpPool, persistentPool;

        public int PvePool
        {
            get { return pvePool; }
            set { pvePool = value; setFill(PveFill, value, ClientController.Instance.GameSettings.PveBonusPerDay); }
        }

        public int PvpPool
        {
            get { return pvpPool; }
            set { pvpPool = value; setFill(PvpFill, value, ClientController.Instance.GameSettings.PvpBonusPerDay); }
        }

        public int PersistentPool
        {
            get { return persistentPool; }
            set { persistentPool = value; UITextUtility.VerifySetText(PersistentText, value.ToString()); }
        }

        private static void setFill(Image fill, int value, int max)
        {
            if (fill != null) fill.fillAmount = max > 0 ? Mathf.Clamp01((float)value / max) : 0f;
        }
    }
}
