/*
 * Closes a Java closeable without letting failures escape, and returns whether the close happened.
 */
using Java.IO;

namespace Babel.Android.Utils
{
    public static class CloseableUtils
    {
        public static bool Close(ICloseable closeable)
        {
            // Null yields false instead of throwing.
            if (closeable == null)
            {
                return false;
            }

            try
            {
                closeable.Close();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
