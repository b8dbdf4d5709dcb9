/*
 * Declares what a hosting activity must offer: a drawer, a progress indicator, fragment display, a
 * home screen and a folder scan.
 */
using AndroidX.Fragment.App;

namespace Babel.Android.Activities;

public interface IHolderActivity
{
    void OpenDrawer();
    void ShowProgress();
    void HideProgress();
    void ShowFragment(Fragment fragment);
    void ShowHomeFragment();
    void ScanFolder();
}
