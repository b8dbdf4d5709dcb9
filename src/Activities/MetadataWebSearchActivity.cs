/*
 * Turns each result of the books search into a row, and the picked result into extras for the
 * caller.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Newtonsoft.Json.Linq;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Searches book metadata for QUERY; returns the picked book's METADATA_* extras, only those
    /// the book has.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class MetadataWebSearchActivity : SearchResultsActivity
    {
        protected override string SearchPath => "books";

        /// <summary>
        /// The subtitle joins only the values present. Author A and date D give "A, D", a missing
        /// author gives just "D", and missing both gives an empty string.
        /// </summary>
        protected override (string Title, string Subtitle, string Image) Row(JObject result) =>
            ((string)result["title"], string.Join(", ", new[] { (string)result["author"], (string)result["date"] }.Where(s => !string.IsNullOrEmpty(s))), (string)result["image"]);

        protected override void PutResult(Intent data, JObject result)
        {
            Put(data, "METADATA_TITLE", result["title"]);
            Put(data, "METADATA_AUTHOR", result["author"]);
            Put(data, "METADATA_DATE", result["date"]);
            Put(data, "METADATA_DESCRIPTION", result["description"]);
            Put(data, "METADATA_IMAGE_URI", result["image"]);
        }

        private static void Put(Intent data, string key, JToken value)
        {
            // Missing keys and JSON nulls are skipped, so the caller gets no extra rather than a
            // null string.
            if (value != null && value.Type != JTokenType.Null) data.PutExtra(key, (string)value);
        }
    }
}
