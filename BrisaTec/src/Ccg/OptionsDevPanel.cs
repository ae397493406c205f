/*
 * Holds inspector references to developer controls for currency, experience, cards, missions,
 * emblems and purchases. The only behaviour in this class binds the login-on-disk toggle to
 * ClientController when the panel is shown.
 */
using BrisaTec.Util;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class OptionsDevPanel : XPanel
    {
        /// <summary>
        /// These fields are assigned in the inspector and are not wired to any handler in this
        /// class.
        /// </summary>
        public InputField AddGoldField;
        public Button AddGoldButton;
        public InputField AddEssenceField;
        public Button AddEssenceButton;
        public InputField AddExpField;
        public Button AddExpButton;
        public Button GrantAllCardsButton;
        public Button ClearPlayerDataButton;


        public InputField DailyMissionSetName;
        public InputField DailyMissionSetIndex;
        public Button DailyMissionSetButton;
        public InputField DailyMissionSetProgressName;
        public InputField DailyMissionSetProgressValue;
        public Button DailyMissionSetProgressButton;
        public InputField DailyMissionTimerDelta;
        public Button DailyMissionTimerButton;
        public InputField EmblemSetInputField;
        public Button EmblemSetButton;
        public Button WeeklyChestCooldownResetButton;
        public Toggle LoginOnDiskToggle;
        public Button DevMenuButton;
        public ProxyInputField GrantPurchaseOptionInputField;
        public ProxyButton GrantPurchaseOptionButton;

        /// <summary>
        /// After base.Show, the toggle is synced with ClientController.LoginOnDisk, and each later
        /// change is forwarded to SetLoginOnDisk.
        /// </summary>
        public override void Show(bool immediate = false)
        {
            base.Show(immediate);

            if (XDebug.Verify(LoginOnDiskToggle != null))
            {
                LoginOnDiskToggle.isOn = ClientController.Instance.LoginOnDisk;
                LoginOnDiskToggle.onValueChanged.AddListener(value=> ClientController.Instance.SetLoginOnDisk(value));
            }
        }

        /// <summary>
        /// Only defers to the base hide.
        /// </summary>
        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
        }
    }
}
