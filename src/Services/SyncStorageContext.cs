/*
 * Arbitrates storage access between metadata reading, torrent downloading and the storage move,
 * picking the flag by the caller's runtime type. RequestLock does its check-and-set while holding
 * one static semaphore, so concurrent requests see consistent flags. ReleaseLock clears a flag
 * without taking that semaphore. Read and write may be held together, but neither is granted while
 * the move is held. The move is granted only when no flag is held, and read and write also require
 * ValidateStorage to pass.
 */
using System.Threading;
using System.Threading.Tasks;
using Babel.Android.Utils;
using Babel.Android.Utils.Torrents;
using NLog;

namespace Babel.Android.Services
{
    public class SyncStorageContext
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

        public static SyncStorageContext Instance { get; } = new SyncStorageContext();
        public bool IsReadLockHeld { get; private set; }
        public bool IsWriteLockHeld { get; private set; }
        public bool IsMoveLockHeld { get; private set; }

        public async Task<bool> RequestLock(object o)
        {
            try
            {
                await Semaphore.WaitAsync();

                if (o is LocalMetadataService)
                {
                    // A holder asking again gets true with no re-check. Otherwise the flag is set
                    // only if no move is running and storage validates, because the assignment
                    // comes last in the short-circuit chain and evaluates to true.
                    return IsReadLockHeld || !IsMoveLockHeld && await ValidateStorage() && (IsReadLockHeld = true);
                }

                if (o is TorrentDownloadService)
                {
                    return IsWriteLockHeld || !IsMoveLockHeld && await ValidateStorage() && (IsWriteLockHeld = true);
                }

                if (o is SyncStorageService)
                {
                    // Example: with read held and move free, the first group is false and
                    // IsMoveLockHeld is false, so the result is false. A second request from the
                    // move service while it already holds the move returns true.
                    return (!IsMoveLockHeld && !IsReadLockHeld && !IsWriteLockHeld) && (IsMoveLockHeld = true) || IsMoveLockHeld;
                }

                // An unknown caller type lands in the catch below, is logged, and returns false.
                throw new System.NotImplementedException();
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
                return false;
            }
            finally
            {
                Logger.Debug($"[RequestLock] {o.GetType().Name} IsReadLockHeld={IsReadLockHeld} IsWriteLockHeld={IsWriteLockHeld} IsMoveLockHeld={IsMoveLockHeld}");

                // The release sits in finally, so a thrown exception or an early return still
                // frees the semaphore for the next request.
                Semaphore.Release();
            }
        }

        /// <summary>
        /// Ownership is not checked: any instance of a matching type clears that type's flag.
        /// </summary>
        public void ReleaseLock(object o)
        {
            try
            {
                if (o is LocalMetadataService)
                {
                    IsReadLockHeld = false;
                }
                else if (o is TorrentDownloadService)
                {
                    IsWriteLockHeld = false;
                }
                else if (o is SyncStorageService)
                {
                    IsMoveLockHeld = false;
                }
                else
                {
                    throw new System.NotImplementedException();
                }

                Logger.Debug($"[ReleaseLock] {o.GetType().Name} IsReadLockHeld={IsReadLockHeld} IsWriteLockHeld={IsWriteLockHeld} IsMoveLockHeld={IsMoveLockHeld}");
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// All three checks must hold. Because of short-circuiting, the database check is awaited
        /// only when the SD-card setting matches the preference and the storage manager validates.
        /// </summary>
        public static async Task<bool> ValidateStorage()
        {
            return TorrentStorageManager.Instance.DownloadToSdCard == App.PreferencesManager.DownloadToSdCard
                && TorrentStorageManager.Instance.ValidateStorage()
                && await AudiobooksDatabase.GetInstance().ValidateStorage(TorrentStorageManager.Instance.Storage);
        }
    }
}
