namespace Babel.Android.Activities
{
    /// <summary>
    /// Offered the back press before the host pops its back stack; true means it was handled.
    /// </summary>
    public interface IOnBackPressedCallback
    {
        bool OnBackPressed();
    }
}
