/*
 * Provides two dedicated thread-based executors and a result holder for the hybrid runtime. The
 * CPU pool keeps a fixed set of threads alive and wakes them all for each batch through a
 * generation counter kept under one lock. Workers claim indices with an atomic counter, and the
 * last worker to finish stamps the end time and signals the batch. A semaphore admits one batch at
 * a time, and the batch handle receives the callback that releases it. The model lane runs queued
 * delegates one by one on a single thread, in enqueue order, and reports each outcome through a
 * task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace MissionPlanner.Plugins
{
    /// <summary>
    /// Persistent CPU workers used by the hybrid runtime. Each batch is shared by
    /// all workers, which pull indices one at a time until the batch is exhausted,
    /// avoiding a thread handoff per short loop.
    /// </summary>
    internal sealed class DeterministicCpuWorkerPool93 : IDisposable
    {
        private readonly Thread[] _workers;
        private readonly object _sync = new object();
        /// <summary>
        /// Admits one batch at a time. Begin takes it, then either releases it on failure or hands
        /// the release delegate to the batch handle.
        /// </summary>
        private readonly SemaphoreSlim _submissionGate = new SemaphoreSlim(1, 1);
        private QuantumCpuBatchHandle93 _currentBatch;
        /// <summary>
        /// Bumped once per published batch. Each worker compares it with the last value it saw to
        /// tell a new batch from a spurious wake-up.
        /// </summary>
        private int _generation;
        private bool _disposed;

        public DeterministicCpuWorkerPool93(int workerCount)
        {
            // A count of zero or less still yields one worker, so 0 becomes 1.
            int resolved = Math.Max(1, workerCount);
            _workers = new Thread[resolved];
            for (int i = 0; i < resolved; i++)
            {
                Thread worker = new Thread(WorkerLoop);
                worker.IsBackground = true;
                worker.Name = "Quantum93-CPU-" + i.ToString();
                worker.Priority = ThreadPriority.Normal;
                try { worker.SetApartmentState(ApartmentState.MTA); } catch { }
                _workers[i] = worker;
                worker.Start();
            }
        }

        public int WorkerCount
        {
            get { return _workers.Length; }
        }

        public QuantumCpuBatchHandle93 Begin(
            int startIndex,
            int count,
            Action<int> body,
            CancellationToken cancellationToken,
            long workUnits)
        {
            if (_disposed) throw new ObjectDisposedException("DeterministicCpuWorkerPool93");
            if (body == null) throw new ArgumentNullException("body");
            if (count < 0) throw new ArgumentOutOfRangeException("count");

            // Preserve a simple, deterministic contract: one persistent batch in
            // flight.
            _submissionGate.Wait(cancellationToken);
            // Records whether the gate release has passed to the handle. If construction or the
            // disposed check throws, the finally block releases the gate so later Begin calls do
            // not block forever.
            bool handedOff = false;
            try
            {
                var batch = new QuantumCpuBatchHandle93(startIndex, count, body, cancellationToken, workUnits, _workers.Length,
                    delegate(){ _submissionGate.Release(); });
                // Empty batches complete at once without waking workers: they have zero duration,
                // no remaining workers, and Done is already set.
                if (count == 0)
                {
                    batch.StartTimestamp = Stopwatch.GetTimestamp();
                    batch.EndTimestamp = batch.StartTimestamp;
                    batch.RemainingWorkers = 0;
                    batch.Done.Set();
                    handedOff = true;
                    return batch;
                }

                lock (_sync)
                {
                    if (_disposed) throw new ObjectDisposedException("DeterministicCpuWorkerPool93");
                    batch.StartTimestamp = Stopwatch.GetTimestamp();
                    _currentBatch = batch;
                    // The batch is published and the generation bumped under the same lock. A
                    // woken worker therefore reads the batch that matches the generation it saw.
                    _generation++;
                    handedOff = true;
                    Monitor.PulseAll(_sync);
                }

                return batch;
            }
            finally
            {
                if (!handedOff) _submissionGate.Release();
            }
        }

        private void WorkerLoop()
        {
            // Starts at 0, matching the pool's initial generation, so a fresh worker sleeps until
            // the first Begin.
            int seenGeneration = 0;
            while (true)
            {
                QuantumCpuBatchHandle93 batch;
                lock (_sync)
                {
                    while (!_disposed && seenGeneration == _generation)
                        Monitor.Wait(_sync);
                    // Disposal takes precedence over a pending generation, so a worker woken by
                    // both exits without running the batch.
                    if (_disposed) return;
                    seenGeneration = _generation;
                    batch = _currentBatch;
                }

                if (batch != null)
                {
                    try
                    {
                        while (true)
                        {
                            // Cancellation is checked before each claim. The resulting
                            // OperationCanceledException is recorded like any other error.
                            batch.CancellationToken.ThrowIfCancellationRequested();
                            // Interlocked.Increment gives each worker a distinct offset. Once
                            // offsets reach Count, every worker stops, so each index runs at most
                            // once.
                            int relative = Interlocked.Increment(ref batch.NextRelative);
                            if (relative >= batch.Count) break;
                            batch.Body(batch.StartIndex + relative);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the first exception is kept. The failing worker stops claiming
                        // indices, but the other workers keep draining the batch.
                        Interlocked.CompareExchange(ref batch.Error, ex, null);
                    }
                    finally
                    {
                        // Each worker decrements once per batch it picks up. The worker that
                        // reaches zero stamps the end time and signals Done, so Done means every
                        // worker has left the body.
                        if (Interlocked.Decrement(ref batch.RemainingWorkers) == 0)
                        {
                            batch.EndTimestamp = Stopwatch.GetTimestamp();
                            batch.Done.Set();
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                Monitor.PulseAll(_sync);
            }

            // Waits up to 250 ms per worker. A worker still inside a long body is left running as
            // a background thread.
            for (int i = 0; i < _workers.Length; i++)
            {
                try
                {
                    if (_workers[i] != null && _workers[i].IsAlive)
                        _workers[i].Join(250);
                }
                catch { }
            }

            _submissionGate.Dispose();
        }
    }

    /// <summary>
    /// Dedicated execution lane that runs queued work items one at a time, in
    /// submission order, on a single background thread.
    /// </summary>
    internal sealed class DeterministicModelLane93 : IDisposable
    {
        private interface IModelWorkItem93
        {
            void Execute();
        }

        private sealed class ModelWorkItem93<T> : IModelWorkItem93
        {
            private readonly Func<T> _work;
            private readonly CancellationToken _cancellationToken;
            private readonly TaskCompletionSource<T> _completion;

            public ModelWorkItem93(Func<T> work, CancellationToken cancellationToken)
            {
                _work = work;
                _cancellationToken = cancellationToken;
                // Continuations run asynchronously, so awaiting code never executes on the lane
                // thread or delays the next item.
                _completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public Task<T> Task
            {
                get { return _completion.Task; }
            }

            public void Execute()
            {
                // Items cancelled while still queued are skipped. The delegate takes no token, so
                // once it starts it stops early only if it throws OperationCanceledException
                // itself.
                if (_cancellationToken.IsCancellationRequested)
                {
                    _completion.TrySetCanceled();
                    return;
                }

                try
                {
                    T value = _work();
                    _completion.TrySetResult(value);
                }
                catch (OperationCanceledException)
                {
                    _completion.TrySetCanceled();
                }
                catch (Exception ex)
                {
                    _completion.TrySetException(ex);
                }
            }
        }

        private readonly Thread _worker;
        private readonly object _sync = new object();
        private readonly Queue<IModelWorkItem93> _queue = new Queue<IModelWorkItem93>();
        private bool _disposed;

        public DeterministicModelLane93()
        {
            _worker = new Thread(WorkerLoop);
            _worker.IsBackground = true;
            _worker.Name = "Quantum93-Model-Lane";
            _worker.Priority = ThreadPriority.Normal;
            try { _worker.SetApartmentState(ApartmentState.MTA); } catch { }
            _worker.Start();
        }

        public Task<T> Enqueue<T>(Func<T> work, CancellationToken cancellationToken)
        {
            if (work == null) throw new ArgumentNullException("work");
            ModelWorkItem93<T> item = new ModelWorkItem93<T>(work, cancellationToken);
            lock (_sync)
            {
                if (_disposed) throw new ObjectDisposedException("DeterministicModelLane93");
                _queue.Enqueue(item);
                // A single Pulse is enough because only one thread ever waits on this lock.
                Monitor.Pulse(_sync);
            }
            return item.Task;
        }

        private void WorkerLoop()
        {
            while (true)
            {
                IModelWorkItem93 item;
                lock (_sync)
                {
                    while (!_disposed && _queue.Count == 0)
                        Monitor.Wait(_sync);
                    // After disposal the loop keeps running until the queue is empty, so items
                    // accepted before Dispose still complete.
                    if (_disposed && _queue.Count == 0) return;
                    item = _queue.Dequeue();
                }
                item.Execute();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                Monitor.PulseAll(_sync);
            }
            try
            {
                // Waits at most 500 ms. If draining takes longer, the background thread finishes
                // on its own.
                if (_worker.IsAlive) _worker.Join(500);
            }
            catch { }
        }
    }

    /// <summary>
    /// Plain result holder with public fields and no behaviour. Whatever code fills it decides what
    /// each field holds.
    /// </summary>
    internal sealed class QuantumHybridCandidateRanking
    {
        public int[] CandidateIds;
        public bool UsedGpu;
        public int EvaluatedCandidateCount;
        public string BackendDescription;
    }
}
