/*
 * Handles the Play Billing result of a purchase acknowledgement. It logs the result and reports
 * any response other than Ok as a tracked error carrying the code and debug message. It then
 * records the response code as an App Center event under GoogleBillingManager.LogTag, for
 * successes and failures alike.
 */
using Android.BillingClient.Api;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using NLog;
using System;
using System.Collections.Generic;

namespace Babel.Android.Utils.Billing.Google
{
  public class AcknowledgePurchaseResponseListener : Java.Lang.Object, IAcknowledgePurchaseResponseListener
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public void OnAcknowledgePurchaseResponse(BillingResult p0)
    {
      try
      {
        Logger.Debug("[OnAcknowledgePurchaseResponse] ResponseCode={0} DebugMessage={1}", p0.ResponseCode, p0.DebugMessage);
        if (p0.ResponseCode != BillingResponseCode.Ok)
        {
          var properties = new Dictionary<string, string>
          {
            { "ResponseCode", $"{p0.ResponseCode}" },
            { "DebugMessage", p0.DebugMessage }
          };
          Crashes.TrackError(new Exception("[BillingManager] OnAcknowledgePurchaseResponse"), properties);
        }
        Analytics.TrackEvent(GoogleBillingManager.LogTag, new Dictionary<string, string> { { "OnAcknowledgePurchaseResponse", $"{p0.ResponseCode}" } });
      }
      catch (Exception e)
      {
        // Exceptions are logged here, so none propagate back into the billing client's callback.
        Logger.Error(e);
      }
    }
  }
}
