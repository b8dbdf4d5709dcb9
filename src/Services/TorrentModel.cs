using System.Collections.Generic;

namespace Babel.Android.Services
{
    /// <summary>
    /// A download as TorrentDownloadService reports it. Sizes are in bytes.
    /// </summary>
    public class TorrentModel
    {
        public string InfoHash { get; set; }
        public string Name { get; set; }
        public bool HasMetadata { get; set; }
        public long TotalSize { get; set; }
        public long TotalProgress { get; set; }
        public double TotalProgressPercent { get; set; }
        public TorrentStatusModel Status { get; set; }
        public List<TorrentFileModel> FileStates { get; set; }
    }

    public class TorrentStatusModel
    {
        public TorrentStateModel State { get; set; }

        /// <summary>
        /// Bytes per second.
        /// </summary>
        public long DownloadRate { get; set; }
    }
}
