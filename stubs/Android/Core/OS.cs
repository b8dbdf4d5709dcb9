// Stand-in for the Android framework (Mono.Android): Android.OS. Looper/Handler run real message
// queues (the main looper is pumped by the host through RunPending, a HandlerThread loops on its
// own thread, and the main thread gets a SynchronizationContext so `await` returns to it); Bundle
// is a dictionary; Build answers a fixed device; services (power, vibrator) keep their state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Base = 1, BaseMr1, Cupcake, Donut, Eclair, Eclair01, EclairMr1, Froyo, Gingerbread, GingerbreadMr1,
        Honeycomb, HoneycombMr1, HoneycombMr2, IceCreamSandwich, IceCreamSandwichMr1, JellyBean, JellyBeanMr1,
        JellyBeanMr2, Kitkat, KitkatWatch, Lollipop, LollipopMr1, M, N, NMr1, O, OMr1, P, Q, R, S, SV2,
        Tiramisu, UpsideDownCake, VanillaIceCream, CurDevelopment = 10000
    }

    public static partial class Build
    {
        /// <summary>
        /// Every Build value here is a fixed string for one made-up device, while on Android they
        /// come from the running system.
        /// </summary>
        public static string Manufacturer => "Ixroza";
        public static string Brand => "ixroza";
        public static string Model => "Host";
        public static string Device => "host";
        public static string Product => "host";
        public static string Hardware => "host";
        public static string Board => "host";
        public static string Fingerprint => "ixroza/host/host:14/HOST/1:user/release-keys";
        public static IList<string> SupportedAbis => new[] { "x86_64" };

        public static partial class VERSION
        {
            /// <summary>
            /// Fixed at API 34 here, whatever machine runs the code.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
            public static string Release => "14";
            public static string Sdk => "34";
        }
    }

    public static partial class SystemClock
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private const long Boot = 60_000;
        /// <summary>
        /// Here both clocks count from process start plus a fixed 60 s and always agree, while on
        /// Android elapsedRealtime also counts deep sleep and uptimeMillis does not.
        /// </summary>
        public static long UptimeMillis() => Boot + clock.ElapsedMilliseconds;
        public static long ElapsedRealtime() => Boot + clock.ElapsedMilliseconds;
        public static long ElapsedRealtimeNanos() => ElapsedRealtime() * 1_000_000;
        /// <summary>
        /// Thread.Interrupt can cut Thread.Sleep short with ThreadInterruptedException, while
        /// Android's SystemClock.sleep defers interrupts and never throws.
        /// </summary>
        public static void Sleep(long ms) => Thread.Sleep((int)ms);
    }

    public static partial class Process
    {
        public const int SystemUid = 1000;
        /// <summary>
        /// A fixed app uid here, while Android returns the uid the app was installed under.
        /// </summary>
        public static int MyUid() => 10123;
        public static int MyPid() => System.Environment.ProcessId;
        public static int MyTid() => System.Environment.CurrentManagedThreadId;
        /// <summary>
        /// Does nothing here, while on Android this sends the kill signal to the process.
        /// </summary>
        public static void KillProcess(int pid) { }
        /// <summary>
        /// Ignored here, while Android changes the calling thread's priority.
        /// </summary>
        public static void SetThreadPriority(ThreadPriority priority) { }
    }

    public enum ThreadPriority { Default = 0, Background = 10, Foreground = -2, Audio = -16, UrgentAudio = -19, Display = -4 }

    public partial interface IParcelable : Android.Runtime.IJavaObject { }

    public partial interface IBinder : Android.Runtime.IJavaObject
    {
        bool IsBinderAlive { get; }
    }

    public partial class Binder : Java.Lang.Object, IBinder
    {
        public Binder() { }
        protected Binder(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
        public bool IsBinderAlive => true;
        public static int CallingUid => Process.MyUid();
        public static int CallingPid => Process.MyPid();
    }

    public partial class RemoteException : Android.Util.AndroidException
    {
        public RemoteException() { }
        public RemoteException(string message) : base(message) { }
    }

    #region Looper, Handler, Message

    public sealed partial class Looper : Java.Lang.Object
    {
        private sealed class Entry
        {
            public long When, Seq;
            public Handler Target;
            public Java.Lang.IRunnable Callback;
            public Action Action;
            public Message Message;
            public Java.Lang.Object Token;
        }

        private sealed class LooperSynchronizationContext : SynchronizationContext
        {
            private readonly Looper looper;
            public LooperSynchronizationContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Enqueue(new Entry { Action = () => d(state) }, 0);
            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                System.Exception error = null;
                looper.Enqueue(new Entry { Action = () => { try { d(state) ; } catch (System.Exception e) { error = e; } finally { done.Set(); } } }, 0);
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        private static readonly object mainLock = new object();
        private static Looper mainLooper;
        [ThreadStatic] private static Looper current;

        private readonly List<Entry> queue = new List<Entry>();
        private long seq;
        private bool quitting;

        private Looper(System.Threading.Thread thread) { Thread = thread; }

        /// <summary>The thread that runs this looper (null for the main looper before PrepareMainLooper).</summary>
        public System.Threading.Thread Thread { get; private set; }
        public bool IsCurrentThread => Thread == System.Threading.Thread.CurrentThread;

        public static Looper MainLooper
        {
            get
            {
                lock (mainLock)
                    return mainLooper ??= new Looper(null);
            }
        }

        public static Looper MyLooper() => current;

        public static void Prepare()
        {
            if (current != null) throw new Java.Lang.RuntimeException("Only one Looper may be created per thread");
            current = new Looper(System.Threading.Thread.CurrentThread);
        }

        /// <summary>Makes the calling thread the main thread: its looper is MainLooper and `await` comes back to it.</summary>
        public static void PrepareMainLooper()
        {
            var main = MainLooper;
            // A second call from the same thread succeeds here, while Android throws on any second
            // call.
            if (main.Thread != null && main.Thread != System.Threading.Thread.CurrentThread)
                throw new Java.Lang.IllegalStateException("The main Looper has already been prepared.");
            main.Thread = System.Threading.Thread.CurrentThread;
            current = main;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(main));
        }

        /// <summary>Runs the calling thread's looper until it quits.</summary>
        public static void Loop()
        {
            var looper = current ?? throw new Java.Lang.RuntimeException("No Looper; Looper.prepare() wasn't called on this thread.");
            while (looper.Next(Timeout.Infinite, out var entry))
                looper.Dispatch(entry);
        }

        /// <summary>
        /// Host: runs every message that is due, then waits up to waitMs for further due messages
        /// (delayed ones coming due included) and runs them. True if anything ran.
        /// </summary>
        public bool RunPending(int waitMs)
        {
            var ran = false;
            var deadline = SystemClock.UptimeMillis() + Math.Max(0, waitMs);
            while (true)
            {
                var left = deadline - SystemClock.UptimeMillis();
                if (!Next(Math.Max(0, (int)left), out var entry)) break;
                Dispatch(entry);
                ran = true;
            }
            return ran;
        }

        /// <summary>
        /// Quitting the main looper is allowed here, while Android throws IllegalStateException for
        /// it.
        /// </summary>
        public void Quit() => DoQuit(false);
        public void QuitSafely() => DoQuit(true);

        private void DoQuit(bool safely)
        {
            lock (queue)
            {
                quitting = true;
                var now = SystemClock.UptimeMillis();
                queue.RemoveAll(e => !safely || e.When > now);
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>Takes the next due message, waiting up to waitMs (Infinite: until one comes or the looper quits).</summary>
        private bool Next(int waitMs, out Entry entry)
        {
            var end = waitMs == Timeout.Infinite ? long.MaxValue : SystemClock.UptimeMillis() + waitMs;
            lock (queue)
            {
                while (true)
                {
                    var now = SystemClock.UptimeMillis();
                    if (queue.Count > 0 && queue[0].When <= now)
                    {
                        entry = queue[0];
                        queue.RemoveAt(0);
                        return true;
                    }
                    if (quitting && queue.Count == 0 || now >= end)
                    {
                        entry = null;
                        return false;
                    }
                    var until = Math.Min(end, queue.Count > 0 ? queue[0].When : long.MaxValue);
                    Monitor.Wait(queue, (int)Math.Min(int.MaxValue, Math.Max(1, until - now)));
                }
            }
        }

        private void Dispatch(Entry e)
        {
            try
            {
                if (e.Action != null) e.Action();
                else if (e.Callback != null) e.Callback.Run();
                else e.Target?.DispatchMessage(e.Message);
            }
            catch (System.Exception ex)
            {
                // Here an exception from a callback is caught and passed to
                // AndroidEnvironment.RaiseUnhandled, while on Android it propagates out of
                // Looper.loop.
                Console.Error.WriteLine($"FATAL EXCEPTION: {Thread?.Name ?? (this == mainLooper ? "main" : "looper")}\n{ex}");
                Android.Runtime.AndroidEnvironment.RaiseUnhandled(ex);
            }
        }

        private bool Enqueue(Entry entry, long when)
        {
            lock (queue)
            {
                if (quitting) return false;
                entry.When = when;
                entry.Seq = seq++;
                var i = queue.Count;
                while (i > 0 && queue[i - 1].When > when) i--;
                queue.Insert(i, entry);
                Monitor.PulseAll(queue);
                return true;
            }
        }

        internal bool Enqueue(Handler target, Java.Lang.IRunnable callback, Action action, Message message, Java.Lang.Object token, long when) =>
            Enqueue(new Entry { Target = target, Callback = callback, Action = action, Message = message, Token = token }, when);

        internal void Remove(Handler target, Func<Java.Lang.IRunnable, Action, Message, Java.Lang.Object, bool> match)
        {
            lock (queue)
                queue.RemoveAll(e => e.Target == target && match(e.Callback, e.Action, e.Message, e.Token));
        }

        internal bool Has(Handler target, Func<Java.Lang.IRunnable, Action, Message, Java.Lang.Object, bool> match)
        {
            lock (queue)
                return queue.Any(e => e.Target == target && match(e.Callback, e.Action, e.Message, e.Token));
        }
    }

    public partial class Handler : Java.Lang.Object
    {
        public partial interface ICallback : Android.Runtime.IJavaObject
        {
            bool HandleMessage(Message msg);
        }

        private readonly ICallback callback;
        private readonly Action<Message> handler;

        public Handler() : this(Looper.MyLooper() ?? throw new Java.Lang.RuntimeException("Can't create handler inside thread that has not called Looper.prepare()")) { }
        public Handler(Looper looper) { Looper = looper ?? throw new Java.Lang.NullPointerException("looper"); }
        public Handler(Looper looper, ICallback callback) : this(looper) { this.callback = callback; }
        public Handler(ICallback callback) : this() { this.callback = callback; }
        public Handler(Action<Message> handler) : this() { this.handler = handler; }
        protected Handler(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { Looper = Looper.MyLooper() ?? Looper.MainLooper; }

        public Looper Looper { get; }

        private static long Now => SystemClock.UptimeMillis();

        public bool Post(Action action) => Looper.Enqueue(this, null, action, null, null, Now);
        public bool Post(Java.Lang.IRunnable r) => Looper.Enqueue(this, r, null, null, null, Now);
        public bool PostDelayed(Action action, long delayMillis) => Looper.Enqueue(this, null, action, null, null, Now + Math.Max(0, delayMillis));
        public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis) => Looper.Enqueue(this, r, null, null, null, Now + Math.Max(0, delayMillis));
        public bool PostDelayed(Java.Lang.IRunnable r, Java.Lang.Object token, long delayMillis) => Looper.Enqueue(this, r, null, null, token, Now + Math.Max(0, delayMillis));
        public bool PostAtTime(Action action, long uptimeMillis) => Looper.Enqueue(this, null, action, null, null, uptimeMillis);
        public bool PostAtTime(Java.Lang.IRunnable r, long uptimeMillis) => Looper.Enqueue(this, r, null, null, null, uptimeMillis);
        public bool PostAtTime(Java.Lang.IRunnable r, Java.Lang.Object token, long uptimeMillis) => Looper.Enqueue(this, r, null, null, token, uptimeMillis);
        public bool PostAtFrontOfQueue(Action action) => Looper.Enqueue(this, null, action, null, null, 0);
        public bool PostAtFrontOfQueue(Java.Lang.IRunnable r) => Looper.Enqueue(this, r, null, null, null, 0);

        public void RemoveCallbacks(Java.Lang.IRunnable r) => Looper.Remove(this, (c, a, m, t) => c != null && c == r);
        public void RemoveCallbacks(Java.Lang.IRunnable r, Java.Lang.Object token) => Looper.Remove(this, (c, a, m, t) => c != null && c == r && (token == null || t == token));
        public void RemoveCallbacks(Action action) => Looper.Remove(this, (c, a, m, t) => a != null && a.Equals(action));
        public void RemoveCallbacksAndMessages(Java.Lang.Object token) =>
            Looper.Remove(this, (c, a, m, t) => token == null || t == token || m != null && m.Obj == token);
        public bool HasCallbacks(Java.Lang.IRunnable r) => Looper.Has(this, (c, a, m, t) => c != null && c == r);

        public Message ObtainMessage() => Message.Obtain(this);
        public Message ObtainMessage(int what) => Message.Obtain(this, what);
        public Message ObtainMessage(int what, Java.Lang.Object obj) => Message.Obtain(this, what, obj);
        public Message ObtainMessage(int what, int arg1, int arg2) => Message.Obtain(this, what, arg1, arg2);
        public Message ObtainMessage(int what, int arg1, int arg2, Java.Lang.Object obj) => Message.Obtain(this, what, arg1, arg2, obj);

        public bool SendMessage(Message msg) => SendMessageAtTime(msg, Now);
        public bool SendMessageDelayed(Message msg, long delayMillis) => SendMessageAtTime(msg, Now + Math.Max(0, delayMillis));
        public bool SendMessageAtTime(Message msg, long uptimeMillis)
        {
            // There is no in-use check here, so the same Message can be sent twice, while Android
            // throws IllegalStateException for a message already queued.
            msg.Target = this;
            msg.When = uptimeMillis;
            return Looper.Enqueue(this, null, null, msg, null, uptimeMillis);
        }
        public bool SendMessageAtFrontOfQueue(Message msg) => SendMessageAtTime(msg, 0);
        public bool SendEmptyMessage(int what) => SendMessage(ObtainMessage(what));
        public bool SendEmptyMessageDelayed(int what, long delayMillis) => SendMessageDelayed(ObtainMessage(what), delayMillis);
        public bool SendEmptyMessageAtTime(int what, long uptimeMillis) => SendMessageAtTime(ObtainMessage(what), uptimeMillis);

        public void RemoveMessages(int what) => Looper.Remove(this, (c, a, m, t) => m != null && m.What == what);
        public void RemoveMessages(int what, Java.Lang.Object obj) => Looper.Remove(this, (c, a, m, t) => m != null && m.What == what && (obj == null || m.Obj == obj));
        public bool HasMessages(int what) => Looper.Has(this, (c, a, m, t) => m != null && m.What == what);
        public bool HasMessages(int what, Java.Lang.Object obj) => Looper.Has(this, (c, a, m, t) => m != null && m.What == what && (obj == null || m.Obj == obj));

        public virtual void DispatchMessage(Message msg)
        {
            if (msg.Callback != null) { msg.Callback.Run(); return; }
            if (callback != null && callback.HandleMessage(msg)) return;
            if (handler != null) { handler(msg); return; }
            HandleMessage(msg);
        }

        public virtual void HandleMessage(Message msg) { }
    }

    public sealed partial class Message : Java.Lang.Object, IParcelable
    {
        private Bundle data;

        public int What { get; set; }
        public int Arg1 { get; set; }
        public int Arg2 { get; set; }
        public Java.Lang.Object Obj { get; set; }
        public Handler Target { get; set; }
        public Java.Lang.IRunnable Callback { get; private set; }
        public long When { get; internal set; }
        public Bundle Data { get => data ??= new Bundle(); set => data = value; }
        public Bundle PeekData() => data;

        public static Message Obtain() => new Message();
        public static Message Obtain(Handler h) => new Message { Target = h };
        public static Message Obtain(Handler h, Java.Lang.IRunnable callback) => new Message { Target = h, Callback = callback };
        public static Message Obtain(Handler h, int what) => new Message { Target = h, What = what };
        public static Message Obtain(Handler h, int what, Java.Lang.Object obj) => new Message { Target = h, What = what, Obj = obj };
        public static Message Obtain(Handler h, int what, int arg1, int arg2) => new Message { Target = h, What = what, Arg1 = arg1, Arg2 = arg2 };
        public static Message Obtain(Handler h, int what, int arg1, int arg2, Java.Lang.Object obj) => new Message { Target = h, What = what, Arg1 = arg1, Arg2 = arg2, Obj = obj };
        public static Message Obtain(Message orig) => new Message { Target = orig.Target, What = orig.What, Arg1 = orig.Arg1, Arg2 = orig.Arg2, Obj = orig.Obj, Callback = orig.Callback, data = orig.data == null ? null : new Bundle(orig.data) };

        public void SendToTarget() => Target.SendMessage(this);
        /// <summary>
        /// There is no pooling here: Obtain always allocates and Recycle does nothing.
        /// </summary>
        public void Recycle() { }
    }

    public partial class HandlerThread : Java.Lang.Thread
    {
        private readonly ManualResetEventSlim prepared = new ManualResetEventSlim();
        private Looper looper;
        private bool started;

        public HandlerThread(string name) : base(name) { }
        /// <summary>
        /// The priority is ignored here, while Android applies it to the thread when it runs.
        /// </summary>
        public HandlerThread(string name, int priority) : base(name) { }

        public override void Start()
        {
            started = true;
            base.Start();
        }

        /// <summary>This thread's looper; waits for it to be prepared. Null if the thread was never started.</summary>
        public Looper Looper
        {
            get
            {
                // Once started, this returns the looper even after the thread has ended, while
                // Android returns null when the thread is not alive.
                if (!started) return null;
                prepared.Wait();
                return looper;
            }
        }

        public int ThreadId { get; private set; }

        protected virtual void OnLooperPrepared() { }

        public override void Run()
        {
            // This is the managed thread id, 0 before Run, while Android reports the kernel thread
            // id, -1 before the thread runs.
            ThreadId = System.Environment.CurrentManagedThreadId;
            Looper.Prepare();
            looper = Looper.MyLooper();
            prepared.Set();
            OnLooperPrepared();
            Looper.Loop();
        }

        public bool Quit()
        {
            var l = Looper;
            l?.Quit();
            return l != null;
        }

        public bool QuitSafely()
        {
            var l = Looper;
            l?.QuitSafely();
            return l != null;
        }
    }

    #endregion

    #region Bundle

    public partial class BaseBundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();

        internal T Typed<T>(string key, T defaultValue)
        {
            lock (Map)
                return key != null && Map.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        internal void Set(string key, object value)
        {
            lock (Map) Map[key] = value;
        }

        public int Size() { lock (Map) return Map.Count; }
        public bool IsEmpty => Size() == 0;
        public void Clear() { lock (Map) Map.Clear(); }
        public bool ContainsKey(string key) { lock (Map) return key != null && Map.ContainsKey(key); }
        public void Remove(string key) { lock (Map) Map.Remove(key); }
        public ICollection<string> KeySet() { lock (Map) return Map.Keys.ToList(); }
        public Java.Lang.Object Get(string key) { lock (Map) return Map.TryGetValue(key, out var v) ? Java.Lang.Object.Wrap(v) : null; }

        public void PutString(string key, string value) => Set(key, value);
        public void PutInt(string key, int value) => Set(key, value);
        public void PutLong(string key, long value) => Set(key, value);
        public void PutDouble(string key, double value) => Set(key, value);
        public void PutBoolean(string key, bool value) => Set(key, value);
        public void PutIntArray(string key, int[] value) => Set(key, value);
        public void PutLongArray(string key, long[] value) => Set(key, value);
        public void PutStringArray(string key, string[] value) => Set(key, value);
        public void PutBooleanArray(string key, bool[] value) => Set(key, value);
        public void PutDoubleArray(string key, double[] value) => Set(key, value);

        public string GetString(string key) => Typed<string>(key, null);
        public string GetString(string key, string defaultValue) => Typed<string>(key, null) ?? defaultValue;
        public int GetInt(string key) => Typed(key, 0);
        public int GetInt(string key, int defaultValue) => Typed(key, defaultValue);
        public long GetLong(string key) => Typed(key, 0L);
        public long GetLong(string key, long defaultValue) => Typed(key, defaultValue);
        public double GetDouble(string key) => Typed(key, 0d);
        public double GetDouble(string key, double defaultValue) => Typed(key, defaultValue);
        public bool GetBoolean(string key) => Typed(key, false);
        public bool GetBoolean(string key, bool defaultValue) => Typed(key, defaultValue);
        public int[] GetIntArray(string key) => Typed<int[]>(key, null);
        public long[] GetLongArray(string key) => Typed<long[]>(key, null);
        public string[] GetStringArray(string key) => Typed<string[]>(key, null);
        public bool[] GetBooleanArray(string key) => Typed<bool[]>(key, null);
        public double[] GetDoubleArray(string key) => Typed<double[]>(key, null);
    }

    public sealed partial class Bundle : BaseBundle, IParcelable
    {
        public static readonly Bundle Empty = new Bundle();

        public Bundle() { }
        public Bundle(Bundle b)
        {
            if (b != null) PutAll(b);
        }

        public void PutAll(Bundle b)
        {
            if (b == null) return;
            KeyValuePair<string, object>[] items;
            lock (b.Map) items = b.Map.ToArray();
            lock (Map) foreach (var i in items) Map[i.Key] = i.Value;
        }

        public void PutFloat(string key, float value) => Set(key, value);
        public void PutByteArray(string key, byte[] value) => Set(key, value);
        public void PutFloatArray(string key, float[] value) => Set(key, value);
        /// <summary>
        /// Only the text is kept here, so styling spans are lost and GetCharSequence gives a plain
        /// string, while Android stores the CharSequence itself.
        /// </summary>
        public void PutCharSequence(string key, Java.Lang.ICharSequence value) => Set(key, value?.ToString());
        public void PutCharSequence(string key, string value) => Set(key, value);
        public void PutBundle(string key, Bundle value) => Set(key, value);
        public void PutParcelable(string key, IParcelable value) => Set(key, value);
        public void PutParcelableArray(string key, IParcelable[] value) => Set(key, value);
        /// <summary>
        /// Lists are copied when stored here, so later changes to the caller's list are not seen,
        /// while Android stores the list itself.
        /// </summary>
        public void PutParcelableArrayList(string key, IList<IParcelable> value) => Set(key, value?.ToList());
        public void PutStringArrayList(string key, IList<string> value) => Set(key, value?.ToList());
        public void PutIntegerArrayList(string key, IList<Java.Lang.Integer> value) => Set(key, value?.ToList());
        public void PutSerializable(string key, Java.IO.ISerializable value) => Set(key, value);

        public float GetFloat(string key) => Typed(key, 0f);
        public float GetFloat(string key, float defaultValue) => Typed(key, defaultValue);
        public byte[] GetByteArray(string key) => Typed<byte[]>(key, null);
        public float[] GetFloatArray(string key) => Typed<float[]>(key, null);
        public string GetCharSequence(string key) => Typed<string>(key, null);
        public Bundle GetBundle(string key) => Typed<Bundle>(key, null);
        public Java.Lang.Object GetParcelable(string key) => Typed<IParcelable>(key, null) as Java.Lang.Object;
        /// <summary>
        /// clazz is ignored here, while Android gives null when the stored value is not of that
        /// class.
        /// </summary>
        public Java.Lang.Object GetParcelable(string key, Java.Lang.Class clazz) => GetParcelable(key);
        public IParcelable[] GetParcelableArray(string key) => Typed<IParcelable[]>(key, null);
        public IList<IParcelable> GetParcelableArrayList(string key) => Typed<List<IParcelable>>(key, null);
        public IList<string> GetStringArrayList(string key) => Typed<List<string>>(key, null);
        public Java.IO.ISerializable GetSerializable(string key) => Typed<Java.IO.ISerializable>(key, null);

        public override string ToString()
        {
            lock (Map) return "Bundle[{" + string.Join(", ", Map.Select(e => $"{e.Key}={Java.Lang.Object.Wrap(e.Value)}")) + "}]";
        }
    }

    #endregion

    #region Environment, power, vibration

    public static partial class Environment
    {
        public const string MediaMounted = "mounted";
        public const string MediaUnmounted = "unmounted";
        public const string MediaRemoved = "removed";
        public const string MediaShared = "shared";
        public static readonly string DirectoryMusic = "Music";
        public static readonly string DirectoryPodcasts = "Podcasts";
        public static readonly string DirectoryAudiobooks = "Audiobooks";
        public static readonly string DirectoryDownloads = "Download";
        public static readonly string DirectoryDocuments = "Documents";
        public static readonly string DirectoryPictures = "Pictures";
        public static readonly string DirectoryMovies = "Movies";
        public static readonly string DirectoryDcim = "DCIM";
        public static readonly string DirectoryAlarms = "Alarms";
        public static readonly string DirectoryNotifications = "Notifications";
        public static readonly string DirectoryRingtones = "Ringtones";

        /// <summary>The shared storage ("/storage/emulated/0"): external/ under the data folder.</summary>
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(System.IO.Path.Combine(Android.App.Application.DataDirectory, "external"));
        public static Java.IO.File DataDirectory => new Java.IO.File(System.IO.Path.Combine(Android.App.Application.DataDirectory, "data"));
        public static Java.IO.File RootDirectory => new Java.IO.File("/system");
        public static Java.IO.File DownloadCacheDirectory => new Java.IO.File(System.IO.Path.Combine(Android.App.Application.DataDirectory, "cache"));
        /// <summary>
        /// Always "mounted" here, while Android reports the real state of primary storage.
        /// </summary>
        public static string ExternalStorageState => MediaMounted;
        public static bool IsExternalStorageEmulated => true;
        public static bool IsExternalStorageRemovable => false;
        /// <summary>All-files access (MANAGE_EXTERNAL_STORAGE), as the host granted it.</summary>
        public static bool IsExternalStorageManager => Android.Content.PM.PackageManager.IsGranted(Android.Manifest.Permission.ManageExternalStorage);

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(ExternalStorageDirectory, type ?? "");
        /// <summary>
        /// Always "mounted" here, even for a path on no storage volume, where Android gives
        /// "unknown".
        /// </summary>
        public static string GetExternalStorageState(Java.IO.File path) => MediaMounted;
        public static string GetStorageState(Java.IO.File path) => MediaMounted;
        public static bool InvokeIsExternalStorageEmulated(Java.IO.File path) => !OnSdCard(path);
        public static bool InvokeIsExternalStorageRemovable(Java.IO.File path) => OnSdCard(path);

        /// <summary>Whether a path lies on the SD card the host set (Application.RemovableStorageDirectory).</summary>
        private static bool OnSdCard(Java.IO.File path)
        {
            var card = Android.App.Application.RemovableStorageDirectory;
            if (card == null || path == null) return false;
            card = System.IO.Path.GetFullPath(card).TrimEnd('/');
            var p = path.AbsolutePath;
            return p == card || p.StartsWith(card + "/");
        }
        public static bool InvokeIsExternalStorageManager(Java.IO.File path) => IsExternalStorageManager;
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1, ScreenDim = 6, ScreenBright = 10, Full = 26, ProximityScreenOff = 32,
        AcquireCausesWakeup = 268435456, OnAfterRelease = 536870912
    }

    public partial class PowerManager : Java.Lang.Object
    {
        /// <summary>
        /// These power states are fixed here, while on Android they follow the device.
        /// </summary>
        public bool IsInteractive => true;
        public bool IsScreenOn => true;
        public bool IsPowerSaveMode => false;
        public bool IsDeviceIdleMode => false;
        public bool IsIgnoringBatteryOptimizations(string packageName) => true;

        /// <summary>The wake locks created, for the host to see who keeps the device awake.</summary>
        public static readonly List<WakeLock> WakeLocks = new List<WakeLock>();

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            // levelAndFlags is neither checked nor kept here, while Android throws
            // IllegalArgumentException for an invalid wake lock level.
            var wakeLock = new WakeLock(tag);
            lock (WakeLocks) WakeLocks.Add(wakeLock);
            return wakeLock;
        }

        public sealed partial class WakeLock : Java.Lang.Object
        {
            private readonly object gate = new object();
            private bool counted = true;
            private int count;
            private Timer timeout;

            internal WakeLock(string tag) { Tag = tag; }
            public string Tag { get; }
            public bool IsHeld { get { lock (gate) return count > 0; } }

            public void SetReferenceCounted(bool value) { lock (gate) counted = value; }

            public void Acquire()
            {
                lock (gate) count = counted ? count + 1 : 1;
            }

            public void Acquire(long timeoutMillis)
            {
                Acquire();
                lock (gate)
                {
                    timeout?.Dispose();
                    timeout = new Timer(_ => Release(), null, timeoutMillis, Timeout.Infinite);
                }
            }

            public void Release() => Release(0);

            public void Release(int flags)
            {
                lock (gate)
                {
                    if (count == 0)
                    {
                        if (counted) throw new Java.Lang.RuntimeException("WakeLock under-locked " + Tag);
                        return;
                    }
                    count = counted ? count - 1 : 0;
                }
            }
        }
    }

    public partial class VibrationEffect : Java.Lang.Object
    {
        public const int DefaultAmplitude = -1;
        private VibrationEffect(long[] timings) { Timings = timings; }
        public long[] Timings { get; }
        /// <summary>
        /// The amplitude is ignored and nothing is checked here, while Android throws
        /// IllegalArgumentException for a duration that is not positive or an amplitude out of
        /// range.
        /// </summary>
        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect(new[] { milliseconds });
        /// <summary>
        /// repeat is ignored here, so a repeating waveform counts once, while Android throws
        /// IllegalArgumentException when repeat is neither -1 nor an index into timings.
        /// </summary>
        public static VibrationEffect CreateWaveform(long[] timings, int repeat) => new VibrationEffect(timings);
    }

    public partial class Vibrator : Java.Lang.Object
    {
        /// <summary>Every vibration asked for, in milliseconds (host: shake-to-continue feedback).</summary>
        public static readonly List<long> Vibrations = new List<long>();

        public bool HasVibrator => true;
        public bool HasAmplitudeControl => true;
        public void Vibrate(long milliseconds) { lock (Vibrations) Vibrations.Add(milliseconds); }
        /// <summary>
        /// Records the sum of all timings, off periods included, and ignores repeat, while on
        /// Android the pattern alternates off and on and can repeat until cancelled.
        /// </summary>
        public void Vibrate(long[] pattern, int repeat) => Vibrate(pattern.Sum());
        public void Vibrate(VibrationEffect vibe) => Vibrate(vibe.Timings.Sum());
        /// <summary>
        /// Does nothing here, and recorded vibrations stay in Vibrations.
        /// </summary>
        public void Cancel() { }
    }

    #endregion
}

namespace Android.Util
{
    public partial class AndroidException : Java.Lang.Exception
    {
        public AndroidException() { }
        public AndroidException(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public partial interface ISerializable : Android.Runtime.IJavaObject { }
}
