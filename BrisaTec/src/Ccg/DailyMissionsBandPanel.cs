/*
 * Band panel that, after its base show or hide, also shows the daily missions panel inside
 * Container or hides that panel's existing instance.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class DailyMissionsBandPanel : XBandPanel<DailyMissionsBandPanel>
	{
		public Transform Container;

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			if (XDebug.Verify(Container != null))
			{
				DailyMissionsPanel.Show(Container);
			}
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);

			// Skipped when no instance exists, so hiding before any show does nothing extra.
			if (DailyMissionsPanel.Instance != null)
			{
				DailyMissionsPanel.Instance.Hide(immediate);
			}
		}
	}
}
