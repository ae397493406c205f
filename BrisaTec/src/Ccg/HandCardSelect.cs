/*
 * Event in which one player marks a card as selected or unselected; the card may belong to another
 * player. Perform resolves the selecting player, its SelectionController, the owner and the card
 * in the owner's hand, then calls TrySelect or Unselect. Any missing piece stops it quietly,
 * except that missing players are logged. Validate only requires that the sender is
 * SelectingPlayerIndex and that the card exists. The event is not broadcast, not reliable, and
 * allowed during replay.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
[Serializable, Readable]
 class HandCardSelect : IGameEvent
{
	public int SelectingPlayerIndex;
	public int CardOwnerIndex;
	public IID CardIid;
	public bool Selected;

	public HandCardSelect()
	{
		SelectingPlayerIndex = Globals.InvalidIdx;
		CardOwnerIndex = Globals.InvalidIdx;
		CardIid = IID.Invalid;
		Selected = false;
	}

	public bool Broadcast { get { return false; } }

	public bool IsNetReliable()
	{
		return false;
	}

	public bool CanPerformDuringReplay { get { return true; } }
	public int ThrottleCost { get { return 1; } }

	public HandCardSelect(Player selectingPlayer, Card card, bool selected)
	{
		SelectingPlayerIndex = selectingPlayer.Index;
		CardOwnerIndex = card.Owner.Index;
		CardIid = card.Iid;
		Selected = selected;
	}

	public void Perform()
	{
		Player selectingPlayer = GetPlayerOrLog(SelectingPlayerIndex);

		if (selectingPlayer != null)
		{
			if (selectingPlayer.SelectionController != null)
			{
				// The owner is looked up separately because selection is not limited to the
				// selecting player's own hand.
				Player cardOwner = GetPlayerOrLog(CardOwnerIndex);

				if (cardOwner != null && cardOwner.Hand != null)
				{
					Card card = cardOwner.Hand.GetCardInHand(CardIid);
					if (card != null)
					{
						// Selected chooses the direction: true tries to select, false unselects.
						if (Selected)
						{
							selectingPlayer.SelectionController.TrySelect(card);
						}
						else
						{
							selectingPlayer.SelectionController.Unselect(card);
						}
					}
				}
			}
		}
	}

	private Player GetPlayerOrLog(int playerIndex)
	{
		Player player = GameController.GetPlayer(playerIndex);
		if (player == null)
		{
			XDebug.LogWarning<HandCardSelect, int>("{0} - Failed to get player index {1}", this, playerIndex);
		}
		return player;
	}

	public bool Validate(SGame sgame, DBID accountId)
	{
		if(sgame == null)
			return false;

		var playerIdx = sgame.GetPlayer(accountId);
		// Only the selecting player must match the sender; CardOwnerIndex is not checked here.
		if(playerIdx < 0 || playerIdx != SelectingPlayerIndex)
			return false;

		var card = sgame.GetEntity<SCard>(CardIid);
		if(card == null)
			return false;

		return true;
	}

	public override string ToString()
	{
		return string.Format("HandCardSelect(SelectingPlayer: {0}, CardOwner: {1}, CardIid: {2})",  SelectingPlayerIndex, CardOwnerIndex, CardIid);
	}
}
}
