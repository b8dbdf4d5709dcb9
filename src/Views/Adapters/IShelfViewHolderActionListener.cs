/*
 * Callback contract for shelf rows, with separate click, long-click and more-menu callbacks for
 * audiobooks and series, each receiving an untyped sender.
 */
using System;

namespace Babel.Android.Views.Adapters;

public interface IShelfViewHolderActionListener
{
    void OnClick(object sender, Guid audiobookID);
    void OnSeriesClick(object sender, Guid seriesID);
    void OnSeriesMore(object sender, Guid seriesID);
    void OnPlay(object sender, Guid audiobookID);
    void OnMore(object sender, Guid audiobookID);
    /// <summary>
    /// Shortcuts and headers are identified by an int position rather than a Guid.
    /// </summary>
    void OnShortcutClick(object sender, int position);
    void OnHeaderClick(object sender, int position);
    void OnLongClick(object sender, Guid id);
    void OnSeriesLongClick(object sender, Guid id);
    void OnShortcutLongClick(object sender, int position);
}
