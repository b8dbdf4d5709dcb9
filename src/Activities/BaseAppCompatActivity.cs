using AndroidX.AppCompat.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Base of the app's secondary screens.
    /// </summary>
    public abstract class BaseAppCompatActivity : AppCompatActivity
    {
    }
}
