/*
 * Feeds a list of OptionsItem entries to a list-style view, filling each row's title and icon from
 * its item and using the row index as the item ID.
 */
using Android.App;

namespace Babel.Android.Views.Adapters;

public class OptionsDialogAdapter : BaseAdapter<OptionsItem> {
    private Activity Context { get; }
    private List<OptionsItem> Items { get; }

    public OptionsDialogAdapter(Activity context, List<OptionsItem> items) {
        Context = context;
        Items = items;
    }
        
    public override long GetItemId(int position) {
        return position;
    }
        
    public override View GetView(int position, View convertView, ViewGroup parent) {
        // A recycled row is reused as given. A new row is inflated without a parent, so layout
        // params declared on its root element are not applied.
        View view = convertView ?? Context.LayoutInflater.Inflate(Resource.Layout.listitem_options_dialog, null);
        OptionsItem item = Items[position];

        view.FindViewById<TextView>(Resource.Id.txtTitle).Text = item.Title;
        view.FindViewById<ImageView>(Resource.Id.imgIcon).SetImageResource(item.IconId);

        return view;
    }

    public override int Count => Items.Count;

    public override OptionsItem this[int position] => Items[position];
}
