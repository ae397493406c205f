/*
 * Holds the ranked panel's state (tab index, tier, league id, scroll position and nested
 * profile-panel parameters), which the constructor copies unchanged from its arguments.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    // The parameters for the "ranked" ui
	public class RankedPanelParams {
		public int Tab = 0;
		public RankTier Tier;
		public DBID League;
		public float	ScrollPos = 0.0f;

		public ShowPlayerProfileParams PlayerProfilePanelParams;

		public RankedPanelParams(int tab, RankTier tier, DBID league, float scrollPos, ShowPlayerProfileParams playerProfilePanelParams) {
			Tab = tab;
			Tier = tier;
			League = league;
			ScrollPos = scrollPos;

			PlayerProfilePanelParams = playerProfilePanelParams;
		}
	}
}
