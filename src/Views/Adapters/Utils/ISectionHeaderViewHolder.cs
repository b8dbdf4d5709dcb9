namespace Babel.Android.Views.Adapters.Utils
{
    /// <summary>
    /// A row that may carry a section header; null means none.
    /// </summary>
    public interface ISectionHeaderViewHolder
    {
        string Header { get; set; }
    }
}
