using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Lists, adds and removes the folders the library scan covers.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class FoldersToScanActivity : BaseAppCompatActivity
    {
    }
}
