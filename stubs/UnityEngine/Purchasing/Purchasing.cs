// Stands in for Unity IAP (UnityEngine.Purchasing): no platform store exists here, so initialization fails and
// purchases fail; only a test may open the store (TestStoreAvailable) and mark a product paid (TestPaidProductIds).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum AppStore { NotSpecified, GooglePlay, AppleAppStore, fake }
    public enum ProductType { Consumable, NonConsumable, Subscription }
    public enum PurchaseProcessingResult { Complete, Pending }
    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }
    public enum PurchaseFailureReason { PurchasingUnavailable, UserCancelled, PaymentDeclined, Unknown }

    public interface IExtensionProvider { }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEventArgs);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public class ProductDefinition { public string id; public ProductType type; public ProductDefinition(string id, ProductType type) { this.id = id; this.type = type; } }
    public class ProductMetadata { public string isoCurrencyCode = ""; public decimal localizedPrice; }

    public class Product
    {
        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; } = new ProductMetadata();
        public bool availableToPurchase { get; internal set; }
        public string transactionID { get; internal set; }
        public string receipt { get; internal set; }
        internal Product(ProductDefinition definition) { this.definition = definition; }
        public override string ToString() => definition.id;
    }

    public class ProductCollection
    {
        private readonly List<Product> all;
        internal ProductCollection(List<Product> all) { this.all = all; }
        public Product WithID(string id) => all.FirstOrDefault(p => p.definition.id == id);
    }

    public class PurchaseEventArgs { public Product purchasedProduct { get; } internal PurchaseEventArgs(Product p) { purchasedProduct = p; } }

    public class StandardPurchasingModule
    {
        public AppStore appStore { get; private set; }
        public static StandardPurchasingModule Instance(AppStore store) => new StandardPurchasingModule { appStore = store };
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> Products = new List<ProductDefinition>();
        /// <summary>
        /// The module argument is ignored and the builder starts empty; in Unity IAP the builder
        /// takes its store configuration from the module.
        /// </summary>
        public static ConfigurationBuilder Instance(StandardPurchasingModule module) => new ConfigurationBuilder();
        public ConfigurationBuilder AddProduct(string id, ProductType type) { Products.Add(new ProductDefinition(id, type)); return this; }
    }

    public static class UnityPurchasing
    {
        /// <summary>For tests only: opens the store; otherwise Initialize reports PurchasingUnavailable.</summary>
        public static bool TestStoreAvailable;
        /// <summary>For tests only: product ids whose purchase a test marks as paid; any other purchase is declined.</summary>
        public static readonly HashSet<string> TestPaidProductIds = new HashSet<string>();

        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            if (!TestStoreAvailable) { listener.OnInitializeFailed(InitializationFailureReason.PurchasingUnavailable); return; }
            // The listener is called before Initialize returns, while Unity IAP reports
            // initialization later, asynchronously.
            listener.OnInitialized(new Store(listener, builder.Products.Select(d => new Product(d) { availableToPurchase = true }).ToList()), new Extensions());
        }

        private class Extensions : IExtensionProvider { }

        private class Store : IStoreController
        {
            private readonly IStoreListener listener;
            private readonly HashSet<Product> pending = new HashSet<Product>();
            public ProductCollection products { get; }
            public Store(IStoreListener listener, List<Product> all) { this.listener = listener; products = new ProductCollection(all); }

            public void InitiatePurchase(Product product)
            {
                if (!TestPaidProductIds.Contains(product.definition.id)) { listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined); return; }
                product.transactionID = Guid.NewGuid().ToString("N");
                product.receipt = "{\"TransactionID\":\"" + product.transactionID + "\"}";
                // ProcessPurchase runs before InitiatePurchase returns, with no store dialog,
                // while Unity IAP reports the purchase result later.
                if (listener.ProcessPurchase(new PurchaseEventArgs(product)) == PurchaseProcessingResult.Pending) pending.Add(product);
            }

            public void ConfirmPendingPurchase(Product product) { pending.Remove(product); }
        }
    }
}
