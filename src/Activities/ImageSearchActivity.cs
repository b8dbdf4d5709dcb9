using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Searches cover images for QUERY; returns the picked image URI in extra RESULT.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class ImageSearchActivity : BaseAppCompatActivity
    {
    }
}
