/*
 * Lazily builds one process-wide LibVLC instance and shares it through a static property, creating
 * it under a lock. Before creation it asks Android's AudioManager for an audio session id and
 * passes that id to LibVLC when it is positive. LibVLC log messages are forwarded to NLog at debug
 * level. Restart disposes the instance, so the next property read builds a fresh one that keeps
 * any session id already obtained.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Media;
using LibVLCSharp.Shared;

namespace Babel.Android.Utils.Playback
{
    public class VLCManager
    {

#pragma warning disable CS0169
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
#pragma warning restore CS0169
        private static readonly object LockObject = new object();
        private static LibVLC libVLC;

        public static int AudioSessionId { get; private set; }

        public static LibVLC LibVLC
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each creating an instance.
                if (libVLC == null)
                {
                    lock (LockObject)
                    {
                        if (libVLC == null)
                        {
                            var options = new List<string>
                            {
                                "--audio-resampler", "soxr",

                                "--sout-keep",
                            };

                            // An id is requested only while it is 0, so a Restart reuses the
                            // earlier id, and a failed attempt is retried on the next creation.
                            if (AudioSessionId == 0)
                            {
                                AudioSessionId = GenerateAudioSessionId();
                            }

                            if (AudioSessionId > 0)
                            {
                                options.Add($"--audiotrack-session-id={AudioSessionId}");
                            }

                            libVLC = new LibVLC(options.ToArray());
                            libVLC.Log += LibVLCOnLog;
                        }
                    }
                }

                return libVLC;
            }
        }

        private static int GenerateAudioSessionId()
        {
            try
            {
                var audioManager = (AudioManager) Application.Context.GetSystemService(global::Android.Content.Context.AudioService);
                return audioManager.GenerateAudioSessionId();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Returning 0 means no session option is added to LibVLC.
                return 0;
            }
        }

#pragma warning disable RCS1163 // Unused parameter.
        private static void LibVLCOnLog(object sender, LogEventArgs args)
#pragma warning restore RCS1163 // Unused parameter.
        {
            Logger.Debug(args.FormattedLog);
        }

        public static void Restart()
        {
            if (libVLC != null)
            {
                // The handler is detached before disposal, and nulling the field makes the next
                // LibVLC read create a new instance.
                libVLC.Log -= LibVLCOnLog;
            }
            libVLC?.Dispose();
            libVLC = null;
        }

        /// <summary>
        /// Only OpenSLES maps to an output module name; every other value returns null.
        /// </summary>
        public static string GetAudioOutput(AudioOutput pref)
        {
            switch (pref)
            {
                case AudioOutput.OpenSLES:
                    return "opensles_android";
                default:
                    return null;
            }
        }
    }
}
