/*
 * The download states; only Finished is checked by TorrentDownloadService.
 */
namespace Babel.Android.Services
{
    public enum TorrentStateModel
    {
        CheckingFiles,
        DownloadingMetadata,
        Downloading,
        Finished
    }
}
