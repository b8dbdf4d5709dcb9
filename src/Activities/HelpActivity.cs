/*
 * Shows a help page in a WebView whose toolbar title and starting URL come from the launching
 * Intent's extras. Two nested clients turn WebView callbacks into C# events. The chrome client
 * reports load progress, which drives a progress bar in the toolbar. The view client keeps
 * ordinary links in the same WebView and hands mailto links to the activity, which opens an email
 * app. The activity subscribes to both events in OnCreate and unsubscribes in OnDestroy.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Babel.Android.Utils;
using System;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    [Activity(Theme = "@style/BabelAppTheme")]
    public class HelpActivity: BaseAppCompatActivity
    {
        /// <summary>
        /// Intent extra key for the string resource id of the toolbar title, read as an int with 0
        /// as the default.
        /// </summary>
        public const string TITLE_ID = "TITLE_ID";
        /// <summary>
        /// Intent extra key for the address loaded when the activity is created.
        /// </summary>
        public const string URL = "URL";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private Toolbar toolbar;
        private WebView webView;
        private ProgressBar toolbarProgress;

        private CustomWebViewClient webViewClient;
        
        private CustomWebChromeClient webChromeClient;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.HelpActivity);

            toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back_24dp);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetTitle(Intent.GetIntExtra(TITLE_ID, 0));

            toolbarProgress = FindViewById<ProgressBar>(Resource.Id.toolbarProgress);
            
            webChromeClient = new CustomWebChromeClient();
            webChromeClient.ProgressChanged += WebChromeClientOnProgressChanged;

            webViewClient = new CustomWebViewClient();
            webViewClient.MailTo += WebViewClientOnMailTo;

            webView = FindViewById<WebView>(Resource.Id.webView);
            webView.Settings.JavaScriptEnabled = true;
            // Clearing the cache and history before loading makes each opening fetch the page
            // again, and back navigation starts from this page.
            webView.ClearCache(true);
            webView.ClearHistory();
            webView.SetWebViewClient(webViewClient);
            webView.SetWebChromeClient(webChromeClient);
            webView.LoadUrl(Intent.GetStringExtra(URL));
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Removing the handlers here stops the clients from holding references to this
            // activity after it is destroyed.
            webChromeClient.ProgressChanged -= WebChromeClientOnProgressChanged;
            webViewClient.MailTo -= WebViewClientOnMailTo;
        }

        public override void OnBackPressed()
        {
            // Back first steps through pages visited inside the WebView, and closes the activity
            // only when there is no earlier page.
            if (webView.CanGoBack())
            {
                webView.GoBack();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        private void WebChromeClientOnProgressChanged(object sender, int progress)
        {
            try
            {
                // Progress 0 shows an indeterminate bar. A value of 40 shows a determinate bar at
                // 40, and 100 hides the bar.
                toolbarProgress.Indeterminate = progress == 0;
                toolbarProgress.SetProgress(progress, true);
                toolbarProgress.Visibility = progress == 100 ? ViewStates.Gone : ViewStates.Visible;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void WebViewClientOnMailTo(object sender, string url)
        {
            try
            {
                // The parsed recipient goes into ExtraEmail, and the full mailto URI becomes the
                // data of an ActionSendto intent so that email apps can handle it. Any failure,
                // including having no app that can handle it, is logged and reported in a short
                // toast.
                var uri = MailTo.Parse(url);
                var intent = new Intent(Intent.ActionSendto);
                intent.PutExtra(Intent.ExtraEmail, new[] { uri.To });
                intent.SetData(global::Android.Net.Uri.Parse(url));
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                DataUtils.ShowToast(this, GetString(Resource.String.st_feedback_result_error) + " " + GetString(Resource.String.st_feedback_result_error_cause3), ToastLength.Short);
            }
        }
        
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar's up arrow closes the activity at once, skipping the web history; the
            // base handler still runs afterwards.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                Finish();
            }

            return base.OnOptionsItemSelected(item);
        }

        private class CustomWebViewClient : global::Android.Webkit.WebViewClient
        {
            public event EventHandler<string> MailTo;
            
            public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, string url)
            {
                // Only URLs beginning with the lowercase "mailto:" prefix are passed out through
                // the MailTo event.
                if (url.StartsWith("mailto:"))
                {
                    MailTo?.Invoke(view, url);
                }
                else
                {
                    // Other links load in the same WebView instead of opening an external browser.
                    view.LoadUrl(url);
                }

                // Intercept and handle the URL on my own; true means do not follow
                return true;
            }
        }

        private class CustomWebChromeClient : global::Android.Webkit.WebChromeClient
        {
            public event EventHandler<int> ProgressChanged;
            public int Progress { get; private set; }

            public override void OnProgressChanged(WebView view, int newProgress)
            {
                base.OnProgressChanged(view, newProgress);
                Progress = newProgress;
                // The WebView is passed as the sender, and subscribers receive the raw progress
                // value from 0 to 100.
                ProgressChanged?.Invoke(view, newProgress);
            }
        }
    }
}
