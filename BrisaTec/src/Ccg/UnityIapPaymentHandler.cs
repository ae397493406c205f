/*
 * Buys store items through Unity IAP, with the game server checking each purchase before the store
 * is asked and verifying it after. Start sets up the shared store controller once, using a
 * consumable product for every priced store entry, and subscribes to server messages.
 * PurchaseStoreItem asks the server for permission, and the reply opens the store purchase. The
 * store's ProcessPurchase keeps the product pending by transaction ID and sends its receipt to the
 * server, also again after a later login. The server's verdict confirms the pending product, and a
 * fulfillment message ends the purchase with rewards; endPurchase is the one exit that calls the
 * caller's handler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using BrisaTec.Util;
using XDebug = BrisaTec.Util.XDebug;
using ParamGuard = BrisaTec.Util.ParamGuard;
using Log = BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class UnityIapPaymentHandler : BasePaymentHandler, IStoreListener
	{
		/// <summary>
		/// Static, so the controller, extensions and module are shared by every instance and
		/// survive recreation of this component; Start skips initialization once the controller is
		/// set.
		/// </summary>
		private static IStoreController storeController;
		private static IExtensionProvider extensionProvider;
		private static StandardPurchasingModule purchasingModule;
		/// <summary>
		/// Store products keyed by transaction ID and awaiting a server verdict. An entry stays
		/// until the server answers without asking for a retry, and all entries are sent again on
		/// each login.
		/// </summary>
		private readonly Dictionary<string, Product> pendingPurchaseProducts = new Dictionary<string, Product>();

		/// <summary>
		/// Token of the outstanding check-purchase request; it is set to zero once the matching
		/// response arrives.
		/// </summary>
		private ulong purchaseToken;
		
		// Callback handler that will be invoked when the item has finished attempting a purchase.
		private Action<PurchaseResult> resultHandler;
		
		// GUID of the store item we are purchasing. If GUID.Invalid, an item is not in the process of purchasing.
		private GUID storeItemGuid;
	
		// Coroutine handle for a purchase timeout wait. If this finishes, a purchase has timed out.
		private Coroutine timeoutCoroutine;

		public static PaymentProvider GetPaymentProviderStatic()
		{
			return PaymentProvider.None;
		}
		
		public override PaymentProvider GetPaymentProvider()
		{
			return GetPaymentProviderStatic();
		}

		public override IEnumerable<string> GetPaymentEnabledErrors()
		{
			// Yields one error while initialization has not finished or has failed; an empty
			// sequence means purchases are allowed.
			if (!isInitialized())
			{
				yield return "ErrorPaymentUnityIapInitializing";
			}
		}

		public override bool IsPurchaseInProgress()
		{
			return storeItemGuid != GUID.Invalid;
		}

		public void Start()
		{
			if (storeController == null)
			{
				initializePurchasing();
			}

			// These registrations are undone in OnDestroy; both must change together, or handlers
			// outlive the component.
			ClientController.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
			ClientController.Instance.MessageHandler.Register(EMessage.UnityIapProcessPurchase, handleProcessPurchaseResponse);
			ClientController.Instance.ConnectionStateChangedEvent += onConnectionStateChanged;
		}

		public void OnDestroy()
		{
			// During game shutdown, ClientController may already be destroyed while our Destroy() method is running,
			// so never crash when trying to dereference static ClientController.Instance.
			ClientController clientController = ClientController.Instance;
			if (clientController != null)
			{
				clientController.ConnectionStateChangedEvent -= onConnectionStateChanged;
				clientController.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
				clientController.MessageHandler.Unregister(EMessage.UnityIapProcessPurchase, handleProcessPurchaseResponse);
			}
		}

		// Check whether the controller has been initialized and whether platform product
		// information is available.
		private bool isInitialized()
		{
			// Both fields are set together in OnInitialized, so both are null until Unity IAP
			// succeeds.
			return storeController != null && extensionProvider != null;
		}

		private void initializePurchasing()
		{
			if (isInitialized())
			{
				// Already initialized.
				return;
			}

			// Configure and initialize Unity IAP.

			PaymentProvider paymentProvider = GetPaymentProviderStatic();
	
			AppStore appStore;
			// Any provider not listed below, None included, maps to AppStore.NotSpecified.
			switch (paymentProvider)
			{
				case PaymentProvider.UnityIapFake:
					appStore = AppStore.fake;
					break;
				case PaymentProvider.Apple:
					appStore = AppStore.AppleAppStore;
					break;
				case PaymentProvider.Google:
					appStore = AppStore.GooglePlay;
					break;
				
				default:
					appStore = AppStore.NotSpecified;
					break;
			}

			// Kept so the appStore can be reported when a product is unavailable.
			purchasingModule = StandardPurchasingModule.Instance(appStore);
			
			XDebug.Log("UnityIapPaymentHandler.initializePurchasing: ProductIdSuffix {0}", PaymentConfig.ProductIdSuffix);

			ConfigurationBuilder builder = ConfigurationBuilder.Instance(purchasingModule);
			
			foreach (StoreDisplayData entry in MTSingleton<StoreDisplayDatabase>.Instance.Entries)
			{
				// Only entries with a positive USD price become store products, so free items
				// never reach the platform store.
				if (entry != null && entry.ItemLink != null && entry.ItemLink.PriceUsd > 0)
				{
					string platformProductId = getPlatformProductId(entry.ItemLink.Guid);
					// The ID built here must match the lookup in the check-purchase reply and the
					// suffix stripping in processPurchaseOnServer.
					builder.AddProduct(platformProductId, ProductType.Consumable);
				}
			}

			// Initialization is asynchronous and ends in OnInitialized or OnInitializeFailed.
			UnityPurchasing.Initialize(this, builder);
		}

		public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
		{
			XDebug.Log("UnityIapPaymentHandler initialized.");
			storeController = controller;
			extensionProvider = extensions;
		}

		public void OnInitializeFailed(InitializationFailureReason error)
		{
			// The controller stays null after a failure, so purchases keep failing and the
			// initializing error keeps being reported.
			ClientController.LogToServer(Log.LogLevel.WARNING, "UnityIapPaymentHandler intialization failed: {0}.", error);
		}

		private void onConnectionStateChanged(ConnectionState newConnectionState, ConnectionState oldConnectionState)
		{
			// Transactions stored while logged out, or left pending for a retry, are sent to the
			// server again once login completes.
			if (newConnectionState == ConnectionState.LoggedIn && pendingPurchaseProducts.Count > 0)
			{
				foreach (Product product in pendingPurchaseProducts.Values)
				{
					processPurchaseOnServer(product);
				}
			}
		}

		public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
		{
			// These rejections leave all purchase state untouched and call the handler at once.
			if (IsPurchaseInProgress() || !ClientController.Instance.IsLoggedIn || storeItemGuid == GUID.Invalid)
			{
				// Invalid state.
				resultHandler(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}

			if (!isInitialized())
			{
				XDebug.LogError("UnityIapPaymentHandler is not initialized");
				resultHandler(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}
			
			// Set before the request is sent, so IsPurchaseInProgress is true when the reply is
			// checked.
			this.storeItemGuid = storeItemGuid;
			this.resultHandler = resultHandler;

			// Get a suitable purchaseToken from the server.
			ClientController.Instance.UnregisterMessageHandler(purchaseToken);
			purchaseToken = ClientController.Instance.RegisterMessageHandler(this, handleUnityIapCheckPurchaseResponse);
			
			ClientController.Instance.Send(new UnityIapCheckPurchase_ClFe(purchaseToken, GetPaymentProvider(), storeItemGuid));

			Action timeoutAction = () => AbortPurchase("initiate purchase timeout");
			// If the server does not answer within Globals.PaymentTimeout, the purchase ends with
			// a generic error.
			timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, timeoutAction);
		}

		private void handleUnityIapCheckPurchaseResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
			// Ignores replies after an abort or timeout and replies carrying a stale token.
			if (!IsPurchaseInProgress() || untypedResponse.Token != purchaseToken)
			{
				return;
			}

			purchaseToken = 0;
			
			MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
			
			UnityIapCheckPurchaseResponse_FeCl response = untypedResponse as UnityIapCheckPurchaseResponse_FeCl;
			// A reply of the wrong type or with an error ends the purchase, using the server's
			// text or the localized generic message.
			if (response == null || !string.IsNullOrEmpty(response.Error))
			{
				string error = response != null ? response.Error : Localization.Get("PaymentGenericError");
				endPurchase(PurchaseResult.Failed(error, true));
				return;
			}
			
			// Looks up the same suffixed ID that was registered during initialization.
			Product product = storeController.products.WithID(getPlatformProductId(storeItemGuid));
			if (product == null || !product.availableToPurchase)
			{
				ClientController.LogToServer(Log.LogLevel.WARNING, "UnityIapPaymentHandler {0} sku {1} is not available for purchase. The platform store may be misconfigured. We're losing money here!", purchasingModule.appStore, storeItemGuid);
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}
           
			XDebug.Log("UnityIapPaymentHandler.PurchaseStoreItem: {0}", storeItemGuid);
			
			// The timeout is already stopped here, so the store UI can stay open for any length of
			// time; the result comes back through ProcessPurchase or OnPurchaseFailed.
			storeController.InitiatePurchase(product);
		}

		private string getPlatformProductId(GUID productId)
		{
			string platformProductId = productId.ToString();
			// With suffix "dev" the ID becomes the GUID string followed by ".dev"; an empty or
			// null suffix leaves the bare GUID string.
			if (!string.IsNullOrEmpty(PaymentConfig.ProductIdSuffix))
			{
				platformProductId += "." + PaymentConfig.ProductIdSuffix;
			}
			
			return platformProductId;
		}

		public override void AbortPurchase(string reason)
		{
			// Has no effect and logs nothing once the purchase has ended, so timeouts that fire
			// late do no harm.
			if (IsPurchaseInProgress())
			{
				ClientController.LogToServer(Log.LogLevel.WARNING, "UnityIapPaymentHandler.AbortPurchase ({0}): {1}", GetPaymentProvider(), reason);
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
			}
		}
		
		private void endPurchase(PurchaseResult result)
		{
			// Guards against a second callback when several paths (timeout, store failure, server
			// reply) end the same purchase.
			if (!IsPurchaseInProgress())
			{
				return;
			}

			if (resultHandler != null)
			{
				resultHandler(result);
				resultHandler = null;
			}

			storeItemGuid = GUID.Invalid;
			
			MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
		}

		// Invoked when a purchase has been successfully made.
		public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEventArgs)
		{
			Product product = purchaseEventArgs.purchasedProduct;

			XDebug.Log("UnityIapPaymentHandler.ProcessPurchase: {0}", product.transactionID);

			// A transaction the store reports again returns Pending without a second send to the
			// server.
			if (pendingPurchaseProducts.ContainsKey(product.transactionID))
			{
				// Duplicate notification, already being processed. Keep it pending.
				return PurchaseProcessingResult.Pending;
			}

			// Ask the store to confirm the purchase after our server has verified the transaction,
			// and then notify our client.
			pendingPurchaseProducts[product.transactionID] = product;

			// When logged out, the product waits in the dictionary until onConnectionStateChanged
			// sends it.
			if (ClientController.Instance.IsLoggedIn)
			{
				processPurchaseOnServer(product);
			}

			// Pending stops Unity IAP from finishing the transaction until ConfirmPendingPurchase
			// is called after the server's verdict.
			return PurchaseProcessingResult.Pending;	// Keep product in pending purchase state.
		}

		// Invoked on purchase failure.
		public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
		{
			// A user cancellation keeps this Canceled result and is not logged as a failure.
			PurchaseResult purchaseResult = PurchaseResult.Canceled;
			
			// Intentionally do not report "user cancels" as a purchase failure.
			// https://docs.unity3d.com/Manual/UnityIAPHandlingPurchases.html "user cancels" is an expected outcome
			// of asking a user to make a purchase, and should be handled accordingly.
			if (failureReason != PurchaseFailureReason.UserCancelled)
			{
				ClientController.LogToServer(Log.LogLevel.WARNING, "UnityIapPaymentHandler.OnPurchaseFailed ({0}): {1} {2}", GetPaymentProvider(), product, failureReason);
				// Any other reason is logged and ends the purchase with a localized message naming
				// the failure reason.
				purchaseResult = PurchaseResult.Failed(Localization.GetFormatted("PaymentExternalError", failureReason.ToString()), true);
			}
			
			endPurchase(purchaseResult);
		}

		private void processPurchaseOnServer(Product product)
		{
			string productId = product.definition.id;
			if (!string.IsNullOrEmpty(PaymentConfig.ProductIdSuffix))
			{
				int suffixLength = PaymentConfig.ProductIdSuffix.Length + 1;
				// Removes the dot and the suffix: with suffix "dev", 3 + 1 = 4 characters come off
				// the end, leaving the GUID string.
				productId = productId.Substring(0, productId.Length - suffixLength);
			}
			
			// An ID that cannot be parsed is logged and not sent, and its product stays in the
			// pending dictionary.
			if (!GUID.TryParse(productId, out GUID sku))
			{
				ClientController.LogToServer(Log.LogLevel.WARNING, "UnityIapPaymentHandler.processPurchaseOnServer ({0}): cannot parse sku {1} for product {2}", GetPaymentProvider(), productId, product);
				return;
			}
			
			UnityIapProcessPurchase_ClFe message = new UnityIapProcessPurchase_ClFe(GetPaymentProvider(), product.transactionID, sku, product.metadata.isoCurrencyCode, product.metadata.localizedPrice, product.receipt);
			ClientController.Instance.Send(message);

			Action timeoutAction = () => AbortPurchase("server process purchase timeout");
			// Uses the longer timeout because the server verifies the receipt; AbortPurchase only
			// acts while a purchase is in progress.
			timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentLongTimeout, timeoutAction);
		}

		private void handleProcessPurchaseResponse(NetMessage untypedResponse)
		{
			UnityIapProcessPurchaseResponse_FeCl response = untypedResponse as UnityIapProcessPurchaseResponse_FeCl;
			// A message of any other type ends the current purchase with a generic error.
			if (!XDebug.Verify(response != null))
			{
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
				return;
			}

			// Confirms on success or on a final failure; a retryable error leaves the product
			// pending in the store and in the dictionary for the next login.
			if (string.IsNullOrEmpty(response.Error) || !response.Retry)
			{
				// Success or failure. If retry is required, we just leave the transaction pending in the store
				// until we can try again later.
				Product product;
				if (pendingPurchaseProducts.TryGetValue(response.TransactionId, out product))
				{
					XDebug.Log("UnityIapPaymentHandler.ConfirmPendingPurchase: {0}", response.TransactionId);
					storeController.ConfirmPendingPurchase(product);
					// Removing the entry lets a later ProcessPurchase for this transaction be sent
					// again.
					pendingPurchaseProducts.Remove(response.TransactionId);
				}
			}

			// Success does not end the purchase here; the fulfillment message does, because it
			// carries the rewards.
			if (!string.IsNullOrEmpty(response.Error))
			{
				endPurchase(PurchaseResult.Failed(response.Error, true));
			}
		}

		private void handleExternalTxnFulfilled(NetMessage untypedMessage)
		{
			ExternalTxnFulfilledMessage_FeCl msg = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
			// Only a non-refund fulfillment for the item currently being bought ends the purchase.
			if (XDebug.Verify(msg != null) && msg.Sku == storeItemGuid && !msg.IsRefund)
			{
				XDebug.Log("UnityIapPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);
				
				PurchaseResult purchaseResult = new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, msg.Rewards, null, false);
				endPurchase(purchaseResult);
			}
		}
	}
}
