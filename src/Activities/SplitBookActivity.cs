using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Splits one book into several (extra AUDIOBOOK_ID).
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class SplitBookActivity : BaseAppCompatActivity
    {
    }
}
