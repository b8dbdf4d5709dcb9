/*
 * Reports a handled exception to App Center Crashes, attaching the optional text as properties
 * stored in numbered pieces.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;

namespace Babel.Android.Utils
{
    public static class AppCenterUtils
    {
        public static void TrackError(Exception e, string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s))
                {
                    Crashes.TrackError(e);
                }
                else
                {
                    // Pieces from SplitByLength(100) are keyed p0, p1, p2 in order, so text that
                    // splits into three pieces yields three properties.
                    var splits = s.SplitByLength(100).ToList();
                    var dictionary = new Dictionary<string, string>() { };
                    for (var i = 0; i < splits.Count; i++)
                        dictionary.Add(string.Format("p{0}", i), splits[i]);

                    Crashes.TrackError(e, dictionary);
                }
            }
            catch
            {
                // If splitting or reporting throws, the exception is reported again with the whole
                // text under the single key p.
                var dictionary = new Dictionary<string, string>() { { "p", s } };
                Crashes.TrackError(e, dictionary);
            }
        }
    }
}
