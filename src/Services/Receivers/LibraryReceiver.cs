/*
 * Turns one library broadcast into events. OnReceive returns unless the action equals Action, then
 * checks each extra key in a fixed order. One intent can therefore raise several events. TryGetId
 * reads single ids and GetIds reads id arrays.
 */
using System;
using System.Linq;
using Android.Content;

namespace Babel.Android.Services.Receivers
{
    /// <summary>
    /// Library changes, sent on Action with one extra per change (see LibraryReceiverExtensions).
    /// Book ids travel as strings; those that don't parse are dropped.
    /// </summary>
    public class LibraryReceiver : BroadcastReceiver
    {
        /// <summary>
        /// The broadcast's action. The constants below are extra keys, not actions.
        /// </summary>
        public const string Action = "com.android.babel.01D78C3F015742BFA40CEC608EF15454";

        public const string NewAction = "New";
        public const string PlayedAction = "Played";
        public const string ChangedAction = "Changed";
        public const string DeletedAction = "Deleted";
        public const string FileDeletedAction = "FileDeleted";
        public const string MergedAction = "Merged";
        public const string SplitAction = "Split";
        public const string RefreshAction = "Refresh";
        public const string MoveStorageAction = "MoveStorage";
        public const string MovedToNotStartedAction = "MovedToNotStarted";
        public const string MovedToInProgressAction = "MovedToInProgress";
        public const string MovedToFinishedAction = "MovedToFinished";

        public event EventHandler<int> New;
        public event EventHandler<Guid> Played;
        public event EventHandler<Guid> Changed;
        public event EventHandler<Guid[]> Deleted;
        public event EventHandler<Guid[]> FileDeleted;
        public event EventHandler<Guid> Merged;
        public event EventHandler<Guid> Split;
        public event EventHandler Refresh;
        public event EventHandler MoveStorage;
        public event EventHandler<Guid[]> MovedToNotStarted;
        public event EventHandler<Guid[]> MovedToInProgress;
        public event EventHandler<Guid[]> MovedToFinished;

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent?.Action != Action)
                return;

            if (intent.HasExtra(NewAction))
                New?.Invoke(this, intent.GetIntExtra(NewAction, 0));
            // A Played extra that does not parse as a Guid raises nothing.
            if (TryGetId(intent, PlayedAction, out var played))
                Played?.Invoke(this, played);
            if (TryGetId(intent, ChangedAction, out var changed))
                Changed?.Invoke(this, changed);
            // Fires whenever the key exists, even if no id parses, and then passes an empty array.
            if (intent.HasExtra(DeletedAction))
                Deleted?.Invoke(this, GetIds(intent, DeletedAction));
            if (intent.HasExtra(FileDeletedAction))
                FileDeleted?.Invoke(this, GetIds(intent, FileDeletedAction));
            if (TryGetId(intent, MergedAction, out var merged))
                Merged?.Invoke(this, merged);
            if (TryGetId(intent, SplitAction, out var split))
                Split?.Invoke(this, split);
            // Refresh and MoveStorage need only the key to be present; the extra's value is
            // ignored.
            if (intent.HasExtra(RefreshAction))
                Refresh?.Invoke(this, EventArgs.Empty);
            if (intent.HasExtra(MoveStorageAction))
                MoveStorage?.Invoke(this, EventArgs.Empty);
            if (intent.HasExtra(MovedToNotStartedAction))
                MovedToNotStarted?.Invoke(this, GetIds(intent, MovedToNotStartedAction));
            if (intent.HasExtra(MovedToInProgressAction))
                MovedToInProgress?.Invoke(this, GetIds(intent, MovedToInProgressAction));
            if (intent.HasExtra(MovedToFinishedAction))
                MovedToFinished?.Invoke(this, GetIds(intent, MovedToFinishedAction));
        }

        private static bool TryGetId(Intent intent, string key, out Guid id)
        {
            // id is Guid.Empty when the key is missing or the string does not parse.
            id = Guid.Empty;
            return intent.HasExtra(key) && Guid.TryParse(intent.GetStringExtra(key), out id);
        }

        private static Guid[] GetIds(Intent intent, string key)
        {
            // A null array becomes empty. Strings that fail to parse, and Guid.Empty itself, are
            // dropped, so {valid, "x"} gives one id.
            return (intent.GetStringArrayExtra(key) ?? new string[0])
                .Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToArray();
        }
    }
}
