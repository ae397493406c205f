/*
 * Keeps a player's social state on the client: accounts they follow, block and are followed by,
 * each keyed by account id, plus challengers, a current challenge, and a serializable snapshot of
 * players in a challenge. The add methods create a missing dictionary on demand and overwrite any
 * entry with the same id, so an account appears at most once per dictionary. Blocking an account
 * also drops it from Following. The Get...Data methods copy a filtered, optionally sorted view
 * into a list the caller supplies, and the static name filter and sort methods can back those
 * arguments.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	[Serializable]
	public class ClientChallengeState
	{
		public struct PlayerState
		{
			public ClientSocialFriend Player;
			public bool IsAlly;
			public bool Accepted;
		}
		public PlayerState[] PlayerStates;
	}


	[Serializable]
	public class ClientSocial
	{
		/// <summary>
		/// Set only by the public constructor; the private parameterless one leaves it at its
		/// default value.
		/// </summary>
		public DBID AccountId;

		/// <summary>
		/// Keyed by the other account's DBID, which the add methods take from the entry's own
		/// AccountId.
		/// </summary>
		public Dictionary<DBID, ClientSocialFriend> Following;
		public Dictionary<DBID, ClientSocialRelation> Blocking;
		public Dictionary<DBID, ClientSocialFriend> Followers;

		public Dictionary<DBID, Challenger> Challengers;
		public Challenge CurrentChallenge;


		/// <summary>
		/// Returns false when Blocking was never created, so it works before PostDeserializeFixup
		/// has run.
		/// </summary>
		public bool IsBlocking(DBID accountId)
		{
			return (this.Blocking != null) ? this.Blocking.ContainsKey(accountId) : false;
		}


		public bool IsFollowing(DBID accountId)
		{
			return (this.Following != null) ? this.Following.ContainsKey(accountId) : false;
		}


		private ClientSocial()
		{
		}


		public ClientSocial(DBID accountId)
		{
			this.AccountId = accountId;
		}


		public void PostDeserializeFixup()
		{
			// After deserialization the lists may be missing, so they are made non-null.
			// Challengers is not covered here.
			if (this.Following == null) { this.Following = new Dictionary<DBID, ClientSocialFriend>(); };
			if (this.Blocking == null) { this.Blocking = new Dictionary<DBID, ClientSocialRelation>(); }
			if (this.Followers == null) { this.Followers = new Dictionary<DBID, ClientSocialFriend>(); };
		}


		public void AddFollowing(ClientSocialFriend friend)
		{
			if (!XDebug.Verify(friend != null)) { return; }
			if (this.Following == null) { this.Following = new Dictionary<DBID, ClientSocialFriend>(); }
			// Indexer assignment replaces an existing entry with the same AccountId, where
			// Dictionary.Add would throw.
			this.Following[friend.AccountId] = friend;
		}


		public void RemoveFollowing(ClientSocialRelation relation)
		{
			if (!XDebug.Verify(relation != null)) { return; }
			if (this.Following == null) { this.Following = new Dictionary<DBID, ClientSocialFriend>(); }
			// Only the relation's AccountId is used, and removing an id that is not present
			// changes nothing.
			this.Following.Remove(relation.AccountId);
		}


		public ClientSocialFriend GetFollowing(DBID accountId)
		{
			if (this.Following == null) { return null; }
			ClientSocialFriend result = null;
			// An unknown id returns null, the same as when Following was never created.
			if (!this.Following.TryGetValue(accountId, out result)) { return null; }
			return result;
		}


		public void AddFollower(ClientSocialFriend follower)
		{
			if (!XDebug.Verify(follower != null)) { return; }
			if (this.Followers == null) { this.Followers = new Dictionary<DBID, ClientSocialFriend>(); }
			this.Followers[follower.AccountId] = follower;
		}


		public void RemoveFollower(ClientSocialFriend follower)
		{
			if (!XDebug.Verify(follower != null)) { return; }
			if (this.Followers == null) { this.Followers = new Dictionary<DBID, ClientSocialFriend>(); }
			this.Followers.Remove(follower.AccountId);
		}


		public ClientSocialFriend GetFollower(DBID accountId)
		{
			if (this.Followers == null) { return null; }
			ClientSocialFriend result = null;
			if (!this.Followers.TryGetValue(accountId, out result)) { return null; }
			return result;
		}


		public void AddBlocking(ClientSocialRelation relation)
		{
			if (!XDebug.Verify(relation != null)) { return; }
			// Blocking someone also stops following them, but the follower entry is left as it is.
			if (this.Following != null) { this.Following.Remove(relation.AccountId); }
			if (this.Blocking == null) { this.Blocking = new Dictionary<DBID, ClientSocialRelation>(); }
			this.Blocking[relation.AccountId] = relation;
		}


		public void RemoveBlocking(ClientSocialRelation relation)
		{
			if (!XDebug.Verify(relation != null)) { return; }
			if (this.Blocking == null) { this.Blocking = new Dictionary<DBID, ClientSocialRelation>(); }
			this.Blocking.Remove(relation.AccountId);
		}


		/// <summary>
		/// Only the name is lowercased, so the filter must already be lowercase to match. An empty
		/// filter matches every name.
		/// </summary>
		public static bool DefaultNameFilter(string name, string filter)
		{
			if (string.IsNullOrEmpty(filter)) { return true; }

			// Name must be non-null here. For example, the name "Ana" with the filter "an"
			// matches, but the filter "An" does not.
			return name.ToLowerInvariant().Contains(filter);
		}


		/// <summary>
		/// Orders online before offline, then favourites, then by name using culture-sensitive
		/// comparison.
		/// </summary>
		public static int DefaultSortFriend(ClientSocialFriend a, ClientSocialFriend b)
		{
			// Example: both online, a favourite and b not, gives -1, so a sorts first; names are
			// compared only when both flags are equal.
			if (a.IsOnline != b.IsOnline)
			{
				return (a.IsOnline) ? -1 : 1;
			}

			if (a.IsFavorite != b.IsFavorite)
			{
				return (a.IsFavorite) ? -1 : 1;
			}

			return a.Name.CompareTo(b.Name);
		}


		public static int DefaultSortRelation(ClientSocialRelation a, ClientSocialRelation b)
		{
			// Relations are ordered by name alone, with no online or favourite grouping.
			return a.Name.CompareTo(b.Name);
		}


		/// <summary>
		/// Clears the output list first, fills it with entries whose name passes match (null means
		/// all), then sorts it if a comparison is given. The same pattern is used for followers and
		/// blocked players.
		/// </summary>
		public void GetFollowingData(
			List<ClientSocialFriend> data,
			Predicate<string> match,
			Comparison<ClientSocialFriend> sortComparison)
		{
			// Clearing before the null check means a missing dictionary yields an empty list
			// rather than stale entries.
			data.Clear();

			if (this.Following == null)
			{
				return;
			}

			foreach (var pair in this.Following)
			{
				var name = pair.Value.Name;
				// The predicate sees only the name, so filtering cannot depend on other friend
				// fields.
				if ((match != null) && !match(name))
				{
					continue; // doesn't match filter
				}
				data.Add(pair.Value);
			}

			if (sortComparison != null)
			{
				// List.Sort is not stable, so entries that compare equal may come out in any
				// order.
				data.Sort(sortComparison);
			}
		}


		public void GetFollowersData(
			List<ClientSocialFriend> data,
			Predicate<string> match,
			Comparison<ClientSocialFriend> sortComparison)
		{
			data.Clear();

			// Same flow as GetFollowingData, applied to Followers.
			if (this.Followers == null)
			{
				return;
			}

			foreach (var pair in this.Followers)
			{
				var name = pair.Value.Name;
				if ((match != null) && !match(name))
				{
					continue; // doesn't match filter
				}
				data.Add(pair.Value);
			}

			if (sortComparison != null)
			{
				data.Sort(sortComparison);
			}
		}


		public void GetBlockingData(
			List<ClientSocialRelation> data,
			Predicate<string> match,
			Comparison<ClientSocialRelation> sortComparison)
		{
			data.Clear();

			// Same flow again over Blocking, with relation entries and a relation comparison.
			if (this.Blocking == null)
			{
				return;
			}

			foreach (var pair in this.Blocking)
			{
				var name = pair.Value.Name;
				if ((match != null) && !match(name))
				{
					continue; // doesn't match filter
				}
				data.Add(pair.Value);
			}

			if (sortComparison != null)
			{
				data.Sort(sortComparison);
			}
		}
	}
}
