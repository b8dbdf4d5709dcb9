/*
 * Callback contract through which a list row reports clicks, with the item's Guid, and raw touch
 * events to a listener.
 */
using System;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace Babel.Android.Views.Adapters;

public interface IItemHolderListener
{
    void OnItemClick(RecyclerView.ViewHolder holder, Guid id);
    void OnItemTouch(RecyclerView.ViewHolder holder, View.TouchEventArgs args);
}
