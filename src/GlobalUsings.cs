// Imports that the file-scoped adapters in Views/Adapters rely on without declaring them.
// System is not here: it would clash with Android.Net.Uri, Java.Lang.Object and
// Android.OS.Environment in files that import those namespaces without System.
global using System.Collections.Generic;
global using Android.Content;
global using Android.Runtime;
global using Android.Views;
global using Android.Widget;
global using AndroidX.RecyclerView.Widget;
global using NLog;
