/*
 * A flags enum with only None defined, so values combine bitwise.
 */
using System;

namespace Babel.Android.Models
{
    [Flags]
    public enum BookmarkTag
    {
        None = 0
    }
}
