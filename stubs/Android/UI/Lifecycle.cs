// Stand-in for AndroidX Lifecycle (Xamarin.AndroidX.Lifecycle.*): lifecycles of activities and
// fragments, LiveData that delivers to observers while their owner is started, view models kept
// per activity or fragment.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;
using Android.Views;

namespace AndroidX.Lifecycle
{
    public partial interface ILifecycleOwner
    {
        Lifecycle Lifecycle { get; }
    }

    public partial interface ILifecycleObserver : IJavaObject { }

    public partial interface ILifecycleEventObserver : ILifecycleObserver
    {
        void OnStateChanged(ILifecycleOwner source, Lifecycle.Event e);
    }

    public partial interface IObserver
    {
        void OnChanged(Java.Lang.Object value);
    }

    public abstract partial class Lifecycle : Java.Lang.Object
    {
        public abstract State CurrentState { get; }
        public abstract void AddObserver(ILifecycleObserver observer);
        public abstract void RemoveObserver(ILifecycleObserver observer);

        public sealed partial class State : Java.Lang.Object
        {
            private readonly string name;
            private State(string name, int ordinal) { this.name = name; Ordinal = ordinal; }
            public int Ordinal { get; }
            public static readonly State Destroyed = new State("DESTROYED", 0), Initialized = new State("INITIALIZED", 1),
                Created = new State("CREATED", 2), Started = new State("STARTED", 3), Resumed = new State("RESUMED", 4);
            public bool IsAtLeast(State state) => Ordinal >= state.Ordinal;
            public override string ToString() => name;
        }

        public sealed partial class Event : Java.Lang.Object
        {
            private readonly string name;
            private Event(string name, State target) { this.name = name; TargetState = target; }
            public State TargetState { get; }
            public static readonly Event OnCreate = new Event("ON_CREATE", State.Created), OnStart = new Event("ON_START", State.Started),
                OnResume = new Event("ON_RESUME", State.Resumed), OnPause = new Event("ON_PAUSE", State.Started),
                OnStop = new Event("ON_STOP", State.Created), OnDestroy = new Event("ON_DESTROY", State.Destroyed);
            public override string ToString() => name;
        }
    }

    public partial class LifecycleRegistry : Lifecycle
    {
        private readonly ILifecycleOwner owner;
        private readonly List<ILifecycleObserver> observers = new List<ILifecycleObserver>();
        private State state = State.Initialized;

        public LifecycleRegistry(ILifecycleOwner provider) { owner = provider; }

        public override State CurrentState => state;
        /// <summary>
        /// A new observer gets no catch-up events in this stub, whereas AndroidX's
        /// LifecycleRegistry replays events on AddObserver until the observer reaches the current
        /// state.
        /// </summary>
        public override void AddObserver(ILifecycleObserver observer) { if (!observers.Contains(observer)) observers.Add(observer); }
        public override void RemoveObserver(ILifecycleObserver observer) => observers.Remove(observer);
        public int ObserverCount => observers.Count;

        public void HandleLifecycleEvent(Event e) => MoveTo(e.TargetState);
        public void SetCurrentState(State target) => MoveTo(target);

        /// <summary>Steps to the target state one event at a time, telling the observers.</summary>
        internal void MoveTo(State target)
        {
            if (state == State.Destroyed) return;
            while (state != target)
            {
                Event e;
                if (target.Ordinal > state.Ordinal)
                    e = state == State.Initialized ? Event.OnCreate : state == State.Created ? Event.OnStart : Event.OnResume;
                else
                    e = state == State.Resumed ? Event.OnPause : state == State.Started ? Event.OnStop : Event.OnDestroy;
                state = e == Event.OnDestroy ? State.Destroyed : e.TargetState;
                // Only ILifecycleEventObserver instances are told here. Other observers, such as
                // AndroidX's DefaultLifecycleObserver, get nothing in this stub, while the library
                // adapts them so they receive their callbacks.
                foreach (var o in observers.ToList())
                    (o as ILifecycleEventObserver)?.OnStateChanged(owner, e);
                if (state == State.Destroyed) break;
            }
        }
    }

    /// <summary>A value with observers: set on the main thread, delivered to each observer whose
    /// owner is started (the current value on becoming active, then every change).</summary>
    public abstract partial class LiveData
    {
        private const int NotSet = -1;
        private readonly List<ObserverWrapper> observers = new List<ObserverWrapper>();
        private Java.Lang.Object data;
        private int version = NotSet;
        private int activeCount;
        private bool postPending;
        private Java.Lang.Object pendingData;

        protected LiveData() { }
        protected LiveData(Java.Lang.Object value) { data = value; version = 0; }
        protected LiveData(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public virtual Java.Lang.Object Value => data;
        public bool HasObservers => observers.Count > 0;
        public bool HasActiveObservers => activeCount > 0;
        protected virtual void OnActive() { }
        protected virtual void OnInactive() { }

        /// <summary>
        /// This stub has no main-thread check, whereas AndroidX throws when SetValue is called off
        /// the main thread.
        /// </summary>
        public virtual void SetValue(Java.Lang.Object value)
        {
            data = value;
            version++;
            foreach (var o in observers.ToList())
                Consider(o);
        }

        public virtual void PostValue(Java.Lang.Object value)
        {
            bool post;
            lock (observers)
            {
                post = !postPending;
                postPending = true;
                pendingData = value;
            }
            if (!post) return;
            UiThread.Post(() =>
            {
                Java.Lang.Object v;
                lock (observers) { v = pendingData; postPending = false; pendingData = null; }
                SetValue(v);
            }, 0);
        }

        public virtual void Observe(ILifecycleOwner owner, IObserver observer)
        {
            if (owner.Lifecycle.CurrentState == Lifecycle.State.Destroyed) return;
            var existing = observers.FirstOrDefault(o => o.Observer == observer);
            if (existing != null)
            {
                if (existing.Owner != owner) throw new Java.Lang.IllegalArgumentException("Cannot add the same observer with different lifecycles");
                return;
            }
            var wrapper = new ObserverWrapper(this, observer, owner);
            observers.Add(wrapper);
            owner.Lifecycle.AddObserver(wrapper);
            wrapper.Update();
        }

        public virtual void ObserveForever(IObserver observer)
        {
            // A repeat observer is ignored here even if it was first added with Observe and an
            // owner. AndroidX throws IllegalArgumentException in that case.
            if (observers.Any(o => o.Observer == observer)) return;
            var wrapper = new ObserverWrapper(this, observer, null);
            observers.Add(wrapper);
            wrapper.SetActive(true);
        }

        public virtual void RemoveObserver(IObserver observer)
        {
            var wrapper = observers.FirstOrDefault(o => o.Observer == observer);
            if (wrapper == null) return;
            observers.Remove(wrapper);
            wrapper.Owner?.Lifecycle.RemoveObserver(wrapper);
            wrapper.SetActive(false);
        }

        public virtual void RemoveObservers(ILifecycleOwner owner)
        {
            foreach (var o in observers.Where(o => o.Owner == owner).ToList())
                RemoveObserver(o.Observer);
        }

        private void Consider(ObserverWrapper o)
        {
            if (!o.Active || !observers.Contains(o)) return;
            if (o.Owner != null && !o.Owner.Lifecycle.CurrentState.IsAtLeast(Lifecycle.State.Started)) { o.SetActive(false); return; }
            if (o.LastVersion >= version) return;
            o.LastVersion = version;
            o.Observer.OnChanged(data);
        }

        private sealed class ObserverWrapper : Java.Lang.Object, ILifecycleEventObserver
        {
            private readonly LiveData live;
            public readonly IObserver Observer;
            public readonly ILifecycleOwner Owner;
            public bool Active;
            public int LastVersion = NotSet;

            public ObserverWrapper(LiveData live, IObserver observer, ILifecycleOwner owner) { this.live = live; Observer = observer; Owner = owner; }

            public void OnStateChanged(ILifecycleOwner source, Lifecycle.Event e)
            {
                if (source.Lifecycle.CurrentState == Lifecycle.State.Destroyed) { live.RemoveObserver(Observer); return; }
                Update();
            }

            public void Update() => SetActive(Owner.Lifecycle.CurrentState.IsAtLeast(Lifecycle.State.Started));

            public void SetActive(bool active)
            {
                if (active == Active) return;
                Active = active;
                live.activeCount += active ? 1 : -1;
                if (active && live.activeCount == 1) live.OnActive();
                if (!active && live.activeCount == 0) live.OnInactive();
                if (active && live.version != NotSet) live.Consider(this);
            }
        }
    }

    public partial class MutableLiveData : LiveData
    {
        public MutableLiveData() { }
        public MutableLiveData(Java.Lang.Object value) : base(value) { }
        protected MutableLiveData(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public override void PostValue(Java.Lang.Object value) => base.PostValue(value);
        public override void SetValue(Java.Lang.Object value) => base.SetValue(value);
    }

    public abstract partial class ViewModel
    {
        protected ViewModel() { }
        protected virtual void OnCleared() { }
        internal void Clear() => OnCleared();
    }

    public partial class ViewModelStore : Java.Lang.Object
    {
        private readonly Dictionary<string, ViewModel> map = new Dictionary<string, ViewModel>();
        internal ViewModel Get(string key) => map.TryGetValue(key, out var m) ? m : null;
        /// <summary>
        /// A replaced view model is not cleared in this stub, whereas AndroidX's ViewModelStore
        /// calls OnCleared on the view model that a Put replaces.
        /// </summary>
        internal void Put(string key, ViewModel model) => map[key] = model;

        public void Clear()
        {
            foreach (var m in map.Values.ToList()) m.Clear();
            map.Clear();
        }
    }

    public partial interface IViewModelStoreOwner : IJavaObject
    {
        ViewModelStore ViewModelStore { get; }
    }

    /// <summary>One view model per owner (activity or fragment) and class.</summary>
    public partial class ViewModelProvider : Java.Lang.Object
    {
        private readonly ViewModelStore store;
        private readonly IFactory factory;

        public ViewModelProvider(IViewModelStoreOwner owner) : this(owner.ViewModelStore, null) { }
        public ViewModelProvider(IViewModelStoreOwner owner, IFactory factory) : this(owner.ViewModelStore, factory) { }
        public ViewModelProvider(ViewModelStore store, IFactory factory) { this.store = store; this.factory = factory; }

        public Java.Lang.Object Get(Java.Lang.Class modelClass) => Get("androidx.lifecycle.ViewModelProvider.DefaultKey:" + modelClass.Name, modelClass);

        public Java.Lang.Object Get(string key, Java.Lang.Class modelClass)
        {
            var model = store.Get(key);
            if (model != null && modelClass.Type.IsInstanceOfType(model)) return model;
            model = (ViewModel)(factory?.Create(modelClass) ?? Activator.CreateInstance(modelClass.Type));
            store.Put(key, model);
            return model;
        }

        public partial interface IFactory : IJavaObject
        {
            Java.Lang.Object Create(Java.Lang.Class modelClass);
        }
    }

    public static partial class ViewModelProviders
    {
        public static ViewModelProvider Of(AndroidX.Fragment.App.FragmentActivity activity) => new ViewModelProvider(activity);
        public static ViewModelProvider Of(AndroidX.Fragment.App.Fragment fragment) => new ViewModelProvider(fragment);
    }
}
