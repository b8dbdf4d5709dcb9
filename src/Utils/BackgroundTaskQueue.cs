/*
 * Runs queued work items one at a time, in the order they were added, on a single long-lived
 * consumer task started by the constructor. Callers add either plain actions or asynchronous
 * functions through the Enqueue overloads, and an asynchronous function is awaited to completion
 * before the next item starts. Dispose stops further additions, after which the consumer finishes
 * whatever is already queued and exits.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Babel.Android.Utils
{
    public class BackgroundTaskQueue: IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly BlockingCollection<Delegate> queue = new BlockingCollection<Delegate>();

        public BackgroundTaskQueue()
        {
            Task.Factory.StartNew(async () =>
            {
                Logger.Debug("Start");
                // Blocks until an item arrives, and ends only once CompleteAdding has been called
                // and the queue is empty.
                foreach (var task in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        switch (task)
                        {
                            case Action action:
                                action();
                                break;
                            case Func<Task> func:
                                await func();
                                break;
                        }

                    }
                    catch (Exception e)
                    {
                        // Errors are logged and swallowed so that one failing item does not stop
                        // the loop for later items.
                        Logger.Error(e);
                    }
                }
                Logger.Debug("Exit");
            });
        }

        public void Enqueue(Func<Task> func)
        {
            try
            {
                // If Dispose runs between this check and Add, Add throws and the error is logged
                // instead.
                if (queue.IsAddingCompleted)
                    return;

                queue.Add(func);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void Enqueue(Action action)
        {
            try
            {
                if (queue.IsAddingCompleted)
                    return;

                queue.Add(action);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void Dispose()
        {
            queue.CompleteAdding();
        }
    }
}
