/*
 * Drives a manual test-payment form. PurchaseStoreItem fills in the SKU text and shows the form. A
 * button press sends BuyStoreItemWithTestPayment with delays and error or refund flags read from
 * the inputs. The form state is also the in-progress flag and controls which buttons can be
 * pressed. A non-success server response ends the purchase at once. Success comes only from a
 * matching FulfillExternalTxn message. A long timeout aborts the purchase otherwise.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class TestPaymentHandler : BasePaymentHandler
  {
    private enum PurchaseRequestT
    {
      PaySuccess,
      PayError,
      PayRefund
    }

    /// <summary>
    /// In this state machine, Hidden means idle, Ready means the form is shown and accepts input,
    /// and Waiting means a request was sent.
    /// </summary>
    private enum FormStateT
    {
      Hidden,
      Ready,
      Waiting
    }

    public Canvas PaymentCanvas;
    public Text SkuText;
    public Text ResultText;
    public Button PaySuccessButton;
    public Button PayErrorButton;
    public Button PayRefundButton;
    public Button CancelButton;

    public InputField PayDelayInputField;
    public InputField RefundDelayInputField;

    private GUID storeItemGuid;
    private Action<PurchaseResult> resultHandler;
    private Coroutine timeoutCoroutine;
    private ulong purchaseToken;
    private FormStateT formState;

    public override PaymentProvider GetPaymentProvider()
    {
      return PaymentProvider.Test;
    }

    public void Awake()
    {
      // Starting in Hidden hides the canvas and makes IsPurchaseInProgress false before any
      // purchase starts.
      updateFormState(FormStateT.Hidden);
    }

    public override IEnumerable<string> GetPaymentEnabledErrors()
    {
      yield break;
    }

    public override bool IsPurchaseInProgress()
    {
      return formState != FormStateT.Hidden;
    }

    public override void PurchaseStoreItem(GUID storeItemGuid, Action<PurchaseResult> resultHandler)
    {
      var storeSku = MTSingleton<StoreSkuDatabase>.Instance.Get(storeItemGuid);
      // For an unknown SKU the method returns without calling resultHandler and without showing
      // the form.
      if (!XDebug.Verify(storeSku != null))
      {
        return;
      }
      this.storeItemGuid = storeItemGuid;
      this.resultHandler = resultHandler;
      // The price is formatted as currency in the current culture; for example, price 4.99 under
      // en-US gives "Description - $4.99".
      SkuText.text = string.Format("{0} - {1:C}", Localization.Get(storeSku.Description), storeSku.PriceUsd);
      updateFormState(FormStateT.Ready);
    }

    public override void AbortPurchase(string reason)
    {
      if (IsPurchaseInProgress())
      {
        ClientController.LogToServer(LogLevel.Error, "TestPaymentHandler.AbortPurchase: {0}", reason);
        endPurchase(PurchaseResult.Failed(PaymentHandler.GenericError, isLocalized: false));
      }
    }

    /// <summary>
    /// There is no in-progress guard, so each call hides the form, removes the handlers and invokes
    /// resultHandler.
    /// </summary>
    private void endPurchase(PurchaseResult result)
    {
      updateFormState(FormStateT.Hidden);
      MonoBehaviourUtil.SafeStopCoroutine(this, ref timeoutCoroutine);
      GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);
      GlobalSingleton<ClientController>.Instance.UnregisterMessageHandler(purchaseToken);
      purchaseToken = 0;
      // The callback runs last, after cleanup, so the handler sees an idle form.
      resultHandler(result);
    }

    public void OnPressPaySuccess()
    {
      updateFormState(FormStateT.Waiting);
      sendPurchaseRequest(PurchaseRequestT.PaySuccess);
    }

    public void OnPressPayError()
    {
      updateFormState(FormStateT.Waiting);
      sendPurchaseRequest(PurchaseRequestT.PayError);
    }

    public void OnPressPayRefund()
    {
      updateFormState(FormStateT.Waiting);
      sendPurchaseRequest(PurchaseRequestT.PayRefund);
    }

    public void OnPressCancel()
    {
      // Cancel is interactable only in Ready, before any request or handler has been registered,
      // so no further cleanup is needed.
      updateFormState(FormStateT.Hidden);
      resultHandler(PurchaseResult.Canceled);
    }

    private void updateFormState(FormStateT formState)
    {
      PaymentCanvas.gameObject.SetActive(formState != FormStateT.Hidden);
      ResultText.text = formState == FormStateT.Waiting ? "Payment in progress..." : "";
      // Only Ready enables the buttons, so after a press all four stay disabled until the form is
      // hidden again.
      var buttonEnable = formState == FormStateT.Ready;
      PaySuccessButton.interactable = buttonEnable;
      PayErrorButton.interactable = buttonEnable;
      PayRefundButton.interactable = buttonEnable;
      CancelButton.interactable = buttonEnable;
      this.formState = formState;
    }

    private void sendPurchaseRequest(PurchaseRequestT purchaseRequest)
    {
      var purchaseDelay = 0.0f;
      // An empty or unparsable field leaves the delay at 0.
      float.TryParse(PayDelayInputField.text, out purchaseDelay);

      var simulateError = purchaseRequest == PurchaseRequestT.PayError;
      var simulateRefund = purchaseRequest == PurchaseRequestT.PayRefund;
      var refundDelay = 0.0f;
      float.TryParse(RefundDelayInputField.text, out refundDelay);

      purchaseToken = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, handlePurchaseResponse);
      GlobalSingleton<ClientController>.Instance.Send(new BuyStoreItemWithTestPayment_ClFe(purchaseToken, storeItemGuid, purchaseDelay, simulateError, simulateRefund, refundDelay));

      // The fulfillment handler is registered per request and removed in endPurchase.
      GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.FulfillExternalTxn, handleExternalTxnFulfilled);

      Action timeoutLambda = () =>
      {
        AbortPurchase("purchase timeout");
      };
      // The timeout is truncated to whole seconds; for example, 90.9 s becomes 90.
      timeoutCoroutine = MonoBehaviourUtil.DoAfterDelay(this, (int)Globals.PaymentLongTimeout.TotalSeconds, timeoutLambda);
    }

    private void handlePurchaseResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
    {
      var response = untypedResponse as BuyStoreItemPurchaseResponse_FeCl;
      if (XDebug.Verify(response != null))
      {
        // A Succeeded response is ignored here; completion waits for the fulfillment message.
        if (response.Result.Resolution != PurchaseResult.ResolutionT.Succeeded)
        {
          endPurchase(response.Result);
        }
      }
      else
      {
        // A response of the wrong type ends the purchase with the generic error text, already
        // localized.
        endPurchase(PurchaseResult.Failed(Localization.Get("PaymentGenericError"), isLocalized: true));
      }
    }

    private void handleExternalTxnFulfilled(NetMessage untypedMessage)
    {
      var message = untypedMessage as ExternalTxnFulfilledMessage_FeCl;
      // Matching uses the SKU only, and refund notifications are ignored.
      if (XDebug.Verify(message != null) && message.Sku == storeItemGuid && !message.IsRefund)
      {
        XDebug.Log("TestPaymentHandler.handleExternalTxnFulfilled: {0}", storeItemGuid);
        var result = new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, message.Rewards);
        endPurchase(result);
      }
    }
  }
}
