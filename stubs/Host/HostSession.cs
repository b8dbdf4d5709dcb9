// The start's engine, shared by Program and the tests: does what Android and the user would do
// (create the app, start activities, pump the main thread, tap views, answer pickers and
// permission requests, deliver broadcasts, sensor values and media commands) and prints the screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;

namespace Babel.Host
{
    public class HostSession
    {
        private readonly string dataDirectory;
        private Babel.Android.App app;
        private Intent rootIntent;

        public HostSession(string dataDirectory)
        {
            this.dataDirectory = Path.GetFullPath(dataDirectory);
        }

        public Babel.Android.App App => app;

        /// <summary>Creates the app as Android does and starts the launcher activity.</summary>
        public string Start()
        {
            Directory.CreateDirectory(dataDirectory);
            Application.DataDirectory = dataDirectory;
            Application.RemovableStorageDirectory = Path.Combine(dataDirectory, "sdcard");
            ResourceTable.App = typeof(Babel.Android.App).Assembly;
            // The phone's motion sensors; the `sensor` command feeds their values.
            global::Android.Hardware.SensorManager.Available.UnionWith(new[] { global::Android.Hardware.SensorType.Accelerometer, global::Android.Hardware.SensorType.LinearAcceleration });
            Looper.PrepareMainLooper();
            // Android keeps the runtime permissions granted across starts.
            if (File.Exists(PermissionsFile))
                global::Android.Content.PM.PackageManager.GrantedPermissions.UnionWith(File.ReadAllLines(PermissionsFile));

            app = new Babel.Android.App(IntPtr.Zero, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
            app.OnCreate();

            var launcher = typeof(Babel.Android.App).Assembly.GetTypes()
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            rootIntent = new Intent(app, launcher);
            ActivityStack.Start(app, rootIntent, -1);
            Pump(300);
            return Screen();
        }

        private string PermissionsFile => Path.Combine(dataDirectory, "granted_permissions");

        public void Stop()
        {
            File.WriteAllLines(PermissionsFile, global::Android.Content.PM.PackageManager.GrantedPermissions);
            FinishActivities();
        }

        private void FinishActivities()
        {
            // Android may end the process without finishing its activities. Here every activity on
            // the stack is finished, top first, and the main thread is pumped after each.
            while (ActivityStack.Current != null)
            {
                ActivityStack.Current.Finish();
                Pump(10);
            }
        }

        /// <summary>Runs the main thread's due messages until it has been idle for idleMs.</summary>
        public void Pump(int idleMs = 150)
        {
            // Android's main looper runs for the life of the process, but here queued messages run
            // only while the host pumps. The 30-second deadline ends a loop whose messages never
            // go idle.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (Looper.MainLooper.RunPending(idleMs) && DateTime.UtcNow < deadline)
            {
            }
        }

        /// <summary>Runs the main thread for a while of real time.</summary>
        public void Wait(int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
                Looper.MainLooper.RunPending((int)Math.Max(1, Math.Min(50, (end - DateTime.UtcNow).TotalMilliseconds)));
            Pump();
        }

        public string Execute(string line)
        {
            var parts = line.Trim().Split(' ', 2);
            var command = parts[0];
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (command)
                {
                    // The tap calls PerformClick directly, so no touch events reach the view and
                    // touch listeners, which a real finger tap reaches first, do not run.
                    case "tap": if (!TapWidget(rest)) Find(rest).PerformClick(); break;
                    case "longtap": Find(rest).PerformLongClick(); break;
                    case "type": Type(rest); break;
                    case "seek": Seek(rest); break;
                    case "swipe": Swipe(rest); break;
                    case "drag": Drag(rest); break;
                    case "touch": Touch(rest); break;
                    case "menu": Menu(rest); break;
                    case "back": Back(); break;
                    // The picker answers with a file URI for the given path, whereas Android's
                    // document pickers return content URIs.
                    case "pick": ActivityStack.AnswerExternal(Result.Ok, new Intent().SetData(global::Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(rest))))); break;
                    case "allow": ActivityStack.AnswerPermissions(true); break;
                    case "deny": ActivityStack.AnswerPermissions(false); break;
                    case "broadcast": Broadcast(rest); break;
                    case "notification": NotificationAction(rest); break;
                    case "sensor": Sensor(rest); break;
                    case "focus": if (!global::Android.Media.AudioManager.SimulateFocusChange(Enum.Parse<global::Android.Media.AudioFocus>(rest, true))) throw new InvalidOperationException("no app holds the audio focus"); break;
                    case "open": Open(rest); break;
                    case "browse": Browse(rest); break;
                    case "media": Media(rest); break;
                    case "widget": AddWidget(); break;
                    case "close": Close(); break;
                    case "sleep": SleepEvent(rest); break;
                    case "wait": Wait(int.Parse(rest)); break;
                    case "screen": break;
                    default: return $"unknown command: {command}";
                }
            }
            catch (Exception e)
            {
                Pump();
                return $"error: {e.Message}\n" + Screen();
            }
            Pump();
            return Screen();
        }

        #region Finding views

        /// <summary>The views the user can reach now: the top dialog's, else the current activity's.</summary>
        private IEnumerable<View> Roots()
        {
            var dialog = Dialog.Showing.LastOrDefault();
            if (dialog?.ContentView != null)
                return new[] { dialog.ContentView };
            var activity = ActivityStack.Current;
            return activity?.Window?.DecorView != null ? new[] { activity.Window.DecorView } : Array.Empty<View>();
        }

        private static bool Shown(View view) =>
            view != null && view.Visibility == ViewStates.Visible && !Google.Android.Material.BottomSheet.BottomSheetBehavior.IsHidden(view);

        private static IEnumerable<View> Visible(View view)
        {
            if (!Shown(view)) yield break;
            yield return view;
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                    foreach (var v in Visible(group.GetChildAt(i)))
                        yield return v;
        }

        private static string IdName(View view)
        {
            if (view.Id == 0 || view.Id == -1) return null;
            return ResourceTable.NameOf(view.Id) ?? AndroidIdName(view.Id);
        }

        private static string AndroidIdName(int id) =>
            typeof(global::Android.Resource.Id).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id)?.Name.ToLowerInvariant();

        /// <summary>"id" or "id#N": the N-th (from 0) visible view with that id.</summary>
        private View Find(string reference)
        {
            var parts = reference.Split('#');
            var index = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            var matches = Roots().SelectMany(Visible).Where(v => string.Equals(IdName(v), parts[0], StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count <= index)
                throw new ArgumentException($"no visible view {reference}");
            return matches[index];
        }

        #endregion

        #region Commands

        private void Type(string rest)
        {
            var parts = rest.Split(' ', 2);
            var view = Find(parts[0]);
            var text = parts.Length > 1 ? parts[1] : "";
            // The whole text is set in one change, raising the text events once, whereas typing on
            // a keyboard changes the text one character at a time.
            if (view is AndroidX.AppCompat.Widget.SearchView search)
                search.SetQuery(text, false);
            else
                ((TextView)view).Text = text;
        }

        private void Seek(string rest)
        {
            var parts = rest.Split(' ');
            ((SeekBar)Find(parts[0])).SimulateUserSeek(int.Parse(parts[1]));
        }

        private void Swipe(string rest)
        {
            var parts = rest.Split(' ');
            var view = Find(parts[0]);
            var direction = parts.Length > 1 ? parts[1] : "left";
            // A swipe to the left shows the next page; up and down drag a bottom sheet.
            var step = direction == "right" ? -1 : 1;
            if (direction == "up" || direction == "down")
                Google.Android.Material.BottomSheet.BottomSheetBehavior.From(view).SimulateUserDrag(direction == "up");
            else if (view is AndroidX.ViewPager2.Widget.ViewPager2 pager2)
                pager2.SimulateUserSwipe(step);
            else if (view is AndroidX.ViewPager.Widget.ViewPager pager)
                pager.SimulateUserSwipe(step);
            else
                throw new ArgumentException($"{parts[0]} is no pager");
        }

        /// <summary>"ID[#N] POSITION": touches a drag handle, then moves its row to the position.</summary>
        private void Drag(string rest)
        {
            var parts = rest.Split(' ');
            var now = global::Android.OS.SystemClock.UptimeMillis();
            // Only a down event at the handle's corner is sent, and the helper then moves the row
            // to the position without the move events a finger would produce.
            Find(parts[0]).DispatchTouchEvent(MotionEvent.Obtain(now, now, MotionEventActions.Down, 0, 0, 0));
            var helper = ItemTouchHelper.Dragging ?? throw new ArgumentException($"{parts[0]} starts no drag");
            helper.DragTo(int.Parse(parts[1]));
        }

        /// <summary>"ID[#N] ACTION X Y [ACTION X Y]...": touch events (down, move, up) on a view, X and Y
        /// as fractions of its size; e.g. a double tap is "down X Y up X Y down X Y up X Y".</summary>
        private void Touch(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var view = Find(parts[0]);
            for (int i = 1; i + 2 < parts.Length; i += 3)
            {
                // Each event takes its own time as both down time and event time. Android gives
                // every event of a gesture the down time of its first down event.
                var now = global::Android.OS.SystemClock.UptimeMillis();
                var action = Enum.Parse<MotionEventActions>(parts[i], true);
                view.DispatchTouchEvent(MotionEvent.Obtain(now, now, action,
                    float.Parse(parts[i + 1]) * view.Width, float.Parse(parts[i + 2]) * view.Height, 0));
            }
        }

        private void Menu(string id)
        {
            var itemId = ResourceTable.IdOf("id", id);
            if (itemId == 0)
                throw new ArgumentException($"no id {id}");
            if (!MenuHost.Select(itemId))
                throw new ArgumentException($"no menu item {id} on screen");
        }

        private void Back()
        {
            var dialog = Dialog.Showing.LastOrDefault();
            if (dialog != null)
                dialog.OnBackPressed();
            else
                ActivityStack.Back();
        }

        private void Broadcast(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var intent = new Intent(parts[0]);
            // Every extra is put as a string, so a receiver that reads it as a number or boolean
            // gets its default value, as Android does for an extra of another type.
            foreach (var pair in parts.Skip(1).Select(p => p.Split('=', 2)))
                intent.PutExtra(pair[0], pair.Length > 1 ? pair[1] : "");
            app.SendBroadcast(intent);
        }

        private void NotificationAction(string rest)
        {
            var parts = rest.Split(' ', 2);
            var id = int.Parse(parts[0]);
            var notification = NotificationManager.Posted.First(p => p.Key == id).Value;
            var action = notification.Actions.First(a => string.Equals($"{a.Title}", parts[1], StringComparison.OrdinalIgnoreCase));
            action.ActionIntent.Send();
        }

        private void Sensor(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var type = Enum.Parse<global::Android.Hardware.SensorType>(parts[0], true);
            var values = parts.Skip(1).Select(float.Parse).ToArray();
            float At(int i) => i < values.Length ? values[i] : 0f;
            // Each X Y Z triple is one reading, fed in order.
            for (int i = 0; i == 0 || i < values.Length; i += 3)
                global::Android.Hardware.SensorManager.Feed(type, At(i), At(i + 1), At(i + 2));
        }

        /// <summary>The user swipes the app away from the recent apps: its activities finish, then its started services hear OnTaskRemoved.</summary>
        private void Close()
        {
            FinishActivities();
            Service.RemoveTask(rootIntent);
        }

        /// <summary>Play Services classifies the user's sleep now: "CONFIDENCE [MOTION LIGHT]", each 0-100 (motion and light 1 when not given).</summary>
        private static void SleepEvent(string rest)
        {
            var values = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            var sent = global::Android.Gms.Location.ActivityRecognition.SendSleepClassifyEvents(new global::Android.Gms.Location.SleepClassifyEvent(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), values[0], values.Length > 1 ? values[1] : 1, values.Length > 2 ? values[2] : 1));
            if (sent == 0) throw new InvalidOperationException("the app asked for no sleep events");
        }

        private void Open(string path)
        {
            var intent = new Intent(Intent.ActionView);
            intent.SetData(global::Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(path))));
            ActivityStack.Start(app, intent, -1);
        }

        #endregion

        #region Outside media client

        // An outside media client the app lets browse (Android Auto's package, another app's uid).
        private MediaBrowserCompat client;
        private readonly List<string> clientLines = new List<string>();

        private MediaBrowserCompat Client()
        {
            if (client?.IsConnected == true)
                return client;
            var service = typeof(Babel.Android.App).Assembly.GetTypes()
                .First(t => !t.IsAbstract && typeof(AndroidX.Media.MediaBrowserServiceCompat).IsAssignableFrom(t));
            var connection = new ClientConnection();
            client = new MediaBrowserCompat(app, new ComponentName(app, Java.Lang.Class.FromType(service)), connection, null)
            {
                ClientPackageName = "com.google.android.projection.gearhead",
                ClientUid = 10200
            };
            client.Connect();
            PumpUntil(() => connection.Answered);
            return client.IsConnected ? client : throw new InvalidOperationException("the media service refused the client");
        }

        private void PumpUntil(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < end)
                Looper.MainLooper.RunPending(20);
        }

        /// <summary>Lists the children of a node (the root when no id is given).</summary>
        private void Browse(string id)
        {
            var browser = Client();
            var parent = id.Length > 0 ? id : browser.Root;
            var children = new ClientChildren();
            browser.Subscribe(parent, children);
            PumpUntil(() => children.Items != null);
            browser.Unsubscribe(parent, children);
            clientLines.Add($"browse {parent}:");
            foreach (var item in children.Items ?? new List<MediaBrowserCompat.MediaItem>())
                clientLines.Add($"  {item.MediaId} | {item.Description.Title} | {item.Description.Subtitle} [{(item.IsBrowsable ? "browsable" : "playable")}]");
        }

        /// <summary>A transport command by name (play, skip-to-next, seek-to MS, play-from-search TEXT...).</summary>
        private void Media(string rest)
        {
            var parts = rest.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1] : "";
            var controls = new MediaControllerCompat(app, Client().SessionToken).GetTransportControls();
            var method = controls.GetType().GetMethods().FirstOrDefault(m => string.Equals(m.Name, parts[0].Replace("-", ""), StringComparison.OrdinalIgnoreCase)
                && m.GetParameters().FirstOrDefault()?.ParameterType != typeof(PlaybackStateCompat.CustomAction))
                ?? throw new ArgumentException($"no media command {parts[0]}");
            var parameters = method.GetParameters();
            method.Invoke(controls, parameters.Length == 0 ? null
                : parameters[0].ParameterType == typeof(long) ? new object[] { long.Parse(arg) }
                : new object[] { arg, null });
        }

        /// <summary>A tap on a widget's view that sends something; false when no widget shows that id.</summary>
        private static bool TapWidget(string id)
        {
            var click = global::Android.Appwidget.AppWidgetManager.Shown().SelectMany(w => w.Value.Clicks)
                .FirstOrDefault(c => string.Equals(ResourceTable.NameOf(c.Key), id, StringComparison.OrdinalIgnoreCase)).Value;
            click?.Send();
            return click != null;
        }

        /// <summary>The user puts the app's widget on the home screen.</summary>
        private void AddWidget()
        {
            var provider = typeof(Babel.Android.App).Assembly.GetTypes().First(t => typeof(global::Android.Appwidget.AppWidgetProvider).IsAssignableFrom(t));
            global::Android.Appwidget.AppWidgetManager.AddWidget(new ComponentName(app, Java.Lang.Class.FromType(provider)));
        }

        private sealed class ClientConnection : MediaBrowserCompat.ConnectionCallback
        {
            public bool Answered { get; private set; }
            public override void OnConnected() => Answered = true;
            public override void OnConnectionFailed() => Answered = true;
        }

        private sealed class ClientChildren : MediaBrowserCompat.SubscriptionCallback
        {
            public IList<MediaBrowserCompat.MediaItem> Items { get; private set; }
            public override void OnChildrenLoaded(string parentId, IList<MediaBrowserCompat.MediaItem> children) => Items = children;
            public override void OnError(string parentId) => Items = new List<MediaBrowserCompat.MediaItem>();
        }

        #endregion

        #region Screen

        public string Screen()
        {
            var sb = new StringBuilder();
            var activity = ActivityStack.Current;
            sb.AppendLine($"[{activity?.GetType().Name ?? "no activity"}]");
            if (activity is FragmentActivity fragmentActivity)
            {
                var fragments = fragmentActivity.SupportFragmentManager.Fragments
                    .Where(f => f.IsAdded && !(f is DialogFragment d && d.ShowsDialog)).Select(f => f.GetType().Name).ToList();
                if (fragments.Count > 0)
                    sb.AppendLine($"fragments: {string.Join(", ", fragments)}");
            }
            if (activity?.Window?.DecorView != null)
                Print(activity.Window.DecorView, sb, "  ");
            foreach (var dialog in Dialog.Showing)
            {
                sb.AppendLine($"-- dialog {dialog.Name} --");
                if (dialog.ContentView != null)
                    Print(dialog.ContentView, sb, "  ");
            }
            if (!string.IsNullOrEmpty(ActionMode.Current?.Title))
                sb.AppendLine($"action mode: {ActionMode.Current.Title}");
            foreach (var menu in MenuHost.VisibleItems().GroupBy(m => m.Source))
                sb.AppendLine($"{menu.Key} menu: {string.Join(", ", menu.Select(m => $"{ResourceTable.NameOf(m.Item.ItemId) ?? AndroidIdName(m.Item.ItemId)} ({m.Item.TitleFormatted})"))}");
            foreach (var external in ActivityStack.PendingExternal)
                sb.AppendLine($"external activity: {Describe(external.Intent)}");
            if (ActivityStack.PendingPermissions.Any())
                sb.AppendLine($"permission request: {string.Join(", ", ActivityStack.PendingPermissions)}");
            foreach (var toast in Toast.Shown)
                sb.AppendLine($"toast: {toast}");
            Toast.Shown.Clear();
            foreach (var line in clientLines)
                sb.AppendLine(line);
            clientLines.Clear();
            foreach (var posted in NotificationManager.Posted)
            {
                var n = posted.Value;
                var actions = n.Actions?.Any() == true ? $" [{string.Join(", ", n.Actions.Select(a => a.Title))}]" : "";
                sb.AppendLine($"notification {posted.Key}: {n.Title} | {n.Text}{actions}");
            }
            foreach (var widget in global::Android.Appwidget.AppWidgetManager.Shown())
                sb.AppendLine($"widget {widget.Key}: " + string.Join(" | ", widget.Value.Values.Select(v => v.Value is int id ? ResourceTable.NameOf(id) : v.Value)));
            return sb.ToString().TrimEnd();
        }

        private static string Describe(Intent intent)
        {
            var parts = new List<string> { intent.Action ?? intent.Component?.ClassName };
            if (intent.Data != null) parts.Add($"data={intent.Data}");
            if (intent.Type != null) parts.Add($"type={intent.Type}");
            if (intent.Extras != null)
                foreach (var key in intent.Extras.KeySet())
                    parts.Add($"{key}={Value(intent.Extras.Get(key))}");
            return string.Join(" ", parts);
        }

        private static string Value(object value) => value switch
        {
            Intent i => "(" + Describe(i) + ")",
            System.Collections.IEnumerable e when !(value is string || value is Java.Lang.ICharSequence) => "[" + string.Join(", ", e.Cast<object>().Select(Value)) + "]",
            _ => $"{value}"
        };

        private static void Print(View view, StringBuilder sb, string indent)
        {
            if (!Shown(view)) return;
            var line = Line(view);
            if (line != null)
                sb.AppendLine(indent + line);
            if (view is RecyclerView list)
            {
                var drawn = DecorationTexts(list);
                for (int i = 0; i < list.ChildCount; i++)
                {
                    if (drawn.TryGetValue(i, out var header))
                        sb.AppendLine($"{indent}  -- {header} --");
                    var row = new StringBuilder();
                    Print(list.GetChildAt(i), row, "");
                    var text = string.Join(" | ", row.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
                    if (text.Length > 0)
                        sb.AppendLine($"{indent}  #{i} {text}{(list.GetChildAt(i).Activated ? " [selected]" : "")}");
                }
                return;
            }
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                    Print(group.GetChildAt(i), sb, indent);
        }

        /// <summary>Texts the list's item decorations draw above rows (section headers), by row: the
        /// rows they make room above take the drawn texts in order.</summary>
        private static Dictionary<int, string> DecorationTexts(RecyclerView list)
        {
            var rows = Enumerable.Range(0, list.ChildCount).Where(i => Enumerable.Range(0, list.ItemDecorationCount).Any(d =>
            {
                var offsets = new global::Android.Graphics.Rect();
                list.GetItemDecorationAt(d).GetItemOffsets(offsets, list.GetChildAt(i), list, list.CurrentState());
                return offsets.Top > 0;
            })).ToList();
            if (rows.Count == 0) return new Dictionary<int, string>();
            var canvas = new global::Android.Graphics.Canvas(global::Android.Graphics.Bitmap.CreateBitmap(1, 1, global::Android.Graphics.Bitmap.Config.Argb8888));
            for (int d = 0; d < list.ItemDecorationCount; d++)
                list.GetItemDecorationAt(d).OnDraw(canvas, list, list.CurrentState());
            return rows.Zip(canvas.DrawnTexts).ToDictionary(p => p.First, p => p.Second);
        }

        private static string Line(View view)
        {
            var id = IdName(view);
            string text = null;
            var state = new List<string>();
            switch (view)
            {
                case AndroidX.AppCompat.Widget.Toolbar toolbar:
                    text = string.Join(" / ", new[] { toolbar.Title, toolbar.Subtitle }.Where(t => !string.IsNullOrEmpty(t)));
                    break;
                case CompoundButton compound:
                    text = compound.Text;
                    state.Add(compound.Checked ? "on" : "off");
                    break;
                case TextView textView:
                    text = textView.Text;
                    if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(textView.Hint)) text = $"({textView.Hint})";
                    break;
                case ProgressBar progress:
                    if (!progress.Indeterminate) state.Add($"{progress.Progress}/{progress.Max}");
                    break;
                case ImageView image:
                    var bitmap = image.ImageBitmap ?? (image.Drawable as global::Android.Graphics.Drawables.BitmapDrawable)?.Bitmap;
                    if (bitmap != null) state.Add($"image {bitmap.Width}x{bitmap.Height}");
                    break;
                case RecyclerView recycler:
                    state.Add($"{recycler.ChildCount} rows");
                    break;
                case AndroidX.ViewPager2.Widget.ViewPager2 pager2:
                    state.Add($"page {pager2.CurrentItem}");
                    break;
            }
            if (!view.Enabled) state.Add("disabled");
            if (view.Activated || view.Selected) state.Add("selected");
            if (id == null && string.IsNullOrEmpty(text)) return null;
            if (id != null && string.IsNullOrEmpty(text) && state.Count == 0 && !(view is ImageView || view is Button || view.Clickable)) return null;
            var s = id ?? view.GetType().Name;
            if (!string.IsNullOrEmpty(text)) s += ": " + text.Replace("\n", " ");
            if (state.Count > 0) s += $" [{string.Join(", ", state)}]";
            return s;
        }

        #endregion
    }
}
