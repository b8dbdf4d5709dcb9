// Stand-in for Google Play Billing (Android.BillingClient.Api binding): it connects at once and
// always answers unpaid: no products, no purchases, a purchase flow ends with ItemUnavailable.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Newtonsoft.Json.Linq;

namespace Android.BillingClient.Api
{
    public enum BillingResponseCode
    {
        ServiceTimeout = -3, FeatureNotSupported = -2, ServiceDisconnected = -1, Ok = 0, UserCancelled = 1,
        ServiceUnavailable = 2, BillingUnavailable = 3, ItemUnavailable = 4, DeveloperError = 5, Error = 6,
        ItemAlreadyOwned = 7, ItemNotOwned = 8, NetworkError = 12
    }

    public enum PurchaseState { UnspecifiedState = 0, Purchased = 1, Pending = 2 }

    public partial class BillingResult : Java.Lang.Object
    {
        public BillingResponseCode ResponseCode { get; private set; }
        public string DebugMessage { get; private set; } = "";

        public static Builder NewBuilder() => new();

        public partial class Builder : Java.Lang.Object
        {
            private readonly BillingResult result = new();
            public Builder SetResponseCode(BillingResponseCode code) { result.ResponseCode = code; return this; }
            public Builder SetDebugMessage(string message) { result.DebugMessage = message; return this; }
            public BillingResult Build() => result;
        }
    }

    public partial class Purchase : Java.Lang.Object
    {
        private readonly JObject json;

        public Purchase(string jsonPurchaseInfo, string signature)
        {
            OriginalJson = jsonPurchaseInfo;
            Signature = signature;
            json = JObject.Parse(jsonPurchaseInfo);
        }

        public string OriginalJson { get; }
        public string Signature { get; }
        public string OrderId => (string)json["orderId"];
        public string PackageName => (string)json["packageName"];
        public string PurchaseToken => (string)json["token"] ?? (string)json["purchaseToken"];
        public long PurchaseTime => (long?)json["purchaseTime"] ?? 0;
        public bool IsAcknowledged => (bool?)json["acknowledged"] ?? true;
        public PurchaseState PurchaseState => (int?)json["purchaseState"] == 4 ? PurchaseState.Pending : PurchaseState.Purchased;

        public IList<string> Products => json["productIds"] is JArray ids
            ? ids.Select(i => (string)i).ToList()
            : json["productId"] != null ? new List<string> { (string)json["productId"] } : new List<string>();
    }

    public partial class ProductDetails : Java.Lang.Object
    {
        public string ProductId { get; internal set; }
        public string ProductType { get; internal set; }
    }

    public partial class QueryProductDetailsResult : Java.Lang.Object
    {
        public BillingResult Result { get; internal set; }
        public IList<ProductDetails> ProductDetails { get; internal set; }
    }

    public partial class QueryPurchaseHistoryResult : Java.Lang.Object
    {
        public BillingResult Result { get; internal set; }
    }

    public partial class QueryProductDetailsParams : Java.Lang.Object
    {
        internal IList<Product> Products;
        public static Builder NewBuilder() => new();

        public partial class Builder : Java.Lang.Object
        {
            private readonly QueryProductDetailsParams value = new();
            public Builder SetProductList(IList<Product> productList) { value.Products = productList; return this; }
            public QueryProductDetailsParams Build() => value;
        }

        public partial class Product : Java.Lang.Object
        {
            internal string ProductId, ProductType;
            public static Builder NewBuilder() => new();

            public partial class Builder : Java.Lang.Object
            {
                private readonly Product value = new();
                public Builder SetProductId(string productId) { value.ProductId = productId; return this; }
                public Builder SetProductType(string productType) { value.ProductType = productType; return this; }
                public Product Build() => value;
            }
        }
    }

    public partial class BillingFlowParams : Java.Lang.Object
    {
        internal IList<ProductDetailsParams> Products;
        public static Builder NewBuilder() => new();

        public partial class Builder : Java.Lang.Object
        {
            private readonly BillingFlowParams value = new();
            public Builder SetProductDetailsParamsList(IList<ProductDetailsParams> list) { value.Products = list; return this; }
            public BillingFlowParams Build() => value;
        }

        public partial class ProductDetailsParams : Java.Lang.Object
        {
            internal ProductDetails Details;
            public static Builder NewBuilder() => new();

            public partial class Builder : Java.Lang.Object
            {
                private readonly ProductDetailsParams value = new();
                public Builder SetProductDetails(ProductDetails productDetails) { value.Details = productDetails; return this; }
                public ProductDetailsParams Build() => value;
            }
        }
    }

    public partial class QueryPurchasesParams : Java.Lang.Object
    {
        internal string ProductType;
        public static Builder NewBuilder() => new();

        public partial class Builder : Java.Lang.Object
        {
            private readonly QueryPurchasesParams value = new();
            public Builder SetProductType(string productType) { value.ProductType = productType; return this; }
            public QueryPurchasesParams Build() => value;
        }
    }

    public partial class AcknowledgePurchaseParams : Java.Lang.Object
    {
        internal string PurchaseToken;
        public static Builder NewBuilder() => new();

        public partial class Builder : Java.Lang.Object
        {
            private readonly AcknowledgePurchaseParams value = new();
            public Builder SetPurchaseToken(string purchaseToken) { value.PurchaseToken = purchaseToken; return this; }
            public AcknowledgePurchaseParams Build() => value;
        }
    }

    public partial interface IPurchasesUpdatedListener : Runtime.IJavaObject
    {
        void OnPurchasesUpdated(BillingResult p0, IList<Purchase> p1);
    }

    public partial interface IPurchasesResponseListener : Runtime.IJavaObject
    {
        void OnQueryPurchasesResponse(BillingResult p0, IList<Purchase> p1);
    }

    public partial interface IBillingClientStateListener : Runtime.IJavaObject
    {
        void OnBillingSetupFinished(BillingResult p0);
        void OnBillingServiceDisconnected();
    }

    public partial interface IAcknowledgePurchaseResponseListener : Runtime.IJavaObject
    {
        void OnAcknowledgePurchaseResponse(BillingResult p0);
    }

    public abstract partial class BillingClient : Java.Lang.Object
    {
        public static class ProductType
        {
            public const string Inapp = "inapp";
            public const string Subs = "subs";
        }

        public static Builder NewBuilder(Context context) => new();

        public partial class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Both calls do nothing and the listener is dropped, so no purchase update ever
            /// reaches it, whereas Play calls that listener when a purchase flow ends.
            /// </summary>
            public Builder EnablePendingPurchases() => this;
            public Builder SetListener(IPurchasesUpdatedListener purchasesUpdatedListener) => this;
            public BillingClient Build() => new PlayBillingClient();
        }

        public abstract bool IsReady { get; }
        public abstract void StartConnection(IBillingClientStateListener listener);
        public abstract void EndConnection();
        public abstract Task<QueryProductDetailsResult> QueryProductDetailsAsync(QueryProductDetailsParams @params);
        public abstract BillingResult LaunchBillingFlow(Activity activity, BillingFlowParams @params);
        public abstract void QueryPurchases(QueryPurchasesParams @params, IPurchasesResponseListener listener);
        public abstract Task<QueryPurchaseHistoryResult> QueryPurchaseHistoryAsync(string productType);
        public abstract void AcknowledgePurchase(AcknowledgePurchaseParams @params, IAcknowledgePurchaseResponseListener listener);
    }

    // The client the builder returns. Like Play's, it answers its listeners on the main thread.
    internal sealed class PlayBillingClient : BillingClient
    {
        private readonly Handler main = new(Looper.MainLooper);
        private bool ready;

        private static BillingResult Result(BillingResponseCode code, string message = "") =>
            BillingResult.NewBuilder().SetResponseCode(code).SetDebugMessage(message).Build();

        private BillingResult Connected(string message = "") =>
            ready ? Result(BillingResponseCode.Ok, message) : Result(BillingResponseCode.ServiceDisconnected, "Not connected");

        public override bool IsReady => ready;

        /// <summary>
        /// Connects at once and always reports Ok, where Play binds to its service asynchronously
        /// and can report a failure or a later disconnection.
        /// </summary>
        public override void StartConnection(IBillingClientStateListener listener)
        {
            ready = true;
            main.Post(() => listener.OnBillingSetupFinished(Result(BillingResponseCode.Ok)));
        }

        public override void EndConnection() => ready = false;

        /// <summary>
        /// Returns no product details for any request, where Play returns details of the listed
        /// products it knows.
        /// </summary>
        public override Task<QueryProductDetailsResult> QueryProductDetailsAsync(QueryProductDetailsParams @params) =>
            Task.FromResult(new QueryProductDetailsResult { Result = Connected(), ProductDetails = new List<ProductDetails>() });

        /// <summary>
        /// Opens no purchase screen and never reaches the purchases listener; when connected it
        /// always answers ItemUnavailable, where Play would show the purchase flow.
        /// </summary>
        public override BillingResult LaunchBillingFlow(Activity activity, BillingFlowParams @params) =>
            ready ? Result(BillingResponseCode.ItemUnavailable, "Item is not available for purchase") : Connected();

        /// <summary>
        /// Always hands the listener an empty list, even where Play would report owned purchases.
        /// </summary>
        public override void QueryPurchases(QueryPurchasesParams @params, IPurchasesResponseListener listener)
        {
            var result = Connected();
            main.Post(() => listener.OnQueryPurchasesResponse(result, new List<Purchase>()));
        }

        public override Task<QueryPurchaseHistoryResult> QueryPurchaseHistoryAsync(string productType) =>
            Task.FromResult(new QueryPurchaseHistoryResult { Result = Connected() });

        /// <summary>
        /// When connected it always answers ItemNotOwned, as this stub knows no purchases, where
        /// Play acknowledges the purchase that the token names.
        /// </summary>
        public override void AcknowledgePurchase(AcknowledgePurchaseParams @params, IAcknowledgePurchaseResponseListener listener)
        {
            var result = ready ? Result(BillingResponseCode.ItemNotOwned, "Unknown purchase") : Connected();
            main.Post(() => listener.OnAcknowledgePurchaseResponse(result));
        }
    }
}
