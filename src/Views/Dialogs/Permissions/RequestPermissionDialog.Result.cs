using System;
using System.Linq;
using Android.Runtime;
using Java.Util;

namespace Babel.Android.Views.Dialogs.Permissions
{
    public abstract partial class RequestPermissionDialog
    {
        /// <summary>
        /// Receives the permission-to-granted map of the request. All granted closes the dialog
        /// after OnGranted. A denial keeps it open; it counts as permanent once Android would no
        /// longer show a rationale ("don't ask again"). An empty map is an interrupted request.
        /// </summary>
        public void OnActivityResult(Java.Lang.Object result)
        {
            try
            {
                var map = result?.JavaCast<IMap>();
                if (map == null || map.Size() == 0)
                {
                    return;
                }

                var denied = PermissionsRequired
                    .Where(permission => !(map.Get(new Java.Lang.String(permission)) is Java.Lang.Boolean granted && granted.BooleanValue()))
                    .ToList();
                if (denied.Count == 0)
                {
                    OnGranted();
                    Dismiss();
                }
                else
                {
                    OnDenied(denied.Any(permission => !ShouldShowRequestPermissionRationale(permission)));
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
