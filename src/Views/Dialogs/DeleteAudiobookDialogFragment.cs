/*
 * Shows a confirmation dialog for deleting one or more audiobooks, with a checkbox that decides
 * whether their files are removed too. A static Create overload sets the book list and the
 * checkbox's starting checked and enabled states. OnCreateDialog copies those states onto the
 * inflated checkbox. When the positive button is tapped, its handler reads the checkbox, deletes
 * on a background thread, then broadcasts the deleted IDs and records an analytics event. Both
 * Create overloads return null when there is nothing to delete, so callers must handle getting no
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Utils.Storage;
using Microsoft.AppCenter.Analytics;
using NLog;

namespace Babel.Android.Views.Dialogs {
    public class DeleteAudiobookDialogFragment : BaseDialogFragment {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected List<AudiobookView> Audiobooks { get; set; }

        protected bool DeleteFilesEnabled { get; set; }
        protected bool DeleteFilesChecked { get; set; }

        private AppCompatCheckBox removeFilesCheckBox;

        /// <summary>
        /// The checkbox is kept in a field because the positive handler reads its state after the
        /// dialog has closed.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState) {
            var layout = Activity!.LayoutInflater.Inflate(Resource.Layout.fragment_dialog_delete_audiobook, null);
            removeFilesCheckBox = layout.FindViewById<AppCompatCheckBox>(Resource.Id.removeFilesCheckBox);
            removeFilesCheckBox.Checked = DeleteFilesChecked;
            removeFilesCheckBox.Enabled = DeleteFilesEnabled;

            // The singular title is used only when the list holds exactly one book; the Create
            // overloads never build a fragment with an empty list.
            return new AndroidX.AppCompat.App.AlertDialog.Builder(Activity)
                .SetTitle(Audiobooks.Count == 1
                    ? Resource.String.DeleteSingleAudiobookConfirmation
                    : Resource.String.DeleteMultiAudiobookConfirmation)
                .SetView(layout)
                .SetPositiveButton(Resource.String.Delete, OnPositiveHandler)
                .SetNegativeButton(Resource.String.Cancel, (sender, args) => { })
                .Create();
        }

        /// <summary>
        /// Being async void, this handler has no caller to receive an exception, so every failure
        /// is caught and reported here.
        /// </summary>
        private async void OnPositiveHandler(object sender, DialogClickEventArgs args) {
            try {
                // The deletion runs on a thread-pool thread so the UI thread is not blocked; the
                // broadcast and analytics below run only if it completes without throwing.
                await Task.Run(() => LibraryUtils.Delete(Audiobooks, removeFilesCheckBox!.Checked));
                global::Android.App.Application.Context.NotifyBooksDeleted(Audiobooks.Select(a => $"{a.ID}").ToArray());
                Analytics.TrackEvent($"{nameof(DeleteAudiobookDialogFragment)}", new Dictionary<string, string> {
                    { "IsMultiSelect", $"{(Audiobooks.Count > 1)}" }
                });
            }
            catch (Exception e) {
                Logger.Error(e);
                // The tap has dismissed the dialog, so the toast goes through the application.
                global::Android.App.Application.Context.ShowDefaultErrorToast();
            }
        }

        public static DeleteAudiobookDialogFragment? Create(AudiobookView? audiobook, bool areFilesExist) {
            if (audiobook == null)
                return null;

            var fragment = new DeleteAudiobookDialogFragment {
                Audiobooks = new List<AudiobookView> {
                    audiobook
                }
            };

            // For example, a torrent book whose files exist gets a checked, disabled box, so its
            // files are always removed. A book whose files are missing gets an unchecked, disabled
            // box even if it came from a torrent, because the file check comes first. A book the
            // storage manager cannot delete is locked unchecked, and any other book leaves the
            // choice to the user, unchecked by default.
            var isFromTorrent = DataUtils.IsFromTorrent(audiobook);
            var isFromStorage = AudiobookStorageManager.Instance.CanDelete(audiobook);

            if (!areFilesExist) {
                fragment.DeleteFilesChecked = false;
                fragment.DeleteFilesEnabled = false;
            } else if (isFromTorrent) {
                fragment.DeleteFilesChecked = true;
                fragment.DeleteFilesEnabled = false;
            } else if (!isFromStorage) {
                fragment.DeleteFilesChecked = false;
                fragment.DeleteFilesEnabled = false;
            } else {
                fragment.DeleteFilesChecked = false;
                fragment.DeleteFilesEnabled = true;
            }

            return fragment;
        }

        /// <summary>
        /// With several books the box is locked unchecked, so files are never removed in a
        /// multi-select delete.
        /// </summary>
        public static DeleteAudiobookDialogFragment? Create(List<AudiobookView> audiobooks) {
            if (!audiobooks.Any())
                return null;

            return new DeleteAudiobookDialogFragment {
                Audiobooks = audiobooks,
                DeleteFilesChecked = false,
                DeleteFilesEnabled = false
            };
        }
    }
}
