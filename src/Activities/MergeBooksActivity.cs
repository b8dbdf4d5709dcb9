using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Merges chosen books into one book (extra AUDIOBOOK_ID).
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class MergeBooksActivity : BaseAppCompatActivity
    {
    }
}
