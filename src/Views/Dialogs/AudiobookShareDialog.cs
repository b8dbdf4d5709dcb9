/*
 * Builds a share card showing an audiobook's cover with the app's icon and title, and on the
 * positive button saves that card as a PNG and offers it through the system share chooser. The
 * audiobook id comes from Arguments. The cover is loaded with Glide, and this class, acting as the
 * request listener, reshapes the image view to the bitmap's aspect ratio and recolours the
 * branding from the cover's dominant colour on a background task. The PNG is drawn from the view
 * as it looks when Share is tapped, so it includes whatever colours have been applied by then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using AndroidX.Palette.Graphics;
using Babel.Android.Activities;
using Bumptech.Glide;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Microsoft.AppCenter.Analytics;
using Babel.Android.Utils;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Color = Android.Graphics.Color;
using Dialog = Android.App.Dialog;
using ImageView = Android.Widget.ImageView;
using Path = System.IO.Path;

namespace Babel.Android.Views.Dialogs
{
    public class AudiobookShareDialog : BaseDialogFragment, IRequestListener
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The value stored under this key must be a string that Guid.Parse accepts, otherwise
        /// OnCreateDialog throws.
        /// </summary>
        public const string AUDIOBOOK_ID_KEY = "AUDIOBOOK_ID_KEY";

        private View shareView;
        private ImageView art;
        private ImageView appIcon;
        private TextView appTitle;

        public override Dialog OnCreateDialog(Bundle savedInstanceState) 
        {
            shareView = Activity.LayoutInflater.Inflate(Resource.Layout.sheet_share, null);
            art = shareView.FindViewById<ImageView>(Resource.Id.art);
            appIcon = shareView.FindViewById<ImageView>(Resource.Id.appIcon);
            appTitle = shareView.FindViewById<TextView>(Resource.Id.appTitle);

            // A null or empty path means no stored cover exists, so the bundled placeholder
            // drawable is used.
            string path = CoverStorageManager.Instance.GetPathIfExists(Guid.Parse(Arguments.GetString(AUDIOBOOK_ID_KEY)));
            if (string.IsNullOrEmpty(path)) 
            {
                art.SetImageResource(Resource.Drawable.cover);
            } 
            else 
            {
                int screenWidth = Resources.DisplayMetrics.WidthPixels;
                RequestOptions requestOptions = new RequestOptions().Override(screenWidth, int.MinValue)
                    .LastModifiedSignature(path)
                    .SetDiskCacheStrategy(DiskCacheStrategy.Resource);
                // Listener(this) routes load results to OnLoadFailed and OnResourceReady before
                // Glide sets the image into art.
                Glide.With(Application.Context)
                    .Load(path)
                    .Listener(this)
                    .Apply(requestOptions)
                    .Into(art);
            }

            Analytics.TrackEvent(nameof(AudiobookShareDialog), new Dictionary<string, string>
            {
                { "Action", "OnCreateDialog" }
            });

            return new AlertDialog.Builder(Activity)
                .SetPositiveButton(Resource.String.shareButtonTitle, OnShareEventHandler)
                .SetView(shareView)
                .Create();
        }

        private async void OnShareEventHandler(object sender, DialogClickEventArgs args)
        {
            // Progress is shown only when the host activity implements IHolderActivity.
            IHolderActivity holderActivity = Activity as IHolderActivity;
            holderActivity?.ShowProgress();
            try
            {
                // Activity is captured before the await, so the chooser is started on the activity
                // that was attached when Share was tapped.
                var activity = Activity;
                string filePath = await LoadBitmapFromView(shareView);
                var intent = new Intent(Intent.ActionSend);
                intent.SetType("image/png");
                intent.PutExtra(Intent.ExtraStream, Application.Context.GetUriForFile(filePath));
                // Lets the receiving app read the content URI that points at the saved PNG.
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                activity.StartActivity(Intent.CreateChooser(intent, Application.Context.GetString(Resource.String.shareButtonTitle)));
                Analytics.TrackEvent(nameof(AudiobookShareDialog), new Dictionary<string, string>
                {
                    { "Action", "Shared" }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Application.Context.ShowDefaultErrorToast();
            }

            // Reached after both success and a caught failure, so the progress indicator is always
            // hidden.
            holderActivity?.HideProgress();
        }

        public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3)
        {
            // Returning false leaves failure handling to Glide's default behaviour.
            return false;
        }

        public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, DataSource p3, bool p4)
        {
            // Only bitmap results reshape the view. The ratio string comes from the pixel size, so
            // for example a 600x900 cover gives "600:900".
            if (p0 is BitmapDrawable drawable)
            {
                ((ConstraintLayout.LayoutParams)art.LayoutParameters).DimensionRatio = $"{drawable.Bitmap.Width}:{drawable.Bitmap.Height}";
                art.RequestLayout();
                Task.Run(() => 
                {
                    try
                    {
                        Palette palette = Palette.From(drawable.Bitmap).ClearFilters().Generate();
                        Color artBackgroundColor = palette.DominantSwatch == null ? Color.Transparent : new Color(palette.DominantSwatch.Rgb);

                        // Computes weighted brightness with the 0.299/0.587/0.114 weights, scaled
                        // by 1000 to stay in integers. For example, pure green (0,255,0) gives
                        // 149, which is at least 128, so black text is chosen. Transparent has RGB
                        // 0, which gives 0 and therefore green text.
                        int luminance = (artBackgroundColor.R * 299 + artBackgroundColor.G * 587 + artBackgroundColor.B * 114) / 1000;
                        Color textColor = new Color(ContextCompat.GetColor(Context, luminance >= 128
                            ? Resource.Color.color_black_secondary_text 
                            : Resource.Color.color_green_secondary_text));

                        // View changes must run on the UI thread. If the fragment has detached,
                        // Activity is null and the recolouring is skipped.
                        Activity?.RunOnUiThread(() => 
                        {
                            appTitle.SetTextColor(textColor);
                            appIcon.SetColorFilter(textColor, PorterDuff.Mode.SrcIn);
                            art.SetBackgroundColor(artBackgroundColor);
                            ((View)appTitle.Parent).SetBackgroundColor(artBackgroundColor);
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }).ConfigureAwait(false);
            }
            // Returning false lets Glide set the image into art as usual.
            return false;
        }

        /// <summary>
        /// Draws the whole card into a bitmap and crops out a full-height column as wide as art,
        /// starting at (view.Width - art.Width) / 2. For example, a 1080-wide view with a 720-wide
        /// art gives x = 180. The crop is written to a fixed file named after the app under the
        /// external "backup" folder, replacing the previous share image.
        /// </summary>
        private async Task<string> LoadBitmapFromView(View view)
        {
            string destinationDirectory = Path.Combine(Application.Context.GetExternalFilesDir(null).Path, "backup");
            string path = Path.Combine(destinationDirectory, Application.Context.GetString(Resource.String.app_name) + ".png");
            DirectoryUtils.CreateDirectory(destinationDirectory);
            // The view must already be laid out, because a zero width or height makes
            // Bitmap.CreateBitmap throw.
            Bitmap bitmap = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888);
            try
            {
                var canvas = new Canvas(bitmap);
                view.Draw(canvas);
                using Bitmap croppedBitmap = Bitmap.CreateBitmap(bitmap, (view.Width - art.Width) / 2, 0, art.Width, view.Height);
                // Writes the file off the UI thread. PNG is lossless, so the quality value 100 has
                // no effect.
                await Task.Run(() =>
                {
                    using var fs = File.Create(path);
                    croppedBitmap.Compress(Bitmap.CompressFormat.Png, 100, fs);
                });
                return path;
            }
            finally
            {
                // Releases the full-size bitmap on both paths. The cropped copy is released by its
                // using declaration.
                bitmap?.Dispose();
            }
        }
    }
}
