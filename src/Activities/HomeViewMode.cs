namespace Babel.Android.Activities
{
    /// <summary>
    /// Default is the shelf home, List the home list (HomeListFragment).
    /// </summary>
    public enum HomeViewMode
    {
        Default,
        List
    }
}
