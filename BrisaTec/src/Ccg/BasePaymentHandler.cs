using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg {
    public abstract class BasePaymentHandler : MonoBehaviour
    {
        public abstract PaymentProvider GetPaymentProvider();

        public abstract IEnumerable<string> GetPaymentEnabledErrors();

        public abstract bool IsPurchaseInProgress();

        /*
         * Triggers the purchase of the specified store item.
         * Once completed, the results of the process are submitted to the result handler.
         */
        public abstract void PurchaseStoreItem(GUID storeItemGuid, System.Action<PurchaseResult> resultHandler);

        // Aborts the current purchase.
        public abstract void AbortPurchase(string reason);

        /// <summary>
        /// Set from outside; this base class never sets it.
        /// </summary>
        public PaymentConfig_FeCl PaymentConfig { get; set; }
    }
}
