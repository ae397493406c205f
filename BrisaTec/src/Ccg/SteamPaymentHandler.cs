/*
 * Runs a Steam microtransaction in stages keyed by a per-stage response token. PurchaseStoreItem
 * stores the item and callback, sends BuyStoreItemWithSteam and starts a short timeout. The server
 * reply supplies the OrderId. Any Steam overlay event stops the timeout. A matching Steam
 * authorization either cancels the purchase or sends SteamFinalizePurchase under a new token with
 * a long timeout. Success is reported only when a FulfillExternalTxn message for the same SKU
 * arrives. endPurchase is the common exit; it reports the result once and resets all purchase
 * state.
 */
using System;
using System.Collections.Generic;

using Steamworks;

using UnityEngine;

using BrisaTec.Util;

using static BrisaTec.Ccg.ClientController;

namespace BrisaTec.Ccg
{
  public class SteamPaymentHandler : BasePaymentHandler
  {
    /// <summary>
    /// The Steamworks callback objects are kept in fields so they stay registered while this
    /// component lives.
    /// </summary>
    private Callback<MicroTxnAuthorizationResponse_t> microTxnAuthCallback;
    private Callback<GameOverlayActivated_t> gameOverlayCallback;

    private Action<PurchaseResult> resultHandler;
    /// <summary>
    /// This field doubles as the in-progress flag: GUID.Invalid means no purchase is running.
    /// </summary>
    private GUID storeItemGuid;
    /// <summary>
    /// The OrderId stays 0 until the server's BuyStoreItemWithSteam reply; onMicroTxnAuthorization
    /// ignores orders that do not equal it.
    /// </summary>
    private UInt64 OrderId;
    private Coroutine timeoutCoroutine;
    /// <summary>
    /// The token identifies the currently registered response handler; it is replaced at the
    /// finalize stage and unregistered in endPurchase.
    /// </summary>
    private UInt64 purchaseToken;

    public override PaymentProvider GetPaymentProvider()
    {
      return PaymentProvider.Steam;
    }

    public void Start()
    {
      // The fulfillment message is not tied to a request token, so its handler stays registered
      // for the component's lifetime.
      GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
      microTxnAuthCallback = Callback<MicroTxnAuthorizationResponse_t>.Create(onMicroTxnAuthorization);
      gameOverlayCallback = Callback<GameOverlayActivated_t>.Create(onGameOverlayActivated);
    }

    public void OnDestroy()
    {
      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
      }
    }

    public override bool IsPurchaseInProgress()
    {
      return storeItemGuid != GUID.Invalid;
    }

    public override IEnumerable<string> GetPaymentEnabledErrors()
    {
      // The else-if chain yields at most one error, checked in the order initialization, logon,
      // overlay.
      if (!SteamManager.Initialized)
      {
        yield return "ErrorPaymentSteamInitializing";
      }
      else if (!SteamUser.BLoggedOn())
      {
        yield return "ErrorPaymentSteamNotLoggedIn";
      }
      else if (!SteamUtils.IsOverlayEnabled())
      {
        yield return "ErrorPaymentSteamOverlayDisabled";
      }
    }

    public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
    {
      if (IsPurchaseInProgress() || !GlobalSingleton<ClientController>.Instance.IsLoggedIn || storeItemGuid == GUID.Invalid)
      {
        resultHandler(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
        return;
      }
      // Steam-state failures here are logged but reported to the caller only as GenericError.
      if (!SteamManager.Initialized)
      {
        XDebug.LogError("SteamManager is not initialized");
        resultHandler(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
        return;
      }
      if (!SteamUser.BLoggedOn())
      {
        XDebug.LogError("Steam user is not logged on");
        resultHandler(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
        return;
      }

      // Make our request for MicroTxn purchase
      this.storeItemGuid = storeItemGuid;
      this.resultHandler = resultHandler;
      var steamAccountId = SteamUser.GetSteamID().m_SteamID;
      var gameLanguage = SteamApps.GetCurrentGameLanguage();
      purchaseToken = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, handleBuyStoreItemWithSteamResponse);
      var request = new BuyStoreItemWithSteam_ClFe(purchaseToken, storeItemGuid, steamAccountId, gameLanguage);
      GlobalSingleton<ClientController>.Instance.Send(request);

      Action timeoutLambda = () =>
      {
        AbortPurchase("initiate purchase timeout");
      };
      // If nothing stops or replaces this coroutine first, the purchase is aborted after
      // Globals.PaymentTimeout.
      timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentTimeout, timeoutLambda);
    }

    public override void AbortPurchase(string reason)
    {
      if (IsPurchaseInProgress())
      {
        // The abort is logged to the server and always reported to the caller as GenericError.
        ClientController.LogToServer(LogLevel.Error, "SteamPaymentHandler.AbortPurchase: {0}", reason);
        endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
      }
    }

    private void endPurchase(PurchaseResult result)
    {
      // This guard makes endPurchase safe to call twice: after a reset, late responses, timeouts
      // or aborts do nothing, so the callback is never invoked twice.
      if (IsPurchaseInProgress() == false)
      {
        return;
      }

      if (resultHandler != null)
      {
        resultHandler(result);
        resultHandler = null;
      }
      storeItemGuid = GUID.Invalid;
      OrderId = 0;

      // Unregistering the current token stops a pending server reply for this purchase from being
      // dispatched here.
      GlobalSingleton<ClientController>.Instance.UnregisterMessageHandler(purchaseToken);
      purchaseToken = 0;
      MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
    }

    private void handleBuyStoreItemWithSteamResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
    {
      // The purchase may already have ended through a timeout or an abort.
      if (!IsPurchaseInProgress())
      {
        // Payment timed out
        return;
      }

      var response = untypedResponse as BuyStoreItemWithSteamResponse_FeCl;
      if (XDebug.Verify(response != null) == false)
      {
        endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
        return;
      }

      if (!string.IsNullOrEmpty(response.Error))
      {
        // Server-supplied errors are passed through as already localized.
        endPurchase(PurchaseResult.Failed(response.Error, isLocalized: true));
        return;
      }
      // A successful reply does not end the purchase; it records the order and waits for Steam's
      // authorization callback.
      OrderId = response.OrderId;
    }

    private void onGameOverlayActivated(GameOverlayActivated_t gameOverlayActivated)
    {
      // Steam purchase view should not timeout
      if (IsPurchaseInProgress())
      {
        // Any overlay event during a purchase stops the timeout, so no timeout runs until
        // authorization starts the long one.
        MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
      }
    }

    private void onMicroTxnAuthorization(MicroTxnAuthorizationResponse_t response)
    {
      // Authorizations for other orders are ignored; for example, order 5 arriving while OrderId
      // is 7 changes nothing.
      if (!IsPurchaseInProgress() || response.m_ulOrderID != OrderId)
      {
        return;
      }

      // When the authorization is refused, the result is reported as Canceled, which
      // PaymentHandler records as UserCancel.
      if (response.m_bAuthorized == 0)
      {
        ClientController.LogToServer(LogLevel.Warning, "SteamPaymentHandler payment not authorized.");
        endPurchase(PurchaseResult.Canceled);
        return;
      }

      // Move to next handler
      GlobalSingleton<ClientController>.Instance.UnregisterMessageHandler(purchaseToken);
      // The token for the first stage is swapped for one bound to the finalize response.
      purchaseToken = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, handleSteamFinalizePurchaseResponse);
      var request = new SteamFinalizePurchase_ClFe(purchaseToken, response.m_ulOrderID);
      GlobalSingleton<ClientController>.Instance.Send(request);

      // Extend timeout due to variance of servers responses on different environments
      MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
      // The short or already-stopped timeout is replaced by Globals.PaymentLongTimeout for the
      // finalize stage.
      timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, Globals.PaymentLongTimeout, timeoutFinalizeTxn);
    }

    private void timeoutFinalizeTxn()
    {
      if (IsPurchaseInProgress())
      {
        ClientController.LogToServer(LogLevel.Error, "Steam purchase timedout during FinalizeTxn phase. {0}", OrderId);
        endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
      }
    }

    private void handleSteamFinalizePurchaseResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
    {
      if (!IsPurchaseInProgress())
      {
        // Payment timed out
        return;
      }

      var response = untypedResponse as SteamFinalizePurchaseResponse_FeCl;
      if (XDebug.Verify(response != null) == false)
      {
        endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
        return;
      }

      // A finalize response without an error leaves the purchase open; completion still waits for
      // the fulfillment message.
      if (!string.IsNullOrEmpty(response.Error))
      {
        endPurchase(PurchaseResult.Failed(response.Error, isLocalized: true));
        return;
      }
    }

    private void handleExternalTxnFulfilled(NetMessage untypedMessage)
    {
      var message = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
      // Matching uses the SKU only. Refunds are ignored, and while idle storeItemGuid is
      // GUID.Invalid, so a fulfillment for a real SKU does not match.
      if (XDebug.Verify(message != null) && message.Sku == storeItemGuid && !message.IsRefund)
      {
        XDebug.Log("SteamPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);
        var result = new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, message.Rewards);
        endPurchase(result);
      }
    }
  }
}
