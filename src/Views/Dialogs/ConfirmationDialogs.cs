/*
 * Shows a two-button confirm/cancel alert. The resource-id overload turns its ids into strings and
 * passes them to the string overload.
 */
using System;

using AndroidX.AppCompat.App;

namespace Babel.Android.Views.Dialogs;

public class ConfirmationDialogs
{
    public static void Show(global::Android.Content.Context context, int title, int message, Action negative = null, Action positive = null)
    {
        Show(context, context.GetString(title), context.GetString(message), negative, positive);
    }

    public static void Show(global::Android.Content.Context context, string title, string message, Action negative = null, Action positive = null)
    {
        var builder = new AlertDialog.Builder(context);

        builder.SetTitle(title);
        builder.SetMessage(message);
        // Either button closes the dialog, and a null callback makes its button do nothing else.
        builder.SetNegativeButton(Resource.String.cancel, (sender, args) => negative?.Invoke());
        builder.SetPositiveButton(Resource.String.confirm, (sender, args) => positive?.Invoke());
        var dialog = builder.Create();

        dialog.Show();
    }
}
