/*
 * Supplies the player's pager with a new fragment and a localized title for each of its two pages;
 * other positions get no fragment and an empty title.
 */
using System;
using Android.Content;
using Android.Runtime;
using Babel.Android.Activities.Fragments;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using FragmentPagerAdapter = AndroidX.Fragment.App.FragmentPagerAdapter;

namespace Babel.Android.Views.Adapters;

/// <summary>
/// The player's two tabs: chapters at 0 and bookmarks at 1.
/// </summary>
public class ChaptersFragmentPagerAdapter : FragmentPagerAdapter {
    public Context Context { get; }

    /// <summary>
    /// Used when Android recreates the managed peer; Context stays null then.
    /// </summary>
    public ChaptersFragmentPagerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public ChaptersFragmentPagerAdapter(FragmentManager fm, Context context) : base(fm) {
        Context = context;
    }

    /// <summary>
    /// Must match the positions handled by GetItem and GetPageTitleFormatted.
    /// </summary>
    public override int Count => 2;

    public override AndroidX.Fragment.App.Fragment GetItem(int position) {
        return position switch {
            0 => new ChaptersFragment(),
            1 => new BookmarksFragment(),
            _ => null
        };
    }

    /// <summary>
    /// Titles come from string resources through Context.
    /// </summary>
    public override Java.Lang.ICharSequence GetPageTitleFormatted(int position) {
        return position switch {
            0 => new Java.Lang.String(Context.GetString(Resource.String.label_chapters)),
            1 => new Java.Lang.String(Context.GetString(Resource.String.label_bookmarks)),
            _ => new Java.Lang.String()
        };
    }
}
