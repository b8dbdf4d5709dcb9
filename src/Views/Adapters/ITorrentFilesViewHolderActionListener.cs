/*
 * Callbacks for torrent file rows: taps and check box changes, by position.
 */
namespace Babel.Android.Views.Adapters
{
    public interface ITorrentFilesViewHolderActionListener
    {
        void OnClick(object sender, int position);

        void OnCheckedChange(object sender, int position, bool isChecked);
    }
}
