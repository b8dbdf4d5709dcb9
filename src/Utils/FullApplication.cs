using Android.Content;

namespace Babel.Android.Utils
{
    public static class FullApplication
    {
        public static Context Context => global::Android.App.Application.Context;
    }
}
