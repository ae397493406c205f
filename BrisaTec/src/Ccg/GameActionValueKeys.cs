/*
 * String key constants; the CastingChoice key equals its own name.
 */
using BrisaTec;

namespace BrisaTec.Ccg {
	public static class GameActionValueKeys {
		public const string CastingChoice = "CastingChoice";
	}
}
