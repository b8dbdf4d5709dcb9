/*
 * Keeps the binder from the latest connection, clears it on disconnect, and raises
 * ConnectionChanged in both cases.
 */
using System;
using Android.Content;
using Android.OS;

namespace Babel.Android.Services.Binding
{
    public class TorrentDownloadServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public event EventHandler ConnectionChanged;

        public TorrentDownloadServiceBinder Binder { get; private set; }

        public bool IsConnected => Binder != null;

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // A binder of any other type yields null, which leaves IsConnected false.
            Binder = service as TorrentDownloadServiceBinder;
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Binder = null;
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
