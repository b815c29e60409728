/*
 * Runs the engine's native-buffer pipeline. It allocates and frees the env, path, obstacle,
 * environment-header and energy-parameter memory, exposes those buffers as raw pointers with
 * logical counts, builds the model, evaluates energies and constraints, steps and measures the
 * quantum state, and writes a read-only text report on failed takeoff/landing routes.
 * InitializeModel must run after allocation and before the evaluation and quantum calls, which
 * throw otherwise. Parameters live in native memory and are read through _energyParamsPtr.
 * QuantumMeasureAndCorrect and EvaluateConstraints first project path points in place, then read
 * them. QuantumMeasureAndCorrect then scores the path, picks a focus index and a penalty, hands
 * the penalty to QuantumSystem9, and may apply parity and clock-shift operators.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using AircraftModel9 = ElroTec.AircraftModel9;
using Complex = System.Numerics.Complex; 
namespace ElroTec
{
    /// <summary>
    /// High-level unmanaged wrapper for the entire pipeline.
    /// Environment, path and obstacle data live in fixed-capacity native buffers.
    /// </summary>
    public sealed unsafe partial class ElroTecEngine : IDisposable
    {
        /// <summary>
        /// 生成起降航线失败诊断报告（只读，不修改路径）。
        /// </summary>
        public string BuildFailureDiagnosticsReport(double phiMinHardDeg = 90.25, double phiPrefDeg = 125.0, int maxPoints = 35)
        {
            // Gives the planar interior angle at cur between the legs to prev and next, using
            // East/North only. 180 means straight on and 90 means a right-angle turn. A leg
            // shorter than Mode2SlopeStrictMarginFraction93 returns 0.
            double AngleDeg2D(World9.EnuVector prev, World9.EnuVector cur, World9.EnuVector next)
            {
                double ux = prev.East - cur.East;
                double uy = prev.North - cur.North;
                double vx = next.East - cur.East;
                double vy = next.North - cur.North;

                double du = Math.Sqrt(ux * ux + uy * uy);
                double dv = Math.Sqrt(vx * vx + vy * vy);
                if (du < Mode2SlopeStrictMarginFraction93 || dv < Mode2SlopeStrictMarginFraction93) return 0.0;

                double c = (ux * vx + uy * vy) / (du * dv);
                // Clamping keeps rounding from pushing the cosine outside [-1, 1], where Math.Acos
                // would return NaN.
                if (c < -1.0) c = -1.0;
                if (c > 1.0) c = 1.0;
                return Math.Acos(c) * (180.0 / Math.PI);
            }

            // Gives the horizontal East/North distance only; Up is ignored.
            double SegLen2D(World9.EnuVector from, World9.EnuVector to)
            {
                double dx = to.East - from.East;
                double dy = to.North - from.North;
                return Math.Sqrt(dx * dx + dy * dy);
            }

            // Disposal throws, but the two checks below return text so the report can still be
            // produced for a half-built engine.
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                return "[诊断] 引擎未初始化（Model not initialized）。";
            }

            if (_path == null || _pathLength < 2)
            {
                return "[诊断] 路径为空或长度不足。";
            }

            // Entry and Next are the last two points only when the path has at least six; for
            // example, N=8 gives entry 6 and next 7. Shorter paths get -1 for both, which clears
            // hasEntryNext and leads to the early report further down.
            int entryIndex = _pathLength >= 6 ? _pathLength - 2 : -1;
            int nextIndex = _pathLength >= 6 ? _pathLength - 1 : -1;
            bool hasEntryNext = entryIndex > 0 && nextIndex > 0;

            // Falls back to a slope of 0.1 when the parameter buffer is missing or its MaxSlope is
            // below Mode2SlopeStrictMarginFraction93.
            double maxSlope = _energyParamsPtr != null ? (*_energyParamsPtr).MaxSlope : 0.1;
            if (maxSlope < Mode2SlopeStrictMarginFraction93) maxSlope = 0.1;

            // The altitude passed to RequiredSlopeRadius93 is the Up of Entry when present, else
            // the Up of point 2, else 0.
            double taskAltRel = 0.0;
            if (hasEntryNext) taskAltRel = _path[entryIndex].Up;
            else if (_pathLength > 2) taskAltRel = _path[2].Up;

            double dReq = RequiredSlopeRadius93(taskAltRel);

            // Env(idx=20)=WP_RADIUS.
            double wpRadius = 0.0;
            // Slot 20 is read only when the env buffer holds more than 20 doubles; a negative
            // value counts as 0.
            if (_envDim > 20 && _envData != null)
            {
                wpRadius = _envData[20];
                if (wpRadius < 0.0) wpRadius = 0.0;
            }

            // Minimum segment length: for example, a radius of 30 gives 150 m, and a radius of 0
            // gives 182 m. The floor of 1 m applies only to tiny positive radii.
            double minLenFix = wpRadius > 0.0 ? 5.0 * wpRadius : 182.0;
            if (minLenFix < 1.0) minLenFix = 1.0;

            // A fixed tolerance in metres, subtracted in the short-segment checks and scaled into
            // the Home->2 tolerance below.
            double gsTol = 0.02;

            // Point 2's horizontal distance from the ENU origin, reported as the actual Home->2
            // distance.
            double home2 = 0.0;
            if (_pathLength > 2)
            {
                home2 = Math.Sqrt(_path[2].East * _path[2].East + _path[2].North * _path[2].North);
            }

            // This stays 0 without Entry, so the upper bound below reduces to 2.8 × minLenFix.
            double dist2Entry = 0.0;
            if (hasEntryNext && _pathLength > 2)
            {
                dist2Entry = SegLen2D(_path[2], _path[entryIndex]);
            }

            // Example: minLenFix 150 and dist2Entry 1000 give max(420, 650) = 650 m.
            double maxLenFix = Math.Max(2.8 * minLenFix, 0.65 * dist2Entry);
            if (maxLenFix < minLenFix) maxLenFix = minLenFix;

            // Initial capacity only; the builder grows if the report is longer.
            var sb = new StringBuilder(1600);
            sb.AppendLine("========== 起降航线生成失败诊断报告 ==========");
            sb.AppendLine(string.Format("PathLength(N)           : {0}  (MaxAllowed={1})", _pathLength, maxPoints));
            sb.AppendLine(string.Format("HasEntryNext            : {0}", hasEntryNext));
            sb.AppendLine(string.Format("MaxSlope                : {0:F4}  (Slope%<= {1:F1}%)", maxSlope, maxSlope * 100.0));
            sb.AppendLine(string.Format("TaskAltRel              : {0:F2} m", taskAltRel));
            sb.AppendLine(string.Format("Dreq(Home->2)           : {0:F2} m", dReq));
            sb.AppendLine(string.Format("|Home->2| actual (ENU)   : {0:F2} m  (absError={1:F2} m)", home2, Math.Abs(home2 - dReq)));
            sb.AppendLine("");
            sb.AppendLine(string.Format("WP_RADIUS               : {0:F2} m", wpRadius));
            sb.AppendLine(string.Format("minLenFix               : {0:F2} m  (>= 5*WP_RADIUS or 182)", minLenFix));
            sb.AppendLine(string.Format("maxLenFix               : {0:F2} m  (dynamic upper bound)", maxLenFix));
            sb.AppendLine(string.Format("GroundStation tol (m)   : {0:F3} m", gsTol));
            sb.AppendLine("");

            // Without Entry/Next the geometry below cannot be indexed, so the report stops here.
            // The message says the route is unfinished rather than geometrically infeasible.
            if (!hasEntryNext)
            {
                sb.AppendLine("!! 前置条件失败：PathLength < 6，未包含 Entry/Next。");
                // Env slots 3..5 are shown as Entry latitude and longitude (converted from
                // radians) and relative altitude; at least six doubles are required.
                if (_envData != null && _envDim >= 6)
                {
                    double envEntryLat = _envData[3];
                    double envEntryLon = _envData[4];
                    double envEntryAlt = _envData[5];
                    sb.AppendLine(string.Format("!! env.Entry(lat,lon,altRel): ({0:F7}, {1:F7}, {2:F2}m)",
                        World9.RadToDeg(envEntryLat), World9.RadToDeg(envEntryLon), envEntryAlt));
                    sb.AppendLine("!! 说明：Refine/投影闭环需要 path 末尾锁定 Entry/Next（path[Len-2], path[Len-1]）。");
                }
                sb.AppendLine("!! 这不是几何无解，而是 worldline 未构造完成。");
                sb.AppendLine("=========================================================");
                return sb.ToString();
            }

            // These ENU distances are measured from the origin, so they are horizontal Home->Entry
            // and Home->Next lengths; Entry->Next uses SegLen2D.
            double homeEntryEnu = Math.Sqrt(_path[entryIndex].East * _path[entryIndex].East + _path[entryIndex].North * _path[entryIndex].North);
            double homeNextEnu = Math.Sqrt(_path[nextIndex].East * _path[nextIndex].East + _path[nextIndex].North * _path[nextIndex].North);
            double entryNextEnu = SegLen2D(_path[entryIndex], _path[nextIndex]);

            double homeLat, homeLon, entryLat, entryLon, nextLat, nextLon;
            // Geodesic distances use each point's latitude and longitude. The azimuth output is
            // overwritten by every call and never read.
            PathPointLatLon(0, out homeLat, out homeLon);
            PathPointLatLon(entryIndex, out entryLat, out entryLon);
            PathPointLatLon(nextIndex, out nextLat, out nextLon);

            double azimuth;
            double homeEntryGeo = GeodesicInverseWithFallback(homeLat, homeLon, entryLat, entryLon, out azimuth);
            double homeNextGeo = GeodesicInverseWithFallback(homeLat, homeLon, nextLat, nextLon, out azimuth);
            double entryNextGeo = GeodesicInverseWithFallback(entryLat, entryLon, nextLat, nextLon, out azimuth);

            sb.AppendLine(string.Format("dist(Home, Entry)       : ENU={0:F2} m, Vincenty={1:F2} m", homeEntryEnu, homeEntryGeo));
            sb.AppendLine(string.Format("dist(Home, Next)        : ENU={0:F2} m, Vincenty={1:F2} m", homeNextEnu, homeNextGeo));
            sb.AppendLine(string.Format("dist(Entry, Next)       : ENU={0:F2} m, Vincenty={1:F2} m", entryNextEnu, entryNextGeo));
            sb.AppendLine(string.Format("dist(2, Entry) (ENU)    : {0:F2} m", dist2Entry));
            sb.AppendLine("");

            // 最小顶点角（以 Vincenty 口径为准）
            double minAngleEnu = 1e300;
            // The 1e300 sentinels and the -1 index remain if no vertex is visited; the -1 then
            // suppresses the neighbour line.
            double minAngleGeo = 1e300;
            int minAngleIdx = -1;
            // Vertices run from 2 to N-2, so every vertex has both neighbours inside the path. For
            // N=8 that is 2..6, with the last vertex being Entry and Next as its neighbour.
            int lastVertex = entryIndex;
            if (lastVertex < 2) lastVertex = 2;
            if (lastVertex > _pathLength - 2) lastVertex = _pathLength - 2;
            for (int vIdx = 2; vIdx <= lastVertex; vIdx++)
            {
                // Selection uses the geodesic angle alone; the ENU angle is just carried along for
                // the report. The strict comparison keeps the first of equal minima.
                double angEnu = AngleDeg2D(_path[vIdx - 1], _path[vIdx], _path[vIdx + 1]);
                double angGeo = VertexAngleGeoDeg93(vIdx - 1, vIdx, vIdx + 1);
                if (angGeo < minAngleGeo)
                {
                    minAngleGeo = angGeo;
                    minAngleEnu = angEnu;
                    minAngleIdx = vIdx;
                }
            }

            // 最短段长（以 Vincenty 口径为准）
            double minSegEnu = 1e300;
            double minSegGeo = 1e300;
            int minSegIdx = -1;
            // Segments run from 2→3 to N-2→N-1, so Entry→Next is included. For N=8 that is 2→3
            // through 6→7.
            int lastSeg = nextIndex;
            if (lastSeg < 3) lastSeg = 3;
            if (lastSeg > _pathLength - 1) lastSeg = _pathLength - 1;
            for (int sIdx = 2; sIdx < lastSeg; sIdx++)
            {
                double lenEnu = SegLen2D(_path[sIdx], _path[sIdx + 1]);
                double lat0, lon0, lat1, lon1;
                PathPointLatLon(sIdx, out lat0, out lon0);
                PathPointLatLon(sIdx + 1, out lat1, out lon1);
                // Only the geodesic length decides the minimum; the ENU length is recorded beside
                // it.
                double lenGeo = GeodesicInverseWithFallback(lat0, lon0, lat1, lon1, out azimuth);
                if (lenGeo < minSegGeo)
                {
                    minSegGeo = lenGeo;
                    minSegEnu = lenEnu;
                    minSegIdx = sIdx;
                }
            }

            sb.AppendLine(string.Format("Angle constraint        : [90°,180°], hard(min)≈{0:F2}°, comfort(pref)≈{1:F1}°", phiMinHardDeg, phiPrefDeg));
            sb.AppendLine(string.Format("MinVertexAngle          : Vincenty={0:F6}° (ENU={1:F6}°) at vertex index={2}", minAngleGeo, minAngleEnu, minAngleIdx));
            // Fixed flags come from IsFixedPathIndex93 with the Entry/Next indices found above.
            if (minAngleIdx >= 2)
            {
                int prevIdx = minAngleIdx - 1;
                int curIdx = minAngleIdx;
                int nextIdx = minAngleIdx + 1;
                sb.AppendLine(string.Format("  Vertex neighbors      : prev={0} fixed={1}, cur={2} fixed={3}, next={4} fixed={5}",
                    prevIdx, IsFixedPathIndex93(prevIdx, entryIndex, nextIndex),
                    curIdx, IsFixedPathIndex93(curIdx, entryIndex, nextIndex),
                    nextIdx, IsFixedPathIndex93(nextIdx, entryIndex, nextIndex)));
            }

            sb.AppendLine(string.Format("MinSegmentLen           : Vincenty={0:F2} m (ENU={1:F2} m) at segment [{2}->{3}]", minSegGeo, minSegEnu, minSegIdx, minSegIdx + 1));
            if (minSegIdx >= 0)
            {
                sb.AppendLine(string.Format("  Segment endpoints     : i={0} fixed={1}, j={2} fixed={3}",
                    minSegIdx, IsFixedPathIndex93(minSegIdx, entryIndex, nextIndex),
                    minSegIdx + 1, IsFixedPathIndex93(minSegIdx + 1, entryIndex, nextIndex)));
            }

            sb.AppendLine("");
            sb.AppendLine("---- 可能导致无解的主要来源（自动判定） ----");

            // Point 2 counts as off target when |home2 − dReq| exceeds max(2, 5 × 0.02) = 2 m.
            bool home2Off = Math.Abs(home2 - dReq) > Math.Max(2.0, 5.0 * gsTol);
            // Example: with minLenFix 150, any geodesic segment under 149.98 m sets this flag.
            bool segTooShort = minSegGeo < minLenFix - gsTol;
            // Strictly below 90° with a tiny allowance for rounding, so exactly 90° does not
            // trigger.
            bool angleBelow90 = minAngleGeo < 89.999999;
            // With the default 90.25, a minimum angle of 90.1° sets this flag but not
            // angleBelow90.
            bool angleBelowHard = minAngleGeo < phiMinHardDeg - 1e-6;
            // A zero geodesic length is excluded, so coincident Entry and Next do not produce this
            // message.
            bool entryNextShort = entryNextGeo > 0.0 && entryNextGeo < minLenFix - gsTol;

            if (home2Off)
            {
                sb.AppendLine("1) 坡度圆冲突：点2未能稳定锁到 Dreq（|Home->2| 与 Dreq 偏差过大）。");
            }
            if (segTooShort)
            {
                sb.AppendLine("2) 段长下界冲突：存在段长 < minLenFix（5*WP_RADIUS/182m）。");
            }
            if (entryNextShort)
            {
                sb.AppendLine("3) Entry->Next 太短：任务首两点间距 < minLenFix，入口顶点很容易被挤成锐角。");
            }
            // At most one angle message is written: the below-90 case wins over the margin case.
            if (angleBelow90)
            {
                sb.AppendLine("4) 角度硬约束冲突：存在顶点角 < 90°（几何上不可飞）。");
            }
            else if (angleBelowHard)
            {
                sb.AppendLine("4) 角度裕度/量化冲突：理论可行但工程硬裕度(phiMinHardDeg)+MP量化导致落边界外。");
            }

            // Only two patterns are reported for the worst vertex: all three points fixed, or the
            // vertex and its next neighbour fixed with the previous one free. Other combinations
            // add nothing.
            if (minAngleIdx >= 2)
            {
                int prevIdx = minAngleIdx - 1;
                int curIdx = minAngleIdx;
                int nextIdx = minAngleIdx + 1;
                bool prevFixed = IsFixedPathIndex93(prevIdx, entryIndex, nextIndex);
                bool curFixed = IsFixedPathIndex93(curIdx, entryIndex, nextIndex);
                bool nextFixed = IsFixedPathIndex93(nextIdx, entryIndex, nextIndex);
                if (prevFixed && curFixed && nextFixed)
                {
                    sb.AppendLine("5) 自由度不足：最坏顶点三点均为 fixed（无法通过投影移动修复）。");
                }
                else if (curFixed && nextFixed && !prevFixed)
                {
                    sb.AppendLine("5) 入口锁死压力：Entry/Next 锁定，通常需要移动 Entry-1 才能满足入口角度。");
                }
            }

            // Triggers when the upper bound is less than about twice the lower bound.
            if (maxLenFix < 2.0 * minLenFix + 0.001)
            {
                sb.AppendLine("6) 段长上界可能过紧：maxLenFix 与 minLenFix 接近，可能造成伪无解（需要放松上界或改为软惩罚）。");
            }

            sb.AppendLine("=========================================================");
            return sb.ToString();
        }

        // 在引擎内部预处理 Terrain 与 WindLock
        private void ApplyTerrainClearanceHard93()
        {
            // The method samples _terrainField93 at each point's East/North and lifts the point to
            // ground plus _terrainClearanceMin93. Without a terrain field or a path it does
            // nothing.
            if (_terrainField93 == null) return;
            if (_path == null || _pathLength <= 0) return;

            // 只约束中间点：跳过 0..1，末点不约束。
            int start = 2;
            int end = Math.Max(0, _pathLength - 1); // exclusive => 只约束 [2.._pathLength-2]
            // A path of two or three points leaves the range empty and returns here.
            if (start >= end) return;

            // Example: ground 120 with a clearance of 30 gives a floor of 150. An Up of 140
            // becomes 150, while an Up of 160 is left unchanged.
            for (int i = start; i < end; i++)
            {
                double ground = _terrainField93(_path[i].East, _path[i].North);
                // Non-finite terrain samples are skipped, so the point keeps its altitude instead
                // of being set to NaN or infinity.
                if (double.IsNaN(ground) || double.IsInfinity(ground)) continue;

                double minAlt = ground + _terrainClearanceMin93;
                if (_path[i].Up < minAlt) _path[i].Up = minAlt; // 只抬不降
            }
        }

        // 统一硬投影入口：每轮迭代 & 最终返回前都会调用
        private void ApplyHardProjections93()
        {
            // 先从环境刷新风场。
            EnsureWindFieldFromEnv93();

            // Order matters within this sequence. The wind field is refreshed before the wind-axis
            // and wind-lock steps use it, the terrain raise comes next, and wind lock runs last,
            // so its changes are not followed by another terrain pass in this call.
            ApplyTakeoffWindAxisOperator93();

            // 地形硬下界（✅ 仅抬不降）
            ApplyTerrainClearanceHard93();

            // 统一 Wind Lock
            ApplyWindLockHard93();
        }

        /// <summary>
        /// Allocates and zeroes the five native buffers that FreeUnmanagedBuffers releases: env
        /// data, path, obstacles (at least one slot), the Environment9 header over the env data,
        /// and the energy parameters.
        /// </summary>
        private void AllocateUnmanagedBuffers()
        {
            // AllocHGlobal returns uninitialized memory, so each block is zeroed byte by byte
            // before use. AllocHGlobal throws OutOfMemoryException if it cannot allocate.
            byte* Alloc(long bytes)
            {
                byte* p = (byte*)Marshal.AllocHGlobal((IntPtr)bytes);
                for (long i = 0; i < bytes; i++) p[i] = 0;
                return p;
            }
            // _envDim, _pathCapacity and _obstacleCapacity must already be set; the sizes are
            // computed in long to avoid int overflow in the byte count.
            _envData = (double*)Alloc((long)sizeof(double) * _envDim);
            _path = (World9.EnuVector*)Alloc((long)sizeof(World9.EnuVector) * _pathCapacity);
            // At least one slot is allocated, so a zero obstacle capacity still gives a non-null
            // pointer.
            _obstacles = (ConstraintOperators9.ObstacleSphere*)Alloc((long)sizeof(ConstraintOperators9.ObstacleSphere) * Math.Max(1, _obstacleCapacity));
            // The Environment9 header is built over _envData, so the env data must be allocated
            // first. Writes through GetEnvironmentPointer land in the memory the header refers to.
            _envPtr = (Environment9*)Alloc(sizeof(Environment9));
            *_envPtr = new Environment9(_envData, _envDim);
            // The parameters stay all zero until InitializeModel copies the caller's values in.
            _energyParamsPtr = (Energy9.Parameters*)Alloc(sizeof(Energy9.Parameters));
        }

        private void FreeUnmanagedBuffers()
        {
            // Each pointer is set to null after freeing, so a second call frees nothing twice. The
            // header block and the env data are separate allocations and are freed separately.
            if (_envPtr != null) { Marshal.FreeHGlobal((IntPtr)_envPtr); _envPtr = null; }
            if (_energyParamsPtr != null) { Marshal.FreeHGlobal((IntPtr)_energyParamsPtr); _energyParamsPtr = null; }
            if (_envData != null) { Marshal.FreeHGlobal((IntPtr)_envData); _envData = null; }
            if (_path != null) { Marshal.FreeHGlobal((IntPtr)_path); _path = null; }
            if (_obstacles != null) { Marshal.FreeHGlobal((IntPtr)_obstacles); _obstacles = null; }
        }

        /// <summary>
        /// Get raw environment buffer pointer.
        /// </summary>
        public double* GetEnvironmentPointer()
        {
            ThrowIfDisposed();
            // The raw pointer stays valid only until the buffers are freed. Callers fill env slots
            // here, for example slot 20, which the report and the measure step read.
            return _envData;
        }

        /// <summary>
        /// Environment dimension (capacity in doubles).
        /// </summary>
        public int EnvironmentDimension { get { return _envDim; } }

        /// <summary>
        /// Get raw path pointer (capacity-sized).
        /// </summary>
        public World9.EnuVector* GetPathPointer()
        {
            ThrowIfDisposed();
            // The buffer holds capacity entries, but the pipeline reads only the first PathLength
            // of them.
            return _path;
        }

        /// <summary>
        /// Path buffer capacity in EnuVector entries.
        /// </summary>
        public int PathCapacity { get { return _pathCapacity; } }

        /// <summary>
        /// Logical current path length managed by caller/model.
        /// </summary>
        public int PathLength
        {
            get { return _pathLength; }
        }

        /// <summary>
        /// Set logical path length. Must be within [2, PathCapacity].
        /// Does NOT reallocate memory.
        /// </summary>
        public void SetPathLength(int length)
        {
            ThrowIfDisposed();

            // Example: a capacity of 35 accepts 2..35. Entries beyond the new length keep their
            // old values and come back into use if the length grows again.
            if (length < 2 || length > _pathCapacity)
                throw new ArgumentException("length must be in [2, PathCapacity]");

            _pathLength = length;
        }

        /// <summary>
        /// Get raw obstacle buffer pointer (capacity-sized).
        /// </summary>
        public ConstraintOperators9.ObstacleSphere* GetObstaclePointer()
        {
            ThrowIfDisposed();
            return _obstacles;
        }

        /// <summary>
        /// Obstacle buffer capacity.
        /// </summary>
        public int ObstacleCapacity { get { return _obstacleCapacity; } }

        /// <summary>
        /// Logical obstacle count managed by caller/model.
        /// </summary>
        public int ObstacleCount
        {
            get { return _obstacleCount; }
        }

        /// <summary>
        /// Set logical obstacle count. Must be within [0, ObstacleCapacity].
        /// Does NOT reallocate memory.
        /// </summary>
        public void SetObstacleCount(int count)
        {
            ThrowIfDisposed();

            // Shrinking the count leaves old obstacle records in the buffer; only the first
            // ObstacleCount are passed on by EvaluateConstraints.
            if (count < 0 || count > _obstacleCapacity)
                throw new ArgumentException("count must be in [0, ObstacleCapacity]");

            _obstacleCount = count;
        }

        // ==============================
        // High-level model interface
        // ==============================

        /// <summary>
        /// Initialize internal World9, PathSpace9, Energy9, ConstraintOperators9,
        /// ConstraintProjection9, PathKinetic9, QuantumSystem9, ClockSpace9,
        /// PathCorrection9 over the fixed-size unmanaged buffers.
        /// 
        /// Caller is responsible for filling the environment buffer,
        /// Path[0..PathLength-1] and the obstacle buffer
        /// before first measurement/correction.
        /// </summary>
        public void InitializeModel(
            World9.GeoCoordinate homeGeo,
            Energy9.Parameters energyParams,
            QuantumSystem9.QuantumParams qParams)
        {
            ThrowIfDisposed();

            // Basic managed components wrapping fixed-size buffers
            _world = new World9(homeGeo);
            // The home altitude is cached and passed to the energy, quantum, correction and
            // constraint calls as the reference height.
            _homeAlt = homeGeo.AltitudeMeters;
            // PathSpace9 wraps the world, and Energy9 and ConstraintOperators9 wrap the
            // PathSpace9, so this construction order is required.
            _pathSpace = new PathSpace9(_world);
            _pathHilbert = new PathHilbert9();
            _energy = new Energy9(_pathSpace);
            _constraintOps = new ConstraintOperators9(_pathSpace);
            _constraintProj = new ConstraintProjection9();
            _pathKinetic = new PathKinetic9();

            // Copy initial parameter values into fixed buffers
            *_energyParamsPtr = energyParams;
            _qParams = qParams;

            // _dims must be filled before QuantumSystem9 and ClockSpace9 receive it below.
            _dims.StructureCount = _structureCount;
            _dims.ClockCount = _clockCount;

            // Quantum system and clock space share capacity-sized mappings
            _quantum = new QuantumSystem9(_dims, _qParams, _energy, _envPtr, _homeAlt, _energyParamsPtr);
            _clockSpace = new ClockSpace9(_dims);

            // 从环境拉取风场
            EnsureWindFieldFromEnv93();

            // Path correction operator (Hilbert + meta + kinetic)
            double alphaMix = 0.12;
            double debtMix = 0.50;

            // PhiMin and PhiMax are passed unconverted. ComputeApproachConstraintEnergy multiplies
            // them by 180/π, so they are treated as radians.
            double phiMin = energyParams.PhiMin;
            double phiMax = energyParams.PhiMax;
            double dPrefDeg = 5.0;

            _pathCorrection = new PathCorrection9(
                _energy,
                _envPtr,
                _energyParamsPtr,
                _homeAlt,
                0,
                _pathSpace,
                _pathKinetic,
                alphaMix,
                debtMix,
                phiMin,
                phiMax,
                dPrefDeg);

            // The flag is set last, so an exception from any constructor above leaves it as it
            // was. Calling again rebuilds every component over the same buffers.
            _modelInitialized = true;
        }

        /// <summary>
        /// Whether the engine has been disposed.
        /// </summary>
        public bool IsDisposed { get { return Volatile.Read(ref _disposeState) != 0; } }

        /// <summary>
        /// Whether the model has been initialized and the engine is not disposed.
        /// </summary>
        public bool IsModelInitialized { get { return _modelInitialized && !IsDisposed; } }

        /// <summary>
        /// Evaluate discrete energy Q9 over current path using current parameters.
        /// Requires InitializeModel called.
        /// </summary>
        public double EvaluateQ9()
        {
            // The energy is evaluated on the path exactly as it stands; no hard projections run
            // first. Start index 0 and null optional fields are passed.
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized. Call InitializeModel(...) first.");
            }

            if (_pathLength <= 1)
            {
                throw new InvalidOperationException("PathLength must be > 1.");
            }

            return _energy.ComputeQ9(
                _envPtr,
                _path,
                _pathLength,
                0,
                _energyParamsPtr,
                _homeAlt,
                /* wind */ null,
                /* density */ null,
                /* gust */ null,
                /* terrain */ null);
        }

        /// <summary>
        /// Evaluate discrete energy Q9 over current path using wind/density/gust/terrain fields.
        /// Requires InitializeModel called.
        /// </summary>
        public double EvaluateQ93()
        {
            // Same checks and inputs as EvaluateQ9, plus the engine's wind, density, gust and
            // terrain field delegates, a time step of 0 and a weight of 1.
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized. Call InitializeModel(...) first.");
            }

            if (_pathLength <= 1)
            {
                throw new InvalidOperationException("PathLength must be > 1.");
            }

            return _energy.ComputeQ93(
                _envPtr,
                _path,
                _pathLength,
                0,
                _energyParamsPtr,
                _homeAlt,
                /* wind */ null,
                /* density */ null,
                /* gust */ null,
                /* terrain */ null,
                _windField93,
                _densityField93,
                _gustField93,
                _terrainField93,
                /* timeStep */ 0.0,
                /* weight */ 1.0);
        }

        /// <summary>
        /// Evaluate classified engineering constraints on current path.
        /// Applies terrain and wind-lock hard projections first, then provides layered violations.
        /// </summary>
        public ConstraintProjection9.Summary EvaluateConstraints(
            ConstraintProjection9.Thresholds thresholds,
            double selfMinDist,
            int selfMinIndexGap,
            ConstraintOperators9.WindField wind,
            double cosDelta,
            int maxSegmentToCheck)
        {
            ThrowIfDisposed();

            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized.");
            }

            if (_pathLength <= 1)
            {
                throw new InvalidOperationException("PathLength must be > 1.");
            }

            // 1. Hard projections (terrain + wind lock)
            ApplyTerrainClearanceHard93();
            // Unlike ApplyHardProjections93, this skips the wind-field refresh and the takeoff
            // wind-axis operator. The path buffer is changed in place before it is evaluated.
            ApplyWindLockHard93();

            // 2. Compute segments both forward and home->E0 slope
            int segCount = _pathLength - 1;
            double* segLen = stackalloc double[segCount];
            double* segSlope = stackalloc double[segCount];
            double* s0Len = stackalloc double[_pathLength];
            double* s0RelH = stackalloc double[_pathLength];

            _pathSpace.ComputeSegmentsAndHomeSlope(
                _path,
                _pathLength,
                _homeAlt,
                segLen,
                segSlope,
                s0Len,
                s0RelH);

            // 3. Slope energy S* static
            double maxSlope = (*_energyParamsPtr).MaxSlope;

            // Forward slope squared sum
            double sumF = 0.0;
            // Only slope above the limit counts, squared. Example: a segment slope of −0.13 with a
            // limit of 0.1 adds 0.03² = 0.0009.
            for (int i = 0; i < segCount; ++i)
            {
                double over = Math.Abs(segSlope[i]) - maxSlope;
                if (over < 0.0) over = 0.0;
                sumF += over * over;
            }

            // Home->E0 only counted from index 1
            double sumH = 0.0;
            // Index 0 is home itself. Near-zero cumulative 3D lengths are skipped to avoid dividing
            // by zero. Example: a rise of 15 over 100 gives 0.15, and with maxSlope 0.1 it adds
            // 0.05² = 0.0025.
            for (int i = 1; i < _pathLength; ++i)
            {
                double len = s0Len[i];
                if (len <= 1e-6)
                {
                    continue;
                }

                double tanRh = s0RelH[i] / len;
                double over = Math.Abs(tanRh) - maxSlope;
                if (over < 0.0) over = 0.0;
                sumH += over * over;
            }

            // 4. Angle energy
            double angleE = _energy.ComputeAngleEnergy(
                _path,
                _pathLength,
                (*_energyParamsPtr).PhiMin,
                (*_energyParamsPtr).PhiMax);

            // 5. Evaluate all constraint energies using the operator module
            ConstraintOperators9.ConstraintEnergies energies =
                _constraintOps.ComputeAllEnergies(
                    _path,
                    _pathLength,
                    _homeAlt,
                    maxSlope,
                    sumF,
                    sumH,
                    angleE,
                    _obstacles,
                    _obstacleCount,
                    selfMinDist,
                    selfMinIndexGap,
                    wind,
                    cosDelta,
                    maxSegmentToCheck);

            // 6. Classify into hard / medium / light layers
            return _constraintProj.Classify(energies, thresholds);
        }


        /// <summary>
        /// Perform one quantum imaginary-time step using current parameters.
        /// Typically used in a loop: predict -> measure & correct -> deltaBeta update.
        /// </summary>
        public void QuantumImaginaryTimeStep(double deltaBeta)
        {
            // Advances QuantumSystem9 by deltaBeta over the current path, passing null for its
            // four optional inputs. No hard projections are applied first.
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized.");
            }

            if (_pathLength <= 1)
            {
                throw new InvalidOperationException("PathLength must be > 1.");
            }

            _quantum.ImaginaryTimeStep(deltaBeta, _path, _pathLength, null, null, null, null);
        }

        /// <summary>
        /// 航线几何约束能量：转弯角 + 共线反向 + 点在段上 + 折线复杂度。
        /// 复用 AircraftModel9.ComputeConstraintEnergies。
        /// 注意：此函数仅用于观测/纠偏触发，不直接作为唯一的安全约束。
        /// </summary>
        private double ComputeApproachConstraintEnergy()
        {
            // Returns 0 before initialization and for paths of two points or fewer, so the penalty
            // gets no approach term in those cases.
            if (!_modelInitialized) return 0.0;
            if (_pathLength <= 2) return 0.0;

            // A fresh AircraftModel9 is built on each call over the shared PathSpace9.
            var model = new AircraftModel9(_pathSpace);

            // Every field is assigned before &p is taken below, which C# requires for a local
            // struct whose address is passed.
            AircraftModel9.Parameters p;
            p.MaxSlopeTakeoff = (*_energyParamsPtr).MaxSlope;
            p.MaxSlopeCruise = (*_energyParamsPtr).MaxSlope;
            // Converts radians to degrees; for example, a PhiMin of π/2 becomes 90°.
            p.MinTurnAngleDeg = (*_energyParamsPtr).PhiMin * (180.0 / Math.PI);
            p.MaxTurnAngleDeg = (*_energyParamsPtr).PhiMax * (180.0 / Math.PI);
            p.StrongTurnThresholdDeg = 45.0;
            p.MinSegmentLenFactor = 3.0;
            p.CollinearOppositeEpsDeg = 5.0;
            p.PointOnSegmentEps = 2.0;

            // Minimum segment length: derive from Environment9 when available.
            // Env(idx=20)=WP_RADIUS.
            double wpRadius = 0.0;
            // This is the same env slot 20 read by the report, with the same negative-to-zero
            // rule.
            if (_envDim > 20 && _envData != null)
            {
                wpRadius = _envData[20];
                if (wpRadius < 0.0) wpRadius = 0.0;
            }

            var energies = model.ComputeConstraintEnergies(_path, _pathLength, _homeAlt, wpRadius, &p, 1, 2);

            // Only four of the returned energies are summed, each with weight 1.
            return energies.TurnAngle + energies.CollinearOpposite + energies.PointOnSegment + energies.ZigzagComplexity;
        }

        /// <summary>
        /// 高阶接口：对当前路径执行一次量子测量与纠偏（一轮迭代的后半段）。
        ///
        /// 该方法不做堆内存分配/释放，所有可变状态位于固定缓冲区与 QuantumSystem9 内部。
        /// </summary>
        public void QuantumMeasureAndCorrect()
        {
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized.");
            }

            if (_pathLength <= 1)
            {
                throw new InvalidOperationException("PathLength must be > 1.");
            }

            // Hard 投影在 QMC 纠偏前执行：风场刷新、起飞风轴、Terrain 硬下界、WindLock。
            ApplyHardProjections93();

            // Q9 is always included. Q93 is mixed in with weight _alpha93 only when
            // SafeEvaluateQ93 gives a finite value. Example: alpha 0.3, Q9 10 and Q93 20 give
            // 0.7×10 + 0.3×20 = 13.
            double qMix = EvaluateQ9();
            string explain93;
            double q93 = SafeEvaluateQ93(out explain93);
            double a = (!double.IsNaN(q93) && !double.IsInfinity(q93)) ? _alpha93 : 0.0;
            double q = (1.0 - a) * qMix + a * q93;

            // 纠偏目标指标：slopeE（斜率能量）、approachE（航线几何约束能量）
            double slopeE = _energy.ComputeSlopeEnergy(_path, _pathLength, _homeAlt, (*_energyParamsPtr).MaxSlope);
            double approachE = ComputeApproachConstraintEnergy();

            // For N of 6 or more, entry is N-2 and next is N-1. Shorter paths use N-1 for both, so
            // only the last point is locked in addition to 0..2.
            int entryIndex = (_pathLength >= 6)
                ? (_pathLength - 2)
                : (_pathLength - 1);

            int nextIndex = (_pathLength >= 6)
                ? (_pathLength - 1)
                : (_pathLength - 1);

            // Fixed indices here are 0, 1, 2, entry and next. The report uses IsFixedPathIndex93
            // instead.
            bool IsFixedIdx(int idx)
            {
                if (idx == 0 || idx == 1 || idx == 2) return true;
                if (idx == entryIndex || idx == nextIndex) return true;
                return false;
            }

            // Prefers the index itself, then the one after, then the one before, and returns the
            // fixed index if all three are fixed. Example with N=8 (entry 6, next 7): 6 is fixed,
            // 7 is fixed, so the result is 5.
            int ChooseFocusIndex(int nz)
            {
                if (nz < 0) return -1;
                if (nz >= _pathLength) return -1;
                if (!IsFixedIdx(nz)) return nz;
                if (nz + 1 < _pathLength && !IsFixedIdx(nz + 1)) return nz + 1;
                if (nz - 1 >= 0 && !IsFixedIdx(nz - 1)) return nz - 1;
                return nz;
            }

            // Out-of-range neighbours and near-zero legs return 180, which counts as straight and
            // adds no angle penalty.
            double AngleDegENU(int prev, int cur, int next)
            {
                if (prev < 0 || next >= _pathLength) return 180.0;
                double ux = _path[prev].East - _path[cur].East;
                double uy = _path[prev].North - _path[cur].North;
                double vx = _path[next].East - _path[cur].East;
                double vy = _path[next].North - _path[cur].North;

                double du = Math.Sqrt(ux * ux + uy * uy);
                double dv = Math.Sqrt(vx * vx + vy * vy);
                if (du < Mode2SlopeStrictMarginFraction93 || dv < Mode2SlopeStrictMarginFraction93) return 180.0;

                double c = (ux * vx + uy * vy) / (du * dv);
                if (c < -1.0) c = -1.0;
                if (c > 1.0) c = 1.0;
                return Math.Acos(c) * (180.0 / Math.PI);
            }

            double SegLenENU(int from, int to)
            {
                double dx = _path[to].East - _path[from].East;
                double dy = _path[to].North - _path[from].North;
                return Math.Sqrt(dx * dx + dy * dy);
            }

            double localPeak = 0.0;
            double localMean = 0.0;
            int localWorstIdx = -1;
            {
                // Runs only when N > 3. The mean and the peak are taken over free indices only.
                // The first free index becomes the worst until a strictly larger value appears.
                if (_pathLength > 3)
                {
                    int n = _pathLength;
                    // Sized to the path on the stack and cleared before
                    // ComputeLocalObservableProfile fills it.
                    double* local = stackalloc double[n];
                    for (int i = 0; i < n; ++i) local[i] = 0.0;

                    _energy.ComputeLocalObservableProfile(_path, _pathLength, _homeAlt, _energyParamsPtr, local);

                    int freeCount = 0;
                    double worstVal = 0.0;
                    for (int i = 0; i < n; ++i)
                    {
                        if (IsFixedIdx(i)) continue;
                        double v = local[i];
                        localMean += v;
                        freeCount++;
                        if (localWorstIdx < 0 || v > worstVal)
                        {
                            localWorstIdx = i;
                            worstVal = v;
                        }
                    }

                    localPeak = worstVal;
                    localMean = freeCount > 0 ? (localMean / freeCount) : 0.0;
                }
            }

            // Angle corridor: hard lower bound 90.25°, soft margin 90.7°.
            double minInnerAngleDeg = 180.0;
            int worstAngleIdx = -1;
            double angPeak = 0.0;
            double angMean = 0.0;
            int focusIndex = -1;

            int angleMarginCount = 0;
            // Vertices run from 2 to min(entry, N-2), and at least four points are needed. For N=8
            // that is 2..6.
            if (_pathLength >= 4)
            {
                int toNextIdx = Math.Min(entryIndex, _pathLength - 2);
                for (int tIdx = 2; tIdx <= toNextIdx; ++tIdx)
                {
                    double aD = AngleDegENU(tIdx - 1, tIdx, tIdx + 1);
                    if (aD < minInnerAngleDeg)
                    {
                        minInnerAngleDeg = aD;
                        worstAngleIdx = tIdx;
                    }

                    // Two-level penalty: the hard part starts below 90.25° and the soft part below
                    // 90.7°. At 90.0° the hard part is 200 × 0.25² = 12.5, plus
                    // 15 × 0.7². Vertices above 90.7° add 0 but still count
                    // toward the mean.
                    double hardViol = Math.Max(0.0, 90.25 - aD);
                    double softViol = Math.Max(0.0, 90.7 - aD);
                    double eVal = 200.0 * hardViol * hardViol + 15.0 * softViol * softViol;
                    // A vertex counts only if ChooseFocusIndex finds a free point next to it; the
                    // focus is the point to move, which may be a neighbour of the vertex. Example:
                    // 89° gives 200×1.25² + 15×1.7² = 355.85.
                    int choose = ChooseFocusIndex(tIdx);
                    if (choose >= 0 && !IsFixedIdx(choose))
                    {
                        angMean += eVal;
                        angleMarginCount++;
                        // Strictly greater, so when all penalties are 0 focusIndex stays -1 and
                        // the fallback below applies.
                        if (eVal > angPeak)
                        {
                            angPeak = eVal;
                            focusIndex = choose;
                        }
                    }
                }
            }

            // With no positive penalty, the focus falls back to a free point at or next to the
            // sharpest vertex.
            if (focusIndex < 0 && worstAngleIdx >= 0)
            {
                int choose = ChooseFocusIndex(worstAngleIdx);
                if (choose >= 0 && !IsFixedIdx(choose)) focusIndex = choose;
            }

            angMean = angleMarginCount > 0 ? (angMean / angleMarginCount) : 0.0;

            // 段长下界（基于 WP_RADIUS）
            double Mode2RequiredSlopeRadiusM = 0.0;
            double emergencyLocalRadiusM = 0.0;
            // The variable Mode2RequiredSlopeRadiusM holds env slot 20, the same slot the report
            // reads as WP_RADIUS.
            if (_envDim > 20 && _envData != null)
            {
                Mode2RequiredSlopeRadiusM = _envData[20];
                if (Mode2RequiredSlopeRadiusM < 0.0) Mode2RequiredSlopeRadiusM = 0.0;
            }
            // The base requirement is 5× the slot value, or 182 m when the value is at or below
            // Mode2SlopeStrictMarginFraction93. For example, a value of 30 gives 150.
            emergencyLocalRadiusM = Mode2RequiredSlopeRadiusM > Mode2SlopeStrictMarginFraction93
                ? (5.0 * Mode2RequiredSlopeRadiusM)
                : 182.0;
            if (emergencyLocalRadiusM < 1.0) emergencyLocalRadiusM = 1.0;

            double segLenPeak = 0.0;
            double segLenMean = 0.0;
            int segLenCount = 0;
            int segLenFocusIndex = -1;

            // Segments i→i+1 run from i = 2 to nextIndex-1; for N=8 that is 2→3 through 6→7.
            for (int i = 2; i < nextIndex; ++i)
            {
                int t = i + 1;
                if (t >= _pathLength) break;

                double req = emergencyLocalRadiusM;

                // Sharper angles at either end raise the requirement. Example with a value of 30:
                // a worst angle of 95° raises it to 7×30 = 210, and 91° raises it to 240.
                if (Mode2RequiredSlopeRadiusM > Mode2SlopeStrictMarginFraction93)
                {
                    double angPrev = 180.0, angNext = 180.0;
                    if (i - 1 >= 0 && i + 1 < _pathLength) angPrev = AngleDegENU(i - 1, i, i + 1);
                    if (t - 1 >= 0 && t + 1 < _pathLength) angNext = AngleDegENU(t - 1, t, t + 1);
                    double worstA = Math.Min(angPrev, angNext);

                    if (worstA < 92.75)
                    {
                        req = Math.Max(req, 8.0 * Mode2RequiredSlopeRadiusM);
                    }
                    else if (worstA < 98.25)
                    {
                        req = Math.Max(req, 7.0 * Mode2RequiredSlopeRadiusM);
                    }
                }

                // Only shortfall counts, squared. Example: a requirement of 210 and a length of
                // 180 give 30² = 900.
                double dLen = SegLenENU(i, t);
                double deficit = req - dLen;
                if (deficit < 0.0) deficit = 0.0;
                double l2 = deficit * deficit;

                // The later endpoint is preferred. Segments with both ends fixed, such as
                // Entry→Next for N ≥ 6, are left out of the peak and the mean.
                int choose;
                if (!IsFixedIdx(t)) choose = t;
                else if (!IsFixedIdx(i)) choose = i;
                else choose = -1;

                if (choose >= 0 && l2 > 0.0)
                {
                    segLenMean += l2;
                    segLenCount++;
                    if (l2 > segLenPeak)
                    {
                        segLenPeak = l2;
                        segLenFocusIndex = choose;
                    }
                }
            }

            segLenMean = segLenCount > 0 ? (segLenMean / segLenCount) : 0.0;

            // 线性组合选主点
            double wL = 0.35;
            double wA = 0.65;
            double wS = 0.0025;

            double scoreOld = wL * localPeak;
            double scoreA = wA * angPeak;
            double scoreS = wS * segLenPeak;

            // Ties keep the earlier candidate, so the local profile wins equal scores.
            int chosenFocus = localWorstIdx;
            double chosenScore = scoreOld;
            if (scoreA > chosenScore)
            {
                chosenScore = scoreA;
                chosenFocus = focusIndex;
            }
            if (scoreS > chosenScore)
            {
                chosenScore = scoreS;
                chosenFocus = segLenFocusIndex;
            }

            double scoreSum = wL * localMean + wA * angMean + wS * segLenMean;
            // Ratio of the winning peak score to the sum of weighted means; a value of 3 or more
            // later selects the larger clock shift.
            double compress = (scoreSum > 1e-12) ? (chosenScore / scoreSum) : 0.0;

            // Passes when the smallest inner angle is at least about 90.25° and no counted segment
            // falls short beyond Mode2SlopeStrictMarginFraction93. Segments with both ends fixed
            // are not counted.
            _lastHardOk = (minInnerAngleDeg >= 90.249999) && (segLenPeak <= Mode2SlopeStrictMarginFraction93);

            // The fallback chain tries each candidate in turn, then uses 3. The result is clamped
            // to at least 2, and any value at or beyond N becomes N-2.
            int finalIdx = chosenFocus;
            if (finalIdx < 0) finalIdx = focusIndex;
            if (finalIdx < 0) finalIdx = segLenFocusIndex;
            if (finalIdx < 0) finalIdx = localWorstIdx;
            if (finalIdx < 0) finalIdx = 3;
            if (finalIdx < 2) finalIdx = 2;
            if (finalIdx >= _pathLength) finalIdx = _pathLength - 2;
            if (IsFixedIdx(finalIdx)) finalIdx = ChooseFocusIndex(finalIdx);
            if (finalIdx < 2) finalIdx = 2;
            if (finalIdx >= _pathLength) finalIdx = _pathLength - 2;

            // If the result is still fixed, the point just before entry is used when it is at
            // least 3 and free; otherwise 3.
            if (IsFixedIdx(finalIdx))
            {
                int cand = entryIndex - 1;
                if (cand >= 3 && cand < _pathLength && !IsFixedIdx(cand))
                    finalIdx = cand;
                else
                    finalIdx = 3;
            }

            // Kept for the explanation string and reused below to pick the local operators.
            _lastFocusIndex = finalIdx;
            chosenFocus = finalIdx;

            // Example: a minimum angle of 89.7° gives a violation of 1.0 and adds 25 to the
            // penalty.
            double viol = 90.7 - minInnerAngleDeg;
            if (viol < 0.0) viol = 0.0;
            // The segment peak appears twice, for a combined weight of 0.0033. The Q mix is scaled
            // down to 0.0008 while the slope and approach energies enter with weight 1.
            double penalty = 0.0008 * q + 1.0 * slopeE + 1.0 * approachE
                + wL * localPeak + wA * angPeak + wS * segLenPeak
                + 25.0 * viol * viol + 0.0008 * segLenPeak;

            // The explanation string records the inputs that formed this penalty and focus,
            // followed by the explanation text from SafeEvaluateQ93.
            _lastExplain93 = $"alpha={a:F3}, QMix={q:F3}, Q93={q93:F3}, Q9={qMix:F3}, "
                + $"slopeE={slopeE:F6}, approachE={approachE:F6}, "
                + $"localPeak={localPeak:F6}, angPeak={angPeak:F6}, segPeak={segLenPeak:F6}, "
                + $"minAngleDeg={minInnerAngleDeg:F3}, hardOk={_lastHardOk}, focus={_lastFocusIndex}, {explain93}";

            // The scalar penalty and the correction delegate go to QuantumSystem9, which applies
            // the correction to the path buffer.
            _quantum.MeasureAndCorrect(_path, _pathLength, penalty, _pathCorrection.ApplyCorrection);

            // 局部算子：时间宇称 / 时钟平移 / 结构宇称
            if (_qParams.LocalPotentialCoeff > 1e-12 && finalIdx >= 0)
            {
                double thr = _qParams.SlopeEnergyThreshold;
                double temp = _qParams.MeasurementTemperature;
                double sharp = _qParams.MeasurementSharpness;

                double pClear;
                // A logistic curve maps the penalty to a probability; z is capped at ±60 so
                // Math.Exp cannot overflow. Example: penalty 12, threshold 10, temperature 2 and
                // sharpness 1 give z = 1 and about 0.731.
                if (temp > Mode2SlopeStrictMarginFraction93 && sharp > Mode2SlopeStrictMarginFraction93)
                {
                    double z = (penalty - thr) / temp;
                    if (z > 60.0) pClear = 1.0;
                    else if (z < -60.0) pClear = 0.0;
                    else pClear = 1.0 / (1.0 + Math.Exp(-sharp * z));
                }
                else
                {
                    // Without a usable temperature or sharpness this becomes a hard step at the
                    // threshold.
                    pClear = penalty > thr ? 1.0 : 0.0;
                }

                if (pClear >= 0.35)
                {
                    int n = _pathLength;
                    // Integer division applies: for N=10 the limit is 6, so a focus of 7 or more
                    // triggers time parity.
                    if (finalIdx > (n * 2) / 3)
                    {
                        _quantum.ApplyTimeParity();
                    }

                    // The shift is 1 by default and 2 when the peak dominates (compress ≥ 3) or
                    // the probability is at least 0.85; the clamps keep it within 0..2.
                    int alpha = 1;
                    if (compress >= 3.0) alpha = 2;
                    if (pClear >= 0.85) alpha = 2;
                    if (alpha > 2) alpha = 2;
                    if (alpha < 0) alpha = 0;
                    if (alpha > 0)
                    {
                        _quantum.ApplyClockShift(alpha);
                    }

                    // Needs more than one structure, a probability of at least 0.75 and an odd
                    // focus index; for example, 0.731 does not qualify.
                    if (_structureCount > 1 && pClear >= 0.75 && (finalIdx & 1) == 1)
                    {
                        _quantum.ApplyStructParity();
                    }
                }
            }
        }

        /// <summary>
        /// Get a snapshot of the current joint quantum state (for visualization / analysis).
        /// Index order is k = i + St*p as defined by QuantumSystem9.GetStateSnapshot.
        /// </summary>
        public Complex[] GetQuantumStateSnapshot()
        {
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized.");
            }

            // Directly return internal snapshot; callers should treat it as read-only.
            return _quantum.GetStateSnapshot();
        }

        /// <summary>
        /// Get |psi_tilde> after clock-shift only (no measurement / correction).
        /// </summary>
        public Complex[] GetStateAfterClockShift()
        {
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized.");
            }

            // Uses internal snapshot and applies ClockSpace9.ApplyShift in-place.
            Complex[] state = _quantum.GetStateSnapshot();
            _clockSpace.ApplyShift(state);
            return state;
        }

        /// <summary>
        /// Get |psi_tilde> after time-direction parity only.
        /// </summary>
        public Complex[] GetStateAfterTimeParity()
        {
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized.");
            }

            // Same pattern as the clock-shift view, using ClockSpace9.ApplyTimeParity on the
            // snapshot array.
            Complex[] state = _quantum.GetStateSnapshot();
            _clockSpace.ApplyTimeParity(state);
            return state;
        }

        public World9 GetWorld()
        {
            ThrowIfDisposed();
            if (!_modelInitialized)
            {
                throw new InvalidOperationException("Model not initialized.");
            }
            // Returns the World9 built from homeGeo in the latest InitializeModel call.
            return _world;
        }


        /// <summary>
        /// Geodesic turn angle at cur in 0..180; 180 is straight on.
        /// </summary>
        private double VertexAngleGeoDeg93(int prev, int cur, int next)
        {
            // An empty LockContext is passed by reference to TurnAngleDeg, so no lock information
            // affects the angle.
            LockContext none = default(LockContext);
            return TurnAngleDeg(prev, cur, next, ref none);
        }

        /// <summary>
        /// Home, takeoff, P2, entry and next are fixed.
        /// </summary>
        private bool IsFixedPathIndex93(int idx, int entryIndex, int nextIndex)
        {
            // The answer comes from IsLockedIndex, given a context that marks Entry/Next as
            // present at the supplied indices and points back to this engine.
            LockContext c = new LockContext { hasEntryNext = true, entryIndex = entryIndex, nextIndex = nextIndex, Engine = this };
            return IsLockedIndex(idx, ref c);
        }
    }
}
