/*
 * Holds the playback queue for one audiobook: its files (tracks) in sorted order, all their
 * chapters flattened in track then start-time order, and the current track and chapter.
 * SetAudiobook must run first, because it builds these lists and restores the saved position,
 * speed and equalizer. Positions passed in are milliseconds within the current track, and
 * UpdateCurrentChapter maps them to a chapter. UpdatePlaybackState writes the position back into
 * the audiobook's state, together with the total progress across all tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Babel.Android.Models;
using Babel.Android.Services;
using Newtonsoft.Json;
using NLog;

namespace Babel.Android.Utils.Playback
{
    public class QueueManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Audiobook Audiobook { get; private set; }

        private AudiobookFile currentTrack;

        public AudiobookFile CurrentTrack
        {
            get => currentTrack;
            private set
            {
                currentTrack = value;
                // Setting the track also caches its chapters sorted by start time, which
                // UpdateCurrentChapter and UpdateCurrentTrackDuration use. The cache is null when
                // the track is null.
                CurrentTrackChapters = currentTrack?.Chapters.OrderBy(c => c.StartTime).ToList();
            }
        }

        public AudiobookChapter CurrentChapter { get; private set; }

        public TimeSpan StartPosition { get; set; }
        public float Speed { get; set; }

        /// <summary>
        /// Sum of every chapter's length in milliseconds across all tracks, recomputed when the
        /// current track's duration changes.
        /// </summary>
        public long TotalDuration { get; private set; }

        private List<AudiobookFile> Tracks { get; set; }
        private List<AudiobookChapter> Chapters { get; set; }

        private List<AudiobookChapter> CurrentTrackChapters { get; set; }

        public bool SetAudiobook(Audiobook audiobook)
        {
            if (audiobook == null)
            {
                return false;
            }

            Audiobook = audiobook;
            Setup(audiobook);

            // With no saved state, playback starts at the first chapter of the first track. First
            // throws if the audiobook has no files.
            if (Audiobook.PlaybackState == null)
            {
                CurrentTrack = Tracks.First();
                UpdateCurrentChapter(0);
                StartPosition = CurrentChapter.StartTime;
            }
            else
            {
                var track = Audiobook.Files.FirstOrDefault(f => f.ID == Audiobook.PlaybackState.AudiobookFileID);
                CurrentTrack = track ?? Tracks.First();
                // A saved position is used only when its file still exists and the position is not
                // negative. Otherwise playback starts at zero.
                StartPosition = track == null || Audiobook.PlaybackState.Progress < TimeSpan.Zero
                    ? TimeSpan.Zero
                    : Audiobook.PlaybackState.Progress;
                UpdateCurrentChapter((long)StartPosition.TotalMilliseconds);
            }

            // Loading marks the audiobook as modified in UTC. A missing or non-positive saved
            // speed falls back to 1.0.
            Audiobook.LastModified = DateTime.UtcNow;
            Speed = Audiobook.PlaybackState != null && Audiobook.PlaybackState.Speed > 0
                ? Audiobook.PlaybackState.Speed
                : 1.0f;

            Sound.EqualizerManager.Instance.Load(Audiobook.PlaybackState?.EqualizerSerialized);

            return true;
        }

        public bool SetTrack(Guid id, Bundle extras)
        {
            try
            {
                if (Audiobook == null)
                {
                    return false;
                }

                // The id is matched against chapters first. A chapter id starts playback at that
                // chapter's start time within its file.
                var chapter = Chapters.FirstOrDefault(c => c.ID == id);

                if (chapter != null)
                {
                    return SetTrack(chapter.AudiobookFileID, chapter.StartTime);
                }

                // Otherwise the id may be a track id, accepted only with extras. Its position is
                // read as milliseconds from AUDIOBOOK_FILE_POSITION, and Bundle.GetLong gives 0
                // when that key is absent.
                if (extras != null && Tracks.Any(t => t.ID == id))
                {
                    var position = extras.GetLong(BackgroundAudioService.AUDIOBOOK_FILE_POSITION);
                    return SetTrack(id, TimeSpan.FromMilliseconds(position));
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        private bool SetTrack(Guid trackId, TimeSpan startPosition)
        {
            try
            {
                if (Audiobook == null)
                {
                    return false;
                }

                StartPosition = startPosition;

                CurrentTrack = Audiobook.Files.Find(f => f.ID == trackId);
                UpdateCurrentChapter((long)StartPosition.TotalMilliseconds);

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        public bool UpdatePlaybackState(long position)
        {
            // Returns true only when this call created the state object.
            var isNewState = Audiobook.PlaybackState == null;

            if (isNewState)
            {
                Audiobook.PlaybackState = new PlaybackState
                {
                    AudiobookID = Audiobook.ID,
                    Audiobook = Audiobook
                };
            }

            Audiobook.PlaybackState.AudiobookFileID = CurrentTrack.ID;
            Audiobook.PlaybackState.Progress = TimeSpan.FromMilliseconds(position);
            Audiobook.PlaybackState.TotalDuration = TimeSpan.FromMilliseconds(TotalDuration);
            // Total progress adds the lengths of all chapters in earlier tracks. For example,
            // chapters of 10 and 15 minutes in track one, plus a position of 2 minutes in track
            // two, give 27 minutes.
            Audiobook.PlaybackState.TotalProgress = TimeSpan.FromMilliseconds(GetPrevTracksDuration() + position);
            Audiobook.PlaybackState.Speed = Speed;

            Audiobook.PlaybackState.EqualizerSerialized = Sound.EqualizerManager.Instance.Save();

            return isNewState;
        }

        public AudiobookChapter GetNextChapter()
        {
            if (CurrentTrack == null)
            {
                // Before any track is set, the first chapter of the first track is returned.
                // Otherwise the loop stops before the last track, so the result is null for the
                // last track or for a track not in the list.
                return Tracks.First().Chapters.OrderBy(c => c.StartTime).First();
            }

            for (var i = 0; i < Tracks.Count - 1; i++)
            {
                if (Tracks[i].ID == CurrentTrack.ID)
                {
                    return Tracks[i + 1].Chapters.OrderBy(c => c.StartTime).First();
                }
            }

            return null;
        }

        public AudiobookChapter GetChapter(int i)
        {
            try
            {
                if (i < 0 || i >= Chapters.Count)
                {
                    return null;
                }

                return Chapters[i];
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        public List<AudiobookChapter> GetChapters()
        {
            // Returns a copy, so adding or removing items does not change the queue's list.
            return Chapters.ToList();
        }

        public int GetCurrentChapterNumber()
        {
            try
            {
                // Index in the flattened chapter list, or -1 when the current chapter is not in
                // it.
                return Chapters.IndexOf(CurrentChapter);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return 0;
            }
        }

        public long GetPrevTracksDuration()
        {
            long duration = 0;

            // Depends on Chapters being grouped by track in track order, since it sums until the
            // first chapter of the current track.
            foreach (var chapter in Chapters)
            {
                if (chapter.AudiobookFileID == CurrentTrack.ID)
                {
                    break;
                }

                duration += (long)(chapter.EndTime - chapter.StartTime).TotalMilliseconds;
            }

            return duration;
        }

        public long GetPrevChaptersDuration()
        {
            // The current chapter's start within its track, in milliseconds, or 0 when there is no
            // current chapter.
            return CurrentChapter != null ? (long)CurrentChapter.StartTime.TotalMilliseconds : 0;
        }

        public bool UpdateCurrentTrackDuration(TimeSpan duration)
        {
            if (CurrentTrack == null || CurrentTrack.Duration == duration)
            {
                return false;
            }

            CurrentTrack.Duration = duration;
            // The new duration becomes the end of the current track's last chapter, and the total
            // is then recomputed from the chapters.
            CurrentTrackChapters.Last().EndTime = duration;

            TotalDuration = Chapters.Sum(c => (long)(c.EndTime - c.StartTime).TotalMilliseconds);
            return true;
        }

        public bool UpdateCurrentChapter(long position)
        {
            if (CurrentTrack == null)
            {
                return false;
            }

            var prevChapterId = CurrentChapter?.ID;

            // If position is in CurrentChapter don't update
            if (CurrentChapter?.AudiobookFile.ID == CurrentTrack.ID
                && IsPositionInChapter(position, CurrentChapter, CurrentTrackChapters))
            {
                return false;
            }

            // Picks the last chapter starting at or before the position, or else the first
            // chapter. For example, chapters starting at 0, 5000 and 12000 ms with position 7000
            // select the one starting at 5000.
            CurrentChapter = CurrentTrackChapters.LastOrDefault(c => c.StartTime.TotalMilliseconds <= position)
                ?? CurrentTrackChapters.First();

            // True only when the chapter actually changed.
            return prevChapterId != CurrentChapter.ID;
        }

        private void Setup(Audiobook audiobook)
        {
            Tracks = audiobook.Files.Order().ToList();

            var chaptersTemp = new List<AudiobookChapter>();
            foreach (var file in Tracks)
                chaptersTemp.AddRange(file.Chapters.OrderBy(c => c.StartTime));

            Chapters = chaptersTemp;
            TotalDuration = Chapters.Sum(c => (long)(c.EndTime - c.StartTime).TotalMilliseconds);
        }

        private static bool IsPositionInChapter(long position, AudiobookChapter chapter, IReadOnlyList<AudiobookChapter> chapters)
        {
            if (chapter == null)
            {
                return false;
            }

            // A file with a single chapter contains every position.
            if (chapter.AudiobookFile.Chapters.Count == 1)
            {
                return true;
            }

            if (chapter.StartTime.TotalMilliseconds <= position && position < chapter.EndTime.TotalMilliseconds)
            {
                return true;
            }

            // Positions before the first chapter's start count as part of the first chapter.
            // Positions at or after the last chapter's start count as part of the last chapter,
            // even past its end.
            var isFirst = chapter.ID == chapters[0].ID;

            if (isFirst && position < chapter.StartTime.TotalMilliseconds)
            {
                return true;
            }

            var isLast = chapter.ID == chapters[chapters.Count - 1].ID;

            if (isLast && chapter.StartTime.TotalMilliseconds <= position)
            {
                return true;
            }

            return false;
        }
    }
}
