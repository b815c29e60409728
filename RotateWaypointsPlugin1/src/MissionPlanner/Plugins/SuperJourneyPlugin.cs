/*
 * Scores batches of candidate waypoint paths on a GPU through ILGPU, and splits each batch between
 * a CPU worker pool and the GPU using measured throughput. QuantumGpuRuntime uploads one flat XYZ
 * coordinate array for every candidate, runs the scoring kernel in short synchronized chunks, and
 * copies scores and violation counts back. QuantumExecutionEquilibrium93 is a process-wide
 * singleton. It estimates work units, keeps smoothed CPU and GPU rates, builds plans that give
 * candidates [0, CpuCount) to the CPU and the rest to the GPU, sizes GPU dispatches, and picks GPU
 * results to cross-check. Once MarkGpuNumericalMismatch runs, every later plan is CPU-only.
 * QuantumCpuBatchHandle93 tracks one CPU batch and releases its submission gate exactly once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;

namespace MissionPlanner.Plugins
{
    /// <summary>
    /// Owns one ILGPU context, one non-CPU accelerator, a kernel compiled once in the constructor,
    /// and three device buffers reused across calls until Dispose.
    /// </summary>
    internal sealed class QuantumGpuRuntime : IDisposable
    {
        private readonly Context _context;
        private readonly Accelerator _accelerator;
        private readonly string _deviceName;
        /// <summary>
        /// Launch arguments in order: thread count for the chunk, coordinate view, score view,
        /// violation view, points per candidate, cosine threshold, absolute index of the chunk's
        /// first candidate.
        /// </summary>
        private readonly Action<Index1D, ArrayView<double>, ArrayView<double>, ArrayView<int>, int, double, int> _scoreKernel;
        /// <summary>
        /// Holds every candidate's coordinates back to back. It is reallocated only when the input
        /// array length changes, so repeated calls of the same shape reuse device memory.
        /// </summary>
        private MemoryBuffer1D<double, Stride1D.Dense> _coordinateBuffer;
        private MemoryBuffer1D<double, Stride1D.Dense> _scoreBuffer;
        private MemoryBuffer1D<int, Stride1D.Dense> _violationBuffer;
        /// <summary>
        /// Cached buffer sizes that EnsureBuffers compares against to decide whether to reallocate.
        /// </summary>
        private int _coordinateBufferLength;
        private int _candidateBufferLength;
        private bool _disposed;

        public QuantumGpuRuntime()
        {
            if (!Environment.Is64BitProcess)
                throw new PlatformNotSupportedException("当前 Mission Planner 为 32 位进程，ILGPU 协同加速要求 64 位进程。");

            Context context = null;
            Accelerator accelerator = null;
            try
            {
                context = Context.CreateDefault();
                // Whatever accelerator this device produces is rejected below if it is the CPU
                // backend, so a constructed instance always runs on a real GPU backend.
                Device device = context.GetPreferredDevice(false);
                string deviceName = device == null ? string.Empty : device.ToString();
                accelerator = device.CreateAccelerator(context);
                if (accelerator is CPUAccelerator)
                    throw new InvalidOperationException("没有检测到可用的 CUDA/OpenCL GPU 设备。");

                // Compiles ScoreCandidateKernel once; the resulting delegate picks its own group
                // size and launches on the accelerator's default stream.
                var scoreKernel =
                    accelerator.LoadAutoGroupedStreamKernel<Index1D, ArrayView<double>, ArrayView<double>, ArrayView<int>, int, double, int>(
                        ScoreCandidateKernel);

                _context = context;
                _accelerator = accelerator;
                // Falls back to the accelerator's own text when the device gave no usable name.
                _deviceName = string.IsNullOrWhiteSpace(deviceName) ? accelerator.ToString() : deviceName;
                _scoreKernel = scoreKernel;
                context = null;
                accelerator = null;
            }
            finally
            {
                if (accelerator != null) accelerator.Dispose();
                if (context != null) context.Dispose();
            }
        }

        public string DeviceName { get { return _deviceName ?? string.Empty; } }
        public string BackendName { get { return _accelerator == null ? string.Empty : _accelerator.GetType().Name; } }

        public void ScoreCandidates(
            double[] coordinates,
            int candidateCount,
            int pointCount,
            double minimumAngleCosine,
            CancellationToken cancellationToken,
            out double[] scores,
            out int[] violationCounts)
        {
            // Scores the whole batch [0, candidateCount) as one range, with a chunk size derived
            // from the point count.
            ScoreCandidateRange(
                coordinates,
                candidateCount,
                pointCount,
                minimumAngleCosine,
                0,
                candidateCount,
                ComputeSafeCandidateChunkSize(pointCount),
                cancellationToken,
                out scores,
                out violationCounts);
        }

        /// <summary>
        /// The score and violation arrays are sized totalCandidateCount and indexed by absolute
        /// candidate number, so a caller scoring only [candidateOffset, candidateOffset +
        /// candidateCount) reads its results at those same indices.
        /// </summary>
        public void ScoreCandidateRange(
            double[] coordinates,
            int totalCandidateCount,
            int pointCount,
            double minimumAngleCosine,
            int candidateOffset,
            int candidateCount,
            int dispatchChunkSize,
            CancellationToken cancellationToken,
            out double[] scores,
            out int[] violationCounts)
        {
            ThrowIfDisposed();
            if (coordinates == null) throw new ArgumentNullException("coordinates");
            // A candidate needs at least three points, so it has at least two segments and one
            // turn to score.
            if (totalCandidateCount < 1) throw new ArgumentOutOfRangeException("totalCandidateCount");
            if (candidateCount < 1) throw new ArgumentOutOfRangeException("candidateCount");
            if (pointCount < 3) throw new ArgumentOutOfRangeException("pointCount");
            // The offset must fall inside the batch, and the range it starts must end at or before
            // totalCandidateCount.
            if (candidateOffset < 0 || candidateOffset >= totalCandidateCount) throw new ArgumentOutOfRangeException("candidateOffset");
            if (candidateCount > totalCandidateCount - candidateOffset) throw new ArgumentOutOfRangeException("candidateCount");

            // checked makes an oversized totalCandidateCount × pointCount × 3 throw
            // OverflowException instead of wrapping to a small length that would pass the check.
            checked
            {
                int coordinateCount = totalCandidateCount * pointCount * 3;
                if (coordinates.Length < coordinateCount)
                    throw new ArgumentException("候选坐标数组长度小于 totalCandidateCount/pointCount 所需长度。", "coordinates");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The coordinate buffer is sized to the full input array, which may be longer than
            // needed; the result buffers are sized to the whole batch, not the range.
            EnsureBuffers(coordinates.Length, totalCandidateCount);
            // The whole coordinate array is uploaded on every call, even when only a sub-range is
            // scored.
            _coordinateBuffer.CopyFromCPU(coordinates);

            scores = new double[totalCandidateCount];
            violationCounts = new int[totalCandidateCount];

            // GPU 计算按小批提交并同步，避免一次
            // GPU.Synchronize() 长时间阻塞调用线程。
            int safeChunkSize = dispatchChunkSize;
            // Zero or a negative chunk size means "derive it from pointCount". The result is then
            // clamped to 16..1024 so each launch has a bounded size.
            if (safeChunkSize < 1) safeChunkSize = ComputeSafeCandidateChunkSize(pointCount);
            if (safeChunkSize < 16) safeChunkSize = 16;
            if (safeChunkSize > 1024) safeChunkSize = 1024;

            int candidateEnd = candidateOffset + candidateCount;
            // Each launch covers at most safeChunkSize candidates, and the wait after it gives a
            // cancellation check between chunks. For example, range 0..600 with chunk 256 launches
            // 256, 256 and 88 threads.
            for (int chunkStart = candidateOffset; chunkStart < candidateEnd; chunkStart += safeChunkSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int local = Math.Min(safeChunkSize, candidateEnd - chunkStart);
                // The kernel adds chunkStart to each thread index, so thread i scores absolute
                // candidate chunkStart + i.
                _scoreKernel(local, _coordinateBuffer.View, _scoreBuffer.View, _violationBuffer.View,
                    pointCount, minimumAngleCosine, chunkStart);
                // Waiting here keeps each blocking wait short and makes results complete before
                // the next chunk or the final copy.
                _accelerator.Synchronize();
            }
            // A cancellation during the last chunk surfaces here, before any results are copied
            // back.
            cancellationToken.ThrowIfCancellationRequested();

            // Copies the full device buffers; only entries in the requested range were computed by
            // this call.
            _scoreBuffer.CopyToCPU(scores);
            _violationBuffer.CopyToCPU(violationCounts);
        }

        /// <summary>
        /// Reallocates each buffer group only when its length changes, disposing the old buffer
        /// first so device memory is not held twice.
        /// </summary>
        private void EnsureBuffers(int coordinateCount, int candidateCount)
        {
            if (_coordinateBuffer == null || _coordinateBufferLength != coordinateCount)
            {
                if (_coordinateBuffer != null) _coordinateBuffer.Dispose();
                _coordinateBuffer = _accelerator.Allocate1D<double>(coordinateCount);
                _coordinateBufferLength = coordinateCount;
            }

            if (_scoreBuffer == null || _violationBuffer == null || _candidateBufferLength != candidateCount)
            {
                if (_scoreBuffer != null) _scoreBuffer.Dispose();
                if (_violationBuffer != null) _violationBuffer.Dispose();
                _scoreBuffer = _accelerator.Allocate1D<double>(candidateCount);
                _violationBuffer = _accelerator.Allocate1D<int>(candidateCount);
                _candidateBufferLength = candidateCount;
            }
        }

        /// <summary>
        /// Intersection checks grow with pointCount², so the chunk shrinks as points grow. For 100
        /// points the work is 10000 and 1500000 / 10000 = 150; for 50 points 600 is capped to 256;
        /// for 400 points 9 is raised to 16.
        /// </summary>
        private static int ComputeSafeCandidateChunkSize(int pointCount)
        {
            // 每个候选需要检查所有线段相交。点数增加时相交检查成本按 O(点数²) 增长，
            // 因此随点数缩小提交批量，保证单次 GPU.Synchronize() 可预测地返回。
            long workPerCandidate = Math.Max(1L, (long)pointCount * pointCount);
            int safeSize = (int)Math.Max(16L, 1500000L / workPerCandidate);
            if (safeSize > 256) safeSize = 256;
            return safeSize;
        }

        /// <summary>
        /// Each candidate occupies pointCount consecutive XYZ triples. Lower scores are better.
        /// Hard failures add 1e12 per bad segment or turn, 1e10 per crossing and about 1e8 per
        /// sharp turn, so any violation outweighs the soft terms for smoothness, length spread and
        /// total length.
        /// </summary>
        private static void ScoreCandidateKernel(
            Index1D index,
            ArrayView<double> coordinates,
            ArrayView<double> scores,
            ArrayView<int> violationCounts,
            int pointCount,
            double minimumAngleCosine,
            int candidateOffset)
        {
            int candidate = candidateOffset + index;
            // Start of this candidate's first X value in the flat array; candidate 2 with 10
            // points starts at 60.
            int baseOffset = candidate * pointCount * 3;
            double score = 0.0;
            int violations = 0;
            double totalLength = 0.0;
            double segmentSquareSum = 0.0;
            int segmentCount = pointCount - 1;

            // 航段长度与连续两航段夹角必须对所有候选合法。
            for (int segment = 0; segment < segmentCount; segment++)
            {
                int aOffset = baseOffset + segment * 3;
                int bOffset = aOffset + 3;
                double dx = coordinates[bOffset] - coordinates[aOffset];
                double dy = coordinates[bOffset + 1] - coordinates[aOffset + 1];
                double dz = coordinates[bOffset + 2] - coordinates[aOffset + 2];
                double length2 = dx * dx + dy * dy + dz * dz;
                // Segments shorter than 0.001 units, NaN or near-infinite lengths count as a
                // violation and are left out of the length totals. NaN fails every comparison in
                // IsFinitePositive.
                if (!IsFinitePositive(length2) || length2 < 1.0e-6)
                {
                    violations++;
                    score += 1.0e12;
                }
                else
                {
                    double length = Math.Sqrt(length2);
                    totalLength += length;
                    segmentSquareSum += length2;
                }
            }

            // Each interior point is checked against its neighbours, using vectors from the point
            // back to the previous one and forward to the next one.
            for (int middle = 1; middle < pointCount - 1; middle++)
            {
                int previousOffset = baseOffset + (middle - 1) * 3;
                int centerOffset = previousOffset + 3;
                int nextOffset = centerOffset + 3;
                double inX = coordinates[previousOffset] - coordinates[centerOffset];
                double inY = coordinates[previousOffset + 1] - coordinates[centerOffset + 1];
                double inZ = coordinates[previousOffset + 2] - coordinates[centerOffset + 2];
                double outX = coordinates[nextOffset] - coordinates[centerOffset];
                double outY = coordinates[nextOffset + 1] - coordinates[centerOffset + 1];
                double outZ = coordinates[nextOffset + 2] - coordinates[centerOffset + 2];
                double inMagnitude2 = inX * inX + inY * inY + inZ * inZ;
                double outMagnitude2 = outX * outX + outY * outY + outZ * outZ;
                // A zero-length neighbour vector leaves the angle undefined, so it is penalised
                // instead of dividing by zero.
                if (!IsFinitePositive(inMagnitude2) || !IsFinitePositive(outMagnitude2))
                {
                    violations++;
                    score += 1.0e12;
                }
                else
                {
                    // Cosine of the interior angle at the vertex: a straight pass gives -1, a
                    // right angle 0, and a full reversal +1.
                    double cosineTurn = (inX * outX + inY * outY + inZ * outZ) /
                        Math.Sqrt(inMagnitude2 * outMagnitude2);
                    // A cosine above the threshold means the interior angle is narrower than
                    // allowed. With threshold 0.5 and cosine 0.6, the overshoot is 0.1 and the
                    // penalty is 1e8 + 0.01 × 1e9 = 1.1e8.
                    if (cosineTurn > minimumAngleCosine)
                    {
                        violations++;
                        double overshoot = cosineTurn - minimumAngleCosine;
                        score += 1.0e8 + overshoot * overshoot * 1.0e9;
                    }
                    else
                    {
                        // 受限启发式：转向“越尖”惩罚越大；退化
                        // stepback（来回）已由上面的夹角惩罚拦截。
                        score += (cosineTurn + 1.0) * (cosineTurn + 1.0) * 10.0;
                    }
                }
            }

            // 使用 3D 坐标的 XY 投影检查自交。
            for (int firstSegment = 0; firstSegment < segmentCount - 1; firstSegment++)
            {
                // Starting at firstSegment + 2 skips neighbouring segments, which always share an
                // endpoint. Each remaining pair is tested once, XY only, so altitude never
                // separates crossing legs.
                for (int secondSegment = firstSegment + 2; secondSegment < segmentCount; secondSegment++)
                {
                    if (secondSegment == firstSegment + 1) continue;
                    if (SegmentsIntersect2D(coordinates, baseOffset, firstSegment, secondSegment))
                    {
                        violations++;
                        score += 1.0e10;
                    }
                }
            }

            // Soft terms apply only when some segment was valid. For example, legs of 3 and 5 give
            // mean 4 and variance (9 + 25) / 2 − 16 = 1, adding 0.01.
            if (segmentCount > 0 && totalLength > 0.0)
            {
                double meanLength = totalLength / segmentCount;
                // This is the mean of squares minus the square of the mean; rounding can make it
                // slightly negative, hence the check. totalLength holds 3D leg lengths, not XY
                // projections.
                double lengthVariance = segmentSquareSum / segmentCount - meanLength * meanLength;
                if (lengthVariance > 0.0)
                    score += lengthVariance * 0.01;
                // Total length weighs least, so it only separates paths that are otherwise nearly
                // equal.
                score += totalLength * 0.000001;
            }
            // NaN fails both comparisons in IsFinite, so NaN and huge scores are pinned to 1e300,
            // with a million extra violations that rank them below any ordinary failure.
            if (!IsFinite(score))
            {
                score = 1.0e300;
                violations += 1000000;
            }
            // Writes at the absolute candidate index, matching the layout of the result arrays on
            // the host.
            scores[candidate] = score;
            violationCounts[candidate] = violations;
        }

        /// <summary>
        /// Counts only proper crossings, where each segment's endpoints lie strictly on opposite
        /// sides of the other segment's line. Touching endpoints and collinear overlaps within 1e-9
        /// count as no intersection.
        /// </summary>
        private static bool SegmentsIntersect2D(ArrayView<double> coordinates,
            int baseOffset, int firstSegment, int secondSegment)
        {
            int aOffset = baseOffset + firstSegment * 3;
            int bOffset = aOffset + 3;
            int cOffset = baseOffset + secondSegment * 3;
            int dOffset = cOffset + 3;

            double ax = coordinates[aOffset];
            double ay = coordinates[aOffset + 1];
            double bx = coordinates[bOffset];
            double by = coordinates[bOffset + 1];
            double cx = coordinates[cOffset];
            double cy = coordinates[cOffset + 1];
            double dx = coordinates[dOffset];
            double dy = coordinates[dOffset + 1];

            double o1 = Orientation(ax, ay, bx, by, cx, cy);
            double o2 = Orientation(ax, ay, bx, by, dx, dy);
            double o3 = Orientation(cx, cy, dx, dy, ax, ay);
            double o4 = Orientation(cx, cy, dx, dy, bx, by);
            const double epsilon = 1.0e-9;
            if ((o1 > epsilon && o2 < -epsilon || o1 < -epsilon && o2 > epsilon) &&
                (o3 > epsilon && o4 < -epsilon || o3 < -epsilon && o4 > epsilon))
            {
                return true;
            }
            return false;
        }

        private static double Orientation(double ax, double ay, double bx, double by,
            double cx, double cy)
        {
            // Twice the signed area of triangle abc: positive when c is left of a→b, negative when
            // right, zero when collinear.
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }

        private static bool IsFinitePositive(double value)
        {
            // Rejects zero, negatives, NaN and anything at or beyond 1e300.
            return value > 0.0 && value < 1.0e300;
        }

        private static bool IsFinite(double value)
        {
            return value > -1.0e300 && value < 1.0e300;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("QuantumGpuRuntime");
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set first, so a repeated call returns at once. Buffers are released
            // before the accelerator and context that own them.
            _disposed = true;
            if (_coordinateBuffer != null) { _coordinateBuffer.Dispose(); _coordinateBuffer = null; }
            if (_scoreBuffer != null) { _scoreBuffer.Dispose(); _scoreBuffer = null; }
            if (_violationBuffer != null) { _violationBuffer.Dispose(); _violationBuffer = null; }
            if (_accelerator != null) _accelerator.Dispose();
            if (_context != null) _context.Dispose();
        }
    }
    /// <summary>
    /// Process-wide scheduler shared by every caller. Its throughput figures and GPU trust flag
    /// change under _metricSync, so plans built on different threads see consistent rates.
    /// </summary>
    internal sealed class QuantumExecutionEquilibrium93 : IDisposable
    {
        private static readonly QuantumExecutionEquilibrium93 _shared = new QuantumExecutionEquilibrium93();
        private const int MaximumCpuWorkers = 16;
        /// <summary>
        /// A batch needs at least this many estimated work units before the GPU is considered.
        /// </summary>
        private const long MinimumGpuStructuralWorkUnits = 8000L;
        /// <summary>
        /// Smallest slice worth giving to either side. A plan never produces a CPU or GPU share of
        /// 1 to 15 candidates.
        /// </summary>
        private const int MinimumParallelSliceCandidates = 16;
        /// <summary>
        /// Low mantissa bits cleared by CanonicalScoreKey, so CPU and GPU scores that differ only
        /// in their last rounding bits compare equal.
        /// </summary>
        private const int CanonicalScoreMantissaDropBits = 7;
        /// <summary>
        /// Weight of a new throughput sample; BlendRate gives the old rate the remaining 0.75.
        /// </summary>
        private const double ThroughputEwmaAlpha = 0.25;

        private readonly DeterministicCpuWorkerPool93 _cpuPool;
        private readonly DeterministicModelLane93 _modelLane;
        private readonly object _metricSync = new object();
        private double _cpuWorkUnitsPerSecond;
        private double _gpuWorkUnitsPerSecond;
        private int _cpuSamples;
        private int _gpuSamples;
        /// <summary>
        /// Starts true. Only MarkGpuNumericalMismatch changes it, and only to false, so one
        /// mismatch disables GPU planning for the rest of the process.
        /// </summary>
        private bool _gpuNumericallyTrusted;
        private bool _disposed;

        private QuantumExecutionEquilibrium93()
        {
            int workers = ComputeCpuWorkerCount(Environment.ProcessorCount);
            _cpuPool = new DeterministicCpuWorkerPool93(workers);
            _modelLane = new DeterministicModelLane93();
            _gpuNumericallyTrusted = true;
            // Disposes the worker pool and model lane when the process exits, because the
            // singleton is never disposed by callers.
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        public static QuantumExecutionEquilibrium93 Shared
        {
            get { return _shared; }
        }

        public int CpuWorkerCount
        {
            get { return _cpuPool.WorkerCount; }
        }

        /// <summary>
        /// Runs work on the model lane inside a performance probe that records the CPU worker and
        /// processor counts; the returned task carries work's result.
        /// </summary>
        public Task<T> RunModelWork<T>(Func<T> work, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (work == null) throw new ArgumentNullException("work");
            return _modelLane.Enqueue<T>(delegate
            {
                using (RotateWaypointsPlugin1.SaBinaryBlackBoxLog.BeginPerformanceProbe(
                    "Execution93", "ModelLane.Work", 100.0, "cpuWorkers", CpuWorkerCount,
                    "processorCount", Environment.ProcessorCount))
                {
                    return work();
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Estimates per-candidate cost as 1 + segments + turns + pairs of interior points. For 10
        /// points: 1 + 9 + 8 + 28 = 46, so 200 candidates cost 9200 units, just above the 8000 GPU
        /// minimum.
        /// </summary>
        public long ComputeCandidateWorkUnits(int candidateCount, int pointCount)
        {
            if (candidateCount <= 0) return 0L;
            long nominalSegments = Math.Max(0, pointCount - 1);
            long nominalTurns = Math.Max(0, pointCount - 2);
            long conservativeMiddleCount = Math.Max(0, pointCount - 2);
            long conservativeComparisons = conservativeMiddleCount <= 1L
                ? 0L
                : conservativeMiddleCount * (conservativeMiddleCount - 1L) / 2L;
            long workPerCandidate = 1L + nominalSegments + nominalTurns + conservativeComparisons;
            if (workPerCandidate < 1L) workPerCandidate = 1L;
            // Saturates at long.MaxValue instead of overflowing for huge batches.
            return SaturatingMultiply(candidateCount, workPerCandidate);
        }

        public long ComputeCandidateWorkUnitsForRange(int candidateCount, int pointCount)
        {
            return ComputeCandidateWorkUnits(candidateCount, pointCount);
        }

        /// <summary>
        /// All three conditions must hold: GPU enabled, at least 16 candidates, and results still
        /// trusted.
        /// </summary>
        public bool ShouldAttemptGpuCandidateScoring(int candidateCount, int pointCount, bool enableGpu)
        {
            if (!enableGpu || candidateCount < MinimumParallelSliceCandidates) return false;
            if (!IsGpuNumericallyTrusted()) return false;
            return ComputeCandidateWorkUnits(candidateCount, pointCount) >= MinimumGpuStructuralWorkUnits;
        }

        public QuantumCandidateExecutionPlan93 BuildCandidateExecutionPlan(
            int candidateCount,
            int pointCount,
            bool enableGpu,
            bool gpuAvailable)
        {
            return BuildCandidateExecutionPlan(candidateCount, pointCount, enableGpu, gpuAvailable, candidateCount);
        }

        /// <summary>
        /// gpuEligibilityCandidateCount lets a caller judge GPU worth by a larger overall batch
        /// while splitting only candidateCount. The larger of the two is used for the work
        /// threshold.
        /// </summary>
        public QuantumCandidateExecutionPlan93 BuildCandidateExecutionPlan(
            int candidateCount,
            int pointCount,
            bool enableGpu,
            bool gpuAvailable,
            int gpuEligibilityCandidateCount)
        {
            ThrowIfDisposed();
            // An empty or negative batch yields a zero-length CPU plan that still carries a valid
            // per-candidate cost.
            if (candidateCount < 1) return QuantumCandidateExecutionPlan93.CpuOnly(0, ComputeCandidateWorkUnits(1, pointCount));

            int eligibilityCount = Math.Max(candidateCount, gpuEligibilityCandidateCount);
            long candidateWorkUnits = ComputeCandidateWorkUnits(eligibilityCount, pointCount);
            long perCandidate = Math.Max(1L, ComputeCandidateWorkUnits(1, pointCount));
            // A batch also stays on the CPU if the GPU is absent, distrusted, the work is below
            // 8000 units or the batch is under 16 candidates.
            if (!enableGpu || !gpuAvailable || !IsGpuNumericallyTrusted() ||
                candidateWorkUnits < MinimumGpuStructuralWorkUnits ||
                candidateCount < MinimumParallelSliceCandidates)
            {
                return QuantumCandidateExecutionPlan93.CpuOnly(candidateCount, perCandidate);
            }

            double cpuRate;
            double gpuRate;
            int cpuSamples;
            int gpuSamples;
            // Reads all four metrics in one lock, so the rates and sample counts belong to the
            // same moment.
            lock (_metricSync)
            {
                cpuRate = _cpuWorkUnitsPerSecond;
                gpuRate = _gpuWorkUnitsPerSecond;
                cpuSamples = _cpuSamples;
                gpuSamples = _gpuSamples;
            }

            // cpuCount holds the CPU share. The plan below gives candidates [0, cpuCount) to the
            // CPU and the remainder to the GPU, and the GpuOnly and CpuOnly returns follow the
            // same meaning.
            int cpuCount;
            // Until both sides have a rate, a small GPU probe slice is sent. For 200 candidates:
            // min(64, 50) = 50, max(16, 50) = 50, so the CPU gets 150 and the GPU 50.
            if (cpuSamples < 1 || gpuSamples < 1 || cpuRate <= 0.0 || gpuRate <= 0.0)
            {
                // 首个吞吐样本：派发一小份 GPU 切片用于测速，其余工作由 CPU 立即处理。
                int sample = Math.Max(MinimumParallelSliceCandidates,
                    Math.Min(64, candidateCount / 4));
                if (sample > candidateCount) sample = candidateCount;
                cpuCount = candidateCount - sample;
            }
            else
            {
                double totalRate = cpuRate + gpuRate;
                // The GPU must beat the CPU by more than 10% to get any work.
                if (gpuRate <= cpuRate * 1.10)
                    return QuantumCandidateExecutionPlan93.CpuOnly(candidateCount, perCandidate);
                double cpuFraction = totalRate > 0.0 ? cpuRate / totalRate : 1.0;
                // Splits in proportion to rate. CPU 1000 and GPU 3000 units/s give a CPU fraction
                // of 0.25, so 200 candidates split 50 CPU / 150 GPU.
                cpuCount = (int)Math.Round(candidateCount * cpuFraction,
                    MidpointRounding.AwayFromZero);
            }

            // 保护最小并行度和零切片。这样一个预算只会生成至少 16 个候选的一份 GPU
            // 任务；当 CPU 权重之后变为零时，分片长度会自动退化为整批 GPU。
            if (cpuCount < MinimumParallelSliceCandidates) cpuCount = 0;
            // A CPU share under 16 goes wholly to the GPU, then a GPU share under 16 goes back to
            // the CPU. With 30 candidates and cpuCount 20, the GPU remainder 10 makes the plan
            // CPU-only.
            if (candidateCount - cpuCount < MinimumParallelSliceCandidates) cpuCount = candidateCount;

            if (cpuCount <= 0)
                return QuantumCandidateExecutionPlan93.GpuOnly(candidateCount, perCandidate);
            if (cpuCount >= candidateCount)
                return QuantumCandidateExecutionPlan93.CpuOnly(candidateCount, perCandidate);
            return new QuantumCandidateExecutionPlan93{
                CpuStart = 0,
                CpuCount = cpuCount,
                GpuStart = cpuCount,
                GpuCount = candidateCount - cpuCount,
                WorkUnitsPerCandidate = perCandidate,
                Description = "CPU/GPU equilibrium"
            };
        }

        public QuantumCpuBatchHandle93 BeginCpuWork(int startIndex, int count,
            Action<int> body, CancellationToken cancellationToken, long workUnits)
        {
            ThrowIfDisposed();
            if (body == null) throw new ArgumentNullException("body");
            return _cpuPool.Begin(startIndex, count, body, cancellationToken, workUnits);
        }

        public void RecordCpuSample(long workUnits, double elapsedSeconds)
        {
            RecordSample(false, workUnits, elapsedSeconds);
        }

        public void RecordGpuSample(long workUnits, double elapsedSeconds)
        {
            RecordSample(true, workUnits, elapsedSeconds);
        }

        /// <summary>
        /// Ignores zero work, elapsed times of 1 µs or less, and non-finite values, so one timer
        /// glitch cannot skew the rate.
        /// </summary>
        private void RecordSample(bool gpu, long workUnits, double elapsedSeconds)
        {
            if (workUnits <= 0L || elapsedSeconds <= 0.000001 ||
                double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds)) return;
            double sample = workUnits / elapsedSeconds;
            if (sample <= 0.0 || double.IsNaN(sample) || double.IsInfinity(sample)) return;

            lock (_metricSync)
            {
                if (gpu)
                {
                    _gpuWorkUnitsPerSecond = BlendRate(_gpuWorkUnitsPerSecond, sample, _gpuSamples);
                    _gpuSamples++;
                }
                else
                {
                    _cpuWorkUnitsPerSecond = BlendRate(_cpuWorkUnitsPerSecond, sample, _cpuSamples);
                    _cpuSamples++;
                }
            }
        }

        /// <summary>
        /// The first sample replaces the rate outright; after that, old 1000 and new 2000 blend to
        /// 1250.
        /// </summary>
        private static double BlendRate(double oldRate, double newRate, int sampleCount)
        {
            if (sampleCount <= 0 || oldRate <= 0.0) return newRate;
            return oldRate * 0.75 + newRate * ThroughputEwmaAlpha;
        }

        /// <summary>
        /// GPU 搜索按短批提交；根据 GPU 实测吞吐率自适应收缩批量。
        /// </summary>
        public int ComputeGpuDispatchCandidateCount(int pointCount)
        {
            return ComputeGpuDispatchCandidateCount(pointCount, 256);
        }

        /// <summary>
        /// Targets about 25 ms of GPU work per dispatch once a rate exists, or 15000 units
        /// otherwise. The result is never above the requested size clamped to 16..1024, and never
        /// below 16.
        /// </summary>
        public int ComputeGpuDispatchCandidateCount(int pointCount, int requestedBatchSize)
        {
            long perCandidate = Math.Max(1L, ComputeCandidateWorkUnits(1, pointCount));
            double gpuRate;
            int gpuSamples;
            lock (_metricSync)
            {
                gpuRate = _gpuWorkUnitsPerSecond;
                gpuSamples = _gpuSamples;
            }

            const double targetGpuSliceSeconds = 0.025;
            const long fallbackCandidateSlice = 15000L;
            long safeWorkBudget;
            if (gpuSamples > 0 && gpuRate > 0.0)
            {
                // With a measured rate, the budget is at least 16 candidates' work. A rate of 1e6
                // units/s gives 25000 units, which is 543 candidates at 46 units each, then capped
                // to the requested size.
                safeWorkBudget = (long)Math.Max(perCandidate * (double)MinimumParallelSliceCandidates,
                    gpuRate * targetGpuSliceSeconds);
            }
            else
            {
                safeWorkBudget = fallbackCandidateSlice;
            }

            int batch = requestedBatchSize;
            if (batch < MinimumParallelSliceCandidates) batch = MinimumParallelSliceCandidates;
            if (batch > 1024) batch = 1024;
            // Large paths hit the floor. At 100 points a candidate costs 1 + 99 + 98 + 4753 = 4951
            // units, and 15000 / 4951 = 3 is raised to 16.
            int dynamicBatch = (int)Math.Max(MinimumParallelSliceCandidates,
                safeWorkBudget / perCandidate);
            if (dynamicBatch > batch) dynamicBatch = batch;
            return dynamicBatch;
        }

        /// <summary>
        /// Bit patterns of positive doubles sort like their values, so clearing the low 7 bits
        /// keeps ordering while merging scores that differ by about 2^-45 of their size.
        /// Non-positive scores map to 0; NaN, infinities and scores of 1e300 or more map to
        /// long.MaxValue.
        /// </summary>
        public long CanonicalScoreKey(double score)
        {
            if (double.IsNaN(score) || double.IsInfinity(score) || score >= 1.0e300)
                return long.MaxValue;
            if (score <= 0.0) return 0L;
            long bits = BitConverter.DoubleToInt64Bits(score);
            long mask = (1L << CanonicalScoreMantissaDropBits) - 1L;
            return bits & ~mask;
        }

        public bool AreCanonicalScoresEquivalent(double first, double second)
        {
            return CanonicalScoreKey(first) == CanonicalScoreKey(second);
        }

        public bool IsGpuNumericallyTrusted()
        {
            lock (_metricSync) { return _gpuNumericallyTrusted; }
        }

        public void MarkGpuNumericalMismatch()
        {
            lock (_metricSync) { _gpuNumericallyTrusted = false; }
        }

        /// <summary>
        /// Picks GPU candidates to recheck on the CPU. The picks are the first, last and quarter
        /// points of the GPU range plus its eight best results, returned ascending with duplicates
        /// merged. Score and violation arrays are indexed by absolute candidate number.
        /// </summary>
        public int[] BuildGpuValidationSample(int gpuStart, int gpuCount,
            double[] gpuScores, int[] gpuViolations)
        {
            if (gpuCount <= 0) return new int[0];
            int end = gpuStart + gpuCount;
            var indices = new System.Collections.Generic.HashSet<int>();
            // For gpuStart 100 and gpuCount 40 these are 100, 139, 110, 120 and 130.
            AddSampleIndex(indices, gpuStart, gpuStart, end);
            AddSampleIndex(indices, end - 1, gpuStart, end);
            AddSampleIndex(indices, gpuStart + gpuCount / 4, gpuStart, end);
            AddSampleIndex(indices, gpuStart + gpuCount / 2, gpuStart, end);
            AddSampleIndex(indices, gpuStart + (gpuCount * 3) / 4, gpuStart, end);

            var ranked = new System.Collections.Generic.List<ValidationCandidate93>(gpuCount);
            for (int i = gpuStart; i < end; i++)
            {
                // Entries missing from short or null arrays rank last, with maximum violations and
                // key.
                ranked.Add(new ValidationCandidate93{
                    Candidate = i,
                    Violations = gpuViolations == null || i >= gpuViolations.Length ? int.MaxValue : gpuViolations[i],
                    ScoreKey = gpuScores == null || i >= gpuScores.Length ? long.MaxValue : CanonicalScoreKey(gpuScores[i])
                });
            }
            // Orders by violations, then canonical score, then index, so ties always break the
            // same way.
            ranked.Sort(ValidationCandidate93Comparer.Instance);
            int leaders = Math.Min(8, ranked.Count);
            for (int i = 0; i < leaders; i++) indices.Add(ranked[i].Candidate);

            var sample = new int[indices.Count];
            indices.CopyTo(sample);
            Array.Sort(sample);
            return sample;
        }

        private static void AddSampleIndex(System.Collections.Generic.HashSet<int> set,
            int value, int start, int endExclusive)
        {
            if (value >= start && value < endExclusive) set.Add(value);
        }

        /// <summary>
        /// 1-2 processors get one worker and 3-4 get all but one. Larger machines reserve max(2,
        /// ⌈√n / 2⌉): 8 processors give 6 workers, 64 give 60, capped to 16.
        /// </summary>
        private static int ComputeCpuWorkerCount(int processorCount)
        {
            int available = Math.Max(1, processorCount);
            if (available <= 2) return 1;
            if (available <= 4) return available - 1;
            int reservedProcessors = Math.Max(2,
                (int)Math.Ceiling(Math.Sqrt(available) / 2.0));
            int workers = available - reservedProcessors;
            return Math.Max(2, Math.Min(MaximumCpuWorkers, workers));
        }

        /// <summary>
        /// Non-positive factors give 0; products that would overflow give long.MaxValue.
        /// </summary>
        private static long SaturatingMultiply(long first, long second)
        {
            if (first <= 0L || second <= 0L) return 0L;
            if (first > long.MaxValue / second) return long.MaxValue;
            return first * second;
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Dispose();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("QuantumExecutionEquilibrium93");
        }

        /// <summary>
        /// Idempotent. The model lane is shut before the CPU pool, and later calls that check the
        /// flag throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _modelLane.Dispose();
            _cpuPool.Dispose();
        }

        private sealed class ValidationCandidate93
        {
            public int Candidate;
            public int Violations;
            public long ScoreKey;
        }

        private sealed class ValidationCandidate93Comparer
            : System.Collections.Generic.IComparer<ValidationCandidate93>
        {
            public static readonly ValidationCandidate93Comparer Instance =
                new ValidationCandidate93Comparer();

            public int Compare(ValidationCandidate93 x, ValidationCandidate93 y)
            {
                int c = x.Violations.CompareTo(y.Violations);
                if (c != 0) return c;
                c = x.ScoreKey.CompareTo(y.ScoreKey);
                if (c != 0) return c;
                return x.Candidate.CompareTo(y.Candidate);
            }
        }
    }

    /// <summary>
    /// Plan of two contiguous candidate ranges, CPU [CpuStart, CpuStart + CpuCount) and GPU
    /// [GpuStart, GpuStart + GpuCount), which together cover the batch.
    /// </summary>
    internal sealed class QuantumCandidateExecutionPlan93
    {
        public int CpuStart;
        public int CpuCount;
        public int GpuStart;
        public int GpuCount;
        public long WorkUnitsPerCandidate;
        public string Description;

        /// <summary>
        /// Puts the whole batch on the CPU. Negative counts become 0 and the per-candidate cost is
        /// at least 1, so rate maths never divides by zero.
        /// </summary>
        public static QuantumCandidateExecutionPlan93 CpuOnly(int candidateCount,
            long perCandidate)
        {
            return new QuantumCandidateExecutionPlan93{
                CpuStart = 0,
                CpuCount = Math.Max(0, candidateCount),
                GpuStart = 0,
                GpuCount = 0,
                WorkUnitsPerCandidate = Math.Max(1L, perCandidate),
                Description = "CPU deterministic lane"
            };
        }

        /// <summary>
        /// Puts the whole batch on the GPU, with the same clamping as CpuOnly.
        /// </summary>
        public static QuantumCandidateExecutionPlan93 GpuOnly(int candidateCount,
            long perCandidate)
        {
            return new QuantumCandidateExecutionPlan93{
                CpuStart = 0,
                CpuCount = 0,
                GpuStart = 0,
                GpuCount = Math.Max(0, candidateCount),
                WorkUnitsPerCandidate = Math.Max(1L, perCandidate),
                Description = "GPU deterministic lane"
            };
        }
    }

    /// <summary>
    /// State for one CPU batch of Count candidates starting at StartIndex, shared between the
    /// submitting thread and the pool workers.
    /// </summary>
    internal sealed class QuantumCpuBatchHandle93
    {
        /// <summary>
        /// Set once the batch has finished or failed; both wait methods block on it.
        /// </summary>
        internal readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        internal readonly CancellationToken CancellationToken;
        internal readonly Action<int> Body;
        /// <summary>
        /// Called at most once per handle, through ReleaseOnce.
        /// </summary>
        internal readonly Action ReleaseSubmissionGate;
        internal readonly int StartIndex;
        internal readonly int Count;
        internal readonly long WorkUnits;
        /// <summary>
        /// Starts at -1, one before the first relative index 0.
        /// </summary>
        internal int NextRelative;
        /// <summary>
        /// Starts at the worker count given at creation.
        /// </summary>
        internal int RemainingWorkers;
        /// <summary>
        /// Stopwatch ticks; ElapsedSeconds reports 0 while either is unset or the end is not after
        /// the start.
        /// </summary>
        internal long StartTimestamp;
        internal long EndTimestamp;
        internal Exception Error;
        /// <summary>
        /// 0 until the gate is released, then 1; switched atomically by ReleaseOnce.
        /// </summary>
        private int _released;

        internal QuantumCpuBatchHandle93(int startIndex, int count, Action<int> body,
            CancellationToken cancellationToken, long workUnits, int workerCount,
            Action releaseSubmissionGate)
        {
            StartIndex = startIndex;
            Count = count;
            Body = body;
            CancellationToken = cancellationToken;
            WorkUnits = workUnits;
            RemainingWorkers = workerCount;
            NextRelative = -1;
            ReleaseSubmissionGate = releaseSubmissionGate;
        }

        public double ElapsedSeconds
        {
            get
            {
                long end = EndTimestamp;
                long start = StartTimestamp;
                if (end <= start || start <= 0L) return 0.0;
                return (end - start) / (double)Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Blocks until done, then turns a stored error into OperationCanceledException when it was
        /// a cancellation or the token is cancelled, and into InvalidOperationException otherwise.
        /// The gate is released even when this throws.
        /// </summary>
        public void Wait()
        {
            try
            {
                Done.Wait();
                if (Error != null)
                {
                    if (Error is OperationCanceledException ||
                        CancellationToken.IsCancellationRequested)
                        throw new OperationCanceledException(CancellationToken);
                    throw new InvalidOperationException("9.3 CPU 执行分片发生异常。", Error);
                }
                CancellationToken.ThrowIfCancellationRequested();
            }
            finally
            {
                ReleaseOnce();
            }
        }

        /// <summary>
        /// Blocks until done and swallows any exception from the wait itself, for cleanup paths
        /// that must release the gate regardless.
        /// </summary>
        internal void WaitAndReleaseNoThrow()
        {
            try { Done.Wait(); } catch { }
            ReleaseOnce();
        }

        private void ReleaseOnce()
        {
            // The atomic exchange lets only the first of Wait and WaitAndReleaseNoThrow run the
            // callback, even when both run or race.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            if (ReleaseSubmissionGate != null) ReleaseSubmissionGate();
        }
    }
}
