using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using Babel.Android.Models;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using Babel.Android.Views.Adapters;
using NLog;
using Button = Android.Widget.Button;
using TextView = Android.Widget.TextView;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Splits one book into several (extra AUDIOBOOK_ID): each checked track starts a new book that
    /// takes it and the tracks after it up to the next checked one.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class SplitBookActivity : BaseAppCompatActivity
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();
        private readonly CheckItemAdapter adapter = new CheckItemAdapter();
        private Audiobook audiobook;
        private List<AudiobookFile> files = new List<AudiobookFile>();

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_choose_books);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetTitle(Resource.String.split);
            FindViewById<TextView>(Resource.Id.message).SetText(Resource.String.split_message);
            var confirm = FindViewById<Button>(Resource.Id.confirm);
            confirm.SetText(Resource.String.split);
            confirm.Click += ConfirmOnClick;
            var recyclerView = FindViewById<RecyclerView>(Resource.Id.items);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(adapter);

            try
            {
                audiobook = await database.GetAudiobook(Guid.Parse(Intent.GetStringExtra("AUDIOBOOK_ID")));
                files = audiobook.Files.Order().ToList();
                adapter.Items = files.Select(Name).ToList();
                adapter.NotifyDataSetChanged();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                this.ShowDefaultErrorToast();
            }
        }

        private static string Name(AudiobookFile file) =>
            string.IsNullOrEmpty(file.Title) ? Path.GetFileNameWithoutExtension(file.Uri) : file.Title;

        private async void ConfirmOnClick(object sender, EventArgs e)
        {
            // The first track always stays with this book.
            if (audiobook == null || !adapter.Checked.Any(p => p > 0)) return;
            try
            {
                await Task.Run(Split);
                this.NotifyBookSplit(audiobook.ID);
                SetResult(Result.Ok);
                Finish();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                this.ShowDefaultErrorToast();
            }
        }

        /// <summary>
        /// A new book is named after its first track and takes the rest of its metadata from this one.
        /// </summary>
        private Task Split()
        {
            var books = new List<Audiobook> { audiobook };
            var current = audiobook;
            audiobook.Files = new List<AudiobookFile>();
            for (int i = 0; i < files.Count; i++)
            {
                if (i > 0 && adapter.Checked.Contains(i))
                {
                    current = new Audiobook
                    {
                        Title = Name(files[i]),
                        Author = audiobook.Author,
                        Reader = audiobook.Reader,
                        Genre = audiobook.Genre,
                        Date = audiobook.Date
                    };
                    books.Add(current);
                }
                files[i].AudiobookID = current.ID;
                current.Files.Add(files[i]);
            }
            audiobook.DateUpdated = DateTime.UtcNow;
            return database.InsertOrReplace(books);
        }
    }
}
