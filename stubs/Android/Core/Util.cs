// Stand-in for the Android framework (Mono.Android): Android.Util (Log to standard error, Base64 as
// Android encodes it) and Android.Provider / Android.Database (Settings actions, MediaStore uris
// and columns, a cursor over rows in memory: nothing is indexed here, so queries come back empty).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Android.Util
{
    public enum LogPriority { Verbose = 2, Debug = 3, Info = 4, Warn = 5, Error = 6, Assert = 7 }

    public static partial class Log
    {
        /// <summary>Lowest priority written (host setting).</summary>
        public static LogPriority MinimumPriority { get; set; } = LogPriority.Debug;

        /// <summary>
        /// The tag is ignored, and the threshold is one global setting that starts at Debug;
        /// Android checks a level per tag, with Info as the default.
        /// </summary>
        public static bool IsLoggable(string tag, LogPriority level) => level >= MinimumPriority;

        public static int WriteLine(LogPriority priority, string tag, string msg)
        {
            // Messages below MinimumPriority are dropped and 0 is returned, while Android's Log
            // writes every priority to logcat and leaves filtering to IsLoggable and the reader.
            if (priority < MinimumPriority) return 0;
            var line = $"{DateTime.Now:HH:mm:ss.fff} {"??VDIWEA"[(int)priority]}/{tag}: {msg}";
            lock (Console.Error) Console.Error.WriteLine(line);
            return line.Length;
        }

        public static int Verbose(string tag, string msg) => WriteLine(LogPriority.Verbose, tag, msg);
        public static int Debug(string tag, string msg) => WriteLine(LogPriority.Debug, tag, msg);
        public static int Info(string tag, string msg) => WriteLine(LogPriority.Info, tag, msg);
        public static int Warn(string tag, string msg) => WriteLine(LogPriority.Warn, tag, msg);
        public static int Error(string tag, string msg) => WriteLine(LogPriority.Error, tag, msg);
        public static int Wtf(string tag, string msg) => WriteLine(LogPriority.Assert, tag, msg);
        public static int Debug(string tag, string format, params object[] args) => Debug(tag, string.Format(format, args));
        public static int Info(string tag, string format, params object[] args) => Info(tag, string.Format(format, args));
        public static int Warn(string tag, string format, params object[] args) => Warn(tag, string.Format(format, args));
        public static int Error(string tag, string format, params object[] args) => Error(tag, string.Format(format, args));
    }

    public partial interface IAttributeSet : Android.Runtime.IJavaObject { }

    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3, In = 4, Mm = 5 }

    public partial class TypedValue : Java.Lang.Object
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => unit switch
        {
            ComplexUnitType.Dip => value * metrics.Density,
            ComplexUnitType.Sp => value * metrics.ScaledDensity,
            ComplexUnitType.Pt => value * metrics.Xdpi / 72f,
            ComplexUnitType.In => value * metrics.Xdpi,
            ComplexUnitType.Mm => value * metrics.Xdpi / 25.4f,
            _ => value
        };
    }

    [Flags]
    public enum Base64Flags { Default = 0, NoPadding = 1, NoWrap = 2, Crlf = 4, UrlSafe = 8, NoClose = 16 }

    public static partial class Base64
    {
        /// <summary>
        /// The flags are ignored and the standard and URL-safe alphabets are both accepted, whereas
        /// Android decodes '-' and '_' only under UrlSafe.
        /// </summary>
        public static byte[] Decode(string str, Base64Flags flags)
        {
            var s = new string((str ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/').TrimEnd('=');
            try { return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
            catch (FormatException) { throw new Java.Lang.IllegalArgumentException("bad base-64"); }
        }

        public static byte[] Decode(byte[] input, Base64Flags flags) => Decode(Encoding.ASCII.GetString(input), flags);

        public static string EncodeToString(byte[] input, Base64Flags flags)
        {
            var s = Convert.ToBase64String(input);
            if (flags.HasFlag(Base64Flags.UrlSafe)) s = s.Replace('+', '-').Replace('/', '_');
            if (flags.HasFlag(Base64Flags.NoPadding)) s = s.TrimEnd('=');
            if (flags.HasFlag(Base64Flags.NoWrap) || s.Length == 0) return s;
            var eol = flags.HasFlag(Base64Flags.Crlf) ? "\r\n" : "\n";
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i += 76) sb.Append(s, i, Math.Min(76, s.Length - i)).Append(eol);
            return sb.ToString();
        }

        public static byte[] Encode(byte[] input, Base64Flags flags) => Encoding.ASCII.GetBytes(EncodeToString(input, flags));
    }
}

namespace Android.Database
{
    public partial interface ICursor : Java.IO.ICloseable
    {
        int Count { get; }
        int Position { get; }
        int ColumnCount { get; }
        string[] GetColumnNames();
        bool IsClosed { get; }
        bool IsAfterLast { get; }
        bool IsBeforeFirst { get; }
        bool MoveToFirst();
        bool MoveToNext();
        bool MoveToLast();
        bool MoveToPrevious();
        bool MoveToPosition(int position);
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string GetColumnName(int columnIndex);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
        float GetFloat(int columnIndex);
        double GetDouble(int columnIndex);
        bool IsNull(int columnIndex);
    }

    public partial class CursorIndexOutOfBoundsException : Java.Lang.IndexOutOfBoundsException
    {
        public CursorIndexOutOfBoundsException(string message) : base(message) { }
    }

    public partial class MatrixCursor : Java.Lang.Object, ICursor
    {
        private readonly string[] columns;
        private readonly List<object[]> rows = new List<object[]>();

        public MatrixCursor(string[] columnNames) { columns = columnNames ?? new string[0]; }

        /// <summary>
        /// Rows are stored as given with no length check, and a short row reads as null past its
        /// end; Android's MatrixCursor throws IllegalArgumentException when the value count differs
        /// from the column count.
        /// </summary>
        public void AddRow(object[] columnValues) => rows.Add(columnValues);
        public void AddRow(IEnumerable<object> columnValues) => rows.Add(columnValues.ToArray());

        public int Count => rows.Count;
        public int Position { get; private set; } = -1;
        public int ColumnCount => columns.Length;
        public string[] GetColumnNames() => columns;
        public bool IsClosed { get; private set; }
        public bool IsAfterLast => rows.Count == 0 || Position >= rows.Count;
        public bool IsBeforeFirst => rows.Count == 0 || Position < 0;
        public bool MoveToPosition(int position)
        {
            Position = Math.Max(-1, Math.Min(rows.Count, position));
            return Position >= 0 && Position < rows.Count;
        }
        public bool MoveToFirst() => MoveToPosition(0);
        public bool MoveToLast() => MoveToPosition(rows.Count - 1);
        public bool MoveToNext() => MoveToPosition(Position + 1);
        public bool MoveToPrevious() => MoveToPosition(Position - 1);
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public int GetColumnIndexOrThrow(string columnName) =>
            GetColumnIndex(columnName) is var i && i >= 0 ? i : throw new Java.Lang.IllegalArgumentException($"column '{columnName}' does not exist");
        public string GetColumnName(int columnIndex) => columns[columnIndex];

        private object Value(int column)
        {
            if (Position < 0 || Position >= rows.Count)
                throw new CursorIndexOutOfBoundsException($"Index {Position} requested, with a size of {rows.Count}");
            if (column < 0 || column >= columns.Length)
                throw new CursorIndexOutOfBoundsException($"Requested column: {column}, # of columns: {columns.Length}");
            var row = rows[Position];
            return column < row.Length ? row[column] : null;
        }

        public string GetString(int columnIndex) => Value(columnIndex)?.ToString();
        public int GetInt(int columnIndex) => Convert.ToInt32(Value(columnIndex) ?? 0);
        public long GetLong(int columnIndex) => Convert.ToInt64(Value(columnIndex) ?? 0);
        public float GetFloat(int columnIndex) => Convert.ToSingle(Value(columnIndex) ?? 0);
        public double GetDouble(int columnIndex) => Convert.ToDouble(Value(columnIndex) ?? 0);
        public bool IsNull(int columnIndex) => Value(columnIndex) == null;
        public void Close() => IsClosed = true;
    }
}

namespace Android.Provider
{
    public partial class Settings : Java.Lang.Object
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionAppNotificationSettings = "android.settings.APP_NOTIFICATION_SETTINGS";
        public const string ActionManageAllFilesAccessPermission = "android.settings.MANAGE_ALL_FILES_ACCESS_PERMISSION";
        public const string ActionManageAppAllFilesAccessPermission = "android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION";
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
        public const string ActionSettings = "android.settings.SETTINGS";
        public const string ExtraAppPackage = "android.provider.extra.APP_PACKAGE";
        public const string ExtraChannelId = "android.provider.extra.CHANNEL_ID";

        public partial class Secure : Java.Lang.Object
        {
            public const string AndroidId = "android_id";
            /// <summary>
            /// The resolver is ignored: android_id gives one fixed value and every other name gives
            /// null, while Android reads the setting through the resolver.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name) => name == AndroidId ? "1a2b3c4d5e6f7a8b" : null;
        }
    }

    public sealed partial class MediaStore : Java.Lang.Object
    {
        public const string Authority = "media";
        public const string VolumeExternal = "external";
        public const string VolumeExternalPrimary = "external_primary";

        public partial interface IMediaColumns
        {
            public const string Id = "_id";
            public const string Data = "_data";
            public const string DisplayName = "_display_name";
            public const string DocumentId = "document_id";
            public const string MimeType = "mime_type";
            public const string Size = "_size";
            public const string Title = "title";
            public const string Duration = "duration";
            public const string RelativePath = "relative_path";
            public const string DateModified = "date_modified";
        }

        public abstract partial class MediaColumns
        {
            public const string Id = IMediaColumns.Id;
            public const string Data = IMediaColumns.Data;
            public const string DisplayName = IMediaColumns.DisplayName;
            public const string DocumentId = IMediaColumns.DocumentId;
            public const string MimeType = IMediaColumns.MimeType;
            public const string Size = IMediaColumns.Size;
            public const string Title = IMediaColumns.Title;
            public const string Duration = IMediaColumns.Duration;
            public const string RelativePath = IMediaColumns.RelativePath;
            public const string DateModified = IMediaColumns.DateModified;
        }

        public sealed partial class Audio : Java.Lang.Object
        {
            public sealed partial class Media : Java.Lang.Object
            {
                public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/audio/media");
                public static Android.Net.Uri InternalContentUri { get; } = Android.Net.Uri.Parse("content://media/internal/audio/media");
                public static Android.Net.Uri GetContentUri(string volumeName) => Android.Net.Uri.Parse($"content://media/{volumeName}/audio/media");
            }
        }

        public sealed partial class Images : Java.Lang.Object
        {
            public sealed partial class Media : Java.Lang.Object
            {
                public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/images/media");
            }
        }

        public sealed partial class Files : Java.Lang.Object
        {
            public static Android.Net.Uri GetContentUri(string volumeName) => Android.Net.Uri.Parse($"content://media/{volumeName}/file");
        }
    }
}

namespace Android.Gestures
{
    /// <summary>Named by a using of the app only.</summary>
    public partial class Gesture : Java.Lang.Object { }
}
