/*
 * Wraps a Google billing implementation behind IBillingManager, forwarding each call to it and
 * re-raising its PurchaseUpdated and PurchasePending events for this object's subscribers. Start
 * attaches the relays before starting the inner manager, and Stop detaches them after stopping it.
 */
using Babel.Android.Utils.Billing.Google;

using System;
using System.Threading.Tasks;

using Application = Android.App.Application;

namespace Babel.Android.Utils.Billing
{
	public class BillingManager : IBillingManager
	{
		private readonly IBillingManager instance;

		public event EventHandler<bool> PurchaseUpdated;
		public event EventHandler PurchasePending;

		public BillingManager()
		{
			instance = new GoogleBillingManager();
		}

		public void ValidateCache()
		{
			instance.ValidateCache();
		}

		public Task Start(bool sync)
		{
			instance.PurchaseUpdated += OnPurchaseUpdated;
			instance.PurchasePending += OnPurchasePending;
			return instance.Start(sync);
		}

		public void Stop()
		{
			instance.Stop();
			instance.PurchaseUpdated -= OnPurchaseUpdated;
			instance.PurchasePending -= OnPurchasePending;
		}

		public Task LaunchBillingFlow(global::Android.App.Activity activity)
		{
			return instance.LaunchBillingFlow(activity);
		}

		private void OnPurchaseUpdated(object sender, bool e)
		{
			// The inner manager's sender is passed through unchanged, so subscribers see it rather
			// than this wrapper.
			this.PurchaseUpdated?.Invoke(sender, e);
		}

		private void OnPurchasePending(object sender, EventArgs e)
		{
			this.PurchasePending?.Invoke(sender, e);
		}

		public static bool IsPaidVersion()
		{
			return GoogleBillingManager.IsPaidVersion();
		}
	}
}
