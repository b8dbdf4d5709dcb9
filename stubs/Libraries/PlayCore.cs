// Stand-in for Play Core in-app review (Xamarin.Google.Android.Play.Core.Review binding): the
// review flow completes without showing anything; each launch is written to the Android log.
using Android.App;
using Android.Content;
using Android.Gms.Tasks;
using Android.Util;

namespace Xamarin.Google.Android.Play.Core.Review
{
    public partial class ReviewInfo : Java.Lang.Object { }

    public partial interface IReviewManager : global::Android.Runtime.IJavaObject
    {
        Task RequestReviewFlow();
        Task LaunchReviewFlow(Activity activity, ReviewInfo reviewInfo);
    }

    public static partial class ReviewManagerFactory
    {
        public static IReviewManager Create(Context context) => new ReviewManager();

        private sealed class ReviewManager : Java.Lang.Object, IReviewManager
        {
            public Task RequestReviewFlow() => new CompleteTask(new ReviewInfo());

            public Task LaunchReviewFlow(Activity activity, ReviewInfo reviewInfo)
            {
                Log.WriteLine(LogPriority.Info, "ReviewManager", $"review flow launched from {activity?.GetType().Name}");
                return new CompleteTask(null);
            }
        }
    }
}
