// Stand-in for the Android framework's resource table (what aapt packs into an APK): the app's
// generated Resource class gives the names of the ids, and the files of its Resources folder are
// read from the app assembly, where the build embeds them as "Resources/<folder>/<file>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.Res
{
    /// <summary>
    /// Builds lookup tables when App is set: ids and names from the literal fields of the nested
    /// classes of the assembly's top-level Resource class, and elements of the embedded values
    /// files keyed by type and name (dots turned to underscores); the other methods read these
    /// tables or open embedded files.
    /// </summary>
    public static class ResourceTable
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        public static readonly XNamespace AppNs = "http://schemas.android.com/apk/res-auto";

        private static readonly Dictionary<string, string> ClassToType = new Dictionary<string, string> {
            {"Animation", "anim"}, {"Attribute", "attr"}, {"Array", "array"}, {"Boolean", "bool"}, {"Color", "color"},
            {"Dimension", "dimen"}, {"Drawable", "drawable"}, {"Integer", "integer"}, {"Id", "id"}, {"Layout", "layout"},
            {"Menu", "menu"}, {"Mipmap", "mipmap"}, {"Plurals", "plurals"}, {"Raw", "raw"}, {"String", "string"},
            {"Style", "style"}, {"Xml", "xml"} };

        private static Assembly app;
        private static Dictionary<int, (string Type, string Name)> byId = new Dictionary<int, (string, string)>();
        private static Dictionary<(string, string), int> byName = new Dictionary<(string, string), int>();
        private static Dictionary<(string, string), XElement> values = new Dictionary<(string, string), XElement>();

        /// <summary>The app assembly: its Resource class and embedded resource files.</summary>
        public static Assembly App
        {
            get => app;
            set
            {
                app = value;
                byId.Clear(); byName.Clear(); values.Clear();
                var resource = value.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.DeclaringType == null);
                if (resource != null)
                {
                    foreach (var nested in resource.GetNestedTypes())
                    {
                        if (!ClassToType.TryGetValue(nested.Name, out var type)) continue;
                        foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral))
                        {
                            var id = (int)f.GetRawConstantValue();
                            byId[id] = (type, f.Name);
                            byName[(type, f.Name)] = id;
                        }
                    }
                }
                // Every values folder, qualified ones included, feeds this one table, and a later
                // file overwrites an earlier entry of the same type and name, so the kept value
                // follows manifest resource order, unlike Android, which picks values for the
                // device configuration.
                foreach (var name in value.GetManifestResourceNames().Where(n => n.StartsWith("Resources/values")))
                {
                    using var stream = value.GetManifestResourceStream(name);
                    foreach (var e in XDocument.Load(stream).Root.Elements())
                    {
                        var n = (string)e.Attribute("name");
                        if (n == null || e.Name.LocalName == "public") continue;
                        var type = e.Name.LocalName == "item" ? (string)e.Attribute("type") : e.Name.LocalName;
                        if (type == "string-array" || type == "integer-array") type = "array";
                        values[(type, n.Replace('.', '_'))] = e;
                    }
                }
            }
        }

        public static bool TryGetName(int id, out string type, out string name)
        {
            var found = byId.TryGetValue(id, out var entry);
            type = entry.Type;
            name = entry.Name;
            return found;
        }

        public static string NameOf(int id) => byId.TryGetValue(id, out var e) ? e.Name : null;

        public static int IdOf(string type, string name) =>
            byName.TryGetValue((type, name.Replace('.', '_')), out var id) ? id : 0;

        /// <summary>"@string/foo", "@+id/bar", "@android:id/home" to an id; 0 when unknown.</summary>
        public static int IdOfReference(string reference)
        {
            if (string.IsNullOrEmpty(reference) || reference[0] != '@' || reference.StartsWith("@android:")) return 0;
            var parts = reference.TrimStart('@', '+').Split('/');
            return parts.Length == 2 ? IdOf(parts[0], parts[1]) : 0;
        }

        /// <summary>The XML file of a layout, menu, xml or anim resource.</summary>
        public static XDocument LoadXml(int id)
        {
            if (!byId.TryGetValue(id, out var e)) throw new NotFoundException($"Resource ID #0x{id:x}");
            using var stream = OpenFile(e.Type, e.Name) ?? throw new NotFoundException($"Resource {e.Type}/{e.Name}");
            return XDocument.Load(stream);
        }

        /// <summary>The raw bytes of a file resource (raw, drawable...), or null.</summary>
        public static Stream OpenFile(int id) => byId.TryGetValue(id, out var e) ? OpenFile(e.Type, e.Name) : null;

        private static Stream OpenFile(string type, string name)
        {
            var prefix = $"Resources/{type}/{name}.";
            // The first matching qualified folder in manifest resource order is taken, where
            // Android picks the folder that best fits the device configuration.
            var file = app?.GetManifestResourceNames().FirstOrDefault(n => n.StartsWith(prefix) || n.StartsWith($"Resources/{type}-") && n.Contains($"/{name}."));
            return file == null ? null : app.GetManifestResourceStream(file);
        }

        /// <summary>The element of a values resource (string, color, dimen, array...), or null.</summary>
        public static XElement Value(int id) =>
            byId.TryGetValue(id, out var e) && values.TryGetValue((e.Type, e.Name), out var v) ? v : null;

        public static XElement Value(string type, string name) =>
            values.TryGetValue((type, name), out var v) ? v : null;

        /// <summary>Resolves "@string/x" (and references between values) to its text; plain text stays.</summary>
        public static string Resolve(string text)
        {
            for (int depth = 0; depth < 8 && text != null && text.StartsWith("@") && !text.StartsWith("@+"); depth++)
            {
                var parts = text.Substring(1).Split('/');
                if (parts.Length != 2) break;
                var v = Value(parts[0], parts[1].Replace('.', '_'));
                if (v == null) break;
                text = Unescape(v.Value);
            }
            return text;
        }

        public static string Unescape(string text) =>
            text?.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@");
    }

    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message) { }
    }
}
