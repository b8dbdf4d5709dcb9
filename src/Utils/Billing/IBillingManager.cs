using System;
using System.Threading.Tasks;

namespace Babel.Android.Utils.Billing
{
    public interface IBillingManager
    {
        event EventHandler<bool> PurchaseUpdated;
        event EventHandler PurchasePending;

        void ValidateCache();
        Task Start(bool sync);
        void Stop();
        Task LaunchBillingFlow(global::Android.App.Activity activity);
    }
}
