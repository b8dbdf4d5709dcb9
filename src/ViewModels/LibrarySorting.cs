/*
 * Library sort orders; Sort treats Recent, Author and Title alike, by title.
 */
namespace Babel.Android.ViewModels
{
    public enum LibrarySorting
    {
        Recent,
        Author,
        Title,
        Path,
        Year
    }
}
