/*
 * Registers a low-importance notification channel through an extension on NotificationManager, and
 * does nothing on Android versions before O, which have no channels, or when a channel with the
 * same ID already exists.
 */
using Android.OS;
using Android.App;
using Android.Graphics;

namespace Babel.Android.Utils.Notifications
{
    public static class NotificationUtils
    {
        public static void CreateNotificationChannel(this NotificationManager notificationManager, string channelID, string channelName)
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                return;

            // An existing ID ends the call here, so calling this on every start does not build and
            // submit the channel again.
            if (notificationManager.GetNotificationChannel(channelID) != null)
                return;

            NotificationChannel notificationChannel = new NotificationChannel(channelID, channelName, NotificationImportance.Low)
            {
                LightColor = (int)Color.Red,
                LockscreenVisibility = NotificationVisibility.Public,
            };
            notificationManager.CreateNotificationChannel(notificationChannel);
        }
    }
}
