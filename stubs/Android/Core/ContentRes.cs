// Stand-in for the Android framework (Mono.Android): Android.Content.PM (permissions from a set the
// host fills, the package's version from the app's AndroidManifest.xml) and Android.Content.Res
// (values read through ResourceTable, on a fixed 1080x1920 display of density 2).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1, Receivers = 2, Services = 4, Providers = 8, Instrumentation = 16, Intents = 32,
        Signatures = 64, MetaData = 128, GidS = 256, SharedLibraryFiles = 1024, UriPermissionPatterns = 2048,
        Permissions = 4096, Configurations = 16384, MatchDefaultOnly = 65536, SigningCertificates = 134217728
    }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3, SingleInstancePerTask = 4 }

    public enum ScreenOrientation
    {
        Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5,
        SensorLandscape = 6, SensorPortrait = 7, ReverseLandscape = 8, ReversePortrait = 9, FullSensor = 10,
        UserLandscape = 11, UserPortrait = 12, FullUser = 13, Locked = 14
    }

    [Flags]
    public enum ConfigChanges
    {
        Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64,
        Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048,
        Density = 4096, LayoutDirection = 8192, ColorMode = 16384, FontWeightAdjustment = 268435456, FontScale = 1073741824
    }

    [Flags]
    public enum ForegroundService
    {
        TypeManifest = -1, TypeNone = 0, TypeDataSync = 1, TypeMediaPlayback = 2, TypePhoneCall = 4, TypeLocation = 8,
        TypeConnectedDevice = 16, TypeMediaProjection = 32, TypeCamera = 64, TypeMicrophone = 128, TypeHealth = 256,
        TypeRemoteMessaging = 512, TypeSystemExempted = 1024, TypeShortService = 2048, TypeSpecialUse = 1073741824
    }

    public partial class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public int VersionCode { get; set; }
        public long LongVersionCode => VersionCode;
        public string VersionName { get; set; }
        public long FirstInstallTime { get; set; }
        public long LastUpdateTime { get; set; }
        public IList<string> RequestedPermissions { get; set; }
    }

    public partial class ActivityInfo : Java.Lang.Object
    {
        public string Name { get; set; }
        public string PackageName { get; set; }
    }

    public partial class ResolveInfo : Java.Lang.Object
    {
        public ActivityInfo ActivityInfo { get; set; }
    }

    public partial class PackageManager : Java.Lang.Object
    {
        public partial class NameNotFoundException : Android.Util.AndroidException
        {
            public NameNotFoundException(string name) : base(name) { }
        }

        internal static readonly PackageManager Instance = new PackageManager();
        private static readonly long Installed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Install-time permissions Android grants without asking.</summary>
        private static readonly HashSet<string> Normal = new HashSet<string>
        {
            Manifest.Permission.Internet, Manifest.Permission.AccessNetworkState, Manifest.Permission.WakeLock,
            Manifest.Permission.Vibrate, Manifest.Permission.ForegroundService,
            "android.permission.FOREGROUND_SERVICE_MEDIA_PLAYBACK", "android.permission.FOREGROUND_SERVICE_DATA_SYNC",
            "android.permission.RECEIVE_BOOT_COMPLETED"
        };

        /// <summary>The runtime permissions the user granted (the host fills it: `allow`, settings).</summary>
        public static readonly HashSet<string> GrantedPermissions = new HashSet<string>();

        public static bool IsGranted(string permission)
        {
            if (permission == null) return false;
            if (Normal.Contains(permission)) return true;
            lock (GrantedPermissions) return GrantedPermissions.Contains(permission);
        }

        /// <summary>
        /// The package name is ignored: the answer comes only from the normal set and
        /// GrantedPermissions, whereas Android checks the permission against the named package.
        /// </summary>
        public virtual Permission CheckPermission(string permName, string packageName) =>
            IsGranted(permName) ? Permission.Granted : Permission.Denied;

        /// <summary>
        /// Every feature name gives false in this stub, whereas Android answers true for each
        /// feature the device declares.
        /// </summary>
        public virtual bool HasSystemFeature(string name) => false;

        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Only the app's own package is known here; Android returns info for any installed
            // package and throws NameNotFoundException only for one that is not installed.
            if (packageName != Context.PackageNameValue) throw new NameNotFoundException(packageName);
            var manifest = LoadManifest();
            XNamespace a = Res.ResourceTable.AndroidNs;
            // The flags are ignored, so RequestedPermissions is filled even without
            // PackageInfoFlags.Permissions, which Android requires before it fills that list.
            return new PackageInfo
            {
                PackageName = packageName,
                VersionCode = int.TryParse((string)manifest?.Root?.Attribute(a + "versionCode"), out var code) ? code : 1,
                VersionName = (string)manifest?.Root?.Attribute(a + "versionName") ?? "1.0",
                FirstInstallTime = Installed,
                LastUpdateTime = Installed,
                RequestedPermissions = manifest?.Root?.Elements("uses-permission").Select(e => (string)e.Attribute(a + "name")).ToList() ?? new List<string>()
            };
        }

        private static XDocument LoadManifest()
        {
            var app = Res.ResourceTable.App ?? Android.App.Application.Context?.GetType().Assembly;
            using var stream = app?.GetManifestResourceStream("AndroidManifest.xml");
            return stream == null ? null : XDocument.Load(stream);
        }

        /// <summary>The app's own activities: the intent naming one of them, or the launcher for MAIN.</summary>
        public virtual ResolveInfo ResolveActivity(Intent intent, PackageInfoFlags flags)
        {
            var type = intent.Component?.Type;
            // Only the app's own activities resolve; an intent aimed at another app or at a system
            // activity gives null here, unlike Android, which resolves across installed packages.
            if (type == null && intent.Action == Intent.ActionMain && intent.Package == Context.PackageNameValue)
                type = Launcher();
            return type == null ? null : new ResolveInfo { ActivityInfo = new ActivityInfo { Name = type.FullName, PackageName = Context.PackageNameValue } };
        }

        public virtual IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) =>
            ResolveActivity(intent, flags) is ResolveInfo info ? new List<ResolveInfo> { info } : new List<ResolveInfo>();

        public virtual Intent GetLaunchIntentForPackage(string packageName)
        {
            if (packageName != Context.PackageNameValue || Launcher() is not Type launcher) return null;
            return new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher)
                .SetComponent(new ComponentName(packageName, launcher.FullName)).SetFlags(ActivityFlags.NewTask);
        }

        /// <summary>
        /// A fixed installer name comes back for any package, whereas Android returns the package
        /// that installed the named one, or null when none is recorded.
        /// </summary>
        public virtual string GetInstallerPackageName(string packageName) => "com.android.vending";

        private static Type Launcher()
        {
            var app = Res.ResourceTable.App ?? Android.App.Application.Context?.GetType().Assembly;
            return app?.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2, Square = 3 }

    [Flags]
    public enum UiMode
    {
        TypeUndefined = 0, TypeNormal = 1, TypeDesk = 2, TypeCar = 3, TypeTelevision = 4, TypeAppliance = 5,
        TypeWatch = 6, TypeVrHeadset = 7, TypeMask = 15, NightUndefined = 0, NightNo = 16, NightYes = 32, NightMask = 48
    }

    public partial class Configuration : Java.Lang.Object
    {
        public Configuration() { }
        public Configuration(Configuration o)
        {
            ScreenWidthDp = o.ScreenWidthDp; ScreenHeightDp = o.ScreenHeightDp; SmallestScreenWidthDp = o.SmallestScreenWidthDp;
            DensityDpi = o.DensityDpi; FontScale = o.FontScale; Orientation = o.Orientation; UiMode = o.UiMode;
        }

        public int ScreenWidthDp { get; set; } = 540;
        public int ScreenHeightDp { get; set; } = 960;
        public int SmallestScreenWidthDp { get; set; } = 540;
        public int DensityDpi { get; set; } = 320;
        public float FontScale { get; set; } = 1f;
        public Orientation Orientation { get; set; } = Orientation.Portrait;
        public UiMode UiMode { get; set; } = UiMode.TypeNormal | UiMode.NightNo;
        public bool IsNightModeActive => (UiMode & UiMode.NightMask) == UiMode.NightYes;
    }

    public partial class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        public static Resources System => Instance;
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public Configuration Configuration { get; } = new Configuration();

        private static XElement Element(int id) =>
            ResourceTable.Value(id) ?? throw new NotFoundException($"Resource ID #0x{id:x}");

        /// <summary>The text of a values element as aapt keeps it: quotes dropped, whitespace collapsed, escapes undone, references followed.</summary>
        public static string Text(XElement e)
        {
            var raw = e.Value;
            string text;
            if (raw.Length >= 2 && raw.StartsWith("\"") && raw.EndsWith("\"")) text = raw.Substring(1, raw.Length - 2);
            else text = Regex.Replace(raw, @"\s+", " ").Trim();
            text = ResourceTable.Unescape(Regex.Replace(text, @"\\u([0-9a-fA-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()).Replace("\\t", "\t"));
            return text.StartsWith("@") ? ResourceTable.Resolve(text) : text;
        }

        public string GetString(int id) => Text(Element(id));
        public string GetString(int id, params Java.Lang.Object[] formatArgs) => JavaFormat.Format(GetString(id), formatArgs);
        public string GetText(int id) => GetString(id);
        public Java.Lang.ICharSequence GetTextFormatted(int id) => new Java.Lang.String(GetString(id));

        public string GetQuantityString(int id, int quantity)
        {
            var items = Element(id).Elements("item").ToList();
            // The form is picked from the number alone (0 gives zero, 1 gives one, else other),
            // whereas Android applies the locale's plural rules, under which English picks other
            // for 0 and so ignores a zero item.
            var item = items.FirstOrDefault(i => (string)i.Attribute("quantity") == (quantity == 1 ? "one" : quantity == 0 ? "zero" : "other"))
                ?? items.FirstOrDefault(i => (string)i.Attribute("quantity") == "other") ?? items.FirstOrDefault();
            return item == null ? "" : Text(item);
        }
        public string GetQuantityString(int id, int quantity, params Java.Lang.Object[] formatArgs) =>
            JavaFormat.Format(GetQuantityString(id, quantity), formatArgs);

        public string[] GetStringArray(int id) => Element(id).Elements("item").Select(Text).ToArray();
        public string[] GetTextArray(int id) => GetStringArray(id);
        public int[] GetIntArray(int id) => Element(id).Elements("item").Select(i => ParseInt(Text(i))).ToArray();
        public int GetInteger(int id) => ParseInt(Text(Element(id)));
        public bool GetBoolean(int id) => Text(Element(id)).Trim() == "true";

        private static int ParseInt(string s) => s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>A dimension in pixels ("16dp" is 32 px at density 2).</summary>
        public float GetDimension(int id)
        {
            var m = Regex.Match(Text(Element(id)).Trim(), @"^(-?[\d.]+)\s*(dp|dip|sp|px|pt|in|mm)?$");
            if (!m.Success) throw new NotFoundException($"Resource ID #0x{id:x} is no dimension");
            var value = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value switch
            {
                "dp" or "dip" => value * DisplayMetrics.Density,
                "sp" => value * DisplayMetrics.ScaledDensity,
                "pt" => value * DisplayMetrics.Xdpi / 72f,
                "in" => value * DisplayMetrics.Xdpi,
                "mm" => value * DisplayMetrics.Xdpi / 25.4f,
                _ => value
            };
        }

        public int GetDimensionPixelSize(int id)
        {
            var f = GetDimension(id);
            var px = (int)(f >= 0 ? f + 0.5f : f - 0.5f);
            return px != 0 ? px : f == 0 ? 0 : f > 0 ? 1 : -1;
        }

        public int GetDimensionPixelOffset(int id) => (int)GetDimension(id);

        /// <summary>A color resource as ARGB ("#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB", or a reference).</summary>
        public static int ColorValue(int id)
        {
            var e = ResourceTable.Value(id);
            if (e == null)
            {
                // A color selector file (res/color/x.xml): its last item's color.
                var doc = ResourceTable.OpenFile(id) is System.IO.Stream s ? XDocument.Load(s) : throw new NotFoundException($"Resource ID #0x{id:x}");
                var last = doc.Root?.Elements("item").LastOrDefault();
                var value = (string)last?.Attribute(ResourceTable.AndroidNs + "color");
                return ParseColor(value?.StartsWith("@") == true ? ResourceTable.Resolve(value) : value);
            }
            return ParseColor(Text(e));
        }

        public static int ParseColor(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] != '#') throw new Java.Lang.IllegalArgumentException("Unknown color: " + text);
            var hex = text.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6) hex = "ff" + hex;
            return unchecked((int)Convert.ToUInt32(hex, 16));
        }

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            var parts = name.Split(':').Last().Split('/');
            // defPackage is ignored and any package prefix before ':' is dropped, unlike Android,
            // which looks the name up in that package.
            return parts.Length == 2 ? ResourceTable.IdOf(parts[0], parts[1]) : ResourceTable.IdOf(defType, parts[0]);
        }

        public string GetResourceEntryName(int resid) => ResourceTable.TryGetName(resid, out _, out var name) ? name : throw new NotFoundException($"Unable to find resource ID #0x{resid:x}");
        public string GetResourceTypeName(int resid) => ResourceTable.TryGetName(resid, out var type, out _) ? type : throw new NotFoundException($"Unable to find resource ID #0x{resid:x}");
        /// <summary>
        /// Every ID is reported under the app's package name, whereas Android returns the package
        /// that owns the ID.
        /// </summary>
        public string GetResourcePackageName(int resid) => Context.PackageNameValue;
        public string GetResourceName(int resid) => $"{GetResourcePackageName(resid)}:{GetResourceTypeName(resid)}/{GetResourceEntryName(resid)}";

        public System.IO.Stream OpenRawResource(int id) => ResourceTable.OpenFile(id) ?? throw new NotFoundException($"Resource ID #0x{id:x}");
    }

    /// <summary>Java's String.format over .NET: %s %d %f %x %c %b %% %n with index ($), flags, width and precision.</summary>
    public static class JavaFormat
    {
        private static readonly Regex Spec = new Regex(@"%(\d+\$)?([-#+ 0,(<]*)?(\d+)?(\.\d+)?([sSdfeExXcCbBon%])");

        public static string Format(string format, params object[] args)
        {
            if (format == null) return null;
            args = (args ?? new object[0]).Select(Java.Lang.Object.Unwrap).ToArray();
            int next = 0;
            return Spec.Replace(format, m =>
            {
                var conv = m.Groups[5].Value[0];
                if (conv == '%') return "%";
                if (conv == 'n') return "\n";
                var index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value.TrimEnd('$')) - 1 : next++;
                if (index < 0 || index >= args.Length) throw new FormatException("Missing format argument for " + m.Value);
                var arg = args[index];
                var flags = m.Groups[2].Value;
                var precision = m.Groups[4].Success ? int.Parse(m.Groups[4].Value.Substring(1)) : -1;
                var inv = CultureInfo.CurrentCulture;
                // %x widens its argument to long first, so an int of -1 prints sixteen f digits
                // where Java's String.format prints eight.
                string s = conv switch
                {
                    's' or 'S' => precision >= 0 && $"{arg ?? "null"}".Length > precision ? $"{arg ?? "null"}".Substring(0, precision) : $"{arg ?? "null"}",
                    'd' => string.Format(inv, flags.Contains(',') ? "{0:N0}" : "{0:D}", Convert.ToInt64(arg)),
                    'o' => Convert.ToString(Convert.ToInt64(arg), 8),
                    'x' or 'X' => Convert.ToInt64(arg).ToString(conv == 'x' ? "x" : "X"),
                    'f' => Math.Round(Convert.ToDouble(arg), precision < 0 ? 6 : Math.Min(15, precision), MidpointRounding.AwayFromZero).ToString((flags.Contains(',') ? "N" : "F") + (precision < 0 ? 6 : precision), inv),
                    'e' or 'E' => Convert.ToDouble(arg).ToString((conv == 'e' ? "e" : "E") + (precision < 0 ? 6 : precision), inv),
                    'c' or 'C' => arg is char c ? c.ToString() : char.ConvertFromUtf32(Convert.ToInt32(arg)),
                    'b' or 'B' => arg == null ? "false" : arg is bool b ? (b ? "true" : "false") : "true",
                    _ => $"{arg}"
                };
                if (char.IsUpper(conv) && conv != 'X' && conv != 'E') s = s.ToUpperInvariant();
                if (flags.Contains('+') && (conv == 'd' || conv == 'f') && !s.StartsWith("-")) s = "+" + s;
                if (m.Groups[3].Success)
                {
                    var width = int.Parse(m.Groups[3].Value);
                    if (flags.Contains('-')) s = s.PadRight(width);
                    else if (flags.Contains('0') && s.StartsWith("-")) s = "-" + s.Substring(1).PadLeft(width - 1, '0');
                    else s = s.PadLeft(width, flags.Contains('0') ? '0' : ' ');
                }
                return s;
            });
        }
    }
}

namespace Android.Util
{
    public enum DisplayMetricsDensity { Low = 120, Medium = 160, Default = 160, Tv = 213, High = 240, Xhigh = 320, Xxhigh = 480, Xxxhigh = 640 }

    public partial class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 2f;
        public DisplayMetricsDensity DensityDpi { get; set; } = DisplayMetricsDensity.Xhigh;
        public float ScaledDensity { get; set; } = 2f;
        public float Xdpi { get; set; } = 320f;
        public float Ydpi { get; set; } = 320f;
        public void SetTo(DisplayMetrics o)
        {
            WidthPixels = o.WidthPixels; HeightPixels = o.HeightPixels; Density = o.Density; DensityDpi = o.DensityDpi;
            ScaledDensity = o.ScaledDensity; Xdpi = o.Xdpi; Ydpi = o.Ydpi;
        }
    }
}
