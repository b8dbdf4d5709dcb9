// Stand-in for the Android framework (Mono.Android): Java.IO, Java.Nio.FileNio, Java.Util and
// Java.Security over System.IO, System.Collections and System.Security.Cryptography.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Java.IO
{
    public partial interface ICloseable : Android.Runtime.IJavaObject
    {
        void Close();
    }

    public partial class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
        public IOException(string message, System.Exception cause) : base(message, cause) { }
    }

    public partial class FileNotFoundException : IOException
    {
        public FileNotFoundException() { }
        public FileNotFoundException(string message) : base(message) { }
    }

    public partial class File : Java.Lang.Object, Java.Lang.IComparable
    {
        public File(string pathname) { Path = Normalize(pathname ?? throw new Java.Lang.NullPointerException()); }
        public File(string parent, string child) : this(parent == null ? child : System.IO.Path.Combine(parent, child ?? "")) { }
        public File(File parent, string child) : this(parent?.Path, child) { }

        private static string Normalize(string path) =>
            path.Length > 1 ? path.TrimEnd('/') is var p && p.Length > 0 ? p : "/" : path;

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.IsPathRooted(Path) ? Path : System.IO.Path.GetFullPath(Path);
        public File AbsoluteFile => new File(AbsolutePath);
        /// <summary>
        /// GetFullPath only tidies the path text and does not resolve symbolic links, while Java's
        /// getCanonicalPath does.
        /// </summary>
        public string CanonicalPath => System.IO.Path.GetFullPath(Path);
        public File CanonicalFile => new File(CanonicalPath);
        public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
        public string Parent => System.IO.Path.GetDirectoryName(Path) is var p && !string.IsNullOrEmpty(p) ? p : null;
        public File ParentFile => Parent == null ? null : new File(Parent);
        public bool IsFile => System.IO.File.Exists(Path);
        public bool IsDirectory => Directory.Exists(Path);
        public bool IsHidden => Name.StartsWith(".");
        public bool IsAbsolute => System.IO.Path.IsPathRooted(Path);
        /// <summary>
        /// Free space reports the same figure as UsableSpace here, where Java's free space also
        /// counts bytes not available to this user.
        /// </summary>
        public long FreeSpace => Drive()?.AvailableFreeSpace ?? 0;
        public long UsableSpace => Drive()?.AvailableFreeSpace ?? 0;
        public long TotalSpace => Drive()?.TotalSize ?? 0;

        private DriveInfo Drive()
        {
            try { return new DriveInfo(AbsolutePath); } catch { return null; }
        }

        public bool Exists() => IsFile || IsDirectory;
        /// <summary>
        /// Any existing path counts as readable here, and any existing directory as writable,
        /// without the permission checks Java makes.
        /// </summary>
        public bool CanRead() => Exists();
        public bool CanWrite()
        {
            if (!Exists()) return false;
            if (IsDirectory) return true;
            try { return !new FileInfo(Path).IsReadOnly; } catch { return false; }
        }

        public long Length() => IsFile ? new FileInfo(Path).Length : 0;
        public long LastModified() => Exists() ? new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(Path)).ToUnixTimeMilliseconds() : 0;
        public bool SetLastModified(long time)
        {
            if (!Exists()) return false;
            System.IO.File.SetLastWriteTimeUtc(Path, DateTimeOffset.FromUnixTimeMilliseconds(time).UtcDateTime);
            return true;
        }

        public bool Delete()
        {
            try
            {
                if (IsFile) { System.IO.File.Delete(Path); return true; }
                if (IsDirectory && !Directory.EnumerateFileSystemEntries(Path).Any()) { Directory.Delete(Path); return true; }
            }
            catch (System.Exception) { }
            return false;
        }

        public bool Mkdir()
        {
            if (Exists() || Parent != null && !Directory.Exists(Parent)) return false;
            try { Directory.CreateDirectory(Path); return true; } catch { return false; }
        }

        public bool Mkdirs()
        {
            if (Exists()) return false;
            try { Directory.CreateDirectory(Path); return true; } catch { return false; }
        }

        public bool CreateNewFile()
        {
            if (Exists()) return false;
            // Only a missing directory becomes a Java IOException; other failures escape as CLR
            // exceptions, where Java reports them as IOException.
            try { using (new FileStream(Path, FileMode.CreateNew)) { } return true; }
            catch (DirectoryNotFoundException e) { throw new IOException(e.Message, e); }
        }

        public bool RenameTo(File dest)
        {
            try
            {
                if (IsFile) System.IO.File.Move(Path, dest.Path, true);
                else if (IsDirectory) Directory.Move(Path, dest.Path);
                else return false;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>The entries of this directory (sorted by name), or null when it is none.</summary>
        public string[] List()
        {
            if (!IsDirectory) return null;
            // Java's File.list promises no order; this stub sorts by ordinal name, so a device may
            // list entries in another order.
            try { return Directory.GetFileSystemEntries(Path).Select(System.IO.Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray(); }
            catch (System.Exception) { return null; }
        }

        public File[] ListFiles() => List()?.Select(n => new File(this, n)).ToArray();
        /// <summary>
        /// A null filter throws here, while Java accepts every entry when the filter is null.
        /// </summary>
        public File[] ListFiles(IFileFilter filter) => ListFiles()?.Where(filter.Accept).ToArray();

        public int CompareTo(Java.Lang.Object o) => string.CompareOrdinal(Path, (o as File)?.Path);
        public override string ToString() => Path;
        public override bool Equals(object obj) => obj is File f && f.Path == Path;
        public override int GetHashCode() => Path.GetHashCode();
    }

    public partial interface IFileFilter : Android.Runtime.IJavaObject
    {
        bool Accept(File pathname);
    }

    public abstract partial class InputStream : Java.Lang.Object, ICloseable
    {
        public abstract int Read();
        public virtual int Read(byte[] b) => Read(b, 0, b.Length);
        public virtual int Read(byte[] b, int off, int len)
        {
            int i = 0;
            for (; i < len; i++)
            {
                var c = Read();
                if (c < 0) break;
                b[off + i] = (byte)c;
            }
            return i == 0 && len > 0 ? -1 : i;
        }
        public virtual int Available() => 0;
        public virtual void Close() { }
        protected override void Dispose(bool disposing) { if (disposing) Close(); }
    }

    public abstract partial class OutputStream : Java.Lang.Object, ICloseable
    {
        public abstract void Write(int b);
        public virtual void Write(byte[] b) => Write(b, 0, b.Length);
        public virtual void Write(byte[] b, int off, int len) { for (int i = 0; i < len; i++) Write(b[off + i]); }
        public virtual void Flush() { }
        public virtual void Close() { }
        protected override void Dispose(bool disposing) { if (disposing) Close(); }
    }

    public partial class FileInputStream : InputStream
    {
        private readonly FileStream stream;
        public FileInputStream(string name)
        {
            try { stream = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (System.Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { throw new FileNotFoundException($"{name}: {e.Message}"); }
        }
        public FileInputStream(File file) : this(file.Path) { }
        public override int Read() => stream.ReadByte();
        public override int Read(byte[] b, int off, int len) => len == 0 ? 0 : stream.Read(b, off, len) is var n && n > 0 ? n : -1;
        public override int Available() => (int)Math.Min(int.MaxValue, stream.Length - stream.Position);
        public override void Close() => stream.Dispose();
    }

    public partial class FileOutputStream : OutputStream
    {
        private readonly FileStream stream;
        public FileOutputStream(string name) : this(name, false) { }
        public FileOutputStream(string name, bool append)
        {
            try { stream = new FileStream(name, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete); }
            catch (System.Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { throw new FileNotFoundException($"{name}: {e.Message}"); }
        }
        public FileOutputStream(File file) : this(file.Path, false) { }
        public FileOutputStream(File file, bool append) : this(file.Path, append) { }
        public override void Write(int b) => stream.WriteByte((byte)b);
        public override void Write(byte[] b, int off, int len) => stream.Write(b, off, len);
        public override void Flush() => stream.Flush();
        public override void Close() => stream.Dispose();
    }
}

namespace Java.Lang
{
    public partial interface IComparable : Android.Runtime.IJavaObject
    {
        int CompareTo(Java.Lang.Object o);
    }
}

namespace Java.Nio.FileNio
{
    public partial interface IPath : Android.Runtime.IJavaObject
    {
        Java.IO.File ToFile();
    }

    public partial interface ICopyOption : Android.Runtime.IJavaObject { }

    internal sealed class UnixPath : Java.Lang.Object, IPath
    {
        public UnixPath(string path) { Value = path; }
        public string Value { get; }
        public Java.IO.File ToFile() => new Java.IO.File(Value);
        public override string ToString() => Value;
    }

    public sealed partial class StandardCopyOption : Java.Lang.Object, ICopyOption
    {
        private StandardCopyOption(string name) { Name = name; }
        public string Name { get; }
        public static StandardCopyOption ReplaceExisting { get; } = new StandardCopyOption("REPLACE_EXISTING");
        public static StandardCopyOption CopyAttributes { get; } = new StandardCopyOption("COPY_ATTRIBUTES");
        public static StandardCopyOption AtomicMove { get; } = new StandardCopyOption("ATOMIC_MOVE");
        public override string ToString() => Name;
    }

    public static partial class Paths
    {
        public static IPath Get(string first, params string[] more) =>
            new UnixPath(more == null || more.Length == 0 ? first : Path.Combine(new[] { first }.Concat(more).ToArray()));
    }

    public static partial class Files
    {
        private static string P(IPath path) => ((UnixPath)path).Value;

        public static IPath Copy(IPath source, IPath target, params ICopyOption[] options)
        {
            var replace = options?.Contains(StandardCopyOption.ReplaceExisting) == true;
            if (!replace && (File.Exists(P(target)) || Directory.Exists(P(target))))
                throw new Java.IO.IOException($"FileAlreadyExistsException: {P(target)}");
            // File.Copy takes only files, so a directory source fails here, while Java's
            // Files.copy creates an empty directory for it.
            try { File.Copy(P(source), P(target), replace); }
            catch (System.Exception e) when (!(e is Java.Lang.Throwable)) { throw new Java.IO.IOException(e.Message, e); }
            return target;
        }

        public static IPath Move(IPath source, IPath target, params ICopyOption[] options)
        {
            // File.Move moves only files, so a directory source fails with an IOException here,
            // while Java's Files.move can move directories; AtomicMove has no effect.
            try { File.Move(P(source), P(target), options?.Contains(StandardCopyOption.ReplaceExisting) == true); }
            catch (System.Exception e) when (!(e is Java.Lang.Throwable)) { throw new Java.IO.IOException(e.Message, e); }
            return target;
        }

        public static bool Exists(IPath path, params Java.Lang.Object[] options) => File.Exists(P(path)) || Directory.Exists(P(path));
        /// <summary>
        /// File.Delete does nothing for a missing file and does not remove directories, while
        /// Java's Files.delete throws NoSuchFileException and deletes empty directories.
        /// </summary>
        public static void Delete(IPath path) => File.Delete(P(path));
        public static bool DeleteIfExists(IPath path)
        {
            // A directory gives false here, where Java's deleteIfExists deletes an empty one.
            if (!File.Exists(P(path))) return false;
            File.Delete(P(path));
            return true;
        }
    }
}

namespace Java.Util
{
    public partial interface IMap : Android.Runtime.IJavaObject
    {
        int Size();
        Java.Lang.Object Get(Java.Lang.Object key);
        Java.Lang.Object Put(Java.Lang.Object key, Java.Lang.Object value);
        bool ContainsKey(Java.Lang.Object key);
        ICollection<Java.Lang.Object> KeySet();
    }

    public partial class HashMap : Java.Lang.Object, IMap
    {
        private readonly Dictionary<Java.Lang.Object, Java.Lang.Object> map = new Dictionary<Java.Lang.Object, Java.Lang.Object>();
        public int Size() => map.Count;
        public bool IsEmpty => map.Count == 0;
        /// <summary>
        /// Null keys are never found here, and Put with a null key throws from the dictionary,
        /// while Java's HashMap stores one null key.
        /// </summary>
        public Java.Lang.Object Get(Java.Lang.Object key) => key != null && map.TryGetValue(key, out var v) ? v : null;
        public Java.Lang.Object Put(Java.Lang.Object key, Java.Lang.Object value)
        {
            var old = Get(key);
            map[key] = value;
            return old;
        }
        public bool ContainsKey(Java.Lang.Object key) => key != null && map.ContainsKey(key);
        /// <summary>
        /// A snapshot copy: unlike Java's keySet view, later changes to the map don't show in it
        /// and removing from it leaves the map unchanged.
        /// </summary>
        public ICollection<Java.Lang.Object> KeySet() => map.Keys.ToList();
    }
}

namespace Java.Util.Concurrent
{
    public sealed partial class TimeUnit : Java.Lang.Object
    {
        private readonly long nanos;
        private TimeUnit(long nanos) { this.nanos = nanos; }
        public static TimeUnit Milliseconds { get; } = new TimeUnit(1_000_000);
        public static TimeUnit Seconds { get; } = new TimeUnit(1_000_000_000);
        public static TimeUnit Minutes { get; } = new TimeUnit(60_000_000_000);
        /// <summary>
        /// Java saturates at the long limits, but this product can wrap: 60 minutes gives 60 ×
        /// 60_000_000_000 / 1_000_000 = 3_600_000 ms, yet beyond about 153 million minutes it
        /// passes long.MaxValue.
        /// </summary>
        public long ToMillis(long duration) => duration * nanos / 1_000_000;
    }

    public partial interface IFuture : Android.Runtime.IJavaObject
    {
        bool IsCancelled { get; }
        bool IsDone { get; }
        bool Cancel(bool mayInterruptIfRunning);
        Java.Lang.Object Get();
        Java.Lang.Object Get(long timeout, TimeUnit unit);
    }

    public partial class ExecutionException : Java.Lang.Exception
    {
        public ExecutionException(string message, System.Exception cause) : base(message, cause) { }
    }
}

namespace Java.Util.Concurrent.Atomic
{
    public partial class AtomicBoolean : Java.Lang.Object
    {
        private int value;
        public AtomicBoolean() { }
        public AtomicBoolean(bool initialValue) { value = initialValue ? 1 : 0; }
        public bool Get() => System.Threading.Volatile.Read(ref value) != 0;
        public void Set(bool newValue) => System.Threading.Volatile.Write(ref value, newValue ? 1 : 0);
        public bool CompareAndSet(bool expect, bool update) =>
            System.Threading.Interlocked.CompareExchange(ref value, update ? 1 : 0, expect ? 1 : 0) == (expect ? 1 : 0);
    }
}

namespace Java.Security
{
    public partial interface IKey : Android.Runtime.IJavaObject
    {
        string Algorithm { get; }
    }

    public partial interface IPublicKey : IKey { }

    public partial class GeneralSecurityException : Java.Lang.Exception
    {
        public GeneralSecurityException(string message) : base(message) { }
        public GeneralSecurityException(string message, System.Exception cause) : base(message, cause) { }
    }

    public partial class NoSuchAlgorithmException : GeneralSecurityException
    {
        public NoSuchAlgorithmException(string message) : base(message) { }
    }

    public partial class InvalidKeyException : GeneralSecurityException
    {
        public InvalidKeyException(string message, System.Exception cause = null) : base(message, cause) { }
    }

    public partial class SignatureException : GeneralSecurityException
    {
        public SignatureException(string message) : base(message) { }
    }

    internal sealed class RsaPublicKey : Java.Lang.Object, IPublicKey
    {
        public RsaPublicKey(byte[] spki) { SubjectPublicKeyInfo = spki; }
        public byte[] SubjectPublicKeyInfo { get; }
        public string Algorithm => "RSA";
    }

    public partial class KeyFactory : Java.Lang.Object
    {
        private KeyFactory() { }

        public static KeyFactory GetInstance(string algorithm) =>
            string.Equals(algorithm, "RSA", StringComparison.OrdinalIgnoreCase) ? new KeyFactory() : throw new NoSuchAlgorithmException(algorithm);

        public IPublicKey GeneratePublic(Spec.IKeySpec keySpec)
        {
            var encoded = (keySpec as Spec.X509EncodedKeySpec)?.GetEncoded() ?? throw new Spec.InvalidKeySpecException("unsupported key spec");
            try
            {
                using var rsa = System.Security.Cryptography.RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(encoded, out _);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new Spec.InvalidKeySpecException(e.Message);
            }
            return new RsaPublicKey(encoded);
        }
    }

    /// <summary>Signature verification ("SHA1withRSA", "SHA256withRSA") with the platform's RSA.</summary>
    public partial class Signature : Java.Lang.Object
    {
        private readonly System.Security.Cryptography.HashAlgorithmName hash;
        private readonly MemoryStream data = new MemoryStream();
        private RsaPublicKey key;

        private Signature(System.Security.Cryptography.HashAlgorithmName hash) { this.hash = hash; }

        public static Signature GetInstance(string algorithm) => algorithm?.ToUpperInvariant() switch
        {
            "SHA1WITHRSA" => new Signature(System.Security.Cryptography.HashAlgorithmName.SHA1),
            "SHA256WITHRSA" => new Signature(System.Security.Cryptography.HashAlgorithmName.SHA256),
            _ => throw new NoSuchAlgorithmException(algorithm)
        };

        public void InitVerify(IPublicKey publicKey)
        {
            key = publicKey as RsaPublicKey ?? throw new InvalidKeyException("not an RSA public key");
            data.SetLength(0);
        }

        public void Update(byte[] input) => data.Write(input, 0, input.Length);

        public bool Verify(byte[] signature)
        {
            if (key == null) throw new SignatureException("object not initialized for verification");
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo, out _);
            var ok = rsa.VerifyData(data.ToArray(), signature, hash, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            data.SetLength(0);
            return ok;
        }
    }
}

namespace Java.Security.Spec
{
    public partial interface IKeySpec : Android.Runtime.IJavaObject { }

    public partial class InvalidKeySpecException : GeneralSecurityException
    {
        public InvalidKeySpecException(string message) : base(message) { }
    }

    public partial class X509EncodedKeySpec : Java.Lang.Object, IKeySpec
    {
        private readonly byte[] encoded;
        public X509EncodedKeySpec(byte[] encodedKey) { encoded = (byte[])encodedKey.Clone(); }
        public byte[] GetEncoded() => (byte[])encoded.Clone();
        public string Format => "X.509";
    }
}
