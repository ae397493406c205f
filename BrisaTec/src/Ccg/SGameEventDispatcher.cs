/*
 * Builds small value records for the targets of finished game actions, and forwards game events to
 * an achievement collection and a daily-mission collection. The dispatcher keeps both collections
 * as references set by InitializeRefereneces, and Fire uses them without a null check, so that
 * call must come first. The single-event Fire overload wraps its event in a GameScriptEventSet and
 * defers to the set overload. updateMessages is passed by reference through every call, so both
 * collections work on the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Ccg
{
	// A GameEventTarget is a target of a game action that finished.
	public struct GameEventTarget
	{
		public GameEventTargetType Type;
		public int PlayerIndex;
		public IID Iid;
		public int Data0;	// For a card, its hand index. For a player, nothing (0).

		public GameEventTarget( GameEventTargetType type, int playerIndex, IID iid, int data0 = 0 )
		{
			Type = type;
			PlayerIndex = playerIndex;
			Iid = iid;
			Data0 = data0;
		}

		public static GameEventTarget BuildPlayer( Player player )
		{
			return new GameEventTarget( GameEventTargetType.Player, player.Index, player.Iid, 0 );
		}

		// Note - will only be accurate right after the game action that drew the card.
		public static GameEventTarget BuildCardInHand( Card card )
		{
			// PlayerIndex is the card owner's index, and Data0 is the card's logical index in that
			// owner's hand at build time.
			return new GameEventTarget( GameEventTargetType.Card, card.Owner.Index, card.Iid, card.Owner.Hand.LogicalIndex( card ) );
		}

		public override string ToString()
		{
			return string.Format( "Target({0}, PlayerIndex: {1}, Data0: {2}, Iid: {3})", Type, PlayerIndex, Data0, Iid );
		}
	}

	public class SGameEventDispatcher
	{
		SAchievementCollection SAchievementCollection;
		SDailyMissionCollection SDailyMissionCollection;

		public void InitializeRefereneces( SAchievementCollection achievementCollection, SDailyMissionCollection dailyMissionCollection )
		{
			SAchievementCollection = achievementCollection;
			SDailyMissionCollection = dailyMissionCollection;
		}

		public void Fire( ref List< NetMessage > updateMessages, GameScriptEvent gameEvent, MatchType matchType, object context, int value = 1 )
		{
			Fire( ref updateMessages, new GameScriptEventSet( gameEvent ), matchType, context, value );
		}

		public void Fire( ref List< NetMessage > updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value = 1 )
		{
			// Achievements receive the event before daily missions, and both get the same match
			// type, context and value.
			SAchievementCollection.OnGameEvent( ref updateMessages, gameEvent, matchType, context, value );
			SDailyMissionCollection.OnGameEvent( ref updateMessages, gameEvent, matchType, context, value );
		}
	}
}
