// Stand-in for the web image and book search that ImageSearchActivity and MetadataWebSearchActivity
// ask: a small local HTTP server answering from the files of one folder.
//   GET /images?q=WORDS  the images whose file names hold every word: [{"title", "url"}]
//   GET /books?q=WORDS   the books of books.json whose title or author hold every word:
//                        [{"title", "author", "date", "description", "image"}] (image: a file name or url)
//   GET /files/NAME      a file of the folder
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Babel.SearchServer
{
    public sealed class SearchServer : IDisposable
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public SearchServer(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            Url = $"http://localhost:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public void Dispose() => listener.Close();

        public static void Main(string[] args)
        {
            string folder = ".", port = "8737";
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--folder") folder = args[i + 1];
                if (args[i] == "--port") port = args[i + 1];
            }
            var server = new SearchServer(folder, int.Parse(port));
            Console.WriteLine($"Search service at {server.Url} answering from {server.folder}");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e) { Console.Error.WriteLine(e); context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var words = Words(context.Request.QueryString["q"]);
            JsonArray result;
            if (path == "/images")
            {
                result = new JsonArray(Directory.GetFiles(folder)
                    .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()) && Holds(Path.GetFileNameWithoutExtension(f), words))
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => (JsonNode)new JsonObject { ["title"] = Path.GetFileName(f), ["url"] = FileUrl(Path.GetFileName(f)) })
                    .ToArray());
            }
            else if (path == "/books")
            {
                var file = Path.Combine(folder, "books.json");
                var books = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsArray() : new JsonArray();
                result = new JsonArray(books
                    .Where(b => Holds($"{b["title"]} {b["author"]}", words))
                    .Select(b =>
                    {
                        var book = b.DeepClone().AsObject();
                        var image = (string)book["image"];
                        if (image != null && !image.Contains("://")) book["image"] = FileUrl(image);
                        return (JsonNode)book;
                    })
                    .ToArray());
            }
            else if (path.StartsWith("/files/"))
            {
                var file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(7))));
                if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
                Write(context, File.ReadAllBytes(file), "application/octet-stream");
                return;
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            Write(context, Encoding.UTF8.GetBytes(result.ToJsonString()), "application/json");
        }

        private string FileUrl(string name) => Url + "files/" + Uri.EscapeDataString(name);

        private static void Write(HttpListenerContext context, byte[] body, string type)
        {
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static string[] Words(string text) =>
            new string((text ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        private static bool Holds(string text, string[] words)
        {
            var have = Words(text);
            return words.All(have.Contains);
        }
    }
}
