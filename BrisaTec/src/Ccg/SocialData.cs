/*
 * Holds client-side records of social contacts and merges two copies of one contact in both
 * directions. Each Update method compares the Seq values: the copy with the larger Seq gives its
 * value and the other copy is overwritten. When the Seq values are equal, only a missing name or
 * picture is filled in.
 */
using System;
using System.Xml.Serialization;
using BrisaTec.Ccg;
using UnityEngine;

////////////////////////////////////////////////////////////////////////////////

namespace BrisaTec.Ccg
{
////////////////////////////////////////////////////////////////////////////////

[Serializable]
public class ClientSocialRelation
{
	public DBID   AccountId;
	public string Name;
	public long   Seq;

	protected ClientSocialRelation() {}

	public ClientSocialRelation(DBID accountId, string name, long seq)
	{
		AccountId = accountId;
		Name      = name;
		Seq       = seq;
	}

	public void UpdateName(ClientSocialRelation csr)
	{
		// A null name is filled from the other copy whatever the Seq. Otherwise the newer copy
		// wins: with "A" at Seq 5 here and "B" at Seq 7 in csr, Name becomes "B"; with the Seq
		// values swapped, csr.Name becomes "A".
		if (Name == null || csr.Name != null && csr.Seq > Seq)
		{
			Name = csr.Name;
		}
		else if (csr.Name == null || Name != null && Seq > csr.Seq)
		{
			csr.Name = Name;
		}
	}

	public void UpdateSeq(ClientSocialRelation csr)
	{
		// Once the Seq values match, the other Update methods copy nothing except a missing name
		// or picture.
		if (csr.Seq > Seq)
		{
			Seq = csr.Seq;
		}
		else if (Seq > csr.Seq)
		{
			csr.Seq = Seq;
		}
	}

	////////////////////////////////////////////////////////////////////////////////
}

////////////////////////////////////////////////////////////////////////////////

[Serializable]
public class ClientSocialFriend : ClientSocialRelation
{
	public GUID       Pic;
	public DateTime   LastOnline;
	public SocialFlags Flags;
	public DBID   GameId;
	public MatchType MatchType;

	private ClientSocialFriend() {}

	public ClientSocialFriend(DBID accountId, string name, long seq)
	{
		AccountId = accountId;
		Name      = name;
		Seq       = seq;
	}

	public bool IsFavorite
	{
		get
		{
			return (Flags & SocialFlags.Favorite) != 0;
		}
	}

	public bool IsBlocked
	{
		get
		{
			return (Flags & SocialFlags.Blocked) != 0;
		}
	}

	public bool IsOnline
	{
		get
		{
			// DateTime.MaxValue marks an online contact rather than a real time.
			return LastOnline == DateTime.MaxValue;
		}
	}

	public void UpdatePic(ClientSocialFriend csf)
	{
		// Uses the same rule as UpdateName, with GUID.Invalid meaning no picture.
		if (Pic == GUID.Invalid || csf.Pic != GUID.Invalid && csf.Seq > Seq)
		{
			Pic = csf.Pic;
		}
		else if (csf.Pic == GUID.Invalid || Pic != GUID.Invalid && Seq > csf.Seq)
		{
			csf.Pic = Pic;
		}
	}

	public void UpdateLastOnline(ClientSocialFriend csf)
	{
		if (csf.Seq > Seq)
		{
			LastOnline = csf.LastOnline;
		}
		else if (Seq > csf.Seq)
		{
			csf.LastOnline = LastOnline;
		}
	}

	public void UpdateGame(ClientSocialFriend csf)
	{
		// GameId and MatchType always move together, so the pair comes from one copy.
		if (csf.Seq > Seq)
		{
			GameId = csf.GameId;
			MatchType = csf.MatchType;
		}
		else if (Seq > csf.Seq)
		{
			csf.GameId = GameId;
			csf.MatchType = MatchType;
		}
	}

	////////////////////////////////////////////////////////////////////////////////
}

////////////////////////////////////////////////////////////////////////////////
} // namespace BrisaTec.Ccg

////////////////////////////////////////////////////////////////////////////////
