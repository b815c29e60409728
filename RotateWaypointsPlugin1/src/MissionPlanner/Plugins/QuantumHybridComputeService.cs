/*
 * Ranks candidate polylines by how badly they break geometric rules. Each candidate is a run of 3D
 * points in one flat coordinate array. Scoring runs on the CPU, or is split between the CPU and a
 * GPU runtime when the shared balancing object allows it. One process-wide instance holds at most
 * one GPU runtime, created at most once, either by a background warmup thread or by the first
 * ranking call that needs it. GPU results are spot-checked against the CPU scorer, and a mismatch
 * or exception sends the affected candidates back to the CPU. BeginCalculation resets the status
 * and may start warmup; the ranking methods then publish a backend description that LastStatus and
 * GetConfiguredStatusText return.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MissionPlanner.Plugins
{
    internal sealed class QuantumHybridComputeService : IDisposable
    {
        /// <summary>
        /// Created when the type is first used. The constructor subscribes to ProcessExit so the
        /// GPU runtime is released at process shutdown.
        /// </summary>
        private static readonly QuantumHybridComputeService _shared = new QuantumHybridComputeService();
        /// <summary>
        /// Guards the status strings, the warmup thread reference and _disposed. It is held only
        /// for short field updates, never across scoring work.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Serializes creation, use and disposal of the GPU runtime. When both locks are needed
        /// this one is taken first and _sync second, in the warmup thread, the ranking methods and
        /// Dispose.
        /// </summary>
        private readonly object _gpuSync = new object();
        /// <summary>
        /// Null until TryGetGpuRuntime succeeds, and null again after DisposeGpuRuntime. It is read
        /// and written only while _gpuSync is held.
        /// </summary>
        private QuantumGpuRuntime _gpuRuntime;
        /// <summary>
        /// Set before the first creation attempt and never cleared, so a runtime that failed or was
        /// disposed is not recreated. It is volatile because GetConfiguredStatusText reads it under
        /// _sync rather than _gpuSync.
        /// </summary>
        private volatile bool _gpuInitializationAttempted;
        private string _lastStatus;
        /// <summary>
        /// Device name reported by the GPU runtime. BeginCalculation clears it, warmup or a
        /// successful GPU ranking sets it, and MarkDirectModelAccepted reads it.
        /// </summary>
        private string _activeGpuDeviceName;
        /// <summary>
        /// Kept so BeginGpuWarmup can refuse to start a second warmup while one is still alive.
        /// </summary>
        private Thread _gpuWarmupThread;
        private bool _disposed;

        private QuantumHybridComputeService()
        {
            _lastStatus = "自动加速已准备";
            // The handler is not removed anywhere, which matches the instance living for the whole
            // process.
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        public static QuantumHybridComputeService Shared
        {
            get { return _shared; }
        }

        public string LastStatus
        {
            get
            {
                lock (_sync)
                {
                    return _lastStatus;
                }
            }
        }

        /// <summary>
        /// Clears the remembered device name so text from a previous run is not reused. Warmup
        /// starts only when the GPU switch is on.
        /// </summary>
        public void BeginCalculation(bool enableHybridGpu)
        {
            lock (_sync)
            {
                _activeGpuDeviceName = string.Empty;
                _lastStatus = enableHybridGpu
                    ? "正在自动选择计算方式"
                    : "正在使用兼容计算方式";
            }

            if (enableHybridGpu)
            {
                BeginGpuWarmup();
            }
        }

        /// <summary>
        /// Starts at most one background thread that creates the GPU runtime ahead of the first
        /// ranking call. It does nothing once disposed, once creation has been attempted, or while
        /// a previous warmup thread is alive.
        /// </summary>
        private void BeginGpuWarmup()
        {
            lock (_sync)
            {
                if (_disposed || _gpuInitializationAttempted || (_gpuWarmupThread != null && _gpuWarmupThread.IsAlive))
                {
                    return;
                }

                // The thread holds _gpuSync for the whole creation. While it runs, RankCandidates
                // waits for it, and RankCandidatesIncremental scores on the CPU instead.
                _gpuWarmupThread = new Thread(delegate ()
                {
                    // Every exception is swallowed here, because an unhandled exception on a
                    // background thread would terminate the process.
                    try
                    {
                        lock (_gpuSync)
                        {
                            // Checked under _gpuSync because Dispose sets _disposed while holding
                            // the same lock, so no runtime is created after disposal has finished.
                            if (_disposed)
                            {
                                return;
                            }

                            QuantumGpuRuntime runtime;
                            // TryGetGpuRuntime returns false when creation throws. In that case
                            // the status text stays as BeginCalculation left it.
                            if (TryGetGpuRuntime(out runtime) && runtime != null)
                            {
                                lock (_sync)
                                {
                                    if (!_disposed)
                                    {
                                        _activeGpuDeviceName = runtime.DeviceName ?? string.Empty;
                                        _lastStatus = string.IsNullOrWhiteSpace(_activeGpuDeviceName)
                                            ? "硬件加速已准备"
                                            : "硬件加速已准备：" + _activeGpuDeviceName;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                });
                // A background thread never keeps the process alive at exit, and below-normal
                // priority keeps it from competing with other work.
                _gpuWarmupThread.IsBackground = true;
                _gpuWarmupThread.Name = "Quantum93-GPU-Warmup";
                _gpuWarmupThread.Priority = ThreadPriority.BelowNormal;
                // SetApartmentState can throw on platforms without COM apartments. The failure is
                // ignored because the thread runs either way.
                try { _gpuWarmupThread.SetApartmentState(ApartmentState.MTA); } catch { }
                _gpuWarmupThread.Start();
            }
        }

        /// <summary>
        /// Publishes the final status after a result is accepted. It names the device when warmup
        /// or a GPU ranking recorded one since the last BeginCalculation; otherwise it shows a
        /// plain completed message.
        /// </summary>
        public void MarkDirectModelAccepted(bool enableHybridGpu)
        {
            lock (_sync)
            {
                _lastStatus = !string.IsNullOrWhiteSpace(_activeGpuDeviceName)
                    ? "硬件加速已启用：" + _activeGpuDeviceName
                    : "计算已完成";
            }
        }

        /// <summary>
        /// Returns the compatible-mode text when the GPU switch is off. Before any runtime creation
        /// has been attempted it returns a generic automatic text, and after that it returns the
        /// last published status.
        /// </summary>
        public string GetConfiguredStatusText(bool enableHybridGpu)
        {
            if (!enableHybridGpu)
            {
                return "正在使用兼容计算方式";
            }

            lock (_sync)
            {
                if (!_gpuInitializationAttempted)
                {
                    return "自动加速";
                }
                return _lastStatus;
            }
        }

        /// <summary>
        /// Scores every candidate and returns their ids best first: by violation count, then
        /// canonical score key, then id. When the balancing object allows it and a runtime exists,
        /// work is split between an asynchronous CPU batch and the GPU, and the GPU part is
        /// validated. On a mismatch or GPU failure the whole set is rescored on the CPU. It throws
        /// when disposed, on null arrays, on a candidateCount outside 0..candidateIds.Length, and
        /// on a coordinates array that is too short.
        /// </summary>
        public QuantumHybridCandidateRanking RankCandidates(int[] candidateIds, int candidateCount, double[] coordinates, int pointCount, double minimumAngleDegrees, bool enableHybridGpu, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            long totalTimerStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // These counters and timings feed only the slow-call metric near the end.
            int cpuCount = 0;
            int gpuCount = 0;
            double cpuMilliseconds = 0D;
            double gpuMilliseconds = 0D;
            string fallbackCode = string.Empty;
            if (candidateIds == null)
            {
                throw new ArgumentNullException("candidateIds");
            }
            if (coordinates == null)
            {
                throw new ArgumentNullException("coordinates");
            }
            if (candidateCount < 0 || candidateCount > candidateIds.Length)
            {
                throw new ArgumentOutOfRangeException("candidateCount");
            }
            // Zero candidates returns an empty ranking before the coordinate length is checked.
            if (candidateCount < 1)
            {
                return new QuantumHybridCandidateRanking
                {
                    CandidateIds = new int[0],
                    UsedGpu = false,
                    EvaluatedCandidateCount = 0,
                    BackendDescription = "没有可处理的数据"
                };
            }

            // Each candidate owns pointCount points of x, y and z, stored one candidate after
            // another. For example, 4 candidates of 10 points need 120 doubles. The checked block
            // turns an int overflow into OverflowException instead of a wrapped, too-small length.
            int expected = checked(candidateCount * pointCount * 3);
            if (coordinates.Length < expected)
            {
                throw new ArgumentException("候选坐标数组长度不正确。", "coordinates");
            }

            cancellationToken.ThrowIfCancellationRequested();

            double minimumAngle = Math.Max(0D, Math.Min(179.999D, minimumAngleDegrees));
            // A corner whose cosine exceeds this threshold is sharper than the minimum angle. A 90
            // degree minimum gives a threshold of about 0, 0 degrees gives 1, and the 179.999
            // clamp keeps the threshold just above -1.
            double minimumAngleCosine = Math.Cos(minimumAngle * Math.PI / 180D);
            double[] scores = null;
            int[] violations = null;
            bool usedGpu = false;
            string backend = string.Empty;

            QuantumExecutionEquilibrium93 equilibrium = QuantumExecutionEquilibrium93.Shared;
            // The decision uses the full candidate and point counts plus the caller's GPU switch.
            // When it declines, scoring stays on the CPU, with fallback code gpu-not-selected if
            // the switch was on.
            if (equilibrium.ShouldAttemptGpuCandidateScoring(candidateCount, pointCount, enableHybridGpu))
            {
                // Held for the whole GPU attempt, including the CPU fallbacks inside it, so this
                // call blocks until warmup or another GPU ranking is finished.
                lock (_gpuSync)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    QuantumGpuRuntime runtime;
                    if (TryGetGpuRuntime(out runtime))
                    {
                        // The plan splits the candidate index range into a CPU part and a GPU
                        // part, with a shared work-unit cost per candidate. A plan with no GPU
                        // part is scored entirely on the CPU further down.
                        QuantumCandidateExecutionPlan93 plan = equilibrium.BuildCandidateExecutionPlan(candidateCount, pointCount, true, true);
                        cpuCount = plan.CpuCount;
                        gpuCount = plan.GpuCount;
                        if (plan.GpuCount > 0)
                        {
                            QuantumCpuBatchHandle93 cpuHandle = null;
                            try
                            {
                                scores = new double[candidateCount];
                                violations = new int[candidateCount];

                                // CPU 与 GPU 按运行期权重并行分批；CPU 子任务仍在当前方法返回前完成，因此调用方仍获得原有同步语义。
                                if (plan.CpuCount > 0)
                                {
                                    // The batch writes into these arrays by candidate index, so
                                    // the CPU part of scores and violations is filled in place.
                                    double[] cpuScores = scores;
                                    int[] cpuViolations = violations;
                                    long cpuWorkUnits = SaturatingMultiply(plan.CpuCount, plan.WorkUnitsPerCandidate);
                                    // BeginCpuWork returns while the CPU range is still being
                                    // scored, so the GPU call below runs at the same time. The
                                    // handle is waited on or released on every path before the
                                    // arrays are read or the method leaves.
                                    cpuHandle = equilibrium.BeginCpuWork(plan.CpuStart, plan.CpuCount, delegate (int candidate)
                                    {
                                        int candidateViolations;
                                        cpuScores[candidate] = ScoreCandidateCpu(coordinates, candidate, pointCount, minimumAngleCosine, out candidateViolations);
                                        cpuViolations[candidate] = candidateViolations;
                                    }, cancellationToken, cpuWorkUnits);
                                }

                                // GPU time is measured around the dispatch alone, before waiting
                                // on the CPU batch, so the recorded GPU sample excludes CPU wait
                                // time.
                                long gpuTimerStart = System.Diagnostics.Stopwatch.GetTimestamp();
                                double[] gpuScores;
                                int[] gpuViolations;
                                // The runtime receives the full coordinate array and the absolute
                                // GPU range. Its result arrays are indexed by absolute candidate
                                // index, which is how the copy loop reads them.
                                runtime.ScoreCandidateRange(coordinates, candidateCount, pointCount, minimumAngleCosine, plan.GpuStart, plan.GpuCount, equilibrium.ComputeGpuDispatchCandidateCount(pointCount), cancellationToken, out gpuScores, out gpuViolations);
                                double gpuElapsedSeconds = (double)(System.Diagnostics.Stopwatch.GetTimestamp() - gpuTimerStart) / System.Diagnostics.Stopwatch.Frequency;
                                gpuMilliseconds = gpuElapsedSeconds * 1000D;
                                equilibrium.RecordGpuSample(SaturatingMultiply(plan.GpuCount, plan.WorkUnitsPerCandidate), gpuElapsedSeconds);

                                // Waiting here ensures the CPU part is complete before validation
                                // and ranking read the arrays. Both measured samples are then
                                // recorded with the balancing object.
                                if (cpuHandle != null)
                                {
                                    cpuHandle.Wait();
                                    equilibrium.RecordCpuSample(cpuHandle.WorkUnits, cpuHandle.ElapsedSeconds);
                                    cpuMilliseconds = cpuHandle.ElapsedSeconds * 1000D;
                                    cpuHandle = null;
                                }

                                // Only the GPU range is copied, so entries written by the CPU
                                // batch are left untouched.
                                for (int index = plan.GpuStart; index < plan.GpuStart + plan.GpuCount; index++)
                                {
                                    scores[index] = gpuScores[index];
                                    violations[index] = gpuViolations[index];
                                }

                                // Rechecks a sample of GPU-scored candidates with the CPU scorer.
                                // On any difference it reports the mismatch to the balancing
                                // object and rescores every candidate on the CPU into new arrays.
                                if (!ValidateGpuNumericalEquivalence(coordinates, candidateCount, pointCount, minimumAngleCosine, plan, scores, violations, cancellationToken))
                                {
                                    equilibrium.MarkGpuNumericalMismatch();
                                    fallbackCode = "gpu-numerical-mismatch";
                                    cpuCount = candidateCount;
                                    ScoreCandidatesOnCpu(coordinates, candidateCount, pointCount, minimumAngleCosine, cancellationToken, out scores, out violations);
                                    backend = "硬件数值域存在差异，9.3 执行平衡层已切换兼容计算方式";
                                    usedGpu = false;
                                }
                                else
                                {
                                    usedGpu = true;
                                    string gpuDeviceName = runtime.DeviceName ?? string.Empty;
                                    string executionSummary = plan.CpuCount > 0
                                        ? "CPU " + plan.CpuCount + " / GPU " + plan.GpuCount
                                        : "GPU " + plan.GpuCount;
                                    // The text names the device, the runtime backend and the
                                    // split. For example, "CPU 40 / GPU 60" when the plan gives 40
                                    // candidates to the CPU and 60 to the GPU.
                                    backend = "硬件加速已启用：" + gpuDeviceName + "（" + runtime.BackendName + "，9.3执行平衡 " + executionSummary + "）";
                                    lock (_sync)
                                    {
                                        _activeGpuDeviceName = gpuDeviceName;
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // The CPU batch is drained before rethrowing so no worker keeps
                                // writing into the arrays after the method has left.
                                if (cpuHandle != null)
                                {
                                    cpuHandle.WaitAndReleaseNoThrow();
                                }
                                throw;
                            }
                            catch (Exception)
                            {
                                // Any other failure drops the GPU runtime and rescores every
                                // candidate on the CPU. Because the creation flag stays set, later
                                // calls find no runtime and report gpu-unavailable for the rest of
                                // the process.
                                fallbackCode = "gpu-runtime-exception";
                                cpuCount = candidateCount;
                                gpuCount = 0;
                                if (cpuHandle != null)
                                {
                                    cpuHandle.WaitAndReleaseNoThrow();
                                }
                                DisposeGpuRuntime();
                                ScoreCandidatesOnCpu(coordinates, candidateCount, pointCount, minimumAngleCosine, cancellationToken, out scores, out violations);
                                backend = "硬件加速异常，9.3 执行平衡层已自动使用兼容计算方式";
                                usedGpu = false;
                            }
                        }
                        else
                        {
                            // A plan without a GPU part is a normal choice, so no fallback code is
                            // recorded.
                            cpuCount = candidateCount;
                            gpuCount = 0;
                            ScoreCandidatesOnCpu(coordinates, candidateCount, pointCount, minimumAngleCosine, cancellationToken, out scores, out violations);
                            backend = "9.3 执行平衡层已选择兼容计算方式";
                        }
                    }
                    else
                    {
                        // Reached when an earlier creation attempt failed or the runtime was
                        // dropped after an exception.
                        fallbackCode = "gpu-unavailable";
                        cpuCount = candidateCount;
                        gpuCount = 0;
                        ScoreCandidatesOnCpu(coordinates, candidateCount, pointCount, minimumAngleCosine, cancellationToken, out scores, out violations);
                        backend = "未发现可用 GPU，9.3 执行平衡层已使用兼容计算方式";
                    }
                }
            }
            else
            {
                cpuCount = candidateCount;
                gpuCount = 0;
                if (enableHybridGpu)
                {
                    fallbackCode = "gpu-not-selected";
                }
                ScoreCandidatesOnCpu(coordinates, candidateCount, pointCount, minimumAngleCosine, cancellationToken, out scores, out violations);
                backend = enableHybridGpu
                    ? "当前工作量由 9.3 执行平衡层分配至兼容计算方式"
                    : "已使用兼容计算方式";
            }

            // The status is published before the last cancellation check, so a cancelled call can
            // still leave its backend text in LastStatus.
            lock (_sync)
            {
                _lastStatus = backend;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // CanonicalScoreKey maps each score to a long used for ordering. Violations are
            // compared first, so a candidate with 0 violations and key 500 ranks ahead of one with
            // 1 violation and key 10.
            RankedCandidate[] ranked = new RankedCandidate[candidateCount];
            for (int index = 0; index < ranked.Length; index++)
            {
                double score = scores[index];
                ranked[index] = new RankedCandidate
                {
                    CandidateId = candidateIds[index],
                    ViolationCount = violations[index],
                    CanonicalScoreKey = equilibrium.CanonicalScoreKey(score)
                };
            }

            // Array.Sort is not stable, so the candidate id as the last key keeps the order
            // deterministic when violations and keys are equal.
            Array.Sort(ranked, new RankedCandidateComparer());
            int[] result = new int[ranked.Length];
            for (int index = 0; index < ranked.Length; index++)
            {
                result[index] = ranked[index].CandidateId;
            }
            // Metrics are sent only for calls taking at least 50 ms. Any logging exception is
            // swallowed so it cannot change the returned ranking.
            try
            {
                double elapsedMs = ((double)(System.Diagnostics.Stopwatch.GetTimestamp() - totalTimerStart)) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                if (elapsedMs >= 50.0)
                {
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmMetric(
                        "Execution93",
                        "CandidateRanking.Total",
                        elapsedMs,
                        "ms",
                        "bbEventClass", "observability",
                        "bbForceKeep", true,
                        "candidateCount", candidateCount,
                        "pointCount", pointCount,
                        "cpuCount", cpuCount,
                        "gpuCount", gpuCount,
                        "cpuMs", cpuMilliseconds,
                        "gpuMs", gpuMilliseconds,
                        "usedGpu", usedGpu,
                        "fallbackCode", fallbackCode,
                        "gpuTrusted", equilibrium.IsGpuNumericallyTrusted(),
                        "backend", backend);
                }
            }
            catch
            {
            }

            // EvaluatedCandidateCount is the full candidate count here. The incremental method
            // reports only newly scored candidates.
            return new QuantumHybridCandidateRanking
            {
                CandidateIds = result,
                UsedGpu = usedGpu,
                EvaluatedCandidateCount = candidateCount,
                BackendDescription = backend
            };
        }

        /// <summary>
        /// Works like RankCandidates, but the caller owns scoreCache and violationCache, and the
        /// first scoredCandidateCount entries are reused from earlier calls. Only the remaining
        /// candidates are scored, in place, before all of them are ranked together. It never blocks
        /// on the GPU lock: if warmup or another GPU ranking holds it, the new candidates are
        /// scored on the CPU.
        /// </summary>
        public QuantumHybridCandidateRanking RankCandidatesIncremental(int[] candidateIds, int candidateCount, double[] coordinates, int pointCount, double minimumAngleDegrees, bool enableHybridGpu, int hybridCandidateBatchSize, int scoredCandidateCount, double[] scoreCache, int[] violationCache, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            long totalTimerStart = System.Diagnostics.Stopwatch.GetTimestamp();
            if (candidateIds == null)
            {
                throw new ArgumentNullException("candidateIds");
            }
            if (coordinates == null)
            {
                throw new ArgumentNullException("coordinates");
            }
            if (scoreCache == null)
            {
                throw new ArgumentNullException("scoreCache");
            }
            if (violationCache == null)
            {
                throw new ArgumentNullException("violationCache");
            }
            if (candidateCount < 0 || candidateCount > candidateIds.Length)
            {
                throw new ArgumentOutOfRangeException("candidateCount");
            }
            // The caches must cover every candidate because ranking reads all candidateCount
            // entries, including the reused ones.
            if (scoreCache.Length < candidateCount || violationCache.Length < candidateCount)
            {
                throw new ArgumentException("候选评分缓存长度不足。");
            }
            if (candidateCount < 1)
            {
                return new QuantumHybridCandidateRanking
                {
                    CandidateIds = new int[0],
                    UsedGpu = false,
                    EvaluatedCandidateCount = 0,
                    BackendDescription = "没有可处理的数据"
                };
            }

            int expected = checked(candidateCount * pointCount * 3);
            if (coordinates.Length < expected)
            {
                throw new ArgumentException("候选坐标数组长度不正确。", "coordinates");
            }

            // Entries below scoredCount are reused without rescoring. For example, candidateCount
            // 10 with scoredCandidateCount 7 scores only indices 7 to 9, while 12 is clamped to 10
            // and leaves nothing new to score.
            int scoredCount = scoredCandidateCount;
            if (scoredCount < 0)
            {
                scoredCount = 0;
            }
            if (scoredCount > candidateCount)
            {
                scoredCount = candidateCount;
            }

            int newCount = candidateCount - scoredCount;
            cancellationToken.ThrowIfCancellationRequested();

            bool usedGpu = false;
            string backend = string.Empty;
            string fallbackCode = string.Empty;
            int cpuCount = 0;
            int gpuCount = 0;
            double cpuMilliseconds = 0D;
            double gpuMilliseconds = 0D;
            QuantumExecutionEquilibrium93 equilibrium = QuantumExecutionEquilibrium93.Shared;

            if (newCount > 0)
            {
                double minimumAngle = Math.Max(0D, Math.Min(179.999D, minimumAngleDegrees));
                double minimumAngleCosine = Math.Cos(minimumAngle * Math.PI / 180D);

                // The decision is made on the total candidate count, not only on the new ones.
                if (equilibrium.ShouldAttemptGpuCandidateScoring(candidateCount, pointCount, enableHybridGpu))
                {
                    bool gpuLockTaken = false;
                    try
                    {
                        // TryEnter does not wait. If the lock is busy, this round is scored on the
                        // CPU with fallback code gpu-warmup-in-progress.
                        gpuLockTaken = Monitor.TryEnter(_gpuSync);
                        if (!gpuLockTaken)
                        {
                            fallbackCode = "gpu-warmup-in-progress";
                            cpuCount = newCount;
                            ScoreCandidateRangeOnCpu(coordinates, scoredCount, newCount, pointCount, minimumAngleCosine, cancellationToken, scoreCache, violationCache);
                            backend = "硬件加速仍在后台准备，本轮由 9.3 执行平衡层使用兼容计算方式";
                        }
                        else
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            QuantumGpuRuntime runtime;
                            if (TryGetGpuRuntime(out runtime))
                            {
                            // The plan covers only the new candidates, with the total count as an
                            // extra input. Its starts are relative to scoredCount and are shifted
                            // to absolute indices; for example, with scoredCount 7 a relative GPU
                            // start of 1 becomes index 8.
                            QuantumCandidateExecutionPlan93 plan = equilibrium.BuildCandidateExecutionPlan(newCount, pointCount, true, true, candidateCount);
                            int cpuStart = scoredCount + plan.CpuStart;
                            int gpuStart = scoredCount + plan.GpuStart;
                            cpuCount = plan.CpuCount;
                            gpuCount = plan.GpuCount;
                            if (plan.GpuCount > 0)
                            {
                                QuantumCpuBatchHandle93 cpuHandle = null;
                                try
                                {
                                    if (plan.CpuCount > 0)
                                    {
                                        long cpuWorkUnits = SaturatingMultiply(plan.CpuCount, plan.WorkUnitsPerCandidate);
                                        // Writes straight into the caller's caches at absolute
                                        // candidate indices.
                                        cpuHandle = equilibrium.BeginCpuWork(cpuStart, plan.CpuCount, delegate (int candidate)
                                        {
                                            int candidateViolations;
                                            scoreCache[candidate] = ScoreCandidateCpu(coordinates, candidate, pointCount, minimumAngleCosine, out candidateViolations);
                                            violationCache[candidate] = candidateViolations;
                                        }, cancellationToken, cpuWorkUnits);
                                    }

                                    long gpuTimerStart = System.Diagnostics.Stopwatch.GetTimestamp();
                                    double[] scores;
                                    int[] violations;
                                    // Unlike RankCandidates, the caller's batch size is passed
                                    // into the dispatch-size computation.
                                    runtime.ScoreCandidateRange(coordinates, candidateCount, pointCount, minimumAngleCosine, gpuStart, plan.GpuCount, equilibrium.ComputeGpuDispatchCandidateCount(pointCount, hybridCandidateBatchSize), cancellationToken, out scores, out violations);
                                    double gpuElapsedSeconds = (double)(System.Diagnostics.Stopwatch.GetTimestamp() - gpuTimerStart) / System.Diagnostics.Stopwatch.Frequency;
                                    gpuMilliseconds = gpuElapsedSeconds * 1000D;
                                    equilibrium.RecordGpuSample(SaturatingMultiply(plan.GpuCount, plan.WorkUnitsPerCandidate), gpuElapsedSeconds);

                                    if (cpuHandle != null)
                                    {
                                        cpuHandle.Wait();
                                        equilibrium.RecordCpuSample(cpuHandle.WorkUnits, cpuHandle.ElapsedSeconds);
                                        cpuMilliseconds = cpuHandle.ElapsedSeconds * 1000D;
                                        cpuHandle = null;
                                    }

                                    for (int index = gpuStart; index < gpuStart + plan.GpuCount; index++)
                                    {
                                        scoreCache[index] = scores[index];
                                        violationCache[index] = violations[index];
                                    }

                                    // Validation reads GpuStart as an absolute cache index, so it
                                    // gets a copy of the plan with shifted starts instead of the
                                    // relative plan.
                                    QuantumCandidateExecutionPlan93 validationPlan = new QuantumCandidateExecutionPlan93
                                    {
                                        CpuStart = cpuStart,
                                        CpuCount = plan.CpuCount,
                                        GpuStart = gpuStart,
                                        GpuCount = plan.GpuCount,
                                        WorkUnitsPerCandidate = plan.WorkUnitsPerCandidate,
                                        Description = plan.Description
                                    };
                                    // On a mismatch only the new range is rescored in place in the
                                    // caches; reused entries are left as they were.
                                    if (!ValidateGpuNumericalEquivalence(coordinates, candidateCount, pointCount, minimumAngleCosine, validationPlan, scoreCache, violationCache, cancellationToken))
                                    {
                                        equilibrium.MarkGpuNumericalMismatch();
                                        fallbackCode = "gpu-numerical-mismatch";
                                        cpuCount = newCount;
                                        gpuCount = 0;
                                        ScoreCandidateRangeOnCpu(coordinates, scoredCount, newCount, pointCount, minimumAngleCosine, cancellationToken, scoreCache, violationCache);
                                        backend = "硬件数值域存在差异，9.3 执行平衡层已切换兼容计算方式";
                                        usedGpu = false;
                                    }
                                    else
                                    {
                                        usedGpu = true;
                                        string incrementalGpuDeviceName = runtime.DeviceName ?? string.Empty;
                                        string incrementalExecutionSummary = plan.CpuCount > 0
                                        ? "CPU " + plan.CpuCount + " / GPU " + plan.GpuCount
                                        : "GPU " + plan.GpuCount;
                                        backend = "硬件加速已启用：" + incrementalGpuDeviceName + "（" + runtime.BackendName + "，9.3增量执行平衡 " + incrementalExecutionSummary + "）";
                                        lock (_sync)
                                        {
                                            _activeGpuDeviceName = incrementalGpuDeviceName;
                                        }
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    if (cpuHandle != null)
                                    {
                                        cpuHandle.WaitAndReleaseNoThrow();
                                    }
                                    throw;
                                }
                                catch (Exception)
                                {
                                    // Same recovery as in RankCandidates, but only the new range
                                    // is rescored, into the caches.
                                    fallbackCode = "gpu-runtime-exception";
                                    cpuCount = newCount;
                                    gpuCount = 0;
                                    if (cpuHandle != null)
                                    {
                                        cpuHandle.WaitAndReleaseNoThrow();
                                    }
                                    DisposeGpuRuntime();
                                    ScoreCandidateRangeOnCpu(coordinates, scoredCount, newCount, pointCount, minimumAngleCosine, cancellationToken, scoreCache, violationCache);
                                    backend = "硬件加速异常，9.3 执行平衡层已自动使用兼容计算方式";
                                    usedGpu = false;
                                }
                            }
                            else
                            {
                                cpuCount = newCount;
                                ScoreCandidateRangeOnCpu(coordinates, scoredCount, newCount, pointCount, minimumAngleCosine, cancellationToken, scoreCache, violationCache);
                                backend = "9.3 执行平衡层已选择兼容计算方式";
                            }
                        }
                            else
                            {
                                fallbackCode = "gpu-unavailable";
                                cpuCount = newCount;
                                ScoreCandidateRangeOnCpu(coordinates, scoredCount, newCount, pointCount, minimumAngleCosine, cancellationToken, scoreCache, violationCache);
                                backend = "未发现可用 GPU，9.3 执行平衡层已使用兼容计算方式";
                            }
                        }
                    }
                    finally
                    {
                        // The lock is released only when TryEnter took it, so the busy-lock CPU
                        // path never exits a lock it does not hold.
                        if (gpuLockTaken)
                        {
                            Monitor.Exit(_gpuSync);
                        }
                    }
                }
                else
                {
                    cpuCount = newCount;
                    if (enableHybridGpu)
                    {
                        fallbackCode = "gpu-not-selected";
                    }
                    ScoreCandidateRangeOnCpu(coordinates, scoredCount, newCount, pointCount, minimumAngleCosine, cancellationToken, scoreCache, violationCache);
                    backend = enableHybridGpu
                        ? "当前新增工作量由 9.3 执行平衡层分配至兼容计算方式"
                        : "已使用兼容计算方式";
                }
            }
            else
            {
                // Nothing new to score, so no scoring work runs. The backend text is the
                // configured status plus a note that every candidate was reused.
                backend = GetConfiguredStatusText(enableHybridGpu) + "（复用已评分候选）";
            }

            lock (_sync)
            {
                _lastStatus = backend;
            }

            cancellationToken.ThrowIfCancellationRequested();

            RankedCandidate[] ranked = new RankedCandidate[candidateCount];
            for (int index = 0; index < candidateCount; index++)
            {
                double score = scoreCache[index];
                ranked[index] = new RankedCandidate
                {
                    CandidateId = candidateIds[index],
                    ViolationCount = violationCache[index],
                    CanonicalScoreKey = equilibrium.CanonicalScoreKey(score)
                };
            }

            Array.Sort(ranked, new RankedCandidateComparer());
            int[] result = new int[candidateCount];
            for (int index = 0; index < candidateCount; index++)
            {
                result[index] = ranked[index].CandidateId;
            }
            try
            {
                double elapsedMs = ((double)(System.Diagnostics.Stopwatch.GetTimestamp() - totalTimerStart)) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // The threshold for sending the metric is 25 ms here, half that of the full
                // ranking.
                if (elapsedMs >= 25.0)
                {
                    RotateWaypointsPlugin1.SaBinaryBlackBoxLog.RecordAlgorithmMetric(
                        "Execution93",
                        "CandidateRanking.Incremental",
                        elapsedMs,
                        "ms",
                        "bbEventClass", "observability",
                        "bbForceKeep", true,
                        "candidateCount", candidateCount,
                        "newCandidateCount", newCount,
                        "reusedCandidateCount", scoredCount,
                        "pointCount", pointCount,
                        "cpuCount", cpuCount,
                        "gpuCount", gpuCount,
                        "cpuMs", cpuMilliseconds,
                        "gpuMs", gpuMilliseconds,
                        "usedGpu", usedGpu,
                        "fallbackCode", fallbackCode,
                        "gpuTrusted", equilibrium.IsGpuNumericallyTrusted(),
                        "backend", backend);
                }
            }
            catch
            {
            }

            // EvaluatedCandidateCount reports only the newly scored candidates, which is 0 when
            // everything was reused.
            return new QuantumHybridCandidateRanking
            {
                CandidateIds = result,
                UsedGpu = usedGpu,
                EvaluatedCandidateCount = newCount,
                BackendDescription = backend
            };
        }

        /// <summary>
        /// Scores candidates startIndex through startIndex + count - 1 in place, through one CPU
        /// batch, and blocks until it finishes. A zero or negative count does nothing and records
        /// no sample.
        /// </summary>
        private static void ScoreCandidateRangeOnCpu(double[] coordinates, int startIndex, int count, int pointCount, double minimumAngleCosine, CancellationToken cancellationToken, double[] scores, int[] violations)
        {
            if (count <= 0)
            {
                return;
            }

            QuantumExecutionEquilibrium93 equilibrium = QuantumExecutionEquilibrium93.Shared;
            long cpuWorkUnits = equilibrium.ComputeCandidateWorkUnitsForRange(count, pointCount);
            QuantumCpuBatchHandle93 cpuHandle = equilibrium.BeginCpuWork(startIndex, count, delegate (int candidate)
            {
                int candidateViolations;
                scores[candidate] = ScoreCandidateCpu(coordinates, candidate, pointCount, minimumAngleCosine, out candidateViolations);
                violations[candidate] = candidateViolations;
            }, cancellationToken, cpuWorkUnits);
            cpuHandle.Wait();
            equilibrium.RecordCpuSample(cpuWorkUnits, cpuHandle.ElapsedSeconds);
        }

        /// <summary>
        /// Returns true when the plan has no GPU part. Otherwise each sampled candidate is
        /// recomputed on the CPU. A sample index outside 0..candidateCount-1, a different violation
        /// count, or a score pair the balancing object does not treat as equivalent all count as a
        /// mismatch.
        /// </summary>
        private static bool ValidateGpuNumericalEquivalence(double[] coordinates, int candidateCount, int pointCount, double minimumAngleCosine, QuantumCandidateExecutionPlan93 plan, double[] scores, int[] violations, CancellationToken cancellationToken)
        {
            if (plan == null || plan.GpuCount <= 0)
            {
                return true;
            }

            QuantumExecutionEquilibrium93 equilibrium = QuantumExecutionEquilibrium93.Shared;
            int[] sample = equilibrium.BuildGpuValidationSample(plan.GpuStart, plan.GpuCount, scores, violations);
            for (int sampleIndex = 0; sampleIndex < sample.Length; sampleIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int candidate = sample[sampleIndex];
                if (candidate < 0 || candidate >= candidateCount)
                {
                    return false;
                }
                int cpuViolations;
                double cpuScore = ScoreCandidateCpu(coordinates, candidate, pointCount, minimumAngleCosine, out cpuViolations);
                // 违规计数必须严格一致；浮点分数只在确定性规范容差内参与排序。
                if (cpuViolations != violations[candidate])
                {
                    return false;
                }
                if (!equilibrium.AreCanonicalScoresEquivalent(cpuScore, scores[candidate]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Must be called with _gpuSync held. Returns the existing runtime if there is one, and
        /// false after any earlier attempt. Otherwise it marks the attempt and constructs a
        /// runtime; if the constructor throws, _gpuRuntime stays null and the result is false.
        /// </summary>
        private bool TryGetGpuRuntime(out QuantumGpuRuntime runtime)
        {
            runtime = null;
            if (_gpuRuntime != null)
            {
                runtime = _gpuRuntime;
                return true;
            }
            if (_gpuInitializationAttempted)
            {
                return false;
            }

            _gpuInitializationAttempted = true;
            try
            {
                _gpuRuntime = new QuantumGpuRuntime();
                runtime = _gpuRuntime;
                return true;
            }
            catch (Exception)
            {
                DisposeGpuRuntime();
                return false;
            }
        }

        /// <summary>
        /// Allocates fresh arrays for all candidates, scores them through one CPU batch and waits
        /// for it. The out parameters are copied to locals because C# does not let anonymous
        /// methods capture out parameters.
        /// </summary>
        private static void ScoreCandidatesOnCpu(double[] coordinates, int candidateCount, int pointCount, double minimumAngleCosine, CancellationToken cancellationToken, out double[] scores, out int[] violations)
        {
            scores = new double[candidateCount];
            violations = new int[candidateCount];
            double[] localScores = scores;
            int[] localViolations = violations;

            QuantumExecutionEquilibrium93 equilibrium = QuantumExecutionEquilibrium93.Shared;
            long cpuWorkUnits = equilibrium.ComputeCandidateWorkUnits(candidateCount, pointCount);
            QuantumCpuBatchHandle93 cpuHandle = equilibrium.BeginCpuWork(0, candidateCount, delegate (int candidate)
            {
                int candidateViolations;
                localScores[candidate] = ScoreCandidateCpu(coordinates, candidate, pointCount, minimumAngleCosine, out candidateViolations);
                localViolations[candidate] = candidateViolations;
            }, cancellationToken, cpuWorkUnits);
            cpuHandle.Wait();
            equilibrium.RecordCpuSample(cpuWorkUnits, cpuHandle.ElapsedSeconds);
        }

        /// <summary>
        /// Returns 0 when either factor is zero or negative, and long.MaxValue instead of
        /// overflowing. For example, 3 and long.MaxValue / 2 give long.MaxValue.
        /// </summary>
        private static long SaturatingMultiply(long first, long second)
        {
            if (first <= 0L || second <= 0L)
            {
                return 0L;
            }
            if (first > long.MaxValue / second)
            {
                return long.MaxValue;
            }
            return first * second;
        }

        /// <summary>
        /// Returns a penalty score for one candidate, where lower is better, and counts its rule
        /// violations. It adds four terms: degenerate segments, corners sharper than the minimum
        /// angle, crossings between non-adjacent segments in the x-y plane, and a small term for
        /// uneven and long segments. A short segment adds 1e12, a crossing 1e10, and a sharp corner
        /// at least 1e8.
        /// </summary>
        private static double ScoreCandidateCpu(double[] coordinates, int candidate, int pointCount, double minimumAngleCosine, out int violations)
        {
            // Cannot overflow for an in-range candidate, because the caller's checked product over
            // all candidates already fit in an int.
            int baseOffset = candidate * pointCount * 3;
            double total = 0D;
            violations = 0;
            double sum = 0D;
            double squareSum = 0D;
            // With fewer than two points there are no segments or corners, so the score is 0 with
            // no violations.
            int segmentCount = pointCount - 1;

            for (int segment = 0; segment < segmentCount; segment++)
            {
                int offset = baseOffset + segment * 3;
                int next = offset + 3;
                double dx = coordinates[next] - coordinates[offset];
                double dy = coordinates[next + 1] - coordinates[offset + 1];
                double dz = coordinates[next + 2] - coordinates[offset + 2];
                double lengthSquared = dx * dx + dy * dy + dz * dz;
                // A segment shorter than 0.001 units (squared length below 1e-6), or with a
                // non-finite length, counts as a violation and is left out of the length
                // statistics.
                if (!IsFinitePositive(lengthSquared) || lengthSquared < 0.000001D)
                {
                    violations++;
                    total += 1000000000000D;
                    continue;
                }

                double length = Math.Sqrt(lengthSquared);
                sum += length;
                squareSum += lengthSquared;
            }

            // Each interior point forms a corner from the vectors to its two neighbours. A cosine
            // of -1 is a straight line and 1 is a full reversal.
            for (int middle = 1; middle < pointCount - 1; middle++)
            {
                int previous = baseOffset + (middle - 1) * 3;
                int current = previous + 3;
                int after = current + 3;
                double leftX = coordinates[previous] - coordinates[current];
                double leftY = coordinates[previous + 1] - coordinates[current + 1];
                double leftZ = coordinates[previous + 2] - coordinates[current + 2];
                double rightX = coordinates[after] - coordinates[current];
                double rightY = coordinates[after + 1] - coordinates[current + 1];
                double rightZ = coordinates[after + 2] - coordinates[current + 2];
                double leftSquared = leftX * leftX + leftY * leftY + leftZ * leftZ;
                double rightSquared = rightX * rightX + rightY * rightY + rightZ * rightZ;
                // Zero-length or non-finite neighbour vectors also count here, so a repeated point
                // adds violations in both passes.
                if (!IsFinitePositive(leftSquared) || !IsFinitePositive(rightSquared))
                {
                    violations++;
                    total += 1000000000000D;
                    continue;
                }

                double cosine = (leftX * rightX + leftY * rightY + leftZ * rightZ) /
                    Math.Sqrt(leftSquared * rightSquared);
                // For a 90 degree minimum (threshold about 0), a 60 degree corner has cosine 0.5
                // and a penetration of 0.5. Its penalty is 1e8 + 0.25 * 1e9 = 3.5e8.
                if (cosine > minimumAngleCosine)
                {
                    violations++;
                    double penetration = cosine - minimumAngleCosine;
                    total += 100000000D + penetration * penetration * 1000000000D;
                }
                else
                {
                    // Allowed corners still add a smoothness term: 0 for a straight line and 10
                    // for a right angle.
                    total += (cosine + 1D) * (cosine + 1D) * 10D;
                }
            }

            // Pairs each segment with every later segment that shares no endpoint. The inner loop
            // starts at first + 2 to skip the adjacent segment, and stops before pointCount - 1 so
            // that second + 1 is still a valid point.
            for (int first = 0; first < pointCount - 1; first++)
            {
                for (int second = first + 2; second < pointCount - 1; second++)
                {
                    if (SegmentsIntersect2DCpu(coordinates, baseOffset, first, second))
                    {
                        violations++;
                        total += 10000000000D;
                    }
                }
            }

            // Variance is the mean squared length minus the squared mean, both divided by
            // segmentCount, and the guard drops non-positive results. Lengths 1 and 3 give mean 2
            // and variance 5 - 4 = 1, adding 0.01, plus 4e-6 for the total length.
            if (segmentCount > 0 && sum > 0D)
            {
                double mean = sum / segmentCount;
                double variance = squareSum / segmentCount - mean * mean;
                if (variance > 0D)
                {
                    total += variance * 0.01D;
                }
                total += sum * 0.000001D;
            }

            // NaN, infinity and totals from 1e300 up are returned as double.MaxValue, the largest
            // possible score.
            if (double.IsNaN(total) || double.IsInfinity(total) || total >= 1E300D)
            {
                return double.MaxValue;
            }
            return total;
        }

        /// <summary>
        /// Detects a proper crossing using only x and y. Each segment's endpoints must lie strictly
        /// on opposite sides of the other's line, beyond a 1e-9 tolerance, so touching or collinear
        /// contact is not counted. For example, (0,0)-(2,0) and (1,-1)-(1,1) give orientations -2
        /// and 2 in both directions, so they intersect.
        /// </summary>
        private static bool SegmentsIntersect2DCpu(double[] coordinates, int baseOffset, int firstSegment, int secondSegment)
        {
            int a = baseOffset + firstSegment * 3;
            int b = a + 3;
            int c = baseOffset + secondSegment * 3;
            int d = c + 3;
            double orientationABC = Orientation(coordinates[a], coordinates[a + 1], coordinates[b], coordinates[b + 1], coordinates[c], coordinates[c + 1]);
            double orientationABD = Orientation(coordinates[a], coordinates[a + 1], coordinates[b], coordinates[b + 1], coordinates[d], coordinates[d + 1]);
            double orientationCDA = Orientation(coordinates[c], coordinates[c + 1], coordinates[d], coordinates[d + 1], coordinates[a], coordinates[a + 1]);
            double orientationCDB = Orientation(coordinates[c], coordinates[c + 1], coordinates[d], coordinates[d + 1], coordinates[b], coordinates[b + 1]);
            const double epsilon = 0.000000001D;
            return (orientationABC > epsilon && orientationABD < -epsilon || orientationABC < -epsilon && orientationABD > epsilon) &&
                (orientationCDA > epsilon && orientationCDB < -epsilon || orientationCDA < -epsilon && orientationCDB > epsilon);
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, c. It is positive when c lies left of the
        /// direction a to b, negative when it lies right, and zero when the three points are
        /// collinear.
        /// </summary>
        private static double Orientation(double ax, double ay, double bx, double by, double cx, double cy)
        {
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        /// <summary>
        /// False for zero, negatives, NaN (every comparison fails), positive infinity and values
        /// from 1e300 up.
        /// </summary>
        private static bool IsFinitePositive(double value)
        {
            return value > 0D && value < 1E300D;
        }

        /// <summary>
        /// Clears the field before disposing, so a later TryGetGpuRuntime sees no runtime. Every
        /// caller holds _gpuSync.
        /// </summary>
        private void DisposeGpuRuntime()
        {
            QuantumGpuRuntime runtime = _gpuRuntime;
            _gpuRuntime = null;
            if (runtime != null)
            {
                runtime.Dispose();
            }
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Dispose();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("QuantumHybridComputeService");
            }
        }

        /// <summary>
        /// Takes _gpuSync first, so it waits for warmup or a running GPU ranking before releasing
        /// the runtime. A second call returns early, and ranking calls that start afterwards throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_gpuSync)
            {
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    _disposed = true;
                }
                DisposeGpuRuntime();
            }
        }

        /// <summary>
        /// Sort record pairing a candidate id with its violation count and canonical score key.
        /// </summary>
        private struct RankedCandidate
        {
            public int CandidateId;
            public int ViolationCount;
            public long CanonicalScoreKey;
        }

        private sealed class RankedCandidateComparer : IComparer<RankedCandidate>
        {
            /// <summary>
            /// Orders by fewer violations first, then by the smaller canonical score key, then by
            /// the smaller id.
            /// </summary>
            public int Compare(RankedCandidate x, RankedCandidate y)
            {
                int violations = x.ViolationCount.CompareTo(y.ViolationCount);
                if (violations != 0)
                {
                    return violations;
                }
                int score = x.CanonicalScoreKey.CompareTo(y.CanonicalScoreKey);
                if (score != 0)
                {
                    return score;
                }
                return x.CandidateId.CompareTo(y.CandidateId);
            }
        }
    }
}
