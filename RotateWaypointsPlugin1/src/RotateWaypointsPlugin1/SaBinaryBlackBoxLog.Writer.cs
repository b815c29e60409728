/*
 * Runs the background side of the black-box log: a supervisor thread that settles the log
 * directory, does one-time startup work and polls for a usable encryption envelope, and a writer
 * thread that drains the shared record queue into an encrypted segment writer. Each dequeued
 * record gets sanitized fields plus cached identity fields, is serialized into a framed binary
 * record with a payload CRC, and is written as one frame under InitLock. InitLock also guards
 * opening, rotating and closing segments. Durable flushes are batched by a two-second timer or
 * forced by Error-level records, while a status text file and a once-a-minute health record report
 * progress.
 */
using System.IO.Compression;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RotateWaypointsPlugin1
{
    internal static partial class SaBinaryBlackBoxLog
    {
        /// <summary>
        /// Loops until _shutdown. Each pass makes sure a log directory exists, runs the one-time
        /// startup work, then checks the cached encryption envelope. When the envelope is usable it
        /// signals Wake so WriterLoop can open a segment, and it stretches its own wait from 15 to
        /// 60 sleep slices.
        /// </summary>
        private static void BootstrapSupervisorLoop()
        {
            // Local rather than static, so startup retention and pending-upload resume run at most
            // once per call of this loop, and only once a log directory is known.
            bool retentionCompleted = false;
            while (!_shutdown)
            {
                // Counts sleep slices of UiLagProbeIntervalMilliseconds each, not seconds. It
                // stays at 15 while waiting for an envelope or after an error, and becomes 60 once
                // the envelope is ready.
                int delay = 15;
                try
                {
                    if (string.IsNullOrWhiteSpace(_logDirectory))
                    {
                        string dataRoot = SaBlackBoxKeyClient.ResolveBlackBoxDataRoot();
                        string fallback = System.IO.Path.Combine(dataRoot, "log_blackbox");
                        try { System.IO.Directory.CreateDirectory(fallback); } catch { }
                        // The emptiness check is repeated under InitLock, so a directory set by
                        // another thread in the meantime is kept and not replaced by the fallback.
                        lock (InitLock)
                        {
                            if (string.IsNullOrWhiteSpace(_logDirectory)) _logDirectory = fallback;
                        }
                    }
                    else
                    {
                        try { System.IO.Directory.CreateDirectory(_logDirectory); } catch { }
                    }

                    if (!retentionCompleted && !string.IsNullOrWhiteSpace(_logDirectory))
                    {
                        // Set before the work starts, so a retention run or resume that throws is
                        // not retried on later passes.
                        retentionCompleted = true;
                        WriteBootstrapStatusNoThrow("initializing", false, "background initialization started");
                        try
                        {
                            SaBlackBoxRetentionPolicy.Result retentionResult = SaBlackBoxRetentionPolicy.Run(_logDirectory, string.Empty, "startup-background", true);
                            // A cleanup record is written only when files were actually deleted; a
                            // null result or zero deletions records nothing.
                            if (retentionResult != null && retentionResult.FilesDeleted > 0)
                            {
                                Record("Plugin", "BlackBox.RetentionCleanup", Level.Warn,
                                    "trigger", retentionResult.Trigger,
                                    "filesBefore", retentionResult.FilesBefore,
                                    "bytesBefore", retentionResult.BytesBefore,
                                    "filesDeleted", retentionResult.FilesDeleted,
                                    "bytesDeleted", retentionResult.BytesDeleted,
                                    "filesAfter", retentionResult.FilesAfter,
                                    "bytesAfter", retentionResult.BytesAfter);
                            }
                        }
                        catch { }
                        try { SaBlackBoxUploadClient.ResumePendingUploadIfAny(_logDirectory, "startup-resume"); } catch { }
                    }

                    string token = string.Empty;
                    // If getting the token fails, token stays an empty string and the key refresh
                    // below is still kicked with it.
                    try { QuantumAuthState.TryGetBackgroundToken(true, out token); } catch { }

                    bool hasEnvelope = SaBlackBoxKeyClient.HasUsableCachedEnvelope();
                    if (!hasEnvelope) SaBlackBoxKeyClient.KickRefreshIfNeeded(token);

                    if (hasEnvelope)
                    {
                        delay = 60;
                        // The phase separates a pass where a writer is already open from one where
                        // only the envelope is ready and no segment exists yet.
                        WriteBootstrapStatusNoThrow(_encryptedWriter != null ? "writer-opened" : "envelope-ready", true,
                            _encryptedWriter != null ? "encrypted SBE2 writer opened" : "signed encryption envelope is ready");
                        // CompareExchange flips _bootstrapReadyLogged from 0 to 1 only once, so
                        // the ready record is written a single time even though this branch runs
                        // on every later pass.
                        if (Interlocked.CompareExchange(ref _bootstrapReadyLogged, 1, 0) == 0)
                            Record("Plugin", "BlackBox.EncryptionBootstrap", Level.Info, "ready", true, "reason", "ok", "execution", "background");
                        NotifyEncryptionKeyAvailable();
                        // Setting Wake ends WriterLoop's idle wait so it retries
                        // EnsureStreamNoLock now that a segment can be created.
                        Wake.Set();
                    }
                    else
                    {
                        string reason = SaBlackBoxKeyClient.LastFailureReason;
                        WriteBootstrapStatusNoThrow("envelope-wait", false, string.IsNullOrWhiteSpace(reason) ? "waiting for public black-box bootstrap material" : reason);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the pass is reported to the status file, and the loop
                    // carries on with the short delay.
                    WriteBootstrapStatusNoThrow("supervisor-error", false, ex.GetType().Name + ": " + ex.Message);
                }

                // Sleeping in slices and rechecking _shutdown lets the loop end within one slice
                // instead of waiting out the whole delay.
                for (int i = 0; i < delay && !_shutdown; i++)
                {
                    try { Thread.Sleep(UiLagProbeIntervalMilliseconds); } catch { }
                }
            }
        }

        /// <summary>
        /// Keeps running after _shutdown is set until _queuedCount reaches zero, so records already
        /// queued are still written. After that it finalizes the open segment and kicks an upload
        /// for it.
        /// </summary>
        private static void WriterLoop()
        {
            while (!_shutdown || Volatile.Read(ref _queuedCount) > 0)
            {
                try
                {
                    bool wrote = false;
                    int drained = 0;
                    // At most 128 records per batch, so flushing and health sampling still happen
                    // between batches under steady load.
                    while (drained < 128)
                    {
                        PendingRecord peek;
                        // The queue is only peeked here. When no segment can be opened the record
                        // stays queued, and it is dequeued only after EnsureStreamNoLock succeeds,
                        // so records wait out a missing envelope instead of being consumed.
                        if (!Queue.TryPeek(out peek)) break;
                        lock (InitLock)
                        {
                            // EnsureStreamNoLock also rotates a segment that has reached
                            // MaxFileBytes, so the size is checked before each record is written.
                            if (!EnsureStreamNoLock()) break;
                        }

                        PendingRecord rec;
                        if (Queue.TryDequeue(out rec))
                        {
                            // Decremented only on a successful dequeue, which keeps _queuedCount
                            // in step with the queue that the outer loop's exit condition relies
                            // on.
                            Interlocked.Decrement(ref _queuedCount);
                            wrote = true;
                            drained++;
                            WriteRecord(rec);
                        }
                    }

                    if (wrote)
                    {
                        // After a batch, the flush happens only if it is requested or due. The
                        // health sample may itself enqueue a record, which a later pass writes.
                        FlushWriterBatchNoThrow();
                        MaybeRecordWriterHealthNoThrow();
                    }
                    else
                    {
                        // With nothing written, records from earlier batches still get a durable
                        // flush once two seconds have passed. The thread then waits on Wake for up
                        // to UiIdleWorkMinIntervalMilliseconds.
                        FlushWriterDurableIfDueNoThrow();
                        Wake.WaitOne(UiIdleWorkMinIntervalMilliseconds);
                    }
                }
                catch (Exception ex)
                {
                    try { _lastWriteError = ex.GetType().Name + ": " + ex.Message; WriteBootstrapStatusNoThrow("writer-loop-error", false, _lastWriteError); } catch { }
                    // A short pause after an error keeps a repeating failure from spinning the
                    // loop.
                    try { Thread.Sleep(100); } catch { }
                }
            }

            // Finalize/close the single in-progress encrypted segment on shutdown so diagnostics opens it cleanly.
            try
            {
                lock (InitLock)
                {
                    if (_encryptedWriter != null)
                    {
                        try { _encryptedWriter.Flush(true); } catch { }
                        // If finalizing throws, the writer is only disposed. In both cases the
                        // fields are cleared, so status reports no current file and no open time.
                        try { _encryptedWriter.FinalizeAndClose(); }
                        catch { try { _encryptedWriter.Dispose(); } catch { } }
                        _encryptedWriter = null;
                        _currentPath = string.Empty;
                        Interlocked.Exchange(ref _currentWriterOpenedUtcTicks, 0L);
                    }
                }

                // Release the upload worker so the final segment gets uploaded.
                try { SaBlackBoxUploadClient.KickUploadIfNeeded(_logDirectory); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Under InitLock, finalizes the fields, builds the payload and a fixed header, and writes
        /// the bytes as one frame keyed by the record's sequence. Failures are counted, and once
        /// more than 16 have accumulated since the last segment open, _enabled is set to false.
        /// </summary>
        private static void WriteRecord(PendingRecord rec)
        {
            long writeStarted = Stopwatch.GetTimestamp();
            byte[] payload = null, recordBytes = null;
            try
            {
                lock (InitLock)
                {
                    // If no writer is open and none can be opened, the method returns without
                    // writing; WriterLoop has already dequeued this record.
                    if (_encryptedWriter == null && !EnsureStreamNoLock()) return;
                    rec.Fields = FinalizeFieldsForWrite(rec.Fields);
                    payload = BuildPayload(rec);
                    // The CRC covers only the payload bytes, not the header fields written before
                    // it.
                    uint crc = Crc32(payload, 0, payload.Length);
                    using (MemoryStream recordStream = new MemoryStream())
                    using (BinaryWriter recordWriter = new BinaryWriter(recordStream, Encoding.UTF8))
                    {
                        // Header fields in write order: magic, a ushort 1, a ushort 0, sequence,
                        // UTC ticks, process id, thread id, level as a byte, a zero byte, the
                        // 16-byte session GUID, payload length, CRC, then the payload itself.
                        // BinaryWriter writes all of them little-endian.
                        recordWriter.Write(RecordMagic);
                        recordWriter.Write((ushort)1);
                        recordWriter.Write((ushort)0);
                        recordWriter.Write(rec.Sequence);
                        recordWriter.Write(rec.UtcTicks);
                        recordWriter.Write(ProcessId);
                        recordWriter.Write(rec.ThreadId);
                        recordWriter.Write((byte)rec.Level);
                        recordWriter.Write((byte)0);
                        recordWriter.Write(SessionId.ToByteArray());
                        recordWriter.Write(payload.Length);
                        recordWriter.Write(crc);
                        recordWriter.Write(payload);
                        recordWriter.Flush();
                        recordBytes = recordStream.ToArray();
                    }
                    _encryptedWriter.WriteFrame(rec.Sequence, recordBytes);
                    if (!rec.IsMaintenance) Interlocked.Increment(ref _businessRecordsWritten);
                    long wrote = Interlocked.Increment(ref _writtenRecords);
                    // An Error-or-higher record sets _durableFlushRequested, so
                    // FlushWriterBatchNoThrow flushes right after this batch instead of waiting
                    // out the two-second timer.
                    if (rec.Level >= Level.Error) Interlocked.Exchange(ref _durableFlushRequested, 1);
                    if (!rec.IsMaintenance) { try { SaBlackBoxUploadClient.NotifyBusinessLogActivity(_logDirectory, rec.Level >= Level.Error); } catch { } }
                    // Status is rewritten after the first record and then on every 256th, since
                    // (wrote & 255) == 0 holds at 256, 512, 768 and so on.
                    if (wrote == 1 || (wrote & 255) == 0) WriteBootstrapStatusNoThrow("writer-active", true, "encrypted SBE2 records persisted");
                }
            }
            catch (Exception ex)
            {
                // _writeFailures is reset only when EnsureStreamNoLock opens a segment, so this
                // counts failures since the last open, not consecutive ones.
                int f = Interlocked.Increment(ref _writeFailures);
                try { _lastWriteError = ex.GetType().Name + ": " + ex.Message; WriteBootstrapStatusNoThrow("writer-error", false, _lastWriteError); } catch { }
                if (f > 16) _enabled = false;
            }
            finally
            {
                // Both buffers are zeroed in finally, whether the write succeeded or not.
                try { if (payload != null) Array.Clear(payload, 0, payload.Length); } catch { }
                try { if (recordBytes != null) Array.Clear(recordBytes, 0, recordBytes.Length); } catch { }
                // The elapsed Stopwatch ticks raise _writerMaxTicks, which the health sample reads
                // and resets to zero.
                try { UpdateMax(ref _writerMaxTicks, Stopwatch.GetTimestamp() - writeStarted); } catch { }
            }
        }

        /// <summary>
        /// Does a durable flush only when records were written since the last durable flush, and
        /// either an Error-level record asked for one or at least 2000 ms have passed since the
        /// last flush.
        /// </summary>
        private static void FlushWriterBatchNoThrow()
        {
            try
            {
                long recordCount = Interlocked.Read(ref _writtenRecords);
                if (recordCount <= Interlocked.Read(ref _lastDurableFlushedRecordCount)) return;

                // Exchange reads and clears the request in one step, so a single Error record
                // triggers at most one forced flush.
                bool flushRequested = Interlocked.Exchange(ref _durableFlushRequested, 0) != 0;
                long nowTimestamp = Stopwatch.GetTimestamp();
                long lastFlush = Interlocked.Read(ref _lastDurableFlushTimestamp);
                // Elapsed milliseconds are (now - last) * 1000 / Frequency; with Frequency
                // 10,000,000 and a 30,000,000-tick gap that gives 3000 ms, which is due. When
                // lastFlush is 0 (no flush yet), the timer never fires here, and the idle path or
                // an error request makes the first flush.
                if (!flushRequested && lastFlush > 0)
                    flushRequested = (nowTimestamp - lastFlush) * 1000.0 / Stopwatch.Frequency >= 2000.0;
                if (!flushRequested) return;

                lock (InitLock)
                {
                    if (_encryptedWriter != null) _encryptedWriter.Flush(true);
                }
                Interlocked.Exchange(ref _lastDurableFlushTimestamp, nowTimestamp);
                Interlocked.Exchange(ref _lastDurableFlushedRecordCount, recordCount);
            }
            catch { }
        }

        /// <summary>
        /// Idle-path counterpart of FlushWriterBatchNoThrow with no request flag. It flushes at
        /// once if no durable flush has happened yet, and otherwise only after 2000 ms, as long as
        /// unflushed records exist.
        /// </summary>
        private static void FlushWriterDurableIfDueNoThrow()
        {
            try
            {
                long recordCount = Interlocked.Read(ref _writtenRecords);
                if (recordCount <= Interlocked.Read(ref _lastDurableFlushedRecordCount)) return;
                if (_encryptedWriter == null) return; // no file means no need for flush spam
                long nowTimestamp = Stopwatch.GetTimestamp();
                long lastFlush = Interlocked.Read(ref _lastDurableFlushTimestamp);
                // Returns while the last flush is under two seconds old; a zero lastFlush skips
                // this check entirely.
                if (lastFlush > 0L && (nowTimestamp - lastFlush) * 1000.0 / Stopwatch.Frequency < 2000.0) return;

                lock (InitLock)
                {
                    if (_encryptedWriter != null) _encryptedWriter.Flush(true);
                }
                Interlocked.Exchange(ref _lastDurableFlushTimestamp, nowTimestamp);
                Interlocked.Exchange(ref _lastDurableFlushedRecordCount, recordCount);
            }
            catch { }
        }

        /// <summary>
        /// Emits a Health.Sample record with queue depths, drop counters and timing peaks,
        /// throttled to at most once per minute of Stopwatch time.
        /// </summary>
        private static void MaybeRecordWriterHealthNoThrow()
        {
            try
            {
                long nowTimestamp = Stopwatch.GetTimestamp();
                long last = Interlocked.Read(ref _lastWriterHealthTimestamp);
                if (last > 0L && nowTimestamp - last < Stopwatch.Frequency * 60) return; // at most once per minute
                // CompareExchange claims the sample slot: if another caller stored a newer
                // timestamp after the read above, this call returns without sampling.
                if (Interlocked.CompareExchange(ref _lastWriterHealthTimestamp, nowTimestamp, last) != last) return;

                // Exchange with 0 both reads and resets the peaks, so each sample reports the
                // maximum seen since the previous sample.
                double enqueueMaxUs = TicksToMicroseconds(Interlocked.Exchange(ref _enqueueMaxTicks, 0));
                double writerMaxMs = TicksToMilliseconds(Interlocked.Exchange(ref _writerMaxTicks, 0));

                // The sample goes through Record like any other event, so it is queued and written
                // by a later batch rather than right here.
                Record("BlackBoxRuntime", "Health.Sample", Level.Trace,
                    "bbEventClass", "observability",
                    "bbForceKeep", true,
                    "queueDepth", Volatile.Read(ref _queuedCount),
                    "queueHighWater", Volatile.Read(ref _queueHighWater),
                    "droppedTotal", Interlocked.Read(ref _dropped),
                    "droppedBusiness", Interlocked.Read(ref _droppedBusiness),
                    "droppedMaintenance", Interlocked.Read(ref _droppedMaintenance),
                    "observerQueueDepth", Volatile.Read(ref _observerWorkCount),
                    "scheduledObserverDepth", Volatile.Read(ref _scheduledObserverWorkCount),
                    "uiIdleQueueDepth", Volatile.Read(ref _uiIdleWorkCount),
                    "enqueueMaxUs", enqueueMaxUs,
                    "writerMaxMs", writerMaxMs,
                    "writtenRecords", Interlocked.Read(ref _writtenRecords));
            }
            catch { }
        }

        private static double TicksToMilliseconds(long ticks)
        {
            // Non-positive input yields 0. With Frequency 10,000,000, 25,000 ticks give 25,000 *
            // 1000 / 10,000,000 = 2.5 ms.
            return ticks <= 0 ? 0.0 : ticks * 1000.0 / Stopwatch.Frequency;
        }

        private static double TicksToMicroseconds(long ticks)
        {
            // Same conversion scaled by a million; with Frequency 10,000,000, 25,000 ticks give
            // 2500 microseconds.
            return ticks <= 0 ? 0.0 : ticks * 1000000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Lock-free maximum that ignores non-positive values. It rereads the location and retries
        /// CompareExchange until it either stores value or finds an equal or larger value already
        /// there.
        /// </summary>
        private static void UpdateMax(ref long location, long value)
        {
            if (value <= 0) return;
            long observed;
            do { observed = Interlocked.Read(ref location); if (value <= observed) return; }
            while (Interlocked.CompareExchange(ref location, value, observed) != observed);
        }

        /// <summary>
        /// Int overload of the same lock-free maximum, using Volatile.Read for the current value.
        /// </summary>
        private static void UpdateMax(ref int location, int value)
        {
            if (value <= 0) return;
            int observed;
            do { observed = Volatile.Read(ref location); if (value <= observed) return; }
            while (Interlocked.CompareExchange(ref location, value, observed) != observed);
        }

        /// <summary>
        /// Caller must hold InitLock. Returns true at once while the open writer is below
        /// MaxFileBytes. Otherwise it closes the full segment, kicks an upload, runs rotation
        /// retention, then creates a new segment and records its path and open-time counters.
        /// </summary>
        private static bool EnsureStreamNoLock()
        {
            try
            {
                if (_encryptedWriter != null && _encryptedWriter.Length < MaxFileBytes) return true;
                if (_encryptedWriter != null)
                {
                    try { _encryptedWriter.FinalizeAndClose(); }
                    catch { try { _encryptedWriter.Dispose(); } catch { } }
                    _encryptedWriter = null;
                    _currentPath = string.Empty;
                    Interlocked.Exchange(ref _currentWriterOpenedUtcTicks, 0L);
                    // The segment that was just closed is the only file that may upload. Give it a chance to upload before retention cleanup considers it eligible as oldest history.
                    try { SaBlackBoxUploadClient.KickUploadIfNeeded(_logDirectory); } catch { }
                    // Retention runs after the upload kick, so the just-closed segment gets its
                    // upload started before cleanup sees it as oldest history.
                    try { SaBlackBoxRetentionPolicy.Run(_logDirectory, string.Empty, "rotation", false); } catch { }
                }

                try { System.IO.Directory.CreateDirectory(_logDirectory); } catch { }
                string createReason;
                // When TryCreate fails, the writer is left unset and false is returned. A key
                // refresh is kicked with a background token, or with an empty string if getting
                // the token throws.
                if (!SaEncryptedBlackBoxWriter.TryCreate(_logDirectory, SessionId, out _encryptedWriter, out createReason))
                {
                    WriteBootstrapStatusNoThrow("writer-blocked", false, string.IsNullOrWhiteSpace(createReason) ? "unknown" : createReason);
                    try
                    {
                        string refreshToken;
                        QuantumAuthState.TryGetBackgroundToken(true, out refreshToken);
                        SaBlackBoxKeyClient.KickRefreshIfNeeded(refreshToken ?? string.Empty);
                    }
                    catch { try { SaBlackBoxKeyClient.KickRefreshIfNeeded(string.Empty); } catch { } }
                    return false;
                }
                _currentPath = _encryptedWriter.CurrentPath;
                // Written-record totals at open time are stored with the open time as this
                // segment's starting values.
                Interlocked.Exchange(ref _currentWriterOpenedWrittenRecords, Interlocked.Read(ref _writtenRecords));
                Interlocked.Exchange(ref _currentWriterOpenedBusinessRecordsWritten, Interlocked.Read(ref _businessRecordsWritten));
                Interlocked.Exchange(ref _currentWriterOpenedUtcTicks, DateTime.UtcNow.Ticks);

                // Make the segment visible/uploadable as soon as its private header exists.
                try { _encryptedWriter.Flush(false); } catch { }
                WriteBootstrapStatusNoThrow("writer-opened", true, "encrypted SBE2 writer opened");
                // A successful open resets the failure count, so WriteRecord's limit of 16 applies
                // to failures since this open.
                _writeFailures = 0;
                _lastWriteError = string.Empty;
                return true;
            }
            catch
            {
                // Any exception leaves no writer and an empty path, so the next call starts over
                // with a fresh TryCreate.
                try { if (_encryptedWriter != null) _encryptedWriter.Dispose(); } catch { }
                _encryptedWriter = null;
                _currentPath = string.Empty;
                Interlocked.Exchange(ref _currentWriterOpenedUtcTicks, 0L);
                return false;
            }
        }

        /// <summary>
        /// Builds a CRLF-separated key=value snapshot of the writer state and writes it, with a UTC
        /// timestamp and two content flags, to BootstrapStatusFileName in the log directory as
        /// UTF-8 without a byte order mark. Identical text is skipped if it was stored less than 30
        /// seconds ago, and every error is swallowed.
        /// </summary>
        private static void WriteBootstrapStatusNoThrow(string phase, bool ready, string reason)
        {
            try
            {
                // Each value goes through SafeStatusText so embedded line breaks cannot split a
                // key=value line and every value has a bounded length.
                string safePhase = SafeStatusText(phase, 96);
                string safeReason = SafeStatusText(reason, 1024);
                long currentBytes = 0L;
                string currentName = string.Empty;
                try
                {
                    currentName = string.IsNullOrWhiteSpace(_currentPath) ? string.Empty : System.IO.Path.GetFileName(_currentPath);
                    // With no open writer, the size comes from the file at _currentPath, if that
                    // file still exists.
                    if (_encryptedWriter != null) currentBytes = _encryptedWriter.Length;
                    else if (!string.IsNullOrWhiteSpace(_currentPath) && System.IO.File.Exists(_currentPath)) currentBytes = new System.IO.FileInfo(_currentPath).Length;
                }
                catch { }
                int queue = 0;
                try { queue = Volatile.Read(ref _queuedCount); } catch { }

                string text = "phase=" + safePhase + "\r\n"
                    + "ready=" + (ready ? "yes" : "no") + "\r\n"
                    + "reason=" + safeReason + "\r\n"
                    + "plugin=" + SafeStatusText(_pluginName, 128) + "\r\n"
                    + "version=" + SafeStatusText(_pluginVersion, 128) + "\r\n"
                    + "process_id=" + ProcessId.ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "records_enqueued=" + Interlocked.Read(ref _seq).ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "records_written=" + Interlocked.Read(ref _writtenRecords).ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "business_records_enqueued=" + Interlocked.Read(ref _businessRecordsEnqueued).ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "business_records_written=" + Interlocked.Read(ref _businessRecordsWritten).ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "maintenance_records_enqueued=" + Interlocked.Read(ref _maintenanceRecordsEnqueued).ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "queue_count=" + queue.ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "records_dropped=" + Interlocked.Read(ref _dropped).ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "write_failures=" + _writeFailures.ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "current_file=" + SafeStatusText(currentName, 260) + "\r\n"
                    + "current_file_bytes=" + currentBytes.ToString(CultureInfo.InvariantCulture) + "\r\n"
                    + "data_root=" + SafeStatusText(SaBlackBoxKeyClient.ResolveBlackBoxDataRoot(), 512) + "\r\n"
                    + "log_directory=" + SafeStatusText(_logDirectory, 512) + "\r\n"
                    + "bootstrap_endpoint=" + SafeStatusText(SaBlackBoxKeyClient.GetBootstrapEndpointForStatus(), 512) + "\r\n"
                    + "last_write_error=" + SafeStatusText(_lastWriteError, 1024);

                lock (BootstrapStatusLock)
                {
                    long now = DateTime.UtcNow.Ticks;
                    // The comparison uses the text without the timestamp, so a changed phase or
                    // counter is written at once, while unchanged text is rewritten at most every
                    // 30 seconds.
                    if (string.Equals(text, _lastBootstrapStatus, StringComparison.Ordinal)
                        && now - _lastBootstrapStatusUtcTicks < TimeSpan.FromSeconds(30).Ticks)
                        return;
                    _lastBootstrapStatus = text;
                    _lastBootstrapStatusUtcTicks = now;
                    // The cache fields are updated before this check, so with no log directory the
                    // same text is not retried within the 30-second window.
                    if (string.IsNullOrWhiteSpace(_logDirectory)) return;
                    System.IO.Directory.CreateDirectory(_logDirectory);
                    string path = System.IO.Path.Combine(_logDirectory, BootstrapStatusFileName);
                    string privateStatus = "generated_at_utc="
                        + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\r\n"
                        + text + "\r\n"
                        + "contains_business_event_data=" + (Interlocked.Read(ref _businessRecordsEnqueued) > 0L ? "yes" : "no") + "\r\n"
                        + "contains_secret_material=no\r\n";
                    System.IO.File.WriteAllText(path, privateStatus, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// <summary>
        /// Null becomes empty, and CR, LF and NUL become spaces. The result is trimmed, then cut to
        /// maxChars characters, so "a\r\nb" becomes "a  b". Any exception yields an empty string.
        /// </summary>
        private static string SafeStatusText(string value, int maxChars)
        {
            try
            {
                string s = value ?? string.Empty;
                s = s.Replace("\r", " ").Replace("\n", " ").Replace("\0", " ").Trim();
                if (s.Length > maxChars) s = s.Substring(0, maxChars);
                return s;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Payload layout: feature, event name, a ushort field count (0 for null Fields), then each
        /// key followed by its value, all through WriteString.
        /// </summary>
        private static byte[] BuildPayload(PendingRecord rec)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                WriteString(bw, rec.Feature);
                WriteString(bw, rec.EventName);
                bw.Write((ushort)(rec.Fields != null ? rec.Fields.Count : 0));
                if (rec.Fields != null)
                {
                    for (int i = 0; i < rec.Fields.Count; i++) { WriteString(bw, rec.Fields[i].Key); WriteString(bw, rec.Fields[i].Value); }
                }
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Turns a flat key, value, key, value array into pairs. A trailing unpaired element is
        /// ignored, so { "a", 1, "b" } yields one pair. Keys and values are length-limited.
        /// </summary>
        private static List<FieldPair> BuildFields(object[] fields)
        {
            List<FieldPair> list = new List<FieldPair>();
            try
            {
                if (fields == null) return list;
                for (int i = 0; i + 1 < fields.Length; i += 2)
                {
                    string key = Convert.ToString(fields[i], CultureInfo.InvariantCulture) ?? "";
                    string val = ConvertField(fields[i + 1]);
                    // An empty key is named after its array index: { "", 5 } produces key
                    // "field0", and a second empty key at index 2 would be "field2".
                    if (key.Length == 0) key = "field" + i.ToString(CultureInfo.InvariantCulture);
                    list.Add(new FieldPair { Key = SafeShort(key, 128), Value = SafeShort(val, MaxStringBytes) });
                }
            }
            catch { }
            // If a conversion throws partway through, the pairs built before it are returned.
            return list;
        }

        /// <summary>
        /// Copies the fields into a new list, skipping null entries, re-limiting keys to 128, and
        /// passing each value through SanitizeFieldValue with its key before truncating it to
        /// MaxStringBytes. Identity fields are appended last, so they always follow the record's
        /// own fields.
        /// </summary>
        private static List<FieldPair> FinalizeFieldsForWrite(List<FieldPair> fields)
        {
            List<FieldPair> result = new List<FieldPair>();
            try
            {
                if (fields != null)
                {
                    for (int i = 0; i < fields.Count; i++)
                    {
                        FieldPair field = fields[i];
                        if (field == null) continue;
                        string key = SafeShort(field.Key, 128);
                        string value = SanitizeFieldValue(key, field.Value ?? string.Empty);
                        result.Add(new FieldPair { Key = key, Value = SafeShort(value, MaxStringBytes) });
                    }
                }
            }
            catch { }

            try { AppendBlackBoxIdentityFields(result); } catch { }
            return result;
        }

        /// <summary>
        /// Public entry to the identity fields. If resolving throws, it returns a minimal
        /// case-insensitive set holding error markers plus the session and process ids.
        /// </summary>
        public static Dictionary<string, string> GetCommercialIdentityFields()
        {
            try { return ResolveCommercialIdentityFields(); }
            catch { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "bbAuthState", "identity-error" }, { "bbIdentitySource", "error" }, { "bbUserKey", "unknown" }, { "bbSessionId", SessionId.ToString("N") }, { "bbProcessId", ProcessId.ToString(CultureInfo.InvariantCulture) } }; }
        }

        private static void AppendBlackBoxIdentityFields(List<FieldPair> result)
        {
            if (result == null) return;
            Dictionary<string, string> identity = ResolveCommercialIdentityFields();
            foreach (KeyValuePair<string, string> pair in identity)
                if (!string.IsNullOrWhiteSpace(pair.Key)) result.Add(new FieldPair { Key = SafeShort(pair.Key, 128), Value = SafeShort(pair.Value ?? string.Empty, MaxStringBytes) });
        }

        /// <summary>
        /// Reads identity from the session and license JSON files under the resolved root and keeps
        /// only hashed identifiers. The result is cached for 10 seconds under IdentityLock, and
        /// callers always get a copy, so changes they make never reach the cache.
        /// </summary>
        private static Dictionary<string, string> ResolveCommercialIdentityFields()
        {
            long now = DateTime.UtcNow.Ticks;
            lock (IdentityLock)
            {
                if (_identityCache != null && _identityCache.Count > 0 && _identityCacheUntilUtcTicks > now)
                    return new Dictionary<string, string>(_identityCache, StringComparer.OrdinalIgnoreCase);
            }

            Dictionary<string, string> f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string root = ResolveMissionPlannerRoot();
            string sessionPath = string.Empty, licensePath = string.Empty;
            try { sessionPath = System.IO.Path.Combine(root, "sa.session.json"); } catch { }
            try { licensePath = System.IO.Path.Combine(root, "sa.license.json"); } catch { }

            string sessionData = SafeReadText(sessionPath);
            string licenseData = SafeReadText(licensePath);
            // FirstNonEmpty takes the candidate keys in the order listed, so the session file wins
            // over the license file where both are checked.
            string email = FirstNonEmpty(JsonGetSimple(sessionData, "email"), JsonGetSimple(licenseData, "email"), JsonGetSimple(licenseData, "user_email"), JsonGetSimple(licenseData, "userEmail"));
            string accessToken = FirstNonEmpty(JsonGetSimple(sessionData, "token"), JsonGetSimple(sessionData, "accessToken"), JsonGetSimple(sessionData, "access_token"));
            string userId = FirstNonEmpty(JsonGetSimple(sessionData, "uid"), JsonGetSimple(sessionData, "userId"), JsonGetSimple(sessionData, "user_id"), JsonGetSimple(sessionData, "id"), JsonGetSimple(licenseData, "uid"), JsonGetSimple(licenseData, "userId"), JsonGetSimple(licenseData, "user_id"), JsonGetSimple(licenseData, "accountId"), JsonGetSimple(licenseData, "account_id"), JsonGetSimple(licenseData, "sub"), JsonGetSimple(licenseData, "subject"));
            string licenseId = FirstNonEmpty(JsonGetSimple(licenseData, "licenseId"), JsonGetSimple(licenseData, "license_id"), JsonGetSimple(licenseData, "jti"), JsonGetSimple(licenseData, "serial"));

            string source = "unknown";
            string identityMaterial = string.Empty;
            // Priority is userId, then email, then token, then license id. The source name is
            // prefixed so equal strings from different sources give different keys; email is
            // trimmed and lowercased, so " A@B " becomes "email|a@b".
            if (!string.IsNullOrWhiteSpace(userId)) { source = "userId"; identityMaterial = "userId|" + userId.Trim(); }
            else if (!string.IsNullOrWhiteSpace(email)) { source = "email"; identityMaterial = "email|" + email.Trim().ToLowerInvariant(); }
            else if (!string.IsNullOrWhiteSpace(accessToken)) { source = "token"; identityMaterial = "token|" + accessToken.Trim(); }
            else if (!string.IsNullOrWhiteSpace(licenseId)) { source = "license"; identityMaterial = "license|" + licenseId.Trim(); }

            bool hasToken = !string.IsNullOrWhiteSpace(accessToken);
            // This tests whether the license file has any text, not whether a license id was
            // found.
            bool hasLicense = !string.IsNullOrWhiteSpace(licenseData);
            f["bbSchema"] = "blackbox-commercial-identity-v1";
            f["bbEventSchemaVersion"] = InterpretationSchemaVersion;
            f["bbFeatureCatalogVersion"] = FeatureCatalogVersion;
            f["bbSourceMapId"] = SourceMapId;
            f["bbPluginVersion"] = _pluginVersion ?? string.Empty;
            try { f["bbPluginDllSha256"] = SaClientBuildInfo.DllSha256 ?? string.Empty; } catch { f["bbPluginDllSha256"] = string.Empty; }
            f["bbSessionId"] = SessionId.ToString("N");
            f["bbProcessId"] = ProcessId.ToString(CultureInfo.InvariantCulture);
            // Logged-in needs a token; otherwise any license file text gives license-only; with
            // neither the state is anonymous.
            f["bbAuthState"] = hasToken ? "logged-in" : (hasLicense ? "license-only" : "anonymous");
            f["bbIdentitySource"] = source;
            // Each present value is passed through Fingerprint and prefixed with "sha256:". A
            // missing value gives an empty string, and bbUserKey falls back to "unknown".
            f["bbUserKey"] = string.IsNullOrWhiteSpace(identityMaterial) ? "unknown" : "sha256:" + Fingerprint(identityMaterial);
            f["bbUserIdHash"] = string.IsNullOrWhiteSpace(userId) ? "" : "sha256:" + Fingerprint(userId);
            f["bbEmailHash"] = string.IsNullOrWhiteSpace(email) ? "" : "sha256:" + Fingerprint(email.Trim().ToLowerInvariant());
            f["bbTokenHash"] = string.IsNullOrWhiteSpace(accessToken) ? "" : "sha256:" + Fingerprint(accessToken);
            f["bbLicenseHash"] = string.IsNullOrWhiteSpace(licenseId) ? "" : "sha256:" + Fingerprint(licenseId);
            f["bbSessionFile"] = System.IO.File.Exists(sessionPath) ? "present" : "missing";
            f["bbLicenseFile"] = System.IO.File.Exists(licensePath) ? "present" : "missing";

            lock (IdentityLock)
            {
                _identityCache = new Dictionary<string, string>(f, StringComparer.OrdinalIgnoreCase);
                // Expiry is measured from the time of storing, not from the start of this call,
                // and is 10 seconds.
                _identityCacheUntilUtcTicks = DateTime.UtcNow.AddSeconds(10).Ticks;
            }
            return new Dictionary<string, string>(f, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns file text, or an empty string for a blank path, a missing file or any error. The
        /// session, license and public-key file names are read only through
        /// SaAuthorizationIntegrityGuard.TryReadProtectedText, whose failure also yields an empty
        /// string; other paths are read as plain UTF-8.
        /// </summary>
        private static string SafeReadText(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return string.Empty;
                string fileName = System.IO.Path.GetFileName(path);
                if (string.Equals(fileName, "sa.session.json", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "sa.license.json", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "sa_license_public.pem", StringComparison.OrdinalIgnoreCase))
                {
                    string protectedText, protectReason;
                    return SaAuthorizationIntegrityGuard.TryReadProtectedText(path, out protectedText, out protectReason)
                        ? protectedText
                        : string.Empty;
                }
                return System.IO.File.ReadAllText(path, Encoding.UTF8);
            }
            catch { return string.Empty; }
        }
    }
}
