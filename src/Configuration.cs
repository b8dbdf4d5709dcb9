/*
 * Holds compile-time constants for the App Center secret and the store's name and listing URL.
 */
namespace Babel.Android;

public static class Configuration
{
    /// <summary>
    /// As const values, these are copied into every referencing assembly at compile time, so
    /// changing one requires rebuilding those assemblies.
    /// </summary>
    public const string APP_CENTER_SECRET = "YOUR_APP_CENTER_SECRET";
    public const string APP_STORE_NAME = "Google Play";
    public const string APP_STORE_URL = "https://play.google.com/store/apps/details?id=com.ixroza.android";
}
