/*
 * Plain holder for an integer icon id and a title, both set by the constructor.
 */
namespace Babel.Android.Views.Adapters
{
	public class OptionsItem
	{
		public int IconId { get; set; }

		public string Title { get; set; }

		public OptionsItem(int iconId, string title)
		{
			this.IconId = iconId;
			this.Title = title;
		}
	}
}
