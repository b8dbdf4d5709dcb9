namespace Babel.Android.Services
{
    /// <summary>
    /// One file of a download. OrigPath is its path inside the torrent; priority 0 skips it.
    /// </summary>
    public class TorrentFileModel
    {
        public int Index { get; set; }
        public string OrigPath { get; set; }
        public int Priority { get; set; }
        public long Size { get; set; }
        public long Progress { get; set; }
        public int ProgressPercent { get; set; }
    }
}
