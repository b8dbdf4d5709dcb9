namespace Babel.Android.Activities
{
    /// <summary>
    /// A host that holds the book its fragments edit.
    /// </summary>
    public interface IAudiobookHolder
    {
        Models.Audiobook Audiobook { get; }
    }
}
