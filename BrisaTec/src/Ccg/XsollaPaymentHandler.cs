using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using BrisaTec.Util;
using XDebug = BrisaTec.Util.XDebug;
using ParamGuard = BrisaTec.Util.ParamGuard;
using Log = BrisaTec.Util;

namespace BrisaTec.Ccg
{
	internal class XsollaPurchaseResult
	{
		public XsollaPurchaseResultT State;
	}

	/// <summary>
	/// Buys store items through the Xsolla web payment page: the server issues a payment token, the
	/// page opens in the browser, and the result comes from the form-closed callback, an app focus
	/// return, or the server's fulfillment message.
	/// </summary>
	public class XsollaPaymentHandler : BasePaymentHandler
	{
		private const string paymentUrl = "https://secure.xsolla.com/paystation2";
		private const string sandboxPaymentUrl = "https://sandbox-secure.xsolla.com/paystation2";
		
		// Callback handler that will be invoked when the item has finished attempting a purchase.
		private Action<PurchaseResult> resultHandler;
	
		// Rhino token used in the token ask request to the server - needed to know whether a BuyStoreItemWithXsolla_FeCl response
		// is our current one as opposed to a previous attempt. Will be non-zero while we are requesting a token and zero
		// at other times (when there is no pending a token request).
		private ulong rhinoToken;
	
		// GUID of the store item we are purchasing. If GUID.Invalid, an item is not in the process of purchasing.
		private GUID storeItemGuid;
	
		// Coroutine handle for a token request wait. If this finishes, the token request has timed out.
		private Coroutine tokenRequestCoroutine;
		
		// State tracking for Xsolla flow to determine how we handle "purchase completed" feedback initiated from various sources.
		// Once true, the purchase completed and the item was delivered.
		private bool hasTxnBeenFulfilled;
		
		// Set to true when the purchase window is open.
		private bool isPaymentFormOpen;

		private bool usingExternalBrowser;

		// if xsolla says in progress after a purchase it can be a complete lie
		// set this on a delay after showing that they were in the process of completing a purchase
		// in case xsolla sent the messages out of order
		private Coroutine purchaseErrorCoroutine;

		public override PaymentProvider GetPaymentProvider()
		{
			return PaymentProvider.Xsolla;
		}

		public void Start()
		{
			ClientController.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
		}

		public void OnDestroy()
		{
			// During game shutdown, ClientController may already be destroyed while our Destroy() method is running,
			// so never crash when trying to dereference static ClientController.Instance.
			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
			}
		}

		public override IEnumerable<string> GetPaymentEnabledErrors()
		{
			// There is no error reason to prevent payment from being enabled. Always return 0 errors.
			yield break;
		}

		public override bool IsPurchaseInProgress()
		{
			return storeItemGuid != GUID.Invalid;
		}

		public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
		{
			// Unlike the IAP handler, nothing here checks for a purchase already running, so a new
			// call overwrites the current item and callback.
			this.storeItemGuid = storeItemGuid;
			this.resultHandler = resultHandler;
			
			// Get a suitable rhinoToken from the server.
			rhinoToken = ClientController.Instance.RegisterMessageHandler(this, handleRequestTokenServerResponse);
			ClientController.Instance.Send(new BuyStoreItemWithXsolla_ClFe(rhinoToken, storeItemGuid));

			Action timeoutAction = () => AbortPurchase("xsolla token request timeout");
			tokenRequestCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, timeoutAction);
		}

		public override void AbortPurchase(string reason)
		{
			if (IsPurchaseInProgress())
			{
				ClientController.LogToServer(Log.LogLevel.WARNING, "XsollaPaymentHandler.AbortPurchase: {0}", reason);
				endPurchase(PurchaseResult.Failed("PaymentGenericError", false));
			}
		}

		// This will get called when the app goes to background/foreground.
		public void OnApplicationFocus(bool hasFocus)
		{
			// When the page opened in an external browser, there is no form-closed callback, so
			// coming back to the app counts as the end: a success if the goods were already
			// delivered, otherwise a cancel.
			if (hasFocus && IsPurchaseInProgress() && usingExternalBrowser)
			{
				isPaymentFormOpen = false;
				endPurchase(hasTxnBeenFulfilled ? PurchaseResult.Succeeded : PurchaseResult.Canceled);
			}
		}
		
		// Invoked by JavaScript interop when purchaseForm is closed.
		public void OnPaymentFormClosed(string jsonDataStr)
		{
			XDebug.Log("OnPaymentFormClosed: {0}", jsonDataStr);

			isPaymentFormOpen = false;

			string errStr;
			XsollaPurchaseResult result;
			if (Json.Parse(jsonDataStr, out result, out errStr, Json.OptionFlags.None))
			{
				// Delivery confirmed by the server counts for more than whatever state the form
				// reports.
				if (hasTxnBeenFulfilled)
				{
					endPurchase(PurchaseResult.Succeeded);
					return;
				}

				switch (result.State)
				{
					case XsollaPurchaseResultT.Cancelled:
						endPurchase(PurchaseResult.Canceled);
						break;

					case XsollaPurchaseResultT.Failed:
						endPurchase(PurchaseResult.Failed(null, false));	// null == generic error
						break;

					case XsollaPurchaseResultT.Succeeded:
						endPurchase(PurchaseResult.Succeeded);
						break;

					case XsollaPurchaseResultT.InProgress:
						// This state can mean that the payment form timed out or it could mean that a failure notice was sent
						// before the in progress message was received. We don't know what exactly occurred so assume that the user
						// just cancelled out of the payment form to be safe.
						purchaseErrorCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, () => endPurchase(PurchaseResult.Canceled));
						break;
					
					default:
						XDebug.LogWarning("Unhandled purchase state: {0}", result.State);
						endPurchase(PurchaseResult.Failed(null, false));
						break;
				}
			}
		}

		private void endPurchase(PurchaseResult result)
		{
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
			
			// This is reset so the next purchase does not take a stale delivery as its own
			// success.
			hasTxnBeenFulfilled = false;

			// Unregistering the handler stops a late token reply from starting a payment form for
			// a purchase that has ended.
			ClientController.Instance.UnregisterMessageHandler(rhinoToken);
			rhinoToken = 0;
			
			MonoBehaviourUtil.SafeStopCoroutine(this, ref tokenRequestCoroutine);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref purchaseErrorCoroutine);
		}

		private void handleRequestTokenServerResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
			if (!IsPurchaseInProgress() || untypedResponse.Token != rhinoToken)
			{
				return;
			}

			rhinoToken = 0;
			MonoBehaviourUtil.SafeStopCoroutine(this, ref tokenRequestCoroutine);
			
			BuyStoreItemWithXsollaResponse_FeCl response = untypedResponse as BuyStoreItemWithXsollaResponse_FeCl;
			if (response == null || string.IsNullOrEmpty(response.XsollaToken))
			{
				string error = response != null && !string.IsNullOrEmpty(response.Error) ? response.Error : Localization.Get("PaymentGenericError");
				endPurchase(PurchaseResult.Failed(error, true));
				return;
			}

			showPaymentForm(response.XsollaToken, response.SandboxMode);
		}

		// Opens the payment form in the browser with an authentication token from the server.
		private void showPaymentForm(string xsollaToken, bool sandboxMode)
		{
			ClientController.LogToServer(Log.LogLevel.INFO, "Xsolla show payment form. Sandbox Mode: {0}", sandboxMode);
			
			StringBuilder urlBuilder = new StringBuilder();
			HttpUtil.AppendUrlKeyValue(urlBuilder, "access_token", xsollaToken);
			
			string fullPaymentUrl = sandboxMode ? sandboxPaymentUrl : paymentUrl;
			
			// The constant URLs have no "?" so the token is added as the first query parameter;
			// the other cases keep an existing query intact.
			if (fullPaymentUrl.Contains("?"))
			{
				if (fullPaymentUrl.EndsWith("?"))
				{
					fullPaymentUrl = fullPaymentUrl + urlBuilder.ToString();
				}
				else
				{
					fullPaymentUrl = fullPaymentUrl + "&" + urlBuilder.ToString();
				}
			}
			else
			{
				fullPaymentUrl = fullPaymentUrl + "?" + urlBuilder.ToString();
			}
			
			ClientController.Instance.OpenUrl(fullPaymentUrl);
			usingExternalBrowser = true;

			// This is set when the form opens, and delivery is counted from this point on.
			hasTxnBeenFulfilled = false;
			isPaymentFormOpen = true;
		}

		private void handleExternalTxnFulfilled(NetMessage untypedMessage)
		{
			ExternalTxnFulfilledMessage_FeCl msg = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
			if (!XDebug.Verify(msg != null) || msg.Sku != storeItemGuid || msg.IsRefund)
			{
				return;
			}

			hasTxnBeenFulfilled = true;
			
			XDebug.Log("XsollaPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);
			// While the form is open, delivery is only recorded, and the form-closed or focus
			// handling finishes the purchase. If the form is already closed, the purchase ends
			// here and passes on the rewards.
			if (!isPaymentFormOpen)
			{
				// Already sent initial response when form closed, send new pack to update the player's collection.
				PurchaseResult purchaseResult = new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, msg.Rewards, null, false);
				endPurchase(purchaseResult);
			}
		}
	}
}
