using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Folder browser; returns the chosen folder in the result's Intent.Data (extra TOOLBAR_SUBTITLE).
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class DirectoryPickerActivity : BaseAppCompatActivity
    {
    }
}
