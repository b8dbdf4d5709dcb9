/*
 * Extension helpers that turn libtorrent status into the app's coarser TorrentStateModel and
 * render that model as a localized string. They also look up torrents in a session by hex
 * info-hash string.
 */
using Android.Content;
using Babel.Android.Services;
using FrostWire.Libtorrent;
using Java.IO;
using static FrostWire.Libtorrent.TorrentStatus;

// ReSharper disable once CheckNamespace
namespace Babel.Android.Utils.Torrents
{
    public static class TorrentExtensions
    {
        public static TorrentStateModel GetTorrentState(this TorrentStatus status)
        {
            // States are compared by their Swig integer values. Seeding collapses into Finished.
            // CheckingResumeData, Unknown and any unmatched value all fall back to CheckingFiles,
            // so the result is always one of four models.
            var description = status.InvokeState().Swig();

            if (description == State.CheckingFiles.Swig())
            {
                return TorrentStateModel.CheckingFiles;
            }
            if (description == State.DownloadingMetadata.Swig())
            {
                return TorrentStateModel.DownloadingMetadata;
            }
            if (description == State.Downloading.Swig())
            {
                return TorrentStateModel.Downloading;
            }
            if (description == State.Finished.Swig())
            {
                return TorrentStateModel.Finished;
            }
            if (description == State.Seeding.Swig())
            {
                return TorrentStateModel.Finished;
            }
            if (description == State.CheckingResumeData.Swig())
            {
                return TorrentStateModel.CheckingFiles;
            }
            if (description == State.Unknown.Swig())
            {
                return TorrentStateModel.CheckingFiles;
            }
            else
            {
                return TorrentStateModel.CheckingFiles;
            }
        }

        /// <summary>
        /// Takes a Context, so it overloads rather than hides the enum's parameterless ToString.
        /// Only the four models have strings; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public static string ToString(this TorrentStateModel model, Context context)
        {
            switch (model)
            {
                case TorrentStateModel.CheckingFiles:
                    return context.GetString(Resource.String.state_checking_files);
                case TorrentStateModel.DownloadingMetadata:
                    return context.GetString(Resource.String.state_downloading_metadata);
                case TorrentStateModel.Downloading:
                    return context.GetString(Resource.String.state_downloading);
                case TorrentStateModel.Finished:
                    return context.GetString(Resource.String.state_finished);
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(model), model, null);
            }
        }

        /// <summary>
        /// Parses the hex string into a Sha1Hash and treats a null handle from Find as absent.
        /// </summary>
        public static bool HasTorrent(this SessionManager session, string infoHash)
        {
            return session.Find(new Sha1Hash(infoHash)) != null;
        }

        public static TorrentHandle Find(this SessionManager session, string infoHash)
        {
            return session.Find(new Sha1Hash(infoHash));
        }

        public static string ToHexString(this Sha1Hash hash)
        {
            // Lowercases the ToHex output so hashes are formatted the same way whatever case ToHex
            // produces.
            return hash.ToHex().ToLower();
        }
    }
}
