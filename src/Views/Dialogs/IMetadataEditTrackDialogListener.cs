/*
 * Receives an AudiobookFile through OnSaveChanges when changes are saved.
 */
using Babel.Android.Models;

namespace Babel.Android.Views.Dialogs
{
    public interface IMetadataEditTrackDialogListener
    {
        void OnSaveChanges(AudiobookFile audiobookFile);
    }
}
