/*
 * Relays MediaBrowserCompat connection callbacks to the app. A successful connection raises
 * Connected. A suspension raises ConnectionSuspended and records an analytics event with the
 * device's SDK level and manufacturer. A failed connection is only logged and tracked, with no
 * event raised.
 */
using Android.OS;
using Android.Support.V4.Media;
using Microsoft.AppCenter.Analytics;
using NLog;
using System;
using System.Collections.Generic;

namespace Babel.Android.Utils.Playback
{
    public class MediaBrowserConnectionCallback : MediaBrowserCompat.ConnectionCallback
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public const string TAG = nameof(MediaBrowserConnectionCallback);

        public event EventHandler Connected;
        public event EventHandler ConnectionSuspended;

        public override void OnConnected()
        {
            base.OnConnected();

            Logger.Debug("OnConnected");

            Connected?.Invoke(this, EventArgs.Empty);
        }

        public override void OnConnectionFailed()
        {
            base.OnConnectionFailed();

            Logger.Debug("OnConnectionFailed");

            // Unlike the other two callbacks, a failure raises no event, so subscribers are not
            // told about it.
            Analytics.TrackEvent(TAG, new Dictionary<string, string>
            {
                { "Callback", "OnConnectionFailed" }
            });
        }

        public override void OnConnectionSuspended()
        {
            base.OnConnectionSuspended();

            Logger.Debug("OnConnectionSuspended");

            // The event fires before the analytics call, so listeners are notified even if
            // tracking throws.
            ConnectionSuspended?.Invoke(this, EventArgs.Empty);

            // Tracking errors are logged and swallowed so they do not escape this framework
            // callback.
            try
            {
                Analytics.TrackEvent(TAG, new Dictionary<string, string>
                {
                    { "Callback", "OnConnectionSuspended" },
                    { "SuspendedSdk", $"{(int)Build.VERSION.SdkInt}"},
                    { "SuspendedManufacturer", Build.Manufacturer?.ToUpper() }
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
