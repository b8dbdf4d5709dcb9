// Stand-in for AndroidX Fragment (Xamarin.AndroidX.Fragment): FragmentActivity, Fragment,
// DialogFragment and FragmentManager with transactions and a back stack. Fragments move through
// their lifecycle with their host; their views go into the container views found by id.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using AndroidX.Lifecycle;

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity
    {
        private FragmentManager fragments;

        public FragmentActivity() { }
        protected FragmentActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public FragmentManager SupportFragmentManager => fragments ??= new FragmentManagerImpl(this, null);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportFragmentManager.DispatchState(FragmentManager.Created);
        }

        protected override void OnStart()
        {
            base.OnStart();
            SupportFragmentManager.DispatchState(FragmentManager.ActivityCreated);
            SupportFragmentManager.ExecutePendingTransactions();
            SupportFragmentManager.DispatchState(FragmentManager.Started);
        }

        protected override void OnResume()
        {
            base.OnResume();
            SupportFragmentManager.ExecutePendingTransactions();
            SupportFragmentManager.DispatchState(FragmentManager.Resumed);
        }

        protected override void OnPause()
        {
            SupportFragmentManager.DispatchState(FragmentManager.Started);
            base.OnPause();
        }

        protected override void OnStop()
        {
            SupportFragmentManager.DispatchState(FragmentManager.ActivityCreated);
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            SupportFragmentManager.DispatchState(FragmentManager.Initializing);
            base.OnDestroy();
        }

        public void SupportInvalidateOptionsMenu() => InvalidateOptionsMenu();
        public virtual void OnAttachFragment(Fragment fragment) { }

        internal override bool PopFragmentBackStack() =>
            SupportFragmentManager.BackStackEntryCount > 0 && SupportFragmentManager.PopBackStackImmediate();

        internal override void CreateFragmentsOptionsMenu(IMenu menu) => SupportFragmentManager.DispatchCreateOptionsMenu(menu, MenuInflater);
        internal override bool DispatchFragmentsOptionsItem(IMenuItem item) => SupportFragmentManager.DispatchOptionsItemSelected(item);
    }

    public partial class Fragment : ILifecycleOwner, IViewModelStoreOwner
    {
        internal int State;
        internal int ContainerId;
        internal bool Added, Removing, Hidden, Detached, Created, ViewRestored;
        internal FragmentManager Manager;
        private FragmentManager child;
        private LifecycleRegistry lifecycle;
        private ViewLifecycle viewLifecycle;
        private ViewModelStore viewModelStore;
        private LayoutInflater layoutInflater;
        private bool hasOptionsMenu, menuVisible = true;

        public Fragment() { }
        public Fragment(int contentLayoutId) { ContentLayoutId = contentLayoutId; }
        protected Fragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal int ContentLayoutId;

        #region State

        public FragmentActivity Activity => Manager?.HostActivity;
        public Context Context => Manager?.HostActivity;
        public View View { get; private set; }
        public Bundle Arguments { get; set; }
        public string Tag { get; internal set; }
        public int Id => ContainerId;
        public bool IsAdded => Manager != null && Added;
        public bool IsDetached => Detached;
        public bool IsHidden => Hidden;
        public bool IsRemoving => Removing;
        public bool IsResumed => State >= FragmentManager.Resumed;
        /// <summary>
        /// This stub always gives false, even for a fragment declared in a layout, where AndroidX
        /// gives true.
        /// </summary>
        public bool IsInLayout => false;
        /// <summary>
        /// This stub always gives false; AndroidX gives true once the host has saved its state.
        /// </summary>
        public bool IsStateSaved => false;
        public bool IsVisible => IsAdded && !Hidden && View != null && View.Visibility == ViewStates.Visible;
        public bool UserVisibleHint { get; set; } = true;
        public Fragment ParentFragment => Manager?.Parent;
        public Fragment TargetFragment { get; private set; }
        public int TargetRequestCode { get; private set; }
        public void SetTargetFragment(Fragment fragment, int requestCode) { TargetFragment = fragment; TargetRequestCode = requestCode; }

        public FragmentManager ParentFragmentManager => Manager ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not associated with a fragment manager.");
        public FragmentManager FragmentManager => Manager;

        public FragmentManager ChildFragmentManager
        {
            get
            {
                if (child == null)
                {
                    child = new FragmentManagerImpl(Manager?.HostActivity, this);
                    child.DispatchState(Math.Min(State, FragmentManager.Resumed));
                }
                return child;
            }
        }

        public Context RequireContext() => Context ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not attached to a context.");
        public FragmentActivity RequireActivity() => Activity ?? throw new Java.Lang.IllegalStateException($"Fragment {this} not attached to an activity.");
        public View RequireView() => View ?? throw new Java.Lang.IllegalStateException($"Fragment {this} did not return a View from onCreateView() or this was called before onCreateView().");
        public Bundle RequireArguments() => Arguments ?? throw new Java.Lang.IllegalStateException($"Fragment {this} does not have any arguments.");

        public Android.Content.Res.Resources Resources => RequireContext().Resources;
        public string GetString(int resId) => RequireContext().GetString(resId);
        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => RequireContext().GetString(resId, formatArgs);
        public LayoutInflater LayoutInflater => layoutInflater ??= OnGetLayoutInflater(null);

        public Lifecycle.Lifecycle Lifecycle => lifecycle ??= new LifecycleRegistry(this);
        public ViewModelStore ViewModelStore => viewModelStore ??= new ViewModelStore();

        /// <summary>The lifecycle of the fragment's view (from OnViewCreated to OnDestroyView).</summary>
        public ILifecycleOwner ViewLifecycleOwner =>
            viewLifecycle ?? throw new Java.Lang.IllegalStateException("Can't access the Fragment View's LifecycleOwner when getView() is null i.e., before onCreateView() or after onDestroyView()");

        private sealed class ViewLifecycle : Java.Lang.Object, ILifecycleOwner
        {
            public ViewLifecycle() { Registry = new LifecycleRegistry(this); }
            public readonly LifecycleRegistry Registry;
            public Lifecycle.Lifecycle Lifecycle => Registry;
        }

        public override string ToString() => $"{GetType().Name}{{{GetHashCode():x}}}" + (ContainerId != 0 ? $" id=0x{ContainerId:x}" : "") + (Tag != null ? $" tag={Tag}" : "");

        #endregion

        #region Callbacks

        public virtual void OnAttach(Context context) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) =>
            ContentLayoutId != 0 ? inflater.Inflate(ContentLayoutId, container, false) : null;

        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnViewStateRestored(Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnDetach() { }
        public virtual void OnSaveInstanceState(Bundle outState) { }
        public virtual void OnHiddenChanged(bool hidden) { }
        public virtual LayoutInflater OnGetLayoutInflater(Bundle savedInstanceState) => LayoutInflater.From(RequireContext());
        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        #endregion

        #region Menus

        public bool HasOptionsMenu => hasOptionsMenu;

        public void SetHasOptionsMenu(bool hasMenu)
        {
            if (hasOptionsMenu == hasMenu) return;
            hasOptionsMenu = hasMenu;
            if (IsAdded && !Hidden) Activity?.InvalidateOptionsMenu();
        }

        /// <summary>
        /// This stub only stores the flag. AndroidX also invalidates the host's options menu when
        /// the value changes while the fragment has a menu, is added and is not hidden.
        /// </summary>
        public void SetMenuVisibility(bool menuVisible) => this.menuVisible = menuVisible;
        internal bool MenuShown => hasOptionsMenu && menuVisible && IsAdded && !Hidden;
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual void OnPrepareOptionsMenu(IMenu menu) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnDestroyOptionsMenu() { }

        #endregion

        #region Activities, results and permissions

        public void StartActivity(Intent intent) => ActivityStack.Start(RequireContext(), intent, -1);
        /// <summary>
        /// The options Bundle is dropped here and in the options overload of
        /// StartActivityForResult, unlike AndroidX, which forwards it with the intent.
        /// </summary>
        public void StartActivity(Intent intent, Bundle options) => StartActivity(intent);

        public void StartActivityForResult(Intent intent, int requestCode) =>
            ActivityStack.Start(RequireContext(), intent, requestCode, (result, data) => OnActivityResult(requestCode, (int)result, data));

        public void StartActivityForResult(Intent intent, int requestCode, Bundle options) => StartActivityForResult(intent, requestCode);

        public void RequestPermissions(string[] permissions, int requestCode) =>
            ActivityStack.RequestPermissions(RequireContext(), permissions, (p, results) => OnRequestPermissionsResult(requestCode, p, results));

        public bool ShouldShowRequestPermissionRationale(string permission) => ActivityStack.ShouldShowRationale(permission);

        public ActivityResultLauncher RegisterForActivityResult(ActivityResultContract contract, IActivityResultCallback callback) =>
            new ActivityResultLauncher(Context, contract, callback, () => Lifecycle.CurrentState != AndroidX.Lifecycle.Lifecycle.State.Destroyed);

        #endregion

        #region Lifecycle steps (called by the FragmentManager)

        internal void PerformAttach(FragmentManager manager)
        {
            Manager = manager;
            OnAttach(manager.HostActivity);
            manager.HostActivity?.OnAttachFragment(this);
            State = FragmentManager.Attached;
        }

        internal void PerformCreate()
        {
            if (!Created)
            {
                // The saved-state Bundle passed here is always null in this stub, while AndroidX
                // passes the saved Bundle when the fragment is recreated. The same holds for the
                // null passed to the other lifecycle callbacks below.
                OnCreate(null);
                Created = true;
                ((LifecycleRegistry)Lifecycle).MoveTo(AndroidX.Lifecycle.Lifecycle.State.Created);
            }
            State = FragmentManager.Created;
            child?.DispatchState(FragmentManager.Created);
        }

        internal void PerformCreateView(ViewGroup container)
        {
            layoutInflater = OnGetLayoutInflater(null);
            viewLifecycle = new ViewLifecycle();
            var view = OnCreateView(layoutInflater, container, null);
            if (view == null)
            {
                viewLifecycle = null;
            }
            else
            {
                View = view;
                if (container != null)
                {
                    (view.Parent as ViewGroup)?.RemoveView(view);
                    container.AddView(view);
                }
                if (Hidden) view.Visibility = ViewStates.Gone;
                OnViewAttached(view);
                OnViewCreated(view, null);
                viewLifecycle.Registry.MoveTo(AndroidX.Lifecycle.Lifecycle.State.Created);
            }
            OnActivityCreated(null);
            OnViewStateRestored(null);
            State = FragmentManager.ActivityCreated;
            child?.DispatchState(FragmentManager.ActivityCreated);
        }

        internal virtual void OnViewAttached(View view) { }

        internal void PerformStart()
        {
            OnStart();
            ((LifecycleRegistry)Lifecycle).MoveTo(AndroidX.Lifecycle.Lifecycle.State.Started);
            viewLifecycle?.Registry.MoveTo(AndroidX.Lifecycle.Lifecycle.State.Started);
            State = FragmentManager.Started;
            child?.DispatchState(FragmentManager.Started);
        }

        internal void PerformResume()
        {
            OnResume();
            ((LifecycleRegistry)Lifecycle).MoveTo(AndroidX.Lifecycle.Lifecycle.State.Resumed);
            viewLifecycle?.Registry.MoveTo(AndroidX.Lifecycle.Lifecycle.State.Resumed);
            State = FragmentManager.Resumed;
            child?.DispatchState(FragmentManager.Resumed);
        }

        internal void PerformPause()
        {
            child?.DispatchState(FragmentManager.Started);
            viewLifecycle?.Registry.MoveTo(AndroidX.Lifecycle.Lifecycle.State.Started);
            ((LifecycleRegistry)Lifecycle).MoveTo(AndroidX.Lifecycle.Lifecycle.State.Started);
            OnPause();
            State = FragmentManager.Started;
        }

        internal void PerformStop()
        {
            child?.DispatchState(FragmentManager.ActivityCreated);
            viewLifecycle?.Registry.MoveTo(AndroidX.Lifecycle.Lifecycle.State.Created);
            ((LifecycleRegistry)Lifecycle).MoveTo(AndroidX.Lifecycle.Lifecycle.State.Created);
            OnStop();
            State = FragmentManager.ActivityCreated;
        }

        internal void PerformDestroyView()
        {
            child?.DispatchState(FragmentManager.Created);
            viewLifecycle?.Registry.MoveTo(AndroidX.Lifecycle.Lifecycle.State.Destroyed);
            OnDestroyView();
            (View?.Parent as ViewGroup)?.RemoveView(View);
            View = null;
            viewLifecycle = null;
            layoutInflater = null;
            State = FragmentManager.Created;
        }

        internal void PerformDestroy()
        {
            child?.DispatchState(FragmentManager.Initializing);
            ((LifecycleRegistry)Lifecycle).MoveTo(AndroidX.Lifecycle.Lifecycle.State.Destroyed);
            OnDestroy();
            viewModelStore?.Clear();
            Created = false;
            State = FragmentManager.Attached;
        }

        internal void PerformDetach()
        {
            OnDetach();
            State = FragmentManager.Initializing;
            Manager = null;
            child = null;
            lifecycle = null;
            viewModelStore = null;
        }

        internal FragmentManager ChildIfAny => child;

        #endregion
    }

    public abstract partial class FragmentManager
    {
        public const int PopBackStackInclusive = 1;
        internal const int Initializing = 0, Attached = 1, Created = 2, ActivityCreated = 3, Started = 4, Resumed = 5;

        private readonly FragmentActivity host;
        internal readonly Fragment Parent;
        internal FragmentActivity HostActivity => host ?? Parent?.Activity;
        private readonly List<Fragment> added = new List<Fragment>();
        private readonly List<Fragment> active = new List<Fragment>();
        private readonly List<FragmentTransaction> backStack = new List<FragmentTransaction>();
        private readonly List<Action> pending = new List<Action>();
        private readonly List<IOnBackStackChangedListener> backStackListeners = new List<IOnBackStackChangedListener>();
        private bool executing, scheduled;
        private int nextId;
        internal int CurrentState;

        internal FragmentManager(FragmentActivity host, Fragment parent)
        {
            this.host = host;
            Parent = parent;
        }

        public IList<Fragment> Fragments => added.ToList();
        public int BackStackEntryCount => backStack.Count;
        public IBackStackEntry GetBackStackEntryAt(int index) => backStack[index];
        /// <summary>
        /// This stub always gives false, so commits never fail for state loss. AndroidX gives true
        /// after the host's state is saved, and a plain Commit then throws.
        /// </summary>
        public bool IsStateSaved => false;
        public bool IsDestroyed => CurrentState == Initializing && HostActivity?.IsDestroyed == true;
        public event EventHandler BackStackChanged;

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        public Fragment FindFragmentById(int id) =>
            added.LastOrDefault(f => f.ContainerId == id) ?? active.LastOrDefault(f => f.ContainerId == id);

        public Fragment FindFragmentByTag(string tag) =>
            tag == null ? null : added.LastOrDefault(f => f.Tag == tag) ?? active.LastOrDefault(f => f.Tag == tag);

        public void AddOnBackStackChangedListener(IOnBackStackChangedListener listener) => backStackListeners.Add(listener);
        public void RemoveOnBackStackChangedListener(IOnBackStackChangedListener listener) => backStackListeners.Remove(listener);
        /// <summary>
        /// An empty body in this stub; AndroidX turns its debug logging on or off.
        /// </summary>
        public static void EnableDebugLogging(bool enabled) { }

        public partial interface IBackStackEntry : IJavaObject
        {
            int Id { get; }
            string Name { get; }
        }

        public partial interface IOnBackStackChangedListener : IJavaObject
        {
            void OnBackStackChanged();
        }

        #region Queue

        internal void Enqueue(Action action)
        {
            pending.Add(action);
            if (scheduled) return;
            scheduled = true;
            UiThread.Post(() => { scheduled = false; ExecutePendingTransactions(); }, 0);
        }

        public bool ExecutePendingTransactions()
        {
            // A call made while actions are already running returns false here. AndroidX throws an
            // IllegalStateException saying the FragmentManager is already executing transactions.
            if (executing) return false;
            var ran = false;
            executing = true;
            try
            {
                while (pending.Count > 0)
                {
                    var action = pending[0];
                    pending.RemoveAt(0);
                    action();
                    ran = true;
                }
            }
            finally { executing = false; }
            return ran;
        }

        internal int Commit(FragmentTransaction transaction, bool now)
        {
            if (transaction.Committed) throw new Java.Lang.IllegalStateException("commit already called");
            transaction.Committed = true;
            var id = transaction.AddToBackStackRequested ? nextId++ : -1;
            transaction.Id = id;
            if (now) Run(transaction);
            else Enqueue(() => Run(transaction));
            return id;
        }

        public void PopBackStack() => Enqueue(() => Pop(null, -1, 0));
        public void PopBackStack(string name, int flags) => Enqueue(() => Pop(name, -1, flags));
        /// <summary>
        /// A negative id in this stub is treated as "no id" and pops the top entry. AndroidX throws
        /// an IllegalArgumentException for a negative id.
        /// </summary>
        public void PopBackStack(int id, int flags) => Enqueue(() => Pop(null, id, flags));

        public bool PopBackStackImmediate() { ExecutePendingTransactions(); return Pop(null, -1, 0); }
        public bool PopBackStackImmediate(string name, int flags) { ExecutePendingTransactions(); return Pop(name, -1, flags); }
        public bool PopBackStackImmediate(int id, int flags) { ExecutePendingTransactions(); return Pop(null, id, flags); }

        #endregion

        #region Transactions

        private void Run(FragmentTransaction t)
        {
            foreach (var op in t.Ops)
            {
                var f = op.Fragment;
                switch (op.Cmd)
                {
                    case FragmentTransaction.Command.Add:
                        AddFragment(f);
                        break;
                    case FragmentTransaction.Command.Replace:
                        op.Removed = added.Where(x => x.ContainerId == op.ContainerId && x != f).ToList();
                        foreach (var old in op.Removed) RemoveFragment(old);
                        AddFragment(f);
                        break;
                    case FragmentTransaction.Command.Remove: RemoveFragment(f); break;
                    case FragmentTransaction.Command.Hide: SetHidden(f, true); break;
                    case FragmentTransaction.Command.Show: SetHidden(f, false); break;
                    case FragmentTransaction.Command.Detach: f.Detached = true; added.Remove(f); f.Added = false; break;
                    case FragmentTransaction.Command.Attach: f.Detached = false; if (!added.Contains(f)) added.Add(f); f.Added = true; break;
                }
            }
            if (t.AddToBackStackRequested)
            {
                backStack.Add(t);
                BackStackChangedNow();
            }
            MoveAll();
            foreach (var action in t.OnCommit) action();
        }

        private void Reverse(FragmentTransaction t)
        {
            for (int i = t.Ops.Count - 1; i >= 0; i--)
            {
                var op = t.Ops[i];
                var f = op.Fragment;
                switch (op.Cmd)
                {
                    case FragmentTransaction.Command.Add: RemoveFragment(f); break;
                    case FragmentTransaction.Command.Replace:
                        RemoveFragment(f);
                        foreach (var old in op.Removed ?? new List<Fragment>()) AddFragment(old);
                        break;
                    case FragmentTransaction.Command.Remove: AddFragment(f); break;
                    case FragmentTransaction.Command.Hide: SetHidden(f, false); break;
                    case FragmentTransaction.Command.Show: SetHidden(f, true); break;
                    case FragmentTransaction.Command.Detach: f.Detached = false; if (!added.Contains(f)) added.Add(f); f.Added = true; break;
                    case FragmentTransaction.Command.Attach: f.Detached = true; added.Remove(f); f.Added = false; break;
                }
            }
        }

        private bool Pop(string name, int id, int flags)
        {
            if (backStack.Count == 0) return false;
            var inclusive = (flags & PopBackStackInclusive) != 0;
            int index;
            if (name == null && id < 0)
                index = inclusive ? 0 : backStack.Count - 1;
            else
            {
                bool Matches(FragmentTransaction t) => name != null ? t.Name == name : t.Id == id;
                index = backStack.FindLastIndex(Matches);
                if (index < 0) return false;
                if (inclusive)
                    while (index > 0 && Matches(backStack[index - 1])) index--;
                else
                    index++;
            }
            if (index >= backStack.Count) return false;
            for (int i = backStack.Count - 1; i >= index; i--)
            {
                var t = backStack[i];
                backStack.RemoveAt(i);
                Reverse(t);
            }
            BackStackChangedNow();
            MoveAll();
            return true;
        }

        private void BackStackChangedNow()
        {
            BackStackChanged?.Invoke(this, EventArgs.Empty);
            foreach (var l in backStackListeners.ToList()) l.OnBackStackChanged();
        }

        private void AddFragment(Fragment f)
        {
            if (f.Manager != null && f.Manager != this)
                throw new Java.Lang.IllegalStateException($"Fragment {f} is already added to another FragmentManager");
            if (added.Contains(f)) throw new Java.Lang.IllegalStateException($"Fragment already added: {f}");
            added.Add(f);
            if (!active.Contains(f)) active.Add(f);
            f.Added = true;
            f.Removing = false;
            f.Detached = false;
            if (f.Manager == null) f.Manager = this;
            if (f.MenuShown) HostActivity?.InvalidateOptionsMenu();
        }

        private void RemoveFragment(Fragment f)
        {
            added.Remove(f);
            f.Added = false;
            f.Removing = true;
            if (f.HasOptionsMenu) HostActivity?.InvalidateOptionsMenu();
        }

        private void SetHidden(Fragment f, bool hidden)
        {
            if (f.Hidden == hidden) return;
            f.Hidden = hidden;
            if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            f.OnHiddenChanged(hidden);
            if (f.HasOptionsMenu) HostActivity?.InvalidateOptionsMenu();
        }

        #endregion

        #region States

        internal void DispatchState(int state)
        {
            CurrentState = state;
            MoveAll();
        }

        private int Target(Fragment f)
        {
            var max = CurrentState;
            if (f.Added && !f.Detached) return max;
            if (f.Detached || backStack.Any(t => t.References(f))) return Math.Min(max, Created);
            return Initializing;
        }

        /// <summary>Moves every fragment to its state: those going down (removed, stopped) first.</summary>
        private void MoveAll()
        {
            foreach (var f in active.OrderBy(f => Target(f) < f.State ? 0 : 1).ToList())
            {
                MoveToState(f, Target(f));
                if (f.State == Initializing && !f.Added && !backStack.Any(t => t.References(f)))
                {
                    active.Remove(f);
                    if (f.Manager == this) f.Manager = null;
                }
            }
        }

        private void MoveToState(Fragment f, int target)
        {
            var guard = 0;
            while (f.State != target && guard++ < 12)
            {
                var wanted = Target(f);
                if (wanted != target) target = wanted;
                if (f.State < target)
                {
                    switch (f.State)
                    {
                        case Initializing: f.PerformAttach(this); break;
                        case Attached: f.PerformCreate(); break;
                        case Created: f.PerformCreateView(ContainerOf(f)); break;
                        case ActivityCreated: f.PerformStart(); break;
                        case Started: f.PerformResume(); break;
                    }
                }
                else if (f.State > target)
                {
                    switch (f.State)
                    {
                        case Resumed: f.PerformPause(); break;
                        case Started: f.PerformStop(); break;
                        case ActivityCreated: f.PerformDestroyView(); break;
                        case Created: f.PerformDestroy(); break;
                        case Attached: f.PerformDetach(); break;
                    }
                }
                if (f.Manager == null && target != Initializing) break;
            }
        }

        private ViewGroup ContainerOf(Fragment f)
        {
            if (f.ContainerId == 0) return null;
            var view = Parent != null ? Parent.View?.FindViewById(f.ContainerId) : HostActivity?.FindViewById(f.ContainerId);
            return view as ViewGroup ?? throw new Java.Lang.IllegalArgumentException(
                $"No view found for id 0x{f.ContainerId:x} ({Android.Content.Res.ResourceTable.NameOf(f.ContainerId)}) for fragment {f}");
        }

        #endregion

        #region Menus

        internal void DispatchCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            foreach (var f in added.Where(f => f.MenuShown).ToList())
            {
                f.OnCreateOptionsMenu(menu, inflater);
                f.OnPrepareOptionsMenu(menu);
            }
            foreach (var f in added.Where(f => !f.Hidden).ToList())
                f.ChildIfAny?.DispatchCreateOptionsMenu(menu, inflater);
        }

        internal bool DispatchOptionsItemSelected(IMenuItem item) =>
            added.Where(f => !f.Hidden).ToList().Any(f => f.MenuShown && f.OnOptionsItemSelected(item) || f.ChildIfAny?.DispatchOptionsItemSelected(item) == true);

        #endregion
    }

    internal sealed class FragmentManagerImpl : FragmentManager
    {
        public FragmentManagerImpl(FragmentActivity host, Fragment parent) : base(host, parent) { }
    }

    public partial class FragmentTransaction : Java.Lang.Object, FragmentManager.IBackStackEntry
    {
        internal enum Command { Add, Replace, Remove, Hide, Show, Detach, Attach }

        internal sealed class Op
        {
            public Command Cmd;
            public Fragment Fragment;
            public int ContainerId;
            public List<Fragment> Removed;
        }

        private readonly FragmentManager manager;
        internal readonly List<Op> Ops = new List<Op>();
        internal readonly List<Action> OnCommit = new List<Action>();
        internal bool Committed, AddToBackStackRequested;

        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        public int Id { get; internal set; } = -1;
        public string Name { get; private set; }
        public bool IsEmpty => Ops.Count == 0;
        public bool IsAddToBackStackAllowed => true;
        internal bool References(Fragment f) => Ops.Any(o => o.Fragment == f || o.Removed?.Contains(f) == true);

        private FragmentTransaction Do(Command cmd, Fragment fragment, int containerId = 0, string tag = null)
        {
            if (fragment == null) throw new ArgumentNullException(nameof(fragment));
            if (cmd == Command.Add || cmd == Command.Replace)
            {
                if (fragment.Tag != null && tag != null && fragment.Tag != tag)
                    throw new Java.Lang.IllegalStateException($"Can't change tag of fragment {fragment}: was {fragment.Tag} now {tag}");
                if (tag != null) fragment.Tag = tag;
                if (containerId != 0)
                {
                    if (fragment.ContainerId != 0 && fragment.ContainerId != containerId)
                        throw new Java.Lang.IllegalStateException($"Can't change container ID of fragment {fragment}");
                    fragment.ContainerId = containerId;
                }
            }
            Ops.Add(new Op { Cmd = cmd, Fragment = fragment, ContainerId = containerId });
            return this;
        }

        public FragmentTransaction Add(Fragment fragment, string tag) => Do(Command.Add, fragment, 0, tag);
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Do(Command.Add, fragment, containerViewId);
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Do(Command.Add, fragment, containerViewId, tag);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Do(Command.Replace, fragment, containerViewId);
        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => Do(Command.Replace, fragment, containerViewId, tag);
        public FragmentTransaction Remove(Fragment fragment) => Do(Command.Remove, fragment);
        public FragmentTransaction Hide(Fragment fragment) => Do(Command.Hide, fragment);
        public FragmentTransaction Show(Fragment fragment) => Do(Command.Show, fragment);
        public FragmentTransaction Detach(Fragment fragment) => Do(Command.Detach, fragment);
        public FragmentTransaction Attach(Fragment fragment) => Do(Command.Attach, fragment);

        public FragmentTransaction AddToBackStack(string name)
        {
            AddToBackStackRequested = true;
            Name = name;
            return this;
        }

        /// <summary>
        /// A no-op in this stub: IsAddToBackStackAllowed stays true and a later AddToBackStack
        /// still works. AndroidX marks the transaction so that AddToBackStack throws an
        /// IllegalStateException.
        /// </summary>
        public FragmentTransaction DisallowAddToBackStack() => this;
        /// <summary>
        /// These setters ignore their arguments in this stub. AndroidX records reordering, custom
        /// animations and transitions for the transaction.
        /// </summary>
        public FragmentTransaction SetReorderingAllowed(bool reorderingAllowed) => this;
        public FragmentTransaction SetCustomAnimations(int enter, int exit) => this;
        public FragmentTransaction SetCustomAnimations(int enter, int exit, int popEnter, int popExit) => this;
        public FragmentTransaction SetTransition(int transit) => this;
        /// <summary>
        /// This stub adds the action even when AddToBackStack was called. In AndroidX, RunOnCommit
        /// disallows the back stack, so it throws on a transaction already added to the back stack,
        /// and a later AddToBackStack throws too.
        /// </summary>
        public FragmentTransaction RunOnCommit(Action action) { OnCommit.Add(action); return this; }
        public FragmentTransaction RunOnCommit(Java.Lang.IRunnable runnable) { OnCommit.Add(runnable.Run); return this; }

        /// <summary>Runs the transaction after the current message on the main thread.</summary>
        public int Commit() => manager.Commit(this, false);
        public int CommitAllowingStateLoss() => manager.Commit(this, false);
        public void CommitNow() => manager.Commit(this, true);
        public void CommitNowAllowingStateLoss() => manager.Commit(this, true);
    }

    public partial class DialogFragment : IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
    {
        public const int StyleNormal = 0, StyleNoTitle = 1, StyleNoFrame = 2, StyleNoInput = 3;

        private Dialog dialog;
        private bool cancelable = true, showsDialog = true, showsDialogSet, dismissed = true, shownByMe, viewDestroyed;

        public DialogFragment() { }
        public DialogFragment(int contentLayoutId) : base(contentLayoutId) { }
        protected DialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Dialog Dialog => dialog;
        public Dialog RequireDialog() => dialog ?? throw new Java.Lang.IllegalStateException($"DialogFragment {this} does not have a Dialog.");
        public int Theme { get; private set; }
        public int Style { get; private set; }

        public bool Cancelable
        {
            get => cancelable;
            set { cancelable = value; dialog?.SetCancelable(value); }
        }

        public bool ShowsDialog
        {
            get => showsDialog;
            set { showsDialog = value; showsDialogSet = true; }
        }

        /// <summary>
        /// In this stub the style is only stored and the theme is set only from a nonzero argument.
        /// AndroidX switches the theme to the platform panel theme for StyleNoFrame and
        /// StyleNoInput, and applies the style to the dialog's window (no title, or not focusable
        /// and not touchable).
        /// </summary>
        public void SetStyle(int style, int theme)
        {
            Style = style;
            if (theme != 0) Theme = theme;
        }

        public virtual void Show(FragmentManager manager, string tag)
        {
            dismissed = false;
            shownByMe = true;
            manager.BeginTransaction().Add(this, tag).Commit();
        }

        public virtual int Show(FragmentTransaction transaction, string tag)
        {
            dismissed = false;
            shownByMe = true;
            transaction.Add(this, tag);
            viewDestroyed = false;
            return transaction.Commit();
        }

        public void ShowNow(FragmentManager manager, string tag)
        {
            dismissed = false;
            shownByMe = true;
            manager.BeginTransaction().Add(this, tag).CommitNow();
        }

        public virtual void Dismiss() => DismissInternal(false);
        public virtual void DismissAllowingStateLoss() => DismissInternal(false);
        public void DismissNow() => DismissInternal(true);

        private void DismissInternal(bool now)
        {
            if (dismissed) return;
            dismissed = true;
            shownByMe = false;
            if (dialog != null)
            {
                dialog.SetOnDismissListener(null);
                dialog.Dismiss();
                OnDismiss(dialog);
            }
            viewDestroyed = true;
            var manager = Manager;
            if (manager == null) return;
            var t = manager.BeginTransaction().Remove(this);
            if (now) t.CommitNow(); else t.Commit();
        }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new AndroidX.AppCompat.App.AppCompatDialog(RequireContext(), Theme);
        public virtual void OnCancel(IDialogInterface dialog) { }

        public virtual void OnDismiss(IDialogInterface dialog)
        {
            if (!viewDestroyed) DismissInternal(false);
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            if (!shownByMe) dismissed = false;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (!showsDialogSet) showsDialog = ContainerId == 0;
        }

        public override LayoutInflater OnGetLayoutInflater(Bundle savedInstanceState)
        {
            if (!showsDialog) return base.OnGetLayoutInflater(savedInstanceState);
            if (dialog == null)
            {
                dialog = OnCreateDialog(savedInstanceState);
                dialog.Name = GetType().Name;
                dialog.SetCancelable(cancelable);
                dialog.SetOnCancelListener(this);
                dialog.SetOnDismissListener(this);
            }
            return LayoutInflater.From(dialog.Context);
        }

        internal override void OnViewAttached(View view)
        {
            if (!showsDialog || dialog == null) return;
            if (view.Parent != null) throw new Java.Lang.IllegalStateException("DialogFragment can not be attached to a container view");
            dialog.SetContentView(view);
        }

        public override void OnStart()
        {
            base.OnStart();
            if (dialog != null)
            {
                viewDestroyed = false;
                dialog.Show();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            dialog?.Hide();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            if (dialog != null)
            {
                viewDestroyed = true;
                dialog.SetOnDismissListener(null);
                dialog.Dismiss();
                if (!dismissed) OnDismiss(dialog);
                dialog = null;
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();
            if (!shownByMe && !dismissed) dismissed = true;
        }
    }
}

namespace Android.App
{
    public enum DialogFragmentStyle { Normal = 0, NoTitle = 1, NoFrame = 2, NoInput = 3 }
}
