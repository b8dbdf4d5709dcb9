// Stand-in for the Android framework (Mono.Android): Java.Lang and the binding plumbing of
// Android.Runtime. Java objects are plain CLR objects; handles, casts and JNI are no-ops.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Java.Lang
{
    public partial class Object
    {
        public Class Class => Class.FromType(GetType());

        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static implicit operator Object(int value) => new Integer(value);
        public static implicit operator Object(long value) => new Long(value);
        public static implicit operator Object(float value) => new Boxed(value);
        public static implicit operator Object(double value) => new Boxed(value);
        public static implicit operator Object(bool value) => new Boolean(value);
        public static implicit operator Object(char value) => new Boxed(value);

        public static explicit operator string(Object value) => value?.ToString();

        /// <summary>Wraps any CLR value as a Java object (Java objects stay as they are).</summary>
        public static Object Wrap(object value) => value switch
        {
            null => null,
            Object o => o,
            string s => new String(s),
            int i => new Integer(i),
            long l => new Long(l),
            bool b => new Boolean(b),
            _ => new Boxed(value)
        };

        /// <summary>The CLR value a Java object stands for (boxed primitives and strings unwrapped).</summary>
        public static object Unwrap(object value) => value switch
        {
            String s => s.ToString(),
            Boxed b => b.Value,
            _ => value
        };
    }

    /// <summary>A CLR value carried as a Java object (Bundle.Get, format arguments...).</summary>
    public partial class Boxed : Object
    {
        public Boxed(object value) { Value = value; }
        public object Value { get; }
        /// <summary>
        /// Formats with the invariant culture, so a double 1.0 prints as 1 here, where Java's
        /// Double.toString gives 1.0.
        /// </summary>
        public override string ToString() => Value is IEnumerable e && !(Value is string)
            ? "[" + string.Join(", ", e.Cast<object>()) + "]" : System.Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Boxed b && Equals(Value, b.Value);
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    public partial class Integer : Boxed
    {
        public Integer(int value) : base(value) { }
        public int IntValue() => (int)Value;
    }

    public partial class Long : Boxed
    {
        public Long(long value) : base(value) { }
        public long LongValue() => (long)Value;
    }

    public partial class Boolean : Boxed
    {
        public Boolean(bool value) : base(value) { }
        public bool BooleanValue() => (bool)Value;
    }

    public partial interface ICharSequence : Android.Runtime.IJavaObject, IEnumerable<char>
    {
        int Length();
        char CharAt(int index);
    }

    public sealed partial class String : Object, ICharSequence
    {
        private readonly string value;
        public String() : this("") { }
        /// <summary>
        /// A null value becomes an empty string in this stub, while Java's String constructor
        /// throws NullPointerException for null.
        /// </summary>
        public String(string value) { this.value = value ?? ""; }
        public int Length() => value.Length;
        public char CharAt(int index) => value[index];
        public override string ToString() => value;
        public override bool Equals(object obj) => obj is String s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public IEnumerator<char> GetEnumerator() => value.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => value.GetEnumerator();
    }

    public sealed partial class Class : Object
    {
        private static readonly Dictionary<Type, Class> classes = new Dictionary<Type, Class>();

        private Class(Type type) { Type = type; }

        /// <summary>The CLR type this class stands for.</summary>
        public Type Type { get; }
        /// <summary>The class name: here the CLR full name, which ComponentName resolves back.</summary>
        public string Name => Type.FullName;
        public string SimpleName => Type.Name;
        public string CanonicalName => Type.FullName;

        public static Class FromType(Type type)
        {
            lock (classes)
            {
                if (!classes.TryGetValue(type, out var c))
                    classes[type] = c = new Class(type);
                return c;
            }
        }

        public static Class ForName(string name) =>
            FindType(name) is Type t ? FromType(t) : throw new ClassNotFoundException(name);

        /// <summary>Finds a loaded type by its full name (or by its simple name as a fallback).</summary>
        public static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var a in assemblies)
                if (a.GetType(name, false) is Type t) return t;
            var simple = name.Substring(name.LastIndexOf('.') + 1);
            foreach (var a in assemblies.Where(a => !a.IsDynamic))
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                // The first simple-name match wins in assembly order, so a wrong package can still
                // resolve to some loaded class of that name; Java's Class.forName has no such
                // fallback and throws.
                if (types.FirstOrDefault(t => t.Name == simple && t.IsClass && !t.IsAbstract) is Type found) return found;
            }
            return null;
        }

        public override string ToString() => "class " + Name;
    }

    public partial interface IRunnable : Android.Runtime.IJavaObject
    {
        void Run();
    }

    public partial class Runnable : Object, IRunnable
    {
        private readonly Action action;
        public Runnable() { }
        public Runnable(Action handler) { action = handler; }
        public virtual void Run() => action?.Invoke();
    }

    public partial class Thread : Object, IRunnable
    {
        private readonly System.Threading.Thread thread;
        private readonly Action action;

        public Thread() : this((Action)null, null) { }
        public Thread(string threadName) : this((Action)null, threadName) { }
        public Thread(Action runHandler) : this(runHandler, null) { }
        public Thread(IRunnable runnable) : this(runnable.Run, null) { }

        private Thread(Action runHandler, string threadName)
        {
            action = runHandler;
            // Every thread here is a background thread, so a running one does not keep the process
            // alive, unlike Java threads, which are non-daemon by default.
            thread = new System.Threading.Thread(() => Run()) { IsBackground = true, Name = threadName };
        }

        public string Name { get => thread.Name; set => thread.Name = value; }
        public bool IsAlive => thread.IsAlive;
        public long Id => thread.ManagedThreadId;
        public virtual void Start() => thread.Start();
        public virtual void Run() => action?.Invoke();
        public void Join() => thread.Join();
        /// <summary>
        /// Join(0) returns at once in .NET, whereas Java's join(0) waits until the thread ends.
        /// </summary>
        public void Join(long millis) => thread.Join((int)millis);
        /// <summary>
        /// A blocked Sleep or Join then throws the CLR ThreadInterruptedException, not
        /// Java.Lang.InterruptedException as Java would.
        /// </summary>
        public virtual void Interrupt() => thread.Interrupt();
        public static void Sleep(long millis) => System.Threading.Thread.Sleep((int)millis);
    }

    public partial class Runtime : Object
    {
        private static readonly Runtime runtime = new Runtime();
        public static Runtime GetRuntime() => runtime;
        public long MaxMemory() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        public long TotalMemory() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public long FreeMemory() => Math.Max(0, TotalMemory() - GC.GetTotalMemory(false));
        public int AvailableProcessors() => Environment.ProcessorCount;
        public void Gc() => GC.Collect();
    }

    public partial class JavaSystem : Object
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public static long NanoTime() => System.Diagnostics.Stopwatch.GetTimestamp() * (1_000_000_000L / System.Diagnostics.Stopwatch.Frequency);
        public static void Gc() => GC.Collect();
    }

    // Java exceptions are CLR exceptions, as in the binding.
    public partial class Throwable : System.Exception, Android.Runtime.IJavaObject
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception cause) : base(message, cause) { }
        public Throwable(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
        public IntPtr Handle => IntPtr.Zero;
        public Throwable Cause => InnerException as Throwable;
        public string LocalizedMessage => Message;
        public void PrintStackTrace() => Console.Error.WriteLine(this);
        public void Dispose() { }
        public static Throwable FromException(System.Exception e) => e as Throwable ?? new Throwable(e.Message, e);
    }

    public partial class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception cause) : base(message, cause) { }
    }

    public partial class Error : Throwable
    {
        public Error() { }
        public Error(string message) : base(message) { }
    }

    public partial class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
        public RuntimeException(string message, System.Exception cause) : base(message, cause) { }
    }

    public partial class IllegalStateException : RuntimeException
    {
        public IllegalStateException() { }
        public IllegalStateException(string message) : base(message) { }
    }

    public partial class ClassCastException : RuntimeException
    {
        public ClassCastException(string message) : base(message) { }
    }

    public partial class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException() { }
        public IllegalArgumentException(string message) : base(message) { }
    }

    public partial class SecurityException : RuntimeException
    {
        public SecurityException() { }
        public SecurityException(string message) : base(message) { }
    }

    public partial class UnsupportedOperationException : RuntimeException
    {
        public UnsupportedOperationException() { }
        public UnsupportedOperationException(string message) : base(message) { }
    }

    public partial class NullPointerException : RuntimeException
    {
        public NullPointerException() { }
        public NullPointerException(string message) : base(message) { }
    }

    public partial class IndexOutOfBoundsException : RuntimeException
    {
        public IndexOutOfBoundsException() { }
        public IndexOutOfBoundsException(string message) : base(message) { }
    }

    public partial class InterruptedException : Exception
    {
        public InterruptedException() { }
        public InterruptedException(string message) : base(message) { }
    }

    public partial class ClassNotFoundException : Exception
    {
        public ClassNotFoundException(string message) : base(message) { }
    }
}

namespace Android.Runtime
{
    public static partial class Extensions
    {
        /// <summary>
        /// Only a CLR type test here: an object whose CLR type does not implement TResult throws,
        /// where Mono.Android checks the Java-side type and can return a new wrapper.
        /// </summary>
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject =>
            instance == null ? null : instance as TResult ?? throw new InvalidCastException($"{instance.GetType().FullName} is no {typeof(TResult).FullName}");
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed partial class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public RegisterAttribute(string name, string signature, string connector) { Name = name; }
        public string Name { get; }
        public bool DoNotGenerateAcw { get; set; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
        public bool Conditional { get; set; }
    }

    public partial class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(System.Exception e) { Exception = e; }
        public System.Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static partial class AndroidEnvironment
    {
        /// <summary>Raised by the host for an exception that escapes a main-thread message.</summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        /// <summary>Reports an exception to the handlers; true when one of them marked it handled.</summary>
        public static bool RaiseUnhandled(System.Exception e)
        {
            var args = new RaiseThrowableEventArgs(e);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }
    }

    public static partial class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }

    public partial class JavaList<T> : Java.Lang.Object, IList<T>, IList
    {
        private readonly List<T> items;
        public JavaList() { items = new List<T>(); }
        public JavaList(IEnumerable<T> items) { this.items = new List<T>(items); }

        public T this[int index] { get => items[index]; set => items[index] = value; }
        object IList.this[int index] { get => items[index]; set => items[index] = (T)value; }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        bool IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => items;
        public void Add(T item) => items.Add(item);
        int IList.Add(object value) { items.Add((T)value); return items.Count - 1; }
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        bool IList.Contains(object value) => value is T t && items.Contains(t);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public int IndexOf(T item) => items.IndexOf(item);
        int IList.IndexOf(object value) => value is T t ? items.IndexOf(t) : -1;
        public void Insert(int index, T item) => items.Insert(index, item);
        void IList.Insert(int index, object value) => items.Insert(index, (T)value);
        public bool Remove(T item) => items.Remove(item);
        void IList.Remove(object value) { if (value is T t) items.Remove(t); }
        public void RemoveAt(int index) => items.RemoveAt(index);
        public int Size() => items.Count;
    }
}
