/*
 * Three gesture states: none, scrolling, or horizontal scrolling.
 */
namespace Babel.Android.Views.Dialogs.Tools
{
    public enum GestureControlStates
    {
        None,
        Scroll,
        ScrollHorizontal
    }
}
