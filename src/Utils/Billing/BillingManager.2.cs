/*
 * Keeps Play Billing data on the device and turns the billing library's Java callbacks into C#
 * events and telemetry. BillingCache stores SKU details and purchases as JSON strings in one
 * private SharedPreferences file, each under a prefix plus the SKU. PurchaseCache is the shape a
 * purchase is written to and read back as. The listener classes are handed to the billing client.
 * Each one catches exceptions thrown inside its handler, logs results, and sends an error report
 * with the response code and debug message for non-Ok responses.
 */
using Android.BillingClient.Api;
using Android.Content;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using static Android.BillingClient.Api.BillingFlowParams;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Runtime;
using Babel.Android.Delegates;
using static Android.BillingClient.Api.BillingClient;
using static Polly.Retry.RetryPolicy;
using static Android.BillingClient.Api.BillingClient.SkuType;

namespace Babel.Android.Utils.Billing
{
    /// <summary>
    /// Holds the three purchase fields kept in the cache. The JSON names below fix the stored keys,
    /// so changing them would leave entries written earlier unreadable.
    /// </summary>
    public class PurchaseCache
    {
        /// <summary>
        /// Parameterless constructor for Json.NET, which uses it when rebuilding an instance from
        /// the cache.
        /// </summary>
        public PurchaseCache()
        {
            
        }

        public PurchaseCache(Purchase p)
        {
            Sku = p.Sku;
            OriginalJson = p.OriginalJson;
            Signature = p.Signature;
        }
        
        [JsonProperty("sku")]
        public string Sku { get; set; }
        
        [JsonProperty("originalJson")]
        public string OriginalJson { get; set; }
        
        [JsonProperty("signature")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// Both kinds of entry share one preferences file: details sit under the details prefix and
    /// purchases under the purchase prefix, so a prefix scan can pick out one kind. For SKU "x", a
    /// purchase is stored under "purchase_cache.x".
    /// </summary>
    public class BillingCache
    {
        private const string SHARED_PREFERENCES_FILE_KEY = "com.babel.android.BillingCache.SHARED_PREFERENCES_FILE_KEY";
        private const string SKU_DETAILS_PREFIX = "sku_details.";
        private const string PURCHASE_CACHE_PREFIX = "purchase_cache.";

        private ISharedPreferences Preferences { get; }

        public BillingCache()
        {
            Preferences = Application.Context.GetSharedPreferences(SHARED_PREFERENCES_FILE_KEY, FileCreationMode.Private);
        }

        public SkuDetails GetSkuDetails(string sku)
        {
            var details = Preferences.GetString(SKU_DETAILS_PREFIX + sku, null);
            // A missing or empty entry gives null; otherwise the stored original JSON is parsed
            // back into a SkuDetails.
            return !string.IsNullOrEmpty(details) ? new SkuDetails(details) : null;
        }

        public void InsertSkuDetails(SkuDetails skuDetails)
        {
            // Commit writes synchronously, and a later insert for the same SKU overwrites this
            // entry.
            Preferences.Edit()
                .PutString(SKU_DETAILS_PREFIX + skuDetails.Sku, skuDetails.OriginalJson)
                .Commit();
        }

        public bool ContainsPurchase(string sku)
        {
            var json = Preferences.GetString(PURCHASE_CACHE_PREFIX + sku, null);
            return !string.IsNullOrEmpty(json);
        }

        public PurchaseCache GetPurchase(string sku)
        {
            var json = Preferences.GetString(PURCHASE_CACHE_PREFIX + sku, null);
            // Returns null when nothing is stored for the SKU, so callers need not call
            // ContainsPurchase first.
            return !string.IsNullOrEmpty(json) ? JsonConvert.DeserializeObject<PurchaseCache>(json) : null;
        }

        /// <summary>
        /// All purchases go through one editor and a single commit. Two purchases with the same SKU
        /// leave only the later one in the list stored.
        /// </summary>
        public void InsertPurchases(List<Purchase> purchases)
        {
            var editor = Preferences.Edit();
            foreach (var p in purchases)
            {
                var purchaseCache = new PurchaseCache(p);
                editor.PutString(PURCHASE_CACHE_PREFIX + p.Sku, JsonConvert.SerializeObject(purchaseCache));
            }

            editor.Commit();
        }

        public void ClearPurchases()
        {
            // Only purchase-prefixed keys are removed, so cached SKU details survive a purchase
            // reset.
            var keys = Preferences.All.Keys.Where(k => k.StartsWith(PURCHASE_CACHE_PREFIX));
            var editor = Preferences.Edit();
            foreach (var key in keys)
            {
                editor.Remove(key);
            }
            editor.Commit();
        }
    }
    
    /// <summary>
    /// Forwards setup completion to the BillingSetupFinished event and reports it; a disconnection
    /// is only logged.
    /// </summary>
    public class BillingClientStateListener : Java.Lang.Object, IBillingClientStateListener
    {
        public event EventHandler<BillingResult> BillingSetupFinished;
        
        public void OnBillingSetupFinished(BillingResult p0)
        {
            try
            {
                // Subscribers run before the reporting. If one of them throws, the report is
                // skipped and the catch below only logs the exception.
                BillingSetupFinished?.Invoke(this, p0);
                if (p0.ResponseCode != BillingResponseCode.Ok)
                {
                    var props = new Dictionary<string, string>
                    {
                        {"ResponseCode", $"{p0.ResponseCode}"},
                        {"DebugMessage", p0.DebugMessage ?? ""}
                    };
                    Crashes.TrackError(new Exception($"[{nameof(BillingManager)}] {nameof(OnBillingSetupFinished)}"), props);
                }
                // Every result, Ok or not, is counted under the shared log tag together with its
                // response code.
                Analytics.TrackEvent(BillingManager.LogTag, new Dictionary<string, string> { { nameof(OnBillingSetupFinished), $"{p0.ResponseCode}" } });
                
                Logger.Debug("[" + nameof(OnBillingSetupFinished) + "] ResponseCode={0} DebugMessage={1}", p0.ResponseCode, p0.DebugMessage);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void OnBillingServiceDisconnected()
        {
            Logger.Debug("[" + nameof(OnBillingServiceDisconnected) + "]");
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }

    public class SkuDetailsResponseListener : Java.Lang.Object, ISkuDetailsResponseListener
    {
        /// <summary>
        /// Mirrors the Java callback: the billing result plus the returned details list.
        /// </summary>
        public delegate void SkuDetailsResponse(BillingResult p0, IList<SkuDetails> p1);

        public event SkuDetailsResponse Response;

        public void OnSkuDetailsResponse(BillingResult p0, IList<SkuDetails> p1)
        {
            try
            {
                // Subscribers get the raw result and list on failure as well, so they have to
                // check the response code themselves.
                Response?.Invoke(p0, p1);
                if (p0.ResponseCode != BillingResponseCode.Ok)
                {
                    var props = new Dictionary<string, string>
                    {
                        {"ResponseCode", $"{p0.ResponseCode}"},
                        {"DebugMessage", p0.DebugMessage}
                    };
                    Crashes.TrackError(new Exception($"[{nameof(BillingManager)}] {nameof(OnSkuDetailsResponse)}"), props);
                }
                Analytics.TrackEvent(BillingManager.LogTag, new Dictionary<string, string> { { nameof(OnSkuDetailsResponse), $"{p0.ResponseCode}" } });
                
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }

    public class AcknowledgePurchaseResponseListener : Java.Lang.Object, IAcknowledgePurchaseResponseListener
    {
        /// <summary>
        /// Only logs and reports the acknowledgement result; nothing is passed back to the caller.
        /// </summary>
        public void OnAcknowledgePurchaseResponse(BillingResult p0)
        {
            try
            {
                Logger.Debug("[" + nameof(OnAcknowledgePurchaseResponse) + "] ResponseCode={0} DebugMessage={1}", p0.ResponseCode, p0.DebugMessage);
                if (p0.ResponseCode != BillingResponseCode.Ok)
                {
                    var props = new Dictionary<string, string>
                    {
                        {"ResponseCode", $"{p0.ResponseCode}"},
                        {"DebugMessage", p0.DebugMessage}
                    };
                    Crashes.TrackError(new Exception($"[{nameof(BillingManager)}] {nameof(OnAcknowledgePurchaseResponse)}"), props);
                }
                Analytics.TrackEvent(BillingManager.LogTag, new Dictionary<string, string> { { nameof(OnAcknowledgePurchaseResponse), $"{p0.ResponseCode}" } });
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }

    public class PurchaseHistoryResponseListener : Java.Lang.Object, IPurchaseHistoryResponseListener
    {
        /// <summary>
        /// Logs the response code and message only; the returned history records are not read.
        /// </summary>
        public void OnPurchaseHistoryResponse(BillingResult p0, IList<PurchaseHistoryRecord> p1)
        {
            try
            {
                Logger.Debug("[" + nameof(OnPurchaseHistoryResponse) + "] ResponseCode={0} DebugMessage={1}", p0.ResponseCode, p0.DebugMessage);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
