/*
 * Lets the user rename an audiobook track and, when the track's audio is found in storage, preview
 * it with play/pause, skip-back and skip-forward buttons. OnCreateDialog builds the view, fills in
 * the title, wires the buttons and hides the playback controls. OnStart looks up the file's URI
 * off the UI thread, rebuilds the LibVLC-based player and shows the controls only if a URI came
 * back. Player events are posted to the UI thread to update the play button's selected state and
 * the elapsed-time label. OnPause pauses playback, OnDestroy unhooks handlers and disposes the
 * player, and Save writes the new title back and hands the file to the target fragment.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Babel.Android.Models;
using Babel.Android.Utils;
using Babel.Android.Utils.Playback;
using Babel.Android.Utils.Storage;
using Google.Android.Material.TextField;
using LibVLCSharp.Shared;

namespace Babel.Android.Views.Dialogs
{
    public class MetadataEditTrackDialogFragment : BaseDialogFragment
    {
        /// <summary>
        /// Every catch block in the class logs through this and swallows the exception, so errors
        /// never reach the dialog's caller.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// OnSaveHandler edits this object in place and passes the same reference to the listener;
        /// it must be non-null by then, although OnCreateDialog tolerates null.
        /// </summary>
        public AudiobookFile AudiobookFile { get; set; }

        private TextInputEditText title;
        private TextView          progress;

        private View playbackControlsView;

        private ImageButton mediaButtonPrime;
        private ImageButton mediaButtonReplay;
        private ImageButton mediaButtonForward;

        /// <summary>
        /// Null until OnStart finds the audio and again after DisposePlayer; the buttons that use
        /// it are only made visible after CreatePlayer has run.
        /// </summary>
        private CustomMediaPlayer mediaPlayer;

        /// <summary>
        /// Cancelable false stops back presses and outside taps from dismissing the dialog, so only
        /// Save or Cancel close it.
        /// </summary>
        public static MetadataEditTrackDialogFragment NewInstance(AudiobookFile audiobookFile)
        {
            return new MetadataEditTrackDialogFragment
            {
                AudiobookFile = audiobookFile,
                Cancelable = false
            };
        }

        public override global::Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            LayoutInflater inflater = Activity.LayoutInflater;
            View view = inflater.Inflate(Resource.Layout.fragment_dialog_metadata_edit_track, null, false);
            
            title = view.FindViewById<TextInputEditText>(Resource.Id.title);
            progress = view.FindViewById<TextView>(Resource.Id.progress);
            playbackControlsView = view.FindViewById<View>(Resource.Id.playbackControlsView);
            mediaButtonPrime = view.FindViewById<ImageButton>(Resource.Id.mediaButtonPrime);
            mediaButtonReplay = view.FindViewById<ImageButton>(Resource.Id.mediaButtonReplay);
            mediaButtonForward = view.FindViewById<ImageButton>(Resource.Id.mediaButtonForward);

            title.Text = AudiobookFile?.Title;
            // The "c" format prints a constant-width time, so zero seconds shows as 00:00:00.
            progress.Text = TimeSpan.FromSeconds(0).ToString("c");

            mediaButtonPrime.Click += MediaButtonPrimeOnClick;
            mediaButtonReplay.Click += MediaButtonReplayOnClick;
            mediaButtonForward.Click += MediaButtonForwardOnClick;

            // Stays hidden until OnStart confirms the audio file exists.
            playbackControlsView.Visibility = ViewStates.Gone;
            
            // The Cancel handler does nothing, so closing with it leaves AudiobookFile untouched
            // and discards the edit.
            return new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.edit)
                .SetPositiveButton(Resource.String.dialog_save, OnSaveHandler)
                .SetNegativeButton(Resource.String.dialog_cancel, (_, _) => { })
                .SetView(view)
                .Create();
        }
        
        public override void OnDestroy()
        {
            try
            {
                // If OnCreateDialog never ran these buttons are null; the catch logs that so
                // base.OnDestroy is still reached.
                mediaButtonPrime.Click -= MediaButtonPrimeOnClick;
                mediaButtonReplay.Click -= MediaButtonReplayOnClick;
                mediaButtonForward.Click -= MediaButtonForwardOnClick;

                DisposePlayer();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            
            base.OnDestroy();
        }
        
        /// <summary>
        /// async void means no caller can observe a failure, so every exception is caught and
        /// logged inside.
        /// </summary>
        public override async void OnStart()
        {
            base.OnStart();

            try
            {
                // The storage lookup runs on a worker thread; a null result means the file is not
                // present.
                var uri = await Task.Run(() => AudiobookStorageManager.Instance.GetUriIfExists(AudiobookFile));
                if (uri != null)
                {
                    // OnStart can run more than once in the dialog's life, so any earlier player
                    // is released before a new one is built, avoiding two players and doubled
                    // event handlers.
                    DisposePlayer();
                    CreatePlayer(uri);
                }

                playbackControlsView.Visibility = uri != null ? ViewStates.Visible : ViewStates.Gone;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public override void OnPause()
        {
            base.OnPause();
            // Only pauses; the player survives until OnDestroy or the next OnStart replaces it.
            mediaPlayer?.Pause();
        }

        private void OnSaveHandler(object sender, DialogClickEventArgs dialogClickEventArgs)
        {
            try
            {
                // If this file only has one chapter, and that chapter's title is the same as the track title,
                // then both the chapter title, and the track title should be changed.
                if (AudiobookFile.Chapters.Count == 1 && AudiobookFile.Chapters[0].Title == AudiobookFile.Title)
                {
                    // The chapter is compared before the track title is overwritten; e.g. track
                    // and single chapter both "Track 1", renamed to "Intro", end up both "Intro".
                    AudiobookFile.Chapters[0].Title = title.Text;
                }
                
                AudiobookFile.Title = title.Text;

                (TargetFragment as IMetadataEditTrackDialogListener)?.OnSaveChanges(AudiobookFile);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
        
        private void MediaButtonPrimeOnClick(object o, EventArgs eventArgs)
        {
            try
            {
                // One button toggles: it pauses when playing and plays otherwise, and the
                // Playing/Paused events update its selected state.
                if (mediaPlayer.IsPlaying)
                {
                    mediaPlayer.Pause();
                }
                else
                {
                    mediaPlayer.Play();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void MediaButtonReplayOnClick(object o, EventArgs eventArgs)
        {
            try
            {
                // Convert seconds to milliseconds.
                var newPosition = mediaPlayer.Time - (App.PreferencesManager.SkipBackwardAmount * 1000);
                // Time is in milliseconds: at 45000 with a 30-second skip, SetPosition receives
                // 15000.
                mediaPlayer.SetPosition(newPosition);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void MediaButtonForwardOnClick(object o, EventArgs eventArgs)
        {
            try
            {
                // Convert seconds to milliseconds.
                var newPosition = mediaPlayer.Time + (App.PreferencesManager.SkipForwardAmount * 1000);
                // At 45000 with a 30-second skip forward, SetPosition receives 75000.
                mediaPlayer.SetPosition(newPosition);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void CreatePlayer(global::Android.Net.Uri uri)
        {
            // Only the URI's path component is used, loaded as a local file path.
            var media = new Media(VLCManager.LibVLC, uri.Path, FromType.FromPath);

            // Create media player object.
            mediaPlayer = new CustomMediaPlayer(media);
            // The player holds its own reference to the media.
            media.Dispose();
            // These subscriptions are paired with the unsubscriptions in DisposePlayer, which must
            // run before the player is disposed.
            mediaPlayer.Playing += MediaPlayerOnPlaying;
            mediaPlayer.Paused += MediaPlayerOnPaused;
            mediaPlayer.PositionChanged += MediaPlayerOnPositionChanged;
        }
        
        private void DisposePlayer()
        {
            // The null check lets both OnStart and OnDestroy call this without tracking whether a
            // player exists.
            if (mediaPlayer == null) return;
            
            mediaPlayer.Playing -= MediaPlayerOnPlaying;
            mediaPlayer.Paused -= MediaPlayerOnPaused;
            mediaPlayer.PositionChanged -= MediaPlayerOnPositionChanged;

            try
            {
                mediaPlayer.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            
            // Clearing the field lets a position update already queued on the UI thread see null
            // and return instead of touching a disposed player.
            mediaPlayer = null;
        }
        
        /// <summary>
        /// Event handler for Media player PAUSED event.
        /// </summary>
        /// <param name="o">Object.</param>
        /// <param name="eventArgs">EventArgs object.</param>
        private void MediaPlayerOnPaused(object o, EventArgs eventArgs)
        {
            var activity = Activity;
            // Player events arrive off the UI thread and may fire after the fragment is detached,
            // when Activity is null and there is nothing to update.
            if (activity == null) return;

            DataUtils.RunOnUiThreadSafe(activity, () => { mediaButtonPrime.Selected = false; });
        }

        /// <summary>
        /// Event handler for Media player STARTED PLAYING event.
        /// </summary>
        /// <param name="o">Object.</param>
        /// <param name="eventArgs">EventArgs object.</param>
        private void MediaPlayerOnPlaying(object o, EventArgs eventArgs)
        {
            var activity = Activity;
            if (activity == null) return;
                        
            DataUtils.RunOnUiThreadSafe(activity, () => { mediaButtonPrime.Selected = true; });
        }
        
        /// <summary>
        /// Event handler for Media player position changed event.
        /// </summary>
        /// <param name="o">Object.</param>
        /// <param name="eventArgs">EventArgs object.</param>
        private void MediaPlayerOnPositionChanged(object o, EventArgs eventArgs)
        {   
            var activity = Activity;
            if (activity == null) return;
            
            DataUtils.RunOnUiThreadSafe(activity, () =>
            {
                if (mediaPlayer == null) return;
                // Converts milliseconds to seconds; 61000 becomes 61 and displays as 00:01:01.
                var currentTime = mediaPlayer.Time / 1000;
                progress.Text = TimeSpan.FromSeconds(currentTime).ToString("c");
            });
        }
    }
}
