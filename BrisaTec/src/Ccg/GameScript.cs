/*
 * Decides whether a condition context string allows a given match type; a null or empty context
 * allows every type.
 */
namespace BrisaTec.Ccg
{
	public class GameScript
	{
		public static bool MatchesConditionContext(MatchType matchType, string conditionContext)
		{
			if (!string.IsNullOrEmpty(conditionContext))
			{
				// Tokens are tested in order with exact, case-sensitive matches, and unknown ones
				// are skipped; "2v2" matches TwoHG. AnyGameMode decides at once, so
				// "AnyGameMode|Practice" is false for Practice, while "Versus|Ranked" is true for
				// Ranked.
				string[] contexts = conditionContext.Split('|');
				foreach (var context in contexts)
				{
					switch (context)
					{
						case "AnyGameMode":
							return matchType != MatchType.Practice && matchType != MatchType.Puzzle;
						case "Versus":
							if (matchType == MatchType.Versus)
								return true;
							break;

						case "Practice":
							if (matchType == MatchType.Practice)
								return true;
							break;

						case "Brawl":
							if (matchType == MatchType.Brawl)
								return true;
							break;

						case "Gauntlet":
							if (matchType == MatchType.Gauntlet)
								return true;
							break;
						case "Arena":
							if (matchType == MatchType.Arena)
								return true;
							break;
						case "Ranked":
							if (matchType == MatchType.Ranked)
								return true;
							break;
						case "2v2":
							if (matchType == MatchType.TwoHG)
								return true;
							break;
					}
				}
				return false;
			}
			return true;
		}
	}
}
