/*
 * Implements IBillingManager without any store: each call completes at once, and LaunchBillingFlow
 * marks the app as paid in a static flag that IsPaidVersion returns.
 */
using System;
using System.Threading.Tasks;
using Android.App;

namespace Babel.Android.Utils.Billing.Test;

class TestBillingManager : IBillingManager
{
    /// <summary>
    /// Static and never reset, so once set it stays true for the process.
    /// </summary>
    private static bool isPaidVersion;

    public event EventHandler<bool> PurchaseUpdated;
    public event EventHandler PurchasePending;

    public void ValidateCache() { }

    public Task Start(bool sync)
    {
        return Task.CompletedTask;
    }

    public void Stop() { }

    public Task LaunchBillingFlow(Activity activity)
    {
        isPaidVersion = true;
        PurchaseUpdated?.Invoke(this, true);
        return Task.CompletedTask;
    }

    public static bool IsPaidVersion()
    {
        return isPaidVersion;
    }
}
