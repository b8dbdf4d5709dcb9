using Android.App;
using Android.Content;
using Newtonsoft.Json.Linq;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Searches cover images for QUERY; returns the picked image URI in extra RESULT.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class ImageSearchActivity : SearchResultsActivity
    {
        protected override string SearchPath => "images";

        protected override (string Title, string Subtitle, string Image) Row(JObject result) =>
            ((string)result["title"], null, (string)result["url"]);

        protected override void PutResult(Intent data, JObject result) => data.PutExtra("RESULT", (string)result["url"]);
    }
}
