using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Edits a book's metadata, cover and tracks (extra AUDIOBOOK_ID).
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class MetadataToolActivity : BaseAppCompatActivity
    {
    }
}
