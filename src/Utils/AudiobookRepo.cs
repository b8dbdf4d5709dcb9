using System;
using Babel.Android.Models;
using NLog;

namespace Babel.Android.Utils
{
    /// <summary>
    /// Database work for the playback service, run one job at a time on its queue; each callback
    /// runs on the queue after the work is stored.
    /// </summary>
    public class AudiobookRepo : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly BackgroundTaskQueue queue;
        private readonly AudiobooksDatabase database = AudiobooksDatabase.GetInstance();

        public AudiobookRepo(BackgroundTaskQueue queue)
        {
            this.queue = queue;
        }

        /// <summary>
        /// Passes the book with its files, chapters and playback state, or null when it is not
        /// found. The book is always read from the database, so forceLoad changes nothing here.
        /// </summary>
        public void LoadAudiobook(Guid id, bool forceLoad, Action<Audiobook> callback)
        {
            queue.Enqueue(async () =>
            {
                Audiobook audiobook = null;
                try
                {
                    audiobook = await database.GetAudiobook(id);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }

                callback(audiobook);
            });
        }

        public void UpdateLastPlayedTime(Guid id, DateTime lastModified, Action callback)
        {
            queue.Enqueue(async () =>
            {
                await database.UpdateLastPlayedTime(id, lastModified);
                callback?.Invoke();
            });
        }

        public void SavePlaybackState(PlaybackState state, bool isNew, Action callback)
        {
            queue.Enqueue(async () =>
            {
                await database.SavePlaybackState(state);
                callback?.Invoke();
            });
        }

        public void MarkAsFinished(Guid id, DateTime dateRead, Action callback)
        {
            queue.Enqueue(async () =>
            {
                await database.MarkAsFinished(id, dateRead);
                callback?.Invoke();
            });
        }

        public void DropPlaybackState(Guid id, Action callback)
        {
            queue.Enqueue(async () =>
            {
                await database.DropPlaybackState(id);
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Jobs already queued still run.
        /// </summary>
        public void Dispose()
        {
            queue.Dispose();
        }
    }
}
