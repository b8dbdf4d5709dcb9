using System;
using NLog;

namespace Babel.Android.Utils
{
    public static class MemoryUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void GarbageCollection(string tag)
        {
            var before = GC.GetTotalMemory(false);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Logger.Debug($"[{tag}] GarbageCollection {before / 1024} KB -> {GC.GetTotalMemory(false) / 1024} KB");
        }
    }
}
