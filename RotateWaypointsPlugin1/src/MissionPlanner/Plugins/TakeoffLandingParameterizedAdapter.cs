/*
 * Builds, ranks, refines and verifies candidate routes inside an ElroTecEngine path buffer so that
 * the route between the third point and the last two fixed points holds exactly the requested
 * number of model points. TryApplyModelSeed lays a first seed into the engine and returns a
 * SeedEvidence, which TrySolveModelOwnedRoute takes as input. TrySolveModelOwnedRoute first tests
 * the current path, then generates seeds by constrained geodesic placement or by cubic Bezier arcs
 * and ranks them through QuantumHybridComputeService. It quick-checks the top seeds and
 * deep-solves the best with engine refinement, resampling and repair passes. The engine path is
 * shared mutable state, so every trial is bracketed by Capture/Restore snapshots, and a
 * thread-static workspace holds packed candidate coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MissionPlanner.ArduPilot;
using MissionPlanner.Utilities;
using ElroTec;
using SaBinaryBlackBoxLog = RotateWaypointsPlugin1.SaBinaryBlackBoxLog;

namespace MissionPlanner.Plugins
{
    /// <summary>
    /// Stateless apart from the thread-static workspace below; every method works on the engine
    /// path buffer passed in, which it overwrites in place.
    /// </summary>
    internal static class TakeoffLandingParameterizedAdapter
    {
        private const double NumericalDistanceToleranceFloorMeters = 0.0001;

        /// <summary>
        /// Each thread gets its own workspace, so searches on different threads never share arrays.
        /// A field initializer on a ThreadStatic field would only run for the first thread, which
        /// is why the workspace is created lazily in GetCandidateSearchWorkspace instead. Every
        /// session started on the same thread reuses this one instance, so a new session overwrites
        /// the previous session's data.
        /// </summary>
        [ThreadStatic]
        private static CandidateSearchWorkspace _candidateSearchWorkspace;

        /// <summary>
        /// Flat buffers reused across candidate searches so that ranking hundreds of candidates
        /// does not allocate per candidate; CandidateIds[v] names the candidate whose points sit in
        /// block v of Coordinates.
        /// </summary>
        private sealed class CandidateSearchWorkspace
        {
            public int[] CandidateIds = Array.Empty<int>();
            /// <summary>
            /// Packed as [valid candidate][point][East, North, Up], so candidate v, point p, axis a
            /// sits at (v * pointCount + p) * 3 + a.
            /// </summary>
            public double[] Coordinates = Array.Empty<double>();
            /// <summary>
            /// Lent to the seed builders as their output buffer; each builder copies it into the
            /// engine path before returning, so its content only lives until the next build.
            /// </summary>
            public World9.EnuVector[] ScratchPoints = Array.Empty<World9.EnuVector>();

            /// <summary>
            /// Reallocates whenever a length differs, not only when it is too small, so each
            /// array's Length always equals the requested size afterwards. Example: 512 candidates
            /// of 9 points need 512 * 9 * 3 = 13,824 doubles; the checked multiply throws
            /// OverflowException instead of wrapping to a small or negative size.
            /// </summary>
            public void EnsureCapacity(int candidateCount, int pointCount)
            {
                int requiredCoordinateCount = checked(candidateCount * pointCount * 3);

                if (CandidateIds.Length != candidateCount)
                    CandidateIds = new int[candidateCount];

                if (Coordinates.Length != requiredCoordinateCount)
                    Coordinates = new double[requiredCoordinateCount];

                if (ScratchPoints.Length != pointCount)
                    ScratchPoints = new World9.EnuVector[pointCount];
            }
        }

        /// <summary>
        /// State for one progressive search at one path length. Candidate numbers below
        /// CandidateLimitBuilt have all been built once; ValidCount of them passed and were stored,
        /// so ValidCount &lt;= CandidateLimitBuilt &lt;= CandidatePoolSize, which keeps writes
        /// inside the workspace arrays sized for CandidatePoolSize.
        /// </summary>
        private sealed class ProgressiveCandidateSearchSession
        {
            public CandidateSearchWorkspace Workspace;
            public int CandidateLimitBuilt;
            public int ValidCount;
            public int CandidatePoolSize;
            /// <summary>
            /// Hashes of every stored geometry, so a candidate number that produces a path
            /// identical to an earlier one is not stored or ranked twice.
            /// </summary>
            public HashSet<ulong> GeometryFingerprints;
        }

        /// <summary>
        /// Returns this thread's workspace, creating it on first use and resizing its arrays to
        /// exactly candidateCount candidates of pointCount points.
        /// </summary>
        private static CandidateSearchWorkspace GetCandidateSearchWorkspace(int candidateCount, int pointCount)
        {
            CandidateSearchWorkspace workspace = _candidateSearchWorkspace;
            if (workspace == null)
            {
                workspace = new CandidateSearchWorkspace();
                _candidateSearchWorkspace = workspace;
            }

            workspace.EnsureCapacity(candidateCount, pointCount);
            return workspace;
        }

        /// <summary>
        /// Starts an empty session whose workspace is sized for the full pool, so later stages can
        /// add candidates without any resizing; the workspace is the thread's shared instance, not
        /// a fresh one.
        /// </summary>
        private static ProgressiveCandidateSearchSession CreateProgressiveCandidateSearchSession(
            int candidatePoolSize,
            int requiredLength)
        {
            return new ProgressiveCandidateSearchSession
            {
                Workspace = GetCandidateSearchWorkspace(candidatePoolSize, requiredLength),
                CandidateLimitBuilt = 0,
                ValidCount = 0,
                CandidatePoolSize = candidatePoolSize,
                GeometryFingerprints = new HashSet<ulong>(),
            };
        }

        /// <summary>
        /// With no math section, the caller's default is passed through unchanged; otherwise the
        /// section decides.
        /// </summary>
        public static int ComputeMaximumPathPoints(TakeoffLandingMathSection section, int legacyDefault)
        {
            return section == null ? legacyDefault : section.ComputeMaxPathPoints();
        }

        /// <summary>
        /// Extra approach points allowed beyond the user points: zero in exact-count mode,
        /// otherwise the smaller of the user count and the repair limit, capped at 6 and floored at
        /// 0. Example: 10 user points and a repair limit of 4 give min(6, min(4, 10)) = 4; a
        /// negative repair limit gives 0.
        /// </summary>
        public static int ComputeApproachExtraPointBudget(TakeoffLandingMathSection section, int legacyDefault)
        {
            if (section == null)
                return legacyDefault;
            if (section.PointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount)
                return 0;

            int requestedUser = Math.Max(0, section.UserDistancePointCount);
            int boundedByConfiguration = Math.Min(6, Math.Min(section.RepairPointLimit, requestedUser));
            return Math.Max(0, boundedByConfiguration);
        }

        /// <summary>
        /// Turns the route in place by rotating path points 2 and 3 about point 1 in the East/North
        /// plane, leaving their Up values and every other point untouched. The angle depends only
        /// on the seed, so the same seed always gives the same turn. Fails with an error text when
        /// the engine is missing or holds fewer than six points.
        /// </summary>
        public static bool TryApplyIndependentRouteSeed(
            ElroTecEngine engine,
            int variationSeed,
            out string error)
        {
            error = string.Empty;
            if (engine == null || engine.PathLength < 6)
            {
                error = "数学引擎尚未建立可变化的六点基本路径。";
                return false;
            }

            // Angle in degrees with magnitude between 3 and 27 and a seed-chosen sign, converted
            // to radians; a zero seed is first replaced by the fixed non-zero seed so it still
            // yields a definite turn.
            double angle = InitialVariationOffsetDeg(NormalizeVariationSeed(variationSeed)) * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            unsafe
            {
                World9.EnuVector* path = engine.GetPathPointer();
                World9.EnuVector anchor = path[1];
                // Standard 2-D rotation about the anchor: a positive angle turns points
                // counterclockwise, from East toward North. Example: with a 90 degree angle a
                // point 10 m east of the anchor moves to 10 m north of it.
                for (int i = 2; i <= 3; i++)
                {
                    double dx = path[i].East - anchor.East;
                    double dy = path[i].North - anchor.North;
                    path[i] = new World9.EnuVector(
                        anchor.East + cos * dx - sin * dy,
                        anchor.North + sin * dx + cos * dy,
                        path[i].Up);
                }
            }

            return true;
        }

        /// <summary>
        /// Validates the section, builds the guidance distances and writes a first candidate path
        /// into the engine. On success it returns evidence recording the path length, the requested
        /// and model point counts, the repair limits and the normalized variation seed. The
        /// evidence always uses exact-count mode, whatever the section's own budget mode is.
        /// </summary>
        public static bool TryApplyModelSeed(
            ElroTecEngine engine,
            TakeoffLandingMathSection section,
            int variationSeed,
            out SeedEvidence evidence,
            out string error)
        {
            evidence = null;
            error = string.Empty;
            // Without a math section there is nothing to seed: success with null evidence, and
            // TrySolveModelOwnedRoute treats null evidence as nothing to solve.
            if (section == null)
                return true;

            if (!section.TryValidate(out string validationError))
            {
                error = validationError;
                return false;
            }

            if (engine == null || engine.PathLength < 6)
            {
                error = "数学引擎尚未建立 Home/VTOL/P2/P3/Entry/Next 基本结构。";
                return false;
            }

            // One guidance distance per model point, so its length fixes ModelPointCount, and the
            // section turns that count into the initial path length checked against engine
            // capacity.
            double[] guidanceDistances = section.BuildDistanceVector();
            int initialLength = section.ComputeInitialPathLengthForUserPointCount(guidanceDistances.Length);
            if (initialLength > engine.PathCapacity)
            {
                error = "模式二数学点数超过引擎容量。required=" +
                        initialLength.ToString(CultureInfo.InvariantCulture) +
                        ", capacity=" +
                        engine.PathCapacity.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            // The guide is captured before either builder runs, so the arc fallback starts from
            // the same unmodified path as the constrained attempt.
            PathSnapshot guide = Capture(engine);
            evidence = new SeedEvidence
            {
                InitialPathLength = initialLength,
                RequestedUserDistancePointCount = section.UserDistancePointCount,
                ModelPointCount = guidanceDistances.Length,
                ConfiguredRepairPointLimit = section.RepairPointLimit,
                RepairPointLimit = section.ComputeEffectiveRepairPointLimit(guidanceDistances.Length),
                GuidanceDistancesMeters = guidanceDistances,
                PointBudgetMode = TakeoffLandingPointBudgetMode.ExactUserDistancePointCount,
                VariationSeed = NormalizeVariationSeed(variationSeed),
            };

            // Initial viewer/optimizer seed：优先保留 UI 相对距离，
            // 若该种子在当前迁移中不可解则立即回退到曲线种子。
            if (!TryBuildConstrainedCandidate(
                    engine,
                    guide,
                    evidence,
                    initialLength,
                    InitialVariationOffsetDeg(evidence.VariationSeed),
                    out error) &&
                !TryBuildModelOwnedArcCandidate(
                    engine,
                    guide,
                    evidence,
                    initialLength,
                    0,
                    out error))
            {
                // Both builders write the engine path only after every point is placed, so when
                // both fail the engine still holds the path it had on entry and the caller
                // receives no partial evidence.
                evidence = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Convenience overload that cannot be cancelled.
        /// </summary>
        public static bool TrySolveModelOwnedRoute(
            ElroTecEngine engine,
            TakeoffLandingMathSection section,
            SeedEvidence evidence,
            int maxPoints,
            double phiMinHardDeg,
            double phiPrefDeg,
            int candidateAttempts,
            double toleranceMeters,
            out string detail)
        {
            return TrySolveModelOwnedRoute(engine, section, evidence, maxPoints, phiMinHardDeg, phiPrefDeg,
                candidateAttempts, toleranceMeters, CancellationToken.None, out detail);
        }

        public static bool TrySolveModelOwnedRoute(
            ElroTecEngine engine,
            TakeoffLandingMathSection section,
            SeedEvidence evidence,
            int maxPoints,
            double phiMinHardDeg,
            double phiPrefDeg,
            int candidateAttempts,
            double toleranceMeters,
            CancellationToken cancellationToken,
            out string detail)
        {
            // Uses a ranked pool of 512 candidates and turns the hybrid ranker on.
            return TrySolveModelOwnedRoute(engine, section, evidence, maxPoints, phiMinHardDeg, phiPrefDeg,
                candidateAttempts, 512, true, toleranceMeters, cancellationToken, out detail);
        }

        /// <summary>
        /// Returns true when a route with exactly the requested model point count passes the slope
        /// contract, VerifyHardAll and the point-budget check; the accepted path is left in the
        /// engine and its figures are copied into evidence. The stages are: direct check of the
        /// current path, a single-point takeover when N is 1, then an adaptive search of ranked
        /// seeds. On total failure the engine is restored to the path it had after the slope
        /// contract and detail explains the last errors. Cancellation throws
        /// OperationCanceledException from inside the search.
        /// </summary>
        public static bool TrySolveModelOwnedRoute(
            ElroTecEngine engine,
            TakeoffLandingMathSection section,
            SeedEvidence evidence,
            int maxPoints,
            double phiMinHardDeg,
            double phiPrefDeg,
            int candidateAttempts,
            int hybridCandidateBatchSize,
            bool enableHybridGpu,
            double toleranceMeters,
            CancellationToken cancellationToken,
            out string detail)
        {
            // Every return path lies inside this using block, so the probe is closed whether the
            // solve succeeds, fails or throws on cancellation.
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "ModelOwnedRoute",
                250.0,
                "candidateAttempts",
                candidateAttempts,
                "hybridCandidateBatchSize",
                hybridCandidateBatchSize,
                "enableHybridGpu",
                enableHybridGpu,
                "maxPoints",
                maxPoints))
            {
            detail = string.Empty;
            // Null section or evidence means no model-owned route was requested, which counts as
            // success with no change to the engine.
            if (section == null || evidence == null)
                return true;
            if (engine == null || !engine.IsModelInitialized)
            {
                detail = "数学引擎为空或尚未初始化。";
                return false;
            }
            if (!section.TryValidate(out string validationError))
            {
                detail = validationError;
                return false;
            }

            // The slope contract is applied before the guide snapshot is taken, so the guide and
            // every later Restore already carry it.
            if (!engine.TryApplyMode2SlopeContract93(out _, out string slopeContractError))
            {
                detail = slopeContractError;
                return false;
            }

            if (candidateAttempts < 1)
                candidateAttempts = 1;

            // Deep-solve budget: four per attempt, kept between 16 and 64. Example: 3 attempts
            // give max(16, 12) = 16, 10 give 40, 20 give min(64, 80) = 64.
            int constructiveCandidateAttempts = Math.Max(16, Math.Min(64, candidateAttempts * 4));

            // Pool size is held between 32 and 4096, which also bounds the workspace at 4096 *
            // length * 3 doubles.
            if (hybridCandidateBatchSize < 32)
                hybridCandidateBatchSize = 32;
            if (hybridCandidateBatchSize > 4096)
                hybridCandidateBatchSize = 4096;

            // constructive candidates are valid alternatives, but they must never
            // shrink the GPU/CPU-ranked 512 bearing/arc pool.
            int searchCandidatePoolSize = Math.Max(constructiveCandidateAttempts, hybridCandidateBatchSize);

            // Every trial overwrites the engine path, so each one starts from this snapshot
            // through Restore.
            PathSnapshot modelGuide = Capture(engine);
            string lastHard = string.Empty;
            string lastPoint = string.Empty;
            string lastSeedError = string.Empty;
            string hybridDetail = QuantumHybridComputeService.Shared.GetConfiguredStatusText(enableHybridGpu);
            // Holds exactly one count, so the search loop below runs once.
            int[] candidatePointCounts = BuildUserPointCandidateCounts(section);

            // The path already in the engine may satisfy everything; if so it is accepted without
            // any search and the hybrid service is told a direct model result was accepted.
            SeedEvidence acceptedEvidence = CreateCandidateEvidence(evidence, section.UserDistancePointCount);
            if (VerifyModelOwnedResult(engine, acceptedEvidence, out lastHard, out lastPoint))
            {
                QuantumHybridComputeService.Shared.MarkDirectModelAccepted(enableHybridGpu);
                // Copies into the caller's evidence object, so the caller sees the accepted path
                // length, a repair limit of 0 and exact-count mode after success.
                CopyAcceptedEvidence(evidence, acceptedEvidence, engine.PathLength);
                detail = BuildAcceptedDetail(evidence, engine.PathLength) +
                         ", searchAttempts=0(model-direct), hybrid={" +
                         QuantumHybridComputeService.Shared.LastStatus + "}";
                return true;
            }

            // A single-point route is first repaired from the original path.
            // Both attempts pass through exactly the same model gate.
            if (section.UserDistancePointCount == 1)
            {
                // VerifyModelOwnedResult reapplies the slope contract and may have changed the
                // path, so the guide is restored before the single-point attempt.
                Restore(engine, modelGuide);
                SeedEvidence singlePointEvidence = CreateCandidateEvidence(evidence, 1);
                int requestedSingleLength = section.ComputeInitialPathLengthForUserPointCount(1);
                // The single-point run may use the section's maximum for one point, but never more
                // than maxPoints or engine capacity.
                int finalMaxSingle = Math.Min(
                    section.ComputeMaxPathPointsForUserPointCount(1),
                    Math.Min(maxPoints, engine.PathCapacity));

                if (requestedSingleLength <= finalMaxSingle &&
                    TryRunModelTakeoverPass(
                        engine,
                        singlePointEvidence,
                        finalMaxSingle,
                        phiMinHardDeg,
                        phiPrefDeg,
                        candidateIndex: 0,
                        cancellationToken,
                        out lastHard,
                        out lastPoint))
                {
                    CopyAcceptedEvidence(evidence, singlePointEvidence, engine.PathLength);
                    detail = BuildAcceptedDetail(evidence, engine.PathLength) +
                             ", searchAttempts=1(model-direct-single-point), hybrid={" +
                             QuantumHybridComputeService.Shared.LastStatus + "}";
                    return true;
                }
                // A failed takeover leaves a refined path behind; restoring the guide keeps the
                // following search independent of it.
                Restore(engine, modelGuide);
            }

            // For each candidate count: check capacity, run the adaptive stages, then return on
            // the first verified route or move on.
            for (int lengthIndex = 0; lengthIndex < candidatePointCounts.Length; lengthIndex++)
            {
                int activeUserCount = candidatePointCounts[lengthIndex];
                SeedEvidence candidateEvidence = CreateCandidateEvidence(evidence, activeUserCount);
                int requestedLength = section.ComputeInitialPathLengthForUserPointCount(activeUserCount);
                // In exact-count mode the final path may not exceed the initial length; otherwise
                // the section's maximum applies, and both are then capped by maxPoints and engine
                // capacity.
                int finalMax = section.PointBudgetMode == TakeoffLandingPointBudgetMode.ExactUserDistancePointCount
                    ? requestedLength
                    : section.ComputeMaxPathPointsForUserPointCount(activeUserCount);
                finalMax = Math.Min(finalMax, Math.Min(maxPoints, engine.PathCapacity));

                // Too small a capacity skips this count and records why, so the final failure
                // detail can report it.
                if (requestedLength > finalMax)
                {
                    lastPoint = "数学路径容量不足。required=" +
                                requestedLength.ToString(CultureInfo.InvariantCulture) +
                                ", maxPoints=" +
                                finalMax.ToString(CultureInfo.InvariantCulture);
                    continue;
                }

                // A fresh session per path length because stored coordinates only compare
                // candidates with the same number of points.
                ProgressiveCandidateSearchSession session = CreateProgressiveCandidateSearchSession(
                    searchCandidatePoolSize,
                    requestedLength);
                // Example: a pool of 512 gives stages 64, 128, 256, 512; a pool of 100 gives 64,
                // 100; a pool of 32 gives only 32, so the search goes straight to deep solving.
                int[] adaptivePoolStages = BuildAdaptiveCandidatePoolStages(searchCandidatePoolSize);
                int[] adaptiveQuickVerifyStages = BuildAdaptiveQuickVerifyStages(adaptivePoolStages.Length);

                // Adaptive search: each short stage quick-verifies a few new
                // candidates from the growing globally-ranked pool (64, 128,
                // 256, ...); the final stage deep-solves the top-ranked
                // candidates of the complete pool. Every accepted result passes
                // the same model-owned acceptance gate.
                HashSet<int> triedCandidateIds = new HashSet<int>();
                // Counts quick checks across all stages, and each stage's target is a running
                // total, so with targets 4, 8 and 12 each short stage adds about four new quick
                // checks.
                int quickVerifyCount = 0;

                for (int stageIndex = 0; stageIndex < adaptivePoolStages.Length; stageIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    bool finalStage = stageIndex == adaptivePoolStages.Length - 1;
                    int stagePoolSize = adaptivePoolStages[stageIndex];

                    // Builds the candidates needed to reach this stage's pool size, keeping the
                    // ones already built, and returns the candidate numbers of the whole pool so
                    // far in ranked order.
                    int[] candidateOrder = BuildProgressiveHybridCandidateSearchOrder(
                        engine,
                        modelGuide,
                        candidateEvidence,
                        requestedLength,
                        stagePoolSize,
                        phiMinHardDeg,
                        enableHybridGpu,
                        session,
                        cancellationToken,
                        out hybridDetail,
                        out lastSeedError);

                    // An empty order means no valid candidate yet; the next stage builds more
                    // before giving up.
                    if (candidateOrder.Length == 0)
                        continue;

                    if (!finalStage)
                    {
                        // Quick stages only rebuild a seed and check it directly, with no engine
                        // refinement, so they are cheap.
                        int verificationTarget = adaptiveQuickVerifyStages[stageIndex];

                        for (int rank = 0; rank < candidateOrder.Length && quickVerifyCount < verificationTarget; rank++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            int candidateId = candidateOrder[rank];
                            // Later stages re-rank a larger pool that contains earlier candidates;
                            // this set stops a candidate from being quick-checked twice.
                            if (!triedCandidateIds.Add(candidateId))
                                continue;

                            quickVerifyCount++;
                            // The seed builders start from the engine path as well as from the
                            // guide, so the engine is reset before every build.
                            Restore(engine, modelGuide);

                            if (!TryBuildSearchSeed(
                                    engine,
                                    modelGuide,
                                    candidateEvidence,
                                    requestedLength,
                                    candidateId,
                                    out string seedError))
                            {
                                lastSeedError = seedError;
                                continue;
                            }

                            // A seed that already passes the full acceptance gate is returned at
                            // once, and deepSolveCount=0 in the detail shows no refinement ran.
                            if (VerifyModelOwnedResult(engine, candidateEvidence, out lastHard, out lastPoint))
                            {
                                CopyAcceptedEvidence(evidence, candidateEvidence, engine.PathLength);
                                detail = BuildAcceptedDetail(evidence, engine.PathLength) +
                                         ", adaptiveQuickStage=" +
                                         (stageIndex + 1).ToString(CultureInfo.InvariantCulture) +
                                         "/" +
                                         adaptivePoolStages.Length.ToString(CultureInfo.InvariantCulture) +
                                         ", candidatePool=" +
                                         stagePoolSize.ToString(CultureInfo.InvariantCulture) +
                                         ", quickVerifyCount=" +
                                         quickVerifyCount.ToString(CultureInfo.InvariantCulture) +
                                         ", deepSolveCount=0, hybrid={" +
                                         hybridDetail + "}";
                                return true;
                            }
                        }

                        // A short stage never deep-solves; it moves on to the next, larger pool.
                        continue;
                    }

                    // Only the top-ranked candidates get the expensive takeover pass. This loop
                    // does not consult triedCandidateIds, so candidates that failed a quick check
                    // can still be refined here.
                    int selectedLimit = Math.Min(constructiveCandidateAttempts, candidateOrder.Length);
                    for (int orderIndex = 0; orderIndex < selectedLimit; orderIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int candidateIndex = candidateOrder[orderIndex];
                        Restore(engine, modelGuide);

                        if (!TryBuildSearchSeed(
                                engine,
                                modelGuide,
                                candidateEvidence,
                                requestedLength,
                                candidateIndex,
                                out string seedError))
                        {
                            lastSeedError = seedError;
                            continue;
                        }

                        // Runs the refinement and repair passes on this seed; candidateIndex also
                        // varies the iteration counts and resample modes inside the pass.
                        if (TryRunModelTakeoverPass(
                                engine,
                                candidateEvidence,
                                finalMax,
                                phiMinHardDeg,
                                phiPrefDeg,
                                candidateIndex,
                                cancellationToken,
                                out lastHard,
                                out lastPoint))
                        {
                            CopyAcceptedEvidence(evidence, candidateEvidence, engine.PathLength);
                            detail = BuildAcceptedDetail(evidence, engine.PathLength) +
                                     ", adaptiveStage=" +
                                     (stageIndex + 1).ToString(CultureInfo.InvariantCulture) +
                                     "/" +
                                     adaptivePoolStages.Length.ToString(CultureInfo.InvariantCulture) +
                                     ", candidatePool=" +
                                     stagePoolSize.ToString(CultureInfo.InvariantCulture) +
                                     ", quickVerifyCount=" +
                                     quickVerifyCount.ToString(CultureInfo.InvariantCulture) +
                                     ", deepSolveRank=" +
                                     (orderIndex + 1).ToString(CultureInfo.InvariantCulture) +
                                     "/" +
                                     selectedLimit.ToString(CultureInfo.InvariantCulture) +
                                     ", hybrid={" + hybridDetail + "}";
                            return true;
                        }
                    }
                }
            }

            // No candidate passed: the engine is returned to the guide path so the caller never
            // keeps a half-repaired route, and detail collects the last hard, point, seed and
            // ranking messages.
            Restore(engine, modelGuide);
            detail = "9.3 数学模型已完全接管普通点几何，但在本轮候选空间中尚未得到 VerifyHardAll=true 的完整路径。" +
                     " UI 距离没有被锁定，也没有参与最终拒绝。" +
                     " Hard={" + (lastHard ?? string.Empty) + "}" +
                     " Points={" + (lastPoint ?? string.Empty) + "}" +
                     " Seed={" + (lastSeedError ?? string.Empty) + "}" +
                     " Hybrid={" + (hybridDetail ?? string.Empty) + "}";
            return false;
            }
        }

        /// <summary>
        /// Deterministic adaptive candidate-pool sizes for the final model-owned solve.
        /// The short stages are prefixes of the same progressive pool: 64 first,
        /// then 128, then 256, and finally the whole pool.
        /// </summary>
        private static int[] BuildAdaptiveCandidatePoolStages(int candidatePoolSize)
        {
            // Stages come out strictly increasing with no repeats, because AddAdaptiveStage drops
            // a size equal to the previous one. Example: pool 200 gives 64, 128, 200, since
            // min(200, 256) and 200 are the same value.
            List<int> stages = new List<int>(4);
            AddAdaptiveStage(stages, Math.Min(candidatePoolSize, 64));
            AddAdaptiveStage(stages, Math.Min(candidatePoolSize, 128));
            AddAdaptiveStage(stages, Math.Min(candidatePoolSize, 256));
            AddAdaptiveStage(stages, candidatePoolSize);
            return stages.ToArray();
        }

        /// <summary>
        /// Cumulative quick-attempt budget after each short adaptive stage. The
        /// final stage has zero meaning for this array and is executed through the
        /// normal deep-solve path.
        /// </summary>
        private static int[] BuildAdaptiveQuickVerifyStages(int stageCount)
        {
            // Example: 4 stages give 4, 8, 12, 0; 2 stages give 4, 0; 1 stage gives just 0. Always
            // at least one entry, so the last entry is 0 even for a stage count of 0.
            int[] counts = new int[Math.Max(1, stageCount)];
            for (int stage = 0; stage < counts.Length; stage++)
            {
                bool finalStage = stage == counts.Length - 1;
                counts[stage] = finalStage
                    ? 0
                    : (stage == 0 ? 4 : (stage == 1 ? 8 : 12));
            }

            return counts;
        }

        /// <summary>
        /// Ignores sizes below 1 and a size equal to the last one added, which keeps the stage
        /// sizes strictly increasing when the pool is small.
        /// </summary>
        private static void AddAdaptiveStage(List<int> stages, int value)
        {
            if (value < 1)
                return;

            if (stages.Count == 0 || stages[stages.Count - 1] != value)
                stages.Add(value);
        }

        /// <summary>
        /// Grows the session's candidate set up to targetCandidateLimit and ranks every valid
        /// candidate built so far. Candidates are identified by their number, and
        /// TryBuildSearchSeed rebuilds the same geometry from the same number, guide and seed, so
        /// only numbers are returned. The engine is restored to modelGuide before returning, and
        /// hybridDetail reports the ranking backend and counts.
        /// </summary>
        private static int[] BuildProgressiveHybridCandidateSearchOrder(
            ElroTecEngine engine,
            PathSnapshot modelGuide,
            SeedEvidence evidence,
            int requiredLength,
            int targetCandidateLimit,
            double phiMinHardDeg,
            bool enableHybridGpu,
            ProgressiveCandidateSearchSession session,
            CancellationToken cancellationToken,
            out string hybridDetail,
            out string lastSeedError)
        {
            hybridDetail = QuantumHybridComputeService.Shared.GetConfiguredStatusText(enableHybridGpu);
            lastSeedError = string.Empty;

            if (session == null || session.Workspace == null || targetCandidateLimit < 1)
                return Array.Empty<int>();

            // The limit is clamped to at most the pool size and at least what is already built, so
            // the workspace is never overrun and the loop below never rebuilds an earlier
            // candidate.
            if (targetCandidateLimit > session.CandidatePoolSize)
                targetCandidateLimit = session.CandidatePoolSize;
            if (targetCandidateLimit < session.CandidateLimitBuilt)
                targetCandidateLimit = session.CandidateLimitBuilt;

            CandidateSearchWorkspace workspace = session.Workspace;
            int[] candidateIds = workspace.CandidateIds;
            double[] candidateCoordinates = workspace.Coordinates;
            World9.EnuVector[] scratchPoints = workspace.ScratchPoints;

            // Incremental construction: stage 1 creates only candidates
            // [0,64)；stage 2 creates [64,128) and reuses the candidates
            // already built；etc. No previously generated candidate is
            // discarded or regenerated when the adaptive search progresses
            // to a larger prefix. Duplicate geometries are skipped.
            for (int candidate = session.CandidateLimitBuilt; candidate < targetCandidateLimit; candidate++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Builders read the engine as well as the guide, so each candidate must start from
                // the same engine path to stay reproducible by number.
                Restore(engine, modelGuide);
                if (!TryBuildSearchSeed(
                        engine,
                        modelGuide,
                        evidence,
                        requiredLength,
                        candidate,
                        scratchPoints,
                        out string seedError))
                {
                    lastSeedError = seedError;
                    continue;
                }

                // A builder may place fewer points than the ranking expects; such a candidate
                // would not fill its block in the coordinate buffer, so it is skipped with a
                // reason.
                if (engine.PathLength < requiredLength)
                {
                    lastSeedError = "候选种子路径长度不足。actual=" +
                                    engine.PathLength.ToString(CultureInfo.InvariantCulture) +
                                    ", required=" +
                                    requiredLength.ToString(CultureInfo.InvariantCulture);
                    continue;
                }

                unsafe
                {
                    World9.EnuVector* candidatePath = engine.GetPathPointer();
                    // Identical geometries from different candidate numbers collapse to one entry,
                    // so the ranker never scores the same path twice. Only the first
                    // requiredLength points are hashed and stored.
                    ulong geometryFingerprint = ComputeCandidateGeometryFingerprint(candidatePath, requiredLength);
                    if (!session.GeometryFingerprints.Add(geometryFingerprint))
                        continue;

                    int validIndex = session.ValidCount;
                    candidateIds[validIndex] = candidate;
                    // Example: requiredLength 9 and validIndex 2 give a block starting at 54;
                    // point 4's North value then sits at 54 + 12 + 1 = 67.
                    int coordinateBase = validIndex * requiredLength * 3;

                    for (int p = 0; p < requiredLength; p++)
                    {
                        int offset = coordinateBase + p * 3;
                        candidateCoordinates[offset] = candidatePath[p].East;
                        candidateCoordinates[offset + 1] = candidatePath[p].North;
                        candidateCoordinates[offset + 2] = candidatePath[p].Up;
                    }

                    session.ValidCount++;
                }
            }

            // Recorded as built even where building failed, so failed numbers are not retried in
            // later stages.
            session.CandidateLimitBuilt = targetCandidateLimit;

            // Leaves the engine on the guide path, so the caller sees no trace of the last
            // candidate built.
            Restore(engine, modelGuide);
            if (session.ValidCount < 1)
                return Array.Empty<int>();

            // The ranking sees every valid candidate built in this session, not only the new ones,
            // so the order is global across the whole prefix.
            QuantumHybridCandidateRanking ranking = QuantumHybridComputeService.Shared.RankCandidates(
                candidateIds,
                session.ValidCount,
                candidateCoordinates,
                requiredLength,
                phiMinHardDeg,
                enableHybridGpu,
                cancellationToken);
            hybridDetail = ranking.BackendDescription +
                           ", generated=" +
                           session.CandidateLimitBuilt.ToString(CultureInfo.InvariantCulture) +
                           ", valid=" +
                           session.ValidCount.ToString(CultureInfo.InvariantCulture) +
                           ", evaluated=" +
                           ranking.EvaluatedCandidateCount.ToString(CultureInfo.InvariantCulture) +
                           ", gpu=" +
                           (ranking.UsedGpu ? "YES" : "NO");
            // Entries are candidate numbers, not indices into the coordinate buffer; a null result
            // becomes an empty order.
            return ranking.CandidateIds ?? Array.Empty<int>();
        }

        /// <summary>
        /// FNV-1a style fold over the point count and the raw bit pattern of each coordinate. Equal
        /// paths always hash equally, while values differing in any bit, including 0.0 versus -0.0,
        /// hash differently.
        /// </summary>
        private static unsafe ulong ComputeCandidateGeometryFingerprint(World9.EnuVector* path, int pointCount)
        {
            ulong hash = 1469598103934665603UL;
            hash = (hash ^ (uint)pointCount) * 1099511628211UL;

            for (int i = 0; i < pointCount; i++)
            {
                hash = (hash ^ (ulong)BitConverter.DoubleToInt64Bits(path[i].East)) * 1099511628211UL;
                hash = (hash ^ (ulong)BitConverter.DoubleToInt64Bits(path[i].North)) * 1099511628211UL;
                hash = (hash ^ (ulong)BitConverter.DoubleToInt64Bits(path[i].Up)) * 1099511628211UL;
            }

            return hash;
        }

        private static bool TryBuildSearchSeed(
            ElroTecEngine engine,
            PathSnapshot modelGuide,
            SeedEvidence evidence,
            int requiredLength,
            int candidate,
            out string seedError)
        {
            return TryBuildSearchSeed(
                engine, modelGuide, evidence, requiredLength, candidate, null, out seedError);
        }

        /// <summary>
        /// Maps a candidate number to a builder order and shape. With c = |candidate|, base = c / 3
        /// and modifier = c % 3: modifier 2 tries the Bezier arc first, the others try constrained
        /// placement first, and either falls back to the other builder. Example: c = 7 gives base 2
        /// and modifier 1, so constrained placement with bearing-offset index 5 first, then arc
        /// index 2; c = 8 uses the same two shapes in the opposite order.
        /// </summary>
        private static bool TryBuildSearchSeed(
            ElroTecEngine engine,
            PathSnapshot modelGuide,
            SeedEvidence evidence,
            int requiredLength,
            int candidate,
            World9.EnuVector[] scratchPoints,
            out string seedError)
        {
            int absoluteCandidate = candidate < 0 ? -candidate : candidate;
            int baseCandidate = absoluteCandidate / 3;
            int modifier = absoluteCandidate % 3;
            // 每三个候选中的第三个优先尝试数学自由曲线，其余优先约束几何；
            // 失败时回退到另一种构造，并继续交给同一套最终接管/验证。
            bool arcFirst = modifier == 2;
            int baseIndex = baseCandidate;
            // Modifier 0 uses offset index 2 * base, modifiers 1 and 2 share index 2 * base + 1,
            // so every base number yields two bearing offsets and one arc shape.
            double offset = CandidateBearingOffsetDeg(baseCandidate * 2 + (modifier == 0 ? 0 : 1), evidence.VariationSeed);

            bool ok;
            if (arcFirst)
            {
                ok = TryBuildModelOwnedArcCandidate(
                    engine, modelGuide, evidence, requiredLength, baseIndex, scratchPoints, out seedError);
                if (!ok)
                    ok = TryBuildConstrainedCandidate(
                        engine, modelGuide, evidence, requiredLength, offset, scratchPoints, out seedError);
            }
            else
            {
                ok = TryBuildConstrainedCandidate(
                    engine, modelGuide, evidence, requiredLength, offset, scratchPoints, out seedError);
                if (!ok)
                    ok = TryBuildModelOwnedArcCandidate(
                        engine, modelGuide, evidence, requiredLength, baseIndex, scratchPoints, out seedError);
            }

            return ok;
        }

        /// <summary>
        /// Point-count contract check used from outside; it only delegates to ValidatePointBudget
        /// after the null checks.
        /// </summary>
        public static bool ValidateModelPointContract(
            ElroTecEngine engine,
            SeedEvidence evidence,
            double toleranceMeters,
            out string detail)
        {
            detail = string.Empty;
            if (evidence == null)
                return true;
            if (engine == null)
            {
                detail = "数学引擎为空。";
                return false;
            }

            return ValidatePointBudget(engine, evidence, out detail);
        }

        /// <summary>
        /// 检查路径中普通点与修复点的数量是否符合 N 点契约和修复点预算。
        /// </summary>
        public static bool ValidatePointBudget(
            ElroTecEngine engine,
            SeedEvidence evidence,
            out string detail)
        {
            detail = string.Empty;
            if (evidence == null)
                return true;

            if (engine == null)
            {
                detail = "数学引擎为空。";
                return false;
            }

            // Both counts are clamped at 0, so negative evidence values behave like zero.
            int requestedUser = Math.Max(0, evidence.RequestedUserDistancePointCount);
            int exactUser = Math.Max(0, evidence.ModelPointCount);
            // Five path points are fixed, namely the first three and the last two, so the rest are
            // the plain points. Example: a path of 11 points leaves 6.
            int availablePlainPoints = Math.Max(0, engine.PathLength - 5);

            if (availablePlainPoints < exactUser)
            {
                detail = "数学路径没有保留全部要求的模型普通点。actualUser=" +
                         exactUser.ToString(CultureInfo.InvariantCulture) +
                         ", available=" +
                         availablePlainPoints.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            // Any plain point beyond the model points counts as a repair point. Example: path
            // length 12 with 6 model points gives 1 repair point.
            int exactRepair = availablePlainPoints - exactUser;
            int controlledTotal = exactUser + exactRepair;

            if (evidence.PointBudgetMode ==
                TakeoffLandingPointBudgetMode.ExactUserDistancePointCount)
            {
                // Exact mode needs the model count to equal the request and no repair points at
                // all; 12 points with 6 requested fails with actualRepair=1.
                if (exactUser != requestedUser || exactRepair != 0 || controlledTotal != requestedUser)
                {
                    detail = "精确点数未遵守：每条路线必须保留 N 个模型普通点，并且不得额外增加点。" +
                             "requested=" + requestedUser.ToString(CultureInfo.InvariantCulture) +
                             ", actualUser=" + exactUser.ToString(CultureInfo.InvariantCulture) +
                             ", actualRepair=" + exactRepair.ToString(CultureInfo.InvariantCulture) +
                             ", actualTotal=" + controlledTotal.ToString(CultureInfo.InvariantCulture);
                    return false;
                }
            }
            else if (controlledTotal > requestedUser)
            {
                detail = "受控自动点超过最多数量。limit=" +
                         requestedUser.ToString(CultureInfo.InvariantCulture) +
                         ", actualUser=" + exactUser.ToString(CultureInfo.InvariantCulture) +
                         ", actualRepair=" + exactRepair.ToString(CultureInfo.InvariantCulture) +
                         ", actualTotal=" + controlledTotal.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            // Applies in both modes. Evidence built by CreateCandidateEvidence has a limit of 0,
            // so any repair point fails here as well.
            int maxRepairAllowed = Math.Max(0, evidence.RepairPointLimit);
            if (exactRepair > maxRepairAllowed)
            {
                detail = "自动修复点超过当前可用子预算。limit=" +
                         maxRepairAllowed.ToString(CultureInfo.InvariantCulture) +
                         ", configured=" + Math.Max(0, evidence.ConfiguredRepairPointLimit).ToString(CultureInfo.InvariantCulture) +
                         ", actual=" + exactRepair.ToString(CultureInfo.InvariantCulture) +
                         ", pathLength=" + engine.PathLength.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            return true;
        }

        private static bool VerifyBoth(
            ElroTecEngine engine,
            SeedEvidence evidence,
            double toleranceMeters,
            out string hardDetail,
            out string distanceDetail)
        {
            bool hardOk;
            ElroTecEngine.HardEvidence93 hard;
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "VerifyHardAll",
                80,
                "pathLength",
                engine.PathLength,
                "modelPointCount",
                evidence != null ? evidence.ModelPointCount : -1))
            {
                hardOk = engine.VerifyHardAll(out hard);
            }
            hardDetail = hardOk ? "OK" : (hard.FailReason ?? "VerifyHardAll=false");

            bool pointOk = ValidatePointBudget(engine, evidence, out distanceDetail);
            if (pointOk && string.IsNullOrWhiteSpace(distanceDetail))
                distanceDetail = "N 点数量契约成立；UI 距离仅作为模型初始尺度。";

            return hardOk && pointOk;
        }

        /// <summary>
        /// Returns a single count; a requested count of 0 or less becomes 1, so at least one model
        /// point is always searched for.
        /// </summary>
        private static int[] BuildUserPointCandidateCounts(TakeoffLandingMathSection section)
        {
            // N 是用户普通点的精确承诺，不是最多数量。
            int exact = Math.Max(1, section.UserDistancePointCount);
            return new[] { exact };
        }

        /// <summary>
        /// Evidence for one candidate length: distances are truncated to the count or padded with
        /// zeros when the source has fewer. A padded zero makes constrained placement reject that
        /// candidate, so TryBuildSearchSeed falls back to the arc builder, which ignores
        /// non-positive distances. Example: count 3 from distances {40, 55} gives {40, 55, 0}.
        /// </summary>
        private static SeedEvidence CreateCandidateEvidence(SeedEvidence source, int activeUserPointCount)
        {
            int count = Math.Max(0, activeUserPointCount);
            double[] distances = new double[count];
            if (source.GuidanceDistancesMeters != null)
            {
                int copyCount = Math.Min(count, source.GuidanceDistancesMeters.Length);
                Array.Copy(source.GuidanceDistancesMeters, distances, copyCount);
            }

            return new SeedEvidence
            {
                // Never derive a candidate's public point count from the viewer's
                // previous on-screen path. Only the requested N and this candidate's
                // exact model-point count may participate in the count contract.
                InitialPathLength = Math.Max(6, 5 + count),
                RequestedUserDistancePointCount = source.RequestedUserDistancePointCount,
                ModelPointCount = count,
                ConfiguredRepairPointLimit = source.ConfiguredRepairPointLimit,
                RepairPointLimit = 0,
                GuidanceDistancesMeters = distances,
                PointBudgetMode = TakeoffLandingPointBudgetMode.ExactUserDistancePointCount,
                VariationSeed = source.VariationSeed
            };
        }

        /// <summary>
        /// The distances are cloned, so the caller's evidence never shares an array with candidate
        /// evidence that the search goes on to reuse.
        /// </summary>
        private static void CopyAcceptedEvidence(SeedEvidence destination, SeedEvidence accepted, int pathLength)
        {
            destination.InitialPathLength = pathLength;
            destination.RequestedUserDistancePointCount = accepted.RequestedUserDistancePointCount;
            destination.ModelPointCount = accepted.ModelPointCount;
            destination.ConfiguredRepairPointLimit = accepted.ConfiguredRepairPointLimit;
            destination.RepairPointLimit = accepted.RepairPointLimit;
            destination.GuidanceDistancesMeters = accepted.GuidanceDistancesMeters == null
                ? new double[0]
                : (double[])accepted.GuidanceDistancesMeters.Clone();
            destination.PointBudgetMode = accepted.PointBudgetMode;
            destination.VariationSeed = accepted.VariationSeed;
        }

        /// <summary>
        /// Repair count is derived the same way as in ValidatePointBudget, path length minus five
        /// fixed points minus model points, clamped at 0.
        /// </summary>
        private static string BuildAcceptedDetail(SeedEvidence evidence, int pathLength)
        {
            int exactRepair = Math.Max(0, pathLength - 5 - evidence.ModelPointCount);
            int controlled = evidence.ModelPointCount + exactRepair;
            return "模式二结果已由 9.3 数学模型接管并通过 VerifyHardAll；" +
                   "UI 距离仅作为初始尺度，未参与最终锁定。" +
                   " requestedTotal=" + evidence.RequestedUserDistancePointCount.ToString(CultureInfo.InvariantCulture) +
                   ", actualUser=" + evidence.ModelPointCount.ToString(CultureInfo.InvariantCulture) +
                   ", repair=" + exactRepair.ToString(CultureInfo.InvariantCulture) +
                   "/" + evidence.RepairPointLimit.ToString(CultureInfo.InvariantCulture) +
                   ", controlledTotal=" + controlled.ToString(CultureInfo.InvariantCulture) +
                   ", pathLength=" + pathLength.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Final model-owned route solve. The engine refines and repairs the
        /// path with a larger working point budget; after each step the result
        /// is resampled back to the exact point count and verified.
        /// </summary>
        private static bool TryRunModelTakeoverPass(
            ElroTecEngine engine,
            SeedEvidence evidence,
            int finalMaxPoints,
            double phiMinHardDeg,
            double phiPrefDeg,
            int candidateIndex,
            CancellationToken cancellationToken,
            out string hardDetail,
            out string pointDetail)
        {
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "ModelTakeoverPass",
                150,
                "candidateIndex",
                candidateIndex,
                "modelPointCount",
                evidence != null ? evidence.ModelPointCount : -1,
                "finalMaxPoints",
                finalMaxPoints))
            {
            hardDetail = string.Empty;
            pointDetail = string.Empty;
            // targetLength is five fixed points plus at least one model point. headroom is three
            // per model point, kept between 10 and 48, so the refiners may add points before the
            // result is resampled. Example: 4 model points give target 9, headroom 12 and a
            // working limit of max(finalMax, 21), capped by capacity; 20 model points give target
            // 25 and headroom 48.
            int targetLength = Math.Max(
                6,
                5 + Math.Max(1, evidence.ModelPointCount));
            int headroom = Math.Max(10, Math.Min(48, evidence.ModelPointCount * 3));
            int workingMax = Math.Min(
                engine.PathCapacity,
                Math.Max(Math.Max(finalMaxPoints, targetLength), targetLength + headroom));

            cancellationToken.ThrowIfCancellationRequested();
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "RefineApproach",
                120,
                "candidateIndex",
                candidateIndex,
                "workingMaxPoints",
                workingMax))
            {
                // The third argument gives 10 to 16 for non-negative candidate indices, so
                // neighbouring candidates are refined with different iteration counts.
                engine.RefineApproachUpToMaxPoints(
                    workingMax,
                    phiMinHardDeg,
                    phiPrefDeg,
                    Math.Max(8, 10 + candidateIndex % 7),
                    6);
            }
            // On failure, finalize restores the refined path it was given, so each later stage
            // continues from the accumulated result of the earlier stages rather than from the
            // seed.
            if (TryFinalizeModelOwnedPointCount(
                    engine,
                    evidence,
                    targetLength,
                    phiMinHardDeg,
                    phiPrefDeg,
                    candidateIndex,
                    cancellationToken,
                    out hardDetail,
                    out pointDetail))
                return true;

            cancellationToken.ThrowIfCancellationRequested();
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "NeuroTempRefine",
                120,
                "candidateIndex",
                candidateIndex,
                "workingMaxPoints",
                workingMax))
            {
                // The first numeric argument steps by 0.07 with candidateIndex % 8, giving 0.72 up
                // to 1.21 across eight neighbouring candidates.
                engine.RefineApproachNeuroTempSampled(
                    workingMax,
                    phiMinHardDeg,
                    phiPrefDeg,
                    0.72 + 0.07 * (candidateIndex % 8),
                    0.52,
                    0.40,
                    14,
                    4);
            }
            // Each finalize call gets a seed one higher than the last, so consecutive stages begin
            // resampling with different spacing modes.
            if (TryFinalizeModelOwnedPointCount(
                    engine,
                    evidence,
                    targetLength,
                    phiMinHardDeg,
                    phiPrefDeg,
                    candidateIndex + 1,
                    cancellationToken,
                    out hardDetail,
                    out pointDetail))
                return true;

            cancellationToken.ThrowIfCancellationRequested();
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "RepairHard",
                100,
                "candidateIndex",
                candidateIndex,
                "workingMaxPoints",
                workingMax,
                "pass",
                12))
            {
                // A plain hard-repair pass with 12 passes on the working-size path.
                engine.RepairHardBeforeWrite93(workingMax, phiMinHardDeg, phiPrefDeg, 12);
            }
            if (TryFinalizeModelOwnedPointCount(
                    engine,
                    evidence,
                    targetLength,
                    phiMinHardDeg,
                    phiPrefDeg,
                    candidateIndex + 2,
                    cancellationToken,
                    out hardDetail,
                    out pointDetail))
                return true;

            cancellationToken.ThrowIfCancellationRequested();
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "NoCrossAndRepair",
                100,
                "candidateIndex",
                candidateIndex,
                "workingMaxPoints",
                workingMax))
            {
                // The self-crossing pass count grows by 6 with candidateIndex % 5, from 24 to 48,
                // and a hard repair follows because removing crossings can break other
                // constraints.
                engine.ForceNoSelfCrossingBeforeWrite93(workingMax, 24 + (candidateIndex % 5) * 6);
                engine.RepairHardBeforeWrite93(workingMax, phiMinHardDeg, phiPrefDeg, 10);
            }
            if (TryFinalizeModelOwnedPointCount(
                    engine,
                    evidence,
                    targetLength,
                    phiMinHardDeg,
                    phiPrefDeg,
                    candidateIndex + 3,
                    cancellationToken,
                    out hardDetail,
                    out pointDetail))
                return true;

            // Last step: geodesic takeover repair, then the final exact-point pass.
            cancellationToken.ThrowIfCancellationRequested();
            bool takeoverOk;
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "GeodesicTakeover",
                120,
                "candidateIndex",
                candidateIndex,
                "workingMaxPoints",
                workingMax))
            {
                // The takeover result is only used for its failure text; the finalize call below
                // decides acceptance either way.
                takeoverOk = engine.TryGeodesicTakeoverRepairAndVerify93(
                    workingMax,
                    phiMinHardDeg,
                    phiPrefDeg,
                    null,
                    null,
                    null,
                    out ElroTecEngine.HardEvidence93 takeoverHard);
                if (!takeoverOk && string.IsNullOrWhiteSpace(hardDetail))
                    hardDetail = takeoverHard.FailReason ?? "9.3 geodesic takeover=false";
            }

            // Its result is the outcome of the whole pass; on failure the engine keeps the refined
            // path and the caller restores the guide before its next trial.
            return TryFinalizeModelOwnedPointCount(
                engine,
                evidence,
                targetLength,
                phiMinHardDeg,
                phiPrefDeg,
                candidateIndex + 4,
                cancellationToken,
                out hardDetail,
                out pointDetail);
            }
        }

        /// <summary>
        /// Brings the refined path back to exactly targetLength points and tries to make it pass.
        /// Up to four attempts each restart from the captured refined path with a different
        /// resample mode, then alternate hard repair, verification and crossing removal. A final
        /// geodesic takeover and verification close each attempt. Every repair is given
        /// targetLength as its limit, and a pass that changes the point count triggers another
        /// resample. Failure restores the refined path and fills pointDetail with the last resample
        /// error when nothing else was reported.
        /// </summary>
        private static bool TryFinalizeModelOwnedPointCount(
            ElroTecEngine engine,
            SeedEvidence evidence,
            int targetLength,
            double phiMinHardDeg,
            double phiPrefDeg,
            int variantSeed,
            CancellationToken cancellationToken,
            out string hardDetail,
            out string pointDetail)
        {
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe(
                "TakeoffLanding93",
                "FinalizePointCount",
                120,
                "variantSeed",
                variantSeed,
                "targetLength",
                targetLength,
                "modelPointCount",
                evidence != null ? evidence.ModelPointCount : -1))
            {
            hardDetail = string.Empty;
            pointDetail = string.Empty;
            // This snapshot is the refined path with its extra points; every attempt resamples
            // from it rather than from a previous attempt's result.
            PathSnapshot raw = Capture(engine);
            if (raw.Length < 6)
            {
                pointDetail = "9.3 临时结果缺少完整 Home/VTOL/坡度点/Entry/Next 结构。";
                return false;
            }

            string resampleError = string.Empty;
            // Seeds variantSeed to variantSeed + 3 cover the four resample modes once each,
            // whatever the starting value.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Restore(engine, raw);
                if (!TryResampleModelResultToExactPointCount(
                        engine,
                        targetLength,
                        variantSeed + attempt,
                        out resampleError))
                    continue;

                // 不改变点数；仅把普通点再次送回同一条严格 HARD 契约。
                for (int repairRound = 0; repairRound < 3; repairRound++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Pass counts of 10, 12 and 14 over three rounds; verification follows each
                    // repair, so a route is accepted as soon as it passes.
                    engine.RepairHardBeforeWrite93(
                        targetLength,
                        phiMinHardDeg,
                        phiPrefDeg,
                        10 + repairRound * 2);

                    if (VerifyModelOwnedResult(engine, evidence, out hardDetail, out pointDetail))
                        return true;

                    cancellationToken.ThrowIfCancellationRequested();
                    // Crossing removal runs with 18, 24, then 30 passes and may change the point
                    // count. Resampling restores the exact count, and if that fails the remaining
                    // repair rounds are skipped.
                    engine.ForceNoSelfCrossingBeforeWrite93(targetLength, 18 + repairRound * 6);
                    if (engine.PathLength != targetLength)
                    {
                        if (!TryResampleModelResultToExactPointCount(
                                engine,
                                targetLength,
                                variantSeed + attempt + repairRound + 17,
                                out resampleError))
                            break;
                    }
                }

                // One more geodesic takeover before the final verification.
                cancellationToken.ThrowIfCancellationRequested();
                // A failed takeover only records its reason, and verification below still runs on
                // whatever path it left.
                if (!engine.TryGeodesicTakeoverRepairAndVerify93(
                        targetLength,
                        phiMinHardDeg,
                        phiPrefDeg,
                        null,
                        null,
                        null,
                        out ElroTecEngine.HardEvidence93 finalRepairHard))
                {
                    hardDetail = finalRepairHard.FailReason ?? "9.3 final takeover=false";
                }

                // If the takeover changed the point count, the path is resampled with a different
                // seed offset and repaired again; a failed resample abandons this attempt.
                if (engine.PathLength != targetLength)
                {
                    if (!TryResampleModelResultToExactPointCount(
                            engine,
                            targetLength,
                            variantSeed + attempt + 31,
                            out resampleError))
                        continue;
                    engine.RepairHardBeforeWrite93(
                        targetLength,
                        phiMinHardDeg,
                        phiPrefDeg,
                        12);
                }

                if (VerifyModelOwnedResult(engine, evidence, out hardDetail, out pointDetail))
                    return true;
            }

            // The engine is left on the refined path instead of a failed resampled one, so the
            // next refinement stage builds on the full refined result.
            Restore(engine, raw);
            if (string.IsNullOrWhiteSpace(pointDetail))
                pointDetail = resampleError;
            return false;
            }
        }

        /// <summary>
        /// Resample the P2→Entry curve by arc length to exactly the target point
        /// count, keeping Home, VTOL, P2, Entry and Next unchanged.
        /// </summary>
        private static unsafe bool TryResampleModelResultToExactPointCount(
            ElroTecEngine engine,
            int targetLength,
            int variantSeed,
            out string error)
        {
            error = string.Empty;
            if (engine == null || engine.PathLength < 6)
            {
                error = "9.3 路径结构不完整，无法按 N 重采样。";
                return false;
            }
            if (targetLength < 6 ||
                targetLength > engine.PathCapacity)
            {
                error = "N 点目标长度超出 9.3 引擎容量。";
                return false;
            }

            PathSnapshot raw = Capture(engine);
            // Entry and Next are the last two points of whatever length the refined path has; the
            // curve runs from index 2 through Entry.
            int entryIndex = raw.Length - 2;
            int nextIndex = raw.Length - 1;
            // Five points are fixed, so targetLength - 5 samples go between index 2 and Entry.
            // Example: target 9 places 4 samples at indices 3 to 6.
            int guidanceCount = targetLength - 5;
            int curveStart = 2;
            int curveEnd = entryIndex;
            int curvePointCount = curveEnd - curveStart + 1;
            if (curvePointCount < 2)
            {
                error = "9.3 路径没有可重采样的 P2->Entry 曲线。";
                return false;
            }

            double[] curveDistances = new double[curvePointCount];
            curveDistances[0] = 0.0;
            for (int i = 1; i < curvePointCount; i++)
            {
                World9.EnuVector a = raw.Points[curveStart + i - 1];
                World9.EnuVector b = raw.Points[curveStart + i];
                double dx = b.East - a.East;
                double dy = b.North - a.North;
                double dz = b.Up - a.Up;
                // Vertical change is weighted by 0.2 (the square root of 0.04), so climbs count
                // much less than horizontal travel. Example: a segment 30 m east and 50 m up
                // measures sqrt(900 + 100), about 31.6.
                double segment = Math.Sqrt(dx * dx + dy * dy + 0.04 * dz * dz);
                // Each step is at least 1e-9, so cumulative distances strictly increase and the
                // segment search below always moves forward.
                curveDistances[i] = curveDistances[i - 1] + Math.Max(segment, 1e-9);
            }

            double totalCurveDistance = curveDistances[curvePointCount - 1];
            if (totalCurveDistance <= 1e-6 || double.IsNaN(totalCurveDistance) || double.IsInfinity(totalCurveDistance))
            {
                error = "9.3 P2->Entry 曲线长度无效。";
                return false;
            }

            World9.EnuVector[] candidate = new World9.EnuVector[targetLength];
            candidate[0] = raw.Points[0];
            candidate[1] = raw.Points[1];
            candidate[2] = raw.Points[2];

            // Spacing mode: 0 is uniform, 1 is cosine easing that crowds samples toward both ends,
            // 2 pulls samples toward index 2 and 3 pushes them toward Entry. Example with 3
            // samples at t = 0.5: mode 2 gives 0.4125, mode 3 about 0.5725, modes 0 and 1 stay at
            // 0.5.
            int mode = Math.Abs(variantSeed) % 4;
            for (int k = 0; k < guidanceCount; k++)
            {
                double t = (k + 1.0) / (guidanceCount + 1.0);
                if (mode == 1)
                    t = 0.5 - 0.5 * Math.Cos(Math.PI * t);
                else if (mode == 2)
                    t = 0.65 * t + 0.35 * t * t;
                else if (mode == 3)
                    t = 0.65 * t + 0.35 * Math.Sqrt(t);

                double target = totalCurveDistance * t;
                int segment = 0;
                // A linear scan for the first segment whose end lies at or beyond the target
                // distance; the clamp keeps the last segment in range when rounding puts the
                // target at or past the total.
                while (segment + 1 < curvePointCount && curveDistances[segment + 1] < target)
                    segment++;
                if (segment + 1 >= curvePointCount)
                    segment = curvePointCount - 2;

                double segmentStart = curveDistances[segment];
                double segmentLength = curveDistances[segment + 1] - segmentStart;
                // Samples lie on the polyline itself, but between samples the chord can cut across
                // corner vertices that are not sampled.
                double w = segmentLength > 1e-12 ? (target - segmentStart) / segmentLength : 0.0;
                if (w < 0.0) w = 0.0;
                if (w > 1.0) w = 1.0;

                World9.EnuVector a = raw.Points[curveStart + segment];
                World9.EnuVector b = raw.Points[curveStart + segment + 1];
                candidate[3 + k] = new World9.EnuVector(
                    a.East + (b.East - a.East) * w,
                    a.North + (b.North - a.North) * w,
                    a.Up + (b.Up - a.Up) * w);
            }

            // Entry and Next are copied unchanged, so the five fixed points survive resampling
            // exactly.
            candidate[targetLength - 2] = raw.Points[entryIndex];
            candidate[targetLength - 1] = raw.Points[nextIndex];

            // The new path is written only after every point is computed, so any earlier failure
            // leaves the engine untouched.
            engine.SetPathLength(targetLength);
            World9.EnuVector* path = engine.GetPathPointer();
            for (int i = 0; i < targetLength; i++)
                path[i] = candidate[i];
            return true;
        }

        /// <summary>
        /// The single acceptance gate used by every route source. The slope contract may rewrite
        /// the engine path before checking, and both the hard check and the point-budget check run,
        /// so both details are filled even when the hard check fails.
        /// </summary>
        private static bool VerifyModelOwnedResult(
            ElroTecEngine engine,
            SeedEvidence evidence,
            out string hardDetail,
            out string pointDetail)
        {
            if (!engine.TryApplyMode2SlopeContract93(out _, out string slopeContractError))
            {
                hardDetail = slopeContractError;
                // Fills pointDetail even though the slope contract already failed, so callers
                // always get both texts.
                ValidatePointBudget(engine, evidence, out pointDetail);
                return false;
            }

            ElroTecEngine.HardEvidence93 hard;
            bool hardOk = engine.VerifyHardAll(out hard);
            hardDetail = hardOk ? "OK" : (hard.FailReason ?? "VerifyHardAll=false");

            bool pointOk = ValidatePointBudget(engine, evidence, out pointDetail);
            return hardOk && pointOk;
        }

        /// <summary>
        /// 9 start angles, 7 end angles and 6 control scales give 378 distinct arc shapes; index 0
        /// in each table is the straight, unscaled choice.
        /// </summary>
        private static readonly double[] ModelArcStartAngles =
            { 0.0, 18.0, -18.0, 35.0, -35.0, 55.0, -55.0, 78.0, -78.0 };
        private static readonly double[] ModelArcEndAngles =
            { 0.0, 12.0, -12.0, 24.0, -24.0, 38.0, -38.0 };
        private static readonly double[] ModelArcControlScales =
            { 0.55, 0.8, 1.05, 1.35, 1.7, 2.1 };

        private static bool TryBuildModelOwnedArcCandidate(
            ElroTecEngine engine,
            PathSnapshot guide,
            SeedEvidence evidence,
            int targetLength,
            int candidateIndex,
            out string error)
        {
            return TryBuildModelOwnedArcCandidate(
                engine, guide, evidence, targetLength, candidateIndex, null, out error);
        }

        /// <summary>
        /// Free cubic Bezier seed owned by the model. Home, VTOL, P2, Entry and
        /// Next are kept; the interior points between P2 and Entry follow a curve
        /// whose start/end tangents and control distance are chosen by the
        /// candidate index.
        /// </summary>
        private static unsafe bool TryBuildModelOwnedArcCandidate(
            ElroTecEngine engine,
            PathSnapshot guide,
            SeedEvidence evidence,
            int targetLength,
            int candidateIndex,
            World9.EnuVector[] scratchPoints,
            out string error)
        {
            error = string.Empty;
            if (engine == null || guide == null || guide.Points == null || guide.Length < 6)
            {
                error = "数学自由曲线种子缺少有效的基础路径。";
                return false;
            }
            if (targetLength < 6 || targetLength > engine.PathCapacity)
            {
                error = "数学自由曲线种子的目标点数超出引擎容量。";
                return false;
            }

            // At least one sample is always placed, and Entry and Next are read from the end of
            // the guide whatever its length.
            int guidanceCount = Math.Max(1, targetLength - 5);
            int entryIndex = guide.Length - 2;
            int nextIndex = guide.Length - 1;

            World9.EnuVector anchor = guide.Points[2];
            World9.EnuVector entry = guide.Points[entryIndex];
            World9.EnuVector next = guide.Points[nextIndex];

            // The start tangent follows the guide's approach into the anchor, falling back to the
            // anchor-to-Entry line and then to due East when those are shorter than 1e-6.
            double startEast = anchor.East - guide.Points[1].East;
            double startNorth = anchor.North - guide.Points[1].North;
            double startLength = Math.Sqrt(startEast * startEast + startNorth * startNorth);
            if (startLength < 1e-6)
            {
                startEast = entry.East - anchor.East;
                startNorth = entry.North - anchor.North;
                startLength = Math.Sqrt(startEast * startEast + startNorth * startNorth);
            }
            if (startLength < 1e-6)
            {
                startEast = 1.0;
                startNorth = 0.0;
                startLength = 1.0;
            }
            startEast /= startLength;
            startNorth /= startLength;

            // The end tangent points from Entry toward Next, so the curve arrives at Entry already
            // heading to Next; it falls back the same way as the start tangent.
            double endEast = next.East - entry.East;
            double endNorth = next.North - entry.North;
            double endLength = Math.Sqrt(endEast * endEast + endNorth * endNorth);
            if (endLength < 1e-6)
            {
                endEast = entry.East - anchor.East;
                endNorth = entry.North - anchor.North;
                endLength = Math.Sqrt(endEast * endEast + endNorth * endNorth);
            }
            if (endLength < 1e-6)
            {
                endEast = 1.0;
                endNorth = 0.0;
                endLength = 1.0;
            }
            endEast /= endLength;
            endNorth /= endLength;

            int controlCombinations = ModelArcStartAngles.Length * ModelArcEndAngles.Length * ModelArcControlScales.Length;
            // Multiplying by 137 modulo 378 gives a permutation of all 378 shapes, since 137
            // shares no factor with 378, so neighbouring indices get very different arcs. Example:
            // index 1 maps to 137, that is start angle index 2 (-18), end angle index 1 (12) and
            // scale index 2 (1.05); index 0 gives 0, 0 and 0.55. The long multiply prevents
            // overflow.
            int candidateBase = (int)((candidateIndex < 0 ? -candidateIndex : candidateIndex) % controlCombinations * 137L % controlCombinations);
            int startAngleIndex = candidateBase % ModelArcStartAngles.Length;
            int remainder = candidateBase / ModelArcStartAngles.Length;
            int endAngleIndex = remainder % ModelArcEndAngles.Length;
            int controlScaleIndex = (remainder / ModelArcEndAngles.Length) % ModelArcControlScales.Length;

            double startAngle = ModelArcStartAngles[startAngleIndex];
            double endAngle = ModelArcEndAngles[endAngleIndex];
            // Tangents are turned counterclockwise for positive angles, from East toward North.
            RotateUnitVector(ref startEast, ref startNorth, startAngle);
            RotateUnitVector(ref endEast, ref endNorth, endAngle);

            // The segment distance is the mean of the valid guidance distances,
            // or the even P2→Entry spacing when none is available.
            double entryDeltaEast = entry.East - anchor.East;
            double entryDeltaNorth = entry.North - anchor.North;
            double entryCoordDistance = Math.Sqrt(entryDeltaEast * entryDeltaEast + entryDeltaNorth * entryDeltaNorth);
            if (entryCoordDistance < 1.0)
                entryCoordDistance = 1.0;
            // The fallback spacing divides the anchor-to-Entry distance, floored at 1 m, into
            // guidanceCount + 1 equal parts.
            double segmentDistance = entryCoordDistance / (guidanceCount + 1.0);
            if (evidence != null &&
                evidence.GuidanceDistancesMeters != null &&
                evidence.GuidanceDistancesMeters.Length > 0)
            {
                double distanceSum = 0.0;
                int distanceCount = 0;
                for (int i = 0; i < evidence.GuidanceDistancesMeters.Length; i++)
                {
                    double d = evidence.GuidanceDistancesMeters[i];
                    if (d > 0.0 && !double.IsNaN(d) && !double.IsInfinity(d))
                    {
                        distanceSum += d;
                        distanceCount++;
                    }
                }
                if (distanceCount > 0)
                    segmentDistance = distanceSum / distanceCount;
            }

            double controlScale = ModelArcControlScales[controlScaleIndex];
            // Example: 4 samples with guidance distances of 50 m and Entry 400 m away give max(50
            // * 3, 400 * 0.3) = 150, which scale 1.05 turns into 157.5 m from each end.
            double controlDistance = Math.Max(
                segmentDistance * Math.Max(1.5, guidanceCount * 0.75),
                entryCoordDistance * 0.30) * controlScale;
            // c1 lies ahead of the anchor along the start tangent and c2 behind Entry along the
            // end tangent, both keeping their endpoint's Up.
            World9.EnuVector c1 = new World9.EnuVector(
                anchor.East + startEast * controlDistance,
                anchor.North + startNorth * controlDistance,
                anchor.Up);
            World9.EnuVector c2 = new World9.EnuVector(
                entry.East - endEast * controlDistance,
                entry.North - endNorth * controlDistance,
                entry.Up);

            // The caller's scratch buffer is used only when it is long enough; otherwise a new
            // array is allocated.
            World9.EnuVector[] candidate = scratchPoints != null && scratchPoints.Length >= targetLength
                ? scratchPoints
                : new World9.EnuVector[targetLength];
            candidate[0] = guide.Points[0];
            candidate[1] = guide.Points[1];
            candidate[2] = anchor;

            for (int k = 0; k < guidanceCount; k++)
            {
                // Samples at even parameter steps on the cubic Bezier; horizontal position follows
                // the curve while Up changes linearly from the anchor's height to Entry's.
                double t = (k + 1.0) / (guidanceCount + 1.0);
                double mt = 1.0 - t;
                double b0 = mt * mt * mt;
                double b1 = 3.0 * mt * mt * t;
                double b2 = 3.0 * mt * t * t;
                double b3 = t * t * t;

                candidate[3 + k] = new World9.EnuVector(
                    b0 * anchor.East + b1 * c1.East + b2 * c2.East + b3 * entry.East,
                    b0 * anchor.North + b1 * c1.North + b2 * c2.North + b3 * entry.North,
                    anchor.Up + (entry.Up - anchor.Up) * t);
            }

            candidate[targetLength - 2] = entry;
            candidate[targetLength - 1] = next;
            engine.SetPathLength(targetLength);
            World9.EnuVector* pathPtr = engine.GetPathPointer();
            for (int i = 0; i < targetLength; i++)
                pathPtr[i] = candidate[i];
            return true;
        }

        /// <summary>
        /// Standard counterclockwise rotation in the East/North plane, so positive degrees turn
        /// toward North from East, the opposite of a compass bearing increase.
        /// </summary>
        private static void RotateUnitVector(ref double east, ref double north, double angleDeg)
        {
            double angleRad = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(angleRad);
            double sin = Math.Sin(angleRad);
            double e = east * cos - north * sin;
            double n = east * sin + north * cos;
            east = e;
            north = n;
        }

        /// <summary>
        /// Copies the current engine path into a new array; a null engine gives an empty snapshot
        /// whose Length is 0.
        /// </summary>
        private static unsafe PathSnapshot Capture(ElroTecEngine engine)
        {
            int length = engine == null ? 0 : engine.PathLength;
            PathSnapshot snapshot = new PathSnapshot
            {
                Points = new World9.EnuVector[length]
            };
            if (engine == null || length <= 0)
                return snapshot;

            World9.EnuVector* path = engine.GetPathPointer();
            for (int i = 0; i < length; i++)
                snapshot.Points[i] = path[i];
            return snapshot;
        }

        /// <summary>
        /// Writes the snapshot back and sets the path length; a snapshot longer than capacity is
        /// truncated to capacity, and null inputs leave the engine unchanged.
        /// </summary>
        private static unsafe void Restore(ElroTecEngine engine, PathSnapshot snapshot)
        {
            if (engine == null || snapshot == null || snapshot.Points == null)
                return;

            int length = snapshot.Points.Length;
            if (length > engine.PathCapacity)
                length = engine.PathCapacity;

            engine.SetPathLength(length);
            World9.EnuVector* path = engine.GetPathPointer();
            for (int i = 0; i < length; i++)
                path[i] = snapshot.Points[i];
        }

        /// <summary>
        /// Deterministic polar constructor kept as a fallback and diagnostic
        /// candidate. Its output passes through the same 9.3 verifier and
        /// point-count gate.
        /// </summary>
        private static bool TrySolveConstructiveCandidates(
            ElroTecEngine engine,
            PathSnapshot guide,
            SeedEvidence evidence,
            double toleranceMeters,
            CancellationToken cancellationToken,
            out string hardDetail,
            out string distanceDetail)
        {
            hardDetail = string.Empty;
            distanceDetail = string.Empty;
            if (engine == null || guide == null || guide.Length < 6 || evidence == null)
                return false;

            int userDistanceCount = evidence.ModelPointCount;
            if (userDistanceCount <= 0)
                return false;

            int requiredLength = Math.Max(6, 5 + userDistanceCount);
            if (requiredLength > engine.PathCapacity)
            {
                distanceDetail = "确定性候选无法容纳全部模型普通点。required=" +
                                 requiredLength.ToString(CultureInfo.InvariantCulture) +
                                 ", capacity=" +
                                 engine.PathCapacity.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            int entryIndex = guide.Length - 2;
            World9.EnuVector home = guide.Points[2];
            World9.EnuVector entry = guide.Points[entryIndex];
            double desiredRootBearing = Normalize360(
                Math.Atan2(entry.East - home.East, entry.North - home.North) * 180.0 / Math.PI);

            // Search over heading change, turn sign, root bearing and a
            // distance scale, in a seed-dependent but deterministic order.
            double[] headingChanges = { 0.5, 4.0, 8.0, 15.0, 25.0, 35.0,
                                       45.0, 55.0, 65.0, 75.0, 84.0, 89.0 };
            double[] distanceScales = { 1.0, 0.82, 1.22, 0.68, 1.48, 0.55,
                                        1.85, 2.30 };

            uint mix = MixSeed(evidence.VariationSeed);
            int rootBias = (int)(mix % 24);
            int headingBias = (int)((mix >> 8) % (uint)headingChanges.Length);
            bool negativeFirst = ((mix >> 16) & 1U) != 0;
            string lastError = string.Empty;

            for (int headingOrdinal = 0; headingOrdinal < headingChanges.Length; headingOrdinal++)
            {
                int stableHeadingIndex = (headingOrdinal + headingBias) % headingChanges.Length;
                double headingChange = headingChanges[stableHeadingIndex];

                for (int signOrdinal = 0; signOrdinal < 2; signOrdinal++)
                {
                    double signedHeadingChange = ((signOrdinal == 0) != negativeFirst
                        ? 1.0
                        : -1.0) * headingChange;

                    for (int rootOrdinal = 0; rootOrdinal < 24; rootOrdinal++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        int stableRootIndex = (rootOrdinal + rootBias) % 24;
                        double initialBearing = Normalize360(desiredRootBearing + stableRootIndex * 15.0);

                        int scaleIndex = Math.Abs(stableRootIndex
                            + stableHeadingIndex * 3
                            + signOrdinal * 5) % distanceScales.Length;
                        double distanceScale = distanceScales[scaleIndex];

                        Restore(engine, guide);
                        if (!TryBuildConstructiveCandidate(
                                engine,
                                guide,
                                evidence,
                                initialBearing,
                                signedHeadingChange,
                                distanceScale,
                                out lastError))
                        {
                            distanceDetail = lastError;
                            continue;
                        }

                        if (VerifyBoth(engine, evidence, toleranceMeters, out hardDetail, out distanceDetail))
                            return true;
                    }
                }
            }

            Restore(engine, guide);
            return false;
        }

        private static unsafe bool TryBuildConstructiveCandidate(
            ElroTecEngine engine,
            PathSnapshot guide,
            SeedEvidence evidence,
            double initialBearingDeg,
            double headingChangeDeg,
            double distanceScale,
            out string error)
        {
            error = string.Empty;
            if (engine == null || guide == null || guide.Length < 6 || evidence == null)
            {
                error = "缺少确定性候选所需的数学路径。";
                return false;
            }

            int userDistanceCount = evidence.ModelPointCount;
            int requiredLength = Math.Max(6, 5 + userDistanceCount);
            if (requiredLength > engine.PathCapacity)
            {
                error = "确定性候选超过数学引擎容量。";
                return false;
            }

            int entryIndex = guide.Length - 2;
            int nextIndex = guide.Length - 1;
            int fixedInsertIndex = requiredLength - 2;
            int lastFixedIndex = requiredLength - 1;
            World9.EnuVector[] candidate = new World9.EnuVector[requiredLength];
            candidate[0] = guide.Points[0];
            candidate[1] = guide.Points[1];
            candidate[2] = guide.Points[2];

            World9 world = engine.GetWorld();
            World9.EnuVector currentPoint = candidate[2];
            for (int k = 0; k < userDistanceCount; k++)
            {
                double bearing = Normalize360(initialBearingDeg + headingChangeDeg * k);
                World9.EnuVector placed;
                double requestedDistance = evidence.GuidanceDistancesMeters[k];
                if (!(requestedDistance > 0.0) || double.IsNaN(requestedDistance) || double.IsInfinity(requestedDistance))
                    requestedDistance = 1.0;
                double deterministicDistance = requestedDistance * distanceScale;
                if (deterministicDistance < 1.0)
                    deterministicDistance = 1.0;
                if (!TryPlaceExactDistance(
                        world,
                        currentPoint,
                        bearing,
                        deterministicDistance,
                        currentPoint.Up,
                        out placed,
                        out error))
                {
                    return false;
                }

                candidate[3 + k] = placed;
                currentPoint = placed;
            }

            candidate[fixedInsertIndex] = guide.Points[entryIndex];
            candidate[lastFixedIndex] = guide.Points[nextIndex];

            engine.SetPathLength(requiredLength);
            World9.EnuVector* path = engine.GetPathPointer();
            for (int i = 0; i < requiredLength; i++)
                path[i] = candidate[i];
            return true;
        }

        private static bool TryBuildConstrainedCandidate(
            ElroTecEngine engine,
            PathSnapshot guide,
            SeedEvidence evidence,
            int requestedLength,
            double bearingOffsetDeg,
            out string error)
        {
            return TryBuildConstrainedCandidate(
                engine, guide, evidence, requestedLength, bearingOffsetDeg, null, out error);
        }

        /// <summary>
        /// Places each model point at its exact geodesic guidance distance from the previous one,
        /// starting at guide point 2. Each bearing follows the matching guide segment turned by
        /// bearingOffsetDeg. Any extra length beyond the five fixed points and the model points is
        /// filled by carrying the guide's remaining vertices into the new frame. Entry and Next are
        /// copied unchanged, and the engine is written only after every point is placed.
        /// </summary>
        private static unsafe bool TryBuildConstrainedCandidate(
            ElroTecEngine engine,
            PathSnapshot guide,
            SeedEvidence evidence,
            int requestedLength,
            double bearingOffsetDeg,
            World9.EnuVector[] scratchPoints,
            out string error)
        {
            error = string.Empty;
            if (engine == null || guide == null || guide.Length < 6)
            {
                error = "缺少可用于模式二约束求解的六点数学路径。";
                return false;
            }

            // With null evidence no model points are placed, and evidence is never dereferenced
            // because the loop body does not run.
            int userDistanceCount = evidence == null ? 0 : evidence.ModelPointCount;
            int minimumRequiredLength = 5 + userDistanceCount;
            int boundedRequestedLength = Math.Max(minimumRequiredLength, requestedLength);
            if (boundedRequestedLength > engine.PathCapacity)
                boundedRequestedLength = engine.PathCapacity;
            // Only true when engine capacity is below five plus the model count.
            if (boundedRequestedLength < minimumRequiredLength)
            {
                error = "数学路径容量不足，无法保留全部模型普通点。";
                return false;
            }

            int entryIndex = guide.Length - 2;
            int nextIndex = guide.Length - 1;
            World9.EnuVector originalEntry = guide.Points[entryIndex];
            World9.EnuVector originalNext = guide.Points[nextIndex];
            World9.EnuVector[] candidate = scratchPoints != null && scratchPoints.Length >= boundedRequestedLength
                ? scratchPoints
                : new World9.EnuVector[boundedRequestedLength];
            candidate[0] = guide.Points[0];
            candidate[1] = guide.Points[1];
            candidate[2] = guide.Points[2];

            World9 world = engine.GetWorld();
            World9.EnuVector currentPoint = candidate[2];
            for (int i = 0; i < userDistanceCount; i++)
            {
                // Model point i follows guide segment 2+i to 3+i; both ends are clamped to Entry,
                // so when the guide has fewer vertices than model points the later points reuse
                // its final segment into Entry.
                int referenceFrom = Math.Min(2 + i, entryIndex - 1);
                int referenceTo = Math.Min(3 + i, entryIndex);
                World9.EnuVector refA = guide.Points[referenceFrom];
                World9.EnuVector refB = guide.Points[referenceTo];
                double east = refB.East - refA.East;
                double north = refB.North - refA.North;
                if (Math.Sqrt(east * east + north * north) < 1e-9)
                {
                    east = originalEntry.East - currentPoint.East;
                    north = originalEntry.North - currentPoint.North;
                }
                // A zero-length guide segment falls back to the direction from the current point
                // to Entry, and then to due East.
                NormalizeDirection(ref east, ref north, fallbackEast: 1.0, fallbackNorth: 0.0);

                // atan2(east, north) gives a compass bearing, clockwise from North. Example: east
                // 1, north 0 gives 90; east 0, north -1 gives 180.
                double sourceBearing = Math.Atan2(east, north) * 180.0 / Math.PI;
                if (sourceBearing < 0.0)
                    sourceBearing += 360.0;
                double bearing = Normalize360(sourceBearing + bearingOffsetDeg);

                World9.EnuVector placed;
                // Every placed point keeps the Up of the previous one, so all model points share
                // guide point 2's height.
                if (!TryPlaceExactDistance(
                        world,
                        currentPoint,
                        bearing,
                        evidence.GuidanceDistancesMeters[i],
                        currentPoint.Up,
                        out placed,
                        out error))
                {
                    return false;
                }

                candidate[3 + i] = placed;
                currentPoint = placed;
            }

            // Extra points are present only when the requested length exceeds five plus the model
            // count; they sit between the last model point and Entry.
            int extraCount = boundedRequestedLength - minimumRequiredLength;
            int extraStart = 3 + userDistanceCount;
            int entryTargetIndex = boundedRequestedLength - 2;
            int nextTargetIndex = boundedRequestedLength - 1;
            // The tail frame starts at the guide vertex matching the last model point, clamped to
            // lie between 2 and Entry - 1.
            int tailGuideAnchorIndex = Math.Min(2 + userDistanceCount, entryIndex - 1);
            if (tailGuideAnchorIndex < 2)
                tailGuideAnchorIndex = 2;

            if (!TryTransportTailBySimilarity(
                    guide,
                    tailGuideAnchorIndex,
                    entryIndex,
                    currentPoint,
                    originalEntry,
                    candidate,
                    extraStart,
                    extraCount,
                    out error))
            {
                return false;
            }

            candidate[entryTargetIndex] = originalEntry;
            candidate[nextTargetIndex] = originalNext;

            engine.SetPathLength(boundedRequestedLength);
            World9.EnuVector* path = engine.GetPathPointer();
            for (int i = 0; i < boundedRequestedLength; i++)
                path[i] = candidate[i];
            return true;
        }

        /// <summary>
        /// Transport intermediate guide vertices into the newly placed anchor→entry coordinate
        /// frame with a global rotation + uniform scale. Missing guide vertices are
        /// interpolated along the guide anchor→entry line.
        /// </summary>
        private static bool TryTransportTailBySimilarity(
            PathSnapshot guide,
            int guideAnchorIndex,
            int guideEntryIndex,
            World9.EnuVector newAnchor,
            World9.EnuVector entryFixed,
            World9.EnuVector[] candidate,
            int targetExtraStart,
            int extraCount,
            out string error)
        {
            error = string.Empty;
            if (extraCount <= 0)
                return true;
            if (guide == null || guide.Points == null ||
                guideAnchorIndex < 0 || guideAnchorIndex >= guide.Length ||
                guideEntryIndex <= guideAnchorIndex || guideEntryIndex >= guide.Length)
            {
                error = "自动修复尾链缺少有效的 Anchor/Entry 几何。";
                return false;
            }

            World9.EnuVector guideAnchor = guide.Points[guideAnchorIndex];
            World9.EnuVector guideEntry = guide.Points[guideEntryIndex];
            double guideEast = guideEntry.East - guideAnchor.East;
            double guideNorth = guideEntry.North - guideAnchor.North;
            double fixedEast = entryFixed.East - newAnchor.East;
            double fixedNorth = entryFixed.North - newAnchor.North;
            double guideLength = Math.Sqrt(guideEast * guideEast + guideNorth * guideNorth);
            double fixedLength = Math.Sqrt(fixedEast * fixedEast + fixedNorth * fixedNorth);

            if (guideLength < 1e-6 || fixedLength < 1e-6)
            {
                // Degenerate frame: place the points on the straight anchor→entry line.
                for (int i = 0; i < extraCount; i++)
                {
                    double t = (i + 1.0) / (extraCount + 1.0);
                    candidate[targetExtraStart + i] = new World9.EnuVector(
                        newAnchor.East + fixedEast * t,
                        newAnchor.North + fixedNorth * t,
                        InterpolateUp(newAnchor.Up, entryFixed.Up, t));
                }
                return true;
            }

            // cos and sin of the rotation from the guide frame to the new frame come from the dot
            // and cross products over the length product; scale is the length ratio. Example:
            // guide frame (0, 100) and new frame (100, 0) give cos 0, sin -1 and scale 1, so a
            // local guide point (10, 50) lands at (50, -10) from the new anchor.
            double invLengths = 1.0 / (guideLength * fixedLength);
            double cosBase = (guideEast * fixedEast + guideNorth * fixedNorth) * invLengths;
            double sinBase = (guideEast * fixedNorth - guideNorth * fixedEast) * invLengths;
            double scale = fixedLength / guideLength;

            // For valid vectors the pair already has unit length; dividing by it again removes
            // rounding drift so the result is a pure rotation.
            double normalization = Math.Sqrt(cosBase * cosBase + sinBase * sinBase);
            if (normalization < 1e-12 || double.IsNaN(normalization) || double.IsInfinity(normalization))
            {
                error = "自动修复尾链的保角变换无法建立。";
                return false;
            }
            cosBase /= normalization;
            sinBase /= normalization;

            for (int i = 0; i < extraCount; i++)
            {
                // Uses real guide vertices while they exist before Entry, then evenly spaced
                // points on the guide's anchor-to-Entry line. Up is copied from the source point,
                // not scaled.
                int sourceIndex = guideAnchorIndex + 1 + i;
                World9.EnuVector source;
                if (sourceIndex < guideEntryIndex)
                {
                    source = guide.Points[sourceIndex];
                }
                else
                {
                    double t = (i + 1.0) / (extraCount + 1.0);
                    source = new World9.EnuVector(
                        guideAnchor.East + guideEast * t,
                        guideAnchor.North + guideNorth * t,
                        InterpolateUp(guideAnchor.Up, guideEntry.Up, t));
                }

                double localEast = source.East - guideAnchor.East;
                double localNorth = source.North - guideAnchor.North;
                double transformedEast = scale * (cosBase * localEast - sinBase * localNorth);
                double transformedNorth = scale * (sinBase * localEast + cosBase * localNorth);
                candidate[targetExtraStart + i] = new World9.EnuVector(
                    newAnchor.East + transformedEast,
                    newAnchor.North + transformedNorth,
                    source.Up);
            }

            return true;
        }

        private static double InterpolateUp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Finds the point at an exact geodesic distance and bearing from from. It runs Vincenty's
        /// direct solution, converts the result to ENU, measures it back with the inverse solution
        /// and corrects the input distance by the residual, for up to 10 rounds. Non-positive, NaN
        /// or infinite distances fail; if no round gets within 1e-7 m, the closest point seen is
        /// still returned as success.
        /// </summary>
        private static unsafe bool TryPlaceExactDistance(
            World9 world,
            World9.EnuVector from,
            double bearingDeg,
            double requestedDistanceMeters,
            double up,
            out World9.EnuVector placed,
            out string error)
        {
            placed = from;
            error = string.Empty;
            if (!(requestedDistanceMeters > 0.0) ||
                double.IsNaN(requestedDistanceMeters) ||
                double.IsInfinity(requestedDistanceMeters))
            {
                error = "用户距离不是有效正数。";
                return false;
            }

            World9.GeoCoordinate a;
            // Only the geodetic latitude and longitude of the start are used as the origin; the
            // start's altitude is reused for every trial point.
            world.EnuToGeo(&from, &a);
            double latDeg = World9.RadToDeg(a.LatitudeRad);
            double lonDeg = World9.RadToDeg(a.LongitudeRad);

            // Iterate the Vincenty direct solution and correct the distance by the
            // residual measured after the round trip through the ENU frame.
            double distance = requestedDistanceMeters;
            double bearing = Normalize360(bearingDeg);
            double bestAbsoluteError = double.PositiveInfinity;
            World9.EnuVector best = from;

            for (int i = 0; i < 10; i++)
            {
                RotateWaypointsPlugin1.ActiveCompensator.GeodesicDirectVincenty(
                    latDeg, lonDeg, bearing, distance,
                    out double outLatDeg, out double outLonDeg);

                if (double.IsNaN(outLatDeg) || double.IsInfinity(outLatDeg) ||
                    double.IsNaN(outLonDeg) || double.IsInfinity(outLonDeg))
                {
                    error = "Vincenty 正算返回了无效坐标。";
                    return false;
                }

                World9.GeoCoordinate p = new World9.GeoCoordinate(
                    World9.DegToRad(outLatDeg),
                    World9.DegToRad(outLonDeg),
                    a.AltitudeMeters);

                World9.EnuVector candidate;
                world.GeoToEnu(&p, &candidate);
                // Up is overwritten after conversion, so the placed point's height is the caller's
                // value and not the one the geodetic conversion produced.
                candidate.Up = up;

                double measured = DistanceMeters(world, from, candidate, out _);
                if (!(measured >= 0.0) || double.IsNaN(measured) || double.IsInfinity(measured))
                {
                    error = "距离闭合失败。";
                    return false;
                }

                double difference = requestedDistanceMeters - measured;
                double absoluteError = Math.Abs(difference);
                if (absoluteError < bestAbsoluteError)
                {
                    bestAbsoluteError = absoluteError;
                    best = candidate;
                }

                if (absoluteError <= 1e-07)
                {
                    placed = candidate;
                    return true;
                }

                // Fixed-point correction: if 100 m was requested and 99.98 m measured, the next
                // round asks for 100.02 m. A correction that makes the distance invalid falls back
                // to the requested value.
                distance += difference;
                if (!(distance > 0.0) || double.IsNaN(distance) || double.IsInfinity(distance))
                    distance = requestedDistanceMeters;
            }

            placed = best;
            return true;
        }

        /// <summary>
        /// Geodesic distance between two ENU points via their latitude and longitude only, so
        /// heights play no part; bearingDeg returns the initial bearing from a to b.
        /// </summary>
        private static unsafe double DistanceMeters(
            World9 world,
            World9.EnuVector a,
            World9.EnuVector b,
            out double bearingDeg)
        {
            World9.GeoCoordinate ga;
            world.EnuToGeo(&a, &ga);
            World9.GeoCoordinate gb;
            world.EnuToGeo(&b, &gb);

            double latA = World9.RadToDeg(ga.LatitudeRad);
            double lonA = World9.RadToDeg(ga.LongitudeRad);
            double latB = World9.RadToDeg(gb.LatitudeRad);
            double lonB = World9.RadToDeg(gb.LongitudeRad);

            double d = RotateWaypointsPlugin1.ActiveCompensator.GeodesicInverseVincenty(
                latA,
                lonA,
                latB,
                lonB,
                out bearingDeg,
                out _);

            // A negative, NaN or infinite Vincenty result is replaced by the spherical solution,
            // which also supplies the bearing.
            if (!(d >= 0.0) || double.IsNaN(d) || double.IsInfinity(d))
            {
                d = RotateWaypointsPlugin1.Geo3DSphere.SphericalInverse3D(
                    latA, lonA, latB, lonB, out bearingDeg, out _);
            }

            return d;
        }

        /// <summary>
        /// 31 entries: 15 positive/negative pairs followed by a single 180.
        /// CandidateBearingOffsetDeg depends on this layout: an even index is a pair's first value
        /// and the next index its mirror.
        /// </summary>
        private static readonly double[] ModelBearingOffsets =
        {
            0.1, -0.1, 0.5, -0.5, 2.0, -2.0, 5.0, -5.0,
            15.0, -15.0, 45.0, -45.0, 90.0, -90.0, 0.25, -0.25,
            1.0, -1.0, 10.0, -10.0, 22.5, -22.5, 30.0, -30.0,
            60.0, -60.0, 120.0, -120.0, 150.0, -150.0, 180.0
        };

        /// <summary>
        /// Adds a seed-derived base offset of 0.2 to 1.2 degrees, with seed-chosen sign, to a table
        /// offset. Candidate 0 or less gets the base alone. Candidates 1 to 31 visit every table
        /// entry once in a seed-dependent order, then repeat: slot 30 is 180, and the other slots
        /// pick pair (slot / 2 + start) % 15, optionally swapping which sign comes first. Example:
        /// start 3 with no swap maps candidate 1 to index 6, that is 5 degrees plus the base.
        /// </summary>
        private static double CandidateBearingOffsetDeg(int candidate, int variationSeed)
        {
            uint mix = MixSeed(variationSeed);
            double bounded = 0.2 + ((mix >> 9) & 0xFFFF) / 65535.0;
            double sign = (mix & 0x100) == 0 ? bounded : -bounded;
            if (candidate <= 0)
                return sign;

            int variantBase = ModelBearingOffsets.Length;
            uint bucket = mix;
            int negativeOffsetCount = (ModelBearingOffsets.Length - 1) / 2;
            int negativeStart = negativeOffsetCount <= 0 ? 0 : (int)(bucket % (uint)negativeOffsetCount);
            bool reverseNegativeLead = ((bucket >> 8) & 1) != 0;

            int variantIndex = candidate - 1;
            int slot = variantIndex % variantBase;
            if (slot == variantBase - 1)
                return sign + ModelBearingOffsets[variantBase - 1];

            int pairIndex = slot / 2;
            int localSign = slot % 2;
            if (negativeOffsetCount > 0)
                pairIndex = (pairIndex + negativeStart) % negativeOffsetCount;
            if (reverseNegativeLead)
                localSign = 1 - localSign;

            int offsetIndex = pairIndex * 2 + localSign;
            return sign + ModelBearingOffsets[offsetIndex];
        }

        /// <summary>
        /// Magnitude is 3 + 24 * unit, where unit comes from the low 24 bits, so it lies between 3
        /// and 27 degrees; the top bit picks the sign.
        /// </summary>
        private static double InitialVariationOffsetDeg(int variationSeed)
        {
            uint mix = MixSeed(variationSeed);
            double unit = (mix & 0xFFFFFF) / 16777215.0;
            double offset = 3.0 + unit * 24.0;
            return (mix & 0x80000000) == 0 ? offset : -offset;
        }

        /// <summary>
        /// Zero is swapped for a fixed non-zero seed, so a zero seed and that constant behave
        /// identically everywhere.
        /// </summary>
        private static int NormalizeVariationSeed(int seed)
        {
            return seed == 0 ? unchecked((int)0x6D2B79F5) : seed;
        }

        /// <summary>
        /// Xor-shift-multiply avalanche over the normalized seed: nearby seeds give unrelated
        /// outputs, and the same seed always gives the same value, so every choice derived from it
        /// is reproducible.
        /// </summary>
        private static uint MixSeed(int seed)
        {
            unchecked
            {
                uint value = (uint)NormalizeVariationSeed(seed);
                value ^= value >> 16;
                value *= 0x7FEB352D;
                value ^= value >> 15;
                value *= 0x846CA68B;
                value ^= value >> 16;
                return value;
            }
        }

        private static double EffectiveDistanceTolerance(double requestedToleranceMeters)
        {
            if (double.IsNaN(requestedToleranceMeters) || double.IsInfinity(requestedToleranceMeters) ||
                requestedToleranceMeters < NumericalDistanceToleranceFloorMeters)
            {
                return NumericalDistanceToleranceFloorMeters;
            }

            return requestedToleranceMeters;
        }

        /// <summary>
        /// C# % keeps the dividend's sign, hence the correction. Example: -30 becomes 330 and 725
        /// becomes 5.
        /// </summary>
        private static double Normalize360(double value)
        {
            value %= 360.0;
            if (value < 0.0)
                value += 360.0;
            return value;
        }

        /// <summary>
        /// Makes east/north a unit vector; a vector shorter than 1e-12 is replaced by the fallback,
        /// and a degenerate fallback by due East.
        /// </summary>
        private static void NormalizeDirection(
            ref double east,
            ref double north,
            double fallbackEast,
            double fallbackNorth)
        {
            double len = Math.Sqrt(east * east + north * north);
            if (len < 1e-12)
            {
                east = fallbackEast;
                north = fallbackNorth;
                len = Math.Sqrt(east * east + north * north);
            }

            if (len < 1e-12)
            {
                east = 1.0;
                north = 0.0;
                return;
            }

            east /= len;
            north /= len;
        }

        /// <summary>
        /// Seed and point-count settings that travel from TryApplyModelSeed into the solve. On
        /// success the solve overwrites these fields with the accepted route's figures.
        /// </summary>
        internal sealed class SeedEvidence
        {
            /// <summary>
            /// Path length at creation; after acceptance it holds the accepted path length.
            /// </summary>
            public int InitialPathLength;
            public int RequestedUserDistancePointCount;
            /// <summary>
            /// Number of model points the path must hold; ValidatePointBudget compares it with path
            /// length minus five.
            /// </summary>
            public int ModelPointCount;
            public int ConfiguredRepairPointLimit;
            /// <summary>
            /// Repair points allowed by the budget check; candidate evidence sets it to 0.
            /// </summary>
            public int RepairPointLimit;
            /// <summary>
            /// One distance per model point, used as placement distances or as the arc's spacing
            /// scale.
            /// </summary>
            public double[] GuidanceDistancesMeters;
            public TakeoffLandingPointBudgetMode PointBudgetMode;
            /// <summary>
            /// Stored already normalized, so it is never 0.
            /// </summary>
            public int VariationSeed;
        }

        /// <summary>
        /// Copy of an engine path taken by Capture and written back by Restore; Length is 0 when
        /// Points is null.
        /// </summary>
        private sealed class PathSnapshot
        {
            public World9.EnuVector[] Points;
            public int Length => Points == null ? 0 : Points.Length;
        }
    }
}
