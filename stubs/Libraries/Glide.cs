// Stand-in for Glide (Bumptech.Glide binding): loads the file, content or http image given into
// the ImageView at once (decoded with Android.Graphics.BitmapFactory) and reports to the request
// listener; Submit().Get() returns the bitmap, or with Download() a cached copy of the file.
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;

namespace Bumptech.Glide
{
    public partial class Glide : Java.Lang.Object
    {
        public static RequestManager With(Context context) => new RequestManager(context);
        public static RequestManager With(Android.Views.View view) => new RequestManager(view.Context);
        public static RequestManager With(AndroidX.Fragment.App.Fragment fragment) => new RequestManager(fragment.Context);
    }

    public partial class RequestManager : Java.Lang.Object
    {
        // Views that hold an image loaded by Glide; Clear(view) empties them as Glide does.
        internal static readonly ConditionalWeakTable<ImageView, object> Loaded = new();
        internal readonly Context Context;

        internal RequestManager(Context context) { Context = context; }

        public RequestBuilder AsBitmap() => new RequestBuilder(this, RequestBuilder.Kind.Bitmap);
        public RequestBuilder Download(Java.Lang.Object model) => new RequestBuilder(this, RequestBuilder.Kind.File).Load(model);
        public RequestBuilder Load(string path) => new RequestBuilder(this, RequestBuilder.Kind.Drawable).Load(path);
        public RequestBuilder Load(Android.Net.Uri uri) => new RequestBuilder(this, RequestBuilder.Kind.Drawable).Load(uri);
        public RequestBuilder Load(Java.IO.File file) => new RequestBuilder(this, RequestBuilder.Kind.Drawable).Load(file);

        public void Clear(Android.Views.View view)
        {
            if (view is ImageView image && Loaded.Remove(image))
                image.SetImageDrawable(null);
        }

        /// <summary>
        /// Does nothing in this stub; Glide cancels the target's request and frees its resource.
        /// </summary>
        public void Clear(ITarget target) { }
    }

    public partial class RequestBuilder : Java.Lang.Object
    {
        internal enum Kind { Drawable, Bitmap, File }

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly RequestManager manager;
        private readonly Kind kind;
        private object model;
        private IRequestListener listener;
        private RequestOptions options = new();

        internal RequestBuilder(RequestManager manager, Kind kind) { this.manager = manager; this.kind = kind; }

        public RequestBuilder Load(string path) { model = path; return this; }
        public RequestBuilder Load(Android.Net.Uri uri) { model = uri; return this; }
        public RequestBuilder Load(Java.IO.File file) { model = file; return this; }
        internal RequestBuilder Load(Java.Lang.Object o) { model = o; return this; }
        public RequestBuilder Apply(BaseRequestOptions requestOptions) { options = requestOptions as RequestOptions ?? options; return this; }
        public RequestBuilder Listener(IRequestListener requestListener) { listener = requestListener; return this; }

        /// <summary>
        /// The image is read and decoded on the calling thread before Into returns, with no memory
        /// cache. Glide loads in the background and then sets the result on the view.
        /// </summary>
        public ViewTarget Into(ImageView view)
        {
            var target = new ViewTarget(view);
            RequestManager.Loaded.Remove(view);
            Java.Lang.Object resource;
            try
            {
                resource = Decode();
            }
            catch (Exception e)
            {
                if (listener?.OnLoadFailed(new GlideException(e.Message), ModelObject, target, true) != true)
                    view.SetImageDrawable(null);
                return target;
            }
            // The data source is always reported as Local and the resource as the first one, even
            // for http images, which Glide reports as Remote.
            if (listener?.OnResourceReady(resource, ModelObject, target, DataSource.Local, true) != true)
            {
                if (resource is Bitmap bitmap)
                    view.SetImageBitmap(bitmap);
                else
                    view.SetImageDrawable((Drawable)resource);
            }
            RequestManager.Loaded.AddOrUpdate(view, model);
            return target;
        }

        public IFutureTarget Submit() => Submit(int.MinValue, int.MinValue);

        /// <summary>
        /// Width and height are ignored, and the whole load runs inside Submit, so the call blocks;
        /// in Glide, Submit returns at once and Get waits for the result.
        /// </summary>
        public IFutureTarget Submit(int width, int height)
        {
            try
            {
                return new FutureTarget(Decode(), null);
            }
            catch (Exception e)
            {
                return new FutureTarget(null, new GlideException(e.Message));
            }
        }

        private Java.Lang.Object ModelObject => model as Java.Lang.Object ?? new Model(model?.ToString());

        private Java.Lang.Object Decode()
        {
            var bytes = ReadBytes();
            if (kind == Kind.File)
            {
                var dir = System.IO.Path.Combine(manager.Context.CacheDir.AbsolutePath, "image_manager_disk_cache");
                Directory.CreateDirectory(dir);
                var name = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes)).ToLowerInvariant() + ".0";
                var path = System.IO.Path.Combine(dir, name);
                File.WriteAllBytes(path, bytes);
                return new Java.IO.File(path);
            }
            var bitmap = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length)
                ?? throw new IOException($"Cannot decode image {model}");
            return kind == Kind.Bitmap ? bitmap : new BitmapDrawable(manager.Context.Resources, bitmap);
        }

        private byte[] ReadBytes()
        {
            switch (model)
            {
                case null:
                    throw new ArgumentNullException(nameof(model), "Model is null");
                case Java.IO.File file:
                    return File.ReadAllBytes(file.AbsolutePath);
                case string s when !s.Contains("://"):
                    return File.ReadAllBytes(s);
            }
            var text = model.ToString();
            var scheme = text.Substring(0, text.IndexOf("://", StringComparison.Ordinal)).ToLowerInvariant();
            if (scheme == "file")
                return File.ReadAllBytes(Uri.UnescapeDataString(new Uri(text).AbsolutePath));
            if (scheme == "http" || scheme == "https")
                return Http.GetByteArrayAsync(text).GetAwaiter().GetResult();
            var uri = model as Android.Net.Uri ?? Android.Net.Uri.Parse(text);
            using var input = manager.Context.ContentResolver.OpenInputStream(uri)
                ?? throw new FileNotFoundException(text);
            using var memory = new MemoryStream();
            input.CopyTo(memory);
            return memory.ToArray();
        }

        // The model a string path or url is reported as to the listener.
        private sealed class Model : Java.Lang.Object
        {
            private readonly string value;
            public Model(string value) { this.value = value; }
            public override string ToString() => value;
        }

        private sealed class FutureTarget : Java.Lang.Object, IFutureTarget
        {
            private readonly Java.Lang.Object result;
            private readonly GlideException error;
            public FutureTarget(Java.Lang.Object result, GlideException error) { this.result = result; this.error = error; }
            /// <summary>
            /// A failure is thrown as the GlideException itself; Glide's future wraps it in an
            /// ExecutionException.
            /// </summary>
            public Java.Lang.Object Get() => error == null ? result : throw error;
        }
    }
}

namespace Bumptech.Glide.Request
{
    public partial class BaseRequestOptions : Java.Lang.Object { }

    public partial class RequestOptions : BaseRequestOptions
    {
        /// <summary>
        /// Size, cache strategy and signature are stored but never read, so images decode at full
        /// size with no caching by key. Glide resizes to the override size and caches by signature.
        /// </summary>
        internal int Width = -1, Height = -1;
        internal DiskCacheStrategy CacheStrategy = DiskCacheStrategy.Automatic;
        internal IKey SignatureKey;

        public RequestOptions Override(int size) => Override(size, size);
        public RequestOptions Override(int width, int height) { Width = width; Height = height; return this; }
        public RequestOptions SetDiskCacheStrategy(DiskCacheStrategy strategy) { CacheStrategy = strategy; return this; }
        public RequestOptions Signature(IKey signature) { SignatureKey = signature; return this; }
    }

    public partial interface IRequestListener : Android.Runtime.IJavaObject
    {
        bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3);
        bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, DataSource p3, bool p4);
    }

    public partial interface IFutureTarget : ITarget
    {
        Java.Lang.Object Get();
    }
}

namespace Bumptech.Glide.Request.Target
{
    public partial interface ITarget : Android.Runtime.IJavaObject { }

    public partial class ViewTarget : Java.Lang.Object, ITarget
    {
        public ViewTarget(Android.Views.View view) { View = view; }
        public Android.Views.View View { get; }
    }
}

namespace Bumptech.Glide.Load
{
    public partial interface IKey : Android.Runtime.IJavaObject { }

    public sealed partial class DataSource : Java.Lang.Object
    {
        private readonly string name;
        private DataSource(string name) { this.name = name; }
        public static DataSource Local { get; } = new("LOCAL");
        public static DataSource Remote { get; } = new("REMOTE");
        public static DataSource DataDiskCache { get; } = new("DATA_DISK_CACHE");
        public static DataSource ResourceDiskCache { get; } = new("RESOURCE_DISK_CACHE");
        public static DataSource MemoryCache { get; } = new("MEMORY_CACHE");
        public override string ToString() => name;
    }
}

namespace Bumptech.Glide.Load.Engine
{
    public sealed partial class DiskCacheStrategy : Java.Lang.Object
    {
        private readonly string name;
        private DiskCacheStrategy(string name) { this.name = name; }
        public static DiskCacheStrategy All { get; } = new("ALL");
        public static DiskCacheStrategy None { get; } = new("NONE");
        public static DiskCacheStrategy Data { get; } = new("DATA");
        public static DiskCacheStrategy Resource { get; } = new("RESOURCE");
        public static DiskCacheStrategy Automatic { get; } = new("AUTOMATIC");
        public override string ToString() => name;
    }

    public partial class GlideException : Java.Lang.Exception
    {
        public GlideException(string message) : base(message) { }
    }
}

namespace Bumptech.Glide.Signature
{
    public partial class ObjectKey : Java.Lang.Object, Bumptech.Glide.Load.IKey
    {
        private readonly Java.Lang.Object @object;
        public ObjectKey(Java.Lang.Object @object) { this.@object = @object; }
        public override bool Equals(object o) => o is ObjectKey k && Equals(k.@object, @object);
        public override int GetHashCode() => @object?.GetHashCode() ?? 0;
        public override string ToString() => $"ObjectKey{{object={@object}}}";
    }
}
