// Stand-in for FrostWire jlibtorrent (FrostWire.Libtorrent binding): no network and no peers. It
// reads .torrent files (bencode), and a download checks the files already in its save folder
// against the SHA-1 piece hashes: complete files finish, anything else stays Downloading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FrostWire.Libtorrent.Alerts;

namespace FrostWire.Libtorrent
{
    public sealed partial class Sha1Hash : Java.Lang.Object
    {
        private readonly byte[] bytes;
        public Sha1Hash(string hex) { bytes = Convert.FromHexString(hex); }
        public Sha1Hash(byte[] bytes) { this.bytes = (byte[])bytes.Clone(); }
        public string ToHex() => Convert.ToHexString(bytes).ToLowerInvariant();
        public override bool Equals(object o) => o is Sha1Hash h && h.bytes.AsSpan().SequenceEqual(bytes);
        public override int GetHashCode() => BitConverter.ToInt32(bytes, 0);
        public override string ToString() => ToHex();
    }

    public sealed partial class Priority : Java.Lang.Object
    {
        private static readonly Priority[] All = Enumerable.Range(0, 8).Select(i => new Priority(i)).ToArray();
        private readonly int value;
        private Priority(int value) { this.value = value; }
        public static Priority Ignore => All[0];
        public static Priority Low => All[1];
        public static Priority Normal => All[4];
        public static Priority TopPriority => All[7];
        public int Swig() => value;
        public static Priority FromSwig(int swigValue) => All[Math.Clamp(swigValue, 0, 7)];
        public static Priority[] Array(Priority value, int len) => Enumerable.Repeat(value, len).ToArray();
        public override string ToString() => value.ToString();
    }

    public partial class TcpEndpoint : Java.Lang.Object
    {
        /// <summary>
        /// Address and port are ignored in this stub and nothing is stored, unlike jlibtorrent,
        /// whose endpoint keeps both.
        /// </summary>
        public TcpEndpoint(string ip, int port) { }
    }

    public partial class FileStorage : Java.Lang.Object
    {
        internal readonly List<(string Path, long Size)> Entries = new();
        public int NumFiles() => Entries.Count;
        public string FilePath(int index) => Entries[index].Path;
        public string FileName(int index) => System.IO.Path.GetFileName(Entries[index].Path);
        public long FileSize(int index) => Entries[index].Size;
        public long TotalSize() => Entries.Sum(e => e.Size);
    }

    public partial class TorrentInfo : Java.Lang.Object
    {
        private readonly FileStorage files = new();
        private readonly string name;
        private readonly int pieceLength;
        private readonly byte[] pieces;
        private readonly Sha1Hash infoHash;

        public TorrentInfo(Java.IO.File torrent) : this(File.ReadAllBytes(torrent.AbsolutePath)) { }

        public TorrentInfo(byte[] data)
        {
            var (root, infoStart, infoEnd) = Bencode.Decode(data);
            var info = (Dictionary<string, object>)((Dictionary<string, object>)root)["info"];
            infoHash = new Sha1Hash(SHA1.HashData(data.AsSpan(infoStart, infoEnd - infoStart)));
            name = Bencode.Text(info.GetValueOrDefault("name.utf-8") ?? info["name"]);
            pieceLength = (int)(long)info["piece length"];
            pieces = (byte[])info["pieces"];
            if (info.TryGetValue("files", out var list))
            {
                foreach (Dictionary<string, object> file in (List<object>)list)
                {
                    var parts = (List<object>)(file.GetValueOrDefault("path.utf-8") ?? file["path"]);
                    files.Entries.Add((string.Join("/", parts.Select(Bencode.Text).Prepend(name)), (long)file["length"]));
                }
            }
            else
            {
                files.Entries.Add((name, (long)info["length"]));
            }
        }

        public static TorrentInfo Bdecode(byte[] data) => new(data);
        public string Name() => name;
        public Sha1Hash InfoHash() => infoHash;
        public FileStorage Files() => files;
        public int NumFiles() => files.NumFiles();
        public long TotalSize() => files.TotalSize();
        public int PieceLength() => pieceLength;
        public int NumPieces() => pieces.Length / 20;
        internal ReadOnlySpan<byte> PieceHash(int index) => pieces.AsSpan(index * 20, 20);
    }

    public partial class TorrentStatus : Java.Lang.Object
    {
        public sealed partial class State : Java.Lang.Object
        {
            private readonly int value;
            private readonly string name;
            private State(int value, string name) { this.value = value; this.name = name; }
            public static State CheckingFiles { get; } = new(1, "CHECKING_FILES");
            public static State DownloadingMetadata { get; } = new(2, "DOWNLOADING_METADATA");
            public static State Downloading { get; } = new(3, "DOWNLOADING");
            public static State Finished { get; } = new(4, "FINISHED");
            public static State Seeding { get; } = new(5, "SEEDING");
            public static State CheckingResumeData { get; } = new(7, "CHECKING_RESUME_DATA");
            public static State Unknown { get; } = new(-1, "UNKNOWN");
            public int Swig() => value;
            public static State FromSwig(int swigValue) =>
                new[] { CheckingFiles, DownloadingMetadata, Downloading, Finished, Seeding, CheckingResumeData }
                    .FirstOrDefault(s => s.value == swigValue) ?? Unknown;
            public override string ToString() => name;
        }

        private readonly State state;
        private readonly long done, wanted, wantedDone;
        private readonly TorrentHandle handle;

        internal TorrentStatus(TorrentHandle handle, State state, long done, long wanted, long wantedDone)
        {
            this.handle = handle;
            this.state = state;
            this.done = done;
            this.wanted = wanted;
            this.wantedDone = wantedDone;
        }

        public State InvokeState() => state;
        public float Progress() => wanted == 0 ? 1f : (float)wantedDone / wanted;
        public long TotalDone() => done;
        public long TotalWanted() => wanted;
        public long TotalWantedDone() => wantedDone;
        /// <summary>
        /// Download rate, upload rate, peers and seeds are fixed at zero in this stub, which has no
        /// network; jlibtorrent reports the session's live values.
        /// </summary>
        public int DownloadRate() => 0;
        public int UploadRate() => 0;
        public int NumPeers() => 0;
        public int NumSeeds() => 0;
        public bool IsFinished => state == State.Finished || state == State.Seeding;
        public bool IsSeeding => state == State.Seeding;
        /// <summary>
        /// Always true in this stub, unlike jlibtorrent, which reports false while a torrent added
        /// from a magnet link is still fetching its metadata.
        /// </summary>
        public bool HasMetadata => true;
        public string Name() => handle.Name();
        public string SavePath() => handle.SavePath();
        public Sha1Hash InfoHash() => handle.InfoHash();
    }

    public partial class TorrentHandle : Java.Lang.Object
    {
        private readonly SessionManager session;
        private readonly TorrentInfo info;
        private readonly string savePath;
        private Priority[] priorities;
        private bool[] verified;
        private TorrentStatus.State state = TorrentStatus.State.CheckingFiles;

        internal TorrentHandle(SessionManager session, TorrentInfo info, string savePath, Priority[] priorities)
        {
            this.session = session;
            this.info = info;
            this.savePath = savePath;
            this.priorities = Normalize(priorities);
            verified = new bool[info.NumPieces()];
        }

        public bool IsValid => session.Find(info.InfoHash()) == this;
        public Sha1Hash InfoHash() => info.InfoHash();
        public string Name() => info.Name();
        public string SavePath() => savePath;
        public TorrentInfo TorrentFile() => info;
        public Priority[] FilePriorities() => (Priority[])priorities.Clone();
        /// <summary>
        /// Pause and Resume do nothing in this stub and leave the state as it is, unlike
        /// jlibtorrent, where they stop and restart the torrent's transfers.
        /// </summary>
        public void Pause() { }
        public void Resume() { }
        public void ForceRecheck() => session.Enqueue(Check);

        public void PrioritizeFiles(Priority[] filePriorities)
        {
            priorities = Normalize(filePriorities);
            session.Enqueue(Update);
        }

        public long[] FileProgress()
        {
            var files = info.Files();
            var progress = new long[files.NumFiles()];
            ForEachPieceSpan((piece, file, length) => { if (verified[piece]) progress[file] += length; });
            return progress;
        }

        public TorrentStatus Status()
        {
            long done = 0, wanted = 0, wantedDone = 0;
            var files = info.Files();
            for (var i = 0; i < files.NumFiles(); i++)
                if (priorities[i].Swig() > 0) wanted += files.FileSize(i);
            ForEachPieceSpan((piece, file, length) =>
            {
                if (!verified[piece]) return;
                done += length;
                if (priorities[file].Swig() > 0) wantedDone += length;
            });
            return new TorrentStatus(this, state, done, wanted, wantedDone);
        }

        private Priority[] Normalize(Priority[] value)
        {
            var n = info.NumFiles();
            return Enumerable.Range(0, n).Select(i => value != null && i < value.Length && value[i] != null ? value[i] : Priority.Normal).ToArray();
        }

        // Calls back (piece, file, bytes) for each part of a piece that lies in a file.
        private void ForEachPieceSpan(Action<int, int, long> action)
        {
            var files = info.Files();
            long offset = 0;
            for (var file = 0; file < files.NumFiles(); file++)
            {
                long start = offset, end = offset + files.FileSize(file);
                for (var piece = (int)(start / info.PieceLength()); (long)piece * info.PieceLength() < end; piece++)
                {
                    long pieceStart = (long)piece * info.PieceLength();
                    var length = Math.Min(end, pieceStart + info.PieceLength()) - Math.Max(start, pieceStart);
                    if (length > 0) action(piece, file, length);
                }
                offset = end;
            }
        }

        internal void Check()
        {
            SetState(TorrentStatus.State.CheckingFiles);
            var files = info.Files();
            var streams = new FileStream[files.NumFiles()];
            var starts = new long[files.NumFiles()];
            var result = new bool[info.NumPieces()];
            try
            {
                for (long file = 0, offset = 0; file < streams.Length; offset += files.FileSize((int)file++))
                {
                    starts[file] = offset;
                    var path = System.IO.Path.Combine(savePath, files.FilePath((int)file));
                    if (File.Exists(path) && new FileInfo(path).Length == files.FileSize((int)file))
                        streams[file] = File.OpenRead(path);
                }
                var buffer = new byte[info.PieceLength()];
                for (var piece = 0; piece < result.Length; piece++)
                {
                    var start = (long)piece * info.PieceLength();
                    var data = buffer.AsSpan(0, (int)Math.Min(info.PieceLength(), files.TotalSize() - start));
                    result[piece] = Read(start, data) && SHA1.HashData(data).AsSpan().SequenceEqual(info.PieceHash(piece));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                foreach (var stream in streams) stream?.Dispose();
            }
            verified = result;
            Update();

            bool Read(long at, Span<byte> data)
            {
                for (var file = 0; file < streams.Length && data.Length > 0; file++)
                {
                    var inFile = at - starts[file];
                    if (inFile < 0 || inFile >= files.FileSize(file)) continue;
                    if (streams[file] == null) return false;
                    var length = (int)Math.Min(data.Length, files.FileSize(file) - inFile);
                    streams[file].Position = inFile;
                    streams[file].ReadExactly(data[..length]);
                    data = data[length..];
                    at += length;
                }
                return data.Length == 0;
            }
        }

        private void Update()
        {
            var status = Status();
            var all = verified.All(v => v);
            SetState(all ? TorrentStatus.State.Seeding
                : status.TotalWantedDone() == status.TotalWanted() ? TorrentStatus.State.Finished
                : TorrentStatus.State.Downloading);
        }

        private void SetState(TorrentStatus.State value)
        {
            var previous = state;
            if (value == previous) return;
            state = value;
            session.Post(new StateChangedAlert(this, value, previous));
            if (value == TorrentStatus.State.Finished || value == TorrentStatus.State.Seeding)
            {
                if (previous != TorrentStatus.State.Finished && previous != TorrentStatus.State.Seeding)
                    session.Post(new TorrentFinishedAlert(this));
            }
        }
    }

    public partial interface IAlertListener : Android.Runtime.IJavaObject
    {
        int[] Types();
        void Alert(IAlert alert);
    }

    public partial class SessionManager : Java.Lang.Object
    {
        private readonly Dictionary<Sha1Hash, TorrentHandle> torrents = new();
        private readonly List<IAlertListener> listeners = new();
        private System.Threading.Tasks.Task worker = System.Threading.Tasks.Task.CompletedTask;

        public bool IsRunning { get; private set; }

        public void Start() => IsRunning = true;

        public void Stop()
        {
            IsRunning = false;
            lock (torrents) torrents.Clear();
        }

        public void AddListener(IAlertListener listener) { lock (listeners) listeners.Add(listener); }
        public void RemoveListener(IAlertListener listener) { lock (listeners) listeners.Remove(listener); }

        // No network: a magnet link never yields its metadata.
        public byte[] FetchMagnet(string uri, int timeout, Java.IO.File tempDir) => null;

        public TorrentHandle Find(Sha1Hash infoHash)
        {
            lock (torrents) return torrents.GetValueOrDefault(infoHash);
        }

        public void Download(TorrentInfo ti, Java.IO.File saveDir) => Download(ti, saveDir, null, null, null);

        /// <summary>
        /// The resume file and the peer list are ignored in this stub; jlibtorrent loads resume
        /// data from the file and connects to the given peers.
        /// </summary>
        public void Download(TorrentInfo ti, Java.IO.File saveDir, Java.IO.File resumeFile, Priority[] priorities, IList<TcpEndpoint> peers)
        {
            if (!IsRunning) return;
            TorrentHandle handle;
            lock (torrents)
            {
                if (torrents.TryGetValue(ti.InfoHash(), out handle))
                {
                    if (priorities != null) handle.PrioritizeFiles(priorities);
                    return;
                }
                handle = new TorrentHandle(this, ti, saveDir.AbsolutePath, priorities);
                torrents[ti.InfoHash()] = handle;
            }
            Post(new AddTorrentAlert(handle));
            Enqueue(handle.Check);
        }

        public void Remove(TorrentHandle th)
        {
            lock (torrents) torrents.Remove(th.InfoHash());
        }

        // Checks and alerts run in order on one background worker, as libtorrent's alert thread.
        internal void Enqueue(Action action)
        {
            lock (listeners) worker = worker.ContinueWith(_ => action(), TaskScheduler.Default);
        }

        internal void Post(IAlert alert)
        {
            IAlertListener[] targets;
            lock (listeners) targets = listeners.ToArray();
            foreach (var listener in targets)
            {
                var types = listener.Types();
                if (types == null || types.Contains(alert.Type().Swig()))
                    Enqueue(() => listener.Alert(alert));
            }
        }
    }

    internal static class Bencode
    {
        public static string Text(object value) => Encoding.UTF8.GetString((byte[])value);

        // Returns the decoded value and where the top-level "info" dictionary starts and ends.
        public static (object Value, int InfoStart, int InfoEnd) Decode(byte[] data)
        {
            int position = 0, infoStart = 0, infoEnd = 0;
            var value = Read(data, ref position, 0, ref infoStart, ref infoEnd);
            return (value, infoStart, infoEnd);
        }

        private static object Read(byte[] d, ref int p, int depth, ref int infoStart, ref int infoEnd)
        {
            switch ((char)d[p])
            {
                case 'i':
                    var end = Array.IndexOf(d, (byte)'e', p);
                    var number = long.Parse(Encoding.ASCII.GetString(d, p + 1, end - p - 1));
                    p = end + 1;
                    return number;
                case 'l':
                    var list = new List<object>();
                    p++;
                    while (d[p] != 'e') list.Add(Read(d, ref p, depth + 1, ref infoStart, ref infoEnd));
                    p++;
                    return list;
                case 'd':
                    var dict = new Dictionary<string, object>();
                    p++;
                    while (d[p] != 'e')
                    {
                        var key = Text(Read(d, ref p, depth + 1, ref infoStart, ref infoEnd));
                        var start = p;
                        dict[key] = Read(d, ref p, depth + 1, ref infoStart, ref infoEnd);
                        if (depth == 0 && key == "info") (infoStart, infoEnd) = (start, p);
                    }
                    p++;
                    return dict;
                default:
                    var colon = Array.IndexOf(d, (byte)':', p);
                    var length = int.Parse(Encoding.ASCII.GetString(d, p, colon - p));
                    var bytes = d.AsSpan(colon + 1, length).ToArray();
                    p = colon + 1 + length;
                    return bytes;
            }
        }
    }
}

namespace FrostWire.Libtorrent.Alerts
{
    public sealed partial class AlertType : Java.Lang.Object
    {
        private readonly int value;
        private AlertType(int value) { this.value = value; }
        public static AlertType AddTorrent { get; } = new(67);
        public static AlertType StateChanged { get; } = new(10);
        public static AlertType TorrentFinished { get; } = new(26);
        public int Swig() => value;
    }

    public partial interface IAlert : Android.Runtime.IJavaObject
    {
        AlertType Type();
        string Message();
    }

    public abstract partial class TorrentAlert : Java.Lang.Object, IAlert
    {
        private readonly TorrentHandle handle;
        internal TorrentAlert(TorrentHandle handle) { this.handle = handle; }
        public abstract AlertType Type();
        /// <summary>
        /// The message is only the torrent name and the numeric alert type, unlike jlibtorrent,
        /// which returns libtorrent's descriptive text for the alert.
        /// </summary>
        public virtual string Message() => $"{handle.Name()} {Type().Swig()}";
        public TorrentHandle Handle() => handle;
        public string TorrentName() => handle.Name();
    }

    public sealed partial class AddTorrentAlert : TorrentAlert
    {
        internal AddTorrentAlert(TorrentHandle handle) : base(handle) { }
        public override AlertType Type() => AlertType.AddTorrent;
    }

    public sealed partial class TorrentFinishedAlert : TorrentAlert
    {
        internal TorrentFinishedAlert(TorrentHandle handle) : base(handle) { }
        public override AlertType Type() => AlertType.TorrentFinished;
    }

    public sealed partial class StateChangedAlert : TorrentAlert
    {
        private readonly TorrentStatus.State state, previous;
        internal StateChangedAlert(TorrentHandle handle, TorrentStatus.State state, TorrentStatus.State previous) : base(handle)
        {
            this.state = state;
            this.previous = previous;
        }
        public override AlertType Type() => AlertType.StateChanged;
        public TorrentStatus.State State() => state;
        public TorrentStatus.State PrevState() => previous;
    }
}
