/*
 * Puts one provider-specific purchase handler behind the BasePaymentHandler interface and checks
 * whether payments are allowed before using it. It listens to ClientController connection changes.
 * On each move to LoggedIn it requests the payment config. When a config for its provider arrives,
 * it records availability and, if it has no delegate yet, instantiates the provider prefab as a
 * child and gives it the config. A purchase is rejected on the first enablement error. Otherwise
 * it disables the TopBar and wraps the caller's callback so each outcome is reported as a metrics
 * event and the TopBar is re-enabled. The purchase then runs on the delegate one frame later.
 */
using System.Collections.Generic;

using UnityEngine;

using BrisaTec.Util;

using static BrisaTec.Ccg.ClientController;

namespace BrisaTec.Ccg
{
  public class PaymentHandler : BasePaymentHandler
  {
    /// <summary>
    /// These are error keys passed to PurchaseResult.Failed with isLocalized false; the provider
    /// handlers also use GenericError.
    /// </summary>
    public const string GenericError     = "PaymentGenericError";
    public const string ExternalError    = "PaymentExternalError";
    public const string DisabledError    = "PaymentDisabledError";

    public SteamPaymentHandler SteamPaymentHandlerPrefab;
    /// <summary>
    /// This is the provider-specific delegate, created at most once in HandlePaymentConfigMessage;
    /// it is null until a matching config arrives while logged in.
    /// </summary>
    private BasePaymentHandler RealPaymentHandler;

    /// <summary>
    /// This is written only by UpdatePaymentConfig (false for provider None) and by config
    /// messages, so it stays false until the first config arrives, and GetPaymentEnabledErrors
    /// reports DisabledError until then.
    /// </summary>
    public bool IsPaymentProviderAvailable { get; private set; }

    /// <summary>
    /// This is fixed to Steam; the value selects the config request, the prefab, the message filter
    /// and the provider named in metrics events.
    /// </summary>
    public override PaymentProvider GetPaymentProvider()
    {
      return PaymentProvider.Steam;
    }

    private BasePaymentHandler getPaymentHandlerPrefab(PaymentProvider paymentProvider)
    {
      // Any provider other than Steam yields null, which HandlePaymentConfigMessage logs as an
      // error and then creates no delegate.
      switch (paymentProvider)
      {
        case PaymentProvider.Steam:
          return SteamPaymentHandlerPrefab;

        default:
          return null;
      }
    }

    public void Start()
    {
      // The subscription is paired with the removal in OnDestroy, so the singleton stops calling
      // into this component once it is destroyed.
      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.ConnectionStateChangedEvent += onConnectionStateChanged;
      }
    }

    public void OnDestroy()
    {
      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.ConnectionStateChangedEvent -= onConnectionStateChanged;
      }
    }

    private void onConnectionStateChanged(ConnectionState newConnectionState, ConnectionState oldConnectionState)
    {
      // The singleton instance is null during teardown, and the calls below would then dereference
      // null.
      if (GlobalSingleton<ClientController>.Instance == null)
      {
        // Destroying
        return;
      }

      // A purchase cannot complete once the client is no longer logged in, so any state change
      // that leaves it logged out with a delegate purchase pending aborts that purchase.
      bool loginStarted = !GlobalSingleton<ClientController>.Instance.IsLoggedIn && IsPurchaseInProgress();
      if (loginStarted)
      {
        AbortPurchase("lost connection to server");
      }

      switch (newConnectionState)
      {
        case ConnectionState.LoggedIn:
          // Every transition into LoggedIn re-requests the config; the reply is processed by
          // HandlePaymentConfigMessage.
          UpdatePaymentConfig();
          break;
      }
    }

    /// <summary>
    /// Errors are yielded lazily in this order: standalone, guest account, provider disabled, then
    /// the delegate's own errors. PurchaseStoreItem stops at the first one, so later checks do not
    /// run after an earlier one fails.
    /// </summary>
    public override IEnumerable<string> GetPaymentEnabledErrors()
    {
      if (GlobalSingleton<ClientController>.Instance.IsStandAlone)
        yield return "ErrorPaymentStandalone";

      if (GlobalSingleton<ClientController>.Instance.PlayerData.IsGuestAccount)
        yield return "ErrorPaymentGuestAccount";

      if (!IsPaymentProviderAvailable)
        yield return DisabledError;

      if (RealPaymentHandler != null)
      {
        foreach (var paymentEnabledError in RealPaymentHandler.GetPaymentEnabledErrors())
        {
          yield return paymentEnabledError;
        }
      }
    }

    public override bool IsPurchaseInProgress()
    {
      // Standalone mode or a missing delegate makes this false without asking the delegate.
      return !GlobalSingleton<ClientController>.Instance.IsStandAlone &&
        RealPaymentHandler != null &&
        RealPaymentHandler.IsPurchaseInProgress();
    }

    public override void PurchaseStoreItem(GUID storeItemGuid, System.Action<PurchaseResult> resultHandler)
    {
      // The loop returns on the first yielded error, so only the highest-priority error reaches
      // the caller.
      foreach (var paymentEnabledError in GetPaymentEnabledErrors())
      {
        resultHandler(PurchaseResult.Failed(paymentEnabledError, isLocalized: false));
        return;
      }

      // These failures are reported before the TopBar is disabled or metrics are sent, so they
      // leave no UI state to restore.
      if (IsPurchaseInProgress() || !GlobalSingleton<ClientController>.Instance.IsLoggedIn || storeItemGuid == GUID.Invalid)
      {
        resultHandler(PurchaseResult.Failed(GenericError, isLocalized: false));
        return;
      }

      // The TopBar stays non-interactable until the wrapped callback below runs.
      SceneSingleton<TopBar>.Instance.SetInteractable(false);

      SendPaymentMetricsEvent(storeItemGuid, PaymentStep.Initiated);

      // The wrapper keeps this order: send the metrics event, call the caller's handler, then
      // re-enable the TopBar.
      var resultHandlerWithMetrics = new System.Action<PurchaseResult>((purchaseResult) =>
      {
        // Canceled maps to UserCancel, Succeeded to ClientSuccess, and anything else to ClientError.
        var paymentStep =
          purchaseResult.Resolution == PurchaseResult.ResolutionT.Canceled ?
            PaymentStep.UserCancel :
          purchaseResult.Resolution == PurchaseResult.ResolutionT.Succeeded ?
            PaymentStep.ClientSuccess :
          PaymentStep.ClientError;
        SendPaymentMetricsEvent(storeItemGuid, paymentStep);
        resultHandler(purchaseResult);
        SceneSingleton<TopBar>.Instance.SetInteractable(true);
      });

      // Done on next frame to ensure TopBar.SetInteractable({false|true}) guaratee calls:
      // Example1: { SetInteractable(false) and then SetInteractable(true) } will correctly SetInteractable(true).
      // Example2: { SetInteractable(false) and then SetInteractable(true) } for a platform that essentially does nothing when starting the purchase
      // process (must wait for a callback) the last call X or the last call Y in the example below will be overriden...
      //      SceneSingleton<TopBar>.Instance.SetInteractable(false); X
      //      SceneSingleton<TopBar>.Instance.SetInteractable(true); Y
      MonoBehaviourUtil.DoNextFrame(this, () =>
      {
        // The delegate receives the wrapped callback, so each path it ends through also sends
        // metrics and re-enables the TopBar.
        RealPaymentHandler.PurchaseStoreItem(storeItemGuid, resultHandlerWithMetrics);
      });
    }

    public override void AbortPurchase(string reason)
    {
      // The abort is forwarded only while the delegate reports a purchase in progress.
      if (IsPurchaseInProgress())
      {
        if (RealPaymentHandler != null)
        {
          RealPaymentHandler.AbortPurchase(reason);
        }
      }
    }

    public void UpdatePaymentConfig()
    {
      var paymentProvider = GetPaymentProvider();
      if (paymentProvider == PaymentProvider.None)
      {
        IsPaymentProviderAvailable = false;
      }
      else if (GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.IsLoggedIn)
      {
        var requestId = 0UL;
        // The request is sent only while logged in; the reply arrives as a PaymentConfig_FeCl.
        GlobalSingleton<ClientController>.Instance.Send(new GetPaymentConfig_ClFe(requestId, paymentProvider));
      }
    }

    /// <summary>
    /// Every path returns true, including ignored messages and a missing prefab.
    /// </summary>
    public bool HandlePaymentConfigMessage(PaymentConfig_FeCl message)
    {
      var paymentProvider = GetPaymentProvider();
      // A config for a provider other than GetPaymentProvider() leaves availability and the stored
      // config unchanged.
      if (message.PaymentProvider != paymentProvider)
      {
        return true; // Unexpected payment provider update, ignore.
      }

      IsPaymentProviderAvailable = message.Available;
      PaymentConfig = message;

      // The delegate is created only when none exists. A later config message updates this
      // object's availability and PaymentConfig but not the delegate's PaymentConfig.
      if (GlobalSingleton<ClientController>.Instance.IsLoggedIn && RealPaymentHandler == null)
      {
        // Re-UpdatePaymentConfig() does not really create a new real handler as the handler is properly destroyed when going offline/getting banned.
        var realPaymentHandlerPrefab = getPaymentHandlerPrefab(paymentProvider);
        if (realPaymentHandlerPrefab == null)
        {
          XDebug.LogError("No payment handler prefab for {0}.", paymentProvider);
          return true;
        }

        XDebug.Log("Creating payment handler {0} ({1})", realPaymentHandlerPrefab.GetType(), paymentProvider);
        // The delegate is parented to this transform, so Unity destroys it together with this
        // object.
        RealPaymentHandler = Instantiate(realPaymentHandlerPrefab, transform);
        RealPaymentHandler.PaymentConfig = message;
      }

      return true;
    }

    protected void SendPaymentMetricsEvent(GUID sku, PaymentStep paymentStep)
    {
      // In standalone mode no metrics event is sent.
      if (!GlobalSingleton<ClientController>.Instance.IsStandAlone)
      {
        var accountGuid = GlobalSingleton<ClientController>.Instance.AccountId;
        var message = new PaymentMetricsEvent_ClFe(GetPaymentProvider(), accountGuid, sku, paymentStep);
        GlobalSingleton<ClientController>.Instance.Send(message);
      }
    }
  }
}
