/*
 * Declares plain data holders with public fields and no logic: a record for a string span tagged
 * by pattern kind, a result grouping match list, guess counts, feedback, crack-time tables and
 * score, a feedback record, and event arguments pairing a player with a mana type. Constructors
 * set only the fields they take; the rest stay null, zero or false until other code assigns them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ZxcvbnMatch
	{
		public string pattern;

		public string token;
		/// <summary>
		/// i and j are stored unchecked; nothing ensures their order or that they fit token.
		/// </summary>
		public int i;
		public int j;

		public string matched_word;
		public int rank;
		public string dictionary_name;
		public bool reversed;
		public bool l33t;
		/// <summary>
		/// The dictionary is never created here, so sub stays null unless assigned.
		/// </summary>
		public Dictionary<char, char> sub;
		public string sub_display;

		public string graph;
		public int turns;
		public int shifted_count;

		public string base_token;
		public double base_guesses;
		public List<ZxcvbnMatch> base_matches;
		public int repeat_count;

		public string sequence_name;
		public int sequence_space;
		public bool ascending;
		public string regex_name;
		/// <summary>
		/// Holds the regex library's Match result, unrelated to ZxcvbnMatch.
		/// </summary>
		public Match regex_match;

		public string separator;
		public int day;
		public int month;
		public int year;
		public double guesses;
		public double guesses_log10;
		public double uppercase_variations;
		public double l33t_variations;


		public ZxcvbnMatch(string pattern, string token, int i, int j)
		{
			this.pattern = pattern;
			this.token = token;
			this.i = i;
			this.j = j;
		}
	}

	public class ZxcvbnResult
	{
		public string password;
		/// <summary>
		/// The caller's list is stored by reference, so later changes to it show here.
		/// </summary>
		public List<ZxcvbnMatch> sequence;
		public TimeSpan calc_time;
		public double guesses;
		public double guesses_log10;
		public ZxcvbnFeedback feedback;
		public Dictionary<string, double> crack_times_seconds;
		public Dictionary<string, string> crack_times_display;
		public int score;

		public ZxcvbnResult(string password, double guesses, double guesses_log10, List<ZxcvbnMatch> sequence)
		{
			this.password = password;
			this.guesses = guesses;
			this.guesses_log10 = guesses_log10;
			this.sequence = sequence;
		}
	}

	public class ZxcvbnFeedback
	{
		public string warning;
		public List<string> suggestions;
	}


	public class BurnEventArgs : EventArgs
	{
		/// <summary>
		/// Readonly, so handlers cannot reassign the player or mana type.
		/// </summary>
		public readonly Player Player;
		public readonly ManaType ManaType;

		public BurnEventArgs(Player player, ManaType manaType)
		{
			Player = player;
			ManaType = manaType;
		}
	}
}
