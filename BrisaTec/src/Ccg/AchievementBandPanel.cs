/*
 * Hosts the achievement list inside a band panel. Showing the band shows the AchievementPanel
 * singleton under Container and wires the missions button, and hiding the band also hides that
 * panel.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class AchievementBandPanel : XBandPanel<AchievementBandPanel>
    {
        public Transform Container;
        public ProxyButton GoToMissionsButton;

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            if (XDebug.Verify(Container != null, XDebug.Params))
            {
                AchievementPanel.Show(Container);
            }

            ProxyButton.VerifySetButtonClickHandler(GoToMissionsButton, onClickGoToMissions);
        }

        private void onClickGoToMissions()
        {
            MainMenu2.Instance.PopPanel(EPanel.Achievements);
            MainMenu2.Instance.ShowPanel(EPanel.DailyMissions);
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            // The panel singleton is created only on a Show, so it may not exist yet if the band
            // was never shown.
            if (AchievementPanel.Instance != null)
            {
                AchievementPanel.Instance.Hide(immediate);
            }
        }
    }
}
