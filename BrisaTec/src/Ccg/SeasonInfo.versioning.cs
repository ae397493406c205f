/*
 * Upgrades a serialized season dictionary to version11 by walking its Tiers map, parsing each key
 * as a RankTier and handing that tier's dictionary to convertTierInfo, which prunes leagues whose
 * Dbid does not match the season, tier and league index. A missing Index or Tiers, an unparsable
 * tier key or a malformed league makes Convert return false.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	
	public static class SeasonInfoVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				const int version11 = 12;
				if (dataVersion < version11 && targetVersion >= version11)
				{
					// Captures the version before this step so every tier is converted from the
					// same starting version.
					var origDataVersion = dataVersion;

					int index;
					if (!data.TryGetSubobject("Index", out index).Verify())
					{
						return false;
					}
					
					Dictionary<string, object> Tiers;
					if (!data.TryGetSubobject("Tiers", out Tiers).Verify())
					{
						return false;
					}
					
					foreach (var tierKvp in Tiers)
					{
						RankTier tier;
						if (!EnumUtil.TryParse(tierKvp.Key, out tier).Verify())
						{
							return false;
						}
						// The season's Index is passed as the season; a tier value that is not a
						// dictionary arrives as null, which convertTierInfo accepts and returns
						// true for.
						if (!convertTierInfo(origDataVersion, targetVersion, index, tier, tierKvp.Value as Dictionary<string, object>).Verify())
						{
							return false;
						}	
					}
					
					dataVersion = version11;
				}

			}

			return true;
		}

		/// <summary>
		/// Returns false only when Leagues is missing or a league entry is not a dictionary or
		/// lacks an Index; null data returns true unchanged.
		/// </summary>
		private static bool convertTierInfo(int dataVersion, int targetVersion, int season, RankTier tier, Dictionary<string, object> data)
		{
			if (data != null)
			{
				const int version11 = 12;
				if (dataVersion < version11 && targetVersion >= version11)
				{
					Dictionary<string, object> Leagues;
					if (!data.TryGetSubobject("Leagues", out Leagues).Verify())
					{
						return false;
					}

					// Keys are collected first and deleted after the loop because removing from
					// Leagues while enumerating it would invalidate the enumerator.
					List<string> leagueIdToRemove = new List<string>();
					foreach (var league in Leagues)
					{
						var leagueData = league.Value as Dictionary<string, object>;
						if (!(leagueData != null).Verify())
						{
							return false;
						}
						int index;
						if (!leagueData.TryGetSubobject("Index", out index).Verify())
						{
							return false;
						}
						
						
						var dbId = leagueData.GetDbId("Dbid");
						if (!SeasonInfo.IsValidLeagueDbid(dbId, season, tier, index))
						{
							leagueIdToRemove.Add(league.Key);
						}
					}

					foreach (var leagueId in leagueIdToRemove)
					{
						Leagues.TryDeleteKey(leagueId);
					}
					
					dataVersion = version11;
				}

			}

			return true;
		}
	}

}
