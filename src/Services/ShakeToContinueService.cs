/*
 * Runs a short-lived foreground service that waits up to TIMEOUT seconds for the device to be
 * shaken. On the first shake it broadcasts PlayerReceiver.PLAY, vibrates briefly and stops itself.
 * OnCreate builds the notification, registers a receiver for the notification's cancel action and
 * starts a ShakeDetector on a dedicated HandlerThread. OnStartCommand moves the service to the
 * foreground, holds a wake lock and arms a timeout. The shake, cancel and timeout paths all end in
 * CancelAndStop, which cancels the shared token source and stops the service. OnDestroy undoes the
 * OnCreate registrations and releases the wake lock.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils.Tracking;
using System;
using System.Threading.Tasks;
using NLog;

namespace Babel.Android.Services
{
  [Service]
  public class ShakeToContinueService : Service
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// ScheduleStop multiplies this by 1000 to get the Task.Delay length, so 20 means a 20000 ms
    /// wait.
    /// </summary>
    public const int TIMEOUT = 20; // in seconds
    public const int NOTIFICATION_ID = 1385638452;
    public const string NOTIFICATION_CHANNEL_ID = "Babel.Android.Services.ShakeToContinueService1";

    private NotificationCompat.Builder builder;
    private Vibrator vibrator;
    private WakeLockManager wakeLockManager;
    private ShakeToContinueReceiver shakeToContinueReceiver;
    /// <summary>
    /// A new source is created on each start command and cancelled when the service stops; the
    /// shake handler reads it to tell whether a stop has already begun.
    /// </summary>
    private System.Threading.CancellationTokenSource serviceTokenSource;
    private ShakeDetector shakeDetector;
    /// <summary>
    /// Supplies the looper for the ShakeDetector's handler, so shake detection runs off the main
    /// thread; it is quit in OnDestroy.
    /// </summary>
    private HandlerThread backgroundHandlerThread;
    
    public override IBinder OnBind(Intent intent)
    {
      // Binding is not supported, so the service runs only through start commands.
      return null;
    }

    public override void OnCreate()
    {
      base.OnCreate();
      Logger.Debug("[OnCreate]");

      vibrator = (Vibrator)GetSystemService(Context.VibratorService);
      wakeLockManager = new WakeLockManager((PowerManager)GetSystemService(PowerService));

      var notificationManager = (NotificationManager)GetSystemService(NotificationService);

      // Notification channels exist only from API 26, and creation is skipped when a channel with
      // this ID is already registered.
      if (Build.VERSION.SdkInt >= BuildVersionCodes.O && notificationManager.GetNotificationChannel(NOTIFICATION_CHANNEL_ID) == null)
      {
        var notificationChannel = new NotificationChannel(NOTIFICATION_CHANNEL_ID, GetString(Resource.String.title_feature_shake_to_continue), NotificationImportance.Min)
        {
          LockscreenVisibility = NotificationVisibility.Secret
        };
        notificationChannel.SetShowBadge(false);
        notificationManager.CreateNotificationChannel(notificationChannel);
      }

      // Kept as a field because OnStartCommand builds the foreground notification from it on every
      // start.
      builder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID)
        .SetContentTitle(GetString(Resource.String.notification_text_service))
        .SetSmallIcon(Resource.Drawable.ic_play_arrow_on_24dp)
        .SetGroup(GetString(Resource.String.title_feature_shake_to_continue))
        .SetOnlyAlertOnce(true)
        .SetShowWhen(false)
        .SetOngoing(true)
        .SetPriority(NotificationCompat.PriorityMin)
        .SetVisibility(NotificationCompat.VisibilitySecret);

      // The broadcast action matches the filter registered below, so tapping Cancel reaches
      // ShakeToContinueReceiverOnCancel.
      var cancelIntent = PendingIntent.GetBroadcast(this, 0, new Intent("ShakeToContinueReceiver.Cancel"), PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
      builder.AddAction(new NotificationCompat.Action(Resource.Drawable.ic_cancel_24dp, GetString(Android.Resource.String.Cancel), cancelIntent));

      shakeToContinueReceiver = new ShakeToContinueReceiver();
      shakeToContinueReceiver.Cancel += ShakeToContinueReceiverOnCancel;
      var intentFilter = new IntentFilter();
      intentFilter.AddAction("ShakeToContinueReceiver.Cancel");
      RegisterReceiver(shakeToContinueReceiver, intentFilter);

      backgroundHandlerThread = new HandlerThread(nameof(ShakeToContinueService));
      // The thread must be started before its Looper is read on the next line.
      backgroundHandlerThread.Start();
      shakeDetector = new ShakeDetector(new Handler(backgroundHandlerThread.Looper));
      shakeDetector.Shake += ShakeDetectorOnShake;
      shakeDetector.Start();
    }

    public override void OnDestroy()
    {
      base.OnDestroy();
      Logger.Debug("[OnDestroy]");

      shakeDetector.Shake -= ShakeDetectorOnShake;
      shakeDetector.Stop();
      backgroundHandlerThread.QuitSafely();

      shakeToContinueReceiver.Cancel -= ShakeToContinueReceiverOnCancel;
      UnregisterReceiver(shakeToContinueReceiver);

      wakeLockManager.StayAwake(false);
    }

    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
      Logger.Debug("[OnStartCommand]");
      // Every start command reuses the same notification ID, so the existing notification is
      // replaced rather than duplicated.
      StartForeground(NOTIFICATION_ID, builder.Build());
      wakeLockManager.StayAwake(true);

      // Cancelling the previous timeout makes a repeated start restart the window: a second start
      // 15 s after the first moves the stop from 20 s to 35 s.
      serviceTokenSource?.Cancel();
      serviceTokenSource = new System.Threading.CancellationTokenSource();
      var cancellationToken = serviceTokenSource.Token;
      Task.Run(() => ScheduleStop(cancellationToken));
      // NotSticky means the system does not recreate the service after killing it.
      return StartCommandResult.NotSticky;
    }

    /// <summary>
    /// Schedule a stop after <see cref="TIMEOUT"/> seconds.
    /// This stops a shake detection if no shake happened, to reduce the battery consumption. 
    /// </summary>
    private async Task ScheduleStop(System.Threading.CancellationToken cancellationToken)
    {
      try
      {
        // Sleep for TIMEOUT sec; if something should happen during this time, the cancellationToken is cancelled
        await Task.Delay(TIMEOUT * 1000, cancellationToken);
        // Task.Delay throws OperationCanceledException when cancelled during the wait; this check
        // covers a cancel that arrives just after the delay ends.
        if (cancellationToken.IsCancellationRequested)
          return;

        // Runs on a thread-pool thread, not the main thread.
        CancelAndStop();
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    private void ShakeDetectorOnShake(object sender, EventArgs args)
    {
      try
      {
        Logger.Debug("OnShake");

        // handle race-condition if preparing a player is already running
        if (serviceTokenSource.IsCancellationRequested)
        {
          // A cancelled token means the timeout, the cancel action or an earlier shake has already
          // stopped the service, so a late shake must not send another PLAY broadcast.
          return;
        }

        SendBroadcast(new Intent(PlayerReceiver.PLAY));
        Vibrate();

        CancelAndStop();
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    private void ShakeToContinueReceiverOnCancel(object sender, EventArgs args)
    {
      try
      {
        Logger.Debug($"{nameof(ShakeToContinueReceiverOnCancel)}");
        CancelAndStop();
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    private void CancelAndStop()
    {
      // The null-conditional call is needed because the source exists only after the first
      // OnStartCommand. Cancelling stops a pending ScheduleStop and makes later shakes return
      // early.
      serviceTokenSource?.Cancel();

      // Passing true removes the ongoing notification as well.
      StopForeground(true);
      StopSelf();
    }

    private void Vibrate()
    {
      try
      {
        // Devices without a vibrator skip the feedback, but playback has already been requested.
        if (!vibrator.HasVibrator)
        {
          return;
        }

#pragma warning disable CA1416
        // CA1416 This call site is reachable on all platforms.
        // 'Vibrator.Vibrate(long)' is unsupported on: 'android' 26.0 and later
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
          // From API 26 the VibrationEffect overload is used, and earlier versions use the
          // plain-duration overload; both vibrate for 100 ms.
          vibrator.Vibrate(VibrationEffect.CreateOneShot(100, VibrationEffect.DefaultAmplitude));
        }
        else
        {
          vibrator.Vibrate(100);
        }
#pragma warning restore CA1416
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }
  }
}
