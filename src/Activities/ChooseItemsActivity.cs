using System;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// The screen of MergeBooksActivity and SplitBookActivity: a message, a list of items to check and
    /// a button that confirms the action.
    /// </summary>
    public abstract class ChooseItemsActivity : BaseAppCompatActivity
    {
        protected readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();
        protected readonly CheckItemAdapter adapter = new CheckItemAdapter();

        /// <summary>
        /// Shows the screen; the action names the title and the button.
        /// </summary>
        protected void ShowChooser(int action, int message)
        {
            SetContentView(Resource.Layout.activity_choose_books);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetTitle(action);
            FindViewById<TextView>(Resource.Id.message).SetText(message);
            var confirm = FindViewById<Button>(Resource.Id.confirm);
            confirm.SetText(action);
            confirm.Click += ConfirmOnClick;
            var recyclerView = FindViewById<RecyclerView>(Resource.Id.items);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(adapter);
        }

        protected abstract void ConfirmOnClick(object sender, EventArgs e);
    }
}
