/*
 * Lists every other book for checking and merges the checked ones into the book given by
 * AUDIOBOOK_ID. The others list and the adapter's rows share positions, so checked positions map
 * back to book IDs. The merge runs on a worker thread. After it, listeners are told that the
 * target changed and that the chosen books were deleted, and the screen closes with Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Babel.Android.Services.Receivers;
using Babel.Android.Utils;
using NLog;

namespace Babel.Android.Activities
{
    /// <summary>
    /// Merges chosen books into one book (extra AUDIOBOOK_ID): their files join this book after its
    /// own, and the emptied books are removed.
    /// </summary>
    [Activity(Theme = "@style/BabelAppTheme")]
    public class MergeBooksActivity : ChooseItemsActivity
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Kept in the same order as the adapter rows, since ConfirmOnClick indexes it by checked
        /// position.
        /// </summary>
        private List<AudiobookView> others = new List<AudiobookView>();
        private Guid audiobookId;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ShowChooser(Resource.String.merge, Resource.String.merge_message);

            try
            {
                audiobookId = Guid.Parse(Intent.GetStringExtra("AUDIOBOOK_ID"));
                // Books are sorted naturally by title, so "Part 2" lists before "Part 10".
                others = (await database.GetAudiobookViews())
                    .Where(v => v.ID != audiobookId)
                    .NaturalOrderBy(v => v.Title)
                    .ToList();
                // A book without a title shows its folder name instead.
                adapter.Items = others.Select(v => string.IsNullOrEmpty(v.Title) ? v.GetDirectoryName() : v.Title).ToList();
                adapter.NotifyDataSetChanged();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                this.ShowDefaultErrorToast();
            }
        }

        protected override async void ConfirmOnClick(object sender, EventArgs e)
        {
            // Sorting the checked positions makes the merge order follow the list order, whatever
            // order the boxes were ticked in. For example, ticking row 3 and then row 1 merges row
            // 1's book first.
            var chosen = adapter.Checked.OrderBy(p => p).Select(p => others[p].ID).ToList();
            if (chosen.Count == 0) return;
            try
            {
                await Task.Run(() => Merge(chosen));
                this.NotifyBookMerged(audiobookId);
                this.NotifyBooksDeleted(chosen.Select(id => $"{id}").ToArray());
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
        /// The files keep their order book by book and are numbered again as one disc.
        /// </summary>
        private async Task Merge(List<Guid> chosen)
        {
            var audiobook = await database.GetAudiobook(audiobookId);
            // Each book's files are sorted by their default ordering before being appended. The
            // target's files come first, then each chosen book's files in turn.
            var files = audiobook.Files.Order().ToList();
            foreach (var id in chosen)
                files.AddRange((await database.GetAudiobook(id)).Files.Order());

            // With 3 target files and one chosen book of 2 files, tracks become 1 to 5, each with
            // Tracks 5 and the disc fields cleared to 0.
            for (int i = 0; i < files.Count; i++)
            {
                files[i].AudiobookID = audiobook.ID;
                files[i].Disc = 0;
                files[i].Discs = 0;
                files[i].Track = i + 1;
                files[i].Tracks = files.Count;
            }
            audiobook.Files = files;
            audiobook.DateUpdated = DateTime.UtcNow;
            // Books left without files are removed here; Cleanup drops what hung on them.
            await database.InsertOrReplace(new[] { audiobook });
            await database.Cleanup();
        }
    }
}
