using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// The app's preferences.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class SettingsActivity : BaseAppCompatActivity
    {
    }
}
