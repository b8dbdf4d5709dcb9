/*
 * Which books the library shows by listening status; None shows all.
 */
namespace Babel.Android.ViewModels
{
    public enum AudiobookStatusFilter
    {
        None,
        NotStarted,
        InProgress,
        Finished
    }
}
