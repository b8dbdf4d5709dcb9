/*
 * Wraps the Google Play Billing client to sell and track a single in-app product, keeping a static
 * BillingCache of signature-checked purchases that IsPaidVersion reads. Start builds a client,
 * connects through a BillingClientStateListener whose setup callback completes a task, and can
 * then query purchase history and owned purchases. Purchase results arrive through
 * OnPurchasesUpdated or OnQueryPurchasesResponse, and both feed ProcessPurchases, which filters
 * valid purchases, stores them, raises events and acknowledges them. Start and LaunchBillingFlow
 * both hold a shared static semaphore, so connecting and launching a purchase never overlap.
 * ValidateCache drops a cached purchase whose signature no longer checks out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.BillingClient.Api;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using NLog;

namespace Babel.Android.Utils.Billing.Google;

public class GoogleBillingManager : Java.Lang.Object, IPurchasesUpdatedListener, IPurchasesResponseListener, IBillingManager
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public const string PREMIUM_PRODUCT_ID = "ad_free_version";
    public static readonly string LogTag = $"[BillingManager!]";
    /// <summary>
    /// Static and shared by all instances; with a count of one, Start and LaunchBillingFlow each
    /// hold it while they build, connect or use billingClient.
    /// </summary>
    private static readonly SemaphoreSlim ConnectionSemaphore = new(1, 1);
    /// <summary>
    /// Static, so IsPaidVersion can answer without an instance or a connection.
    /// </summary>
    private static readonly BillingCache BillingCache = new();
    /// <summary>
    /// The only accepted products; a purchase that contains any other product id fails both checks
    /// in IsPurchased.
    /// </summary>
    private static readonly string[] InAppProducts = new[] { PREMIUM_PRODUCT_ID };

    /// <summary>
    /// Built in Start; LaunchBillingFlow and the query methods use it without a null check, so
    /// Start must run first.
    /// </summary>
    private BillingClient billingClient;

    /// <summary>
    /// The argument is true after a purchase made through the flow, where the cache is kept, and
    /// false after a full query that rebuilt the cache.
    /// </summary>
    public event EventHandler<bool> PurchaseUpdated;
    /// <summary>
    /// Raised once per ProcessPurchases batch that holds at least one pending purchase.
    /// </summary>
    public event EventHandler PurchasePending;

    /// <summary>
    /// Reads only the cache, so it reflects the last processed purchases; any exception in the
    /// lookup yields false.
    /// </summary>
    public static bool IsPaidVersion()
    {
        try
        {
            return BillingCache.ContainsPurchase(PREMIUM_PRODUCT_ID);
        }
        catch (Exception e)
        {
            Logger.Error(e);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds a Purchase from the cached JSON and signature. With verify false it checks only
    /// state and product ids; with verify true it also requires a valid signature through
    /// IsPurchaseValid. Errors count as not purchased.
    /// </summary>
    private bool IsPurchased(bool verify)
    {
        try
        {
            var purchase = BillingCache.GetPurchase(PREMIUM_PRODUCT_ID);
            if (purchase == null) return false;

            var p = new Purchase(purchase.OriginalJson, purchase.Signature);
            return verify
                ? IsPurchaseValid(p)
                : p.PurchaseState == PurchaseState.Purchased && p.Products.All(s => InAppProducts.Contains(s));
        }
        catch (Exception e)
        {
            Logger.Error(e);
            return false;
        }
    }

    public void ValidateCache()
    {
        try
        {
            // Clears only when the quick check passes but the signature check fails; a missing or
            // unpurchased entry leaves the cache untouched.
            if (IsPurchased(false) && !IsPurchased(true))
            {
                Logger.Warn("[ValidateCache] FAILED {0}", PREMIUM_PRODUCT_ID);
                BillingCache.ClearPurchases();
                Analytics.TrackEvent(LogTag, new Dictionary<string, string> { { "ValidateCache", "FAILED" } });
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, $"[ValidateCache]\n{e}");
        }
    }

    /// <summary>
    /// Errors are logged, not thrown, so the returned task completes the same way on failure; the
    /// semaphore is released in finally either way.
    /// </summary>
    public async Task Start(bool sync)
    {
        Logger.Debug("Start()");
        try
        {
            await ConnectionSemaphore.WaitAsync();

            // Each call replaces the current client with a new one; the previous client is not
            // ended here.
            billingClient = BillingClient.NewBuilder(global::Android.App.Application.Context)
              .EnablePendingPurchases()
              .SetListener(this)
              .Build();

            var billingResult = await Connect();
            // Connect returns null on an exception, so the null-conditional keeps a failed
            // connection from syncing.
            if (billingResult?.ResponseCode == BillingResponseCode.Ok && sync)
            {
                // Neither call is awaited: the history query only logs its response, while
                // QueryPurchasesAsync delivers owned purchases later through
                // OnQueryPurchasesResponse.
                QueryPurchaseHistoryAsync();
                QueryPurchasesAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
        finally
        {
            ConnectionSemaphore.Release();
        }
    }

    public void Stop()
    {
        try
        {
            Logger.Debug("Stop()");
            // Does nothing if Start has not built a client yet.
            billingClient?.EndConnection();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Turns the callback-based StartConnection into an awaitable: the listener's
    /// BillingSetupFinished event sets the task result, and Connect returns whatever code the setup
    /// reported, Ok or not.
    /// </summary>
    private async Task<BillingResult> Connect()
    {
        Logger.Debug("Connect()");
        var completionSource = new TaskCompletionSource<BillingResult>();

        var listener = new BillingClientStateListener();
        EventHandler<BillingResult> handler = (sender, result) => completionSource.SetResult(result);
        listener.BillingSetupFinished += handler;

        try
        {
            billingClient.StartConnection(listener);
            var result = await completionSource.Task;
            return result;
        }
        catch (Exception e)
        {
            Logger.Error(e);
            return null;
        }
        finally
        {
            // Detaches the handler so later setup callbacks on this listener no longer reach this
            // completed source.
            listener.BillingSetupFinished -= handler;
        }
    }

    /// <summary>
    /// Unlike Start, failures propagate to the caller as exceptions, after the semaphore is
    /// released. It reconnects if the client is not ready, looks up the premium product and opens
    /// the purchase screen; the purchase outcome arrives later through OnPurchasesUpdated.
    /// </summary>
    public async Task LaunchBillingFlow(Activity activity)
    {
        try
        {
            await ConnectionSemaphore.WaitAsync();
            if (!billingClient.IsReady)
            {
                var connectResult = await Connect();
                if (connectResult is not { ResponseCode: BillingResponseCode.Ok })
                    throw new Exception($"Failed to connect billing service ({connectResult?.ResponseCode}): {connectResult?.DebugMessage}");
            }

            var product = QueryProductDetailsParams.Product.NewBuilder()
              .SetProductId(PREMIUM_PRODUCT_ID)
              .SetProductType(BillingClient.ProductType.Inapp)
              .Build();

            var queryProductDetailsParams = QueryProductDetailsParams.NewBuilder()
              .SetProductList(new[] { product })
              .Build();

            var productDetailsResult = await billingClient.QueryProductDetailsAsync(queryProductDetailsParams);

            // Only one product is requested, so the first entry is the premium product; an empty
            // list means the store returned nothing for that id.
            var productDetails = productDetailsResult.ProductDetails.FirstOrDefault();
            if (productDetails == null)
                throw new ArgumentException("Product not found");

            var productDetailsParams = BillingFlowParams.ProductDetailsParams.NewBuilder()
              .SetProductDetails(productDetails)
              .Build();

            var billingFlowParams = BillingFlowParams.NewBuilder()
              .SetProductDetailsParamsList(new[] { productDetailsParams })
              .Build();

            var result = billingClient.LaunchBillingFlow(activity, billingFlowParams);
            Analytics.TrackEvent(LogTag, new Dictionary<string, string> { { "LaunchBillingFlow", $"[{result?.ResponseCode}]" } });

            // A non-Ok code means the screen was not shown; the analytics event above is recorded
            // either way.
            if (result is not { ResponseCode: BillingResponseCode.Ok })
                throw new Exception($"Failed to launch billing flow ({result?.ResponseCode}): {result?.DebugMessage}");
        }
        finally
        {
            ConnectionSemaphore.Release();
        }
    }

    /// <summary>
    /// async void because it is a listener callback, so exceptions are caught here. Ok results go
    /// through ProcessPurchases without clearing the cache; ItemAlreadyOwned starts a full query
    /// that rebuilds the cache with the owned purchase; other codes are logged and reported.
    /// </summary>
    public async void OnPurchasesUpdated(BillingResult p0, IList<Purchase> p1)
    {
        Logger.Debug("[OnPurchasesUpdated] {0}", p0.ResponseCode);
        try
        {
            if (p0.ResponseCode == BillingResponseCode.Ok)
            {
                await ProcessPurchases(p1?.ToList(), false);
            }
            else if (p0.ResponseCode == BillingResponseCode.ItemAlreadyOwned)
            {
                QueryPurchasesAsync();
            }
            else
            {
                Logger.Warn("[OnPurchasesUpdated] ResponseCode={0} DebugMessage={1} OriginalJson={2}", p0.ResponseCode, p0.DebugMessage, p1?.FirstOrDefault()?.OriginalJson);
                var d = new Dictionary<string, string>
                {
                    { "ResponseCode", $"{p0.ResponseCode}"},
                    { "DebugMessage", p0.DebugMessage },
                    { "OriginalJson", p1?.FirstOrDefault()?.OriginalJson },
                };
                Crashes.TrackError(new Exception("[BillingManager] OnPurchasesUpdated"), d);
            }

            Analytics.TrackEvent(LogTag, new Dictionary<string, string> { { "OnPurchasesUpdated", $"{p0.ResponseCode}" } });
            
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// On Ok the queried list replaces the whole cache, so a null list is reported, treated as
    /// empty and clears every cached purchase. A non-Ok result leaves the cache as it was.
    /// </summary>
    public async void OnQueryPurchasesResponse(BillingResult result, IList<Purchase> purchasesList)
    {
        try
        {
            if (result.ResponseCode == BillingResponseCode.Ok)
            {
                var purchases = purchasesList?.ToList();
                if (purchases == null)
                {
                    Crashes.TrackError(new Exception("[BillingManager] QueryPurchasesAsync returned NULL"));
                }

                await ProcessPurchases(purchases, true);
            }

            Logger.Debug("[QueryPurchasesAsync] ResponseCode={0} PurchasesList={1}", result.ResponseCode, purchasesList != null);
            Analytics.TrackEvent(LogTag, new Dictionary<string, string> { { "QueryPurchasesAsync", $"{result.ResponseCode}" } });
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// The answer arrives at OnQueryPurchasesResponse because this object is passed as the
    /// listener.
    /// </summary>
    private void QueryPurchasesAsync()
    {
        var paramsBuilder = QueryPurchasesParams.NewBuilder().SetProductType(BillingClient.ProductType.Inapp).Build();
        billingClient.QueryPurchases(paramsBuilder, this);
    }

    private async void QueryPurchaseHistoryAsync()
    {
        try
        {
            // The result is only logged; nothing from the history enters the cache.
            var result = await billingClient.QueryPurchaseHistoryAsync(BillingClient.ProductType.Inapp);
            var billingResult = result.Result;
            Logger.Debug("[OnPurchaseHistoryResponse] ResponseCode={0} DebugMessage={1}", billingResult?.ResponseCode, billingResult?.DebugMessage);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Pending purchases raise PurchasePending but fail IsPurchaseValid, so they are never cached.
    /// Validation and cache writes run on a worker thread via Task.Run, and clearCache true makes
    /// the cache hold exactly this batch. Example: one purchased premium item with a valid
    /// signature plus one pending item caches only the first and fires both events.
    /// </summary>
    private async Task ProcessPurchases(List<Purchase> purchases, bool clearCache)
    {
        Logger.Debug($"[ProcessPurchases] {purchases?.Count}");
        purchases ??= new();

        var pendingPurchases = purchases.Where(p => p.PurchaseState == PurchaseState.Pending).ToList();
        if (pendingPurchases.Any())
            PurchasePending?.Invoke(this, EventArgs.Empty);

        foreach (var purchase in pendingPurchases)
            Logger.Warn("[ProcessPurchases] Pending: {0}", purchase.OriginalJson);

        List<Purchase> validPurchases = null;
        await Task.Run(() =>
        {
            validPurchases = purchases.Where(IsPurchaseValid).ToList();
            if (clearCache)
                BillingCache.ClearPurchases();
            BillingCache.InsertPurchases(validPurchases);
        });

        PurchaseUpdated?.Invoke(this, !clearCache);
        // Only valid purchases are acknowledged; the call does not wait, and each result goes to a
        // separate listener.
        AcknowledgeNonConsumablePurchasesAsync(validPurchases);
    }

    /// <summary>
    /// Returns early on null or empty input and skips purchases that are already acknowledged.
    /// </summary>
    private void AcknowledgeNonConsumablePurchasesAsync(IReadOnlyCollection<Purchase> nonConsumables)
    {
        if (nonConsumables == null || !nonConsumables.Any())
            return;

        Logger.Debug("[AcknowledgeNonConsumablePurchasesAsync]");
        try
        {
            foreach (var purchase in nonConsumables)
            {
                if (!purchase.IsAcknowledged)
                {
                    var acknowledgePurchaseParams = AcknowledgePurchaseParams.NewBuilder()
                        .SetPurchaseToken(purchase.PurchaseToken)
                        .Build();

                    billingClient.AcknowledgePurchase(acknowledgePurchaseParams, new AcknowledgePurchaseResponseListener());
                }
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Valid means purchased state, every product id in InAppProducts and a signature
    /// SecurityManager accepts; pending or foreign-product purchases return false before the
    /// signature is checked.
    /// </summary>
    private bool IsPurchaseValid(Purchase p)
    {
        if (p.PurchaseState == PurchaseState.Purchased)
        {
            if (p.Products.All(product => InAppProducts.Contains(product)))
            {
                return IsSignatureValid(p);
            }
        }

        return false;
    }

    /// <summary>
    /// A verification exception counts as invalid and logs the purchase JSON.
    /// </summary>
    private static bool IsSignatureValid(Purchase purchase)
    {
        try
        {
            return SecurityManager.VerifyPurchase(purchase.OriginalJson, purchase.Signature);
        }
        catch (Exception e)
        {
            Logger.Error(e, purchase.OriginalJson ?? "");
            return false;
        }
    }
}

/// <summary>
/// Bridges the client's setup callback to a .NET event that Connect awaits, passing on Ok and
/// failure codes alike.
/// </summary>
public class BillingClientStateListener : Java.Lang.Object, IBillingClientStateListener
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public event EventHandler<BillingResult> BillingSetupFinished;

    public void OnBillingSetupFinished(BillingResult p0)
    {
        try
        {
            // Raised before the telemetry below, so the awaiting Connect gets the result even if
            // that reporting throws.
            BillingSetupFinished?.Invoke(this, p0);

            if (p0.ResponseCode != BillingResponseCode.Ok)
            {
                var d = new Dictionary<string, string> { { "ResponseCode", $"{p0.ResponseCode}" }, { "DebugMessage", p0.DebugMessage ?? "" } };
                Crashes.TrackError(new Exception("[BillingManager] OnBillingSetupFinished"), d);
            }

            Analytics.TrackEvent(GoogleBillingManager.LogTag, new Dictionary<string, string> { { "OnBillingSetupFinished", $"{p0.ResponseCode}" } });

            Logger.Debug("[OnBillingSetupFinished] ResponseCode={0} DebugMessage={1}", p0.ResponseCode, p0.DebugMessage);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Only logs; no reconnect happens here, so a lost connection is restored by
    /// LaunchBillingFlow's IsReady check or by the next Start.
    /// </summary>
    public void OnBillingServiceDisconnected()
    {
        Logger.Debug("[OnBillingServiceDisconnected]");
    }
}
