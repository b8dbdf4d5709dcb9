/*
 * Persists Play purchases in a private SharedPreferences file, with one entry per product stored
 * under the purchase_cache. prefix plus the product ID. Each entry holds the purchase's original
 * JSON and signature, serialized as a PurchaseCache. InsertPurchases writes these keys,
 * GetPurchase and ContainsPurchase read them, and ClearPurchases removes only the prefixed keys.
 */
using Android.App;
using Android.BillingClient.Api;
using Android.Content;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Babel.Android.Utils.Billing.Google
{
  /// <summary>
  /// Holds the subset of a Purchase that is stored, and Json.NET deserializes it through the
  /// parameterless constructor.
  /// </summary>
  public class PurchaseCache
  {
    public PurchaseCache()
    {
    }

    public PurchaseCache(Purchase p)
    {
      OriginalJson = p.OriginalJson;
      Signature = p.Signature;
    }

    [JsonProperty("originalJson")]
    public string OriginalJson { get; set; }

    [JsonProperty("signature")]
    public string Signature { get; set; }
  }

  public class BillingCache
  {
    private const string SHARED_PREFERENCES_FILE_KEY = "com.babel.android.BillingCache.SHARED_PREFERENCES_FILE_KEY";
    private const string PURCHASE_CACHE_PREFIX = "purchase_cache.";

    private ISharedPreferences Preferences { get; }

    public BillingCache()
    {
      Preferences = Application.Context.GetSharedPreferences(SHARED_PREFERENCES_FILE_KEY, FileCreationMode.Private);
    }
    
    public bool ContainsPurchase(string product)
    {
      var purchaseJson = Preferences.GetString(PURCHASE_CACHE_PREFIX + product, null);
      // A missing key and an empty stored string both count as absent.
      return !string.IsNullOrEmpty(purchaseJson);
    }

    /// <summary>Find a cached purchase by product identifier</summary>
    public PurchaseCache GetPurchase(string product)
    {
      var purchaseJson = Preferences.GetString(PURCHASE_CACHE_PREFIX + product, null);
      // Returns null when no entry exists for the product.
      return !string.IsNullOrEmpty(purchaseJson) ? JsonConvert.DeserializeObject<PurchaseCache>(purchaseJson) : null;
    }

    /// <summary>Store a list of purchases. If the list is empty, the cache is not changed.</summary>
    public void InsertPurchases(List<Purchase> purchases)
    {
      var editor = Preferences.Edit();

      foreach (var purchase in purchases)
      {
        var cachedPurchase = new PurchaseCache(purchase);
        var purchaseJson = JsonConvert.SerializeObject(cachedPurchase);

        // A purchase covering several products is stored once per product with identical JSON, so
        // a lookup by any of those IDs returns the same purchase.
        foreach (var product in purchase.Products)
        {
          editor.PutString(PURCHASE_CACHE_PREFIX + product, purchaseJson);
        }
      }

      // Commit writes every change in one synchronous batch. Entries for products not in the list
      // are left as they were.
      editor.Commit();
    }

    /// <summary>Remove all purchases from the cache.</summary>
    public void ClearPurchases()
    {
      // Keys without the prefix are left untouched, and removals take effect only when the editor
      // commits.
      var prefixedKeys = Preferences.All.Keys.Where(k => k.StartsWith(PURCHASE_CACHE_PREFIX));

      var editor = Preferences.Edit();
      foreach (var key in prefixedKeys)
      {
        editor.Remove(key);
      }
      editor.Commit();
    }
  }
}
