/*
 * Builds the media playback notifications. From creates a base builder filled from the session's
 * current metadata, and CreateNotificationBuilder adds media-style transport actions on top of it.
 * Both use the channel ID that CreateNotificationChannel registers, so on Android 8 and later that
 * channel must exist under the same ID for the notifications to appear. The transport buttons send
 * broadcasts whose intent actions are the PlayerReceiver constants, so taps go to that receiver
 * rather than to this class.
 */
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Media.Session;
using AndroidX.Core.App;
using Babel.Android.Activities;
using NLog;
using System;
using Android.Support.V4.Media;
using Babel.Android.Utils.Notifications;
using Babel.Android.Services.Receivers;

namespace Babel.Android.Utils.Playback
{
    public class MediaStyleHelper
    {
        /// <summary>
        /// Shared by the builders and the channel registration, so changing it changes both.
        /// </summary>
        public const string NOTIFICATION_CHANNEL_ID = "Babel.Android.Services.BackgroundAudioService";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static NotificationCompat.Builder From(Context context, MediaSessionCompat mediaSession)
        {
            try
            {
                // A null session gives a notification with no title, text or icon that opens
                // MainActivity.
                var controller = mediaSession?.Controller;

                var description = controller?.Metadata?.Description;

                var pendingIntent = controller?.SessionActivity;
                // Falls back to launching MainActivity when the session has no session activity. A
                // mutability flag such as Immutable is required for pending intents on Android 12
                // and later.
                pendingIntent ??= PendingIntent.GetActivity(context, 0, new Intent(context, typeof(MainActivity)), PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);

                var builder = new NotificationCompat.Builder(context, NOTIFICATION_CHANNEL_ID);

                builder.SetContentTitle(description?.Title)
                        .SetContentText(description?.Subtitle)
                        .SetSubText(description?.Description)
                        .SetLargeIcon(description?.IconBitmap)
                        .SetSmallIcon(Resource.Drawable.ic_notification_white)
                        .SetOnlyAlertOnce(true)
                        .SetContentIntent(pendingIntent)
                        .SetShowWhen(false)
                        .SetVisibility((int)NotificationVisibility.Public);

                // Android 12 (API 31+)
                // When an app (service) is launched, the notification must be displayed within 10 seconds.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
                {
                    builder.SetForegroundServiceBehavior(NotificationCompat.ForegroundServiceImmediate);
                }

                return builder;
            }
            catch (Exception e)
            {
                // Any failure yields null, which CreateNotificationBuilder passes on to its
                // caller.
                Logger.Error(e);
                return null;
            }
        }

        public static NotificationCompat.Builder CreateNotificationBuilder(Context context, MediaSessionCompat mediaSession, bool isPlaying)
        {
            var builder = From(context, mediaSession);
            if (builder == null)
            {
                return null;
            }

            // The compact view shows action indices 0, 1 and 2, which are Replay, Play/Pause and
            // Forward in the order they are added below. Stop, at index 3, appears only in the
            // expanded view, so reordering the AddAction calls changes which buttons show when
            // collapsed.
            var mediaStyle = new AndroidX.Media.App.NotificationCompat.MediaStyle()
                .SetShowActionsInCompactView(0, 1, 2)
                .SetMediaSession(mediaSession.SessionToken);

            // Every action uses request code 0 but a different intent action, so each gets its own
            // PendingIntent. UpdateCurrent replaces the extras of an existing one.
            builder
                .AddAction(new NotificationCompat.Action(Resource.Drawable.ic_replay, "Replay",
                    PendingIntent.GetBroadcast(context, 0,
                        new Intent(PlayerReceiver.REPLAY), PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent)));
            // Only one of Pause or Play is added, depending on isPlaying, so index 1 is always the
            // toggle. The notification must be rebuilt when the playing state changes.
            builder
                .AddAction(isPlaying
                    ? new NotificationCompat.Action(Resource.Drawable.ic_pause, "Pause",
                        PendingIntent.GetBroadcast(context, 0,
                            new Intent(PlayerReceiver.PAUSE),
                            PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent))
                    : new NotificationCompat.Action(Resource.Drawable.ic_play_arrow, "Play",
                        PendingIntent.GetBroadcast(context, 0,
                            new Intent(PlayerReceiver.PLAY),
                            PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent)));
            builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_forward, "Forward",
                PendingIntent.GetBroadcast(context, 0,
                    new Intent(PlayerReceiver.FORWARD), PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent)));
            builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_stop, "Stop",
                PendingIntent.GetBroadcast(context, 0,
                    new Intent(PlayerReceiver.STOP), PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent)));

            builder.SetStyle(mediaStyle);
            return builder;
        }

        public static void CreateNotificationChannel(Context context)
        {
            // Does nothing if the notification service cannot be obtained as a
            // NotificationManager.
            if (context.GetSystemService(Context.NotificationService) is NotificationManager notificationManager)
            {
                NotificationUtils.CreateNotificationChannel(notificationManager, NOTIFICATION_CHANNEL_ID,
                    context.GetString(Resource.String.notification_channel_media_playback));
            }
        }
    }
}
