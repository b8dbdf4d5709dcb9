/*
 * Lists library audiobooks that have no InfoHash and whose ID is missing from a set of on-device
 * IDs. The two inputs arrive separately: the library through the HandleData override and the ID
 * set through OnChanged as the observer of LibraryViewModel.OnDevice. The list is rebuilt only
 * when both are present. The floating button asks for confirmation, checks storage permissions and
 * starts a directory picker, and the picked path is passed together with the listed books to
 * FindFilesDialogFragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using Babel.Android.Utils;
using Babel.Android.Utils.Extensions;
using Babel.Android.Utils.Permissions;
using Babel.Android.ViewModels;
using Babel.Android.Views.Dialogs;
using Google.Android.Material.FloatingActionButton;
using AndroidX.Lifecycle;
using Java.Lang;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Babel.Android.Activities.Fragments;

public class NotFoundFragment : BaseAudiobooksFragment
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// This request code ties the picker launched in SearchOnDeviceOnClick to the check in
    /// OnActivityResult.
    /// </summary>
    public const int REQUEST_CODE_DIRECTORY_PICKER = 3;

    private FloatingActionButton searchOnDevice;
    private View emptyScreen;

    private LibraryResult library;
    private HashSet<Guid> onDevice;
    
    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        return inflater.Inflate(Resource.Layout.fragment_not_found, container, false);
    }

    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
        base.OnViewCreated(view, savedInstanceState);

        Toolbar.Title = GetString(Resource.String.ui_not_found);
        emptyScreen = view.FindViewById<View>(Resource.Id.not_found_empty_layout);
        searchOnDevice = view.FindViewById<FloatingActionButton>(Resource.Id.not_found_search);
        searchOnDevice.Click += SearchOnDeviceOnClick;

        // Observing with ViewLifecycleOwner stops updates once the view is destroyed, and the
        // fragment itself receives them in OnChanged.
        LibraryViewModel.OnDevice.Observe(ViewLifecycleOwner, this);
    }

    public override void OnDestroyView()
    {
        searchOnDevice.Click -= SearchOnDeviceOnClick;
        // Clearing both inputs makes a recreated view wait for a fresh library and a fresh ID set
        // before it shows anything.
        library = null;
        onDevice = null;
        
        base.OnDestroyView();
    }

    public override void OnActivityResult(int requestCode, int resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (resultCode == (int)Result.Ok)
        {
            // A cancelled picker or a missing URI is ignored, and IsAdded keeps
            // ParentFragmentManager from being used while the fragment is detached.
            if (data?.Data != null && 
                requestCode == REQUEST_CODE_DIRECTORY_PICKER &&
                IsAdded)
            {
                // The books currently listed, which are the missing ones, become the candidates to
                // search for under the picked path; if Create returns null, nothing is shown.
                var audiobooks = Adapter.Items.Cast<AudiobookView>().ToList();
                FindFilesDialogFragment.Create(audiobooks, data.Data.Path)
                    ?.Show(ParentFragmentManager, "FindFilesDialogFragment");
            }
        }
    }

    protected override void InflateMenu()
    {
        Toolbar.InflateMenu(Resource.Menu.not_found_menu);
        // The sorting item is hidden because this list is always ordered by path.
        Toolbar.Menu.FindItem(Resource.Id.home_sorting).SetVisible(false);
    }

    protected override void HandleData(LibraryResult result, CancellationToken token)
    {
        library = result;
        HandleData();
    }

    /// <summary>
    /// Data of any other type goes only to the base handler.
    /// </summary>
    public override void OnChanged(Java.Lang.Object data)
    {
        base.OnChanged(data);
        if (data != null)
        {
            if (data is JavaObjectWrapper<HashSet<Guid>> set)
            {
                onDevice = set.Obj;
                HandleData();
            }
        }
    }

    protected void HandleData()
    {
        try
        {
            // Whichever input arrives first is only stored; the list is built when the second one
            // arrives.
            if (library == null || onDevice == null) return;
            
            // For example, a book with an empty InfoHash whose ID is in onDevice is excluded, and
            // the same book with an ID missing from onDevice is listed.
            Adapter.Items = library.AllAudiobooks
                .Where(a => string.IsNullOrEmpty(a.InfoHash) && !onDevice.Contains(a.ID))
                .Order(LibrarySorting.Path)
                .Cast<object>().ToList();
            Adapter.NotifyDataSetChanged();
                
            OnRestoreAdapterState();

            // The empty panel and the search button are toggled in opposite directions, so the
            // search button only appears when there is something to look for.
            emptyScreen.Visibility = Adapter.ItemCount > 0 ? ViewStates.Gone : ViewStates.Visible;
            searchOnDevice.Visibility = Adapter.ItemCount > 0 ? ViewStates.Visible : ViewStates.Gone;
        }
        catch (System.Exception e)
        {
            Logger.Error(e);
        }
    }

    private void SearchOnDeviceOnClick(object sender, System.EventArgs args)
    {
        try
        {
            new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.not_found_search_on_device_dialog_title)
                .SetMessage(Resource.String.not_found_search_on_device_dialog_message)
                .SetPositiveButton(Resource.String.ui_search, delegate
                {
                    // If the permission check fails, the picker is not started from this tap.
                    if (!this.CheckStoragePermissions(true))
                    {
                        return;
                    }
					
                    Intent intent = new Intent(global::Android.App.Application.Context, typeof(DirectoryPickerActivity));
                    // SingleTop with ClearTop reuses a picker that is already open instead of
                    // stacking another copy on top of it.
                    intent.SetFlags(ActivityFlags.SingleTop |
                                    ActivityFlags.ClearTop);
                    intent.PutExtra(DirectoryPickerActivity.TOOLBAR_SUBTITLE, GetString(Resource.String.ui_search));
                    
                    StartActivityForResult(intent, REQUEST_CODE_DIRECTORY_PICKER);
                })
                .Create()
                .Show();
            
        }
        catch (System.Exception e)
        {
            Logger.Error(e);
        }
    }
}
