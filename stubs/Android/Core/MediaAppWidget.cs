// Stand-in for the Android framework (Mono.Android): Android.Appwidget and RemoteViews. The home
// screen has no widget until the host adds one (AppWidgetManager.AddWidget), which then tells its
// provider; the views a provider sends are kept for the host to print.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Widget;

namespace Android.Appwidget
{
    public partial class AppWidgetManager : Java.Lang.Object
    {
        public const string ActionAppwidgetUpdate = "android.appwidget.action.APPWIDGET_UPDATE";
        public const string ActionAppwidgetEnabled = "android.appwidget.action.APPWIDGET_ENABLED";
        public const string ExtraAppwidgetIds = "appWidgetIds";

        private static readonly AppWidgetManager Instance = new AppWidgetManager();
        private static readonly Dictionary<int, ComponentName> Widgets = new Dictionary<int, ComponentName>();
        private static readonly SortedDictionary<int, RemoteViews> Views = new SortedDictionary<int, RemoteViews>();
        private static int lastId;

        private AppWidgetManager() { }

        public static AppWidgetManager GetInstance(Context context) => Instance;

        /// <summary>Host side: the user puts a widget of this provider on the home screen; the provider
        /// hears APPWIDGET_ENABLED (first one) and APPWIDGET_UPDATE. Returns the widget id.</summary>
        public static int AddWidget(ComponentName provider)
        {
            int id;
            bool first;
            lock (Widgets)
            {
                first = !Widgets.ContainsValue(provider);
                Widgets[id = ++lastId] = provider;
            }
            if (first)
                Application.Context.SendBroadcast(new Intent(ActionAppwidgetEnabled).SetComponent(provider));
            Application.Context.SendBroadcast(new Intent(ActionAppwidgetUpdate).SetComponent(provider).PutExtra(ExtraAppwidgetIds, new[] { id }));
            return id;
        }

        public int[] GetAppWidgetIds(ComponentName provider)
        {
            lock (Widgets)
                return Widgets.Where(w => w.Value.Equals(provider)).Select(w => w.Key).ToArray();
        }

        public void UpdateAppWidget(int[] appWidgetIds, RemoteViews views)
        {
            lock (Widgets)
                foreach (var id in appWidgetIds ?? new int[0])
                    Views[id] = views;
        }

        /// <summary>Host side: what each widget on the home screen shows.</summary>
        public static List<KeyValuePair<int, RemoteViews>> Shown()
        {
            lock (Widgets)
                return Views.ToList();
        }
    }

    public partial class AppWidgetProvider : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            switch (intent?.Action)
            {
                case AppWidgetManager.ActionAppwidgetUpdate:
                    var ids = intent.GetIntArrayExtra(AppWidgetManager.ExtraAppwidgetIds);
                    if (ids != null && ids.Length > 0)
                        OnUpdate(context, AppWidgetManager.GetInstance(context), ids);
                    break;
                case AppWidgetManager.ActionAppwidgetEnabled:
                    OnEnabled(context);
                    break;
            }
        }

        public virtual void OnUpdate(Context context, AppWidgetManager appWidgetManager, int[] appWidgetIds) { }
        public virtual void OnEnabled(Context context) { }
    }
}

namespace Android.Widget
{
    public partial class RemoteViews : Java.Lang.Object
    {
        public RemoteViews(string packageName, int layoutId) { }

        /// <summary>Host side: the text or drawable id set on each view, in the order set.</summary>
        public List<KeyValuePair<int, object>> Values { get; } = new List<KeyValuePair<int, object>>();

        public void SetTextViewText(int viewId, string text) => Set(viewId, text);
        public void SetImageViewResource(int viewId, int srcId) => Set(viewId, srcId);

        /// <summary>Host side: what a tap on each view sends.</summary>
        public Dictionary<int, PendingIntent> Clicks { get; } = new Dictionary<int, PendingIntent>();

        public void SetOnClickPendingIntent(int viewId, PendingIntent pendingIntent) => Clicks[viewId] = pendingIntent;

        private void Set(int viewId, object value)
        {
            Values.RemoveAll(v => v.Key == viewId);
            Values.Add(new KeyValuePair<int, object>(viewId, value));
        }
    }
}
