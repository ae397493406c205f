/*
 * Upgrades a serialized collection dictionary to version 7 by moving the top-level "cards" list
 * into a new nested "library" object, returning false if either step fails.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util.Versioner;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public static class SLibraryVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				const int version7 = 7; // cards move to new 'library' object
				if (dataVersion < version7 && targetVersion >= version7)
				{
					List<object> cardIds;
					// The remove must succeed, so data without "cards" stops the conversion.
					if (!data.Remove<List<object>>("cards", out cardIds).Verify())
					{
						return false;
					}

					var library = new Dictionary<string, object>();
					library.Add("cards", cardIds);
					if (!data.TryAdd("library", library).Verify())
					{
						return false;
					}

					dataVersion = version7;
				}
			}

			return true;
		}

	}
}
