/*
 * Plain settable record describing a storage volume.
 */
namespace Babel.Android.Utils;

using Java.IO;

public class StorageInfo
{
    public File? FilesDir { get; set; }

    public string? FilesPath { get; set; }

    public string? RootPath { get; set; }

    public bool IsRemovable { get; set; }

    public bool IsEmulated { get; set; }

    public string? StorageState { get; set; }

    /// <summary>
    /// True only for mounted, removable, non-emulated storage; any other state string, including
    /// null, gives false.
    /// </summary>
    public bool IsSdCard => this.IsRemovable && !this.IsEmulated && this.StorageState == global::Android.OS.Environment.MediaMounted;
}
