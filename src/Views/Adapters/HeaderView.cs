namespace Babel.Android.Views.Adapters
{
    /// <summary>
    /// A section title row in the library list. Data is handed back on click (e.g. the author).
    /// </summary>
    public class HeaderView
    {
        public string Title { get; set; }
        public object Data { get; set; }
        public bool Clickable { get; set; }
    }
}
