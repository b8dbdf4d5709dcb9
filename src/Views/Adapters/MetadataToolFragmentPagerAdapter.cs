/*
 * Supplies the two pages of a pager: a cover page at position 0 and a tracks page at position 1.
 * GetItem builds new fragments, but InstantiateItem goes through the base class, which can return
 * a fragment the FragmentManager already holds, and stores whatever it returns in CoverFragment or
 * TracksFragment. DestroyItem clears the matching property, so callers reach the live page
 * fragments through these properties, which are null while a page is not instantiated.
 */
using System;
using Babel.Android.Activities.Fragments;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using FragmentPagerAdapter = AndroidX.Fragment.App.FragmentPagerAdapter;

namespace Babel.Android.Views.Adapters;

public class MetadataToolFragmentPagerAdapter : FragmentPagerAdapter {
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    public Context Context { get; }
    
    public MetadataToolCoverFragment CoverFragment { get; private set; }
    public MetadataToolTracksFragment TracksFragment { get; private set; }

    public MetadataToolFragmentPagerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public MetadataToolFragmentPagerAdapter(FragmentManager fm, Context context) : base(fm) {
        Context = context;
    }

    public override int Count => 2;

    /// <summary>
    /// The base class calls this only when it has no fragment for the position yet, which is why
    /// the properties are set in InstantiateItem and not here.
    /// </summary>
    public override AndroidX.Fragment.App.Fragment GetItem(int position) {
        return position switch {
            0 => new MetadataToolCoverFragment(),
            1 => new MetadataToolTracksFragment(),
            _ => null
        };
    }

    /// <summary>
    /// Any position other than 0 or 1 gets an empty title.
    /// </summary>
    public override Java.Lang.ICharSequence GetPageTitleFormatted(int position) {
        return position switch {
            0 => new Java.Lang.String(Context.GetString(Resource.String.label_cover)),
            1 => new Java.Lang.String(Context.GetString(Resource.String.label_chapters)),
            _ => new Java.Lang.String()
        };
    }

    public override Java.Lang.Object InstantiateItem(ViewGroup container, int position) {
        // If the base returns something that is not an AndroidX fragment, item is null and no
        // property is set.
        var item = base.InstantiateItem(container, position) as AndroidX.Fragment.App.Fragment;
        if (item != null) {
            switch (position) {
                case 0: CoverFragment = (MetadataToolCoverFragment) item; break;
                case 1: TracksFragment = (MetadataToolTracksFragment) item; break;
            }
            Logger.Debug("InstantiateItem " + item.GetType().Name);
        }
        return item;
    }

    public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) {
        switch (position) {
            case 0: CoverFragment = null; break;
            case 1: TracksFragment = null; break;
        }
        // The property is cleared first, so callers no longer see a fragment that the base is
        // about to detach.
        base.DestroyItem(container, position, @object);
    }
}
