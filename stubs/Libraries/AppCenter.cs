// Stand-in for Microsoft App Center (Microsoft.AppCenter, .Analytics, .Crashes): everything is
// written to the Android log; nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Util;

namespace Microsoft.AppCenter
{
    public partial class AppCenter
    {
        /// <summary>
        /// The app secret is ignored and each service is only logged, unlike App Center, which
        /// starts those services with that secret.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Log.WriteLine(LogPriority.Info, "AppCenter", $"Start {string.Join(", ", services.Select(s => s.Name))}");
        }

        internal static string Format(IDictionary<string, string> properties) =>
            properties == null ? "" : " {" + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}")) + "}";
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public partial class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Log.WriteLine(LogPriority.Info, "AppCenter", $"Event {name}{AppCenter.Format(properties)}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public partial class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            Log.WriteLine(LogPriority.Warn, "AppCenter", $"Error{AppCenter.Format(properties)}\n{exception}");
        }
    }
}
