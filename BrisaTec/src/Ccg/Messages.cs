/*
 * Defines the network messages of a card game, each a NetMessage subclass. The messages cover
 * player flags and names, hints, inventory and collection, decks, making and unmaking cards, store
 * purchases through several payment services, code redemption, packs, weekly chests, ranked info,
 * and starting, resuming and matchmaking games. Every class hands a single EMessage value to its
 * base constructor, and a request and its reply usually pass the same value, as InventoryGet_ClFe
 * and InventoryGetResponse_FeCl both do with EMessage.GetInventory. Many carry a ulong Token, set
 * either through the two-argument base constructor or after chaining to this(), and most keep a
 * private parameterless constructor beside their public ones.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class SetPlayerFlagMessage : NetMessage
	{
		/// <summary>
		/// Holds the caller's value unchanged; this message has no Token, and neither constructor
		/// sets one.
		/// </summary>
		public PlayerDataStatusFlags Flags;			// Player data status flags

		/// <summary>
		/// Not callable from outside the class, so other code must go through the public
		/// constructor, which also fixes the EMessage value to SetPlayerFlag.
		/// </summary>
		private SetPlayerFlagMessage() : base(EMessage.SetPlayerFlag) {}

		public SetPlayerFlagMessage(PlayerDataStatusFlags flags) : base(EMessage.SetPlayerFlag)
		{
			Flags = flags;
		}
	}


	[Readable(MaxLen=100)]
	public class ChangePlayerNameMessage : NetMessage
	{
		public string Name;

		private ChangePlayerNameMessage() : base(EMessage.ChangePlayerName) {}

		/// <summary>
		/// Chaining to this() sets EMessage.ChangePlayerName first, so only Token and Name are left
		/// to assign here.
		/// </summary>
		public ChangePlayerNameMessage(ulong token, string name) : this()
		{
			this.Token = token;			
			this.Name = name;
		}
	}

	[Readable(MaxLen=1500)]
	public class SetHintMessage : NetMessage
	{
		/// <summary>
		/// Lower-case unlike the other public fields here; each Hint key can appear once, since
		/// Dictionary rejects a duplicate key in Add.
		/// </summary>
		public Dictionary<Hint, int> hints;

		private SetHintMessage() : base(EMessage.SetHint) {}

		/// <summary>
		/// Builds a fresh one-entry dictionary, so SetHintMessage(h, 3) yields a hints map holding
		/// only h mapped to 3.
		/// </summary>
		public SetHintMessage(Hint hint, int value) : this()
		{
			hints = new Dictionary<Hint, int>();
			hints.Add(hint, value);
		}

		public SetHintMessage(Dictionary<Hint, int> hints) : this()
		{
			// Copies the caller's entries into a new dictionary, so later edits to the caller's
			// map do not reach the message; a null argument stays null rather than becoming an
			// empty map.
			this.hints = hints != null ? new Dictionary<Hint, int>(hints) : null;
		}
	}
 
		[Readable(MaxLen=50)]
		public class PlayerGoldGet_ClFe : NetMessage {
			/// <summary>
			/// Public and takes no token, so this request goes out with whatever Token the base
			/// constructor leaves.
			/// </summary>
			public PlayerGoldGet_ClFe() : base (EMessage.GetGold) { }		// Client -> Frontend = playerGold()->PlayerGoldGet_ClFe
		}


		[Readable(MaxLen=50)]
		public class InventoryGet_ClFe : NetMessage
		{
			private InventoryGet_ClFe () : base(EMessage.GetInventory) {}
			/// <summary>
			/// The token goes straight to the base constructor instead of being assigned after
			/// this(), with the same end result of Token being set.
			/// </summary>
			public InventoryGet_ClFe(ulong token) : base(EMessage.GetInventory, token) {}
		}


		public class InventoryGetResponse_FeCl : NetMessage
		{
			/// <summary>
			/// Readonly, so it can only be set in a constructor; an instance built through the
			/// private constructor keeps it at its default.
			/// </summary>
			public readonly Inventory Inventory;

			/// <summary>
			/// Uses the same EMessage.GetInventory value as InventoryGet_ClFe, so that value alone
			/// does not tell a request from this reply.
			/// </summary>
			private InventoryGetResponse_FeCl() : base(EMessage.GetInventory) {}

			public InventoryGetResponse_FeCl(ulong token, Inventory inventory) : base(EMessage.GetInventory, token)
			{
			    this.Inventory = inventory;
			}
		}


		[Readable(MaxLen=50)]
		public class GetCollectionMessage : NetMessage
		{
			private GetCollectionMessage() : base(EMessage.GetCollection) {}

			/// <summary>
			/// Sets Token after this() has fixed EMessage.GetCollection, the same value
			/// CollectionDataMessage passes.
			/// </summary>
			public GetCollectionMessage(ulong token) : this()
			{
				this.Token = token;
			}
		}


		[Readable(MaxLen=50)]
		public class ClearNewCardsMessage : NetMessage
		{
			/// <summary>
			/// Public with no parameters, so this message is built without a Token.
			/// </summary>
			public ClearNewCardsMessage() : base(EMessage.ClearNewCards) {}
		}


		public class CollectionDataMessage : NetMessage
		{
			public CardList Collection;	// The collection received from the server

			/// <summary>
			/// Shares EMessage.GetCollection with GetCollectionMessage; the reply is told apart by
			/// its class and the Collection it carries.
			/// </summary>
			private CollectionDataMessage() : base(EMessage.GetCollection) {}

			public CollectionDataMessage(ulong token, CardList collection) : this()
			{
				this.Token = token;
				this.Collection = collection;
			}
		}


		[Readable(MaxLen=50)]
		public class GetDeckListMessage : NetMessage
		{
			/// <summary>
			/// Unlike most requests here this parameterless constructor is public, so a
			/// GetDeckListMessage can be made without a token.
			/// </summary>
			public GetDeckListMessage() : base(EMessage.GetDeckList) {}
			public GetDeckListMessage(ulong token) : this()
			{
				this.Token = token;
			}
		}


		[Readable(MaxLen=50)]
		public class TwitchTokenGet_ClFe : NetMessage
		{
			private TwitchTokenGet_ClFe() : base(EMessage.GetTwitchToken) {}
			public TwitchTokenGet_ClFe(ulong token) : this()
			{
				this.Token = token;
			}
		}


		public class TwitchTokenGetResponse_FeCl : NetMessage
		{
			/// <summary>
			/// On success Id, AccessToken and Expiry are filled and Error stays null; on failure
			/// Error is filled and the others stay at their defaults.
			/// </summary>
			public string Id;
			public string AccessToken;
			/// <summary>
			/// After the error constructor runs this is TimeSpan.Zero, since that is the default
			/// for the struct.
			/// </summary>
			public TimeSpan Expiry;
			public string Error;

			private TwitchTokenGetResponse_FeCl() : base(EMessage.GetTwitchToken) {}

			public TwitchTokenGetResponse_FeCl(ulong token, string id, string accessToken, TimeSpan expiry) : this()
			{
				this.Token = token;
				this.Id = id;
				this.AccessToken = accessToken;
				this.Expiry = expiry;
			}

			/// <summary>
			/// Leaves Id and AccessToken null, so readers should check Error before using them.
			/// </summary>
			public TwitchTokenGetResponse_FeCl(ulong token, string error) : this()
			{
				this.Token = token;
				this.Error = error;
			}
		}


		public class DeckListDataMessage : NetMessage
		{
			public DeckList DeckList;		// The DeckList received from the server

			private DeckListDataMessage() : base(EMessage.GetDeckList) {}
			/// <summary>
			/// Passes the token to the base constructor rather than chaining to the private one, so
			/// GetDeckList is given in two places in this class.
			/// </summary>
			public DeckListDataMessage(ulong token, DeckList decklist) : base(EMessage.GetDeckList, token)
			{
				this.DeckList = decklist;
			}
		}


		[Readable(MaxLen = 80)]
		public class GetDeckMessage : NetMessage
		{
			/// <summary>
			/// Both public constructors fill this; only the second also sets Token.
			/// </summary>
			public DBID Dbid;			// ID of deck

			private GetDeckMessage() : base(EMessage.GetDeck) {}

			/// <summary>
			/// Builds the request with no Token, for callers that have none to pair with the reply.
			/// </summary>
			public GetDeckMessage(DBID dbid) : this()
			{
				Dbid = dbid;
			}

			public GetDeckMessage(ulong token, DBID dbid) : this()
			{
				this.Token = token;
				this.Dbid = dbid;
			}
		}


		public class DeckDataMessage : NetMessage
		{
			public Deck Deck;		// The Deck received from the server

			private DeckDataMessage() : base(EMessage.GetDeck) {}
			/// <summary>
			/// Takes no token, so the reply is not tied to a GetDeckMessage through Token.
			/// </summary>
			public DeckDataMessage(Deck deck) : this()
			{
				this.Deck = deck;
			}
		}

		[Readable(MaxLen = 2500)]
		public class GetAllDecksMessage : NetMessage
		{
			/// <summary>
			/// The field initializer creates an empty set on every construction path, so Known is
			/// never null until a caller sets it; callers add deck IDs to it after construction.
			/// </summary>
			public HashSet<DBID> Known = new HashSet<DBID>();
		   
			private GetAllDecksMessage() : base(EMessage.GetAllDecks) {}
			/// <summary>
			/// Only Token is taken here; Known starts empty and is filled by the caller.
			/// </summary>
			public GetAllDecksMessage(ulong token) : this()
			{
				this.Token = token;
			}
		} 

		public class AllDecksDataMessage : NetMessage
		{
			public List<Deck> Decks;		// The Decks received from the server

			private AllDecksDataMessage() : base(EMessage.GetAllDecks) {}
			public AllDecksDataMessage(ulong token, List<Deck> decks) : this()
			{
				this.Token = token;
				this.Decks = decks;
			} 
		} 
		   
		/// <summary>
		/// MaxLen of 30000 is far above the 80 used for single-ID requests, in line with carrying a
		/// whole Deck.
		/// </summary>
		[Readable(MaxLen = 30000)]
		public class SaveDeckMessage_ClFe : NetMessage
		{
			public Deck Deck;		// The Deck being saved

			private SaveDeckMessage_ClFe() : base(EMessage.SaveDeck) {}
			public SaveDeckMessage_ClFe(ulong token, Deck deck) : this()
			{
				this.Token = token;
				this.Deck = deck;
			}
		}

			// FeCl:  client gets the ID of the saved deck (where a new deck might have been created)
		public class SaveDeckMessage_FeCl : NetMessage
		{
			/// <summary>
			/// Uses the same EMessage.SaveDeck value as SaveDeckMessage_ClFe.
			/// </summary>
			public DBID DeckId;		// ID of the saved deck

			private SaveDeckMessage_FeCl() : base(EMessage.SaveDeck) {}
			public SaveDeckMessage_FeCl(ulong token, DBID deckId) : this()
			{
				this.Token = token;
				this.DeckId = deckId;
			}
		}


		[Readable(MaxLen = 80)]
		public class DeleteDeckMessage : NetMessage
		{
			public DBID DeckId;		// ID of deck to be deleted

			private DeleteDeckMessage() : base(EMessage.DeleteDeck) {}
			/// <summary>
			/// No Token is set, so no reply is paired to this request through it.
			/// </summary>
			public DeleteDeckMessage(DBID dbid) : this()
			{
				DeckId = dbid;
			}
		}


		[Readable(MaxLen = 80)]
		public class SetEquippedDeckMessage : NetMessage
		{
			public DBID DeckId;	   // ID of deck to be equipped

			private SetEquippedDeckMessage() : base(EMessage.SetEquippedDeck) {}
			/// <summary>
			/// Token goes through the base constructor while the private one is left unused by this
			/// path.
			/// </summary>
			public SetEquippedDeckMessage(ulong token, DBID deckId) : base(EMessage.SetEquippedDeck, token)
			{
				this.DeckId = deckId;
			}
		}


		[Readable(MaxLen = 80)]
		public class ClearDeckRecordMessage : NetMessage
		{
			public DBID DeckId;	   // ID of deck to be cleared

			private ClearDeckRecordMessage() : base(EMessage.ClearDeckRecord) {}
			public ClearDeckRecordMessage(ulong token, DBID dbid) : this()
			{
				this.Token = token;
				this.DeckId = dbid;
			}
		}


		[Readable(MaxLen = 80)]
		public class UnmakeCard_ClFe : NetMessage
		{
			/// <summary>
			/// Readonly, so the card to unmake cannot change once the message is built.
			/// </summary>
			public readonly GUID CardGuid;		// ID of the card being unmade

			private UnmakeCard_ClFe() : base(EMessage.UnmakeCard) {}
			public UnmakeCard_ClFe(ulong token, GUID cardGuid) : base(EMessage.UnmakeCard, token)
			{
				this.CardGuid = cardGuid;
			}
		}

			public class UnmakeCard_FeCl : NetMessage
			{
				public readonly GUID CardGuid;
				/// <summary>
				/// A plain int with no bound checked here.
				/// </summary>
				public readonly int Count;

				private UnmakeCard_FeCl() : base(EMessage.UnmakeCard) {}
				public UnmakeCard_FeCl(ulong token, GUID cardGuid, int count) : base(EMessage.UnmakeCard, token)
				{
					CardGuid = cardGuid;
					Count = count;
				}
			}


		[Readable(MaxLen = 80)]
		public class MakeCard_ClFe : NetMessage
		{
			public readonly GUID CardGuid;		// ID of the card being crafted
            /// <summary>
            /// Set only by the constructor; the reply's WildGuid and Remaining describe what was
            /// used.
            /// </summary>
            public readonly bool UseWild;

			private MakeCard_ClFe() : base(EMessage.MakeCard) {}
			public MakeCard_ClFe(ulong token, GUID cardGuid, bool useWild) : base(EMessage.MakeCard, token)
			{
				this.CardGuid = cardGuid;
                this.UseWild = useWild;
			}
		}

			public class MakeCard_FeCl : NetMessage
			{
				public readonly GUID CardGuid;		// ID of the crafted card (may differ from the one requested by the client)
				public readonly int Count;		// Count of the crafted card in the return collection
				public readonly GUID WildGuid;		// ID of the wild card to remove from the collection
				public readonly uint Remaining;		//How much wild is left after removing this card

				private MakeCard_FeCl() : base(EMessage.MakeCard) {}
				public MakeCard_FeCl(ulong token, GUID cardGuid, int count, GUID wildGuid, uint remaining)
					: base(EMessage.MakeCard, token)
				{
					CardGuid = cardGuid;
					Count = count;
					WildGuid = wildGuid;
					Remaining = remaining;
				}
			}

		[Readable(MaxLen = 80)]
		public class AutoUnmake_ClFe : NetMessage
		{
			/// <summary>
			/// Set only by the constructor, and sent alongside Token.
			/// </summary>
			public readonly bool Preview;

			private AutoUnmake_ClFe() : base(EMessage.AutoUnmake) {}
			public AutoUnmake_ClFe(ulong token, bool preview) : base(EMessage.AutoUnmake, token)
			{
				this.Preview = preview;
			}
		}

			public class AutoUnmake_FeCl : NetMessage
			{
				/// <summary>
				/// Count and Essence are set by the constructor on their own; nothing here ties
				/// them to the entries in Cards.
				/// </summary>
				public int Count;
				public int Essence;
				/// <summary>
				/// A value type, so reading an entry from Cards yields a copy; writing
				/// Cards[i].count directly does not compile, and an entry has to be replaced whole.
				/// </summary>
				public struct Info
				{
					public Info(GUID guid, int count, int essence)
					{
						this.guid = guid;
						this.count = count;
						this.essence = essence;
					}

					public GUID guid;
					public int count;
					public int essence;
				}
				/// <summary>
				/// May be null if the caller passes null, since the constructor stores the list as
				/// given.
				/// </summary>
				public List<Info> Cards;

				private AutoUnmake_FeCl() : base(EMessage.AutoUnmake) {}
				public AutoUnmake_FeCl(ulong token, int count, int essence, List<Info> cards)
					: base(EMessage.AutoUnmake, token)
				{
					Count = count;
					Essence = essence;
					Cards = cards;
				}
			}

		[Readable(MaxLen=80)]
		public class BuyStoreItemWithGold_ClFe : NetMessage
		{
			/// <summary>
			/// Readonly fields set once, as in the mythril variant below, which has the same shape
			/// and differs only in its EMessage value.
			/// </summary>
			public readonly GUID StoreSkuGuid;
			public readonly int Count;

			private BuyStoreItemWithGold_ClFe() : base(EMessage.BuyStoreItemWithGold) {}
			public BuyStoreItemWithGold_ClFe(ulong token, GUID storeSkuGuid, int count) : base(EMessage.BuyStoreItemWithGold, token)
			{
				StoreSkuGuid = storeSkuGuid;
				Count = count;
			}
		}


		[Readable(MaxLen=80)]
		public class BuyStoreItemWithMythril_ClFe : NetMessage
		{
			public readonly GUID StoreSkuGuid;
			public readonly int Count;

			private BuyStoreItemWithMythril_ClFe() : base(EMessage.BuyStoreItemWithMythril) {}
			public BuyStoreItemWithMythril_ClFe(ulong token, GUID storeSkuGuid, int count) : base(EMessage.BuyStoreItemWithMythril, token)
			{
				StoreSkuGuid = storeSkuGuid;
				Count = count;
			}
		}


		[Readable(MaxLen=120)]
		public class BuyStoreItemWithTestPayment_ClFe : NetMessage
		{
			/// <summary>
			/// Unlike the gold and mythril requests these fields are not readonly and can be
			/// changed after construction.
			/// </summary>
			public GUID StoreItemGuid;
			/// <summary>
			/// A float with no unit or range checked here; RefundDelay is likewise taken as given.
			/// </summary>
			public float PurchaseDelay;
			public bool SimulateError;
			public bool IssueRefund;
			public float RefundDelay;

			private BuyStoreItemWithTestPayment_ClFe() : base(EMessage.BuyStoreItemWithTestPayment) { }
			public BuyStoreItemWithTestPayment_ClFe(ulong token, GUID storeItemGuid,
													float purchaseDelay, bool simulateError,
													bool issueRefund, float refundDelay)
				: base(EMessage.BuyStoreItemWithTestPayment, token)
			{
				StoreItemGuid = storeItemGuid;
				PurchaseDelay = purchaseDelay;
				SimulateError = simulateError;
				IssueRefund = issueRefund;
				RefundDelay = refundDelay;
			}
		}

			public class BuyStoreItemPurchaseResponse_FeCl : NetMessage
			{
				public PurchaseResult Result;

				/// <summary>
				/// Uses EMessage.BuyStoreItem, which differs from every BuyStoreItemWith* value
				/// passed by the requests in this file.
				/// </summary>
				private BuyStoreItemPurchaseResponse_FeCl() : base(EMessage.BuyStoreItem) { }
				public BuyStoreItemPurchaseResponse_FeCl(ulong token, PurchaseResult result) : base(EMessage.BuyStoreItem, token)
				{
					Result = result;
				}
			}

		[Readable(MaxLen=80)]
		public class BuyStoreItemWithXsolla_ClFe : NetMessage
		{
			public GUID StoreItemGuid;

			private BuyStoreItemWithXsolla_ClFe() : base(EMessage.BuyStoreItemWithXsolla) { }
			public BuyStoreItemWithXsolla_ClFe(ulong token, GUID storeItemGuid) : base(EMessage.BuyStoreItemWithXsolla, token)
			{
				StoreItemGuid = storeItemGuid;
			}
		}


			public class BuyStoreItemWithXsollaResponse_FeCl : NetMessage
			{
				/// <summary>
				/// All three fields are set together by the only public constructor; none is
				/// checked for null.
				/// </summary>
				public string XsollaToken;
				public bool SandboxMode;
				public string Error;

				private BuyStoreItemWithXsollaResponse_FeCl() : base(EMessage.BuyStoreItemWithXsolla) {}
				public BuyStoreItemWithXsollaResponse_FeCl(ulong token, string xsollaToken, bool sandboxMode, string error)
					: base(EMessage.BuyStoreItemWithXsolla, token)
				{
					XsollaToken = xsollaToken;
					SandboxMode = sandboxMode;
					Error = error;
				}
			}


		[Readable(MaxLen=200)]
		public class BuyStoreItemWithSteam_ClFe : NetMessage
		{
			public GUID StoreItemGuid;
			public ulong SteamId;
			public string SteamLanguage;
			
			private BuyStoreItemWithSteam_ClFe() : base(EMessage.BuyStoreItemWithSteam) { }
			public BuyStoreItemWithSteam_ClFe(ulong token, GUID storeItemGuid, ulong steamId, string steamLanguage) 
				: base(EMessage.BuyStoreItemWithSteam, token)
			{
				StoreItemGuid = storeItemGuid;
				SteamId = steamId;
				SteamLanguage = steamLanguage;
			}
		}

			public class BuyStoreItemWithSteamResponse_FeCl : NetMessage
			{
				/// <summary>
				/// The constructor's UInt64 parameter is the same type as ulong, so the value is
				/// stored without conversion.
				/// </summary>
				public ulong OrderId;
				public string Error;

				private BuyStoreItemWithSteamResponse_FeCl() : base(EMessage.BuyStoreItemWithSteam) {}
				public BuyStoreItemWithSteamResponse_FeCl(ulong token, UInt64 orderId, string error)
					: base(EMessage.BuyStoreItemWithSteam, token)
				{
					OrderId = orderId;
					Error = error;
				}
			}


		[Readable(MaxLen=80)]
		public class SteamFinalizePurchase_ClFe : NetMessage
		{
			/// <summary>
			/// Same type as OrderId in BuyStoreItemWithSteamResponse_FeCl.
			/// </summary>
			public ulong OrderId;
			private SteamFinalizePurchase_ClFe() : base(EMessage.SteamFinalizePurchase) { }
			public SteamFinalizePurchase_ClFe(ulong token, ulong orderId)
				: base(EMessage.SteamFinalizePurchase, token)
			{
				OrderId = orderId;
			}
		}
			public class SteamFinalizePurchaseResponse_FeCl : NetMessage
			{
				public string Error;

				private SteamFinalizePurchaseResponse_FeCl() : base(EMessage.SteamFinalizePurchase) { }
				public SteamFinalizePurchaseResponse_FeCl(ulong token, string error)
					: base(EMessage.SteamFinalizePurchase, token)
				{
					Error = error;
				}
			}


		[Readable(MaxLen=80)]
		public class UnityIapCheckPurchase_ClFe : NetMessage
		{
			public PaymentProvider PaymentProvider;
			public GUID Sku;
			private UnityIapCheckPurchase_ClFe() : base(EMessage.UnityIapCheckPurchase) { }
			public UnityIapCheckPurchase_ClFe(ulong token, PaymentProvider paymentProvider, GUID sku)
				: base(EMessage.UnityIapCheckPurchase, token)
			{
				this.PaymentProvider = paymentProvider;
				this.Sku = sku;
			}
		}
			public class UnityIapCheckPurchaseResponse_FeCl : NetMessage
			{
				public string Error;

				private UnityIapCheckPurchaseResponse_FeCl() : base(EMessage.UnityIapCheckPurchase) { }
				public UnityIapCheckPurchaseResponse_FeCl(ulong token, string error)
					: base(EMessage.UnityIapCheckPurchase, token)
				{
					Error = error;
				}
			}


		/// <summary>
		/// The largest MaxLen in this file, in line with the Receipt string it carries.
		/// </summary>
		[Readable(MaxLen=32768 /* 32k */)]
		public class UnityIapProcessPurchase_ClFe : NetMessage
		{
			public PaymentProvider PaymentProvider;
			public string TransactionId;
			public GUID Sku;
			public string IsoCurrencyCode;
			/// <summary>
			/// A decimal, so the local price keeps its exact base-ten digits, unlike the float
			/// delays in the test payment request.
			/// </summary>
			public decimal LocalPrice;
			public string Receipt;

			private UnityIapProcessPurchase_ClFe() : base(EMessage.UnityIapProcessPurchase) { }
			/// <summary>
			/// Takes no token; the reply carries TransactionId instead, so that string is what
			/// links the two messages.
			/// </summary>
			public UnityIapProcessPurchase_ClFe(PaymentProvider paymentProvider, string transactionId, 
				GUID sku, string isoCurrencyCode, decimal localPrice, string receipt)  : this()
			{
				this.PaymentProvider = paymentProvider;
				TransactionId = transactionId;
				this.Sku = sku;
				IsoCurrencyCode = isoCurrencyCode;
				LocalPrice = localPrice;
				Receipt = receipt;
			}
		}
			public class UnityIapProcessPurchaseResponse_FeCl : NetMessage
			{
				public string TransactionId;
				public string Error;
				public bool Retry;

				private UnityIapProcessPurchaseResponse_FeCl() : base(EMessage.UnityIapProcessPurchase) { }
				/// <summary>
				/// Retry is a separate flag from Error and is not derived from it here.
				/// </summary>
				public UnityIapProcessPurchaseResponse_FeCl(string transactionId, string error, bool retry) : this()
				{
					TransactionId = transactionId;
					Error = error;
					Retry = retry;
				}
			}

			/// <summary>
			/// Has no Token, so nothing in this message ties it to an earlier request beyond its
			/// Sku.
			/// </summary>
			public class ExternalTxnFulfilledMessage_FeCl : NetMessage
			{
				public GUID Sku;
				public bool IsRefund;
				public Rewards Rewards;

				private ExternalTxnFulfilledMessage_FeCl() : base(EMessage.FulfillExternalTxn) { }
				/// <summary>
				/// The parameter order is sku, rewards, isRefund, unlike the field order, so
				/// callers should match arguments by name or position carefully.
				/// </summary>
				public ExternalTxnFulfilledMessage_FeCl(GUID sku, Rewards rewards, bool isRefund) : this()
				{
					Sku = sku;
					Rewards = rewards;
					IsRefund = isRefund;
				}
			}

		[Readable(MaxLen=80)]
		public class GetPaymentConfig_ClFe : NetMessage 
		{
			public PaymentProvider PaymentProvider;
			private GetPaymentConfig_ClFe() : base(EMessage.PaymentConfig) { }
			public GetPaymentConfig_ClFe(ulong token, PaymentProvider paymentProvider) : base(EMessage.PaymentConfig, token)
			{
				this.PaymentProvider = paymentProvider;
			}
		}

		/// <summary>
		/// Carries a Readable MaxLen of 80, like the request it answers, unlike most of the replies
		/// in this file.
		/// </summary>
		[Readable(MaxLen=80)]
		public class PaymentConfig_FeCl : NetMessage
		{
			public PaymentProvider PaymentProvider;
			public bool Available;
			/// <summary>
			/// Passed through as given and never checked for null.
			/// </summary>
			public string ProductIdSuffix;

			private PaymentConfig_FeCl() : base(EMessage.PaymentConfig) { }
			public PaymentConfig_FeCl(ulong token, PaymentProvider paymentProvider, bool available, string productIdSuffix) : base(EMessage.PaymentConfig, token)
			{
				this.PaymentProvider = paymentProvider;
				this.Available = available;
				this.ProductIdSuffix = productIdSuffix;
			}
		}

		[Readable(MaxLen=160)]
		public class PaymentMetricsEvent_ClFe : NetMessage
		{
			public PaymentProvider PaymentProvider;
			public DBID AccountId;
			public GUID Sku;
			public PaymentStep PaymentStep;

			private PaymentMetricsEvent_ClFe() : base(EMessage.PaymentMetricsEvent) { }
			/// <summary>
			/// Takes no token and chains to this(), so only EMessage.PaymentMetricsEvent and the
			/// four fields are set.
			/// </summary>
			public PaymentMetricsEvent_ClFe(PaymentProvider paymentProvider, DBID accountId, GUID sku, PaymentStep paymentStep) : this()
			{
				this.PaymentProvider = paymentProvider;
				AccountId = accountId;
				Sku = sku;
				PaymentStep = paymentStep;
			}
		}

		[Readable(MaxLen=200)]
		public class RedeemCodeMessage_ClFe : NetMessage
		{
			public readonly string Code;

			private RedeemCodeMessage_ClFe() : base(EMessage.RedeemCode) {}
			public RedeemCodeMessage_ClFe(ulong token, string code) : base(EMessage.RedeemCode, token)
			{
				Code = code;
			}
		}

			[Readable(MaxLen=2000)]
			public class RedeemCodeResponseMessage_FeCl : NetMessage
			{
				/// <summary>
				/// Each public constructor fills only one of Error and Rewards, leaving the other
				/// at its default value.
				/// </summary>
				public readonly string Error;
				public readonly Rewards Rewards;

				private RedeemCodeResponseMessage_FeCl() : base(EMessage.RedeemCode) {}
				public RedeemCodeResponseMessage_FeCl(ulong token, string error) : base(EMessage.RedeemCode, token)
				{
					Error = error;
				}
				
				/// <summary>
				/// Error stays null on this path, so a null Error means rewards were granted.
				/// </summary>
				public RedeemCodeResponseMessage_FeCl(ulong token, Rewards rewards) : base(EMessage.RedeemCode, token)
				{
					Rewards = rewards;
				}
			}


		[Readable(MaxLen=80)]
		public class OpenPack_ClFe : NetMessage
		{
			public readonly GUID PackType;

			private OpenPack_ClFe() : base(EMessage.OpenPack) {}
			public OpenPack_ClFe(ulong token, GUID packType) : base(EMessage.OpenPack, token)
			{
				PackType = packType;
			}
		}


		public class OpenPackResponse_FeCl : NetMessage
		{
			/// <summary>
			/// Both fields are set by the same constructor, so a reply can carry cards and an error
			/// together if the caller passes both.
			/// </summary>
			public List<GUID> CardGuids;
            public string Error;

            private OpenPackResponse_FeCl() : base(EMessage.OpenPack) {}
			public OpenPackResponse_FeCl(ulong token, List<GUID> cardGuids, string error) : base(EMessage.OpenPack, token)
			{
				CardGuids = cardGuids;
                Error = error;
			}
		}


		[Readable(MaxLen=80)]
		public class WeeklyChestOpen_ClFe : NetMessage
		{
			private WeeklyChestOpen_ClFe() : base(EMessage.OpenWeeklyChest) {}
			public WeeklyChestOpen_ClFe(ulong token) : base(EMessage.OpenWeeklyChest, token) {}
		}


		public class WeeklyChestOpenResponse_FeCl : NetMessage
		{
			public Rewards Rewards;
			public string Error;
			/// <summary>
			/// LastOpen and EnergyTimestamp are DateTime values stored as given, with no time zone
			/// conversion here.
			/// </summary>
			public DateTime LastOpen;
			public DateTime EnergyTimestamp;

			private WeeklyChestOpenResponse_FeCl() : base(EMessage.OpenWeeklyChest) {}
			/// <summary>
			/// Error is the last parameter here, unlike RedeemCodeResponseMessage_FeCl, which has a
			/// separate constructor for it.
			/// </summary>
			public WeeklyChestOpenResponse_FeCl(ulong token, Rewards rewards, DateTime lastOpen, DateTime energyTimestamp,  string error) : base(EMessage.OpenWeeklyChest, token)
			{
				this.Rewards = rewards;
				this.LastOpen = lastOpen;
				this.EnergyTimestamp = energyTimestamp;
				this.Error = error;
			}
		}

		[Readable(MaxLen=160)]
		public class GetRankedInfo_ClFe : NetMessage
		{
			/// <summary>
			/// A uint, so it can hold only zero or positive values.
			/// </summary>
			public uint SeasonSeqId;	// -1 is current
			public uint LeagueSeqId;
			public RankTier Tier;
			public DBID Id;

			/// <summary>
			/// Public, unlike most parameterless constructors here, so this request can be built
			/// and filled field by field.
			/// </summary>
			public GetRankedInfo_ClFe() : base(EMessage.GetRanked) {}
			/// <summary>
			/// Sets LeagueSeqId to 0 and Tier to RankTier.None explicitly, then Token after the
			/// one-argument base constructor.
			/// </summary>
			public GetRankedInfo_ClFe(ulong token, uint seq, DBID id) : base(EMessage.GetRanked)
			{
				Token = token;
				SeasonSeqId = seq;
                LeagueSeqId = 0;
                Tier = RankTier.None;
				Id = id;
			}

            public GetRankedInfo_ClFe(ulong token, uint seasonseq, uint leagueseq, RankTier tier, DBID id) : base(EMessage.GetRanked)
            {
                Token = token;
                SeasonSeqId = seasonseq;
                LeagueSeqId = leagueseq;
                Tier = tier;
                Id = id;
            }
		}

		public class GetRankedInfo_FeCl : NetMessage
		{
			public uint SequenceId;
			public DBID LeagueId;
			public string Data;

			private GetRankedInfo_FeCl() : base(EMessage.GetRanked) { }

			/// <summary>
			/// Passes only the EMessage to the base constructor and assigns Token afterwards.
			/// </summary>
			public GetRankedInfo_FeCl(ulong token, uint seq, DBID leagueId, string data)
				: base(EMessage.GetRanked)
			{
				Token = token;
				SequenceId = seq;
				LeagueId = leagueId;
				Data = data;
			}
		}

		[Readable(MaxLen=200)]
		public class StartSinglePlayerGameMessage_ClFe : NetMessage
		{
			public MatchType MatchType;				/// Type of match to create. @see Common/MatchType.cs
			public GUID MissionGuid;					/// Id for AI deck should be the name of mission in ai folder.  Real players use deck id
			public DBID DeckId;						/// Internal Deck Id the player being used.
			public DBID DeckId2;					/// Internal Deck Id the second player being used, if any.

			private StartSinglePlayerGameMessage_ClFe() : base(EMessage.StartSinglePlayerGame) {}

			public StartSinglePlayerGameMessage_ClFe(MatchType matchType, GUID missionGuid, DBID deckId) : this()
			{
				this.MatchType = matchType;
				this.MissionGuid = missionGuid;
				this.DeckId = deckId;
				// An absent second deck is marked with DBID.Invalid rather than left at the struct
				// default.
				this.DeckId2 = DBID.Invalid;
			}

			public StartSinglePlayerGameMessage_ClFe(MatchType matchType, GUID missionGuid, DBID deckId, DBID deckId2) : this()
			{
				this.MatchType = matchType;
				this.MissionGuid = missionGuid;
				this.DeckId = deckId;
				this.DeckId2 = deckId2;
			}
		}

		[Readable(MaxLen=80)]
		public class StartSinglePlayerDemoGameMessage_ClFe : NetMessage
		{						 
			/// <summary>
			/// A GUID, not the DBID used for player decks in the message above.
			/// </summary>
			public GUID DeckId;
			private StartSinglePlayerDemoGameMessage_ClFe() : base(EMessage.StartSinglePlayerDemoGame) {}
			public StartSinglePlayerDemoGameMessage_ClFe(GUID deckId) : this()
			{
				this.DeckId = deckId;
			}
		}

		/// <summary>
		/// Has no Token, so it is paired with its request only by EMessage.StartSinglePlayerGame.
		/// </summary>
		public class StartSinglePlayerGameMessage_FeCl : NetMessage
		{
			public DBID AccountId;
			public GameSetup GameSetup;
			public SGame Game;

			private StartSinglePlayerGameMessage_FeCl() : base(EMessage.StartSinglePlayerGame) {}

			public StartSinglePlayerGameMessage_FeCl(DBID accountId, GameSetup gameSetup, SGame game) : this()
			{
				AccountId = accountId;
				GameSetup = gameSetup;
				Game = game;
			}
		}

		/** @class ResumeGameMessage_ClFe
		 *  @brief Sent when a client tries to resume a game
		 *
		 *  @param MatchType Type of match to resume @see Common/MatchType.cs
		 */
		[Readable(MaxLen=50)]
			public class ResumeGameMessage_ClFe : NetMessage
			{
				public MatchType MatchType;

				private ResumeGameMessage_ClFe() : base(EMessage.ResumeGame) {}

				/// <summary>
				/// Sets Token after the one-argument base constructor, as GetRankedInfo_ClFe does.
				/// </summary>
				public ResumeGameMessage_ClFe(ulong token, MatchType matchType) : base(EMessage.ResumeGame)
				{
					this.Token = token;
					this.MatchType = matchType;
				}
			}

		/** @struct PlayerGameAuxInfo
		 *  @brief Contains information relating to a single Player that is outside of
		 *  the Player's SGame object. This includes data like time paused, etc.
		 */
		public struct PlayerGameAuxInfo
		{
			/// <summary>
			/// Both fields are TimeSpan values stored as given, with no range check.
			/// </summary>
			public TimeSpan DisconnectedGracePeriodRemaining;
			public TimeSpan EndTurnBonusTime;

			public PlayerGameAuxInfo(TimeSpan disconnectedGracePeriodRemaining,
				TimeSpan endTurnBonusTime)
			{
				DisconnectedGracePeriodRemaining = disconnectedGracePeriodRemaining;
				EndTurnBonusTime = endTurnBonusTime;
			}
		}

		/** @struct GameAuxInfo
		 *  @brief Contains information relating to the game itself that is outside of
		 *  the game's SGame object. This includes data like time paused, current turn, etc.
		 */
		public struct GameAuxInfo
		{
			/// <summary>
			/// The turn number is an int stored without bound checks; the two pause times are
			/// TimeSpan values.
			/// </summary>
			public int Turn;
			public TimeSpan DisconnectedEndTurnPauseTime;
			public TimeSpan EndTurnPauseTime;

			public GameAuxInfo(int turn, TimeSpan disconnectedEndTurnPauseTime,
				TimeSpan endTurnPauseTime)
			{
				Turn = turn;
				DisconnectedEndTurnPauseTime = disconnectedEndTurnPauseTime;
				EndTurnPauseTime = endTurnPauseTime;
			}
		}

		/** @class ResumeGameMessage_FeCl
		 *  @brief Sent in reply when a client tries to resume a game
		 *
		 *  @param GameId Id of Game
		 *	@param GameRecord contains information we wish to store about a game (the game data in its compressed form, etc)
		 *  @param TurnTimeOffset Time offset, in ticks, since the start of the turn.
		 *  @param GameAuxInfo data.
		 *  @param PlayerGameAuxInfo Information about the Player. See @see PlayerGameAuxInfo for more detail.
		 */
		public class ResumeGameMessage_FeCl : NetMessage
		{
			public DBID GameId;
			public GameRecord GameRecord;
			/// <summary>
			/// A long rather than a TimeSpan, unlike the times in the aux structs it travels with.
			/// </summary>
			public long TurnTimeOffset; // Tick time
			public GameAuxInfo GameAuxInfo;
			public PlayerGameAuxInfo PlayerGameAuxInfo;

			private ResumeGameMessage_FeCl() : base(EMessage.ResumeGame) {}

			public ResumeGameMessage_FeCl(ulong token, DBID gameId, GameRecord gameRecord,
				long turnTimeOffset, GameAuxInfo gameAuxInfo, PlayerGameAuxInfo playerGameAuxInfo) 
				: base(EMessage.ResumeGame, token)
			{
				GameId = gameId;
				GameRecord = gameRecord;
				TurnTimeOffset = turnTimeOffset;
				GameAuxInfo = gameAuxInfo;
				PlayerGameAuxInfo = playerGameAuxInfo;
			}
		}

		[Readable(MaxLen=120)]
		public class EnterMatchmakingQueue_ClFe : NetMessage
		{
			/// <summary>
			/// All three fields and Token are set after this() fixes
			/// EMessage.EnterMatchmakingQueue.
			/// </summary>
			public MatchType MatchType;		// Type of match to create (desired).@see Common/MatchType.cs
			public DBID DeckId;				// Specific player deck to use for the match
			public MatchFlags MatchFlags;

			private EnterMatchmakingQueue_ClFe() : base(EMessage.EnterMatchmakingQueue) {}
			public EnterMatchmakingQueue_ClFe(ulong token, MatchType matchType, DBID deckId, MatchFlags matchFlags) : this()
			{
				this.Token = token;
				this.MatchType = matchType;
				this.DeckId = deckId;
				this.MatchFlags = matchFlags;
			}
		}

		[Readable(MaxLen = 120)]
		public class EnterMatchmakingQueueDemo_ClFe : NetMessage
		{
			/// <summary>
			/// By its comment an invalid ID asks for a new session; the constructor passes any
			/// value through unchanged.
			/// </summary>
			public DBID   MatchSessionId;	// Session Token Id for the match we're participating in.  Can be invalid if we would like to spawn a new one.
			public MatchType MatchType;		// Type of match to create (desired).@see Common/MatchType.cs
			public GUID   DemoDeckId;		// GUID of the demo deck to use for this match

			private EnterMatchmakingQueueDemo_ClFe() : base(EMessage.EnterMatchmakingQueueDemo) { }
			/// <summary>
			/// Takes no token, unlike EnterMatchmakingQueue_ClFe.
			/// </summary>
			public EnterMatchmakingQueueDemo_ClFe(DBID matchSessionId, MatchType matchType, GUID demoDeckId) : this()
			{
				this.MatchSessionId = matchSessionId;
				this.MatchType = matchType;
				this.DemoDeckId = demoDeckId;
			}
		}
		public class EnterMatchmakingQueue_FeCl : NetMessage
		{
			public DBID MatchSessionId;		// Session Token Id for the match we're participating in.  what used to be gameId but now denotes participation in a queue.
			public MatchType MatchType;		// Type of match to create (desired).@see Common/MatchType.cs
			/// <summary>
			/// A long with no unit given here, stored as passed.
			/// </summary>
			public long TimeEstimate;
			public DBID DeckId;				// What deck is going to be played.  Useful for Frontend->Client

			private EnterMatchmakingQueue_FeCl() : base(EMessage.EnterMatchmakingQueue) {}
			public EnterMatchmakingQueue_FeCl(ulong token, DBID matchSessionId, MatchType matchType, long timeEstimate, DBID deckId) : this()
			{
				this.Token = token;
				this.MatchSessionId = matchSessionId;
				this.MatchType = matchType;
				this.TimeEstimate = timeEstimate;
				this.DeckId = deckId;
			}
		}

		[Readable(MaxLen=120)]
		public class MatchmakingUpdatePreferences_ClFe : NetMessage
		{
			public DBID   MatchSessionId;	// Session Token Id for the match we're participating in.

			public bool   AllowAi;			// Flag to denote if we would like to play against an AI.

			// AI Settings
			public bool	  AllowExpandedWindow;		// AI Settings -- Allows AI to search outside of tier for quick games
			
			private MatchmakingUpdatePreferences_ClFe() : base(EMessage.MatchmakingQueueUpdatePreferences) { }
			/// <summary>
			/// Token is set with the other fields after this() fixes
			/// EMessage.MatchmakingQueueUpdatePreferences.
			/// </summary>
			public MatchmakingUpdatePreferences_ClFe(ulong token, DBID matchSessionId, bool allowAi, bool allowExpandedWindow) : this()
			{
				this.Token		= token;
				this.MatchSessionId = matchSessionId;
				this.AllowAi		= allowAi;
				this.AllowExpandedWindow = allowExpandedWindow;
			}
		}
}
