/*
 * Decides whether chat text should be filtered, using a blacklist and a whitelist taken from the
 * game settings. The constructor subscribes to settings changes and builds both lists, and each
 * change event rebuilds them; Dispose removes the subscription. ContainsFilterable then checks the
 * whitelist before the blacklist.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.Text.RegularExpressions;


namespace BrisaTec.Ccg
{
	public class ChatFilter
	{
		// Dependencies.
		private readonly IGameSettingsHandle GameSettingsHandle;

		// Filter data.
		private Regex Blacklist;
		private HashSet<string> Whitelist;

		private string blacklistStr;
		private string whitelistStr;


		public ChatFilter(IGameSettingsHandle gameSettingsHandle)
		{
			this.GameSettingsHandle = gameSettingsHandle;
			this.GameSettingsHandle.OnGameSettingsChanged += this.OnGameSettingsChanged;

			this.UpdateFilter();
		}


		public void Dispose()
		{
			this.GameSettingsHandle.OnGameSettingsChanged -= this.OnGameSettingsChanged;
		}


		private void OnGameSettingsChanged(object sender, BrisaTec.Util.SettingsChangedArgs args)
		{
			this.UpdateFilter();
		}


		private void UpdateFilter()
		{
			var gameSettings = this.GameSettingsHandle.GameSettings;

			// A list is rebuilt only when its settings string differs from the one last used.
			if (this.blacklistStr != gameSettings.ChatFilterBlacklist)
			{
				this.blacklistStr = gameSettings.ChatFilterBlacklist;

				var blacklistBuilder = new StringBuilder();

				if (this.blacklistStr != null)
				{
					foreach (var entry in this.blacklistStr.Split('\n'))
					{
						// Everything after "//" on a line is treated as a comment.
						int commentIndex = entry.IndexOf("//");
						var rawStr = entry;
						if (commentIndex >= 0)
						{
							rawStr = entry.Substring(0, commentIndex);
						}
						var trimmedStr = rawStr.Trim();
						if (trimmedStr.Length > 0)
						{
							if (blacklistBuilder.Length > 0)
							{
								blacklistBuilder.Append('|');
							}
							// Each entry is escaped and matched literally, case-insensitively,
							// anywhere in the text. For example, lines "foo" and "a.b // note"
							// give the pattern foo|a\.b.
							blacklistBuilder.Append(Regex.Escape(trimmedStr));
						}
					}
				}

				// An empty pattern would match every message.
				this.Blacklist = (blacklistBuilder.Length > 0)
					? new Regex(blacklistBuilder.ToString(), RegexOptions.IgnoreCase)
					: null;
			}

			if (this.whitelistStr != gameSettings.ChatFilterWhitelist)
			{
				this.whitelistStr = gameSettings.ChatFilterWhitelist;

				var whitelist = new HashSet<string>();

				if (!String.IsNullOrEmpty(this.whitelistStr))
				{
					foreach (var entry in this.whitelistStr.Split('\n'))
					{
						int commentIndex = entry.IndexOf("//");
						var rawStr = entry;
						if (commentIndex >= 0)
						{
							rawStr = entry.Substring(0, commentIndex);
						}
						var trimmedStr = rawStr.Trim();
						if (trimmedStr.Length > 0)
						{
							// Whitelist entries match only a whole message, and HashSet's default
							// string comparison is case-sensitive.
							whitelist.Add(trimmedStr);
						}
					}
				}

				this.Whitelist = whitelist;
			}
		}


		public bool ContainsFilterable(string text)
		{
			// A message that exactly equals a whitelist entry, or any message when there is no
			// blacklist, is never filtered.
			if (((this.Whitelist != null) && this.Whitelist.Contains(text)) || this.Blacklist == null)
			{
				return false;
			}
			return this.Blacklist.IsMatch(text);
		}
	}
}
