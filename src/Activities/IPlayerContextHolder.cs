/*
 * Declares the shared player state (the current audiobook id, the selected media item id and
 * whether the player is active), plus events and Notify methods for data changes, chapter
 * visibility and bookmarks.
 */
using System;
using Android.OS;
using Babel.Android.Models;
using Babel.Android.Utils;

namespace Babel.Android.Activities;

public interface IPlayerContextHolder
{
    Guid? AudiobookId { get; }
    string? SelectedMediaItemId { get; }
    bool IsPlayerActive { get; }

    event EventHandler? PlayerDataChanged;
    event EventHandler<bool>? ChaptersVisibilityChanged;
    event EventHandler<Bookmark>? BookmarkAdded;

    void NotifyPlayerDataChanged();
    void NotifyChaptersVisibilityChanged(bool visible);
    /// <summary>
    /// A chapter is passed as a position of type long, while a bookmark selection carries a whole
    /// BookmarkView.
    /// </summary>
    void NotifyChapterSelected(long position);
    void NotifyBookmarkSelected(BookmarkView bookmark);
    void NotifyBookmarkAdded(Bookmark bookmark);
}
