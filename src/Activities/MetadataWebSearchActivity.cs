using Android.App;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Searches book metadata for QUERY; returns METADATA_* extras.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class MetadataWebSearchActivity : BaseAppCompatActivity
    {
    }
}
