/*
 * Upgrades a serialized ranking dictionary in place, running each version step whose threshold is
 * above the stored version and at or below the target. It returns false on a malformed row and
 * true otherwise, including for null data.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class RankingVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				const int version11 = 12;
				if (dataVersion < version11 && targetVersion >= version11)
				{
					List<object> Data;
					if (data.TryGetSubobject("Data", out Data))
					{
						// Walks backward so RemoveAt(i) only shifts rows already visited; a
						// forward loop would skip the row after each removal.
						for (int i = Data.Count - 1; i >= 0; i--)
						{
							var row = Data[i] as Dictionary<string, object>;
							if (!(row != null).Verify())
							{
								return false;
							}
							
							int season;
							if (!row.TryGetSubobject("Season", out season).Verify())
							{
								return false;
							}

							if (!(season >= 0).Verify())
							{
								return false;
							}
							
							// A row survives only if its league DBID is valid and encodes the
							// row's own season, a tier in [Start, Last) and a league index of at
							// most 2; any other row is dropped instead of failing the conversion.
							DBID LeagueId = row.GetDbId("League");
							if (LeagueId == DBID.Invalid)
							{
								Data.RemoveAt(i);
								continue;
							}
							if (SeasonInfo.GetSeasonFromLeagueDbid(LeagueId) != season)
							{
								Data.RemoveAt(i);
								continue;
							}
							var tier = SeasonInfo.GetTierFromLeagueDbid(LeagueId);
							if (tier < RankTier.Start || tier >= RankTier.Last)
							{
								Data.RemoveAt(i);
								continue;
							}
							if (SeasonInfo.GetIndexFromLeagueDbid(LeagueId) > 2)
							{
								Data.RemoveAt(i);
								continue;
							}
						}
					}
					


					dataVersion = version11;
				}

				const int version18 = 19;
				if (dataVersion < version18 && targetVersion >= version18)
				{

					// The results are ignored, so a missing key does not stop the conversion.
					data.TryDeleteKey("Tier");
					data.TryDeleteKey("Rank");
					data.TryDeleteKey("Points");

					dataVersion = version18;
				}
			}

			return true;
		}
	}
}
