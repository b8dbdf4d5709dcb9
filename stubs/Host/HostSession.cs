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
            ResourceTable.App = typeof(Babel.Android.App).Assembly;
            Looper.PrepareMainLooper();

            app = new Babel.Android.App(IntPtr.Zero, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
            app.OnCreate();

            var launcher = typeof(Babel.Android.App).Assembly.GetTypes()
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            ActivityStack.Start(app, new Intent(app, launcher), -1);
            Pump(300);
            return Screen();
        }

        public void Stop()
        {
            while (ActivityStack.Current != null)
            {
                ActivityStack.Current.Finish();
                Pump(10);
            }
        }

        /// <summary>Runs the main thread's due messages until it has been idle for idleMs.</summary>
        public void Pump(int idleMs = 150)
        {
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
                    case "tap": Find(rest).PerformClick(); break;
                    case "longtap": Find(rest).PerformLongClick(); break;
                    case "type": Type(rest); break;
                    case "seek": Seek(rest); break;
                    case "swipe": Swipe(rest); break;
                    case "menu": Menu(rest); break;
                    case "back": Back(); break;
                    case "pick": ActivityStack.AnswerExternal(Result.Ok, new Intent().SetData(global::Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(rest))))); break;
                    case "allow": ActivityStack.AnswerPermissions(true); break;
                    case "deny": ActivityStack.AnswerPermissions(false); break;
                    case "broadcast": Broadcast(rest); break;
                    case "notification": NotificationAction(rest); break;
                    case "sensor": Sensor(rest); break;
                    case "open": Open(rest); break;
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
            var values = parts.Skip(1).Select(float.Parse).Concat(new[] { 0f, 0f, 0f }).ToArray();
            global::Android.Hardware.SensorManager.Feed(type, values[0], values[1], values[2]);
        }

        private void Open(string path)
        {
            var intent = new Intent(Intent.ActionView);
            intent.SetData(global::Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(path))));
            ActivityStack.Start(app, intent, -1);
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
            foreach (var menu in MenuHost.VisibleItems().GroupBy(m => m.Source))
                sb.AppendLine($"{menu.Key} menu: {string.Join(", ", menu.Select(m => $"{ResourceTable.NameOf(m.Item.ItemId) ?? AndroidIdName(m.Item.ItemId)} ({m.Item.TitleFormatted})"))}");
            foreach (var external in ActivityStack.PendingExternal)
                sb.AppendLine($"external activity: {Describe(external.Intent)}");
            if (ActivityStack.PendingPermissions.Any())
                sb.AppendLine($"permission request: {string.Join(", ", ActivityStack.PendingPermissions)}");
            foreach (var toast in Toast.Shown)
                sb.AppendLine($"toast: {toast}");
            Toast.Shown.Clear();
            foreach (var posted in NotificationManager.Posted)
            {
                var n = posted.Value;
                var actions = n.Actions?.Any() == true ? $" [{string.Join(", ", n.Actions.Select(a => a.Title))}]" : "";
                sb.AppendLine($"notification {posted.Key}: {n.Title} | {n.Text}{actions}");
            }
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
            System.Collections.IEnumerable e when !(value is string) => "[" + string.Join(", ", e.Cast<object>().Select(Value)) + "]",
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
                for (int i = 0; i < list.ChildCount; i++)
                {
                    var row = new StringBuilder();
                    Print(list.GetChildAt(i), row, "");
                    var text = string.Join(" | ", row.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
                    if (text.Length > 0)
                        sb.AppendLine($"{indent}  #{i} {text}");
                }
                return;
            }
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                    Print(group.GetChildAt(i), sb, indent);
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
                case RecyclerView recycler:
                    state.Add($"{recycler.ChildCount} rows");
                    break;
                case AndroidX.ViewPager2.Widget.ViewPager2 pager2:
                    state.Add($"page {pager2.CurrentItem}");
                    break;
            }
            if (!view.Enabled) state.Add("disabled");
            if (view.Activated) state.Add("selected");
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
