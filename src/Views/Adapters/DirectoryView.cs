/*
 * Plain data holder for one directory entry's icon, name, info text and path.
 */
namespace Babel.Android.Views.Adapters
{
    public class DirectoryView
    {
        public int Icon { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string Path { get; set; }
    }
}
