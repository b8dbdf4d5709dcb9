/*
 * Loads the book named by the AUDIOBOOK_ID extra and lists its tracks in the chooser, one row per
 * entry of files. On confirm it splits the book on a background task, calls NotifyBookSplit and
 * closes with Result.Ok. A failure while loading or splitting is logged and shown as a toast, and
 * the activity stays open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Babel.Android.Models;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using NLog;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Splits one book into several (extra AUDIOBOOK_ID): each checked track starts a new book that
    /// takes it and the tracks after it up to the next checked one.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class SplitBookActivity : ChooseItemsActivity
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private Audiobook audiobook;
        private List<AudiobookFile> files = new List<AudiobookFile>();

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ShowChooser(Resource.String.split, Resource.String.split_message);

            try
            {
                audiobook = await database.GetAudiobook(Guid.Parse(Intent.GetStringExtra("AUDIOBOOK_ID")));
                // Checked positions from the adapter index this list, so the rows must be built
                // from it in the same order.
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

        /// <summary>
        /// Falls back to the file name without its extension, for example "/books/ch01.mp3" becomes
        /// "ch01".
        /// </summary>
        private static string Name(AudiobookFile file) =>
            string.IsNullOrEmpty(file.Title) ? Path.GetFileNameWithoutExtension(file.Uri) : file.Title;

        protected override async void ConfirmOnClick(object sender, EventArgs e)
        {
            // The first track always stays with this book.
            if (audiobook == null || !adapter.Checked.Any(p => p > 0)) return;
            try
            {
                // NotifyBookSplit and the Ok result follow only after the database write completes
                // without throwing.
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
            // The original book keeps its ID and every track before the first checked index.
            // Example: five tracks with {2,4} checked give the original 0–1, a new book 2–3, and
            // another new book 4.
            var books = new List<Audiobook> { audiobook };
            var current = audiobook;
            // The file list is emptied and refilled in the loop, so the original ends up with only
            // its own segment.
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
                // Reassigning the foreign key moves the file row to the book it is added to.
                files[i].AudiobookID = current.ID;
                current.Files.Add(files[i]);
            }
            // Only the original gets a new DateUpdated; new books keep the timestamps set by their
            // constructor.
            audiobook.DateUpdated = DateTime.UtcNow;
            // All books, the original and the new ones, are written in one call.
            return database.InsertOrReplace(books);
        }
    }
}
