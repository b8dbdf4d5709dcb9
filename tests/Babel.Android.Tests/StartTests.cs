/*
 * Starts a host with no books and checks the empty-state buttons on the home list and the
 * notifications dialog on the first screen. After tapping home, it also checks the drawer menu
 * entries.
 */
namespace Babel.Android.Tests;

public class StartTests
{
    [Fact]
    public void EmptyLibraryShowsHomeListWithItsThreeButtons()
    {
        var screens = new HostRun().Run("back", "tap home");

        Assert.Contains("[MainActivity]", screens[0]);
        Assert.Contains("HomeListFragment", screens[0]);
        Assert.Contains("home_empty_scan_button", screens[0]);
        Assert.Contains("home_empty_folders_button", screens[0]);
        Assert.Contains("home_empty_download_button", screens[0]);
        Assert.Contains("NotificationsPermissionDialog", screens[0]);
        Assert.Contains("drawer menu: nav_home (Home), nav_recents (Recent)", screens[2]);
    }
}
