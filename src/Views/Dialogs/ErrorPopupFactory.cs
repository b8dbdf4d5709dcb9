/*
 * Shows a generic error alert with cancel and try-again buttons. Three overloads only work out a
 * title and a message, from the default strings, a string resource or an exception. They pass
 * these to the string overload, which builds and shows the dialog.
 */
using System;

using AndroidX.AppCompat.App;
using NLog;

namespace Babel.Android.Views.Dialogs;

public class ErrorPopupFactory
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static void ShowGeneralAppError(
        global::Android.Content.Context context,
        Action cancel,
        Action tryAgain
    )
    {
        var title = context.GetString(Resource.String.generalAppErrorTitle);
        var message = context.GetString(Resource.String.generalAppErrorMessage);
        ShowGeneralAppError(context, title, message, cancel, tryAgain);
    }

    public static void ShowGeneralAppError(
        global::Android.Content.Context context,
        int messageId,
        Action cancel,
        Action tryAgain
    )
    {
        var title = context.GetString(Resource.String.generalAppErrorTitle);
        var message = context.GetString(messageId);
        ShowGeneralAppError(context, title, message, cancel, tryAgain);
    }

    public static void ShowGeneralAppError(
        global::Android.Content.Context context,
        Exception e,
        Action cancel,
        Action tryAgain
    )
    {
        var title = context.GetString(Resource.String.generalAppErrorTitle);
        // An exception with a null or empty message falls back to the generic text.
        var message = String.IsNullOrEmpty(e.Message)
            ? context.GetString(Resource.String.generalAppErrorMessage)
            : e.Message;
        ShowGeneralAppError(context, title, message, cancel, tryAgain);
    }

    public static void ShowGeneralAppError(
        global::Android.Content.Context context,
        string title,
        string message,
        Action cancel,
        Action tryAgain
    )
    {
        // A failure while building or showing the dialog is logged and swallowed, so reporting an
        // error does not throw a second one.
        try
        {
            var builder = new AlertDialog.Builder(context);

            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetNegativeButton(Resource.String.cancel, (sender, args) => cancel?.Invoke());
            builder.SetPositiveButton(Resource.String.tryAgain, (sender, args) => tryAgain?.Invoke());
            var dialog = builder.Create();

            // Taps outside the dialog do not close it. It can still be cancelled with back, which
            // closes it without calling either callback.
            dialog.SetCanceledOnTouchOutside(false);
            dialog.Show();
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
