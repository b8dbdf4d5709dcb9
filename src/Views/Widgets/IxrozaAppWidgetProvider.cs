/*
 * Draws the home-screen player widget from state kept in static properties. OnReceive updates that
 * state from three custom actions (play state, metadata, clear) and then redraws. Any other action
 * goes to AppWidgetProvider's default handling. Draw rebuilds the RemoteViews from the stored
 * values for all instances. OnUpdate also broadcasts UPDATE_WIDGET within the app package to ask
 * for fresh state.
 */
using Android.App;
using Android.Appwidget;
using Android.Content;
using Android.Media;
using Android.Widget;
using Babel.Android.Services;
using Babel.Android.Services.Receivers;
using NLog;

namespace Babel.Android.Views.Widgets
{
    /// <summary>
    /// The player widget. The playback service sends it the book shown and whether it plays; the
    /// last values are kept here and drawn on every widget.
    /// </summary>
    [BroadcastReceiver(Label = "@string/app_name", Exported = true)]
    [IntentFilter(new[] { AppWidgetManager.ActionAppwidgetUpdate })]
    public class IxrozaAppWidgetProvider : AppWidgetProvider
    {
        public const string ACTION_WIDGET_UPDATE_STATE = "ACTION_WIDGET_UPDATE_STATE";
        public const string ACTION_WIDGET_UPDATE_METADATA = "ACTION_WIDGET_UPDATE_METADATA";
        public const string ACTION_WIDGET_CLEAR = "ACTION_WIDGET_CLEAR";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // These are static, so the last state outlives each receiver instance and is shared by
        // every widget, but it lasts only as long as the process.
        public static bool IsPlaying { get; private set; }
        public static string Title { get; private set; }
        public static string Subtitle { get; private set; }
        public static string ArtPath { get; private set; }
        public static long TrackNumber { get; private set; }
        public static long NumTracks { get; private set; }

        public static bool IsWidgetEnabled(Context context)
        {
            // A null manager or id array makes the comparison null > 0, which is false.
            return AppWidgetManager.GetInstance(context)?.GetAppWidgetIds(Component(context))?.Length > 0;
        }

        private static ComponentName Component(Context context) =>
            new ComponentName(context, Java.Lang.Class.FromType(typeof(IxrozaAppWidgetProvider)).Name);

        public override void OnReceive(Context context, Intent intent)
        {
            switch (intent?.Action)
            {
                case ACTION_WIDGET_UPDATE_STATE:
                    // A missing extra reads as paused.
                    IsPlaying = intent.GetBooleanExtra(BackgroundAudioService.METADATA_PLAYBACK_STATE_INTERNAL, false);
                    break;
                case ACTION_WIDGET_UPDATE_METADATA:
                    ArtPath = intent.GetStringExtra(BackgroundAudioService.METADATA_ALBUM_ART_URI_INTERNAL);
                    Title = intent.GetStringExtra(MediaMetadata.MetadataKeyDisplayTitle);
                    Subtitle = intent.GetStringExtra(MediaMetadata.MetadataKeyDisplaySubtitle);
                    // Missing track extras become 0, which clears the chapter text in Draw.
                    TrackNumber = intent.GetLongExtra(MediaMetadata.MetadataKeyTrackNumber, 0);
                    NumTracks = intent.GetLongExtra(MediaMetadata.MetadataKeyNumTracks, 0);
                    break;
                case ACTION_WIDGET_CLEAR:
                    IsPlaying = false;
                    Title = Subtitle = ArtPath = null;
                    TrackNumber = NumTracks = 0;
                    break;
                default:
                    // Returns without logging or redrawing; update broadcasts reach OnUpdate
                    // through this base handling.
                    base.OnReceive(context, intent);
                    return;
            }

            Logger.Debug($"[OnReceive] {intent.Action} Title={Title} Subtitle={Subtitle} {TrackNumber}/{NumTracks} IsPlaying={IsPlaying}");
            Draw(context, AppWidgetManager.GetInstance(context));
        }

        private static void Draw(Context context, AppWidgetManager manager)
        {
            var views = new RemoteViews(context.PackageName, Resource.Layout.widget_player);
            views.SetTextViewText(Resource.Id.widget_title, Title);
            views.SetTextViewText(Resource.Id.widget_subtitle, Subtitle);
            // Track 3 of 12 shows "3∕12"; with NumTracks 0 the chapter text is cleared.
            views.SetTextViewText(Resource.Id.widget_chapter, NumTracks > 0 ? $"{TrackNumber}∕{NumTracks}" : null);
            // The icon shows what a tap will do: pause while playing, play otherwise.
            views.SetImageViewResource(Resource.Id.widget_play, IsPlaying ? Resource.Drawable.ic_pause : Resource.Drawable.ic_play_arrow);
            // Play starts the service, which loads the last played book when nothing is loaded;
            // pause is sent as the notification's button sends it.
            var flags = PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent;
            // Both pending intents use request code 0 but are of different kinds (broadcast and
            // service), so neither replaces the other; UpdateCurrent refreshes the one already
            // registered.
            views.SetOnClickPendingIntent(Resource.Id.widget_play, IsPlaying
                ? PendingIntent.GetBroadcast(context, 0, new Intent(PlayerReceiver.PAUSE), flags)
                : PendingIntentCompat.GetForegroundService(context, 0, new Intent(context, typeof(BackgroundAudioService)).SetAction(PlayerReceiver.PLAY), flags));
            // Sends the same views to every instance of this provider, not only to the ids passed
            // to OnUpdate.
            manager.UpdateAppWidget(manager.GetAppWidgetIds(Component(context)), views);
        }

        /// <summary>
        /// A new or refreshed widget asks the running playback service for its current state.
        /// </summary>
        public override void OnUpdate(Context context, AppWidgetManager appWidgetManager, int[] appWidgetIds)
        {
            // Drawing first shows the stored state at once; SetPackage limits the UPDATE_WIDGET
            // broadcast to this app's receivers.
            Draw(context, appWidgetManager);
            context.SendBroadcast(new Intent(PlayerReceiver.UPDATE_WIDGET).SetPackage(context.PackageName));
        }
    }
}
