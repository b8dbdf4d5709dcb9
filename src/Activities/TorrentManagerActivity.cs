using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Lists torrent downloads and their files.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class TorrentManagerActivity : BaseAppCompatActivity
    {
    }
}
