/*
 * Tournament scheduling data. `TournamentSchedule` groups tournaments into fixed-length periods
 * counted from `Inception`, and each period holds `NumTracks` sorted lists of `TournamentDigest`
 * keyed by DBID. The period index determines the schedule's DBID and its start time, and it is
 * persisted as a sequenced record. `GetClientView` copies a bounded window of each track for
 * sending. `TournamentSetup`, `PlayerDigest` and `TournamentDigest` carry a tournament's
 * configuration and the summaries shown for players and tournaments.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class TournamentSchedule : ISequencedPersistenceData, IPersistenceData, IJsonSerializeReceiver
	{
		public static DateTime Inception = new DateTime(2019, 6, 23, 0, 0, 0, DateTimeKind.Utc);
		public static long INVALID_SEQ = -1;

		public static int MaxLengthHours = 24;
		public static int PeriodDays = 7;
		public static int RegistrationWarningMinutes = 60;
		public static int MaxAheadDays = 60;
		public static int MaxSend = 100;
		public static int NumTracks = 2;

		[DoNotTransmit]
		public long PersistenceSequenceNumber;
		public DBID Dbid;
		public int Index;
		/// <summary>
		/// Not serialized; it is derived from `Index` in the constructor and again in
		/// `OnAfterJsonDeserialize`.
		/// </summary>
		[NonSerialized] public DateTime Start;
		public SortedList<DBID, TournamentDigest>[] Tracks;

		long ISequencedPersistenceData.PersistenceSequenceNumber
		{
			get { return PersistenceSequenceNumber; }
			set { PersistenceSequenceNumber = value; }
		}

		public DateTime End { get { return Start.AddDays(1); } }

		public long ClientSequenceNumberMask { get; set; }

		public HashSet<DBID> Loaded { get; set; }

		/// <summary>
		/// Counts whole periods since `Inception`. For example, 15.5 days truncates to 15, and 15/7
		/// gives index 2. Times before `Inception` map to 0.
		/// </summary>
		public static int GetIndex(DateTime utc)
		{
			var totalDays = (utc - Inception).TotalDays;
			if (!(totalDays < 0))
				return (int)totalDays / PeriodDays;
			return 0;
		}

		public static int MaxIndex { get { return GetIndex(DateTime.UtcNow.AddDays(MaxAheadDays)); } }
		public static int Current { get { return GetIndex(DateTime.UtcNow); } }

		/// <summary>
		/// Treats the period just before the present one and every later period as current. With
		/// Current 10, index 9 returns true and index 8 returns false.
		/// </summary>
		public static bool IsCurrent(int index)
		{
			return index >= Current - 1;
		}

		public static bool IsCurrent(DateTime start)
		{
			return start.AddDays(1) < DateTime.UtcNow;
		}

		public static string PersistenceTable { get { return "TournamentSchedule"; } }

		public static DBID GetTourneyScheduleDbid(int index)
		{
			return DBID.Generate(DBID.Class.Event, index);
		}

		/// <summary>
		/// Returns the first instant of the period, so index 2 starts 14 days after `Inception`.
		/// </summary>
		public static DateTime GetStartTimeFromIndex(int index)
		{
			return Inception.AddDays(index * PeriodDays);
		}

		public TournamentSchedule(int index)
		{
			PersistenceSequenceNumber = 0;
			Index = index;
			Dbid = GetTourneyScheduleDbid(index);
			Start = GetStartTimeFromIndex(index);
			Tracks = new SortedList<DBID, TournamentDigest>[NumTracks];
			for (int i = 0; i < NumTracks; i++)
				Tracks[i] = new SortedList<DBID, TournamentDigest>();
		}

		/// <summary>
		/// Get a sequence number that is never zero.
		/// </summary>
		public long ClientSequence
		{
			get
			{
				// The XOR with the mask gives a client-specific value, and a zero result becomes
				// 1. For example, sequence 5 with mask 5 yields 1.
				var seq = PersistenceSequenceNumber ^ ClientSequenceNumberMask;
				if (seq != 0)
					return seq;
				return 1;
			}
		}

		/// <summary>
		/// Copies at most `MaxSend` entries from tracks 0 and 1, starting at the given offsets. An
		/// offset at or past a track's count yields an empty track.
		/// </summary>
		public TournamentSchedule GetClientView(TournamentFilter filter, int trackA, int trackB)
		{
			var tournaments = new TournamentSchedule(Index);
			for (int i = trackA; i < Tracks[0].Count && i < trackA + MaxSend; i++)
				tournaments.Tracks[0].Add(Tracks[0].Keys[i], Tracks[0].Values[i]);
			for (int i = trackB; i < Tracks[1].Count && i < trackB + MaxSend; i++)
				tournaments.Tracks[1].Add(Tracks[1].Keys[i], Tracks[1].Values[i]);
			return tournaments;
		}

		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
		}

		/// <summary>
		/// Rebuilds the derived start time and resizes `Tracks` to `NumTracks`, keeping the lists
		/// that overlap. For example, one stored track is kept and an empty second track is added,
		/// while a third stored track would be dropped. Null slots become empty lists.
		/// </summary>
		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			Start = GetStartTimeFromIndex(Index);
			if (Tracks == null || Tracks.Length != NumTracks)
			{
				var oldTracks = Tracks;
				Tracks = new SortedList<DBID, TournamentDigest>[NumTracks];
				if (oldTracks != null)
					for (int i = 0; i < XMath.Min(oldTracks.Length, NumTracks); i++)
						Tracks[i] = oldTracks[i];
			}
			for (int i = 0; i < Tracks.Length; i++)
				if (Tracks[i] == null)
					Tracks[i] = new SortedList<DBID, TournamentDigest>();
		}
	}

	public class TournamentSetup
	{
		public long seq;
		public string name;
		public string announcement;
		public GUID pic;
		public Flags flags;
		public DateTime start;
		public DateTime signup;
		public DateTime register;
		public DateTime reveal;
		public Style style;
		public Format format;
		public DeckStyle deckStyle;
		public int maxPlayers;
		public int gamesPerMatch;
		public int gamesPerMatchTopCut;
		public int timePerMatch;
		public int timePerMatchTopCut;

		private static int fieldCount = typeof(TournamentSetup).GetFieldCount();

		[Flags]
		public enum Flags
		{
			TwoV2 = 1 << 0,
			InviteOnly = 1 << 1,
			OpenList = 1 << 2,
		}

		public enum Format
		{
			Single,
			Double,
			Swiss,
			SwissTopcut,
			Melee,
			MeleeTopCut,
		}

		public enum Style
		{
			Constructed,
			Sealed,
			Draft,
		}

		public enum DeckStyle
		{
			Single,
			SingleSideboard,
			Conquest,
			LastStanding,
		}

		/// <summary>
		/// The setter changes only the InviteOnly bit and leaves the other flags as they are.
		/// </summary>
		public bool InviteOnly { get { return (flags & Flags.InviteOnly) != 0; } set { flags = value ? (flags | Flags.InviteOnly) : (flags & ~Flags.InviteOnly); } }

		/// <summary>
		/// Copies every instance field. The strings are shared, which is harmless because strings
		/// are immutable.
		/// </summary>
		public TournamentSetup Clone()
		{
			return new TournamentSetup()
			{
				seq = seq,
				name = name,
				announcement = announcement,
				pic = pic,
				start = start,
				signup = signup,
				register = register,
				reveal = reveal,
				flags = flags,
				style = style,
				format = format,
				deckStyle = deckStyle,
				maxPlayers = maxPlayers,
				gamesPerMatch = gamesPerMatch,
				gamesPerMatchTopCut = gamesPerMatchTopCut,
				timePerMatch = timePerMatch,
				timePerMatchTopCut = timePerMatchTopCut,
			};
		}
	}

	[Serializable]
	public struct PlayerDigest
	{
		public DBID Dbid;
		public string Name;
		public GUID Pic;
		public PlayerDigest(DBID dbid, string name, GUID pic)
		{
			Dbid = dbid;
			Name = name;
			Pic = pic;
		}

		/// <summary>
		/// `changed` is only ever set to true, and only when the Dbid matches and the name or
		/// picture differs. The result is always a copy of `other`.
		/// </summary>
		public PlayerDigest Update(PlayerDigest other, ref bool changed)
		{
			if (other.Dbid == Dbid)
			{
				if (String.Compare(Name, other.Name) != 0)
					changed = true;
				if (Pic != other.Pic)
					changed = true;
			}
			return new PlayerDigest(other.Dbid, other.Name, other.Pic);
		}
	}

	[Serializable]
	public struct TournamentDigest
	{
		/// <summary>
		/// The database id of the tournament.
		/// </summary>
		[OmitIfDefault] public DBID Dbid;

		/// <summary>
		/// This is the sequence number of the schedule that the tournament is in.
		/// </summary>
		[OmitIfDefault] public long Seq;

		/// <summary>
		/// This is the sequence number of the tournament.
		/// </summary>
		[OmitIfDefault] public long ISeq;

		/// <summary>
		/// The name of the tournament the client will see.
		/// </summary>
		[OmitIfDefault] public string Name;

		/// <summary>
		/// A sub title for the tournament.
		/// </summary>
		[OmitIfDefault] public string SubTitle;

		/// <summary>
		/// The PIC for the tournament.
		/// </summary>
		[OmitIfDefault] public GUID Pic;

		/// <summary>
		/// The registration time of the tournament.
		/// </summary>
		[OmitIfDefault] public DateTime Register;

		/// <summary>
		/// The time that the tournament will start.
		/// </summary>
		[OmitIfDefault] public DateTime Start;

		public TournamentDigest(long seq, long iseq, DBID dbid, TournamentSetup setup)
		{
			Seq = seq;
			ISeq = iseq;
			Dbid = dbid;
			Name = setup.name;
			SubTitle = "";
			Pic = setup.pic;
			Register = setup.register;
			Start = setup.start;
		}

		public TournamentDigest(long seq, long iseq, DBID dbid, string name, string subtitle, GUID pic, DateTime register, DateTime start)
		{
			Seq = seq;
			ISeq = iseq;
			Dbid = dbid;
			Name = name;
			SubTitle = subtitle;
			Pic = pic;
			Register = register;
			Start = start;
		}

		/// <summary>
		/// One day after `Start`, like `TournamentSchedule.End`.
		/// </summary>
		public DateTime End { get { return Start.AddDays(1); } }
	}
}
