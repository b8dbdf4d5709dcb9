using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Edits a bookmark given as JSON (extra BOOKMARK_JSON); returns Ok when saved.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class BookmarkEditActivity : BaseAppCompatActivity
    {
    }
}
