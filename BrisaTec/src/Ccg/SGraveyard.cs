/*
 * Holds one player's graveyard as a server-side entity. It implements ISEntity with neutral
 * answers (no card, lane -1, no value store) and still builds a graveyard ActionTarget. A second,
 * non-serialized list tracks cards with abilities triggered from the graveyard; it stays null
 * until such a card arrives and is rebuilt when cloning and after deserialization. Add strips
 * in-play abilities, stamps the turn and fires triggers, while Remove undoes the parent link and
 * the turn stamp. Deserialization runs in two passes, Self and then Post, each of which can fail
 * on a single card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class SGraveyard : SEntity, ISEntity
	{
		public SPlayer SPlayer { get; private set; }
		/// <summary>
		/// Not serialized; the constructor and OnAfterJsonDeserialize1Self recreate it from the
		/// player index through CreateStaticIID.
		/// </summary>
		[NonSerialized]
		private IID iid;

		[SerializeToJson]
		private List<SCard> cards;

		public IEnumerable<SCard> Cards
		{
			get { return cards; }
		}

		/// <summary>
		/// Null until a card with a graveyard-triggered ability is added, so
		/// CardsTriggeredFromGraveyard may return null.
		/// </summary>
		[NonSerialized]
		private List<SCard> cardsTriggeredFromGraveyard;

		public IEnumerable<SCard> CardsTriggeredFromGraveyard
		{
			get { return cardsTriggeredFromGraveyard; }
		}

		private const string ValueStoreGraveyardAddTurn = "GraveyardAddTurn";

		public IID Iid { get { return iid; } }
		/// <summary>
		/// For example, a player named "P" at index 1 gives "Graveyard(P[1])".
		/// </summary>
		public string Desc { get { return string.Format("Graveyard({0}[{1}])" , SPlayer.Name, SPlayer.index); } }

		public int GetPlayerIdx(SGame sgame) { return SPlayer.GetPlayerIdx(sgame); }
		public int GetTeamIndex(SGame sgame) { return SPlayer.GetTeamIndex(sgame); }

		/// <summary>
		/// The graveyard is never itself a card, so these members return empty values: false, null,
		/// GUID.Invalid and lane -1.
		/// </summary>
		public bool HasCard { get { return false; } }
		public SCard SCard { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		public CardData CardData { get { return null; } }
		public SAbilities Abilities { get { return default(SAbilities); } }
		public bool HasEffectFlag(CardEffectFlagSet flag) { return false; }
		public int Lane { get { return -1; } }
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Graveyard; } }
		public ActionTarget BuildActionTarget() { return ActionTarget.BuildGraveyard(SPlayer.SGame, this); }
		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }

		bool ISEntity.ImplementsValuesStore { get { return false; } }
		SValueStore ISEntity.ValueStoreImmutable { get { return default(SValueStore); } }
		SValueStore ISEntity.ValueStoreMutable { get { return default(SValueStore); } }
		public override ISEntity ISEntity { get { return this; } }

		public int Count
		{
			get { return cards.Count; }
		}

		private SGraveyard() {}

		public SGraveyard(SGame sgame, SPlayer splayer)
		{
			SPlayer = splayer;
			iid = sgame.CreateStaticIID(SGame.StaticIIDType.Graveyard, splayer.Index);
			cards = new List<SCard>();
		}

		/// <summary>
		/// The clone keeps the same iid. A card whose Clone returns null is left out of the clone,
		/// and the triggered list is only rebuilt when the source has one.
		/// </summary>
		public SGraveyard Clone(SGame sgame, SPlayer player)
		{
			SGraveyard clone = new SGraveyard();
			clone.SPlayer = player;
			clone.iid = this.iid;
			clone.cards = new List<SCard>(cards.Count);
			if (cardsTriggeredFromGraveyard != null)
			{
				clone.cardsTriggeredFromGraveyard = new List<SCard>(cardsTriggeredFromGraveyard.Count);
			}
			foreach (SCard card in Cards)
			{
				SCard cardclone = card.Clone(sgame);
				if (cardclone != null)
				{
					clone.cards.Add(cardclone);
					if (cardsTriggeredFromGraveyard != null && card.HasAbilityTriggeredFromGraveyard)
					{
						clone.cardsTriggeredFromGraveyard.Add(cardclone);
					}
				}
			}
			return clone;
		}

		public void Add(SGame sgame, SCard card)
		{
			// Card can stay in hand and graveyard simultaneously.
			var context = new SActivationContext(sgame, card);
			var refContext = new AddOrRemoveAbilityContext(ref context, card);
			// In-play abilities are removed before the card joins the list, so the triggers below
			// run with those abilities already gone.
			card.RemoveInPlayAbilities(ref refContext);

			// The card gets this graveyard as its parent, and the current turn is stored in its
			// value store under ValueStoreGraveyardAddTurn.
			cards.Add(card);
			card.ParentEntityIid = Iid;
			card.ValueStore.Add(ValueStoreGraveyardAddTurn, sgame.turn);
			tryAddCardTriggeredFromGraveyard(card);
			// Triggers fire after the card is in the list, so handlers already see it in Cards:
			// first AddCardToGraveyard on the card, then PropertyChanged on the graveyard with the
			// card as the argument.
			SAbilities.TriggerAbilities(new SActivationContext(sgame, card, Trigger.AddCardToGraveyard));
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, card));
			// The card tracker is only updated when the game is populating on reload.
			if (sgame.IsPopulateOnReload)
				GameController.TrackCard(card.owner, SPlayer.Index, card.Iid, card.CardGuid, card.BurnState, card.Flags, card.revealedStealth, CardTracker.TrackedZone.Graveyard);
		}

		public bool Remove(SGame sgame, SCard card)
		{
			bool removed = cards.Remove(card);
			// The parent link and the turn value are cleared even when the card was not in the
			// list; only PropertyChanged depends on removed.
			card.ParentEntityIid = IID.Invalid;
			card.ValueStore.Remove(ValueStoreGraveyardAddTurn);
			if (cardsTriggeredFromGraveyard != null)
				XList.RemoveAndSetToNullIfEmpty(ref cardsTriggeredFromGraveyard, card);
			if (removed)
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, card));
			return removed;
		}

		public bool Contains(SCard card)
		{
			return Cards.Contains(card);
		}

		public int IndexOf(SCard card)
		{
			return cards.IndexOf(card);
		}

		public int FindIndex(IID iid)
		{
			// Returns -1 when no card has that iid.
			return cards.FindIndex(scard =>
			{
				return scard.iid == iid;
			});
		}

		public SCard At(int index)
		{
			// An index rejected by IsValidIdx yields null instead of an exception.
			if(cards.IsValidIdx(index))
			{
				return cards[index];
			}
			return null;
		}

		private void tryAddCardTriggeredFromGraveyard(SCard card)
		{
			if (card.HasAbilityTriggeredFromGraveyard)
			{
				XList.GetAndCreateIfNull(ref cardsTriggeredFromGraveyard).Add(card);
			}
		}

		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			// Threads the running value through each card in list order, so the result depends on
			// card order as well as content.
			foreach(SCard card in this.Cards)
			{
				cur = card.Checksum(cur, checksumFlags);
			}
			return cur;
		}

		/// <summary>
		/// Appends a header and then each card's printout, carrying the running value through each
		/// card just as Checksum does.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			strb.Append("Graveyard:\n");
			uint prequel = cur;
			foreach(SCard card in this.Cards)
			{
				prequel = card.Print(strb, prequel, checksumFlags);
			}
			return prequel;
		}

		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
		{
			SPlayer = splayer;
			iid = sgame.CreateStaticIID(SGame.StaticIIDType.Graveyard, splayer.Index);
			// The card list may be absent after JSON loading, so it is created empty before the
			// loop.
			XList.GetAndCreateIfNull(ref cards);
			foreach(SCard scard in cards)
			{
				// Stops at the first card that fails and returns false. The remaining cards are
				// not processed.
				if(!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
					return false;
			}
			return true;
		}

		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
		{
			foreach(SCard scard in cards)
			{
				if(!scard.OnAfterJsonDeserialize2Post(sgame, scard))
					return false;
				// The triggered list is rebuilt in this second pass, after each card's own post
				// step has succeeded.
				tryAddCardTriggeredFromGraveyard(scard);
			}
			return true;
		}

		public override string ToString()
		{
			return string.Format("SGraveyard({0})" , SPlayer);
		}
	}
}
