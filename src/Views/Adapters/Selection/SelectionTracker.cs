/*
 * Holds a set of selected keys; Toggle flips one key, Select adds several, and both raise
 * SelectionChanged.
 */
using System;
using System.Collections.Generic;

namespace Babel.Android.Views.Adapters.Selection
{
    /// <summary>
    /// The keys selected in a list. SelectionChanged follows every change.
    /// </summary>
    public class SelectionTracker<T>
    {
        private readonly HashSet<T> selection = new HashSet<T>();

        public event EventHandler SelectionChanged;

        public int Size => selection.Count;

        public bool IsSelected(T key) => selection.Contains(key);

        public void Toggle(T key)
        {
            // Remove fails when the key is absent, which is exactly when it gets added.
            if (!selection.Remove(key))
                selection.Add(key);

            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Select(IEnumerable<T> keys)
        {
            foreach (var key in keys)
                selection.Add(key);

            // Raised once per call, even when every key was already selected.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
