namespace Babel.Android.Activities
{
    /// <summary>
    /// A fragment whose back-stack entry is named, so it can be popped by that name.
    /// </summary>
    public interface IBackStackFragment
    {
        string BackStackName { get; }
    }
}
