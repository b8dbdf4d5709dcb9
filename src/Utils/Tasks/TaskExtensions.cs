/*
 * Lets a Google Play services Task be awaited from C#. Await attaches a listener that forwards the
 * task's completion into a TaskCompletionSource, and the caller awaits that source's Task. The
 * listener turns cancellation, success and failure into the matching outcome of the awaited Task.
 */
using Android.Gms.Tasks;
using Java.Lang;
using System;
using System.Threading.Tasks;

namespace Babel.Android.Utils.Tasks
{
    public class TaskCompleteListener : Java.Lang.Object, IOnCompleteListener
    {
        readonly TaskCompletionSource<Java.Lang.Object> taskCompletionSource;

        public TaskCompleteListener(TaskCompletionSource<Java.Lang.Object> tcs)
        {
            taskCompletionSource = tcs;
        }

        public void OnComplete(global::Android.Gms.Tasks.Task task)
        {
            // Cancellation is checked first, so a canceled task never reaches the result or
            // exception branches.
            if (task.IsCanceled)
            {
                taskCompletionSource.SetCanceled();
            }
            else if (task.IsSuccessful)
            {
                taskCompletionSource.SetResult(task.Result);
            }
            else
            {
                taskCompletionSource.SetException(task.Exception);
            }
        }
    }

    public static class AndroidTaskExtensions
    {
        public static Task<Java.Lang.Object> Await(this global::Android.Gms.Tasks.Task task)
        {
            var tcs = new TaskCompletionSource<Java.Lang.Object>();
            var listener = new TaskCompleteListener(tcs);
            task.AddOnCompleteListener(listener);
            return tcs.Task;
        }
    }
}
