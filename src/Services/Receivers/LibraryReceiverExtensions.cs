/*
 * Broadcasts library changes to listeners of one shared intent action, with each helper putting a
 * single extra whose key names the kind of change and whose value carries its payload. Single ids
 * travel as Guid strings, lists of ids as string arrays, a count as an int, and a refresh as a
 * bare true flag. Callers need only a Context; each call builds and sends its own intent, so no
 * state is shared between calls.
 */
using System;
using System.Linq;
using Android.Content;

namespace Babel.Android.Services.Receivers
{
    public static class LibraryReceiverExtensions
    {
        public static void NotifyNewBooks(this Context context, int count)
        {
            // Every helper reuses LibraryReceiver.Action, so a receiver tells the changes apart
            // only by which extra key is present.
            var intent = new Intent(LibraryReceiver.Action);
            intent.PutExtra(LibraryReceiver.NewAction, count);
            context.SendBroadcast(intent);
        }

        public static void NotifyBooksDeleted(this Context context, string[] ids)
        {
            var intent = new Intent(LibraryReceiver.Action);
            intent.PutExtra(LibraryReceiver.DeletedAction, ids);
            context.SendBroadcast(intent);
        }

        public static void NotifyFilesDeleted(this Context context, string[] ids)
        {
            var intent = new Intent(LibraryReceiver.Action);
            intent.PutExtra(LibraryReceiver.FileDeletedAction, ids);
            context.SendBroadcast(intent);
        }

        public static void NotifyBookChanged(this Context context, Guid id)
        {
            var intent = new Intent(LibraryReceiver.Action);
            // The Guid is written in its default form, 32 hex digits in 8-4-4-4-12 groups with
            // hyphens, so a receiver reads it back as a string.
            intent.PutExtra(LibraryReceiver.ChangedAction, $"{id}");
            context.SendBroadcast(intent);
        }

        public static void NotifySeriesChanged(this Context context, Guid id)
        {
            var intent = new Intent(LibraryReceiver.Action);
            // Builds the same intent as NotifyBookChanged: the ChangedAction key with the id
            // string.
            intent.PutExtra(LibraryReceiver.ChangedAction, $"{id}");
            context.SendBroadcast(intent);
        }

        public static void NotifyBookMerged(this Context context, Guid id)
        {
            var intent = new Intent(LibraryReceiver.Action);
            intent.PutExtra(LibraryReceiver.MergedAction, $"{id}");
            context.SendBroadcast(intent);
        }

        public static void NotifyBookSplit(this Context context, Guid id)
        {
            var intent = new Intent(LibraryReceiver.Action);
            intent.PutExtra(LibraryReceiver.SplitAction, $"{id}");
            context.SendBroadcast(intent);
        }

        public static void NotifyRefresh(this Context context)
        {
            var intent = new Intent(LibraryReceiver.Action);
            // The extra carries no data beyond its key; true is a fixed flag value.
            intent.PutExtra(LibraryReceiver.RefreshAction, true);
            context.SendBroadcast(intent);
        }

        public static void NotifyMovedToNotStarted(this Context context, System.Collections.Generic.IEnumerable<Guid> ids)
        {
            var intent = new Intent(LibraryReceiver.Action);
            // ToArray enumerates the ids once here and turns each Guid into its string form; an
            // empty sequence sends an empty array.
            intent.PutExtra(LibraryReceiver.MovedToNotStartedAction, ids.Select(g => $"{g}").ToArray());
            context.SendBroadcast(intent);
        }

        public static void NotifyMovedToInProgress(this Context context, System.Collections.Generic.IEnumerable<Guid> ids)
        {
            var intent = new Intent(LibraryReceiver.Action);
            intent.PutExtra(LibraryReceiver.MovedToInProgressAction, ids.Select(g => $"{g}").ToArray());
            context.SendBroadcast(intent);
        }

        public static void NotifyMovedToFinished(this Context context, System.Collections.Generic.IEnumerable<Guid> ids)
        {
            var intent = new Intent(LibraryReceiver.Action);
            intent.PutExtra(LibraryReceiver.MovedToFinishedAction, ids.Select(g => $"{g}").ToArray());
            context.SendBroadcast(intent);
        }
    }
}
