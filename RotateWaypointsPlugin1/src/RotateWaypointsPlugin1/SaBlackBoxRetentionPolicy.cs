/*
 * Prunes black-box log files matching .sabe, .sabpart and .sabb in the top level of one directory,
 * always sparing the active file. Run collects entries through Collect, sorts them oldest first,
 * then makes three passes: stale partial files, files past the age limit, and finally oldest-first
 * removal until the count and byte caps hold. The second and third passes never go below a floor
 * of kept files. Delete marks each removed entry so later passes and the counting helpers skip it.
 * Runs are throttled unless forced, and an overlapping call returns at once instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace RotateWaypointsPlugin1
{
    internal static class SaBlackBoxRetentionPolicy
    {
        /// <summary>
        /// A 256 MiB cap on remaining bytes, enforced only by the third pass together with the
        /// file-count cap.
        /// </summary>
        private const long MaxDirectoryBytes = 256L * 1024L * 1024L;
        private const int MaxContainerFiles = 64;
        /// <summary>
        /// Floor for the age and size passes; the stale-partial pass ignores it, so fewer files
        /// than this can remain.
        /// </summary>
        private const int MinimumNewestFilesToKeep = 8;
        private const int MaximumAgeDays = 45;
        private const int StalePartialDays = 7;
        private const int MinimumRunIntervalMinutes = 10;
        private static readonly object Sync = new object();
        /// <summary>
        /// Ticks of the last started run, accessed through Interlocked; zero means no run yet,
        /// which disables the throttle.
        /// </summary>
        private static long _lastRunUtcTicks;
        /// <summary>
        /// Set to 1 while a run is in progress and used as a non-blocking gate through
        /// CompareExchange.
        /// </summary>
        private static int _running;

        internal sealed class Result
        {
            public int FilesBefore;
            public long BytesBefore;
            public int FilesDeleted;
            public long BytesDeleted;
            public int FilesAfter;
            public long BytesAfter;
            public string Trigger;
        }

        private sealed class Entry
        {
            /// <summary>
            /// Deleted is set only by Delete, once the file is confirmed gone.
            /// </summary>
            public string Path;
            public long Length;
            public DateTime LastWriteTimeUtc;
            public bool IsPartial;
            public bool Deleted;
        }

        /// <summary>
        /// Every early return yields a Result with all counts zero and only Trigger filled.
        /// </summary>
        internal static Result Run(string logDirectory, string activePath, string trigger, bool force)
        {
            Result result = new Result { Trigger = trigger ?? string.Empty };
            if (string.IsNullOrWhiteSpace(logDirectory) || !Directory.Exists(logDirectory))
                return result;

            long now = DateTime.UtcNow.Ticks;
            if (!force)
            {
                // Example: if the last run started 6 minutes ago, 6 is below 10, so the call does
                // nothing.
                long last = Interlocked.Read(ref _lastRunUtcTicks);
                if (last > 0L && new TimeSpan(now - last).TotalMinutes < MinimumRunIntervalMinutes)
                    return result;
            }

            // A losing caller returns before the try, so the finally block cannot clear the flag
            // owned by the running call.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                return result;

            try
            {
                lock (Sync)
                {
                    // The timestamp is recorded when a run starts, so a run that later throws
                    // still counts for the throttle.
                    Interlocked.Exchange(ref _lastRunUtcTicks, now);
                    string active = Normalize(activePath);
                    List<Entry> entries = Collect(logDirectory, active);
                    FillTotals(entries, out result.FilesBefore, out result.BytesBefore);

                    DateTime nowUtc = DateTime.UtcNow;
                    // Ascending order by last write time puts the oldest files first, so every
                    // pass removes the oldest candidates first.
                    entries.Sort(
                        delegate(Entry a, Entry b)
                        {
                            return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);
                        });

                    for (int i = 0; i < entries.Count; ++i)
                    {
                        Entry entry = entries[i];
                        if (entry.Deleted)
                            continue;
                        if (entry.IsPartial && (nowUtc - entry.LastWriteTimeUtc).TotalDays >= StalePartialDays)
                            Delete(entry, result);
                    }

                    int remainingCount = CountRemaining(entries);
                    // Example: with 10 files all older than 45 days, the oldest 2 are deleted and
                    // the loop stops at 8.
                    for (int i = 0; i < entries.Count && remainingCount > MinimumNewestFilesToKeep; ++i)
                    {
                        Entry entry = entries[i];
                        if (entry.Deleted)
                            continue;
                        if ((nowUtc - entry.LastWriteTimeUtc).TotalDays >= MaximumAgeDays)
                        {
                            if (Delete(entry, result))
                                --remainingCount;
                        }
                    }

                    long remainingBytes = SumRemainingBytes(entries);
                    remainingCount = CountRemaining(entries);
                    for (int i = 0; i < entries.Count; ++i)
                    {
                        // Stops at the floor, or once both caps hold. Example: 70 files totalling
                        // 100 MB exceed the 64-file cap, so the oldest are removed until 64
                        // remain.
                        if (remainingCount <= MinimumNewestFilesToKeep ||
                            (remainingCount <= MaxContainerFiles && remainingBytes <= MaxDirectoryBytes))
                            break;

                        Entry entry = entries[i];
                        if (entry.Deleted)
                            continue;
                        // Partial files written less than a day ago are never removed by this
                        // pass.
                        if (entry.IsPartial && (nowUtc - entry.LastWriteTimeUtc).TotalDays < 1.0)
                            continue;

                        long length = entry.Length;
                        if (Delete(entry, result))
                        {
                            --remainingCount;
                            // The running total is reduced by the deleted length rather than
                            // re-summed.
                            remainingBytes = Math.Max(0L, remainingBytes - length);
                        }
                    }

                    result.FilesAfter = CountRemaining(entries);
                    result.BytesAfter = SumRemainingBytes(entries);
                    return result;
                }
            }
            catch
            {
                return result;
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private static List<Entry> Collect(string directory, string normalizedActive)
        {
            List<Entry> entries = new List<Entry>();
            string[] patterns = new string[] { "*.sabe", "*.sabpart", "*.sabb" };
            // Each pattern is listed separately; if listing fails for one pattern, only that
            // pattern's files are skipped.
            for (int p = 0; p < patterns.Length; ++p)
            {
                string[] paths;
                try
                {
                    paths = Directory.GetFiles(directory, patterns[p], SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                for (int i = 0; i < paths.Length; ++i)
                {
                    // A file that cannot be inspected is left out silently and is never a deletion
                    // candidate.
                    try
                    {
                        string normalized = Normalize(paths[i]);
                        // The active file is matched by full path, ignoring case; a blank active
                        // path excludes nothing.
                        if (!string.IsNullOrWhiteSpace(normalizedActive) &&
                            string.Equals(normalized, normalizedActive, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        FileInfo info = new FileInfo(paths[i]);
                        entries.Add(new Entry
                        {
                            Path = paths[i],
                            Length = Math.Max(0L, info.Length),
                            LastWriteTimeUtc = info.LastWriteTimeUtc,
                            IsPartial = paths[i].EndsWith(".sabpart", StringComparison.OrdinalIgnoreCase)
                        });
                    }
                    catch
                    {
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Returns true only when the file is absent after the attempt; a file that was already
        /// missing still counts, and its recorded length is added to BytesDeleted.
        /// </summary>
        private static bool Delete(Entry entry, Result result)
        {
            try
            {
                if (entry == null || entry.Deleted || string.IsNullOrWhiteSpace(entry.Path))
                    return false;
                if (File.Exists(entry.Path))
                    File.Delete(entry.Path);
                if (File.Exists(entry.Path))
                    return false;
                entry.Deleted = true;
                ++result.FilesDeleted;
                result.BytesDeleted += Math.Max(0L, entry.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static int CountRemaining(List<Entry> entries)
        {
            int count = 0;
            for (int i = 0; i < entries.Count; ++i)
            {
                if (!entries[i].Deleted)
                    ++count;
            }
            return count;
        }

        private static long SumRemainingBytes(List<Entry> entries)
        {
            long bytes = 0L;
            for (int i = 0; i < entries.Count; ++i)
            {
                if (!entries[i].Deleted)
                    bytes += Math.Max(0L, entries[i].Length);
            }
            return bytes;
        }

        private static void FillTotals(List<Entry> entries, out int count, out long bytes)
        {
            // Totals cover every collected entry, taken before any deletion.
            count = entries.Count;
            bytes = 0L;
            for (int i = 0; i < entries.Count; ++i)
                bytes += Math.Max(0L, entries[i].Length);
        }

        /// <summary>
        /// Yields the full path, an empty string for blank input, or the raw input when GetFullPath
        /// throws.
        /// </summary>
        private static string Normalize(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFullPath(path);
            }
            catch
            {
                return path ?? string.Empty;
            }
        }
    }
}
