/*
 * Edits an audiobook's title, author, reader, description text, release date and cover. The host
 * context supplies the audiobook through IAudiobookHolder when the fragment attaches, and Refresh
 * copies its fields into the inputs and loads any stored or cached cover into the image view with
 * Glide. A new cover can come from a picked document, an image search or a metadata web search.
 * Each of these Glide loads names this fragment as listener, so OnResourceReady records the loaded
 * Uri as the pending cover and OnLoadFailed shows an error and the empty placeholder. Save writes
 * the pending cover and the text fields back into the audiobook.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Babel.Android.Utils;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Google.Android.Material.TextField;
using Java.IO;
using Java.Lang;
using Java.Util.Concurrent;
using NLog;
using Exception = System.Exception;
using Uri = Android.Net.Uri;

namespace Babel.Android.Activities.Fragments;

public class MetadataToolCoverFragment : AndroidX.Fragment.App.Fragment, IRequestListener
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// These codes tell OnActivityResult which of the three launched activities is returning a
    /// result.
    /// </summary>
    public const int REQUEST_CODE_OPEN_DOCUMENTS = 2;
    public const int REQUEST_CODE_METADATA_WEB_SEARCH = 3;
    public const int REQUEST_CODE_IMAGE_SEARCH = 4;

    /// <summary>
    /// Only OnResourceReady sets this field, from the model Glide has just loaded. The load in
    /// Refresh uses a string path, so it sets the field back to null; only the Uri loads from
    /// picked results leave it set, and Save stores a new cover only in that case.
    /// </summary>
    private Uri coverUri = null;
    private ImageView art = null;
    private ImageButton uploadCover = null;
    private ImageButton searchCover = null;
    private ImageButton searchCoverGoogleBooks = null;
    private View artEmpty;
    private View artProgressBar;
    private TextInputEditText title = null;
    private TextInputEditText author = null;
    private TextInputEditText narratedBy = null;
    private TextView date = null;
    private TextInputEditText lyrics = null;
    /// <summary>
    /// Each Refresh rebuilds this dialog. It stays null when both constructions in CreateDatePicker
    /// fail, and tapping the date then does nothing.
    /// </summary>
    private DatePickerDialog datePickerDialog = null;

    /// <summary>
    /// This is null before OnAttach, after OnDetach, or when the context does not implement
    /// IAudiobookHolder. In those cases Refresh throws, logs the error and returns false.
    /// </summary>
    private IAudiobookHolder Holder { get; set; }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        Logger.Debug("[OnCreateView]");
        View view = inflater.Inflate(Resource.Layout.fragment_metadata_cover, container, false);
        art = view.FindViewById<ImageView>(Resource.Id.art);
        artEmpty = view.FindViewById(Resource.Id.artEmpty);
        artProgressBar = view.FindViewById(Resource.Id.artProgressBar);
        uploadCover = view.FindViewById<ImageButton>(Resource.Id.uploadCover);
        searchCover = view.FindViewById<ImageButton>(Resource.Id.searchCover);
        searchCoverGoogleBooks = view.FindViewById<ImageButton>(Resource.Id.searchCoverGoogleBooks);
        title = view.FindViewById<TextInputEditText>(Resource.Id.title);
        author = view.FindViewById<TextInputEditText>(Resource.Id.author);
        narratedBy = view.FindViewById<TextInputEditText>(Resource.Id.narratedBy);
        date = view.FindViewById<TextView>(Resource.Id.date);
        lyrics = view.FindViewById<TextInputEditText>(Resource.Id.lyrics);
        // OnDestroyView removes these four handlers, so they are not left attached to a view that
        // has been torn down.
        date.Click += DateOnClick;
        uploadCover.Click += UploadCoverOnClick;
        searchCover.Click += SearchCoverOnClick;
        searchCoverGoogleBooks.Click += SearchCoverGoogleBooksOnClick;
        return view;
    }

    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
        Logger.Debug("[OnViewCreated]");
        base.OnViewCreated(view, savedInstanceState);
        if (Refresh()) Logger.Info("[MetadataTool] Refresh {0} - {1}", this.GetType().Name, "Refreshed");
    }

    public override void OnDestroyView()
    {
        date.Click -= DateOnClick;
        uploadCover.Click -= UploadCoverOnClick;
        searchCover.Click -= SearchCoverOnClick;
        searchCoverGoogleBooks.Click -= SearchCoverGoogleBooksOnClick;
        base.OnDestroyView();
    }

    public override void OnAttach(Context context)
    {
        Logger.Debug("[OnAttach]");
        base.OnAttach(context);
        Holder = context as IAudiobookHolder;
    }

    public override void OnDetach()
    {
        Logger.Debug("[OnDetach]");
        base.OnDetach();
        Holder = null;
    }

    /// <summary>
    /// Returns false when there is no audiobook or no view yet, or when any step throws. Returns
    /// true only after every field, the cover load and the date picker have been set up.
    /// </summary>
    public bool Refresh()
    {
        try
        {
            if (Holder.Audiobook == null || View == null) return false;
            title.Text = Holder.Audiobook?.Title;
            author.Text = Holder.Audiobook?.Author;
            narratedBy.Text = Holder.Audiobook?.Reader;
            lyrics.Text = Holder.Audiobook?.Lyrics;
            date.Text = Holder.Audiobook?.Date.ToReleaseDateString();
            // A null or empty path means there is no stored cover and no cached file cover, so the
            // image view is left as it is.
            string path = GetImagePath(Holder.Audiobook);
            if (!string.IsNullOrEmpty(path))
            {
                RequestOptions options = new RequestOptions().LastModifiedSignature(path);
                Glide.With(Context.ApplicationContext)
                    .Load(path)
                    .Listener(this)
                    .Apply(options)
                    .Into(art);
            }
            datePickerDialog = CreateDatePicker(Holder.Audiobook);
        }
        catch (Exception e)
        {
            Logger.Error(e);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Android's DatePickerDialog counts months from zero, so March (Month 3) is passed as 2. If
    /// the audiobook's date cannot be used, the dialog falls back to today, and the method returns
    /// null only if both attempts throw.
    /// </summary>
    private DatePickerDialog CreateDatePicker(Models.Audiobook audiobook)
    {
        try
        {
            return new DatePickerDialog(
                Activity,
                DatePickerCallback,
                audiobook.Date.Year,
                audiobook.Date.Month - 1,
                audiobook.Date.Day);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        try
        {
            return new DatePickerDialog(
                Activity,
                DatePickerCallback,
                DateTime.Today.Year,
                DateTime.Today.Month - 1,
                DateTime.Today.Day);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        return null;
    }

    private void DatePickerCallback(object o, DatePickerDialog.DateSetEventArgs args)
    {
        // The picked date goes straight into the audiobook. The text fields, by contrast, reach
        // the audiobook only when Save runs.
        Holder.Audiobook.Date = args.Date;
        Activity.RunOnUiThreadSafe(() => { date.Text = args.Date.ToReleaseDateString(); });
    }

    private void DateOnClick(object sender, EventArgs eventArgs)
    {
        datePickerDialog?.Show();
    }

    private void UploadCoverOnClick(object sender, EventArgs e)
    {
        // Asks for an openable image document. The chosen content Uri comes back in data.Data
        // under REQUEST_CODE_OPEN_DOCUMENTS.
        Intent intent = new Intent(Intent.ActionOpenDocument);
        intent.AddCategory(Intent.CategoryOpenable);
        intent.SetType("image/*");
        StartActivityForResult(intent, REQUEST_CODE_OPEN_DOCUMENTS);
    }

    private void SearchCoverOnClick(object sender, EventArgs e)
    {
        var intent = new Intent(Context, typeof(ImageSearchActivity));
        // When the title field is empty, the search query falls back to the audiobook's directory
        // name.
        intent.PutExtra("QUERY", string.IsNullOrEmpty(title.Text) ? Holder.Audiobook.GetDirectoryName() : title.Text);
        StartActivityForResult(intent, REQUEST_CODE_IMAGE_SEARCH);
    }

    private void SearchCoverGoogleBooksOnClick(object sender, EventArgs e)
    {
        var intent = new Intent(Context, typeof(MetadataWebSearchActivity));
        intent.PutExtra("QUERY", string.IsNullOrEmpty(title.Text) ? Holder.Audiobook.GetDirectoryName() : title.Text);
        StartActivityForResult(intent, REQUEST_CODE_METADATA_WEB_SEARCH);
    }

    public override void OnActivityResult(int requestCode, int resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // Cancelled results or results without data change nothing.
        if (resultCode != (int)Result.Ok || data == null) return;
        // A picked document is loaded without showing the progress bar, unlike the two search
        // results below. Any successful load sets coverUri through OnResourceReady.
        if (requestCode == REQUEST_CODE_OPEN_DOCUMENTS)
        {
            Glide.With(Context.ApplicationContext)
                .Load(data.Data)
                .Listener(this)
                .Into(art);
        }
        else if (requestCode == REQUEST_CODE_METADATA_WEB_SEARCH)
        {
            try
            {
                HandleMetadata(data);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
        else if (requestCode == REQUEST_CODE_IMAGE_SEARCH)
        {
            try
            {
                artProgressBar.Visibility = ViewStates.Visible;
                // The image search returns its choice as a string in the RESULT extra. A failure
                // to parse or load it is logged here.
                string result = data.GetStringExtra("RESULT");
                Glide.With(Context.ApplicationContext)
                    .Load(Uri.Parse(result))
                    .Listener(this)
                    .Into(art);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }

    /// <summary>
    /// Applies only the extras that are present. The date is written to the audiobook at once, and
    /// only if it parses; an unparsable date leaves both the audiobook and the field unchanged.
    /// Title, author and description stay in the inputs until Save.
    /// </summary>
    private void HandleMetadata(Intent data)
    {
        if (data.HasExtra("METADATA_TITLE")) title.Text = data.GetStringExtra("METADATA_TITLE");
        if (data.HasExtra("METADATA_AUTHOR")) author.Text = data.GetStringExtra("METADATA_AUTHOR");
        if (data.HasExtra("METADATA_DATE"))
        {
            string dateString = data.GetStringExtra("METADATA_DATE");
            if (DateTime.TryParse(dateString, out DateTime parsedDate))
            {
                Holder.Audiobook.Date = parsedDate;
                date.Text = parsedDate.ToReleaseDateString();
            }
        }
        if (data.HasExtra("METADATA_DESCRIPTION")) lyrics.Text = data.GetStringExtra("METADATA_DESCRIPTION");
        if (data.HasExtra("METADATA_IMAGE_URI"))
        {
            artProgressBar.Visibility = ViewStates.Visible;
            string imageUriString = data.GetStringExtra("METADATA_IMAGE_URI");
            Glide.With(Context.ApplicationContext)
                .Load(Uri.Parse(imageUriString))
                .Listener(this)
                .Into(art);
        }
    }

    /// <summary>
    /// A cover stored under the audiobook's ID wins. Otherwise the method takes the first file, in
    /// Order(), that has a cached cover. It returns null when neither exists or a lookup throws.
    /// </summary>
    private string GetImagePath(Models.Audiobook audiobook)
    {
        try
        {
            if (CoverStorageManager.Instance.Exists(audiobook.ID)) return CoverStorageManager.Instance.GetPath(audiobook.ID);
            var audiobookFile = audiobook.Files.Order()
                .FirstOrDefault(f => CoverStorageManager.Instance.CacheExists(f.ID));
            return audiobookFile == null ? null : CoverStorageManager.Instance.GetCachePath(audiobookFile.ID);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        return null;
    }

    public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3)
    {
        Context.ShowDefaultErrorToast();
        artProgressBar.Visibility = ViewStates.Gone;
        artEmpty.Visibility = ViewStates.Visible;
        // Returning false lets Glide go on with its normal failure handling for the target.
        return false;
    }

    public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, global::Bumptech.Glide.Load.DataSource p3, bool p4)
    {
        // p1 is the model that was loaded. Only Android Uri models are kept, so a string path
        // yields null here. Returning false lets Glide put the image into the view.
        coverUri = p1 as Uri;
        artProgressBar.Visibility = ViewStates.Gone;
        artEmpty.Visibility = ViewStates.Gone;
        return false;
    }

    public void Save()
    {
        if (coverUri != null)
        {
            // Get blocks until Glide has downloaded the cover to a local file or the download
            // fails. The file path is then copied into cover storage under the audiobook's ID.
            IFutureTarget target = Glide.With(Context.ApplicationContext).Download(coverUri).Submit();
            try
            {
                if (target.Get() is File file) CoverStorageManager.Instance.Save(Holder.Audiobook.ID, file.Path);
            }
            finally
            {
                // The target is released once the file has been handed to CoverStorageManager,
                // or the download has failed.
                Glide.With(Context.ApplicationContext).Clear(target);
            }
        }
        else if (!CoverStorageManager.Instance.Exists(Holder.Audiobook.ID))
        {
            // There is no new cover and no stored one, so the first cached file cover is saved as
            // the audiobook's own cover. This uses the same lookup as GetImagePath.
            var audiobookFile = Holder.Audiobook.Files.Order()
                .FirstOrDefault(f => CoverStorageManager.Instance.CacheExists(f.ID));
            string path = audiobookFile == null ? null : CoverStorageManager.Instance.GetCachePath(audiobookFile.ID);
            if (!string.IsNullOrEmpty(path)) CoverStorageManager.Instance.Save(Holder.Audiobook.ID, path);
        }
        // The date is not copied here, because the picker and HandleMetadata have already written
        // it to the audiobook.
        Holder.Audiobook.DateUpdated = DateTime.UtcNow;
        Holder.Audiobook.Title = title.Text;
        Holder.Audiobook.Author = author.Text;
        Holder.Audiobook.Reader = narratedBy.Text;
        Holder.Audiobook.Lyrics = lyrics.Text;
    }
}
