// Stand-in for the Android framework (Mono.Android): Android.Webkit. A WebView loads file:// and
// local http pages (after the current message), keeps their title, text and links, and shows the
// text and the links (TextViews with id android:id/text1; a tap follows the link through the
// WebViewClient) as its children; history for CanGoBack/GoBack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Webkit
{
    /// <summary>
    /// Imitates Android.Webkit without a browser engine. A WebView reads pages from assets, files
    /// or a loopback server on a posted message, drops any load overtaken by a newer one, and
    /// reports progress and errors to its clients.
    /// </summary>
    public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8, File = -13, FileNotFound = -14 }

    public enum CacheModes { Default = -1, NoCache = 2, CacheElseNetwork = 1, CacheOnly = 3 }

    public partial class WebSettings : Java.Lang.Object
    {
        /// <summary>
        /// JavaScriptEnabled is only stored; no script runs in this stub.
        /// </summary>
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool AllowFileAccess { get; set; } = true;
        public CacheModes CacheMode { get; set; } = CacheModes.Default;
        public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 13) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0 Mobile Safari/537.36";
        public int TextZoom { get; set; } = 100;
        /// <summary>
        /// The argument is ignored here.
        /// </summary>
        public void SetSupportZoom(bool support) { }
    }

    public partial interface IWebResourceRequest : Android.Runtime.IJavaObject
    {
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
        bool HasGesture { get; }
        string Method { get; }
    }

    internal sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url) { Url = Android.Net.Uri.Parse(url); }
        public Android.Net.Uri Url { get; }
        /// <summary>
        /// Every request here claims the main frame, a user gesture and GET.
        /// </summary>
        public bool IsForMainFrame => true;
        public bool HasGesture => true;
        public string Method => "GET";
    }

    public partial class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(ClientError code, string description) { ErrorCode = code; Description = description; }
        public ClientError ErrorCode { get; }
        public string Description { get; }
    }

    public partial class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request.Url?.ToString());
        public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnLoadResource(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) =>
            OnReceivedError(view, error.ErrorCode, error.Description, request.Url?.ToString());
    }

    public partial class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual void OnReceivedTitle(WebView view, string title) { }
    }

    public partial class WebView : ViewGroup
    {
        private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly List<string> history = new List<string>();
        private readonly List<(string Href, string Text)> links = new List<(string, string)>();
        private WebViewClient client;
        private WebChromeClient chrome;
        private int generation;

        public WebView(Context context) : base(context) { }
        public WebView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string OriginalUrl => history.FirstOrDefault();
        public string Title { get; private set; }
        /// <summary>The text of the page (tags stripped).</summary>
        public string PageText { get; private set; } = "";
        public IReadOnlyList<string> Links => links.Select(l => l.Href).ToList();
        public int Progress { get; private set; }
        public WebViewClient WebViewClient => client;
        public WebChromeClient WebChromeClient => chrome;
        public void SetWebViewClient(WebViewClient client) => this.client = client;
        public void SetWebChromeClient(WebChromeClient client) => chrome = client;

        public void LoadUrl(string url) => Navigate(url, true);
        /// <summary>
        /// The extra headers are dropped here.
        /// </summary>
        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders) => LoadUrl(url);
        public void LoadData(string data, string mimeType, string encoding) => Show("data:", data);
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Show(baseUrl ?? "about:blank", data);
        public void Reload() { if (Url != null) Navigate(Url, false); }
        /// <summary>
        /// Only a load that is still waiting to be shown is dropped.
        /// </summary>
        public void StopLoading() => generation++;
        public bool CanGoBack() => history.Count > 1;
        /// <summary>
        /// There is no forward history here: CanGoForward is always false and GoForward does
        /// nothing.
        /// </summary>
        public bool CanGoForward() => false;
        public void GoForward() { }
        public void ClearCache(bool includeDiskFiles) { }
        public void ClearHistory() { if (history.Count > 1) history.RemoveRange(0, history.Count - 1); }
        public void Destroy() { generation++; client = null; chrome = null; }
        public void OnPause() { }
        public void OnResume() { }

        public void GoBack()
        {
            if (!CanGoBack()) return;
            history.RemoveAt(history.Count - 1);
            Navigate(history[history.Count - 1], false);
        }

        /// <summary>The user taps a link of the page: the client may take it, else it loads here.</summary>
        public void ClickLink(string href)
        {
            var url = Resolve(href);
            if (client != null && client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url))) return;
            LoadUrl(url);
        }

        private string Resolve(string href)
        {
            if (Url == null || href.Contains(':')) return href;
            return System.Uri.TryCreate(new System.Uri(Url), href, out var abs) ? abs.ToString() : href;
        }

        private void Navigate(string url, bool push)
        {
            if (push && (history.Count == 0 || history[history.Count - 1] != url)) history.Add(url);
            var token = ++generation;
            Url = url;
            UiThread.Post(() =>
            {
                if (token != generation) return;
                client?.OnPageStarted(this, url, null);
                SetProgress(10);
                string html;
                try
                {
                    html = Fetch(url);
                }
                catch (Exception e)
                {
                    var code = e is FileNotFoundException || e is DirectoryNotFoundException ? ClientError.FileNotFound
                        : e is System.Net.Http.HttpRequestException ? ClientError.HostLookup : ClientError.Unknown;
                    client?.OnReceivedError(this, new WebResourceRequest(url), new WebResourceError(code, e.Message));
                    html = "";
                }
                if (token != generation) return;
                Show(url, html);
                SetProgress(100);
                client?.OnPageFinished(this, url);
            }, 0);
        }

        private static string Fetch(string url)
        {
            if (url.StartsWith("about:")) return "";
            const string assets = "file:///android_asset/";
            if (url.StartsWith(assets))
            {
                var name = "Assets/" + System.Uri.UnescapeDataString(url.Substring(assets.Length).Split('#', '?')[0]);
                using var stream = Android.Content.Res.ResourceTable.App?.GetManifestResourceStream(name) ?? throw new FileNotFoundException(name);
                return new StreamReader(stream).ReadToEnd();
            }
            if (url.StartsWith("file://")) return File.ReadAllText(new System.Uri(url).LocalPath);
            var uri = new System.Uri(url);
            // Any other http or https host fails here as a host-lookup error with no network
            // request made, where Android would fetch the page.
            if ((uri.Scheme == "http" || uri.Scheme == "https") && (uri.IsLoopback || uri.Host == "localhost"))
                return Http.GetStringAsync(uri).GetAwaiter().GetResult();
            throw new System.Net.Http.HttpRequestException($"net::ERR_NAME_NOT_RESOLVED ({uri.Host})");
        }

        private void SetProgress(int progress)
        {
            Progress = progress;
            chrome?.OnProgressChanged(this, progress);
        }

        private void Show(string url, string html)
        {
            Url = url;
            var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : url;
            links.Clear();
            foreach (Match m in Regex.Matches(html, @"<a\s[^>]*href\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                links.Add((WebUtility.HtmlDecode(m.Groups[1].Value), Strip(m.Groups[2].Value)));
            var body = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            PageText = Strip(body);
            chrome?.OnReceivedTitle(this, Title);
            RemoveAllViews();
            AddView(new TextView(Context) { Text = PageText });
            foreach (var (href, text) in links)
            {
                var link = new TextView(Context) { Id = Android.Resource.Id.Text1, Text = $"{text} <{href}>", Clickable = true };
                link.Click += (s, e) => ClickLink(href);
                AddView(link);
            }
        }

        private static string Strip(string html) =>
            WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]+>", " "), @"\s+", " ")).Trim();
    }

    public sealed partial class MailTo : Java.Lang.Object
    {
        public const string MailtoScheme = "mailto:";
        private readonly Dictionary<string, string> headers;

        private MailTo(Dictionary<string, string> headers) { this.headers = headers; }

        public string To => Get("to");
        public string Cc => Get("cc");
        public string Subject => Get("subject");
        public string Body => Get("body");
        public IDictionary<string, string> Headers => headers;
        private string Get(string key) => headers.TryGetValue(key, out var v) ? v : null;

        public static bool IsMailTo(string url) => url != null && url.StartsWith(MailtoScheme, StringComparison.OrdinalIgnoreCase);

        public static MailTo Parse(string url)
        {
            if (!IsMailTo(url)) throw new Java.Lang.IllegalArgumentException("Not a mailto scheme");
            var rest = url.Substring(MailtoScheme.Length);
            var q = rest.IndexOf('?');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var to = Uri.UnescapeDataString(q < 0 ? rest : rest.Substring(0, q));
            if (q >= 0)
                foreach (var pair in rest.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    headers[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
            if (headers.TryGetValue("to", out var more) && more.Length > 0) to = to.Length > 0 ? to + ", " + more : more;
            headers["to"] = to;
            return new MailTo(headers);
        }

        public override string ToString() => MailtoScheme + To;
    }
}
