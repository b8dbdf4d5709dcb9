/*
 * Callbacks for bookmark rows: a tap and the more action, by position.
 */
namespace Babel.Android.Views.Adapters
{
    public interface IBookmarkViewHolderActionListener
    {
        void OnClick(object sender, int position);

        void OnMore(object sender, int position);
    }
}
