/*
 * The library shelf's display modes, each a key of the adapter's layout maps.
 */
namespace Babel.Android.Views.Adapters
{
    public enum LibraryViewMode
    {
        List,
        GridX3
    }
}
