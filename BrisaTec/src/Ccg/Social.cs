/*
 * Models multiplayer challenges. A Challenge holds one slot for each player other than the
 * challenger, each slot marked as ally or opponent. Add, Accept and Remove find slots by account
 * id, ValidateChallenge and CanAutoBegin decide whether the challenge can start, and
 * ToClientChallengeState turns it into a client-facing list of players. Challenger records one
 * invited player's view of a challenge.
 */
using System;

namespace BrisaTec.Ccg
{
	public static class SocialExtensions
	{
		public static ClientSocialFriend ToClientSocialFriend(this NameIdPair social)
		{
			// The friend is created with 0 as its third value.
			return new ClientSocialFriend(social.AccountId, social.Name, 0);
		}

		public static ClientChallengeState ToClientChallengeState(this Challenge challenge)
		{
			var challengeState = new ClientChallengeState();
			// One entry more than there are slots, because index 0 holds the challenger.
			challengeState.PlayerStates = new ClientChallengeState.PlayerState[challenge.ChallengeSlots.Length + 1];

			// The challenger is always listed as an accepted ally. Slot i is then written to entry
			// i + 1.
			challengeState.PlayerStates[0].Player = new ClientSocialFriend(challenge.ChallengerInfo.AccountId, challenge.ChallengerInfo.Name, 0);
			challengeState.PlayerStates[0].IsAlly = true;
			challengeState.PlayerStates[0].Accepted = true;

			for (int i = 0; i < challenge.ChallengeSlots.Length; i++)
			{
				var challengeSlot = challenge.ChallengeSlots[i];
				ref var slotState = ref challengeState.PlayerStates[i + 1];
				// An empty slot, meaning one with an invalid account id, produces a null player
				// but keeps its ally and accepted flags.
				slotState.Player = challengeSlot.Other.AccountId != DBID.Invalid ? challengeSlot.Other.ToClientSocialFriend() : null;
				challengeState.PlayerStates[i + 1].IsAlly = challengeSlot.IsAlly;
				challengeState.PlayerStates[i + 1].Accepted = challengeSlot.Accepted;
			}

			return challengeState;
		}		
	}

	public class Challenger
	{
		public MatchType MatchType;
		public DBID MatchGroupId;
		public NameIdPair Other;
		public bool IsAlly;
		public bool Accepted;
		public DBID DeckId;
		public ClientChallengeState ChallengeState;

		public Challenger Clone()
		{
			// Builds the new instance from the same field values. Accepted and ChallengeState are
			// set in the initializer because the constructor does not take them.
			return new Challenger (this.MatchType, this.MatchGroupId, this.Other, this.IsAlly, this.DeckId)
			{
				Accepted = Accepted,
				ChallengeState = ChallengeState,
			};
		}

		private Challenger()
		{
		}

		public Challenger(MatchType matchType, DBID matchGroupId, NameIdPair other, bool isAlly, DBID deckId)
		{
			this.MatchType = matchType;
			this.MatchGroupId = matchGroupId;
			this.Other = other;
			this.IsAlly = isAlly;
			this.DeckId = deckId;
		}
	}

	public class Challenge
	{
		public struct ChallengeSlot
		{
			public NameIdPair Other;
			public bool Accepted;
			public bool IsAlly;
		}

		public MatchType MatchType;
		public DBID MatchGroupId;
		public NameIdPair ChallengerInfo;
		public DBID ChallengerDeckId;
		public ChallengeSlot[] ChallengeSlots;
		
		/// <summary>
		/// True when no slot holds a valid account id. This also covers the case of zero slots.
		/// </summary>
		public bool IsEmpty
 		{
			get
			{
				foreach (var slot in ChallengeSlots)
				{
					if (slot.Other.AccountId != DBID.Invalid)
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool CanAutoBegin
		{
			get
			{
				string error;
				// Starting automatically also requires every slot to be filled and accepted, not
				// just a valid challenge.
				if (this.ValidateChallenge(out error))
				{
					foreach (var slot in ChallengeSlots)
					{
						if (slot.Other.AccountId == DBID.Invalid || !slot.Accepted)
						{
							return false;
						}
					}
					return true;
				}
				return false;
			}
		}

		public Challenge Clone()
		{
			// The slot array is copied, so Add, Accept and Remove on the clone do not change this
			// challenge's slots.
			var cloneSlots = (ChallengeSlot[])this.ChallengeSlots.Clone();
			return new Challenge
			{
				MatchType = this.MatchType,
				MatchGroupId = this.MatchGroupId,
				ChallengerInfo = this.ChallengerInfo,
				ChallengerDeckId = this.ChallengerDeckId,
				ChallengeSlots = cloneSlots,
			};
		}

		private Challenge()
		{
		}

		public Challenge (MatchType matchType, DBID matchGroupId, NameIdPair challengerInfo, DBID challengerDeckId)
		{
			this.MatchType = matchType;
			this.MatchGroupId = matchGroupId;
			this.ChallengerInfo = challengerInfo;
			this.ChallengerDeckId = challengerDeckId;

			// The challenger is not given a slot, so the array has one fewer entry than the
			// match's player count.
			ChallengeSlots = new ChallengeSlot[GameSetup.GetPlayerCountFromMatchType(matchType) - 1];

			for ( int i = 0; i < this.ChallengeSlots.Length; ++i )
			{
				// Slot i stands for player index i + 1, compared against the challenger at index
				// 0.
				this.ChallengeSlots[i].IsAlly = IsAllySlot(matchType, 0, i+1);
			}
		}

		public static Boolean IsAllySlot( MatchType matchType, Int32 playerIndexA, Int32 playerIndexB )
		{
			switch ( matchType )
			{
				case MatchType.TwoHG:
					// Players are paired by integer division. For example, in a four-player match
					// indices 0 and 1 give team 0 and indices 2 and 3 give team 1, so slot 0
					// (player 1) is an ally and slots 1 and 2 are opponents.
					return ( playerIndexA / 2 == playerIndexB / 2 );
				default:
					return false;
			}
		}

		/// <summary>
		/// The check fails only when some opponent has accepted while an ally slot is still empty
		/// or unaccepted. A challenge with all slots empty therefore passes, and error is empty on
		/// success.
		/// </summary>
		public bool ValidateChallenge( out String error )
		{
			var bAlliesValid = true;
			var bOpponentValid = false;
			foreach (var slot in ChallengeSlots)
			{
				if (slot.IsAlly)
				{
					if (slot.Other.AccountId == DBID.Invalid || !slot.Accepted)
					{
						bAlliesValid = false;
					}
				}
				else if (slot.Other.AccountId != DBID.Invalid && slot.Accepted)
				{
					bOpponentValid = true;
				}
			}
			if (bOpponentValid && !bAlliesValid)
			{
				error = "ChallengeError_AllyRequired";
				return false;
			}
			error = string.Empty;
			return true;
		}

		public bool TryGetOther(DBID otherId, out ChallengeSlot challengeSlot)
		{
			var slotIndex = findSlotIndex(otherId);
			if (slotIndex != -1 && ChallengeSlots[slotIndex].Other.AccountId != DBID.Invalid)
			{
				challengeSlot = ChallengeSlots[slotIndex];
				return true;
			}
			challengeSlot = default(ChallengeSlot);
			return false;
		}

		int findSlotIndex(DBID otherId)
		{
			for (int i = 0; i < ChallengeSlots.Length; ++i)
			{
				var challengeSlot = ChallengeSlots[i];
				// Empty slots are never matched, so searching for an invalid id always returns -1.
				if (challengeSlot.Other.AccountId != DBID.Invalid && challengeSlot.Other.AccountId == otherId)
				{
					return i;
				}
			}
			return -1;
		}

		public bool Add(SocialAction challengeAction, NameIdPair other)
		{
			// A player who is already in any slot is rejected.
			if (ContainsOther(other.AccountId))
			{
				return false;
			}

			// Challenge2v2Ally looks for an ally slot, and every other action looks for an
			// opponent slot. The first empty slot of that kind is taken, and the call returns
			// false when none is free.
			var isAlly = challengeAction == SocialAction.Challenge2v2Ally ;
			for (int i = 0; i < ChallengeSlots.Length; ++i)
			{
				if (ChallengeSlots[i].Other.AccountId == DBID.Invalid && ChallengeSlots[i].IsAlly == isAlly)
				{
					ChallengeSlots[i].Other = other;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true even if the slot was already accepted, and false if the id is not in the
		/// challenge.
		/// </summary>
		public bool Accept(DBID otherId)
		{
			var slotIndex = findSlotIndex(otherId);
			if (slotIndex != -1)
			{
				ChallengeSlots[slotIndex].Accepted = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears the player and its acceptance, so a later Add to this slot starts unaccepted.
		/// </summary>
		public bool Remove(DBID otherId)
		{
			var slotIndex = findSlotIndex(otherId);
			if (slotIndex != -1)
			{
				ChallengeSlots[slotIndex].Other = default(NameIdPair);
				ChallengeSlots[slotIndex].Accepted = false;
				return true;
			}
			return false;
		}

		public Boolean ContainsOther(DBID otherId)
		{
			return findSlotIndex(otherId) != -1;
		}
	}
}
