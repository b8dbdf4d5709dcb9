/*
 * Wraps one partial wake lock, which keeps the CPU running while the screen may turn off.
 * StayAwake acquires the lock or releases it only when its held state differs from the request, so
 * repeated calls do nothing. Errors are logged and not rethrown.
 */
using System;
using Android.OS;
using NLog;

namespace Babel.Android.Services
{
    public class WakeLockManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly PowerManager.WakeLock wakeLock;

        public WakeLockManager(PowerManager powerManager)
        {
            wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, GetType().FullName);
            // With reference counting off, one release frees the lock no matter how many acquires
            // came before.
            wakeLock.SetReferenceCounted(false);
        }

        public void StayAwake(bool stayAwake)
        {
            try
            {
                if (stayAwake && !wakeLock.IsHeld)
                {
                    Logger.Debug($"Acquire");
                    // Acquired without a timeout, so it stays held until StayAwake(false) is
                    // called.
                    wakeLock.Acquire();
                }
                else if (!stayAwake && wakeLock.IsHeld)
                {
                    Logger.Debug($"Release");
                    wakeLock.Release();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
