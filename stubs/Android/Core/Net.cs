// Stand-in for the Android framework (Mono.Android): Android.Net.Uri, parsed and built as Android
// does (the string is kept as given; Path and query values come back decoded).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Android.Net
{
    public partial class Uri : Java.Lang.Object, Android.OS.IParcelable, Java.Lang.IComparable
    {
        private readonly string text;

        private Uri(string text, string scheme, string encodedSsp, string encodedAuthority, string encodedPath, string encodedQuery, string encodedFragment, bool hierarchical)
        {
            this.text = text;
            Scheme = scheme;
            EncodedSchemeSpecificPart = encodedSsp;
            EncodedAuthority = encodedAuthority;
            EncodedPath = encodedPath;
            EncodedQuery = encodedQuery;
            EncodedFragment = encodedFragment;
            IsHierarchical = hierarchical;
        }

        public static readonly Uri Empty = Parse("");

        public string Scheme { get; }
        public string EncodedSchemeSpecificPart { get; }
        public string SchemeSpecificPart => Decode(EncodedSchemeSpecificPart);
        public string EncodedAuthority { get; }
        public string Authority => Decode(EncodedAuthority);
        public string EncodedPath { get; }
        public string Path => Decode(EncodedPath);
        public string EncodedQuery { get; }
        public string Query => Decode(EncodedQuery);
        public string EncodedFragment { get; }
        public string Fragment => Decode(EncodedFragment);
        public bool IsHierarchical { get; }
        public bool IsOpaque => !IsHierarchical;
        public bool IsAbsolute => Scheme != null;
        public bool IsRelative => Scheme == null;

        public string UserInfo => Authority?.Contains('@') == true ? Authority.Substring(0, Authority.LastIndexOf('@')) : null;
        public string Host
        {
            get
            {
                var a = Authority;
                if (a == null) return null;
                a = a.Substring(a.LastIndexOf('@') + 1);
                var colon = a.LastIndexOf(':');
                return colon >= 0 && !a.EndsWith("]") ? a.Substring(0, colon) : a;
            }
        }
        public int Port
        {
            get
            {
                var a = Authority;
                var colon = a?.LastIndexOf(':') ?? -1;
                return colon >= 0 && int.TryParse(a.Substring(colon + 1), out var p) ? p : -1;
            }
        }

        public IList<string> PathSegments => (Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        public string LastPathSegment => PathSegments.LastOrDefault();

        private IEnumerable<(string Key, string Value)> QueryPairs() =>
            string.IsNullOrEmpty(EncodedQuery) ? Enumerable.Empty<(string, string)>() :
            EncodedQuery.Split('&').Select(p =>
            {
                var i = p.IndexOf('=');
                return i < 0 ? (Decode(p), "") : (Decode(p.Substring(0, i)), Decode(p.Substring(i + 1).Replace('+', ' ')));
            });

        public string GetQueryParameter(string key)
        {
            if (IsOpaque) throw new Java.Lang.UnsupportedOperationException("This isn't a hierarchical URI.");
            // A null key finds nothing here and gives null, while Android throws
            // NullPointerException for a null key.
            return QueryPairs().Where(p => p.Key == key).Select(p => p.Value).FirstOrDefault();
        }

        /// <summary>
        /// An opaque URI has no query here, so this gives an empty list, while Android throws
        /// UnsupportedOperationException for an opaque URI.
        /// </summary>
        public IList<string> GetQueryParameters(string key) => QueryPairs().Where(p => p.Key == key).Select(p => p.Value).ToList();
        /// <summary>
        /// For an opaque URI this is also empty here, while Android throws
        /// UnsupportedOperationException.
        /// </summary>
        public ICollection<string> QueryParameterNames => QueryPairs().Select(p => p.Key).Distinct().ToList();
        public bool GetBooleanQueryParameter(string key, bool defaultValue)
        {
            var v = GetQueryParameter(key);
            return v == null ? defaultValue : v.ToLowerInvariant() != "false" && v != "0";
        }

        public static Uri Parse(string uriString)
        {
            if (uriString == null) throw new Java.Lang.NullPointerException("uriString");
            var s = uriString;
            string scheme = null;
            var colon = s.IndexOf(':');
            if (colon > 0 && s.IndexOfAny(new[] { '/', '?', '#' }) is var stop && (stop < 0 || colon < stop))
                scheme = s.Substring(0, colon);
            var rest = scheme == null ? s : s.Substring(colon + 1);
            string fragment = null;
            var hash = rest.IndexOf('#');
            if (hash >= 0) { fragment = rest.Substring(hash + 1); rest = rest.Substring(0, hash); }
            var ssp = rest;
            var hierarchical = scheme == null || rest.StartsWith("/");
            if (!hierarchical) return new Uri(s, scheme, ssp, null, null, null, fragment, false);
            string query = null;
            var q = rest.IndexOf('?');
            if (q >= 0) { query = rest.Substring(q + 1); rest = rest.Substring(0, q); }
            string authority = null;
            if (rest.StartsWith("//"))
            {
                var end = rest.IndexOf('/', 2);
                authority = end < 0 ? rest.Substring(2) : rest.Substring(2, end - 2);
                rest = end < 0 ? "" : rest.Substring(end);
            }
            return new Uri(s, scheme, ssp, authority, rest, query, fragment, true);
        }

        public static Uri FromFile(Java.IO.File file) =>
            new Builder().Scheme("file").Authority("").Path(file.AbsolutePath).Build();

        public static Uri FromParts(string scheme, string ssp, string fragment) =>
            Parse(scheme + ":" + Encode(ssp) + (fragment == null ? "" : "#" + Encode(fragment)));

        public static Uri WithAppendedPath(Uri baseUri, string pathSegment) => baseUri.BuildUpon().AppendEncodedPath(pathSegment).Build();

        public Builder BuildUpon()
        {
            var b = new Builder().Scheme(Scheme);
            if (IsOpaque) return b.EncodedOpaquePart(EncodedSchemeSpecificPart).EncodedFragment(EncodedFragment);
            return b.EncodedAuthority(EncodedAuthority).EncodedPath(EncodedPath).EncodedQuery(EncodedQuery).EncodedFragment(EncodedFragment);
        }

        public Uri NormalizeScheme() => Scheme == null || Scheme == Scheme.ToLowerInvariant() ? this : BuildUpon().Scheme(Scheme.ToLowerInvariant()).Build();

        private const string HexDigits = "0123456789ABCDEF";

        /// <summary>Percent-encodes all but letters, digits, "_-!.~'()*" and the allowed characters.</summary>
        public static string Encode(string s) => Encode(s, null);

        public static string Encode(string s, string allow)
        {
            if (s == null) return null;
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                var c = (char)b;
                if (b < 128 && (char.IsLetterOrDigit(c) || "_-!.~'()*".IndexOf(c) >= 0 || allow != null && allow.IndexOf(c) >= 0))
                    sb.Append(c);
                else
                    sb.Append('%').Append(HexDigits[b >> 4]).Append(HexDigits[b & 15]);
            }
            return sb.ToString();
        }

        public static string Decode(string s)
        {
            if (s == null) return null;
            if (s.IndexOf('%') < 0) return s;
            var bytes = new List<byte>();
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '%' && i + 2 < s.Length && IsHex(s[i + 1]) && IsHex(s[i + 2]))
                {
                    bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                    i += 2;
                    continue;
                }
                if (bytes.Count > 0) { sb.Append(Encoding.UTF8.GetString(bytes.ToArray())); bytes.Clear(); }
                sb.Append(s[i]);
            }
            if (bytes.Count > 0) sb.Append(Encoding.UTF8.GetString(bytes.ToArray()));
            return sb.ToString();
        }

        private static bool IsHex(char c) => c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';

        public int CompareTo(Java.Lang.Object o) => string.CompareOrdinal(ToString(), o?.ToString());
        public override string ToString() => text;
        public override bool Equals(object obj) => obj is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();

        public sealed partial class Builder : Java.Lang.Object
        {
            private string scheme, opaque, authority, path, query, fragment;

            public Builder Scheme(string value) { scheme = value; return this; }
            public Builder OpaquePart(string value) { opaque = Encode(value); return this; }
            public Builder EncodedOpaquePart(string value) { opaque = value; return this; }
            public Builder Authority(string value) { opaque = null; authority = Encode(value, "@:[]"); return this; }
            public Builder EncodedAuthority(string value) { opaque = null; authority = value; return this; }
            public Builder Path(string value) { opaque = null; path = Encode(value, "/"); return this; }
            public Builder EncodedPath(string value) { opaque = null; path = value; return this; }
            public Builder AppendPath(string newSegment) => AppendEncodedPath(Encode(newSegment));
            public Builder AppendEncodedPath(string newSegment)
            {
                opaque = null;
                // Here slashes are trimmed on both sides of the join, so appending "/b" to "/a/"
                // gives "/a/b". Android adds a slash only when the old path lacks a trailing one
                // and keeps the segment's leading slash, which gives "/a//b".
                if (string.IsNullOrEmpty(path)) path = "/" + newSegment.TrimStart('/');
                else path = path.TrimEnd('/') + "/" + newSegment.TrimStart('/');
                return this;
            }
            public Builder Query(string value) { opaque = null; query = Encode(value, "=&"); return this; }
            public Builder EncodedQuery(string value) { opaque = null; query = value; return this; }
            public Builder AppendQueryParameter(string key, string value)
            {
                opaque = null;
                var pair = Encode(key) + "=" + Encode(value);
                query = string.IsNullOrEmpty(query) ? pair : query + "&" + pair;
                return this;
            }
            public Builder ClearQuery() { query = null; return this; }
            public Builder Fragment(string value) { fragment = Encode(value); return this; }
            public Builder EncodedFragment(string value) { fragment = value; return this; }

            public Uri Build()
            {
                var sb = new StringBuilder();
                if (scheme != null) sb.Append(scheme).Append(':');
                // An opaque part without a scheme is built and parsed here, while Android's build
                // throws UnsupportedOperationException because an opaque URI must have a scheme.
                if (opaque != null)
                {
                    sb.Append(opaque);
                    if (fragment != null) sb.Append('#').Append(fragment);
                    return Parse(sb.ToString());
                }
                if (authority != null) sb.Append("//").Append(authority);
                var p = path ?? "";
                if (authority != null && p.Length > 0 && !p.StartsWith("/")) p = "/" + p;
                sb.Append(p);
                if (query != null) sb.Append('?').Append(query);
                if (fragment != null) sb.Append('#').Append(fragment);
                return Parse(sb.ToString());
            }

            public override string ToString() => Build().ToString();
        }
    }
}

namespace AndroidX.Core.Net
{
    public static partial class UriKt
    {
        public static Android.Net.Uri ToUri(string str) => Android.Net.Uri.Parse(str);
        public static Java.IO.File ToFile(Android.Net.Uri uri) =>
            uri.Scheme == "file" ? new Java.IO.File(uri.Path) : throw new Java.Lang.IllegalArgumentException("Uri lacks 'file' scheme: " + uri);
    }
}
