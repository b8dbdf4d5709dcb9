/*
 * Runs actions one at a time, in posting order, on the looper of a dedicated Android
 * HandlerThread, so the work stays off the caller's thread. Failures are logged with the calling
 * member's name and reported to App Center, and are not rethrown on the looper.
 */
using Android.OS;
using Android.Runtime;
using Microsoft.AppCenter.Crashes;
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Babel.Android.Utils
{
    public class NativeHandlerQueue : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Handler handler;
        private readonly HandlerThread backgroundHandlerThread;

        public NativeHandlerQueue()
        {
            backgroundHandlerThread = new HandlerThread("NativeHandlerQueue");

            backgroundHandlerThread.Start();

            // Start must come first, because the thread's Looper exists only once the thread is
            // running.
            handler = new Handler(backgroundHandlerThread.Looper);
        }

        public void Enqueue(Action action, [CallerMemberName] string memberName = "")
        {
            handler.Post(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logger.Warn($"[{memberName}]: {e}");

                    var properties = new Dictionary<string,string>
                    {
                        ["Caller"] = memberName
                    };

                    Crashes.TrackError(e, properties);
                }
            });
        }

        public void Dispose()
        {
            // The quit is posted one second later. QuitSafely still runs the messages that are
            // already due, while messages posted for later are dropped.
            handler.PostDelayed(() => backgroundHandlerThread.QuitSafely(), 1000);
        }
    }
}
