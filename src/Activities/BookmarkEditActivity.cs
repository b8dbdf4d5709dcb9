/*
 * Shows a bookmark's title and note for editing and, on save, writes a Bookmark built from the
 * edited text plus the other values carried in the passed JSON. OnCreate has to run first, because
 * it fills the bookmark field and the two text boxes that SaveOnClick reads. A failed write leaves
 * the screen open with an error toast.
 */
using System;
using Android.App;
using Android.OS;
using Android.Widget;
using Babel.Android.Models;
using Babel.Android.Utils;
using Newtonsoft.Json;
using NLog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Edits a bookmark given as JSON (extra BOOKMARK_JSON); returns Ok when saved.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class BookmarkEditActivity : BaseAppCompatActivity
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private BookmarkView bookmark;
        private EditText title;
        private EditText note;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_bookmark_edit);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetTitle(Resource.String.bookmark_edit_title);

            // The passed bookmark is kept whole so the save can copy its ID, start time, tags and
            // file back unchanged.
            bookmark = JsonConvert.DeserializeObject<BookmarkView>(Intent.GetStringExtra("BOOKMARK_JSON"));
            title = FindViewById<EditText>(Resource.Id.bookmark_title);
            note = FindViewById<EditText>(Resource.Id.bookmark_note);
            title.Text = bookmark.Title;
            note.Text = bookmark.Note;
            FindViewById(Resource.Id.bookmark_save).Click += SaveOnClick;
        }

        /// <summary>
        /// Only the bookmark's own fields are written; its place in the book stays.
        /// </summary>
        private async void SaveOnClick(object sender, EventArgs e)
        {
            try
            {
                // Reusing the bookmark's ID is what lets this write replace the stored entry
                // rather than add a second bookmark.
                await AudiobooksDatabase.GetInstance().InsertOrReplaceAsync(new Bookmark
                {
                    ID = bookmark.ID,
                    Title = title.Text,
                    Note = note.Text,
                    StartTime = bookmark.StartTime,
                    Tags = bookmark.Tags,
                    AudiobookFileID = bookmark.AudiobookFileID
                });
                // Ok is set only after the write has finished, so the caller can reload its list
                // knowing the change is stored.
                SetResult(Result.Ok);
                Finish();
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                this.ShowDefaultErrorToast();
            }
        }
    }
}
