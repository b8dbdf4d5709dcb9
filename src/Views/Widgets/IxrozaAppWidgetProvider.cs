using Android.App;
using Android.Appwidget;
using Android.Content;
using Android.Media;
using Babel.Android.Services;
using Babel.Android.Services.Receivers;
using NLog;

namespace Babel.Android.Views.Widgets
{
    /// <summary>
    /// The player widget. The playback service sends it the book shown and whether it plays; the
    /// last values are kept here for the widget to draw.
    /// </summary>
    [BroadcastReceiver(Label = "@string/app_name", Exported = true)]
    [IntentFilter(new[] { AppWidgetManager.ActionAppwidgetUpdate })]
    public class IxrozaAppWidgetProvider : AppWidgetProvider
    {
        public const string ACTION_WIDGET_UPDATE_STATE = "ACTION_WIDGET_UPDATE_STATE";
        public const string ACTION_WIDGET_UPDATE_METADATA = "ACTION_WIDGET_UPDATE_METADATA";
        public const string ACTION_WIDGET_CLEAR = "ACTION_WIDGET_CLEAR";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static bool IsPlaying { get; private set; }
        public static string Title { get; private set; }
        public static string Subtitle { get; private set; }
        public static string ArtPath { get; private set; }
        public static long TrackNumber { get; private set; }
        public static long NumTracks { get; private set; }

        public static bool IsWidgetEnabled(Context context)
        {
            var component = new ComponentName(context, Java.Lang.Class.FromType(typeof(IxrozaAppWidgetProvider)).Name);
            return AppWidgetManager.GetInstance(context)?.GetAppWidgetIds(component)?.Length > 0;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            switch (intent?.Action)
            {
                case ACTION_WIDGET_UPDATE_STATE:
                    IsPlaying = intent.GetBooleanExtra(BackgroundAudioService.METADATA_PLAYBACK_STATE_INTERNAL, false);
                    break;
                case ACTION_WIDGET_UPDATE_METADATA:
                    ArtPath = intent.GetStringExtra(BackgroundAudioService.METADATA_ALBUM_ART_URI_INTERNAL);
                    Title = intent.GetStringExtra(MediaMetadata.MetadataKeyDisplayTitle);
                    Subtitle = intent.GetStringExtra(MediaMetadata.MetadataKeyDisplaySubtitle);
                    TrackNumber = intent.GetLongExtra(MediaMetadata.MetadataKeyTrackNumber, 0);
                    NumTracks = intent.GetLongExtra(MediaMetadata.MetadataKeyNumTracks, 0);
                    break;
                case ACTION_WIDGET_CLEAR:
                    IsPlaying = false;
                    Title = Subtitle = ArtPath = null;
                    TrackNumber = NumTracks = 0;
                    break;
                default:
                    base.OnReceive(context, intent);
                    return;
            }

            Logger.Debug($"[OnReceive] {intent.Action} Title={Title} Subtitle={Subtitle} {TrackNumber}/{NumTracks} IsPlaying={IsPlaying}");
        }

        /// <summary>
        /// A new or refreshed widget asks the running playback service for its current state.
        /// </summary>
        public override void OnUpdate(Context context, AppWidgetManager appWidgetManager, int[] appWidgetIds)
        {
            context.SendBroadcast(new Intent(PlayerReceiver.UPDATE_WIDGET).SetPackage(context.PackageName));
        }
    }
}
