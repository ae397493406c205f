/*
 * Event that moves one card to a new slot in its owner's hand. On the server, Validate checks that
 * the sender controls PlayerIndex, that the card exists and that the slot is in range. Perform
 * then looks up the player and the card in that hand and calls MoveCard, logging a warning for a
 * missing player or a bad slot. The event is broadcast, not reliable, and skipped during replay.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using System.Linq;
using UnityEngine;

namespace BrisaTec.Ccg {
[Serializable, Readable]
 class HandCardMove : IGameEvent
{
	public int PlayerIndex;
	public IID CardIid;
	public int DestinationIndex;

	/// <summary>
	/// Every field starts at a -1 or IID.Invalid sentinel, which the range checks below reject
	/// until real values are set.
	/// </summary>
	public HandCardMove()
	{
		PlayerIndex = Globals.InvalidIdx;
		CardIid = IID.Invalid;
		DestinationIndex = Globals.InvalidIdx;
	}

	public bool IsNetReliable()
	{
		return false;
	}

	public bool CanPerformDuringReplay { get { return false; } }
	public int ThrottleCost { get { return 1; } }
	public bool Broadcast { get { return true; } }

	/// <summary>
	/// card.Owner must be non-null, since its Index is read straight away.
	/// </summary>
	public HandCardMove(Card card, int destinationIndex)
	{
		PlayerIndex = card.Owner.Index;
		CardIid = card.Iid;
		DestinationIndex = destinationIndex;
	}

	public void Perform()
	{
		Player player = GetPlayerOrLog(PlayerIndex);

		if (player != null)
		{
			Card card = player.Hand.GetCardInHand(CardIid);
			if (card != null)
			{

				int numCards = player.Hand.Count;

				// Slots are zero-based positions within the current hand; a hand of 5 accepts 0 to
				// 4, and 5 only logs a warning.
				if (DestinationIndex < 0 || DestinationIndex >= numCards)
				{
					XDebug.LogWarning<HandCardMove, int>("{0} - invalid destination. Max {1}", this, player.Hand.Count);
				}  
				else 
				{
					player.Hand.MoveCard(card, DestinationIndex);
				}
			}
		}
	}

	private Player GetPlayerOrLog(int playerIndex)
	{
		Player player = GameController.GetPlayer(playerIndex);
		if (player == null)
		{
			XDebug.LogWarning<HandCardMove, int>("{0} - Failed to get player index {1}", this, playerIndex);
		}
		return player;
	}

	public bool Validate(SGame sgame, DBID accountId)
	{
		if(sgame == null)
			return false;

		// Maps the sending account to its player index. It must equal PlayerIndex, so a sender can
		// only move cards in its own hand.
		var playerIdx = sgame.GetPlayer(accountId);
		if(playerIdx < 0 || playerIdx != PlayerIndex)
			return false;

		var player = sgame.GetPlayer(playerIdx);
		if(player == null || player.hand == null)
			return false;

		var card = sgame.GetEntity<SCard>(CardIid);
		if(card == null)
			return false;

		// Uses the same range rule as Perform, checked against the server's hand count.
		if(DestinationIndex < 0 || DestinationIndex >= player.hand.Count)
			return false;

		return true;
	}

	public override string ToString()
	{
		return string.Format("HandCardMove(PlayerIndex: {0}, CardIid: {1}, DestinationIndex: {2})",  PlayerIndex, CardIid, DestinationIndex);
	}
}
}
