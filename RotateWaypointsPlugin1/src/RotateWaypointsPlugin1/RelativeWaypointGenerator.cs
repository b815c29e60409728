using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Every member is static, so the chain state and the map-bounds failure fields are shared by
    /// all callers in the process. The two chain states are read and written under
    /// LocalGridChainLockV23 and HighPrecisionChainLockV40; the map-bounds fields are set and read
    /// without a lock.
    /// </summary>
    public static class RelativeWaypointGenerator
    {
        // 生成坐标至少保留的小数位数。
        private const int CommercialCoordinateDecimals = 12;
        // 坐标小数位数上限。
        private const int MaxCoordinateDecimals = 15;
        // DO_SET_ROI 系列命令 ID；这些是覆盖命令，不是 NAV 航点参考点。
        private const ushort MavCmdDoSetRoiLocation = 195;
        private const ushort MavCmdDoSetRoiWpNextOffset = 196;
        private const ushort MavCmdDoSetRoiNone = 197;
        private const ushort MavCmdDoSetRoiSysId = 198;
        /// <summary>
        /// IsMavRoiCommand compares a command ID against exactly these five values, and
        /// IsMpRoutePositionRow rejects any row whose command maps to one of them as a base or
        /// previous point.
        /// </summary>
        private const ushort MavCmdDoSetRoiLegacy = 201;
        // 插件球面模型半径 6371000 m。
        private const double MpDistanceRadiusMetersV23 = 6371000.0;
        /// <summary>
        /// Degree/radian factors shared by every spherical routine in this class.
        /// </summary>
        private const double DegToRadV23 = System.Math.PI / 180.0;
        private const double RadToDegV23 = 180.0 / System.Math.PI;
        /// <summary>
        /// A vector-closure chain may continue only when the chosen base lies within 5 mm
        /// (haversine) of the last generated coordinate; a base any farther away opens a new
        /// session.
        /// </summary>
        private const double LocalGridChainContinueToleranceMetersV23 = 0.005;
        /// <summary>
        /// Guards every _localGrid* field, including the session id, the revision counter and the
        /// captured grid and row references.
        /// </summary>
        private static readonly object LocalGridChainLockV23 = new object();
        /// <summary>
        /// False until the first vector-closure step is recorded, and again after
        /// ResetLocalGridChainV37; while it is false, BeginOrContinueVectorClosureChainV38 always
        /// opens a new session.
        /// </summary>
        private static bool _localGridChainValidV23;
        /// <summary>
        /// Origin of the current vector-closure chain. Every generated point is projected from this
        /// single origin, so a run of legs whose offsets sum to zero maps back onto it.
        /// </summary>
        private static double _localGridOriginLatV23;
        private static double _localGridOriginLngV23;
        /// <summary>
        /// Accumulated north/east offsets in metres from the origin, measured in the origin's
        /// tangent plane, as of the last verified vector-closure row.
        /// </summary>
        private static double _localGridNorthV23;
        private static double _localGridEastV23;
        /// <summary>
        /// Coordinate of the last generated vector-closure row; the continuation test measures the
        /// base point's haversine distance to this coordinate.
        /// </summary>
        private static double _localGridLastLatV23;
        private static double _localGridLastLngV23;
        // V38 增加一个本插件内部的闭合链 session ID。MP 地图/表格中的“上一点”可能仍然停留
        // 在链起点或 Home；此时真正允许继续同一局部向量闭合链的是 V23 保存的上一生成行。
        private static string _localGridClosureSessionIdV38;
        /// <summary>
        /// Incremented each time a new vector-closure session opens. ResetLocalGridChainV37 clears
        /// the id but leaves this counter alone, so revision numbers keep rising across resets.
        /// </summary>
        private static int _localGridClosureSessionRevisionV38;
        // V39 保存上一生成行的 DataGridView 与行对象引用，并且只在同一 grid、同一行、
        // 同一坐标未改变时才允许继续闭合链。
        private static DataGridView _localGridOwnerGridV39;
        /// <summary>
        /// Compared by reference, so a row that is deleted and re-added with identical values no
        /// longer counts as the previous generated row.
        /// </summary>
        private static DataGridViewRow _localGridLastRowV39;

        // ===== 高精度闭环链 V40 =====
        // 高精度模式坐标以 13 位小数文本写入航点表。
        private const int HighPrecisionCoordinateDecimalsV40 = 13;
        /// <summary>
        /// Guards the _highPrecision* fields and the two V41 lists below.
        /// </summary>
        private static readonly object HighPrecisionChainLockV40 = new object();
        /// <summary>
        /// Set by BeginOrContinueHighPrecisionChainV40 and UpdateHighPrecisionChainStateV40.
        /// Continuation requires this flag plus the same grid, the same row object and exactly
        /// equal coordinates.
        /// </summary>
        private static bool _highPrecisionChainValidV40;
        private static double _highPrecisionOriginLatV40;
        private static double _highPrecisionOriginLngV40;
        /// <summary>
        /// North/east offsets are kept as decimal so sums of legs are formed in base-10 arithmetic
        /// from round-trip strings rather than in binary doubles.
        /// </summary>
        private static decimal _highPrecisionNorthV40;
        private static decimal _highPrecisionEastV40;
        /// <summary>
        /// Last written high-precision coordinate; the continuation test compares it with the base
        /// using ==, with no distance tolerance.
        /// </summary>
        private static double _highPrecisionLastLatV40;
        private static double _highPrecisionLastLngV40;
        /// <summary>
        /// Grid and row references captured from the last high-precision write and compared by
        /// reference when deciding whether to continue the chain.
        /// </summary>
        private static DataGridView _highPrecisionOwnerGridV40;
        private static DataGridViewRow _highPrecisionLastRowV40;
        /// <summary>
        /// GUID string in format "N" (32 hex digits); null or empty means no session has opened
        /// yet, and GetHighPrecisionSessionIdV40 then reports an empty string.
        /// </summary>
        private static string _highPrecisionSessionIdV40;
        /// <summary>
        /// Incremented only when BeginOrContinueHighPrecisionChainV40 opens a new session.
        /// </summary>
        private static int _highPrecisionSessionRevisionV40;

        // ===== V41 高精度闭合链求解参数 =====
        private const double HighPrecisionClosureResidualToleranceMetersV41 = 1e-6;
        /// <summary>
        /// Per-leg check in TryPrepareHighPrecisionClosedChainV41: after rounding to 13 decimals,
        /// each leg's haversine length may differ from the requested length by at most 1e-5 m.
        /// </summary>
        private const double HighPrecisionDistanceContractToleranceMetersV41 = 1e-5;
        // V42：13 位文本逆算方向误差的容差。
        private const double HighPrecisionAzimuthContractToleranceDegV42 = 1e-6;
        /// <summary>
        /// Upper bound on solver iterations; the loop can also stop earlier on convergence or when
        /// no backtracked step lowers the residual.
        /// </summary>
        private const int HighPrecisionClosureMaxIterationsV41 = 32;
        /// <summary>
        /// A closed chain may have at most 256 legs, counting the current input leg;
        /// TryPrepareHighPrecisionClosedChainV41 refuses anything longer.
        /// </summary>
        private const int HighPrecisionClosureMaxSegmentsV41 = 256;
        /// <summary>
        /// Central-difference step, in degrees of bearing correction, used to build the two-row
        /// Jacobian of the north/east closure residual.
        /// </summary>
        private const double HighPrecisionJacobianStepDegV41 = 1e-5;
        /// <summary>
        /// No single iteration may change any leg's bearing by more than 5°; a larger proposed step
        /// is scaled down uniformly across all legs.
        /// </summary>
        private const double HighPrecisionMaxBearingCorrectionPerIterationDegV41 = 5.0;
        /// <summary>
        /// During backtracking, a trial whose accumulated correction on any leg exceeds 45° is
        /// rejected without evaluating it.
        /// </summary>
        private const double HighPrecisionMaxTotalBearingCorrectionDegV41 = 45.0;
        /// <summary>
        /// Recorded legs of the open high-precision chain, in generation order; each entry holds
        /// the row it wrote and the exact 13-decimal text used to detect later edits.
        /// </summary>
        private static readonly List<HighPrecisionSegmentRecordV41> _highPrecisionSegmentsV41 = new List<HighPrecisionSegmentRecordV41>();
        /// <summary>
        /// Rewrites staged by TryPrepareHighPrecisionClosedChainV41 and then applied or discarded
        /// by TryCommitHighPrecisionClosureReflowV41.
        /// </summary>
        private static readonly List<HighPrecisionPendingRewriteV41> _highPrecisionPendingRewritesV41 = new List<HighPrecisionPendingRewriteV41>();
        /// <summary>
        /// True only between a successful closure preparation and its commit or clearing;
        /// ResolveHighPrecisionStepV40 clears it on every ordinary step.
        /// </summary>
        private static bool _highPrecisionPendingClosureV41;

        /// <summary>
        /// One leg of the open high-precision chain: the requested heading and distance, plus the
        /// exact cell text that was written to its row.
        /// </summary>
        private sealed class HighPrecisionSegmentRecordV41
        {
            internal DataGridViewRow Row;
            internal double HeadingDeg;
            internal double DistanceM;
            internal string LatText;
            internal string LngText;
            public HighPrecisionSegmentRecordV41() { }
        }

        /// <summary>
        /// New 13-decimal text for an existing row, staged until every candidate point in the
        /// closed chain passes validation.
        /// </summary>
        private sealed class HighPrecisionPendingRewriteV41
        {
            internal DataGridViewRow Row;
            internal string LatText;
            internal string LngText;
            public HighPrecisionPendingRewriteV41() { }
        }

        /// <summary>
        /// Raw cell values captured before a reflow write; they are restored unchanged if any later
        /// write or read-back in the same reflow fails.
        /// </summary>
        private sealed class HighPrecisionRewriteSnapshotV41
        {
            internal DataGridViewRow Row;
            internal object LatValue;
            internal object LngValue;
            public HighPrecisionRewriteSnapshotV41() { }
        }

        // ===== 航点生成语义 =====
        // MpTableExact：结果点在 MP 航点表中显示的方位角/距离与输入一致；
        // VectorClosure：在局部北/东向量上累加的闭合链；
        // HighPrecision：13 位坐标文本的高精度闭合链。
        public enum WaypointGenerateSemanticMode
        {
            /// <summary>
            /// The values are numbered explicitly. The auto-base overload takes no mode and always
            /// solves with the MP-table step.
            /// </summary>
            MpTableExact = 0,
            VectorClosure = 1,
            HighPrecision = 2
        }

        #region 输入方位角 + 距离 生成航点（主流程，含自动读取 FlightPlanner）

        /// <summary>
        /// 自动基准点版本的“输入方位角+距离生成航点”。
        /// - 不显示新窗口；直接读取 Mission Planner FlightPlanner 航点表的选中行/最后一行/Home 作为基准点。
        /// - 按 MP 航点表方位/距离语义逐点插入，写入后读回校验坐标。
        /// </summary>
        public static bool InsertRelativeWaypoints(
            IList<double> bearingsDeg,
            IList<double> distancesMeter,
            int decimals,
            IWin32Window owner = null)
        {
            // With no owner given, dialogs are parented to the Mission Planner main window.
            if (owner == null)
                owner = MissionPlanner.MainV2.instance;

            // The two lists are read in parallel, one step per index, so they must be the same
            // non-empty length; a mismatch stops before the grid is touched.
            if (bearingsDeg == null || distancesMeter == null || bearingsDeg.Count == 0 || distancesMeter.Count == 0 || bearingsDeg.Count != distancesMeter.Count)
            {
                MessageBox.Show(owner, "方位角数组和距离数组不能为空，且长度必须一致。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            DataGridView grid; int colLat; int colLng; int colAlt;
            // Latitude and longitude columns are required; the altitude column may be missing
            // (index -1), in which case altitude writes are skipped.
            if (!TryGetFlightPlannerGrid(out grid, out colLat, out colLng, out colAlt))
            {
                MessageBox.Show(owner, "无法定位到 FlightPlanner 航点列表，生成航点失败。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            double baseLat; double baseLng; double baseAlt; int baseRowIndex;
            // Base order: the row of the current cell, then the last non-placeholder row, then
            // Home. A row holding exactly 0/0 resolves to an earlier route row or Home.
            if (!TryGetBasePoint(grid, colLat, colLng, colAlt, out baseLat, out baseLng, out baseAlt, out baseRowIndex))
            {
                MessageBox.Show(owner, "在航点列表中找不到有效的基准点，也无法读取 Home 坐标。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // May be null; then every step goes straight to the plain grid insert below.
            var fp = MissionPlanner.GCSViews.FlightPlanner.instance;
            var inv = CultureInfo.InvariantCulture;
            // Clamped to 12..15 decimals, e.g. a request of 6 becomes 12 and 20 becomes 15.
            int safeDecimals = EffectiveCoordinateDecimals(decimals);
            // 每次生成都必须跟随 Mission Planner 底部“默认高度”的当前值；任何插件状态都不会解析、
            // 改写或替代这个默认高度。取不到真实 MP 值时只显示异常，绝不写入替代高度。
            double defaultAltMeters;
            // On failure TryGetMissionDefaultAltitude has already shown its own dialog, so this
            // returns without a second message.
            if (!TryGetMissionDefaultAltitude(grid, owner, out defaultAltMeters))
                return false;

            // Every generated point in this overload gets the default altitude; the base row's own
            // altitude is only logged.
            double curLat = baseLat;
            double curLng = baseLng;
            double curAlt = defaultAltMeters;

            double gridNorth = 0.0;
            double gridEast = 0.0;

            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeAuto.BaseResolved", new object[]
            {
                "baseRowIndex", baseRowIndex, "baseLat", baseLat, "baseLng", baseLng, "baseAlt", baseAlt,
                "count", bearingsDeg.Count, "decimals", safeDecimals, "missionDefaultAlt", defaultAltMeters
            });

            // New rows go directly below the base row, or at the top when the base is Home (row
            // index -1).
            int insertAt = (baseRowIndex >= 0) ? (baseRowIndex + 1) : 0;
            // Steps chain: each one starts from the previous step's solved point, not from the
            // base.
            for (int i = 0; i < bearingsDeg.Count; i++)
            {
                double desiredHeading = bearingsDeg[i];
                double desiredDist = distancesMeter[i];

                // Any finite heading is folded into [0, 360), e.g. -30 becomes 330; NaN or
                // infinity becomes 0.
                double desiredHeadingNormalized = Normalize360(desiredHeading);
                // A non-finite distance becomes 0, which MpTableDirectStepV33 turns into a point
                // equal to the current position.
                if (!IsFinite(desiredDist))
                    desiredDist = 0.0;

                double newLat;
                double newLng;
                // Solves the endpoint whose MP-table AZ and haversine distance, measured from the
                // current point, equal the request. On failure both outputs are NaN and the reason
                // is left in _lastMapBoundsReasonV27.
                MpTableDirectStepV33(curLat, curLng, desiredHeadingNormalized, desiredDist, out newLat, out newLng);
                double newAlt = curAlt;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeAuto.PointSolved", new object[]
                {
                    "step", i, "semanticMode", "MpTableExact", "headingDeg", desiredHeadingNormalized,
                    "distanceM", desiredDist, "fromLat", curLat, "fromLng", curLng,
                    "gridNorthM", gridNorth, "gridEastM", gridEast,
                    "newLat", newLat, "newLng", newLng, "newAlt", newAlt
                });

                // NaN from a failed solve also fails IsValidLatLng, so every solver failure ends
                // here; the dialog text comes from the reason the solver stored.
                if (!IsValidLatLng(newLat, newLng))
                {
                    ShowWaypointGenerateMapBoundsBlockedV27(owner, "方位角+距离生成", i, baseLat, baseLng, desiredHeadingNormalized, desiredDist);
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeAuto.BlockedByMpMapBoundsV27", new object[]
                    {
                        "step", i, "baseLat", curLat, "baseLng", curLng, "headingDeg", desiredHeadingNormalized,
                        "distanceM", desiredDist, "reason", _lastMapBoundsReasonV27,
                        "firstBlockedDistanceM", _lastMapBoundsFirstBlockedDistanceM_V27,
                        "requestedDistanceM", _lastMapBoundsRequestedDistanceM_V27
                    });
                    // Rows inserted by earlier steps of this call stay in the grid; only the
                    // failing step writes nothing.
                    return false;
                }

                // A result of exactly 0/0 is logged and stops the run without a dialog in this
                // overload.
                if (IsMpZeroCoordinateSentinel(newLat, newLng))
                {
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeAuto.BlockedZeroCoordinateSentinel", new object[]
                    {
                        "step", i, "baseLat", curLat, "baseLng", curLng, "headingDeg", desiredHeadingNormalized,
                        "distanceM", desiredDist, "newLat", newLat, "newLng", newLng,
                        "reason", "Mission Planner uses exact 0/0 as a no-coordinate sentinel"
                    });
                    return false;
                }

                // Two insertion routes: the FlightPlanner-aware insert first, then a plain
                // DataGridView insert if that route is unavailable, fails or throws.
                bool insertedViaFlightPlannerPath = false;
                int insertedRowIndex = -1;

                if (fp != null)
                {
                    try
                    {
                        // Commits any cell the user left in edit mode so that inserting a row does
                        // not discard or misplace the pending value.
                        try { grid.EndEdit(); } catch { }

                        int insertedIdxFromFP;
                        // InsertGeneratedWaypointDirect returns false only for a null or disposed
                        // grid or when an exception is caught inside it; insertAt then advances
                        // past the new row so later steps append in order.
                        if (InsertGeneratedWaypointDirect(grid, fp, insertAt, colLat, colLng, colAlt, newLat, newLng, newAlt, safeDecimals, inv, out insertedIdxFromFP))
                        {
                            insertedRowIndex = insertedIdxFromFP;
                            insertAt = insertedIdxFromFP + 1;
                            insertedViaFlightPlannerPath = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is only written to the console; control falls through to
                        // the plain insert.
                        Console.WriteLine("RelativeWaypointGenerator: 通过 FlightPlanner 插入失败，回退到直接写表: " + ex.Message);
                    }
                }

                if (!insertedViaFlightPlannerPath)
                {
                    // The plain insert clamps the index into the real-row range and writes the
                    // same command, params and coordinates as the direct route.
                    var newRow = InsertWaypointFallback(grid, insertAt, colLat, colLng, colAlt, newLat, newLng, newAlt, safeDecimals, inv);
                    insertedRowIndex = newRow.Index;
                    insertAt = newRow.Index + 1;

                    try
                    {
                        // Commits the new values, then drops selection and the current cell so the
                        // user's next keystroke does not land in the generated row.
                        grid.EndEdit();
                        grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                        grid.ClearSelection();
                        grid.CurrentCell = null;
                        grid.Update();
                        grid.Invalidate();
                    }
                    catch { }
                }

                double actualInsertedLat;
                double actualInsertedLng;
                double insertedCoordinateErrorM;
                // Reads the row back and requires it to parse, be in range, not be 0/0, and lie
                // within 0.02 m of the solved point.
                if (!TryVerifyInsertedWaypointCoordinate(grid, insertedRowIndex, colLat, colLng, newLat, newLng,
                        out actualInsertedLat, out actualInsertedLng, out insertedCoordinateErrorM))
                {
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeAuto.InsertReadBackFailed", new object[]
                    {
                        "step", i, "insertedRowIndex", insertedRowIndex,
                        "expectedLat", newLat, "expectedLng", newLng,
                        "readBackLat", actualInsertedLat, "readBackLng", actualInsertedLng,
                        "readBackErrorM", insertedCoordinateErrorM, "insertedViaFlightPlannerPath", insertedViaFlightPlannerPath
                    });
                    // Only this step's row is removed; the run then stops.
                    TryRemoveGeneratedRow(grid, insertedRowIndex);
                    return false;
                }

                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeAuto.InsertReadBackVerified", new object[]
                {
                    "step", i, "insertedRowIndex", insertedRowIndex,
                    "expectedLat", newLat, "expectedLng", newLng,
                    "readBackLat", actualInsertedLat, "readBackLng", actualInsertedLng,
                    "readBackErrorM", insertedCoordinateErrorM, "insertedViaFlightPlannerPath", insertedViaFlightPlannerPath
                });

                // Advancing the cursor only after a verified write keeps the next step anchored to
                // a coordinate that is really in the grid.
                curLat = newLat;
                curLng = newLng;
            }


            // Commits grid edits and schedules Mission Planner's own KML rewrite and repaint once,
            // after all steps.
            ForceFlightPlannerRefreshAfterWaypointGenerate(grid, fp);
            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeAuto.Completed", new object[]
            {
                "generatedCount", bearingsDeg.Count, "finalLat", curLat, "finalLng", curLng, "insertRowZeroBased", insertAt
            });

            return true;
        }

        /// <summary>
        /// 手动方位角+距离生成入口。
        /// 基准点和插入位置完全由调用方显式决定：baseIndex1Based=-1 表示 Home，
        /// >0 表示 1 起始的 MP 航点表行号；insertIndex1Based=k 表示新点成为第 k 行，=1 插在开头。
        /// </summary>
        public static bool InsertRelativeWaypoints(
            IList<double> bearingsDeg,
            IList<double> distancesMeter,
            int decimals,
            int? insertIndex1Based,
            int? baseIndex1Based,
            IWin32Window owner = null,
            WaypointGenerateSemanticMode semanticMode = WaypointGenerateSemanticMode.MpTableExact)
        {
            // Same owner default as the auto-base overload.
            if (owner == null)
                owner = MissionPlanner.MainV2.instance;

            // Same parallel-list rule as the other overload: equal, non-zero lengths.
            if (bearingsDeg == null || distancesMeter == null || bearingsDeg.Count == 0 || distancesMeter.Count == 0 || bearingsDeg.Count != distancesMeter.Count)
            {
                MessageBox.Show(owner, "方位角数组和距离数组不能为空，且长度必须一致。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Clamped to 12..15; for example, a request of 8 becomes 12.
            decimals = EffectiveCoordinateDecimals(decimals);

            // ---------- 1. 必须已有 Mission Planner 的 FlightPlanner 实例 ----------
            var fp = MissionPlanner.GCSViews.FlightPlanner.instance;
            // Unlike the auto-base overload, this one requires the FlightPlanner instance and uses
            // its Commands grid directly.
            if (fp == null || fp.Commands == null)
            {
                MessageBox.Show(owner, "未找到 FlightPlanner 窗口，无法生成航点。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            var grid = fp.Commands;

            int colLat, colLng, colAlt;
            // Columns are found by case-insensitive substring match on name, header text or data
            // property; latitude and longitude must both be found.
            if (!TryGetLatLngAltColumns(grid, out colLat, out colLng, out colAlt))
            {
                MessageBox.Show(owner, "未在航点表中找到经度/纬度/高度列。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // ---------- 2. 基准点：支持用户显式选择 Home 或任意 MP 航点行 ----------
            double baseLat; double baseLng; double baseAlt; int baseRowIndex;
            // baseIndex1Based null uses the automatic rules, -1 means Home, and a positive value
            // names a 1-based grid row; 0 and values below -1 also fall back to the automatic
            // rules.
            if (!TryGetBasePointWithOverride(grid, colLat, colLng, colAlt, baseIndex1Based, out baseLat, out baseLng, out baseAlt, out baseRowIndex))
            {
                MessageBox.Show(owner, "无法确定基准点，请先在航点列表中添加至少一个航点或设置 Home 点。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // ---------- 3. 插入位置：支持用户直接跳行 ----------
            int insertOffset;
            // Converts 1-based to 0-based: insertIndex1Based 3 gives offset 2, so the first new
            // point becomes the third row. The insert helpers later clamp an offset past the end
            // to the real row count.
            if (insertIndex1Based.HasValue && insertIndex1Based.Value > 0)
            {
                insertOffset = insertIndex1Based.Value - 1; // 1-based -> 0-based
            }
            else
            {
                // 如果没有显式插入行，默认紧跟基准点之后
                insertOffset = (baseRowIndex >= 0) ? (baseRowIndex + 1) : 0;
            }

            double defaultAltMeters;
            // The default altitude must be readable even in high-precision mode, because
            // TryPrepare receives it.
            if (!TryGetMissionDefaultAltitude(grid, owner, out defaultAltMeters))
                return false;

            double curLat = baseLat;
            double curLng = baseLng;
            double curAlt = defaultAltMeters;
            double originLat;
            double originLng;
            double gridNorth;
            double gridEast;
            // Decimal copies of the last design offsets, advanced only in high-precision mode.
            decimal highPreviousNorth = 0.0M;
            decimal highPreviousEast = 0.0M;
            WmpatHighPrecisionMathApi.ChainResult highResult = null;
            HighPrecisionGenerationSession.PreparedGeneration highPrepared = null;
            // Index of this call's first step inside highResult.Points; the plan may begin with
            // points already owned by an earlier high-precision run.
            int highResultOffset = 0;
            // Row indices this run inserted in high-precision mode, kept so that an abort can
            // delete them.
            var highInsertedRows = new List<int>();
            var highExistingRewrites = new List<HighPrecisionGenerationSession.ExistingPointRewrite>();
            // High precision resolves the whole run up front: TryPrepare returns a plan covering
            // any owned earlier points plus every new step, and the loop below only copies
            // coordinates out of it.
            if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
            {
                originLat = baseLat;
                originLng = baseLng;
                gridNorth = 0.0;
                gridEast = 0.0;
                highPreviousNorth = 0M;
                highPreviousEast = 0M;
                curLat = baseLat;
                curLng = baseLng;

                string highPrepareFailure;
                // On failure the message from TryPrepare is shown; a null message becomes a
                // generic WMPAT error text.
                if (!HighPrecisionGenerationSession.TryPrepare(
                    grid, colLat, colLng, colAlt, baseRowIndex, baseLat, baseLng, baseAlt, defaultAltMeters,
                    bearingsDeg, distancesMeter, HighPrecisionCoordinateDecimalsV40,
                    out highPrepared, out highPrepareFailure))
                {
                    MessageBox.Show(owner, "高精度数学模型无法生成本次命令。\r\n" + (highPrepareFailure ?? "未知 WMPAT 错误"), "高精度航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                highResult = highPrepared.Plan;
                highResultOffset = highPrepared.PlanOffset;

                // Existing owned rows may need new coordinates when the plan re-solves the chain.
                // Each is checked against its recorded text before writing, and any mismatch
                // triggers a reverse-order restore of rows already changed, plus a session reset.
                if (!TryApplyHighPrecisionPreparedRewritesV51(
                    grid, colLat, colLng, colAlt, highPrepared,
                    CultureInfo.InvariantCulture, highExistingRewrites))
                {
                    RollbackHighPrecisionPreparedRewritesV51(grid, colLat, colLng, colAlt,
                        highExistingRewrites, CultureInfo.InvariantCulture);
                    MessageBox.Show(owner,
                        "高精度闭环重求解需要更新本模式先前生成的航点，但航点表已发生外部变化。\r\n" +
                        "为保护其它业务，本次生成已取消。",
                        "高精度航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    HighPrecisionGenerationSession.Reset();
                    return false;
                }
                // 若上一轮最后一点被全局重求解改写，下一次插入仍以新数学真值为基点。
                for (int replacementIndex = 0; replacementIndex < highExistingRewrites.Count; replacementIndex++)
                {
                    // If the base row itself was just rewritten, the run must start from its new
                    // coordinate and altitude, not from the values read before the rewrite.
                    HighPrecisionGenerationSession.ExistingPointRewrite applied = highExistingRewrites[replacementIndex];
                    if (applied != null && applied.NewPoint != null && applied.RowIndex == baseRowIndex)
                    {
                        baseLat = applied.NewPoint.Latitude;
                        baseLng = applied.NewPoint.Longitude;
                        baseAlt = applied.NewPoint.Altitude;
                        curLat = baseLat;
                        curLng = baseLng;
                        curAlt = baseAlt;
                        break;
                    }
                }
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.HighPrecisionWmpatV50.Prepared", new object[]
                {
                    "schema", "wmpat-v5-independent-api", "baseRowIndex", baseRowIndex,
                    "baseLat", baseLat, "baseLng", baseLng, "baseAlt", baseAlt,
                    "waypointAlt", defaultAltMeters, "effectiveContract", highResult.EffectiveContract.ToString(),
                    "containsClosedLoop", highResult.ContainsClosedLoop, "continuedSession", highPrepared.ContinuedExistingSession,
                    "planOffset", highResultOffset,
                    "newCount", bearingsDeg.Count, "totalPlanCount", highResult.Points.Count,
                    "rewrittenExistingCount", highExistingRewrites.Count,
                    "coordinateDecimals", HighPrecisionCoordinateDecimalsV40
                });
            }
            else if (semanticMode == WaypointGenerateSemanticMode.VectorClosure)
            {
                // Continues the previous vector-closure session only when the base is that
                // session's last generated row in the same grid and within 5 mm of its recorded
                // coordinate; otherwise the base becomes a new origin with zero offsets.
                BeginOrContinueVectorClosureChainV38(grid, baseRowIndex, baseLat, baseLng,
                                                     out originLat, out originLng, out gridNorth, out gridEast);
            }
            else
            {
                // In MP-table mode the origin and offsets are only logged; each step is solved
                // from the current point.
                originLat = baseLat;
                originLng = baseLng;
                gridNorth = 0.0;
                gridEast = 0.0;
            }

            // Absent optional inputs are logged as -999 so that they stay distinguishable from
            // real row numbers and from -1 (Home).
            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.BaseResolved", new object[]
            {
                "baseIndex1Based", baseIndex1Based.HasValue ? baseIndex1Based.Value : -999,
                "insertIndex1Based", insertIndex1Based.HasValue ? insertIndex1Based.Value : -999,
                "baseRowIndex", baseRowIndex, "baseLat", baseLat, "baseLng", baseLng, "baseAlt", baseAlt,
                "count", bearingsDeg.Count, "semanticMode", semanticMode.ToString(), "decimals", decimals,
                "missionDefaultAlt", defaultAltMeters
            });

            var inv = CultureInfo.InvariantCulture;

            for (int i = 0; i < bearingsDeg.Count; i++)
            {
                double desiredHeading = bearingsDeg[i];
                double desiredDist = distancesMeter[i];

                // Same folding as Normalize360: -90 becomes 270, NaN becomes 0.
                double headingNormalized = NormalizeHeading(desiredHeading);
                // A non-finite distance becomes zero in every mode.
                if (!IsFinite(desiredDist))
                    desiredDist = 0.0;

                double newLat;
                double newLng;
                // Defaults so that the branches not taken below leave offsets, design values and
                // text unchanged.
                double nextGridNorth = gridNorth;
                double nextGridEast = gridEast;
                decimal highDesignNorth = highPreviousNorth;
                decimal highDesignEast = highPreviousEast;
                string highLatText = null;
                string highLngText = null;
                double newAlt = curAlt;
                if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                {
                    // Step i maps to plan point offset + i; with an offset of 3, step 0 reads
                    // highResult.Points[3].
                    int planIndex = highResultOffset + i;
                    if (highResult == null || planIndex < 0 || planIndex >= highResult.Points.Count)
                    {
                        // A step with no matching plan point aborts the run: rows inserted so far
                        // are deleted, rewritten rows are restored, and the session is reset.
                        AbortHighPrecisionPreparedGenerationV51(grid, colLat, colLng, colAlt,
                            highExistingRewrites, highInsertedRows,
                            CultureInfo.InvariantCulture);
                        MessageBox.Show(owner, "高精度数学计划与航点命令数量不一致。", "高精度航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    // High-precision points carry their own altitude and exact text; the text is
                    // what gets written to the grid, and the doubles are used for validation and
                    // logging.
                    WmpatHighPrecisionMathApi.ChainPoint solved = highResult.Points[planIndex];
                    newLat = solved.Latitude;
                    newLng = solved.Longitude;
                    newAlt = solved.Altitude;
                    highLatText = solved.LatitudeText;
                    highLngText = solved.LongitudeText;
                    highDesignNorth = solved.DesignNorthMeters;
                    highDesignEast = solved.DesignEastMeters;
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.HighPrecisionWmpatV50.PointSolved", new object[]
                    {
                        "step", i, "contract", highResult.EffectiveContract.ToString(),
                        "bearingDeg", solved.RequestedBearingDegrees, "distanceM", solved.RequestedDistanceMeters,
                        "horizontalObservationTargetM", solved.HorizontalObservationTargetMeters,
                        "designNorthM", solved.DesignNorthMeters.ToString(CultureInfo.InvariantCulture),
                        "designEastM", solved.DesignEastMeters.ToString(CultureInfo.InvariantCulture),
                        "reusedMotherState", solved.ReusedMotherState, "closedLoopHere", solved.ClosedLoopHere,
                        "lat13", solved.LatitudeText ?? "", "lng13", solved.LongitudeText ?? "",
                        "alt", solved.Altitude
                    });
                }
                else if (semanticMode == WaypointGenerateSemanticMode.VectorClosure)
                {
                    // Adds this leg's north/east delta to the running offsets and projects the new
                    // total from the session origin; the out offsets are committed only after the
                    // row verifies.
                    ResolveVectorClosureStepV37(originLat, originLng, gridNorth, gridEast,
                                                headingNormalized, desiredDist,
                                                out newLat, out newLng,
                                                out nextGridNorth, out nextGridEast);
                }
                else
                {
                    // Solves from the previous generated point so that the grid's displayed
                    // AZ/distance for this row matches the request.
                    MpTableDirectStepV33(curLat, curLng, headingNormalized, desiredDist, out newLat, out newLng);
                }
                // Only high-precision mode takes altitude from the plan; the other modes keep the
                // default altitude for every point, since curAlt changes only in the
                // high-precision branch.
                double pointAlt = (semanticMode == WaypointGenerateSemanticMode.HighPrecision) ? newAlt : curAlt;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.PointSolved", new object[]
                {
                    "step", i, "headingDeg", headingNormalized, "distanceM", desiredDist,
                    "fromLat", curLat, "fromLng", curLng, "gridNorthM", gridNorth, "gridEastM", gridEast,
                    "newLatRaw", newLat, "newLngRaw", newLng, "newAlt", pointAlt
                });

                // Invalid results abort the high-precision session before the dialog, so no
                // partially written run survives.
                if (!IsValidLatLng(newLat, newLng))
                {
                    if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                    {
                        AbortHighPrecisionPreparedGenerationV51(grid, colLat, colLng, colAlt,
                            highExistingRewrites, highInsertedRows,
                            CultureInfo.InvariantCulture);
                    }
                    ShowWaypointGenerateMapBoundsBlockedV27(owner, "方位角+距离生成", i, baseLat, baseLng, headingNormalized, desiredDist);
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.BlockedByMpMapBoundsV27", new object[]
                    {
                        "step", i, "baseLat", curLat, "baseLng", curLng, "headingDeg", headingNormalized,
                        "distanceM", desiredDist, "reason", _lastMapBoundsReasonV27,
                        "firstBlockedDistanceM", _lastMapBoundsFirstBlockedDistanceM_V27,
                        "requestedDistanceM", _lastMapBoundsRequestedDistanceM_V27
                    });
                    return false;
                }

                // MP 只把精确 0/0 作为“无坐标”哨兵。
                if (IsMpZeroCoordinateSentinel(newLat, newLng))
                {
                    // An exact 0/0 result is refused because Mission Planner reads it as "no
                    // coordinate"; in high-precision mode the whole run is undone first.
                    if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                    {
                        AbortHighPrecisionPreparedGenerationV51(grid, colLat, colLng, colAlt,
                            highExistingRewrites, highInsertedRows,
                            CultureInfo.InvariantCulture);
                    }
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.BlockedZeroCoordinateSentinel", new object[]
                    {
                        "step", i, "baseLat", curLat, "baseLng", curLng, "headingDeg", headingNormalized,
                        "distanceM", desiredDist, "newLat", newLat, "newLng", newLng,
                        "reason", "Mission Planner uses exact 0/0 as a no-coordinate sentinel"
                    });
                    MessageBox.Show(owner, "计算结果正好为 0,0。Mission Planner 会把 0,0 当作“无坐标”标记，因此本次生成已阻止。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // ---------- 5. 核心插入逻辑 ----------
                bool insertedViaFlightPlannerPath = false;
                // Stays -1 until one of the two insert routes reports the row it created.
                int insertedRowIndex = -1;

                // Any exception from the direct route lands in the catch below and sends this step
                // to the plain insert.
                try
                {
                    try { grid.EndEdit(); } catch { }

                    int insertedIdxFromFP;
                    bool insertedDirect;
                    // The high-precision route writes the plan's 13-decimal text verbatim and
                    // returns false up front if either string lacks exactly 13 decimals.
                    if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                        insertedDirect = InsertGeneratedWaypointDirectHighPrecisionV40(grid, fp, insertOffset, colLat, colLng, colAlt, highLatText, highLngText, pointAlt, inv, out insertedIdxFromFP);
                    else
                        insertedDirect = InsertGeneratedWaypointDirect(grid, fp, insertOffset, colLat, colLng, colAlt, newLat, newLng, pointAlt, decimals, inv, out insertedIdxFromFP);
                    // insertOffset advances past the new row so that the next step lands directly
                    // below it.
                    if (insertedDirect)
                    {
                        insertedRowIndex = insertedIdxFromFP;
                        insertOffset = insertedIdxFromFP + 1;
                        insertedViaFlightPlannerPath = true;
                    }
                }
                catch (Exception ex)
                {
                    // The full exception is written to the console before falling back.
                    Console.WriteLine("RelativeWaypointGenerator: 使用 FlightPlanner 插入航点失败，退回到直接写 DataGridView。异常："
                                      + ex);
                }

                if (!insertedViaFlightPlannerPath)
                {
                    DataGridViewRow newRow;
                    // Same split as the direct route: exact 13-decimal text in high-precision
                    // mode, round-trip doubles otherwise.
                    if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                        newRow = InsertWaypointFallbackHighPrecisionV40(grid, insertOffset, colLat, colLng, colAlt, highLatText, highLngText, pointAlt, inv);
                    else
                        newRow = InsertWaypointFallback(grid, insertOffset, colLat, colLng, colAlt, newLat, newLng, pointAlt, decimals, inv);
                    insertedRowIndex = newRow.Index;
                    insertOffset = newRow.Index + 1;
                    // Only the current cell moves to the new row's latitude cell; selection and
                    // other inputs are left untouched.
                    try
                    {
                        // 仅标记当前单元格即可；不重选整行，不清空其他输入，也不触发全页面刷新。
                        var currentDataCell = newRow.Cells[colLat];
                        if (currentDataCell != null)
                            grid.CurrentCell = currentDataCell;
                    }
                    catch { }
                }

                double actualInsertedLat;
                double actualInsertedLng;
                double insertedCoordinateErrorM;
                bool verified;
                // High-precision verification demands ordinal equality of the cell text with the
                // plan text, and zero haversine error; the other modes accept up to 0.02 m.
                if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                    verified = TryVerifyHighPrecisionInsertedCoordinateV40(grid, insertedRowIndex, colLat, colLng, highLatText, highLngText,
                        out actualInsertedLat, out actualInsertedLng, out insertedCoordinateErrorM);
                else
                    verified = TryVerifyInsertedWaypointCoordinate(grid, insertedRowIndex, colLat, colLng, newLat, newLng,
                        out actualInsertedLat, out actualInsertedLng, out insertedCoordinateErrorM);
                // A row that fails read-back is removed first; the high-precision abort then
                // deletes the rows from earlier steps, because this row has not been added to
                // highInsertedRows yet.
                if (!verified)
                {
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.InsertReadBackFailed", new object[]
                    {
                        "step", i, "insertedRowIndex", insertedRowIndex,
                        "expectedLat", newLat, "expectedLng", newLng,
                        "readBackLat", actualInsertedLat, "readBackLng", actualInsertedLng,
                        "readBackErrorM", insertedCoordinateErrorM, "insertedViaFlightPlannerPath", insertedViaFlightPlannerPath
                    });
                    TryRemoveGeneratedRow(grid, insertedRowIndex);
                    if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                    {
                        AbortHighPrecisionPreparedGenerationV51(grid, colLat, colLng, colAlt,
                            highExistingRewrites, highInsertedRows,
                            CultureInfo.InvariantCulture);
                    }
                    MessageBox.Show(owner, "航点已计算，但写入 Mission Planner 后的坐标读回不一致。为避免保留错误航点，本次插入已回滚。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.InsertReadBackVerified", new object[]
                {
                    "step", i, "insertedRowIndex", insertedRowIndex,
                    "expectedLat", newLat, "expectedLng", newLng,
                    "readBackLat", actualInsertedLat, "readBackLng", actualInsertedLng,
                    "readBackErrorM", insertedCoordinateErrorM, "insertedViaFlightPlannerPath", insertedViaFlightPlannerPath
                });

                // The grid's derived columns (grade, angle, distance, AZ) are overwritten with
                // values from the plan so that the row shows the requested leg rather than a
                // recomputed one.
                if (semanticMode == WaypointGenerateSemanticMode.HighPrecision && highResult != null)
                {
                    int math = highResultOffset + i;
                    WriteHighPrecisionStagedObservationCellsV57(grid, insertedRowIndex, highPrepared, highResult, math,
                        CultureInfo.InvariantCulture);
                    // Each row is inserted below the previous one, so indices recorded earlier do
                    // not shift during the run, and the abort can delete them from highest to
                    // lowest.
                    highInsertedRows.Add(insertedRowIndex);
                }
                // Advancing only after verification keeps the next step's "from" coordinate equal
                // to what is actually in the grid.
                curLat = newLat;
                curLng = newLng;
                if (semanticMode == WaypointGenerateSemanticMode.HighPrecision)
                {
                    // Carries the design offsets forward; the double copies only feed the log
                    // entries of the next step.
                    highPreviousNorth = highDesignNorth;
                    highPreviousEast = highDesignEast;
                    gridNorth = (double)highPreviousNorth;
                    gridEast = (double)highPreviousEast;
                    curAlt = pointAlt;
                }
                else if (semanticMode == WaypointGenerateSemanticMode.VectorClosure)
                {
                    // The offsets are committed, and the chain state records this row, only after
                    // the row verifies, so a later call can continue from it by choosing it as
                    // base.
                    gridNorth = nextGridNorth;
                    gridEast = nextGridEast;
                    UpdateLocalGridChainStateV23(grid, insertedRowIndex, originLat, originLng, gridNorth, gridEast, curLat, curLng);
                }
            }


            // Commits the session with the rows actually inserted, then runs the high-precision
            // refresh, which re-imposes the 13-decimal text after Mission Planner redraws.
            if (semanticMode == WaypointGenerateSemanticMode.HighPrecision && highPrepared != null && highResult != null)
            {
                HighPrecisionGenerationSession.Commit(highPrepared, highInsertedRows);
                ForceHighPrecisionNativeRefreshAfterWaypointGenerateV66(grid, fp, highPrepared, highInsertedRows);
            }
            else
            {
                // MP-table and vector-closure runs use the ordinary deferred refresh.
                ForceFlightPlannerRefreshAfterWaypointGenerate(grid, fp);
            }
            // The session id logged depends on the mode; MP-table mode logs an empty string.
            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.Completed", new object[]
            {
                "generatedCount", bearingsDeg.Count, "semanticMode", semanticMode.ToString(),
                "closureSessionId", semanticMode == WaypointGenerateSemanticMode.VectorClosure ? GetVectorClosureSessionIdV38() : (semanticMode == WaypointGenerateSemanticMode.HighPrecision ? GetHighPrecisionSessionIdV40() : ""),
                "finalLat", curLat, "finalLng", curLng, "insertRowZeroBased", insertOffset
            });
            return true;
        }


        /// <summary>
        /// Re-runs the native refresh for the current high-precision session without generating
        /// anything. It returns false when there is no FlightPlanner grid or no snapshot, and
        /// passes null inserted rows so that only the snapshot's existing rows are owned.
        /// </summary>
        public static bool PublishHighPrecisionNativeWaypoints(IWin32Window owner = null)
        {
            var fp = MissionPlanner.GCSViews.FlightPlanner.instance;
            if (fp == null || fp.Commands == null)
                return false;
            HighPrecisionGenerationSession.PreparedGeneration prepared;
            if (!HighPrecisionGenerationSession.TryCreateCurrentPreparedSnapshot(fp.Commands, out prepared))
                return false;
            ForceHighPrecisionNativeRefreshAfterWaypointGenerateV66(fp.Commands, fp, prepared, null);
            return true;
        }

        /// <summary>
        /// V25：定夹角生成入口。夹角表示“当前生成段与上一段航向”的相对转向角。
        /// - 上一段取自基准点之前最近的有效航点行到基准点的方向；
        /// - 找不到有效航点行时使用 Home；两者都没有（或距离不足 0.5 m）时回退正北；
        /// - 计算完成后调用 InsertRelativeWaypoints 插入单点。
        /// </summary>
        public static bool InsertWaypointByCornerIncrement(
            double innerAngleDeg,
            double distanceMeter,
            int decimals,
            IWin32Window owner = null,
            int? insertIndex1Based = null,
            int? baseIndex1Based = null)
        {
            // Same owner default as the other entry points.
            if (owner == null)
                owner = MissionPlanner.MainV2.instance;

            // A non-finite turn angle is refused with a dialog, while a non-finite distance is
            // quietly treated as zero just below.
            if (double.IsNaN(innerAngleDeg) || double.IsInfinity(innerAngleDeg))
            {
                MessageBox.Show(owner, "夹角输入不合法，请输入一个有限实数（单位：度）。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!IsFinite(distanceMeter))
                distanceMeter = 0.0;

            // ---------- 1. 读取 FlightPlanner 与列 ----------
            DataGridView grid;
            int colLat;
            int colLng;
            int colAlt;
            // Same grid and column lookup as the auto-base overload of InsertRelativeWaypoints.
            if (!TryGetFlightPlannerGrid(out grid, out colLat, out colLng, out colAlt))
            {
                MessageBox.Show(owner, "无法定位到 FlightPlanner 航点列表，生成航点失败。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // ---------- 2. 获得本次操作的 basePoint ----------
            double baseLat;
            double baseLng;
            int baseRowIndex;
            // Same base rules as the explicit overload: null is automatic, -1 is Home, and
            // positive values are 1-based rows.
            if (!TryGetBasePointWithOverride(grid, colLat, colLng, colAlt, baseIndex1Based, out baseLat, out baseLng, out double baseAlt, out baseRowIndex))
            {
                MessageBox.Show(owner, "在航点列表中找不到有效的基准点，也无法读取 Home 坐标。", "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // ---------- 3. 获得上一段的起点：\"上一个航点\" 优先，否则 \"Home\"，最后回退 \"正北\" ----------
            bool hasPrev = false;
            // The previous point defines the incoming leg. The defaults describe the due-north
            // fallback used when no usable previous point is found.
            double prevLat = 0.0;
            double prevLng = 0.0;
            double headingPrev = 0.0;
            double prevDistMeters = 0.0;
            string prevModel = "fallback-north-no-previous-v25";

            // 沿航点表从基准行向前追溯最近的有效航点行；Home 与 ROI 等覆盖命令不作为上一点。
            if (baseRowIndex >= 0)
            {
                // Walks upward from the row just above the base and takes the first route-position
                // row with a valid, non-0/0 coordinate at least 0.5 m from the base; rows closer
                // than that are skipped and the search continues.
                for (int idx = baseRowIndex - 1; idx >= 0; idx--)
                {
                    var row = grid.Rows[idx];
                    if (row == null || row.IsNewRow)
                        continue;

                    double candLat;
                    double candLng;
                    if (TryReadGridLatLon(grid, idx, colLat, colLng, out candLat, out candLng)
                        && IsValidLatLng(candLat, candLng)
                        && !IsMpZeroCoordinateSentinel(candLat, candLng)
                        && IsMpRoutePositionRow(grid, idx))
                    {
                        // Haversine on the 6371000 m sphere, the same distance the MP table shows.
                        double d = MpHaversineDistanceMetersV23(candLat, candLng, baseLat, baseLng);
                        if (IsFinite(d) && d >= 0.5)
                        {
                            prevLat = candLat;
                            prevLng = candLng;
                            prevDistMeters = d;
                            hasPrev = true;
                            break;
                        }
                    }
                }
            }

            double homeLat;
            double homeLng;
            double homeAlt;
            // Home is tried only when no earlier row qualified, and it too must be at least 0.5 m
            // from the base. When the base is Home itself, the distance is 0 and the due-north
            // fallback applies.
            if (!hasPrev && TryReadHome(out homeLat, out homeLng, out homeAlt)
                && IsValidLatLng(homeLat, homeLng)
                && !IsMpZeroCoordinateSentinel(homeLat, homeLng))
            {
                double dh = MpHaversineDistanceMetersV23(homeLat, homeLng, baseLat, baseLng);
                if (IsFinite(dh) && dh >= 0.5)
                {
                    prevLat = homeLat;
                    prevLng = homeLng;
                    prevDistMeters = dh;
                    hasPrev = true;
                }
            }

            // V25：没有找到可用的前一个点时，上一段航向按正北处理。
            if (!hasPrev)
            {
                // With no previous point the incoming heading is taken as 0° (north), so the turn
                // angle becomes an absolute bearing.
                prevLat = baseLat;
                prevLng = baseLng;
                prevDistMeters = 0.0;
                headingPrev = 0.0;
                prevModel = "fallback-north-no-previous-v25";

                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "CornerHeading.FallbackNoPreviousV25", new object[]
                {
                    "baseIndex1Based", baseIndex1Based.HasValue ? baseIndex1Based.Value : -999,
                    "insertIndex1Based", insertIndex1Based.HasValue ? insertIndex1Based.Value : -999,
                    "baseLat", baseLat, "baseLng", baseLng, "headingPrev", headingPrev
                });
            }
            else
            {
                // 用 Mission Planner 航点表中“方位角”的计算方式求上一点到基点的航向，再叠加所选夹角。
                headingPrev = MpTableDisplayedAzimuthDegV33(prevLat, prevLng, baseLat, baseLng);
                // The heading computed on the line above is the AZ the MP table would show for the
                // leg from the previous point to the base.
                prevDistMeters = MpHaversineDistanceMetersV23(prevLat, prevLng, baseLat, baseLng);
                prevModel = "mp-flightplanner-table-azimuth-v33";

                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "CornerHeading.MpTableSolvedV33", new object[]
                {
                    "model", prevModel, "prevLat", prevLat, "prevLng", prevLng,
                    "baseLat", baseLat, "baseLng", baseLng, "prevDistanceM", prevDistMeters, "headingPrev", headingPrev
                });
            }

            // The turn is added to the incoming heading and folded into [0, 360): an incoming 350°
            // with a 30° turn gives 20°.
            double desiredHeading = Normalize360(headingPrev + innerAngleDeg);

            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "CornerHeading.Solved", new object[]
            {
                "baseIndex1Based", baseIndex1Based.HasValue ? baseIndex1Based.Value : -999,
                "insertIndex1Based", insertIndex1Based.HasValue ? insertIndex1Based.Value : -999,
                "prevLat", prevLat, "prevLng", prevLng, "baseLat", baseLat, "baseLng", baseLng,
                "prevDistanceM", prevDistMeters, "headingModel", prevModel, "headingPrev", headingPrev,
                "innerAngleDeg", innerAngleDeg,
                "headingNext", desiredHeading, "distanceM", distanceMeter
            });

            // ---------- 5. 把最终方向/距离交给统一的相对航点生成逻辑去执行 ----------
            // 未显式指定插入行时，插入到基准航点之后。
            var bearingList = new List<double> { desiredHeading };
            var distList = new List<double> { distanceMeter };

            // With an explicit base row and no explicit insert row, the new point goes directly
            // after the base (base 4 gives insert row 5). A Home base or automatic base leaves it
            // null, so the callee's own after-base default applies.
            if (!insertIndex1Based.HasValue && baseIndex1Based.HasValue && baseIndex1Based.Value > 0)
                insertIndex1Based = baseIndex1Based.Value + 1;

            // Delegates the single computed leg to the explicit overload in MP-table mode, which
            // does the solve, insert, read-back and refresh.
            return InsertRelativeWaypoints(
                bearingList,
                distList,
                decimals,
                insertIndex1Based,
                baseIndex1Based,
                owner);
        }

        #endregion

        #region 公共工具：基准点/FlightPlanner/Home/坐标

        private static bool TryGetBasePointWithOverride(
            DataGridView grid,
            int colLat,
            int colLng,
            int colAlt,
            int? baseIndex1Based,
            out double baseLat,
            out double baseLng,
            out double baseAlt,
            out int baseRowIndex)
        {
            // Outputs start zeroed with row -1 so that every false return leaves defined values.
            baseLat = 0.0;
            baseLng = 0.0;
            baseAlt = 0.0;
            baseRowIndex = -1;

            if (!baseIndex1Based.HasValue)
                return TryGetBasePoint(grid, colLat, colLng, colAlt, out baseLat, out baseLng, out baseAlt, out baseRowIndex);

            // -1 表示 Home
            if (baseIndex1Based.Value == -1)
            {
                // Home must be present, within the lat/lng range, and not exactly 0/0; it reports
                // row -1 so that new rows default to the top of the grid.
                if (TryReadHome(out baseLat, out baseLng, out baseAlt)
                    && IsValidLatLng(baseLat, baseLng)
                    && !IsMpZeroCoordinateSentinel(baseLat, baseLng))
                {
                    baseRowIndex = -1;
                    return true;
                }
                return false;
            }

            // >0 表示标准航点表（FlightPlanner.Commands）中的 1-based 行号。
            // V35：不得直接把精确 0/0 当作基准点；需要沿航点表向前解析出有效的前一个航点位置。
            if (baseIndex1Based.Value <= 0)
                return TryGetBasePoint(grid, colLat, colLng, colAlt, out baseLat, out baseLng, out baseAlt, out baseRowIndex);

            // Only positive 1-based row numbers reach here; a row outside the grid or the
            // placeholder row fails instead of falling back.
            if (grid == null || grid.IsDisposed)
                return false;

            // 1-based to 0-based: baseIndex1Based 1 is grid row 0.
            int zeroBased = baseIndex1Based.Value - 1;
            if (zeroBased < 0 || zeroBased >= grid.Rows.Count)
                return false;

            DataGridViewRow row = grid.Rows[zeroBased];
            if (row == null || row.IsNewRow)
                return false;

            // Delegates so that a base row holding exactly 0/0 takes its coordinate from an
            // earlier route row or Home, while still reporting the chosen row as base.
            return TryResolveEffectiveBasePointFromRow(grid, zeroBased, colLat, colLng, colAlt,
                out baseLat, out baseLng, out baseAlt, out baseRowIndex);
        }

        /// <summary>
        /// V35：某些航点行会保存精确 0/0。
        /// 0/0 不作为真实航点参与插件数学计算；向前追溯最近一个非零 MP 航点行 / Home。
        /// </summary>
        private static bool TryResolveEffectiveBasePointFromRow(
            DataGridView grid,
            int rowIndex,
            int colLat,
            int colLng,
            int colAlt,
            out double baseLat,
            out double baseLng,
            out double baseAlt,
            out int baseRowIndex)
        {
            // Outputs start zeroed with row -1 so that every false return leaves defined values.
            baseLat = 0.0;
            baseLng = 0.0;
            baseAlt = 0.0;
            baseRowIndex = -1;

            // Out-of-range indices, the new-row placeholder, and rows whose text does not parse or
            // falls outside the lat/lng range all fail.
            if (grid == null || grid.IsDisposed || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return false;

            DataGridViewRow row = grid.Rows[rowIndex];
            if (row == null || row.IsNewRow)
                return false;

            double rawLat;
            double rawLng;
            if (!TryReadGridLatLon(grid, rowIndex, colLat, colLng, out rawLat, out rawLng) || !IsValidLatLng(rawLat, rawLng))
                return false;

            // Altitude and row index come from the requested row even when its coordinate is
            // replaced below, so insertion still follows the row the user picked.
            baseAlt = TryReadGridAlt(grid, rowIndex, colAlt);
            baseRowIndex = rowIndex;

            // 普通航点：直接使用该行。
            if (!IsMpZeroCoordinateSentinel(rawLat, rawLng))
            {
                baseLat = rawLat;
                baseLng = rawLng;
                return true;
            }

            // MP 0/0：继续沿航点表向前，优先取最近的前一个非零 MP 航点；最后才使用非零 Home。
            int fallbackRow;
            string fallbackSource;
            // Exactly 0/0 takes its coordinate from the nearest route-position row above it, or
            // Home as a last resort; if neither exists, the base cannot be resolved.
            if (!TryResolveMpEffectiveRoutePositionBeforeRow(grid, rowIndex, colLat, colLng,
                out baseLat, out baseLng, out fallbackRow, out fallbackSource))
            {
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.BaseZeroSentinelUnresolved", new object[]
                {
                    "baseRowIndex", rowIndex, "baseCommand", GetMissionCommandText(grid, rowIndex),
                    "rawLat", rawLat, "rawLng", rawLng,
                    "reason", "MP 0/0 sentinel has no preceding route coordinate and Home is unavailable"
                });
                return false;
            }

            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "RelativeExplicit.BaseZeroSentinelResolved", new object[]
            {
                "baseRowIndex", rowIndex, "baseCommand", GetMissionCommandText(grid, rowIndex),
                "rawLat", rawLat, "rawLng", rawLng,
                "resolvedLat", baseLat, "resolvedLng", baseLng,
                "resolvedSource", fallbackSource, "resolvedFromRowIndex", fallbackRow,
                "mpCompensationPreserved", true
            });
            return true;
        }

        private static bool TryResolveMpEffectiveRoutePositionBeforeRow(
            DataGridView grid,
            int rowIndex,
            int colLat,
            int colLng,
            out double lat,
            out double lng,
            out int resolvedFromRow,
            out string resolvedSource)
        {
            // Outputs start zeroed with source empty and row -1 for the failure case.
            lat = 0.0;
            lng = 0.0;
            resolvedFromRow = -1;
            resolvedSource = string.Empty;

            // Scans upward from the row just above the given one; rows that fail to parse, are out
            // of range, are 0/0 or are not route-position rows are skipped.
            for (int idx = rowIndex - 1; idx >= 0; idx--)
            {
                DataGridViewRow row = grid.Rows[idx];
                if (row == null || row.IsNewRow)
                    continue;

                double candLat;
                double candLng;
                if (!TryReadGridLatLon(grid, idx, colLat, colLng, out candLat, out candLng))
                    continue;
                if (!IsValidLatLng(candLat, candLng) || IsMpZeroCoordinateSentinel(candLat, candLng))
                    continue;
                if (!IsMpRoutePositionRow(grid, idx))
                    continue;

                lat = candLat;
                lng = candLng;
                resolvedFromRow = idx;
                resolvedSource = "previous-route-row";
                return true;
            }

            // Home is used only after every earlier row has been rejected; it reports row -1 and
            // source "home".
            double homeLat;
            double homeLng;
            double homeAlt;
            if (TryReadHome(out homeLat, out homeLng, out homeAlt)
                && IsValidLatLng(homeLat, homeLng)
                && !IsMpZeroCoordinateSentinel(homeLat, homeLng))
            {
                lat = homeLat;
                lng = homeLng;
                resolvedFromRow = -1;
                resolvedSource = "home";
                return true;
            }

            return false;
        }

        private static bool IsMavRoiCommand(ushort command)
        {
            // True for exactly the five ROI command IDs declared at the top of the class.
            return command == MavCmdDoSetRoiLocation
                || command == MavCmdDoSetRoiWpNextOffset
                || command == MavCmdDoSetRoiNone
                || command == MavCmdDoSetRoiSysId
                || command == MavCmdDoSetRoiLegacy;
        }

        /// <summary>
        /// MP 中的 DoSetROI 等覆盖命令不会生成机体路径点。
        ///
        /// 因此插件的“生成点”基准必须与 Mission Planner 产物对齐：
        /// - NAV_WAYPOINT/NAV_TAKEOFF/NAV_LAND/NAV_LOITER/NAV_SPLINE/REPOSITION 可作为位置参考；
        /// - DO_SET_ROI* 永远不能作为位置参考。
        /// </summary>
        private static bool IsMpRoutePositionRow(DataGridView grid, int rowIndex)
        {
            // A row with no readable command text never serves as a position reference.
            string cmdText = GetMissionCommandText(grid, rowIndex);
            if (string.IsNullOrWhiteSpace(cmdText))
                return false;

            try
            {
                // Preferred path: FlightPlanner maps the command text to a numeric ID; any
                // exception here falls through to the text rules below.
                var fp = MissionPlanner.GCSViews.FlightPlanner.instance;
                if (fp != null)
                {
                    // 195..198 与 201 为 ROI 覆盖命令。
                    ushort command = fp.getCmdID(cmdText);
                    if (IsMavRoiCommand(command))
                        return false;

                    // DO_LAND_START is accepted before the numeric range test. Other IDs count
                    // only when below 95 and not one of the four listed exclusions, and ROI IDs
                    // are rejected first.
                    if (command == (ushort)MAVLink.MAV_CMD.DO_LAND_START)
                        return true;

                    // 其余 ID < 95 的导航命令按位置行处理，排除 20/30/92/93。
                    return command < 95 && command != 20 && command != 30 && command != 93 && command != 92;
                }
            }
            catch
            {
            }

            // 插件在 MP 不可用/文本不是 MAV 枚举时的保守兜底。未知文本不能作为生成基准。
            string t = cmdText.Trim().ToUpperInvariant();
            // Text fallback, used when FlightPlanner is absent or throws. Exclusions are checked
            // before inclusions, so "DO_LAND_START" is rejected by its DO_ prefix even though it
            // contains LAND, while "NAV_WAYPOINT" is accepted.
            if (t.Contains("ROI") || t.Contains("RETURN_TO_LAUNCH") || t == "RTL"
                || t.StartsWith("DO_", StringComparison.Ordinal)
                || t.StartsWith("CONDITION_", StringComparison.Ordinal)
                || t.Contains("DELAY") || t.Contains("JUMP") || t.Contains("GUIDED_ENABLE"))
                return false;
            return t.Contains("WAYPOINT") || t.Contains("TAKEOFF") || t.Contains("LAND") || t.Contains("LOITER") || t.Contains("SPLINE") || t.Contains("REPOSITION");
        }

        private static string GetMissionCommandText(DataGridView grid, int rowIndex)
        {
            // Out-of-range rows and a missing command column both yield an empty string, which
            // callers treat as "not a route row".
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return string.Empty;
            // The first column whose name, header or data property contains any of these keys is
            // taken as the command column.
            int colCmd = FindColumnIndex(grid, new[] { "command", "cmd", "命令" });
            if (colCmd < 0)
                return string.Empty;
            return GetCellString(grid.Rows[rowIndex], colCmd);
        }

        /// <summary>
        /// 定位 FlightPlanner 上的主航点表，并解析经纬度/高度列
        /// </summary>
        private static bool TryGetFlightPlannerGrid(out DataGridView grid, out int colLat, out int colLng, out int colAlt)
        {
            // Outputs start at null and -1 so that every false return leaves defined values.
            grid = null;
            colLat = colLng = colAlt = -1;

            // The grid comes from MissionPlannerNativeBinding; a disposed grid is treated as not
            // found.
            if (!MissionPlannerNativeBinding.TryGetWaypointGrid(out grid)) return false;
            if (grid == null || grid.IsDisposed) return false;

            // Matching is by substring in column order, and each column is tested against all
            // keys, so the first column containing any key wins.
            colLat = FindColumnIndex(grid, new[] { "lat", "纬", "纬度", "latitude" });
            // 经度列名常见为 Lng / Lon / 经度
            colLng = FindColumnIndex(grid, new[] { "lng", "lon", "long", "经", "经度", "longitude" });
            colAlt = FindColumnIndex(grid, new[] { "alt", "高度", "altitude" });

            // Altitude is optional: success needs only latitude and longitude.
            return (colLat >= 0 && colLng >= 0);
        }

        private static bool TryGetLatLngAltColumns(DataGridView grid, out int colLat, out int colLng, out int colAlt)
        {
            // Same column rules as TryGetFlightPlannerGrid, applied to a grid the caller already
            // holds.
            colLat = colLng = colAlt = -1;
            if (grid == null)
                return false;

            colLat = FindColumnIndex(grid, new[] { "lat", "纬", "纬度", "latitude" });
            colLng = FindColumnIndex(grid, new[] { "lng", "lon", "long", "经", "经度", "longitude" });
            colAlt = FindColumnIndex(grid, new[] { "alt", "高度", "altitude" });
            return (colLat >= 0 && colLng >= 0);
        }

        /// <summary>
        /// 找当前用于计算的基点：
        /// - 优先使用当前选中行本身
        /// - 否则使用表中最后一个航点行
        /// - 若 FlightPlanner 也没有任何有效航点，最后才回退到 Home
        /// </summary>
        private static bool TryGetBasePoint(DataGridView grid, int colLat, int colLng, int colAlt,
                                            out double baseLat, out double baseLng, out double baseAlt, out int baseRowIndex)
        {
            // Outputs start zeroed with row -1 so that every false return leaves defined values.
            baseLat = baseLng = baseAlt = 0.0;
            baseRowIndex = -1;

            if (grid == null || colLat < 0 || colLng < 0) return false;

            // 1) 如果用户有选中行且该行经纬度有效，则以该行本身作为基点
            if (grid.CurrentCell != null)
            {
                // The current cell's row counts as the selected base. If it resolves, it wins even
                // when later rows exist.
                int curIdx = grid.CurrentCell.RowIndex;
                if (curIdx >= 0 && curIdx < grid.Rows.Count)
                {
                    var curRow = grid.Rows[curIdx];
                    if (curRow != null && !curRow.IsNewRow)
                    {
                        // A selected row holding exactly 0/0 still succeeds when an earlier route
                        // row or Home supplies a coordinate.
                        if (TryResolveEffectiveBasePointFromRow(grid, curIdx, colLat, colLng, colAlt,
                            out baseLat, out baseLng, out baseAlt, out baseRowIndex))
                        {
                            return true;
                        }
                    }
                }
            }

            // 2) 没有合适选中行时，使用"表里最后一个真实航点"作为基点
            int last = -1;
            // Finds the last non-placeholder row without judging its content; a last row that
            // cannot be resolved sends the search to Home rather than to earlier rows.
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                var row = grid.Rows[i];
                if (row.IsNewRow) continue;
                last = i;
            }

            if (last >= 0 && TryResolveEffectiveBasePointFromRow(grid, last, colLat, colLng, colAlt,
                out baseLat, out baseLng, out baseAlt, out baseRowIndex))
            {
                return true;
            }

            // 3) 如果一个真实航点行都没有或解析失败，再退回 Active_Vehicle 的 Home
            if (TryReadHome(out baseLat, out baseLng, out baseAlt))
            {
                // Home must be within the lat/lng range and not exactly 0/0.
                if (IsValidLatLng(baseLat, baseLng) && !IsMpZeroCoordinateSentinel(baseLat, baseLng))
                {
                    baseRowIndex = -1;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 按当前序号(第 ordinal 个有效航点，从 1 起)，在表内查找其经纬度。找不到则返回 false。
        /// </summary>
        private static bool TryFindWaypointRowByOrdinal(
            DataGridView grid,
            int ordinal,
            int colLat,
            int colLng,
            int colAlt,
            out double lat,
            out double lng,
            out double alt,
            out int rowIndex)
        {
            // Outputs start zeroed with row -1 so that every false return leaves defined values.
            lat = 0.0;
            lng = 0.0;
            alt = 0.0;
            rowIndex = -1;

            if (grid == null || ordinal <= 0) return false;

            // Counts every row whose latitude and longitude parse, including 0/0 rows and
            // non-route commands; ordinal 1 is the first such row.
            int count = 0;
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                var row = grid.Rows[i];
                if (row.IsNewRow) continue;

                double cand; double cnd;
                if (!TryReadGridLatLon(grid, i, colLat, colLng, out cand, out cnd)) continue;

                count++;
                if (count == ordinal)
                {
                    lat = cand;
                    lng = cnd;
                    alt = TryReadGridAlt(grid, i, colAlt);
                    rowIndex = i;
                    return true;
                }
            }

            return false;
        }


        private static bool TryGetMissionDefaultAltitude(DataGridView grid, IWin32Window owner, out double defaultAlt)
        {
            // Output starts at 0 but is never used as a fallback: the method either returns the
            // MissionPlannerNativeBinding value or fails.
            defaultAlt = 0.0;

            // 1) Mission Planner 底部“默认高度”的唯一真实来源。HomeAlt 是 Home 点高度，不是默认高度。
            if (MissionPlannerNativeBinding.TryGetDefaultAltitude(out defaultAlt) && IsFiniteAltitude(defaultAlt))
                return true;

            // 2) 找不到 MP 原生值时只报异常；绝不从航点表、当前输入、上一航点或 Home 高度猜一个替代值。
            MessageBox.Show(owner,
                "无法读取 Mission Planner 地面站默认高度。请确认底部工具栏中的默认高度已经设置，例如 150 米。",
                "航点生成失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The dialog has already been shown, so callers return without another message.
            return false;
        }

        private static bool IsFiniteAltitude(double alt)
        {
            return !double.IsNaN(alt) && !double.IsInfinity(alt);
        }

        private static void WriteAltitudeCell(DataGridView grid, int rowIndex, int colAlt, double altitude, IFormatProvider inv)
        {
            // A missing altitude column (-1), a bad row or the placeholder row means no altitude
            // is written.
            if (grid == null || colAlt < 0 || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;

            try
            {
                var row = grid.Rows[rowIndex];
                if (row == null || row.IsNewRow) return;
                // "R" with the invariant culture gives round-trip text with a dot decimal, e.g.
                // 150 becomes "150" and 150.25 becomes "150.25".
                row.Cells[colAlt].Value = altitude.ToString("R", inv);
            }
            catch { }
        }

        /// <summary>
        /// 高精度重求解会同时改写多行 13 位坐标。
        /// 逐行写入并校验；发现外部改表即返回失败，由调用方全量还原。
        /// </summary>
        private static bool TryApplyHighPrecisionPreparedRewritesV51(DataGridView grid,
            int colLat, int colLng, int colAlt,
            HighPrecisionGenerationSession.PreparedGeneration prepared,
            IFormatProvider inv,
            List<HighPrecisionGenerationSession.ExistingPointRewrite> appliedRewrites)
        {
            // Nothing to rewrite counts as success, so first-time generation never fails here.
            if (prepared == null || prepared.Rewrites == null || prepared.Rewrites.Count == 0)
                return true;
            if (grid == null || appliedRewrites == null)
                return false;

            // Rows are processed in plan order: check the row still holds its recorded point,
            // write the new text, read it back. A rewrite enters the applied list only after its
            // read-back matches.
            for (int i = 0; i < prepared.Rewrites.Count; i++)
            {
                HighPrecisionGenerationSession.ExistingPointRewrite rewrite = prepared.Rewrites[i];
                if (rewrite == null || rewrite.OldPoint == null || rewrite.NewPoint == null)
                    return false;
                // Any external edit to an owned row stops the whole batch; the caller then
                // restores the rows already in the applied list.
                if (!HighPrecisionGenerationSession.IsOwnedObservationIntact(grid, rewrite.RowIndex,
                        colLat, colLng, colAlt, rewrite.OldPoint, HighPrecisionCoordinateDecimalsV40))
                    return false;

                SafeWriteHighPrecisionGeneratedWaypointRowV40(grid, rewrite.RowIndex,
                    colLat, colLng, colAlt,
                    rewrite.NewPoint.LatitudeText, rewrite.NewPoint.LongitudeText,
                    rewrite.NewPoint.Altitude, inv);
                double actualLat;
                double actualLng;
                double error;
                if (!TryVerifyHighPrecisionInsertedCoordinateV40(grid, rewrite.RowIndex,
                        colLat, colLng, rewrite.NewPoint.LatitudeText, rewrite.NewPoint.LongitudeText,
                        out actualLat, out actualLng, out error))
                    return false;
                // Recorded so that a later abort can restore this row's old text and altitude.
                appliedRewrites.Add(rewrite);
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.HighPrecisionWmpatV51.ExistingPointReSolved", new object[]
                {
                    "rowIndex", rewrite.RowIndex,
                    "oldLat13", rewrite.OldPoint.LatitudeText ?? "", "oldLng13", rewrite.OldPoint.LongitudeText ?? "",
                    "newLat13", rewrite.NewPoint.LatitudeText ?? "", "newLng13", rewrite.NewPoint.LongitudeText ?? "",
                    "oldAlt", rewrite.OldPoint.Altitude, "newAlt", rewrite.NewPoint.Altitude
                });
            }
            return true;
        }

        private static void AbortHighPrecisionPreparedGenerationV51(DataGridView grid,
            int colLat, int colLng, int colAlt,
            System.Collections.Generic.IList<HighPrecisionGenerationSession.ExistingPointRewrite> appliedRewrites,
            System.Collections.Generic.IList<int> newlyInsertedRows,
            IFormatProvider inv)
        {
            // Deletes from the highest recorded index down, so each deletion leaves the remaining
            // indices in the list pointing at the same rows.
            if (grid != null && newlyInsertedRows != null)
            {
                // 行号大的先删，避免新插入点改变下方 MP 行号。
                for (int i = newlyInsertedRows.Count - 1; i >= 0; i--)
                {
                    try { TryRemoveGeneratedRow(grid, newlyInsertedRows[i]); }
                    catch { }
                }
            }
            // Existing rows are restored only after the new rows are gone, so restore indices that
            // were valid before this run still point at the same rows.
            RollbackHighPrecisionPreparedRewritesV51(grid, colLat, colLng, colAlt, appliedRewrites, inv);
            // The session is reset after every abort, so the next high-precision run starts a
            // fresh chain.
            HighPrecisionGenerationSession.Reset();
        }

        private static void RollbackHighPrecisionPreparedRewritesV51(DataGridView grid,
            int colLat, int colLng, int colAlt,
            System.Collections.Generic.IList<HighPrecisionGenerationSession.ExistingPointRewrite> appliedRewrites,
            IFormatProvider inv)
        {
            // Restores only rewrites that were fully applied, in reverse order.
            if (grid == null || appliedRewrites == null)
                return;
            for (int i = appliedRewrites.Count - 1; i >= 0; i--)
            {
                HighPrecisionGenerationSession.ExistingPointRewrite rewrite = appliedRewrites[i];
                if (rewrite == null || rewrite.OldPoint == null)
                    continue;
                try
                {
                    // SafeWriteHighPrecisionGeneratedWaypointRowV40 also forces the waypoint
                    // command and zeroes p1–p4, so restored rows are rewritten whole, not just
                    // their coordinates.
                    SafeWriteHighPrecisionGeneratedWaypointRowV40(grid, rewrite.RowIndex,
                        colLat, colLng, colAlt, rewrite.OldPoint.LatitudeText,
                        rewrite.OldPoint.LongitudeText, rewrite.OldPoint.Altitude, inv);
                }
                catch { }
            }
        }

        private static void ForceHighPrecisionNativeRefreshAfterWaypointGenerateV66(
            DataGridView grid, MissionPlanner.GCSViews.FlightPlanner fp,
            HighPrecisionGenerationSession.PreparedGeneration prepared,
            System.Collections.Generic.IList<int> newlyInsertedRows)
        {
            // Nothing happens without a live grid, the FlightPlanner and a plan with points.
            if (grid == null || grid.IsDisposed || fp == null || prepared == null ||
                prepared.Plan == null || prepared.Plan.Points == null)
                return;

            // Owned rows are the session's existing rows followed by this run's inserted rows;
            // position i in the list pairs with plan point i.
            var ownedRows = new System.Collections.Generic.List<int>();
            if (prepared.ExistingRowIndices != null)
                ownedRows.AddRange(prepared.ExistingRowIndices);
            if (newlyInsertedRows != null)
            {
                for (int i = 0; i < newlyInsertedRows.Count; i++)
                    ownedRows.Add(newlyInsertedRows[i]);
            }
            // If the row and plan counts differ, the pairing would be ambiguous, so only a
            // mismatch entry is logged and no refresh or restore happens.
            if (ownedRows.Count != prepared.Plan.Points.Count)
            {
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "HighPrecision.NativeImmediateV66.CardinalityMismatch", new object[]
                {
                    "ownedRows", ownedRows.Count, "planPoints", prepared.Plan.Points.Count
                });
                return;
            }

            // 与普通模式一致：生成成功即显式进入 MP 原生编辑/图面刷新路径。
            // 随后在同一次 GUI 派发中恢复 13 位坐标与观测列，
            // 若底层 MP 按默认精度重写，必须再覆盖回权威值。
            try { HighPrecisionMapOverlay.RemoveOwnOverlay(fp); }
            catch { }

            // Focus goes to the last owned row, which is normally the last point of the chain.
            int focusRow = ownedRows.Count > 0 ? ownedRows[ownedRows.Count - 1] : -1;
            // A cell still in edit mode is committed first so that FlightPlanner's row handlers
            // see final values.
            try
            {
                if (grid.IsCurrentCellInEditMode)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                    grid.EndEdit(DataGridViewDataErrorContexts.Commit);
                }
                else
                {
                    grid.EndEdit();
                }
            }
            catch { }

            // Selects the focus row and keeps the user's current column where it is valid, else
            // column 0.
            try
            {
                if (focusRow >= 0 && focusRow < grid.Rows.Count && grid.Rows[focusRow] != null && !grid.Rows[focusRow].IsNewRow)
                {
                    grid.ClearSelection();
                    grid.Rows[focusRow].Selected = true;
                    int column = grid.CurrentCell != null ? grid.CurrentCell.ColumnIndex : 0;
                    if (column < 0 || column >= grid.Columns.Count)
                        column = 0;
                    grid.CurrentCell = grid.Rows[focusRow].Cells[column];
                }
            }
            catch { }

            try
            {
                // Passing the focus row to Commands_RowEnter lets FlightPlanner process the new
                // rows as it would for a user row change.
                if (focusRow >= 0)
                    fp.Commands_RowEnter(null, new DataGridViewCellEventArgs(0, focusRow));
            }
            catch { }

            // Called with false, inside a try, like the other FlightPlanner calls here.
            try { fp.updateUndoBuffer(false); }
            catch { }

            // Picks a control with a live handle for BeginInvoke: the grid first, then the
            // FlightPlanner form.
            Control nativeInvoker = null;
            try
            {
                if (!grid.IsDisposed && grid.IsHandleCreated)
                    nativeInvoker = grid;
            }
            catch { }
            if (nativeInvoker == null)
            {
                try
                {
                    Control formInvoker = fp;
                    if (formInvoker != null && !formInvoker.IsDisposed && formInvoker.IsHandleCreated)
                        nativeInvoker = formInvoker;
                }
                catch { }
            }

            // Runs after Mission Planner's own KML rewrite. If writeKML throws, the failure is
            // logged and the restore step is skipped for this refresh.
            Action nativePublishAndRepair = () =>
            {
                try { fp.writeKML(); }
                catch (Exception ex)
                {
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "HighPrecision.NativeImmediateV66.WriteKmlFailed", new object[] { "error", ex.Message });
                    return;
                }
                // Mission Planner may rewrite coordinates at its default precision during
                // writeKML; this puts the plan's 13-decimal text and observation cells back
                // afterwards.
                RestoreHighPrecisionTruthAfterNativeRefreshV66(grid, prepared, ownedRows);
                try { grid.Invalidate(true); }
                catch { }
                try
                {
                    if (fp.MainMap != null && !fp.MainMap.IsDisposed)
                        fp.MainMap.Invalidate();
                }
                catch { }
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "HighPrecision.NativeImmediateV66.Completed", new object[]
                {
                    "ownedRowCount", ownedRows.Count, "nativeWaypointUi", true,
                    "nativeEndpointRoute", true, "hpTruthRestored", true
                });
            };

            // BeginInvoke runs the publish-and-restore on a later GUI message, after the current
            // edit chain finishes; with no usable invoker, or if BeginInvoke throws, it runs
            // synchronously.
            try
            {
                if (nativeInvoker != null && !nativeInvoker.IsDisposed && nativeInvoker.IsHandleCreated)
                    nativeInvoker.BeginInvoke(nativePublishAndRepair);
                else
                    nativePublishAndRepair();
            }
            catch { nativePublishAndRepair(); }
        }

        private static void RestoreHighPrecisionTruthAfterNativeRefreshV66(DataGridView grid,
            HighPrecisionGenerationSession.PreparedGeneration prepared,
            System.Collections.Generic.IList<int> ownedRows)
        {
            // The same row/plan cardinality rule as the caller; a mismatch restores nothing.
            if (grid == null || grid.IsDisposed || prepared == null || prepared.Plan == null ||
                prepared.Plan.Points == null || ownedRows == null || ownedRows.Count != prepared.Plan.Points.Count)
                return;
            int colLat;
            int colLng;
            int colAlt;
            // Columns are looked up again because this runs later on the GUI thread.
            if (!TryGetLatLngAltColumns(grid, out colLat, out colLng, out colAlt))
                return;
            IFormatProvider inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < ownedRows.Count; i++)
            {
                int row = ownedRows[i];
                if (row < 0 || row >= grid.Rows.Count)
                    continue;
                DataGridViewRow dataRow = grid.Rows[row];
                if (dataRow == null || dataRow.IsNewRow)
                    continue;
                WmpatHighPrecisionMathApi.ChainPoint solved = prepared.Plan.Points[i];
                // A row is rewritten only if it still holds its owned observation; rows the user
                // changed in the meantime are skipped.
                if (solved == null || !HighPrecisionGenerationSession.IsOwnedObservationIntact(grid, row,
                        colLat, colLng, colAlt, solved, HighPrecisionCoordinateDecimalsV40))
                    continue;
                if (colLat >= 0 && colLat < dataRow.Cells.Count)
                    SafeSetCellValue(dataRow.Cells[colLat], solved.LatitudeText);
                if (colLng >= 0 && colLng < dataRow.Cells.Count)
                    SafeSetCellValue(dataRow.Cells[colLng], solved.LongitudeText);
                WriteHighPrecisionStagedObservationCellsV57(grid, row, prepared, prepared.Plan, i, inv);
            }
        }

        /// <summary>
        /// 生成后提交表格编辑并强制同步 FlightPlanner 内部模型与地图。
        /// 只选中并刷新保留行，不改动其他已有航点。
        /// </summary>
        private static void ForceFlightPlannerRefreshAfterWaypointGenerate(DataGridView grid, MissionPlanner.GCSViews.FlightPlanner fp)
        {
            // -1 means no row to keep; replaced below by the last real row.
            int rowToKeep = -1;
            try
            {
                if (grid != null && !grid.IsDisposed)
                {
                    // 提交并退出所有编辑状态。这里不修改 ReadOnly，也不解除“整行锁”。
                    try
                    {
                        if (grid.IsCurrentCellInEditMode)
                        {
                            // Commit then end edit, with the Commit context, so the typed value is
                            // pushed to the cell before editing closes.
                            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                            grid.EndEdit(DataGridViewDataErrorContexts.Commit);
                        }
                        else
                        {
                            grid.EndEdit();
                        }
                    }
                    catch { }

                    // DataGridView 绑定数据源时，需要 currency manager 显式结束当前行编辑。
                    try
                    {
                        // For a data-bound grid the CurrencyManager must end its current edit;
                        // otherwise the bound source may still hold the pre-insert row state.
                        CurrencyManager cm = null;
                        if (grid.DataSource != null && grid.BindingContext != null)
                            cm = grid.BindingContext[grid.DataSource] as CurrencyManager;
                        if (cm != null)
                            cm.EndCurrentEdit();
                    }
                    catch { }

                    // 选中并停在当前行；当前行无效时停在最后一个有效航点。
                    try
                    {
                        if (grid.CurrentCell != null)
                            rowToKeep = grid.CurrentCell.RowIndex;
                    }
                    catch { }

                    // If the current row is invalid or the placeholder, the last real row is kept
                    // instead.
                    if (rowToKeep < 0 || rowToKeep >= grid.Rows.Count || grid.Rows[rowToKeep].IsNewRow)
                        rowToKeep = GetLastRealRowIndex(grid);

                    try
                    {
                        // The kept row is selected, and the current column is kept when it is
                        // valid (else column 0).
                        if (rowToKeep >= 0 && rowToKeep < grid.Rows.Count)
                        {
                            grid.ClearSelection();
                            grid.Rows[rowToKeep].Selected = true;
                            int colKeep = grid.CurrentCell != null ? grid.CurrentCell.ColumnIndex : 0;
                            if (colKeep < 0 || colKeep >= grid.Columns.Count)
                                colKeep = 0;
                            grid.CurrentCell = grid.Rows[rowToKeep].Cells[colKeep];
                        }
                    }
                    catch { }

                    try
                    {
                        // Lets FlightPlanner process the kept row as if the user had entered it.
                        if (fp != null && rowToKeep >= 0)
                            fp.Commands_RowEnter(null, new DataGridViewCellEventArgs(0, rowToKeep));
                    }
                    catch { }

                    try
                    {
                        if (fp != null)
                            fp.updateUndoBuffer(false);
                    }
                    catch { }

                    try { grid.Invalidate(true); } catch { }
                }
            }
            catch { }

            // 延后一次 GUI 消息：先让 MP 结束自己的编辑链路，
            // 然后由 Mission Planner 自身重新写 KML 并绘制轨迹。
            ScheduleDeferredFlightPlannerPaint(grid, fp);
        }

        private static void ScheduleDeferredFlightPlannerPaint(DataGridView grid, MissionPlanner.GCSViews.FlightPlanner fp)
        {
            // Chooses the first control with a live handle: the grid, then the FlightPlanner form,
            // then the main window.
            Control ui = null;
            try { if (grid != null && !grid.IsDisposed && grid.IsHandleCreated) ui = grid; } catch { }
            if (ui == null)
            {
                try { var f = fp; if (f != null && !f.IsDisposed && f.IsHandleCreated) ui = f; } catch { }
            }
            if (ui == null)
            {
                try { var main = MissionPlanner.MainV2.instance; if (main != null && !main.IsDisposed && main.IsHandleCreated) ui = main; } catch { }
            }

            // The repaint rewrites KML and invalidates FlightPlanner and the main window; each
            // part is wrapped so one failure does not stop the rest.
            Action repaint = () =>
            {
                // 生成后只请求 MP 地图图层重新读取当前数据。
                try { if (fp != null) fp.writeKML(); } catch { }
                try { var f = fp; if (f != null && !f.IsDisposed) f.Invalidate(true); } catch { }
                try { var main = MissionPlanner.MainV2.instance; if (main != null && !main.IsDisposed) main.Invalidate(true); } catch { }
            };

            // Deferred through BeginInvoke when possible; otherwise, or if posting throws, the
            // repaint runs immediately.
            try
            {
                if (ui != null && !ui.IsDisposed && ui.IsHandleCreated)
                    ui.BeginInvoke(repaint);
                else
                    repaint();
            }
            catch
            {
                try { repaint(); } catch { }
            }
        }

        private static int GetLastRealRowIndex(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed)
                return -1;
            // Scans from the bottom, skipping the new-row placeholder; an exception on a row just
            // moves to the next one up.
            for (int i = grid.Rows.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (!grid.Rows[i].IsNewRow)
                        return i;
                }
                catch { }
            }
            return -1;
        }

        private static bool TryReadHome(out double lat, out double lon, out double alt)
        {
            // Outputs are zeroed so a false return leaves defined values.
            lat = lon = alt = 0.0;
            try
            {
                // Without a connected port or current state there is no Home.
                MissionPlanner.CurrentState cs = MissionPlanner.MainV2.comPort != null ? MissionPlanner.MainV2.comPort.MAV.cs : null;
                if (cs == null)
                    return false;

                double homeLat = 0.0;
                double homeLng = 0.0;
                double homeAlt = 0.0;
                bool found = false;
                // The planned Home location is preferred; the vehicle's reported Home is used only
                // when the planned one is missing or out of range. An exact 0/0 passes here, so
                // callers test the sentinel themselves.
                if (cs.PlannedHomeLocation != null && IsValidLatLng(cs.PlannedHomeLocation.Lat, cs.PlannedHomeLocation.Lng))
                {
                    homeLat = cs.PlannedHomeLocation.Lat;
                    homeLng = cs.PlannedHomeLocation.Lng;
                    homeAlt = cs.PlannedHomeLocation.Alt;
                    found = true;
                }
                else if (cs.HomeLocation != null && IsValidLatLng(cs.HomeLocation.Lat, cs.HomeLocation.Lng))
                {
                    homeLat = cs.HomeLocation.Lat;
                    homeLng = cs.HomeLocation.Lng;
                    homeAlt = cs.HomeLocation.Alt;
                    found = true;
                }

                if (!found)
                    return false;

                lat = homeLat;
                lon = homeLng;
                alt = homeAlt;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static int ComputeSafeInsertIndex(DataGridView grid, int insertAtZeroBased)
        {
            // The placeholder row is not counted. With 5 rows including the placeholder, realCount
            // is 4: a request of 10 becomes 4 (append) and -2 becomes 0.
            int realCount = grid.Rows.Count - (grid.AllowUserToAddRows ? 1 : 0);
            return Math.Max(0, Math.Min(insertAtZeroBased, Math.Max(0, realCount)));
        }

        private static bool InsertGeneratedWaypointDirect(DataGridView grid, MissionPlanner.GCSViews.FlightPlanner fp, int insertAtZeroBased,
            int colLat, int colLng, int colAlt, double lat, double lng, double alt, int decimals, IFormatProvider inv, out int insertedIndex)
        {
            // -1 until a row is actually inserted.
            insertedIndex = -1;
            if (grid == null || grid.IsDisposed)
                return false;

            try
            {
                try
                {
                    // Commit then end edit, so a pending user edit reaches its cell before rows
                    // shift.
                    if (grid.IsCurrentCellInEditMode)
                    {
                        grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                        grid.EndEdit(DataGridViewDataErrorContexts.Commit);
                    }
                    else
                    {
                        grid.EndEdit();
                    }
                }
                catch { }

                // The requested index is clamped so the new row never lands after the placeholder
                // row.
                insertedIndex = ComputeSafeInsertIndex(grid, insertAtZeroBased);
                grid.Rows.Insert(insertedIndex, 1);
                // Writes the command, zeroed params, coordinates and altitude into the row just
                // inserted.
                SafeWriteGeneratedWaypointRow(grid, insertedIndex, colLat, colLng, colAlt, lat, lng, alt, decimals, inv);

                try
                {
                    // Moving selection and the current cell to the new row's latitude cell is what
                    // lets the RowEnter call below refer to this row.
                    if (insertedIndex >= 0 && insertedIndex < grid.Rows.Count && colLat >= 0)
                    {
                        grid.ClearSelection();
                        grid.Rows[insertedIndex].Selected = true;
                        grid.CurrentCell = grid.Rows[insertedIndex].Cells[colLat];
                    }
                }
                catch { }

                try
                {
                    // For a data-bound grid, ends the CurrencyManager's current edit so the bound
                    // list records the new row.
                    CurrencyManager cm = null;
                    if (grid.DataSource != null && grid.BindingContext != null)
                        cm = grid.BindingContext[grid.DataSource] as CurrencyManager;
                    if (cm != null)
                        cm.EndCurrentEdit();
                }
                catch { }

                try
                {
                    // Raises FlightPlanner's row-enter handling for the new row so that it
                    // processes it like a user-entered point.
                    if (fp != null)
                        fp.Commands_RowEnter(null, new DataGridViewCellEventArgs(0, insertedIndex));
                }
                catch { }

                try { grid.InvalidateRow(insertedIndex); } catch { }
                try { grid.Invalidate(true); } catch { }
                return true;
            }
            catch
            {
                // Any exception from the insert or the write is reported as false.
                return false;
            }
        }

        private static bool InsertGeneratedWaypointDirectHighPrecisionV40(DataGridView grid, MissionPlanner.GCSViews.FlightPlanner fp, int insertAtZeroBased,
            int colLat, int colLng, int colAlt, string latText, string lngText, double alt, IFormatProvider inv, out int insertedIndex)
        {
            // Both texts must already have exactly 13 decimals; otherwise nothing is inserted.
            insertedIndex = -1;
            if (grid == null || grid.IsDisposed || !IsHighPrecisionCoordinateTextV40(latText) || !IsHighPrecisionCoordinateTextV40(lngText))
                return false;

            try
            {
                try
                {
                    if (grid.IsCurrentCellInEditMode)
                    {
                        grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                        grid.EndEdit(DataGridViewDataErrorContexts.Commit);
                    }
                    else
                    {
                        grid.EndEdit();
                    }
                }
                catch { }

                insertedIndex = ComputeSafeInsertIndex(grid, insertAtZeroBased);
                grid.Rows.Insert(insertedIndex, 1);
                // Writes the text as-is, so the grid holds exactly the plan's digits.
                SafeWriteHighPrecisionGeneratedWaypointRowV40(grid, insertedIndex, colLat, colLng, colAlt, latText, lngText, alt, inv);

                try
                {
                    if (insertedIndex >= 0 && insertedIndex < grid.Rows.Count && colLat >= 0)
                    {
                        grid.ClearSelection();
                        grid.Rows[insertedIndex].Selected = true;
                        grid.CurrentCell = grid.Rows[insertedIndex].Cells[colLat];
                    }
                }
                catch { }

                try
                {
                    CurrencyManager cm = null;
                    if (grid.DataSource != null && grid.BindingContext != null)
                        cm = grid.BindingContext[grid.DataSource] as CurrencyManager;
                    if (cm != null)
                        cm.EndCurrentEdit();
                }
                catch { }

                try
                {
                    if (fp != null)
                        fp.Commands_RowEnter(null, new DataGridViewCellEventArgs(0, insertedIndex));
                }
                catch { }

                try { grid.InvalidateRow(insertedIndex); } catch { }
                try { grid.Invalidate(true); } catch { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void SafeWriteHighPrecisionGeneratedWaypointRowV40(DataGridView grid, int rowIndex,
            int colLat, int colLng, int colAlt, string latText, string lngText, double alt, IFormatProvider inv)
        {
            // Bad rows and the placeholder row are ignored without error.
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;
            DataGridViewRow row = grid.Rows[rowIndex];
            if (row == null || row.IsNewRow)
                return;
            // Unlike the bad-row case, malformed text throws, so callers' try/catch blocks see the
            // contract failure.
            if (!IsHighPrecisionCoordinateTextV40(latText) || !IsHighPrecisionCoordinateTextV40(lngText))
                throw new InvalidOperationException("High precision coordinate contract requires exactly 13 decimal places.");

            // Order matters: the command is set to waypoint and the params cleared before the
            // coordinates, so the row is a plain waypoint when the coordinates land.
            ForceGeneratedWaypointCommand(grid, row);
            ClearGeneratedWaypointParams(grid, row);
            if (colLat >= 0 && colLat < row.Cells.Count)
                SafeSetCellValue(row.Cells[colLat], latText);
            if (colLng >= 0 && colLng < row.Cells.Count)
                SafeSetCellValue(row.Cells[colLng], lngText);
            WriteAltitudeCell(grid, rowIndex, colAlt, alt, inv);
        }

        private static void WriteHighPrecisionStagedObservationCellsV57(DataGridView grid, int rowIndex,
            HighPrecisionGenerationSession.PreparedGeneration prepared,
            WmpatHighPrecisionMathApi.ChainResult plan, int planIndex, IFormatProvider inv)
        {
            // Any missing input or out-of-range index makes this a no-op.
            if (grid == null || grid.IsDisposed || prepared == null || plan == null || plan.Points == null ||
                planIndex < 0 || planIndex >= plan.Points.Count || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;
            DataGridViewRow row = grid.Rows[rowIndex];
            if (row == null || row.IsNewRow)
                return;
            WmpatHighPrecisionMathApi.ChainPoint point = plan.Points[planIndex];
            if (point == null)
                return;

            // The previous altitude is the session origin's altitude for plan point 0 and the
            // preceding plan point's altitude otherwise; both altitudes go through
            // MpUnitCompatibility.AltitudeDisplayToMeters before subtracting.
            double previousAltM = MpUnitCompatibility.AltitudeDisplayToMeters(planIndex == 0 ? prepared.OriginAltitude : plan.Points[planIndex - 1].Altitude);
            double heightM = MpUnitCompatibility.AltitudeDisplayToMeters(point.Altitude) - previousAltM;
            // Uses the requested leg length, not a distance recomputed from the written
            // coordinates, so the table shows exactly what was asked for.
            double distanceM = Math.Abs(point.RequestedDistanceMeters);
            double grad = 0.0;
            // Grade is rise over run: 10 m of climb over 100 m gives 0.1, shown as "10.0" percent,
            // with an angle of atan(0.1) ≈ 5.7°. Zero or near-zero distance leaves both at 0.
            if (IsFinite(distanceM) && distanceM > 1e-12 && IsFinite(heightM))
                grad = heightM / distanceM;
            double angleDeg = IsFinite(grad) ? Math.Atan(grad) * 180.0 / Math.PI : 0.0;
            double displayDistance = MpUnitCompatibility.DistanceMetersToDisplay(distanceM);
            // AZ is the requested bearing folded into [0, 360) and formatted with no decimals, so
            // 359.6 displays as "360".
            double azimuth = NormalizeHeading(point.RequestedBearingDegrees);

            // Columns are found by substring like the others; any column not found is skipped.
            int colGrad = FindColumnIndex(grid, new[] { "Grad", "gradient", "坡度" });
            int colAngle = FindColumnIndex(grid, new[] { "Angle", "角度", "坡角" });
            int colDist = FindColumnIndex(grid, new[] { "Dist", "distance", "距离" });
            int colAz = FindColumnIndex(grid, new[] { "AZ", "azimuth", "方位" });
            if (colGrad >= 0 && colGrad < row.Cells.Count)
                SafeSetCellValue(row.Cells[colGrad], (grad * 100.0).ToString("0.0", inv));
            if (colAngle >= 0 && colAngle < row.Cells.Count)
                SafeSetCellValue(row.Cells[colAngle], angleDeg.ToString("0.0", inv));
            if (colDist >= 0 && colDist < row.Cells.Count)
                SafeSetCellValue(row.Cells[colDist], displayDistance.ToString("0.0", inv));
            if (colAz >= 0 && colAz < row.Cells.Count)
                SafeSetCellValue(row.Cells[colAz], azimuth.ToString("0", inv));

            // Repaints only this row.
            try { grid.InvalidateRow(rowIndex); } catch { }

            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "HighPrecision.StagedListObservationV57", new object[]
            {
                "rowIndex", rowIndex, "planIndex", planIndex,
                "bearingDeg", point.RequestedBearingDegrees, "distanceM", point.RequestedDistanceMeters,
                "displayDistance", displayDistance, "heightM", heightM,
                "gradPercent", grad * 100.0, "angleDeg", angleDeg,
                "azDisplay", azimuth.ToString("0", inv)
            });
        }

        internal static bool TryApplyHighPrecisionDeletionRebuildV63(DataGridView grid,
            HighPrecisionGenerationSession.DeletionRebuildResult rebuild, out string failure)
        {
            // Every failure path sets a message for the caller.
            failure = null;
            if (grid == null || grid.IsDisposed || rebuild == null || rebuild.Plan == null || rebuild.RowIndices == null || rebuild.Plan.Points == null)
            {
                failure = "HighPrecision deletion rebuild input is invalid.";
                return false;
            }
            // Row i must pair with plan point i, so the counts must be equal.
            if (rebuild.RowIndices.Count != rebuild.Plan.Points.Count)
            {
                failure = "HighPrecision deletion rebuild row/plan cardinality mismatch.";
                return false;
            }
            int colLat;
            int colLng;
            int colAlt;
            if (!TryGetLatLngAltColumns(grid, out colLat, out colLng, out colAlt))
            {
                failure = "HighPrecision deletion rebuild cannot locate Lat/Lng/Alt columns.";
                return false;
            }
            IFormatProvider inv = CultureInfo.InvariantCulture;
            // A minimal context whose only purpose is to supply the origin altitude for plan point
            // 0's grade.
            var observationContext = new HighPrecisionGenerationSession.PreparedGeneration { OriginAltitude = rebuild.OriginAltitude };
            try
            {
                // Rows are rewritten in plan order; a missing row or a null point stops the loop
                // with a failure message.
                for (int i = 0; i < rebuild.RowIndices.Count; i++)
                {
                    int row = rebuild.RowIndices[i];
                    if (row < 0 || row >= grid.Rows.Count || grid.Rows[row] == null || grid.Rows[row].IsNewRow)
                    {
                        failure = "HighPrecision deletion rebuild lost an owned row at index " + row.ToString(CultureInfo.InvariantCulture) + ".";
                        return false;
                    }
                    WmpatHighPrecisionMathApi.ChainPoint point = rebuild.Plan.Points[i];
                    if (point == null)
                    {
                        failure = "HighPrecision deletion rebuild contains a null mother point.";
                        return false;
                    }
                    // Coordinates, command, params and altitude are written first, then the
                    // derived columns.
                    SafeWriteHighPrecisionGeneratedWaypointRowV40(grid, row, colLat, colLng, colAlt,
                        point.LatitudeText, point.LongitudeText, point.Altitude, inv);
                    WriteHighPrecisionStagedObservationCellsV57(grid, row, observationContext, rebuild.Plan, i, inv);
                }
                try { grid.Invalidate(true); } catch { }
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "HighPrecision.SingleDeleteRebuildV63", new object[]
                {
                    "removedPlanIndex", rebuild.RemovedPlanIndex, "remainingCount", rebuild.Plan.Points.Count, "nativeRecompute", false
                });
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        internal static bool TryApplyHighPrecisionMovementV65(DataGridView grid,
            HighPrecisionGenerationSession.MovementRebuildResult rebuild, out string failure)
        {
            // Same validation as the deletion rebuild, including the rule that row and plan counts
            // must be equal.
            failure = null;
            if (grid == null || grid.IsDisposed || rebuild == null || rebuild.Plan == null || rebuild.RowIndices == null ||
                rebuild.Plan.Points == null || rebuild.RowIndices.Count != rebuild.Plan.Points.Count)
            {
                failure = "HighPrecision movement rebuild input is invalid.";
                return false;
            }
            int colLat;
            int colLng;
            int colAlt;
            if (!TryGetLatLngAltColumns(grid, out colLat, out colLng, out colAlt))
            {
                failure = "HighPrecision movement rebuild cannot locate Lat/Lng/Alt columns.";
                return false;
            }
            IFormatProvider inv = CultureInfo.InvariantCulture;
            // As in the deletion rebuild, this context only supplies the origin altitude for the
            // first grade.
            var observationContext = new HighPrecisionGenerationSession.PreparedGeneration { OriginAltitude = rebuild.OriginAltitude };
            try
            {
                // Same positional pairing as the deletion rebuild: row i receives plan point i.
                for (int i = 0; i < rebuild.RowIndices.Count; i++)
                {
                    int row = rebuild.RowIndices[i];
                    if (row < 0 || row >= grid.Rows.Count || grid.Rows[row] == null || grid.Rows[row].IsNewRow)
                    {
                        failure = "HighPrecision movement rebuild lost an owned row at index " + row.ToString(CultureInfo.InvariantCulture) + ".";
                        return false;
                    }
                    WmpatHighPrecisionMathApi.ChainPoint point = rebuild.Plan.Points[i];
                    if (point == null)
                    {
                        failure = "HighPrecision movement rebuild contains a null mother point.";
                        return false;
                    }
                    SafeWriteHighPrecisionGeneratedWaypointRowV40(grid, row, colLat, colLng, colAlt,
                        point.LatitudeText, point.LongitudeText, point.Altitude, inv);
                    WriteHighPrecisionStagedObservationCellsV57(grid, row, observationContext, rebuild.Plan, i, inv);
                }
                try { grid.Invalidate(true); } catch { }
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "HighPrecision.InteractiveMoveV65", new object[]
                {
                    "movedPlanIndex", rebuild.MovedPlanIndex, "ownedCount", rebuild.Plan.Points.Count, "nativeRecompute", false
                });
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        private static DataGridViewRow InsertWaypointFallbackHighPrecisionV40(DataGridView grid, int insertAtZeroBased,
            int colLat, int colLng, int colAlt, string latText, string lngText, double alt, IFormatProvider inv)
        {
            // A null grid throws here, whereas the direct route reports false.
            if (grid == null)
                throw new ArgumentNullException("grid");
            // Clamped to the real-row range, like the direct route.
            int insertAt = ComputeSafeInsertIndex(grid, insertAtZeroBased);
            try { grid.EndEdit(); } catch { }
            grid.Rows.Insert(insertAt, 1);
            // The row object is captured before writing, and that object is what the caller uses
            // for its index.
            DataGridViewRow row = grid.Rows[insertAt];
            SafeWriteHighPrecisionGeneratedWaypointRowV40(grid, insertAt, colLat, colLng, colAlt, latText, lngText, alt, inv);
            return row;
        }

        private static bool TryVerifyHighPrecisionInsertedCoordinateV40(DataGridView grid, int rowIndex, int colLat, int colLng,
            string expectedLatText, string expectedLngText, out double actualLat, out double actualLng, out double errorMeters)
        {
            // NaN outputs and infinite error mark the failure cases.
            actualLat = double.NaN;
            actualLng = double.NaN;
            errorMeters = double.PositiveInfinity;
            // Bad indices and expected text that does not have exactly 13 decimals fail before the
            // cells are read.
            if (grid == null || grid.IsDisposed || rowIndex < 0 || rowIndex >= grid.Rows.Count || colLat < 0 || colLng < 0 ||
                colLat >= grid.Rows[rowIndex].Cells.Count || colLng >= grid.Rows[rowIndex].Cells.Count ||
                !IsHighPrecisionCoordinateTextV40(expectedLatText) || !IsHighPrecisionCoordinateTextV40(expectedLngText))
                return false;

            // Cell values are read back as invariant text, so a cell that Mission Planner turned
            // into a double or reformatted will not match.
            string liveLat = Convert.ToString(grid.Rows[rowIndex].Cells[colLat].Value, CultureInfo.InvariantCulture);
            string liveLng = Convert.ToString(grid.Rows[rowIndex].Cells[colLng].Value, CultureInfo.InvariantCulture);
            // Ordinal text equality: "30.1000000000000" against "30.1" fails even though the
            // numbers are equal.
            if (!string.Equals(liveLat, expectedLatText, StringComparison.Ordinal) ||
                !string.Equals(liveLng, expectedLngText, StringComparison.Ordinal))
                return false;

            double expectedLat;
            double expectedLng;
            // Both texts must also parse, with the parsed values exactly equal.
            if (!double.TryParse(expectedLatText, NumberStyles.Float, CultureInfo.InvariantCulture, out expectedLat) ||
                !double.TryParse(expectedLngText, NumberStyles.Float, CultureInfo.InvariantCulture, out expectedLng) ||
                !double.TryParse(liveLat, NumberStyles.Float, CultureInfo.InvariantCulture, out actualLat) ||
                !double.TryParse(liveLng, NumberStyles.Float, CultureInfo.InvariantCulture, out actualLng))
                return false;
            if (actualLat != expectedLat || actualLng != expectedLng)
                return false;

            // The error is recomputed for logging, and success requires it to be exactly zero.
            errorMeters = MpHaversineDistanceMetersV23(expectedLat, expectedLng, actualLat, actualLng);
            return errorMeters == 0.0;
        }

        private static bool TryVerifyInsertedWaypointCoordinate(DataGridView grid, int rowIndex, int colLat, int colLng,
            double expectedLat, double expectedLng, out double actualLat, out double actualLng, out double errorMeters)
        {
            // NaN outputs and infinite error mark the failure cases.
            actualLat = double.NaN;
            actualLng = double.NaN;
            errorMeters = double.PositiveInfinity;
            if (grid == null || grid.IsDisposed || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return false;
            // The read-back must parse, be in range and not be exactly 0/0.
            if (!TryReadGridLatLon(grid, rowIndex, colLat, colLng, out actualLat, out actualLng) ||
                !IsValidLatLng(actualLat, actualLng) || IsMpZeroCoordinateSentinel(actualLat, actualLng))
                return false;
            // 0.02 m tolerance between the solved point and what the grid holds after the write.
            errorMeters = MpHaversineDistanceMetersV23(expectedLat, expectedLng, actualLat, actualLng);
            return IsFinite(errorMeters) && errorMeters <= 0.02;
        }

        private static void TryRemoveGeneratedRow(DataGridView grid, int rowIndex)
        {
            // Bad indices are ignored, so callers can pass -1 from a failed insert.
            if (grid == null || grid.IsDisposed || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;
            try
            {
                // The placeholder row is never removed; any exception from RemoveAt is swallowed.
                DataGridViewRow row = grid.Rows[rowIndex];
                if (row != null && !row.IsNewRow)
                    grid.Rows.RemoveAt(rowIndex);
            }
            catch { }
        }

        private static void SafeWriteGeneratedWaypointRow(DataGridView grid, int rowIndex, int colLat, int colLng, int colAlt,
            double lat, double lng, double alt, int decimals, IFormatProvider inv)
        {
            // Bad rows and the placeholder row are ignored.
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;
            DataGridViewRow row = grid.Rows[rowIndex];
            if (row == null || row.IsNewRow)
                return;

            ForceGeneratedWaypointCommand(grid, row);
            ClearGeneratedWaypointParams(grid, row);
            // Coordinates are written as "R" round-trip invariant text, e.g. 30.123 becomes
            // "30.123".
            if (colLat >= 0 && colLat < row.Cells.Count)
                SafeSetCellValue(row.Cells[colLat], lat.ToString("R", inv));
            if (colLng >= 0 && colLng < row.Cells.Count)
                SafeSetCellValue(row.Cells[colLng], lng.ToString("R", inv));
            WriteAltitudeCell(grid, rowIndex, colAlt, alt, inv);
        }

        private static void ForceGeneratedWaypointCommand(DataGridView grid, DataGridViewRow row)
        {
            // A grid without a command column leaves the command unchanged.
            int colCmd = FindColumnIndex(grid, new[] { "command", "cmd", "命令" });
            if (colCmd < 0 || colCmd >= row.Cells.Count)
                return;
            // The candidates are tried in order: the numeric ID 16 first, then its names; for a
            // combo cell the first candidate that matches an item is used.
            SafeSetCellValue(row.Cells[colCmd], 16, "16", "WAYPOINT", "NAV_WAYPOINT", "MAV_CMD_NAV_WAYPOINT");
        }

        private static void ClearGeneratedWaypointParams(DataGridView grid, DataGridViewRow row)
        {
            // All four params are set to "0"; each missing column is skipped.
            SetParamCell(grid, row, new[] { "p1", "param1" }, "0");
            SetParamCell(grid, row, new[] { "p2", "param2" }, "0");
            SetParamCell(grid, row, new[] { "p3", "param3" }, "0");
            SetParamCell(grid, row, new[] { "p4", "param4" }, "0");
        }

        private static void SetParamCell(DataGridView grid, DataGridViewRow row, string[] keys, string value)
        {
            // Missing columns are skipped.
            int col = FindColumnIndex(grid, keys);
            if (col < 0 || col >= row.Cells.Count)
                return;
            SafeSetCellValue(row.Cells[col], value);
        }

        private static bool SafeSetCellValue(DataGridViewCell cell, params object[] values)
        {
            // Nothing to write counts as failure.
            if (cell == null || values == null || values.Length == 0)
                return false;

            // For a combo cell, the item object itself must be assigned, so each candidate is
            // matched against the items first.
            var combo = cell as DataGridViewComboBoxCell;
            if (combo != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    object matched;
                    if (TryMatchComboItem(combo, values[i], out matched))
                    {
                        try
                        {
                            cell.Value = matched;
                            return true;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }

            // Direct assignment is tried for each candidate in turn; the first that does not throw
            // wins. A combo cell with no matching item also reaches this loop.
            for (int i = 0; i < values.Length; i++)
            {
                try
                {
                    cell.Value = values[i];
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        private static bool TryMatchComboItem(DataGridViewComboBoxCell cell, object candidate, out object matched)
        {
            matched = null;
            // Null or blank candidates never match.
            if (cell == null || candidate == null)
                return false;
            string candidateText = Convert.ToString(candidate, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(candidateText))
                return false;
            // Items are scanned in list order; the first match is returned.
            for (int i = 0; i < cell.Items.Count; i++)
            {
                object item = cell.Items[i];
                if (item == null)
                    continue;
                string itemText = item.ToString();
                if (!string.IsNullOrWhiteSpace(itemText) && StringEqualsWaypointCandidate(itemText, candidateText))
                {
                    matched = item;
                    return true;
                }
            }
            return false;
        }

        private static bool StringEqualsWaypointCandidate(string itemText, string candidateText)
        {
            if (string.IsNullOrWhiteSpace(itemText) || string.IsNullOrWhiteSpace(candidateText))
                return false;
            // Exact case-insensitive match after trimming.
            string item = itemText.Trim();
            string candidate = candidateText.Trim();
            if (string.Equals(item, candidate, StringComparison.OrdinalIgnoreCase))
                return true;

            // Spaces, underscores and hyphens are removed before comparing, so "NAV_WAYPOINT"
            // matches "NAV WAYPOINT" and "navwaypoint".
            string itemCompact = item.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
            string candidateCompact = candidate.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
            if (string.Equals(itemCompact, candidateCompact, StringComparison.OrdinalIgnoreCase))
                return true;

            // The numeric candidate 16 also matches any item whose text contains WAYPOINT.
            if (candidateCompact == "16" &&
                (itemCompact == "16" || itemCompact.IndexOf("WAYPOINT", StringComparison.OrdinalIgnoreCase) >= 0))
                return true;

            // Any candidate containing WAYPOINT matches any item containing WAYPOINT, so the first
            // such item in list order is chosen.
            if (candidateCompact.IndexOf("WAYPOINT", StringComparison.OrdinalIgnoreCase) >= 0 &&
                itemCompact.IndexOf("WAYPOINT", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        private static DataGridViewRow InsertWaypointFallback(DataGridView grid, int insertAtZeroBased,
            int colLat, int colLng, int colAlt, double lat, double lng, double alt, int decimals, IFormatProvider inv)
        {
            // Same behavior as the high-precision fallback, but writes round-trip doubles.
            if (grid == null)
                throw new ArgumentNullException("grid");
            int insertAt = ComputeSafeInsertIndex(grid, insertAtZeroBased);
            try { grid.EndEdit(); } catch { }
            grid.Rows.Insert(insertAt, 1);
            DataGridViewRow row = grid.Rows[insertAt];
            SafeWriteGeneratedWaypointRow(grid, insertAt, colLat, colLng, colAlt, lat, lng, alt, decimals, inv);
            return row;
        }

        private static int FindColumnIndex(DataGridView grid, string[] keys)
        {
            // A null grid means no column.
            if (grid == null)
                return -1;
            // Scans columns left to right and, for each, tests name, header and data property
            // against every key, so the leftmost column containing any key wins.
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                DataGridViewColumn column = grid.Columns[i];
                string name = (column.Name ?? "").ToLowerInvariant();
                string header = (column.HeaderText ?? "").ToLowerInvariant();
                string dataProperty = (column.DataPropertyName ?? "").ToLowerInvariant();
                foreach (string key in keys)
                {
                    if (string.IsNullOrEmpty(key))
                        continue;
                    string k = key.ToLowerInvariant();
                    if (name.Contains(k) || header.Contains(k) || dataProperty.Contains(k))
                        return i;
                }
            }
            return -1;
        }

        private static bool TryReadGridLatLon(DataGridView grid, int rowIndex, int colLat, int colLng, out double lat, out double lng)
        {
            // Outputs are zeroed so failure leaves defined values.
            lat = lng = 0.0;
            try
            {
                // A bad row index throws and is reported as false. Text is normalized first, then
                // parsed with NumberStyles.Any and the invariant culture.
                DataGridViewRow row = grid.Rows[rowIndex];
                string latText = NormalizeNumberString(GetCellString(row, colLat));
                string lngText = NormalizeNumberString(GetCellString(row, colLng));
                if (!double.TryParse(latText, NumberStyles.Any, CultureInfo.InvariantCulture, out lat))
                    return false;
                if (!double.TryParse(lngText, NumberStyles.Any, CultureInfo.InvariantCulture, out lng))
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static double TryReadGridAlt(DataGridView grid, int rowIndex, int colAlt)
        {
            // Every failure, and a missing altitude column, yields 0.0, which callers cannot tell
            // apart from a real zero altitude.
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count || colAlt < 0)
                return 0.0;
            try
            {
                double alt;
                if (double.TryParse(NormalizeNumberString(GetCellString(grid.Rows[rowIndex], colAlt)), NumberStyles.Any, CultureInfo.InvariantCulture, out alt))
                    return alt;
            }
            catch { }
            return 0.0;
        }

        private static string GetCellString(DataGridViewRow row, int colIndex)
        {
            // A null cell value becomes an empty string, which then fails to parse.
            if (row == null || colIndex < 0 || colIndex >= row.Cells.Count)
                return string.Empty;
            object value = row.Cells[colIndex].Value;
            if (value != null)
                return value.ToString();
            return string.Empty;
        }

        private static string NormalizeNumberString(string s)
        {
            // Blank input becomes empty and fails to parse downstream.
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;
            s = s.Trim();
            // A full-width comma is turned into an ASCII comma so that the rules below handle
            // both.
            s = s.Replace('，', ',');
            // With no dot and exactly one comma, the comma is a decimal separator: "30,5" becomes
            // "30.5".
            if (s.IndexOf('.') < 0 && s.Split(new[] { ',' }).Length == 2)
                s = s.Replace(',', '.');
            // Spaces are removed and any remaining commas become dots, so text with both dots and
            // commas, such as "30.1,2", becomes "30.1.2" and fails to parse.
            s = s.Replace(" ", string.Empty).Replace(",", ".");
            return s;
        }

        private static bool IsValidLatLng(double lat, double lng)
        {
            // NaN and infinity are invalid.
            if (!IsFinite(lat) || !IsFinite(lng))
                return false;
            // Inclusive limits with no tolerance, unlike IsWithinMpMapBoundsNoWrapV27, which
            // allows a 1e-12° margin.
            return lat >= MpMapMinLatDegV27 && lat <= MpMapMaxLatDegV27 && lng >= MpMapMinLngDegV27 && lng <= MpMapMaxLngDegV27;
        }

        private static bool IsMpZeroCoordinateSentinel(double lat, double lng)
        {
            // Exact comparison, so -0.0 also counts, while 1e-15 does not.
            return lat == 0.0 && lng == 0.0;
        }

        private static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static int Clamp(int v, int lo, int hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private static int EffectiveCoordinateDecimals(int requested)
        {
            // Values below 12 are raised to 12, and values above 15 are lowered to 15 by the
            // clamp.
            if (requested < CommercialCoordinateDecimals)
                requested = CommercialCoordinateDecimals;
            return Clamp(requested, CommercialCoordinateDecimals, MaxCoordinateDecimals);
        }

        private static double Normalize360(double deg)
        {
            // Non-finite input becomes 0.
            if (double.IsNaN(deg) || double.IsInfinity(deg))
                return 0.0;
            // C# % keeps the dividend's sign, so -30 % 360 is -30 and the next step turns it into
            // 330; 720 becomes 0.
            deg %= 360.0;
            if (deg < 0.0)
                deg += 360.0;
            return deg;
        }

        private static double NormalizeHeading(double h)
        {
            // Alias kept for call sites; identical to Normalize360.
            return Normalize360(h);
        }

        // 高精度网格用 y 正北、x 正东；最终球面 MP 正北是 0°、正东是 90°。
        private static void BeginOrContinueHighPrecisionChainV40(DataGridView grid, int baseRowIndex,
            double baseLatDeg, double baseLngDeg,
            out double originLatDeg, out double originLngDeg, out decimal currentNorthM, out decimal currentEastM)
        {
            // Continue-or-reset is decided and written under the high-precision lock, so the check
            // and the update happen together.
            lock (HighPrecisionChainLockV40)
            {
                DataGridViewRow baseRow = null;
                // The base row reference is captured only for a real, non-placeholder row; a Home
                // base leaves it null, which never matches the recorded row.
                if (grid != null && !grid.IsDisposed && baseRowIndex >= 0 && baseRowIndex < grid.Rows.Count)
                {
                    DataGridViewRow row = grid.Rows[baseRowIndex];
                    if (row != null && !row.IsNewRow)
                        baseRow = row;
                }

                bool sameGrid = object.ReferenceEquals(_highPrecisionOwnerGridV40, grid);
                bool previousGeneratedRow = _highPrecisionLastRowV40 != null && object.ReferenceEquals(_highPrecisionLastRowV40, baseRow);
                bool sameCoordinate = _highPrecisionChainValidV40 && baseLatDeg == _highPrecisionLastLatV40 && baseLngDeg == _highPrecisionLastLngV40;
                // Continuing requires a valid chain, the same grid, the same row object as the
                // last write, and exactly equal coordinates.
                if (_highPrecisionChainValidV40 && sameGrid && previousGeneratedRow && sameCoordinate)
                {
                    originLatDeg = _highPrecisionOriginLatV40;
                    originLngDeg = _highPrecisionOriginLngV40;
                    currentNorthM = _highPrecisionNorthV40;
                    currentEastM = _highPrecisionEastV40;
                    // A continued session without an id receives one here, so the log always has
                    // an id.
                    if (string.IsNullOrEmpty(_highPrecisionSessionIdV40))
                        _highPrecisionSessionIdV40 = Guid.NewGuid().ToString("N");
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.HighPrecisionSession.ContinueV41", new object[]
                    {
                        "schema", "high-precision-mp-sphere-contract-v41",
                        "sessionId", _highPrecisionSessionIdV40, "revision", _highPrecisionSessionRevisionV40,
                        "originLat", originLatDeg, "originLng", originLngDeg,
                        "baseRowIndex", baseRowIndex,
                        "northM", currentNorthM.ToString(CultureInfo.InvariantCulture),
                        "eastM", currentEastM.ToString(CultureInfo.InvariantCulture),
                        "segmentCount", _highPrecisionSegmentsV41.Count
                    });
                    return;
                }
                string canonicalLatText = null;
                string canonicalLngText = null;
                // The origin is rounded to 13 decimals so that later steps project from the same
                // value the grid shows; if rounding fails, the raw base is used.
                if (!TryCanonicalizeHighPrecisionCoordinateV40(baseLatDeg, out originLatDeg, out canonicalLatText) ||
                    !TryCanonicalizeHighPrecisionCoordinateV40(baseLngDeg, out originLngDeg, out canonicalLngText))
                {
                    originLatDeg = baseLatDeg;
                    originLngDeg = baseLngDeg;
                }
                // A new session starts with zero offsets and clears recorded legs and any staged
                // closure.
                currentNorthM = 0.0M;
                currentEastM = 0.0M;
                _highPrecisionChainValidV40 = true;
                _highPrecisionOriginLatV40 = originLatDeg;
                _highPrecisionOriginLngV40 = originLngDeg;
                _highPrecisionNorthV40 = 0.0M;
                _highPrecisionEastV40 = 0.0M;
                _highPrecisionLastLatV40 = originLatDeg;
                _highPrecisionLastLngV40 = originLngDeg;
                _highPrecisionOwnerGridV40 = grid;
                _highPrecisionLastRowV40 = baseRow;
                _highPrecisionSessionIdV40 = Guid.NewGuid().ToString("N");
                // Only new sessions increment the revision.
                _highPrecisionSessionRevisionV40++;
                _highPrecisionSegmentsV41.Clear();
                _highPrecisionPendingRewritesV41.Clear();
                _highPrecisionPendingClosureV41 = false;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.HighPrecisionSession.NewV41", new object[]
                {
                    "schema", "high-precision-mp-sphere-contract-v41",
                    "sessionId", _highPrecisionSessionIdV40, "revision", _highPrecisionSessionRevisionV40,
                    "rawBaseLat", baseLatDeg, "rawBaseLng", baseLngDeg,
                    "canonicalOriginLat", originLatDeg, "canonicalOriginLng", originLngDeg,
                    "canonicalOriginLatText", canonicalLatText ?? "",
                    "canonicalOriginLngText", canonicalLngText ?? "",
                    "coordinateDecimals", HighPrecisionCoordinateDecimalsV40,
                    "mpRadiusM", MpDistanceRadiusMetersV23
                });
            }
        }

        private static void ResolveHighPrecisionStepV40(double originLatDeg, double originLngDeg,
            double currentLatDeg, double currentLngDeg,
            decimal currentNorthM, decimal currentEastM,
            double headingDeg, double distanceMeters,
            out double outLatDeg, out double outLngDeg,
            out decimal nextNorthM, out decimal nextEastM,
            out string outLatText, out string outLngText)
        {
            // Clears any earlier bounds failure so that a stale reason cannot be shown for this
            // step.
            ClearLastMapBoundsBlockV27();
            outLatDeg = double.NaN;
            outLngDeg = double.NaN;
            outLatText = null;
            outLngText = null;
            nextNorthM = currentNorthM;
            nextEastM = currentEastM;
            decimal deltaDistance;
            decimal originalHeading;
            // Non-finite inputs leave the outputs at NaN and the offsets unchanged.
            if (!IsFinite(originLatDeg) || !IsFinite(originLngDeg) || !IsFinite(headingDeg) || !IsFinite(distanceMeters))
                return;
            // Distance and heading enter decimal through their round-trip strings, keeping every
            // digit that the double carries.
            if (!TryDecimalFromDoubleRoundTripV40(distanceMeters, out deltaDistance) ||
                !TryDecimalFromDoubleRoundTripV40(headingDeg, out originalHeading))
                return;
            // Folds the heading into [0, 360) in decimal: -90 becomes 270.
            originalHeading %= 360M;
            if (originalHeading < 0M)
                originalHeading += 360M;
            // 在 decimal 中累加北/东位移，再转换为 13 位经纬度文本。
            decimal headingUnitEast;
            decimal headingUnitNorth;
            // Exact unit vectors at 0/90/180/270°; other angles come from double Sin/Cos converted
            // to decimal.
            if (!TryGetHighPrecisionDirectionUnitV40(originalHeading, out headingUnitNorth, out headingUnitEast))
                return;
            try
            {
                // Decimal arithmetic throws on overflow instead of losing precision; that case
                // returns with NaN outputs.
                nextNorthM = currentNorthM + deltaDistance * headingUnitNorth;
                nextEastM = currentEastM + deltaDistance * headingUnitEast;
            }
            catch (System.OverflowException)
            {
                return;
            }

            double canonicalOriginLat;
            double canonicalOriginLng;
            string canonicalOriginLatText;
            string canonicalOriginLngText;
            // The origin is re-rounded to 13 decimals on every step so that all steps share
            // exactly the same origin text.
            if (!TryCanonicalizeHighPrecisionCoordinateV40(originLatDeg, out canonicalOriginLat, out canonicalOriginLatText) ||
                !TryCanonicalizeHighPrecisionCoordinateV40(originLngDeg, out canonicalOriginLng, out canonicalOriginLngText))
                return;
            // When the offsets sum to exactly zero, the origin's own text is returned, so a closed
            // chain ends on the identical string rather than a near-copy.
            if (nextNorthM == 0M && nextEastM == 0M)
            {
                outLatDeg = canonicalOriginLat;
                outLngDeg = canonicalOriginLng;
                outLatText = canonicalOriginLatText;
                outLngText = canonicalOriginLngText;
            }
            else if (!CommercialHighPrecisionMath.TryLocalEnuWgs84Fixed(canonicalOriginLatText, canonicalOriginLngText,
                        nextNorthM.ToString(CultureInfo.InvariantCulture),
                        nextEastM.ToString(CultureInfo.InvariantCulture),
                        HighPrecisionCoordinateDecimalsV40, true,
                        out outLatDeg, out outLatText, out outLngDeg, out outLngText))
            {
                // A failed conversion from offsets to 13-decimal coordinates resets every output
                // to NaN/null.
                outLatDeg = double.NaN;
                outLngDeg = double.NaN;
                outLatText = null;
                outLngText = null;
                return;
            }
            // Points outside the map range are refused, with the requested distance recorded as
            // both the blocked and requested distance.
            if (!IsWithinMpMapBoundsNoWrapV27(outLatDeg, outLngDeg))
            {
                SetLastMapBoundsBlockV27("高精度模式数学真值转换后的经纬度超出 MP 地图范围。",
                    System.Math.Abs(distanceMeters), System.Math.Abs(distanceMeters));
                outLatDeg = double.NaN;
                outLngDeg = double.NaN;
                outLatText = null;
                outLngText = null;
                return;
            }
            // An ordinary step cancels any closure staged earlier.
            ClearHighPrecisionPendingClosureV41();
            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.HighPrecisionSolvedV44", new object[]
            {
                "schema", "high-precision-math-truth-v44",
                "model", "local-cartesian-enu_to_wgs84_ecef",
                "sessionId", GetHighPrecisionSessionIdV40(),
                "originLat13", canonicalOriginLatText, "originLng13", canonicalOriginLngText,
                "headingDeg", originalHeading.ToString(CultureInfo.InvariantCulture),
                "distanceM", deltaDistance.ToString(CultureInfo.InvariantCulture),
                "fromNorthM", currentNorthM.ToString(CultureInfo.InvariantCulture),
                "fromEastM", currentEastM.ToString(CultureInfo.InvariantCulture),
                "toNorthM", nextNorthM.ToString(CultureInfo.InvariantCulture),
                "toEastM", nextEastM.ToString(CultureInfo.InvariantCulture),
                "lat13", outLatText ?? "", "lng13", outLngText ?? "",
                "exactVectorClosure", nextNorthM == 0M && nextEastM == 0M,
                "coordinateDecimals", HighPrecisionCoordinateDecimalsV40
            });
        }

        /// <summary>
        /// V41/V42：准备整条闭合链的高精度新航点。
        /// 用非线性最小二乘求各段方向修正，使链尾精确回到原点。
        /// 只有全部候选坐标都完成 13 位转换与距离校验后才登记待回写并返回成功。
        /// </summary>
        private static bool TryPrepareHighPrecisionClosedChainV41(double originLatDeg, double originLngDeg,
            double currentHeadingDeg, double currentDistanceM,
            out double finalLatDeg, out double finalLngDeg)
        {
            // NaN outputs mean no closed chain was prepared.
            finalLatDeg = double.NaN;
            finalLngDeg = double.NaN;
            var sourceSegments = new List<HighPrecisionSegmentRecordV41>();
            DataGridView grid;
            int segmentCount;
            double[] headings;
            double[] distances;
            double[] solvedLat;
            double[] solvedLng;
            double[] corrections;
            double residualNorth;
            // Recorded legs are validated and copied under the lock; the solver then works only on
            // the copy.
            lock (HighPrecisionChainLockV40)
            {
                grid = _highPrecisionOwnerGridV40;
                // Needs at least one recorded leg, and no more than 256 legs once the current
                // input is added.
                if (_highPrecisionSegmentsV41.Count <= 0 || _highPrecisionSegmentsV41.Count + 1 > HighPrecisionClosureMaxSegmentsV41)
                    return false;
                // 只有当原行仍在同一表中且坐标未被改写时，才能安全继续闭合链。
                int latIdx = FindColumnIndex(grid, new[] { "lat", "纬", "纬度", "latitude" });
                // Columns are looked up on the grid that owns the chain.
                int lngIdx = FindColumnIndex(grid, new[] { "lng", "lon", "long", "经", "经度", "longitude" });
                if (latIdx < 0 || lngIdx < 0)
                    return false;
                // Every recorded row must still belong to that grid, not be the placeholder, and
                // hold exactly the text written for it; one edited row cancels the closure.
                for (int i = 0; i < _highPrecisionSegmentsV41.Count; i++)
                {
                    var seg = _highPrecisionSegmentsV41[i];
                    if (seg == null || seg.Row == null || seg.Row.DataGridView == null || !object.ReferenceEquals(seg.Row.DataGridView, grid) || seg.Row.IsNewRow)
                        return false;
                    string liveLat = Convert.ToString(seg.Row.Cells[latIdx].Value, CultureInfo.InvariantCulture);
                    string liveLng = Convert.ToString(seg.Row.Cells[lngIdx].Value, CultureInfo.InvariantCulture);
                    if (!string.Equals(liveLat, seg.LatText, StringComparison.Ordinal) ||
                        !string.Equals(liveLng, seg.LngText, StringComparison.Ordinal))
                        return false;
                    sourceSegments.Add(new HighPrecisionSegmentRecordV41 { Row = seg.Row, HeadingDeg = seg.HeadingDeg, DistanceM = seg.DistanceM, LatText = seg.LatText, LngText = seg.LngText });
                }
            }
            // Recorded legs plus the current input leg: 3 recorded legs give 4 legs, and the
            // fourth must end at the origin.
            segmentCount = sourceSegments.Count + 1;
            headings = new double[segmentCount];
            distances = new double[segmentCount];
            for (int i = 0; i < sourceSegments.Count; i++)
            {
                headings[i] = sourceSegments[i].HeadingDeg;
                distances[i] = sourceSegments[i].DistanceM;
            }
            // 最后一段显式使用当前输入的方向与距离。
            headings[segmentCount - 1] = Normalize360(currentHeadingDeg);
            distances[segmentCount - 1] = currentDistanceM;
            // Finds small bearing corrections that bring the chain end back to the origin, leaving
            // the distances as requested.
            if (!TrySolveHighPrecisionClosedSphereChainV41(originLatDeg, originLngDeg,
                    headings, distances,
                    out solvedLat, out solvedLng, out corrections, out residualNorth))
                return false;
            double canonicalOriginLat;
            double canonicalOriginLng;
            string canonicalOriginLatText;
            string canonicalOriginLngText;
            // The origin is rounded to 13 decimals because the last point is written as that exact
            // text.
            if (!TryCanonicalizeHighPrecisionCoordinateV40(originLatDeg, out canonicalOriginLat, out canonicalOriginLatText) ||
                !TryCanonicalizeHighPrecisionCoordinateV40(originLngDeg, out canonicalOriginLng, out canonicalOriginLngText))
                return false;
            string[] finalLatTexts = new string[segmentCount];
            string[] finalLngTexts = new string[segmentCount];
            double[] finalLats = new double[segmentCount];
            double[] finalLngs = new double[segmentCount];
            // Every solved point except the last is wrapped in longitude, rounded to 13 decimals
            // and range-checked.
            for (int i = 0; i < segmentCount - 1; i++)
            {
                if (!TryCanonicalizeHighPrecisionCoordinateV40(solvedLat[i], out finalLats[i], out finalLatTexts[i]) ||
                    !TryCanonicalizeHighPrecisionCoordinateV40(MpWrapLongitudeV20(solvedLng[i]), out finalLngs[i], out finalLngTexts[i]))
                    return false;
                if (!IsWithinMpMapBoundsNoWrapV27(finalLats[i], finalLngs[i]))
                    return false;
            }
            // The last point is not taken from the solver; it is the origin's own text, so closure
            // is exact in the grid.
            finalLats[segmentCount - 1] = canonicalOriginLat;
            finalLngs[segmentCount - 1] = canonicalOriginLng;
            finalLatTexts[segmentCount - 1] = canonicalOriginLatText;
            finalLngTexts[segmentCount - 1] = canonicalOriginLngText;
            // Walks the rounded chain from the origin and checks each leg's haversine length
            // against the request within 1e-5 m; one failing leg rejects the whole closure.
            double maxDistanceError = 0.0;
            double verifyLat = canonicalOriginLat;
            double verifyLng = canonicalOriginLng;
            for (int i = 0; i < segmentCount; i++)
            {
                double seg = MpHaversineDistanceMetersV23(verifyLat, verifyLng, finalLats[i], finalLngs[i]);
                double err = Math.Abs(seg - Math.Abs(distances[i]));
                if (err > maxDistanceError)
                    maxDistanceError = err;
                if (!IsFinite(seg) || err > HighPrecisionDistanceContractToleranceMetersV41)
                    return false;
                verifyLat = finalLats[i];
                verifyLng = finalLngs[i];
            }
            // Rewrites are staged only after every check passes; the current leg's row is not in
            // this list.
            lock (HighPrecisionChainLockV40)
            {
                _highPrecisionPendingRewritesV41.Clear();
                for (int i = 0; i < sourceSegments.Count; i++)
                {
                    // 校验全部通过后，才登记这些行待一次性回写。
                    _highPrecisionPendingRewritesV41.Add(new HighPrecisionPendingRewriteV41
                    {
                        Row = sourceSegments[i].Row,
                        LatText = finalLatTexts[i], LngText = finalLngTexts[i]
                    });
                }
                _highPrecisionPendingClosureV41 = true;
            }
            finalLatDeg = canonicalOriginLat;
            finalLngDeg = canonicalOriginLng;

            // The largest correction is computed only for the log entry.
            double maxAbsCorrection = 0.0;
            for (int i = 0; i < corrections.Length; i++)
            {
                double c = Math.Abs(corrections[i]);
                if (c > maxAbsCorrection)
                    maxAbsCorrection = c;
            }
            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.HighPrecisionClosedChainSolvedV41", new object[]
            {
                "schema", "high-precision-mp-sphere-contract-v41",
                "sessionId", GetHighPrecisionSessionIdV40(),
                "segmentCount", segmentCount,
                "closureResidualM", residualNorth,
                "maxDistanceErrorM", maxDistanceError,
                "maxAbsBearingCorrectionDeg", maxAbsCorrection,
                "originLat13", canonicalOriginLatText, "originLng13", canonicalOriginLngText
            });
            return true;
        }

        /// <summary>
        /// 求解每段的方向修正量，使链尾回到原点。
        /// Jacobian 用中心差分；小阻尼保证奇异时不突跳。
        /// </summary>
        private static bool TrySolveHighPrecisionClosedSphereChainV41(
            double originLatDeg, double originLngDeg, double[] headingsDeg, double[] distancesM,
            out double[] pointLatDeg, out double[] pointLngDeg, out double[] bearingCorrectionsDeg,
            out double closureResidualM)
        {
            // Null outputs and infinite residual mark every failure path.
            pointLatDeg = null;
            pointLngDeg = null;
            bearingCorrectionsDeg = null;
            closureResidualM = double.PositiveInfinity;
            // The origin must be in range, and the arrays must be equal, non-empty and no longer
            // than 256.
            if (headingsDeg == null || distancesM == null || headingsDeg.Length == 0 || headingsDeg.Length != distancesM.Length || headingsDeg.Length > HighPrecisionClosureMaxSegmentsV41 || !IsWithinMpMapBoundsNoWrapV27(originLatDeg, originLngDeg))
                return false;
            int n = headingsDeg.Length;
            // Corrections start at zero, and best keeps the lowest-residual vector seen, because a
            // later iteration may end worse.
            double[] c = new double[n];
            double[] best = new double[n];
            double bestResidualNorm = double.PositiveInfinity;
            for (int iter = 0; iter < HighPrecisionClosureMaxIterationsV41; iter++)
            {
                double rn;
                double re;
                double[] lat;
                double[] lng;
                // Forward-runs the chain with the current corrections; any out-of-range
                // intermediate point aborts.
                if (!EvaluateHighPrecisionClosureResidualV41(originLatDeg, originLngDeg, headingsDeg, distancesM, c, out rn, out re, out lat, out lng) || lat == null || lng == null || lat.Length != n || lng.Length != n)
                    return false;
                double residual = Math.Sqrt(rn * rn + re * re);
                // Tracks the best correction vector by residual length.
                if (residual < bestResidualNorm)
                {
                    bestResidualNorm = residual;
                    Array.Copy(c, best, n);
                }
                // Stops once the chain end lies within 1e-6 m of the origin.
                if (residual <= HighPrecisionClosureResidualToleranceMetersV41)
                    break;

                // Central differences give d(residual)/d(correction) for each leg; each correction
                // is perturbed by ±1e-5° and restored before the next leg.
                double[] dn = new double[n];
                double[] de = new double[n];
                const double step = HighPrecisionJacobianStepDegV41;
                for (int j = 0; j < n; j++)
                {
                    double old = c[j];
                    double rnp;
                    double rep;
                    double rnm;
                    double rem;
                    double[] lp;
                    double[] lgp;
                    double[] lm;
                    double[] lgm;
                    c[j] = old + step;
                    bool okP = EvaluateHighPrecisionClosureResidualV41(originLatDeg, originLngDeg, headingsDeg, distancesM, c, out rnp, out rep, out lp, out lgp);
                    c[j] = old - step;
                    bool okM = EvaluateHighPrecisionClosureResidualV41(originLatDeg, originLngDeg, headingsDeg, distancesM, c, out rnm, out rem, out lm, out lgm);
                    c[j] = old;
                    // If either perturbed evaluation fails, the whole solve fails.
                    if (!okP || !okM || lm == null || lgm == null || lm.Length != n || lgm.Length != n)
                        return false;
                    dn[j] = (rnp - rnm) / (2.0 * step);
                    de[j] = (rep - rem) / (2.0 * step);
                }

                // 阻尼最小范数步：对 2x2 矩阵 (J J^T + μI) 求逆。
                double a = 0.0;
                // a, b and d are the entries of the symmetric 2×2 matrix J·Jᵀ, [[a, b], [b, d]],
                // for the north and east residual rows.
                double b = 0.0;
                double d = 0.0;
                for (int j = 0; j < n; j++)
                {
                    a += dn[j] * dn[j];
                    b += dn[j] * de[j];
                    d += de[j] * de[j];
                }
                // Tiny damping keeps the matrix invertible: with a + d = 4, mu = max(1e-12, 4e-14)
                // = 1e-12.
                double mu = Math.Max(1e-12, (a + d) * 1e-14);
                a += mu;
                d += mu;
                double det = a * d - b * b;
                // A near-singular system (|det| < 1e-18) fails rather than producing a huge step.
                if (!IsFinite(det) || Math.Abs(det) < 1e-18)
                    return false;
                double inv00 = d / det;
                double inv01 = -b / det;
                double inv11 = a / det;
                // g = (J·Jᵀ + mu·I)⁻¹·r, the 2-vector that maps the residual back to correction
                // space.
                double g0 = inv00 * rn + inv01 * re;
                double g1 = inv01 * rn + inv11 * re;
                double[] delta = new double[n];
                double maxDelta = 0.0;
                for (int j = 0; j < n; j++)
                {
                    // delta = -Jᵀ·g is the minimum-norm correction that cancels the linearized
                    // residual, spread across all legs according to their sensitivity.
                    delta[j] = -(dn[j] * g0 + de[j] * g1);
                    double ad = Math.Abs(delta[j]);
                    if (ad > maxDelta)
                        maxDelta = ad;
                }
                if (!IsFinite(maxDelta))
                    return false;
                // If the largest leg change exceeds 5°, the whole delta is scaled: a maximum of
                // 20° gives scale 0.25.
                if (maxDelta > HighPrecisionMaxBearingCorrectionPerIterationDegV41)
                {
                    double scale = HighPrecisionMaxBearingCorrectionPerIterationDegV41 / maxDelta;
                    for (int j = 0; j < n; j++) delta[j] *= scale;
                }
                bool improved = false;
                double[] trial = new double[n];
                double alpha = 1.0;
                // Backtracking: up to 12 trials (the CommercialCoordinateDecimals value), halving
                // alpha each time; a trial is accepted only if every total correction stays within
                // 45° and the residual strictly drops.
                for (int back = 0; back < CommercialCoordinateDecimals; back++)
                {
                    bool totalOk = true;
                    for (int j = 0; j < n; j++)
                    {
                        trial[j] = c[j] + delta[j] * alpha;
                        if (Math.Abs(trial[j]) > HighPrecisionMaxTotalBearingCorrectionDegV41) totalOk = false;
                    }
                    double rnt;
                    double ret;
                    double[] lt;
                    double[] lgt;
                    if (totalOk && EvaluateHighPrecisionClosureResidualV41(originLatDeg, originLngDeg, headingsDeg, distancesM, trial, out rnt, out ret, out lt, out lgt) && lt != null && lgt != null && lt.Length == n && lgt.Length == n)
                    {
                        double nextResidual = Math.Sqrt(rnt * rnt + ret * ret);
                        if (nextResidual < residual)
                        {
                            Array.Copy(trial, c, n);
                            improved = true;
                            break;
                        }
                    }
                    alpha *= 0.5;
                }
                // When no halving improves the residual, iteration ends and the best vector so far
                // is used.
                if (!improved)
                    break;
            }

            // 最终保留全程最好的解，并使用该修正重新跑一次正算。
            Array.Copy(best, c, n);
            double finalRn;
            double finalRe;
            if (!EvaluateHighPrecisionClosureResidualV41(originLatDeg, originLngDeg, headingsDeg, distancesM, c, out finalRn, out finalRe, out pointLatDeg, out pointLngDeg))
                return false;
            closureResidualM = Math.Sqrt(finalRn * finalRn + finalRe * finalRe);
            // The best vector must still meet the 1e-6 m closure tolerance, or the solve fails.
            if (!IsFinite(closureResidualM) || closureResidualM > HighPrecisionClosureResidualToleranceMetersV41)
                return false;

            // On success, the corrections and the point arrays from the final forward run are
            // returned.
            bearingCorrectionsDeg = c;
            return true;
        }

        private static bool EvaluateHighPrecisionClosureResidualV41(double originLatDeg, double originLngDeg,
            double[] headingsDeg, double[] distancesM, double[] correctionsDeg,
            out double northResidualM, out double eastResidualM,
            out double[] pointLatDeg, out double[] pointLngDeg)
        {
            // NaN residuals and null arrays mark failure.
            northResidualM = double.NaN;
            eastResidualM = double.NaN;
            pointLatDeg = null;
            pointLngDeg = null;
            // All three arrays must be non-empty and the same length.
            if (headingsDeg == null || distancesM == null || correctionsDeg == null || headingsDeg.Length == 0 || headingsDeg.Length != distancesM.Length || headingsDeg.Length != correctionsDeg.Length)
                return false;
            int n = headingsDeg.Length;
            pointLatDeg = new double[n];
            pointLngDeg = new double[n];
            double curLat = originLatDeg;
            double curLng = originLngDeg;
            // Each leg starts where the previous one ended, on the uncorrected heading plus its
            // correction.
            for (int i = 0; i < n; i++)
            {
                if (!IsFinite(headingsDeg[i]) || !IsFinite(distancesM[i]) || !IsFinite(correctionsDeg[i])) return false;
                double nextLat;
                double nextLng;
                MpGreatCircleDirectNoNormalizeV27(curLat, curLng,
                    Normalize360(headingsDeg[i] + correctionsDeg[i]), distancesM[i], out nextLat, out nextLng);
                // Longitude is wrapped into range before the bounds check, so crossing the
                // antimeridian does not fail evaluation.
                nextLng = MpWrapLongitudeV20(nextLng);
                if (!IsWithinMpMapBoundsNoWrapV27(nextLat, nextLng))
                    return false;
                pointLatDeg[i] = nextLat;
                pointLngDeg[i] = nextLng;
                curLat = nextLat;
                curLng = nextLng;
            }
            // Distance from the origin to the chain end is the residual length.
            double rhoM = MpHaversineDistanceMetersV23(originLatDeg, originLngDeg, curLat, curLng);
            if (!IsFinite(rhoM))
                return false;
            // Below 1e-12 m the chain is treated as closed, with both components exactly zero.
            if (rhoM <= 1e-12)
            {
                northResidualM = 0.0;
                eastResidualM = 0.0;
                return true;
            }
            // Splits the residual along the bearing from origin to end: an end point 3 m due east
            // gives bearing 90°, so north 0 and east 3.
            double toBearing = MpGreatCircleBearingDegV24(originLatDeg, originLngDeg, curLat, curLng) * DegToRadV23;
            northResidualM = rhoM * Math.Cos(toBearing);
            eastResidualM = rhoM * Math.Sin(toBearing);
            return IsFinite(northResidualM) && IsFinite(eastResidualM);
        }

        /// <summary>
        /// 将求解阶段登记的已有边一次性写回 MP 行。
        /// 只写 13 位文本；任何写入/读回异常都精确回滚。
        /// </summary>
        private static bool TryCommitHighPrecisionClosureReflowV41(DataGridView grid, int colLat, int colLng, out string failureReason)
        {
            // The failure reason stays empty on success.
            failureReason = string.Empty;
            var updates = new List<HighPrecisionPendingRewriteV41>();
            // Staged rewrites are copied under the lock, so the grid writes run without holding
            // it.
            lock (HighPrecisionChainLockV40)
            {
                // With nothing staged, there is nothing to write and the result is success.
                if (!_highPrecisionPendingClosureV41)
                    return true;
                for (int i = 0; i < _highPrecisionPendingRewritesV41.Count; i++)
                {
                    var src = _highPrecisionPendingRewritesV41[i];
                    updates.Add(new HighPrecisionPendingRewriteV41 { Row = src.Row, LatText = src.LatText, LngText = src.LngText });
                }
            }
            // A missing grid or column also discards the staged rewrites.
            if (grid == null || grid.IsDisposed || colLat < 0 || colLng < 0)
            {
                failureReason = "MP 航点表不可用。";
                ClearHighPrecisionPendingClosureV41();
                return false;
            }

            var snapshots = new List<HighPrecisionRewriteSnapshotV41>();
            try
            {
                for (int i = 0; i < updates.Count; i++)
                {
                    var update = updates[i];
                    // Each target row must still be a live, non-placeholder row of this grid with
                    // both columns present and valid 13-decimal text; a failure throws straight to
                    // the rollback.
                    if (update == null || update.Row == null || update.Row.IsNewRow || !ReferenceEquals(update.Row.DataGridView, grid) || colLat >= update.Row.Cells.Count || colLng >= update.Row.Cells.Count || !IsHighPrecisionCoordinateTextV40(update.LatText) || !IsHighPrecisionCoordinateTextV40(update.LngText))
                    {
                        failureReason = "闭合链中的既有航点已被删除、移动到其它表或不再满足 13 位合同。";
                        throw new InvalidOperationException(failureReason);
                    }
                    // Old raw values are snapshotted before writing, so the catch can restore
                    // exactly what was there.
                    snapshots.Add(new HighPrecisionRewriteSnapshotV41
                    {
                        Row = update.Row,
                        LatValue = update.Row.Cells[colLat].Value,
                        LngValue = update.Row.Cells[colLng].Value
                    });
                    SafeSetCellValue(update.Row.Cells[colLat], update.LatText);
                    SafeSetCellValue(update.Row.Cells[colLng], update.LngText);
                }
                // 先结束所有单元格编辑，再重读每个单元格的实际值；
                // 若第 13 位被改写，则整体回滚。
                try { grid.EndEdit(); }
                catch { }
                // After ending edits, every written cell must read back as exactly the staged
                // text; any reformatting triggers the rollback.
                for (int i = 0; i < updates.Count; i++)
                {
                    var update = updates[i];
                    string liveLat = Convert.ToString(update.Row.Cells[colLat].Value, CultureInfo.InvariantCulture);
                    string liveLng = Convert.ToString(update.Row.Cells[colLng].Value, CultureInfo.InvariantCulture);
                    if (!string.Equals(liveLat, update.LatText, StringComparison.Ordinal) ||
                        !string.Equals(liveLng, update.LngText, StringComparison.Ordinal))
                    {
                        failureReason = "MP 在闭合链回写时改写了 13 位经纬度。";
                        throw new InvalidOperationException(failureReason);
                    }
                }
                ClearHighPrecisionPendingClosureV41();
                return true;
            }
            catch
            {
                // Restores raw values for every row written so far, skipping rows that have been
                // removed from the grid.
                for (int i = 0; i < snapshots.Count; i++)
                {
                    var snap = snapshots[i];
                    if (snap.Row != null && snap.Row.DataGridView != null)
                    {
                        try
                        {
                            snap.Row.Cells[colLat].Value = snap.LatValue;
                            snap.Row.Cells[colLng].Value = snap.LngValue;
                        }
                        catch { }
                    }
                }
                try { grid.EndEdit(); }
                catch { }
                // Staged rewrites are discarded on both success and failure, so a failed reflow
                // cannot be retried with stale data.
                ClearHighPrecisionPendingClosureV41();
                if (string.IsNullOrEmpty(failureReason))
                    failureReason = "闭合链 13 位经纬度原子回写失败。";
                return false;
            }
        }

        private static void ClearHighPrecisionPendingClosureV41()
        {
            // Clears the flag and the list together under the lock.
            lock (HighPrecisionChainLockV40)
            {
                _highPrecisionPendingClosureV41 = false;
                _highPrecisionPendingRewritesV41.Clear();
            }
        }

        // 方向单位向量：0/90/180/270° 精确给出；其余角度按象限拆成不超过 45° 的残角，
        // 由 double 的 Sin/Cos 往返转换为 decimal。
        private static bool TryGetHighPrecisionDirectionUnitV40(decimal headingDeg,
            out decimal northUnit, out decimal eastUnit)
        {
            // Outputs start at zero for the failure path.
            northUnit = 0.0M;
            eastUnit = 0.0M;
            // Folds into [0, 360) in decimal: -30 becomes 330.
            headingDeg %= 360M;
            if (headingDeg < 0M)
                headingDeg += 360M;

            // Cardinal headings take exact units, avoiding Sin/Cos rounding on the most common
            // inputs.
            if (headingDeg == 0M)
            {
                northUnit = 1.0M;
                eastUnit = 0.0M;
                return true;
            }
            if (headingDeg == 90M)
            {
                northUnit = 0.0M;
                eastUnit = 1.0M;
                return true;
            }
            if (headingDeg == 180M)
            {
                northUnit = -1.0M;
                eastUnit = 0.0M;
                return true;
            }
            if (headingDeg == 270M)
            {
                northUnit = 0.0M;
                eastUnit = -1.0M;
                return true;
            }

            // quadrant 0..3 covers [0, 90), [90, 180), [180, 270) and [270, 360).
            int quadrant = (int)(headingDeg / 90M);
            if (quadrant < 0 || quadrant > 3)
                return false;
            decimal residualDeg = headingDeg - quadrant * 90M;
            // Sin/Cos are evaluated only on angles of 0..45°, taking the complement above 45°.
            // Heading 120: quadrant 1, residual 30, sin = 0.5 and cos ≈ 0.866, so north = -0.5 and
            // east ≈ 0.866.
            double angleRad = (double)((residualDeg <= 45M) ? residualDeg : (90M - residualDeg))
                              * DegToRadV23;
            double sinDouble = Math.Sin(angleRad);
            double cosDouble = Math.Cos(angleRad);
            decimal sinUnit;
            decimal cosUnit;
            // Values that cannot pass through decimal make the method fail.
            if (!TryDecimalFromDoubleRoundTripV40(sinDouble, out sinUnit) ||
                !TryDecimalFromDoubleRoundTripV40(cosDouble, out cosUnit))
                return false;

            // primary = sin(残角)，secondary = cos(残角)。
            decimal primary = (residualDeg <= 45M) ? sinUnit : cosUnit;
            decimal secondary = (residualDeg <= 45M) ? cosUnit : sinUnit;
            // Maps the residual-angle pair into each quadrant. Heading 60: residual 60 > 45, angle
            // 30, primary = cos 30 ≈ 0.866 and secondary = sin 30 = 0.5, giving north 0.5 and east
            // ≈ 0.866.
            switch (quadrant)
            {
                case 0:
                    northUnit = secondary;
                    eastUnit = primary;
                    return true;
                case 1:
                    northUnit = -primary;
                    eastUnit = secondary;
                    return true;
                case 2:
                    northUnit = -secondary;
                    eastUnit = -primary;
                    return true;
                case 3:
                    northUnit = primary;
                    eastUnit = -secondary;
                    return true;
                default:
                    return false;
            }
        }

        // 用 R 格式往返字符串把 double 转为 decimal，保留 double 的全部有效位。
        private static bool TryDecimalFromDoubleRoundTripV40(double value, out decimal result)
        {
            // Non-finite input fails.
            result = 0.0M;
            if (!IsFinite(value))
                return false;
            // Parses the "R" round-trip text, so decimal receives the shortest string that
            // reproduces the double; values outside decimal's range fail to parse.
            return decimal.TryParse(value.ToString("R", CultureInfo.InvariantCulture),
                                    NumberStyles.Float,
                                    CultureInfo.InvariantCulture,
                                    out result);
        }

        private static bool TryCanonicalizeHighPrecisionCoordinateV40(double value, out double canonicalValue, out string canonicalText)
        {
            canonicalValue = double.NaN;
            canonicalText = null;
            if (!IsFinite(value))
                return false;
            // "F13" fixes exactly 13 decimals: 30.5 becomes "30.5000000000000".
            canonicalText = value.ToString("F" + HighPrecisionCoordinateDecimalsV40.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            if (!IsHighPrecisionCoordinateTextV40(canonicalText))
                return false;
            // The returned double is the parsed text, so it equals what a reader of the grid cell
            // would get.
            return double.TryParse(canonicalText, NumberStyles.Float, CultureInfo.InvariantCulture, out canonicalValue);
        }

        private static bool IsHighPrecisionCoordinateTextV40(string text)
        {
            // Blank text fails.
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // Exactly one dot is required, so exponent or digit-only forms fail.
            int dot = text.IndexOf('.');
            if (dot < 0 || dot != text.LastIndexOf('.'))
                return false;
            // Counts characters after the dot: "12.34" fails, while "-0.1234567890123" passes.
            return text.Length - dot - 1 == HighPrecisionCoordinateDecimalsV40;
        }

        private static void UpdateHighPrecisionChainStateV40(DataGridView grid, int lastRowIndex,
            double originLatDeg, double originLngDeg,
            decimal currentNorthM, decimal currentEastM,
            double lastLatDeg, double lastLngDeg,
            double headingDeg, double distanceM,
            string latText, string lngText,
            bool exactDesignClosure)
        {
            // All updates happen under the high-precision lock.
            lock (HighPrecisionChainLockV40)
            {
                _highPrecisionChainValidV40 = true;
                _highPrecisionOriginLatV40 = originLatDeg;
                _highPrecisionOriginLngV40 = originLngDeg;
                _highPrecisionNorthV40 = currentNorthM;
                _highPrecisionEastV40 = currentEastM;
                _highPrecisionLastLatV40 = lastLatDeg;
                _highPrecisionLastLngV40 = lastLngDeg;
                _highPrecisionOwnerGridV40 = grid;
                // Reset before capture, so an invalid index leaves no stale row reference.
                _highPrecisionLastRowV40 = null;
                DataGridViewRow lastRow = null;
                if (grid != null && !grid.IsDisposed && lastRowIndex >= 0 && lastRowIndex < grid.Rows.Count)
                {
                    var row = grid.Rows[lastRowIndex];
                    if (row != null && !row.IsNewRow)
                    {
                        _highPrecisionLastRowV40 = row;
                        lastRow = row;
                    }
                }
                // An exactly closed design ends the loop: recorded legs and staged work are
                // cleared, and the offsets are zeroed so that the next leg starts fresh from the
                // origin.
                if (exactDesignClosure)
                {
                    _highPrecisionSegmentsV41.Clear();
                    _highPrecisionPendingRewritesV41.Clear();
                    _highPrecisionPendingClosureV41 = false;
                    _highPrecisionNorthV40 = 0.0M;
                    _highPrecisionEastV40 = 0.0M;
                }
                else if (lastRow != null && IsHighPrecisionCoordinateTextV40(latText) && IsHighPrecisionCoordinateTextV40(lngText))
                {
                    // A leg is recorded only when its row was captured and both texts have 13
                    // decimals; these records are what closure preparation later checks against
                    // the live grid.
                    _highPrecisionSegmentsV41.Add(new HighPrecisionSegmentRecordV41
                    {
                        Row = lastRow,
                        HeadingDeg = Normalize360(headingDeg),
                        DistanceM = distanceM,
                        LatText = latText,
                        LngText = lngText
                    });
                }
                // Assigns an id if none exists yet.
                if (string.IsNullOrEmpty(_highPrecisionSessionIdV40))
                    _highPrecisionSessionIdV40 = Guid.NewGuid().ToString("N");
            }
        }

        private static string GetHighPrecisionSessionIdV40()
        {
            // Read under the lock; null becomes an empty string.
            lock (HighPrecisionChainLockV40)
            {
                return _highPrecisionSessionIdV40 ?? "";
            }
        }

        /// <summary>
        /// V38 局部向量闭合链：行归属由“插件新行的 DataGridViewRow + 该行经纬度未变”维护。
        /// 只有基准行变了、旧行被删除/修改、MP 更换航点表实例或显式 reset 时才重开。
        /// </summary>
        private static void BeginOrContinueVectorClosureChainV38(DataGridView grid,
                                                                 int baseRowIndex,
                                                                 double baseLatDeg,
                                                                 double baseLngDeg,
                                                                 out double originLatDeg,
                                                                 out double originLngDeg,
                                                                 out double currentNorthM,
                                                                 out double currentEastM)
        {
            // The continue-or-reset decision and the state update happen together under the
            // vector-closure lock.
            lock (LocalGridChainLockV23)
            {
                // Only a real, non-placeholder row can match the recorded row; a Home base (-1)
                // leaves it null.
                DataGridViewRow baseRow = null;
                if (grid != null && !grid.IsDisposed && baseRowIndex >= 0 && baseRowIndex < grid.Rows.Count)
                {
                    var row = grid.Rows[baseRowIndex];
                    if (row != null && !row.IsNewRow)
                        baseRow = row;
                }

                // Infinite distance when there is no valid chain, so the coordinate test fails.
                double distanceFromLast = _localGridChainValidV23 ? MpHaversineDistanceMetersV23(baseLatDeg, baseLngDeg, _localGridLastLatV23, _localGridLastLngV23) : double.PositiveInfinity;
                bool sameGrid = ReferenceEquals(_localGridOwnerGridV39, grid);
                bool previousGeneratedRow = _localGridLastRowV39 != null && ReferenceEquals(_localGridLastRowV39, baseRow);
                bool sameCoordinate = IsFinite(distanceFromLast) && distanceFromLast <= LocalGridChainContinueToleranceMetersV23;

                // All four conditions must hold. For example, if the last generated row is row 5
                // and the user picks row 5 unchanged, the chain continues; picking row 4 opens a
                // new session.
                if (_localGridChainValidV23 && sameGrid && previousGeneratedRow && sameCoordinate)
                {
                    originLatDeg = _localGridOriginLatV23;
                    originLngDeg = _localGridOriginLngV23;
                    currentNorthM = _localGridNorthV23;
                    currentEastM = _localGridEastV23;
                    // A continued session without an id receives one here.
                    if (string.IsNullOrEmpty(_localGridClosureSessionIdV38))
                        _localGridClosureSessionIdV38 = Guid.NewGuid().ToString("N");

                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.VectorClosureSession.ContinueV39", new object[]
                    {
                        "schema", "vector-closure-row-owned-session-v39",
                        "closureSessionId", _localGridClosureSessionIdV38,
                        "closureSessionRevision", _localGridClosureSessionRevisionV38,
                        "originLat", originLatDeg, "originLng", originLngDeg,
                        "baseLat", baseLatDeg, "baseLng", baseLngDeg,
                        "baseRowIndex", baseRowIndex,
                        "baseGridNorthM", currentNorthM, "baseGridEastM", currentEastM,
                        "distanceFromLastM", distanceFromLast,
                        "reason", "same-mp-grid-row-and-coordinate"
                    });
                    return;
                }

                // The first failed condition in this order becomes the logged reason.
                string reset = "unknown";
                if (!_localGridChainValidV23) reset = "no-existing-closure-session";
                else if (!sameGrid) reset = "mission-grid-instance-changed";
                else if (!previousGeneratedRow) reset = "base-is-not-previous-generated-row";
                else reset = "previous-generated-row-coordinate-changed";
                // A new session makes the base the origin with zero offsets and records the base
                // as both origin and last point.
                originLatDeg = baseLatDeg;
                originLngDeg = baseLngDeg;
                currentNorthM = 0.0;
                currentEastM = 0.0;
                _localGridChainValidV23 = true;
                _localGridOriginLatV23 = originLatDeg;
                _localGridOriginLngV23 = originLngDeg;
                _localGridNorthV23 = currentNorthM;
                _localGridEastV23 = currentEastM;
                _localGridLastLatV23 = baseLatDeg;
                _localGridLastLngV23 = baseLngDeg;
                _localGridOwnerGridV39 = grid;
                _localGridLastRowV39 = baseRow;
                _localGridClosureSessionIdV38 = Guid.NewGuid().ToString("N");
                // Only new sessions increment the revision.
                _localGridClosureSessionRevisionV38++;

                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.VectorClosureSession.NewV39", new object[]
                {
                    "schema", "vector-closure-row-owned-session-v39",
                    "closureSessionId", _localGridClosureSessionIdV38,
                    "closureSessionRevision", _localGridClosureSessionRevisionV38,
                    "originLat", originLatDeg, "originLng", originLngDeg,
                    "baseLat", baseLatDeg, "baseLng", baseLngDeg,
                    "baseRowIndex", baseRowIndex,
                    "baseGridNorthM", currentNorthM, "baseGridEastM", currentEastM,
                    "distanceFromLastM", IsFinite(distanceFromLast) ? distanceFromLast : -1.0,
                    "reason", reset
                });
            }
        }


        private static void BeginOrContinueLocalGridChainV23(double baseLatDeg, double baseLngDeg,
                                                             out double originLatDeg, out double originLngDeg,
                                                             out double currentNorthM, out double currentEastM)
        {
            // Coordinate-only continuation within 5 mm; this variant reads the state but does not
            // write it.
            lock (LocalGridChainLockV23)
            {
                if (_localGridChainValidV23 && MpHaversineDistanceMetersV23(baseLatDeg, baseLngDeg,
                                                                       _localGridLastLatV23, _localGridLastLngV23) <= LocalGridChainContinueToleranceMetersV23)
                {
                    originLatDeg = _localGridOriginLatV23;
                    originLngDeg = _localGridOriginLngV23;
                    currentNorthM = _localGridNorthV23;
                    currentEastM = _localGridEastV23;
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.LocalGridChain.ContinueV23", new object[]
                    {
                        "originLat", originLatDeg, "originLng", originLngDeg,
                        "baseLat", baseLatDeg, "baseLng", baseLngDeg,
                        "gridNorthM", currentNorthM, "gridEastM", currentEastM
                    });
                }
                else
                {
                    originLatDeg = baseLatDeg;
                    originLngDeg = baseLngDeg;
                    currentNorthM = 0.0;
                    currentEastM = 0.0;
                    SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.LocalGridChain.ResetV23", new object[]
                    {
                        "originLat", originLatDeg, "originLng", originLngDeg,
                        "baseLat", baseLatDeg, "baseLng", baseLngDeg
                    });
                }
            }
        }

        private static void UpdateLocalGridChainStateV23(DataGridView grid, int lastRowIndex, double originLatDeg, double originLngDeg,
                                                         double currentNorthM, double currentEastM,
                                                         double lastLatDeg, double lastLngDeg)
        {
            // Overwrites the whole vector-closure state under its lock after a verified step.
            lock (LocalGridChainLockV23)
            {
                _localGridChainValidV23 = true;
                _localGridOriginLatV23 = originLatDeg;
                _localGridOriginLngV23 = originLngDeg;
                _localGridNorthV23 = currentNorthM;
                _localGridEastV23 = currentEastM;
                _localGridLastLatV23 = lastLatDeg;
                _localGridLastLngV23 = lastLngDeg;
                _localGridOwnerGridV39 = grid;
                // Reset before capture, so an invalid index leaves no row to match.
                _localGridLastRowV39 = null;
                if (grid != null && !grid.IsDisposed && lastRowIndex >= 0 && lastRowIndex < grid.Rows.Count)
                {
                    var row = grid.Rows[lastRowIndex];
                    if (row != null && !row.IsNewRow)
                        _localGridLastRowV39 = row;
                }
                // Assigns an id if the chain has none yet.
                if (string.IsNullOrEmpty(_localGridClosureSessionIdV38))
                    _localGridClosureSessionIdV38 = Guid.NewGuid().ToString("N");
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.VectorClosureSession.UpdateV38", new object[]
                {
                    "schema", "vector-closure-stable-session-v38",
                    "closureSessionId", _localGridClosureSessionIdV38,
                    "closureSessionRevision", _localGridClosureSessionRevisionV38,
                    "originLat", originLatDeg, "originLng", originLngDeg,
                    "lastLat", lastLatDeg, "lastLng", lastLngDeg,
                    "lastRowIndex", lastRowIndex,
                    "rowIdentityCaptured", _localGridLastRowV39 != null,
                    "gridNorthM", currentNorthM, "gridEastM", currentEastM
                });
            }
        }


        /// <summary>
        /// V20 兼容旧调用名：直接按 MP 航点表方位/距离语义求解。
        /// </summary>
        private static void ResolveGeneratedWaypointByMpTableSemanticsV20(
            DataGridView grid,
            int baseRowIndex,
            int insertRowZeroBased,
            int colLat,
            int colLng,
            int colAlt,
            double baseLat,
            double baseLng,
            double baseAlt,
            double inputBearingDeg,
            double inputDistanceMeters,
            out double outLat,
            out double outLng)
        {
            // Only the base point, bearing and distance reach the solver.
            MpTableDirectStepV33(baseLat, baseLng, inputBearingDeg, inputDistanceMeters, out outLat, out outLng);
        }



        /// <summary>
        /// V37.1 向量闭合步长。北/东位移在原点切平面累加，再用等距方位投影映射回球面。
        /// </summary>
        private static void ResolveVectorClosureStepV37(
            double originLatDeg,
            double originLngDeg,
            double currentNorthM,
            double currentEastM,
            double headingDeg,
            double distanceMeters,
            out double outLatDeg,
            out double outLngDeg,
            out double nextNorthM,
            out double nextEastM)
        {
            // Clears any earlier bounds failure so that a stale reason cannot be shown for this
            // step.
            ClearLastMapBoundsBlockV27();

            // A non-finite distance becomes zero, giving zero offsets for this leg.
            if (!IsFinite(distanceMeters))
                distanceMeters = 0.0;

            double normalizedHeading = Normalize360(headingDeg);
            double signedDistance = distanceMeters;
            // A negative distance reverses the heading by adding 180 (the value of
            // MpMapMaxLngDegV27): heading 30 with -100 m becomes heading 210 with 100 m.
            if (signedDistance < 0.0)
            {
                signedDistance = -signedDistance;
                normalizedHeading = Normalize360(normalizedHeading + MpMapMaxLngDegV27);
            }

            double headingRad = normalizedHeading * DegToRadV23;
            // North is d·cos and east is d·sin: heading 90 with 100 m gives about 0 m north and
            // 100 m east.
            double deltaNorthM = signedDistance * Math.Cos(headingRad);
            double deltaEastM = signedDistance * Math.Sin(headingRad);

            // 仍用航向/距离计算，但绝不把 MP 当前行的绝对反算角度当成请求播种。
            nextNorthM = currentNorthM + deltaNorthM;
            // Totals build up from one origin, so legs whose deltas sum to zero project back onto
            // the origin itself.
            nextEastM = currentEastM + deltaEastM;

            string reason;
            double firstBlockedDistanceM;
            int sampleCount;
            // Samples the straight north/east segment between the old and new totals; every sample
            // must project inside the map and within the one-hemisphere radius.
            if (!TryVectorGridSegmentWithinMpBoundsV32(
                    originLatDeg, originLngDeg,
                    currentNorthM, currentEastM, nextNorthM, nextEastM,
                    signedDistance, out reason, out firstBlockedDistanceM, out sampleCount))
            {
                // The first blocked distance found by bisection is stored for the caller's dialog.
                SetLastMapBoundsBlockV27(reason, firstBlockedDistanceM, signedDistance);
                outLatDeg = double.NaN;
                outLngDeg = double.NaN;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.VectorClosureBlockedV37", new object[]
                {
                    "model", "mp-vector-closure-v37",
                    "schema", "bearing-distance-semantic-split-v37",
                    "originLat", originLatDeg, "originLng", originLngDeg,
                    "headingDeg", normalizedHeading, "distanceM", signedDistance,
                    "fromNorthM", currentNorthM, "fromEastM", currentEastM,
                    "toNorthM", nextNorthM, "toEastM", nextEastM,
                    "reason", reason, "firstBlockedDistanceM", firstBlockedDistanceM,
                    "boundarySamples", sampleCount
                });
                return;
            }

            double rhoM;
            // Azimuthal-equidistant inverse from the origin; rhoM is the straight-line offset
            // length in metres.
            MpLocalGridToLatLngNoWrapV32(originLatDeg, originLngDeg,
                                         nextNorthM, nextEastM,
                                         out outLatDeg, out outLngDeg, out rhoM);

            // Checks the endpoint range again after projection.
            if (!IsWithinMpMapBoundsNoWrapV27(outLatDeg, outLngDeg))
            {
                SetLastMapBoundsBlockV27("目标点经纬度超出 MP 地图范围。", signedDistance, signedDistance);
                outLatDeg = double.NaN;
                outLngDeg = double.NaN;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.VectorClosureBlockedV37", new object[]
                {
                    "model", "mp-vector-closure-v37",
                    "schema", "bearing-distance-semantic-split-v37",
                    "originLat", originLatDeg, "originLng", originLngDeg,
                    "headingDeg", normalizedHeading, "distanceM", signedDistance,
                    "fromNorthM", currentNorthM, "fromEastM", currentEastM,
                    "toNorthM", nextNorthM, "toEastM", nextEastM,
                    "reason", _lastMapBoundsReasonV27
                });
                return;
            }

            // The leg's own length and direction are recomputed from the deltas for the log; they
            // should equal the request up to rounding.
            double vectorDistanceM = Math.Sqrt(deltaNorthM * deltaNorthM + deltaEastM * deltaEastM);
            double vectorAzimuthDeg = Normalize360(Math.Atan2(deltaEastM, deltaNorthM) * RadToDegV23);
            double vectorAzimuthErrorDeg = MpSignedAzDeltaV20(vectorAzimuthDeg, normalizedHeading);
            double vectorDistanceErrorM = vectorDistanceM - signedDistance;

            // 额外记录 MP 表格会怎样显示当前端点；这只是诊断，不作为算法收敛目标。
            double mpDiagOriginDistanceM = MpHaversineDistanceMetersV23(originLatDeg, originLngDeg, outLatDeg, outLngDeg);

            // Records the step, the running totals and the diagnostics; only the north/east totals
            // drive later steps.
            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.VectorClosureV38", new object[]
            {
                "model", "mp-vector-closure-v38-stable-session",
                "schema", "bearing-distance-semantic-split-stable-session-v38",
                "closureSessionId", GetVectorClosureSessionIdV38(),
                "authoritativeMetric", "local-vector-north-east-closure",
                "mpTableMetric", "diagnostic-only",
                "originLat", originLatDeg, "originLng", originLngDeg,
                "headingDeg", normalizedHeading, "distanceM", signedDistance,
                "deltaNorthM", deltaNorthM, "deltaEastM", deltaEastM,
                "fromNorthM", currentNorthM, "fromEastM", currentEastM,
                "toNorthM", nextNorthM, "toEastM", nextEastM,
                "outLat", outLatDeg, "outLng", outLngDeg,
                "rhoM", rhoM,
                "vectorSegmentDistanceM", vectorDistanceM,
                "vectorSegmentDistanceErrorM", vectorDistanceErrorM,
                "vectorSegmentAzimuthDeg", vectorAzimuthDeg,
                "vectorSegmentAzimuthErrorDeg", vectorAzimuthErrorDeg,
                "mpDiagnosticOriginDistanceM", mpDiagOriginDistanceM,
                "preservedLocalClosure", true,
                "usedLargeDistanceGuard", false
            });
        }

        private static string GetVectorClosureSessionIdV38()
        {
            // Read under the lock; null becomes an empty string.
            lock (LocalGridChainLockV23)
            {
                return _localGridClosureSessionIdV38 ?? "";
            }
        }

        private static void ResetLocalGridChainV37()
        {
            // Clears all vector-closure state and the id under the lock; the revision counter is
            // left as it is.
            lock (LocalGridChainLockV23)
            {
                string oldId = _localGridClosureSessionIdV38 ?? "";
                _localGridChainValidV23 = false;
                _localGridOriginLatV23 = 0.0;
                _localGridOriginLngV23 = 0.0;
                _localGridNorthV23 = 0.0;
                _localGridEastV23 = 0.0;
                _localGridLastLatV23 = 0.0;
                _localGridLastLngV23 = 0.0;
                _localGridOwnerGridV39 = null;
                _localGridLastRowV39 = null;
                _localGridClosureSessionIdV38 = null;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.VectorClosureSession.ResetV38", new object[]
                {
                    "schema", "vector-closure-stable-session-v38",
                    "oldClosureSessionId", oldId,
                    "reason", "explicit-reset-call"
                });
            }
        }

        private static void MpTableDirectStepV33(
            double baseLatDeg,
            double baseLngDeg,
            double displayedAzimuthDeg,
            double distanceMeters,
            out double outLatDeg,
            out double outLngDeg)
        {
            // Clears any earlier bounds failure so that a stale reason cannot be shown for this
            // step.
            ClearLastMapBoundsBlockV27();

            // A base outside the map range is refused before solving, with NaN outputs.
            if (!IsFinite(baseLatDeg) || !IsFinite(baseLngDeg) ||
                !IsWithinMpMapBoundsNoWrapV27(baseLatDeg, baseLngDeg))
            {
                SetLastMapBoundsBlockV27("基准点不在 Mission Planner 地图范围内。", 0.0, Math.Abs(distanceMeters));
                outLatDeg = double.NaN;
                outLngDeg = double.NaN;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.BlockedByMpTableBoundsV33", new object[]
                {
                    "model", "mp-flightplanner-table-dist-az-v33",
                    "reason", _lastMapBoundsReasonV27,
                    "baseLat", baseLatDeg, "baseLng", baseLngDeg,
                    "displayedAzimuthDeg", Normalize360(displayedAzimuthDeg), "distanceM", distanceMeters
                });
                return;
            }

            // A non-finite distance becomes zero.
            if (!IsFinite(distanceMeters))
                distanceMeters = 0.0;

            double requestedAbsDistance = Math.Abs(distanceMeters);
            double normalizedDisplayedAz = Normalize360(displayedAzimuthDeg);
            // A negative distance means the opposite direction: AZ 30 with -50 m is solved as AZ
            // 210 with 50 m.
            if (distanceMeters < 0.0)
                normalizedDisplayedAz = Normalize360(normalizedDisplayedAz + MpMapMaxLngDegV27);

            // Zero distance returns the base point itself, without solving.
            if (requestedAbsDistance <= 0.0)
            {
                outLatDeg = baseLatDeg;
                outLngDeg = baseLngDeg;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.MpTableDirectV33", new object[]
                {
                    "model", "mp-flightplanner-table-dist-az-v33",
                    "schema", "bearing-distance-mp-table-semantics-v33",
                    "baseLat", baseLatDeg, "baseLng", baseLngDeg,
                    "displayedAzimuthDeg", normalizedDisplayedAz, "distanceM", 0.0,
                    "outLat", outLatDeg, "outLng", outLngDeg,
                    "selectedSegmentDistanceM", 0.0,
                    "selectedSegmentDistanceErrorM", 0.0,
                    "selectedSegmentAzimuthDeg", normalizedDisplayedAz,
                    "selectedSegmentAzimuthErrorDeg", 0.0,
                    "usedMpSourceRadiusM", MpDistanceRadiusMetersV23,
                    "zeroDistanceGenerated", true
                });
                return;
            }

            string reason;
            double firstBlockedDistanceM;
            int sampleCount;
            double solvedInitialBearingDeg;
            // Finds the initial bearing whose endpoint shows the requested AZ at the requested
            // distance, then checks that the whole path stays on the map.
            if (!TrySolveMpTableEndpointWithinMapBoundsV33(
                    baseLatDeg, baseLngDeg,
                    normalizedDisplayedAz, requestedAbsDistance,
                    out outLatDeg, out outLngDeg,
                    out solvedInitialBearingDeg, out reason, out firstBlockedDistanceM, out sampleCount))
            {
                // The stored reason and blocked distance feed the dialog shown by the caller.
                SetLastMapBoundsBlockV27(reason, firstBlockedDistanceM, requestedAbsDistance);
                outLatDeg = double.NaN;
                outLngDeg = double.NaN;
                SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.BlockedByMpTableBoundsV33", new object[]
                {
                    "model", "mp-flightplanner-table-dist-az-v33",
                    "schema", "bearing-distance-mp-table-semantics-v33",
                    "baseLat", baseLatDeg, "baseLng", baseLngDeg,
                    "displayedAzimuthDeg", normalizedDisplayedAz, "distanceM", requestedAbsDistance,
                    "reason", reason, "firstBlockedDistanceM", firstBlockedDistanceM,
                    "boundarySamples", sampleCount,
                    "mpLatMin", MpMapMinLatDegV27, "mpLatMax", MpMapMaxLatDegV27,
                    "mpLngMin", MpMapMinLngDegV27, "mpLngMax", MpMapMaxLngDegV27,
                    "usedMpSourceRadiusM", MpDistanceRadiusMetersV23
                });
                return;
            }

            // Recomputes what the table will show, for logging only. A 1000 m leg with 1e-6° AZ
            // error has a cross-track error of about 1000·sin(1.745e-8) ≈ 1.7e-5 m.
            double mpDisplayedDistance = MpHaversineDistanceMetersV23(baseLatDeg, baseLngDeg, outLatDeg, outLngDeg);
            double mpDisplayedAzimuth = MpTableDisplayedAzimuthDegV33(baseLatDeg, baseLngDeg, outLatDeg, outLngDeg);
            double distanceError = mpDisplayedDistance - requestedAbsDistance;
            double azimuthError = MpSignedAzDeltaV20(mpDisplayedAzimuth, normalizedDisplayedAz);
            double crossTrackM = requestedAbsDistance * Math.Abs(Math.Sin(azimuthError * DegToRadV23));

            SaBinaryBlackBoxLog.RecordAlgorithmStep("WaypointGenerate", "BearingDistance.MpTableDirectV33", new object[]
            {
                "model", "mp-flightplanner-table-dist-az-v33",
                "schema", "bearing-distance-mp-table-semantics-v33",
                "authoritativeMetric", "mp-flightplanner-setgradanddistandaz",
                "baseLat", baseLatDeg, "baseLng", baseLngDeg,
                "displayedAzimuthDeg", normalizedDisplayedAz, "distanceM", requestedAbsDistance,
                "solvedInitialBearingDeg", solvedInitialBearingDeg,
                "outLat", outLatDeg, "outLng", outLngDeg,
                "selectedSegmentDistanceM", mpDisplayedDistance,
                "selectedSegmentDistanceErrorM", distanceError,
                "selectedSegmentAzimuthDeg", mpDisplayedAzimuth,
                "selectedSegmentAzimuthErrorDeg", azimuthError,
                "selectedCrossTrackErrorM", crossTrackM,
                "usedMpSourceRadiusM", MpDistanceRadiusMetersV23,
                "boundarySamples", sampleCount,
                "note", "This endpoint is solved against MP FlightPlanner Dist/AZ semantics, not MP newpos radius 6378100 and not vector-closure diagnostics."
            });
        }

        private static bool TrySolveMpTableEndpointWithinMapBoundsV33(
            double baseLatDeg,
            double baseLngDeg,
            double targetDisplayedAzDeg,
            double distanceMeters,
            out double outLatDeg,
            out double outLngDeg,
            out double initialBearingDeg,
            out string reason,
            out double firstBlockedDistanceM,
            out int sampleCount)
        {
            // Outputs default to the base point, with the target AZ as the bearing.
            outLatDeg = baseLatDeg;
            outLngDeg = baseLngDeg;
            initialBearingDeg = Normalize360(targetDisplayedAzDeg);
            reason = string.Empty;
            firstBlockedDistanceM = 0.0;
            sampleCount = 0;

            // A base outside the map range fails immediately.
            if (!IsWithinMpMapBoundsNoWrapV27(baseLatDeg, baseLngDeg))
            {
                reason = "基准点不在 MP 地图范围内。";
                return false;
            }

            if (!IsFinite(distanceMeters))
                distanceMeters = 0.0;
            double requestedAbsDistance = Math.Abs(distanceMeters);
            // Zero distance is trivially solved as the base point.
            if (requestedAbsDistance <= 0.0)
                return true;

            // MpMaxShortestDistanceMetersV28 is π × 6371000 m, half the sphere's circumference;
            // two endpoints cannot show a longer shortest distance.
            if (requestedAbsDistance > MpMaxShortestDistanceMetersV28 + MpRepresentableDistanceEpsilonMetersV28)
            {
                firstBlockedDistanceM = MpMaxShortestDistanceMetersV28;
                reason = "输入距离超过 Mission Planner 航点表两点最短球面距离可表达上限。";
                return false;
            }

            // Fails near the antipodal singularity, where no bearing gives the requested AZ to
            // within 1e-6°.
            if (!TrySolveInitialBearingForMpDisplayedAzimuthV33(baseLatDeg, baseLngDeg,
                targetDisplayedAzDeg, requestedAbsDistance,
                out initialBearingDeg, out outLatDeg, out outLngDeg))
            {
                reason = "无法稳定求解满足 MP 航点表 AZ 的目标点，通常发生在接近对跖点的方位角奇异区。";
                firstBlockedDistanceM = requestedAbsDistance;
                return false;
            }

            // One sample every 100 km, kept between 16 and 2048: 1,000 km gives 10, raised to 16;
            // the maximum distance gives 201.
            sampleCount = (int)Math.Ceiling(requestedAbsDistance / MpMapBoundsSampleStepMetersV27);
            if (sampleCount < MpMapBoundsMinSamplesV27)
                sampleCount = MpMapBoundsMinSamplesV27;
            if (sampleCount > MpMapBoundsMaxSamplesV27)
                sampleCount = MpMapBoundsMaxSamplesV27;

            double previousLegalDistance = 0.0;
            // Walks the great circle from the base along the solved bearing without wrapping, so
            // crossing ±180° longitude shows up as out of range.
            for (int s = 1; s <= sampleCount; s++)
            {
                double legDistance = requestedAbsDistance * ((double)s / (double)sampleCount);
                double latCandidate;
                double lngCandidate;
                MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, initialBearingDeg, legDistance, out latCandidate, out lngCandidate);
                if (!IsWithinMpMapBoundsNoWrapV27(latCandidate, lngCandidate))
                {
                    double goodDistance = previousLegalDistance;
                    double badDistance = legDistance;
                    // Bisects 48 times between the last legal distance and the first illegal one
                    // to estimate where the path leaves the map.
                    for (int iter = 0; iter < 48; iter++)
                    {
                        double mid = 0.5 * (goodDistance + badDistance);
                        double tryLat;
                        double tryLng;
                        MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, initialBearingDeg, mid, out tryLat, out tryLng);
                        if (IsWithinMpMapBoundsNoWrapV27(tryLat, tryLng))
                            goodDistance = mid;
                        else
                            badDistance = mid;
                    }
                    firstBlockedDistanceM = badDistance;
                    reason = "沿当前方位继续前进会在约 " + badDistance.ToString("0.######", CultureInfo.InvariantCulture) + " m 处越出 MP 地图范围。";
                    return false;
                }
                previousLegalDistance = legDistance;
            }

            // Final check on the solved endpoint itself.
            if (!IsWithinMpMapBoundsNoWrapV27(outLatDeg, outLngDeg))
            {
                firstBlockedDistanceM = requestedAbsDistance;
                reason = "目标点经纬度超出 MP 地图范围。";
                return false;
            }

            return true;
        }

        private static bool TrySolveInitialBearingForMpDisplayedAzimuthV33(
            double baseLatDeg,
            double baseLngDeg,
            double targetDisplayedAzDeg,
            double distanceMeters,
            out double initialBearingDeg,
            out double outLatDeg,
            out double outLngDeg)
        {
            // Defaults: bearing = target AZ and endpoint = base.
            initialBearingDeg = Normalize360(targetDisplayedAzDeg);
            outLatDeg = baseLatDeg;
            outLngDeg = baseLngDeg;
            // Zero or non-finite distance returns the base immediately, with success.
            if (!IsFinite(distanceMeters) || distanceMeters <= 0.0)
                return true;

            // GMap 两点显示方位：W = great-circle(target -> base) + 180。
            double desiredReverseBearing = Normalize360(targetDisplayedAzDeg);
            // The search starts at the target AZ as the initial bearing.
            double b = desiredReverseBearing;
            double bestLat = baseLatDeg;
            double bestLng = baseLngDeg;
            double bestErr = double.MaxValue;

            // 牛顿迭代先落到理论根附近；随后局部搜索保证最终写入点同时满足
            // 用户输入距离与 MP 航点表 AZ，不用事后夹取扭曲距离。
            for (int iter = 0; iter < MpMapBoundsMinSamplesV27; iter++)
            {
                double reverseForwardLat;
                double reverseForwardLng;
                // The forward point at trial bearing b, and the AZ the MP table would display for
                // it.
                MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, b, distanceMeters, out reverseForwardLat, out reverseForwardLng);
                double displayedAz = MpTableDisplayedAzimuthDegV33(baseLatDeg, baseLngDeg, reverseForwardLat, reverseForwardLng);
                double errAz = MpSignedAzDeltaV20(displayedAz, targetDisplayedAzDeg);
                double absErr = Math.Abs(errAz);
                // Keeps the best bearing and endpoint seen across both search stages.
                if (absErr < bestErr)
                {
                    bestErr = absErr;
                    initialBearingDeg = b;
                    bestLat = reverseForwardLat;
                    bestLng = reverseForwardLng;
                }
                // Stops once the displayed AZ matches to within 1e-10°.
                if (absErr <= 1e-10)
                    break;

                const double hDeg = 0.0001;
                double latP, lngP, latM, lngM;
                MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, Normalize360(b + hDeg), distanceMeters, out latP, out lngP);
                MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, Normalize360(b - hDeg), distanceMeters, out latM, out lngM);
                double azP = MpTableDisplayedAzimuthDegV33(baseLatDeg, baseLngDeg, latP, lngP);
                double azM = MpTableDisplayedAzimuthDegV33(baseLatDeg, baseLngDeg, latM, lngM);
                // Numerical derivative of displayed AZ with respect to initial bearing, with the
                // difference taken through MpSignedAzDeltaV20 so wraparound at 0/360 does not
                // distort it.
                double derivative = MpSignedAzDeltaV20(azP, azM) / (2.0 * hDeg);
                if (!IsFinite(derivative) || Math.Abs(derivative) < 1e-9)
                    break;

                // Newton update errAz/derivative, clamped to ±90°; the loop runs at most 16 times
                // (the MpMapBoundsMinSamplesV27 value).
                double update = errAz / derivative;
                if (!IsFinite(update))
                    break;
                const double maxStepDeg = 90.0;
                if (update > maxStepDeg) update = maxStepDeg;
                if (update < -maxStepDeg) update = -maxStepDeg;
                b = Normalize360(b - update);
            }

            // 局部网格细化：每轮以当前最优值为中心，步长缩小 8 倍。
            double step = 2.0;
            // Five refinement passes, each trying 17 evenly spaced bearings across ±step around
            // the current best; step shrinks 2, 0.25, 0.03125, 0.00390625, 0.00048828125°.
            for (int pass = 0; pass < 5; pass++)
            {
                double center = initialBearingDeg;
                for (int k = -8; k <= 8; k++)
                {
                    double candidate = Normalize360(center + step * ((double)k / 8.0));
                    double lat;
                    double lng;
                    MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, candidate, distanceMeters, out lat, out lng);
                    double az = MpTableDisplayedAzimuthDegV33(baseLatDeg, baseLngDeg, lat, lng);
                    double absErr = Math.Abs(MpSignedAzDeltaV20(az, targetDisplayedAzDeg));
                    if (absErr < bestErr)
                    {
                        bestErr = absErr;
                        initialBearingDeg = candidate;
                        bestLat = lat;
                        bestLng = lng;
                    }
                }
                step *= 0.125;
            }

            outLatDeg = bestLat;
            outLngDeg = bestLng;
            initialBearingDeg = Normalize360(initialBearingDeg);
            // The result is accepted only if the best displayed-AZ error is within 1e-6°.
            return IsFinite(outLatDeg) && IsFinite(outLngDeg) && bestErr <= 1e-6;
        }

        private static double MpTableDisplayedAzimuthDegV33(
            double prevLatDeg,
            double prevLngDeg,
            double curLatDeg,
            double curLngDeg)
        {
            // The MP table's AZ is the great-circle bearing from the current point back to the
            // previous point plus 180 (the MpMapMaxLngDegV27 value). On the equator, with the
            // current point east of the previous, the reverse bearing is 270, which becomes 90.
            double reverseAz = MpGreatCircleBearingDegV24(curLatDeg, curLngDeg, prevLatDeg, prevLngDeg);
            return Normalize360(reverseAz + MpMapMaxLngDegV27);
        }

        private static bool TryVectorGridSegmentWithinMpBoundsV32(
            double originLatDeg,
            double originLngDeg,
            double fromNorthM,
            double fromEastM,
            double toNorthM,
            double toEastM,
            double requestedAbsDistanceM,
            out string reason,
            out double firstBlockedDistanceM,
            out int sampleCount)
        {
            // The out values are reset for every path.
            reason = string.Empty;
            firstBlockedDistanceM = 0.0;
            sampleCount = 0;

            // An origin outside the map range fails immediately.
            if (!IsWithinMpMapBoundsNoWrapV27(originLatDeg, originLngDeg))
            {
                reason = "局部向量原点不在 MP 地图范围内。";
                return false;
            }
            if (!IsFinite(requestedAbsDistanceM))
                requestedAbsDistanceM = 0.0;

            // Segment between the old and new totals in the origin's tangent plane.
            double deltaNorthM = toNorthM - fromNorthM;
            double deltaEastM = toEastM - fromEastM;
            double deltaDistanceM = Math.Sqrt(deltaNorthM * deltaNorthM + deltaEastM * deltaEastM);
            if (!IsFinite(deltaDistanceM))
            {
                reason = "输入距离或向量位移不是有限数。";
                return false;
            }
            // For a zero-length segment, only the single point needs checking.
            if (deltaDistanceM <= 0.0)
            {
                double lat;
                double lng;
                double rho;
                MpLocalGridToLatLngNoWrapV32(originLatDeg, originLngDeg, fromNorthM, fromEastM, out lat, out lng, out rho);
                if (!IsWithinMpMapBoundsNoWrapV27(lat, lng))
                {
                    reason = "零距离生成点不在 MP 地图范围内。";
                    return false;
                }
                return true;
            }
            // Segments longer than half the circumference are refused.
            if (deltaDistanceM > MpMaxShortestDistanceMetersV28 + MpRepresentableDistanceEpsilonMetersV28)
            {
                firstBlockedDistanceM = MpMaxShortestDistanceMetersV28;
                reason = "输入距离超过 Mission Planner 两个经纬度端点可表达的最短距离上限。";
                return false;
            }

            // One sample every 100 km, kept between 16 and 2048.
            sampleCount = (int)Math.Ceiling(deltaDistanceM / MpMapBoundsSampleStepMetersV27);
            if (sampleCount < MpMapBoundsMinSamplesV27) sampleCount = MpMapBoundsMinSamplesV27;
            if (sampleCount > MpMapBoundsMaxSamplesV27) sampleCount = MpMapBoundsMaxSamplesV27;

            double previousLegalDistance = 0.0;
            // Includes t = 0, so the starting point of the segment is checked too.
            for (int s = 0; s <= sampleCount; s++)
            {
                double t = sampleCount == 0 ? 1.0 : (double)s / (double)sampleCount;
                double candNorth = fromNorthM + deltaNorthM * t;
                double candEast = fromEastM + deltaEastM * t;
                double lat;
                double lng;
                double rho;
                MpLocalGridToLatLngNoWrapV32(originLatDeg, originLngDeg, candNorth, candEast, out lat, out lng, out rho);

                // A sample must project to a finite point within the one-hemisphere radius and
                // inside the map range.
                bool localOk = IsFinite(rho) && rho <= MpVectorFrameMaxRadiusMetersV32 + MpRepresentableDistanceEpsilonMetersV28 && IsWithinMpMapBoundsNoWrapV27(lat, lng);
                if (!localOk)
                {
                    double goodDistance = previousLegalDistance;
                    double badDistance = deltaDistanceM * t;
                    // Bisects 48 times between the last legal and first illegal distance along the
                    // segment to estimate where the limit is crossed.
                    for (int iter = 0; iter < 48; iter++)
                    {
                        double mid = 0.5 * (goodDistance + badDistance);
                        double tt = deltaDistanceM <= 0.0 ? 1.0 : mid / deltaDistanceM;
                        double nn = fromNorthM + deltaNorthM * tt;
                        double ee = fromEastM + deltaEastM * tt;
                        double tryLat, tryLng, tryRho;
                        MpLocalGridToLatLngNoWrapV32(originLatDeg, originLngDeg, nn, ee, out tryLat, out tryLng, out tryRho);
                        bool tryOk = IsFinite(tryRho) && tryRho <= MpVectorFrameMaxRadiusMetersV32 + MpRepresentableDistanceEpsilonMetersV28 && IsWithinMpMapBoundsNoWrapV27(tryLat, tryLng);
                        if (tryOk) goodDistance = mid;
                        else badDistance = mid;
                    }
                    firstBlockedDistanceM = badDistance;
                    reason = "沿当前向量方向继续前进会在约 " + badDistance.ToString("0.######", CultureInfo.InvariantCulture)
                          + " m 处越出 MP 地图或球面唯一表达范围。";
                    return false;
                }
                // Remembers how far along the segment the last legal sample was.
                previousLegalDistance = deltaDistanceM * t;
            }
            return true;
        }

        private static void MpLocalGridToLatLngNoWrapV32(
            double originLatDeg,
            double originLngDeg,
            double northM,
            double eastM,
            out double outLatDeg,
            out double outLngDeg,
            out double rhoM)
        {
            // NaN outputs remain for every rejected input.
            outLatDeg = double.NaN;
            outLngDeg = double.NaN;
            rhoM = double.NaN;
            if (!IsFinite(originLatDeg) || !IsFinite(originLngDeg) ||
                !IsFinite(northM) || !IsFinite(eastM))
                return;

            double lat0 = originLatDeg * DegToRadV23;
            double lng0 = originLngDeg * DegToRadV23;
            // rhoM is the distance from the origin to the projected point, in metres.
            rhoM = Math.Sqrt(northM * northM + eastM * eastM);
            if (!IsFinite(rhoM))
                return;

            // Offsets under 1e-12 m return the origin coordinate unchanged.
            if (rhoM < 1e-12)
            {
                outLatDeg = originLatDeg;
                outLngDeg = originLngDeg;
                return;
            }
            // Offsets beyond the hemisphere radius cannot be projected uniquely and return NaN
            // coordinates.
            if (rhoM > MpVectorFrameMaxRadiusMetersV32 + MpRepresentableDistanceEpsilonMetersV28)
                return;

            // Azimuthal equidistant inverse: angular distance = rho / 6371000, and north/rho and
            // east/rho act as cos and sin of the azimuth.
            double angDist = rhoM / MpDistanceRadiusMetersV23;
            double sinAng = Math.Sin(angDist);
            double cosAng = Math.Cos(angDist);
            double sinLat0 = Math.Sin(lat0);
            double cosLat0 = Math.Cos(lat0);
            // Clamped so rounding cannot push Asin outside its domain.
            double sinLat = cosAng * sinLat0 + northM * sinAng * cosLat0 / rhoM;
            if (sinLat > 1.0) sinLat = 1.0;
            if (sinLat < -1.0) sinLat = -1.0;
            double lat = Math.Asin(sinLat);
            // Longitude is left unwrapped, so values beyond ±180 fail the range checks instead of
            // wrapping.
            double lng = lng0 + Math.Atan2(eastM * sinAng, rhoM * cosLat0 * cosAng - northM * sinLat0 * sinAng);
            outLatDeg = lat * RadToDegV23;
            outLngDeg = lng * RadToDegV23;
        }


        private const double BearingDistanceCommercialDistanceToleranceMetersV26 = 0.001;
        private const double BearingDistanceCommercialAzimuthToleranceDegV26 = 1e-6;
        private const double BearingDistanceAzimuthComparableMaxDistanceMetersV26 = 20015086.78602057;
        private const double BearingDistanceCommercialCrossTrackToleranceMetersV31 = 0.001;
        /// <summary>
        /// Largest tangent-plane offset that the vector projection accepts.
        /// </summary>
        private const double MpVectorFrameMaxRadiusMetersV32 = 20015086.795020573;
        /// <summary>
        /// Equal to 2π × 6371000 m, the full circumference of the sphere used here.
        /// </summary>
        private const double MpFullCircumferenceMetersV26 = 40030173.59204114;
        /// <summary>
        /// The lat/lng range used by every bounds check in this class.
        /// </summary>
        private const double MpMapMinLatDegV27 = -90.0;
        private const double MpMapMaxLatDegV27 = 90.0;
        private const double MpMapMinLngDegV27 = -180.0;
        private const double MpMapMaxLngDegV27 = 180.0;
        /// <summary>
        /// Margin of 1e-12° that IsWithinMpMapBoundsNoWrapV27 allows past each limit.
        /// </summary>
        private const double MpMapBoundsEpsilonDegV27 = 1e-12;
        /// <summary>
        /// Sample count limits and spacing for walking a path and checking it against the map
        /// range.
        /// </summary>
        private const int MpMapBoundsMinSamplesV27 = 16;
        private const int MpMapBoundsMaxSamplesV27 = 2048;
        private const double MpMapBoundsSampleStepMetersV27 = 100000.0;
        /// <summary>
        /// π × 6371000 m: the longest shortest distance that two points can have on this sphere.
        /// </summary>
        private const double MpMaxShortestDistanceMetersV28 = 20015086.79602057;
        /// <summary>
        /// Tolerance for rounding, added to the distance and radius limits.
        /// </summary>
        private const double MpRepresentableDistanceEpsilonMetersV28 = 1e-5;

        /// <summary>
        /// The last bounds failure. Solvers set it and the caller reads it right after; nothing
        /// synchronizes it.
        /// </summary>
        private static string _lastMapBoundsReasonV27 = "";
        private static bool _lastMapBoundsBlockedV27;
        private static double _lastMapBoundsFirstBlockedDistanceM_V27;
        private static double _lastMapBoundsRequestedDistanceM_V27;

        private static void ClearLastMapBoundsBlockV27()
        {
            // Resets all four fields together.
            _lastMapBoundsBlockedV27 = false;
            _lastMapBoundsReasonV27 = "";
            _lastMapBoundsFirstBlockedDistanceM_V27 = 0.0;
            _lastMapBoundsRequestedDistanceM_V27 = 0.0;
        }

        private static void SetLastMapBoundsBlockV27(string reason, double firstBlockedDistanceM, double requestedDistanceM)
        {
            // A null reason is replaced with a fixed tag.
            _lastMapBoundsBlockedV27 = true;
            _lastMapBoundsReasonV27 = reason ?? "out-of-mp-map-bounds";
            _lastMapBoundsFirstBlockedDistanceM_V27 = firstBlockedDistanceM;
            _lastMapBoundsRequestedDistanceM_V27 = requestedDistanceM;
        }

        private static void ShowWaypointGenerateMapBoundsBlockedV27(
            IWin32Window owner,
            string toolName,
            int stepIndex,
            double baseLatDeg,
            double baseLngDeg,
            double bearingDeg,
            double distanceM)
        {
            // Uses the stored reason only when the last solver actually recorded a block.
            string detail = _lastMapBoundsBlockedV27 ? _lastMapBoundsReasonV27 : "生成结果不在 Mission Planner 地图经纬度范围内。";
            // Shows the step number 1-based, along with the base point, normalized bearing,
            // distance and reason.
            MessageBox.Show(
                owner,
                toolName + "已取消生成：目标航点会超出 Mission Planner 地图范围。\r\n\r\n" +
                "允许范围：纬度 [-90, 90]，经度 [-180, 180]。\r\n" +
                "步骤：" + (stepIndex + 1).ToString(CultureInfo.InvariantCulture) + "\r\n" +
                "基点：" + baseLatDeg.ToString("0.############", CultureInfo.InvariantCulture) + ", " + baseLngDeg.ToString("0.############", CultureInfo.InvariantCulture) + "\r\n" +
                "方位角：" + Normalize360(bearingDeg).ToString("0.############", CultureInfo.InvariantCulture) + "°\r\n" +
                "距离：" + distanceM.ToString("0.############", CultureInfo.InvariantCulture) + " m\r\n" +
                "原因：" + detail,
                "航点生成越界",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private static bool IsWithinMpMapBoundsNoWrapV27(double latDeg, double lngDeg)
        {
            // NaN and infinity are out of range.
            if (!IsFinite(latDeg) || !IsFinite(lngDeg))
                return false;
            // Allows 1e-12° past each limit, so 180.0000000000005 is still accepted.
            return latDeg >= MpMapMinLatDegV27 - MpMapBoundsEpsilonDegV27 &&
                   latDeg <= MpMapMaxLatDegV27 + MpMapBoundsEpsilonDegV27 &&
                   lngDeg >= MpMapMinLngDegV27 - MpMapBoundsEpsilonDegV27 &&
                   lngDeg <= MpMapMaxLngDegV27 + MpMapBoundsEpsilonDegV27;
        }

        private static bool TrySolveDirectEndpointWithinMpMapBoundsV27(
            double baseLatDeg,
            double baseLngDeg,
            double bearingDeg,
            double distanceMeters,
            out double outLatDeg,
            out double outLngDeg,
            out string reason,
            out double firstBlockedDistanceM,
            out int sampleCount)
        {
            // Outputs default to the base point.
            outLatDeg = baseLatDeg;
            outLngDeg = baseLngDeg;
            reason = "";
            firstBlockedDistanceM = 0.0;
            sampleCount = 0;

            // A base outside the map range fails immediately.
            if (!IsWithinMpMapBoundsNoWrapV27(baseLatDeg, baseLngDeg))
            {
                reason = "基准点不在 MP 地图范围内。";
                return false;
            }

            if (!IsFinite(distanceMeters))
                distanceMeters = 0.0;

            double requestedAbsDistance = Math.Abs(distanceMeters);
            // Zero distance returns the base point.
            if (requestedAbsDistance <= 0.0)
            {
                outLatDeg = baseLatDeg;
                outLngDeg = baseLngDeg;
                return true;
            }

            // Distances beyond half the circumference are refused with an explanatory reason.
            if (requestedAbsDistance > MpMaxShortestDistanceMetersV28 + MpRepresentableDistanceEpsilonMetersV28)
            {
                firstBlockedDistanceM = MpMaxShortestDistanceMetersV28;
                reason = "输入距离超过 Mission Planner 地图两点最短距离可表达上限。" +
                         "MP 地图只能用两个经纬度端点显示最短球面距离，超过半个地球周长会被显示成较短距离，" +
                         "已取消生成。";
                return false;
            }

            double finalLat;
            double finalLng;
            // Endpoint on the unwrapped great circle.
            MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, bearingDeg, distanceMeters,
                out finalLat, out finalLng);

            // One sample every 100 km, kept between 16 and 2048.
            sampleCount = (int)Math.Ceiling(requestedAbsDistance / MpMapBoundsSampleStepMetersV27);
            if (sampleCount < MpMapBoundsMinSamplesV27)
                sampleCount = MpMapBoundsMinSamplesV27;
            if (sampleCount > MpMapBoundsMaxSamplesV27)
                sampleCount = MpMapBoundsMaxSamplesV27;

            double previousLegalDistance = 0.0;
            for (int s = 1; s <= sampleCount; s++)
            {
                // Samples use the signed distance, so a negative distance walks backward along the
                // bearing.
                double legDistance = distanceMeters * ((double)s / (double)sampleCount);
                double latCandidate;
                double lngCandidate;
                MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, bearingDeg, legDistance,
                    out latCandidate, out lngCandidate);

                if (!IsWithinMpMapBoundsNoWrapV27(latCandidate, lngCandidate))
                {
                    double goodDistance = previousLegalDistance;
                    double badDistance = Math.Abs(legDistance);
                    // Bisection works on absolute distances and reapplies the sign for each probe.
                    double signedDirection = distanceMeters < 0.0 ? -1.0 : 1.0;

                    for (int iter = 0; iter < 48; iter++)
                    {
                        double mid = 0.5 * (goodDistance + badDistance);
                        double tryLat;
                        double tryLng;
                        MpGreatCircleDirectNoNormalizeV27(baseLatDeg, baseLngDeg, bearingDeg, signedDirection * mid,
                            out tryLat, out tryLng);
                        if (IsWithinMpMapBoundsNoWrapV27(tryLat, tryLng))
                            goodDistance = mid;
                        else
                            badDistance = mid;
                    }

                    firstBlockedDistanceM = badDistance;
                    reason = "沿当前方位继续前进会在约 " + badDistance.ToString("0.######", CultureInfo.InvariantCulture) +
                             " m 处越出 MP 地图范围。";
                    return false;
                }

                previousLegalDistance = Math.Abs(legDistance);
            }

            // The unwrapped endpoint must itself be in range.
            if (!IsWithinMpMapBoundsNoWrapV27(finalLat, finalLng))
            {
                firstBlockedDistanceM = requestedAbsDistance;
                reason = "目标点经纬度超出 MP 地图范围。";
                return false;
            }

            outLatDeg = finalLat;
            outLngDeg = finalLng;
            return true;
        }

        /// <summary>
        /// 不包裹经纬度的球面直达算子。
        /// 这个版本只用于边界判定/采样，避免越界点被先 wrap 回地图内而漏检。
        /// </summary>
        private static void MpGreatCircleDirectNoNormalizeV27(
            double baseLatDeg,
            double baseLngDeg,
            double bearingDeg,
            double distanceMeters,
            out double outLatDeg,
            out double outLngDeg)
        {
            // A non-finite base gives NaN outputs.
            if (!IsFinite(baseLatDeg) || !IsFinite(baseLngDeg))
            {
                outLatDeg = double.NaN;
                outLngDeg = double.NaN;
                return;
            }
            // A non-finite distance becomes zero, which returns the base point.
            if (!IsFinite(distanceMeters))
                distanceMeters = 0.0;

            const double R = MpDistanceRadiusMetersV23;
            double ang = distanceMeters / R;
            double brg = Normalize360(bearingDeg) * DegToRadV23;
            double lat1 = baseLatDeg * DegToRadV23;
            double lon1 = baseLngDeg * DegToRadV23;

            double sinLat1 = Math.Sin(lat1);
            double cosLat1 = Math.Cos(lat1);
            double sinAng = Math.Sin(ang);
            double cosAng = Math.Cos(ang);

            // Standard spherical direct formula on a sphere of radius 6371000 m.
            double lat = Math.Asin(sinLat1 * cosAng + cosLat1 * sinAng * Math.Cos(brg));
            // Longitude is not wrapped: base 179° with 200 km due east on the equator gives about
            // 180.8°, which range checks then reject.
            double lon = lon1 + Math.Atan2(
                Math.Sin(brg) * sinAng * cosLat1,
                cosAng - sinLat1 * Math.Sin(lat));

            outLatDeg = lat * RadToDegV23;
            outLngDeg = lon * RadToDegV23;
        }
        /// <summary>
        /// V26 千米级无左右折返球面直达算子。
        /// </summary>
        private static void MpGreatCircleDirectFromBaseV26(
            double baseLatDeg,
            double baseLngDeg,
            double bearingDeg,
            double distanceMeters,
            out double outLatDeg,
            out double outLngDeg,
            out double pathModuloM,
            out double expectedShortestDistanceM)
        {
            // A non-finite base is replaced with 0/0.
            if (!IsFinite(baseLatDeg) || !IsFinite(baseLngDeg))
            {
                baseLatDeg = 0.0;
                baseLngDeg = 0.0;
            }
            if (!IsFinite(distanceMeters))
                distanceMeters = 0.0;

            const double R = 6371000.0;

            // 不用 Math.IEEERemainder(distance, fullCircumference) 直接取模，
            // 保留完整的有符号球面路径距离，只统一角度长度。
            double absDistance = Math.Abs(distanceMeters);
            // The sign of the distance decides the direction along the bearing; the full length is
            // kept, without reducing it modulo the circumference.
            double direction = distanceMeters < 0.0 ? -1.0 : 1.0;
            pathModuloM = absDistance;
            expectedShortestDistanceM = absDistance;
            double ang = direction * absDistance / R;
            double brg = Normalize360(bearingDeg) * DegToRadV23;
            double lat1 = baseLatDeg * DegToRadV23;
            double lon1 = baseLngDeg * DegToRadV23;

            double sinLat1 = Math.Sin(lat1);
            double cosLat1 = Math.Cos(lat1);
            double sinAng = Math.Sin(ang);
            double cosAng = Math.Cos(ang);

            double lat2 = Math.Asin(sinLat1 * cosAng + cosLat1 * sinAng * Math.Cos(brg));
            double lon2 = lon1 + Math.Atan2(
                Math.Sin(brg) * sinAng * cosLat1,
                cosAng - sinLat1 * Math.Sin(lat2));

            double latDeg = lat2 * RadToDegV23;
            double lonDeg = lon2 * RadToDegV23;
            // Latitude beyond ±90 is folded over the pole and longitude is wrapped, so the result
            // is always in range.
            NormalizeLatitudeLongitudeDegV23(ref latDeg, ref lonDeg);
            outLatDeg = latDeg;
            outLngDeg = MpWrapLongitudeV20(lonDeg);
        }

        private static double MpRepresentableShortestDistanceMetersV26(double requestedAbsDistanceM)
        {
            // Non-finite input gives 0.
            if (!IsFinite(requestedAbsDistanceM))
                return 0.0;

            // Reduces the path length to the shortest separation: a 30,000 km path becomes
            // 40,030,173.59 − 30,000,000 = 10,030,173.59 m.
            double pathModulo = requestedAbsDistanceM % MpFullCircumferenceMetersV26;
            if (!IsFinite(pathModulo))
                return 0.0;
            if (pathModulo > MpMaxShortestDistanceMetersV28)
                return MpFullCircumferenceMetersV26 - pathModulo;
            return pathModulo;
        }

        private static bool TryMpLatLngToLocalGridV25(double originLatDeg, double originLngDeg,
                                                      double latDeg, double lngDeg,
                                                      out double northM, out double eastM)
        {
            // Outputs start at zero.
            northM = 0.0;
            eastM = 0.0;
            if (!IsFinite(originLatDeg) || !IsFinite(originLngDeg) ||
                !IsFinite(latDeg) || !IsFinite(lngDeg))
                return false;

            // The same sphere radius as the rest of the class, written as a literal.
            const double R = 6371000.0;
            double lat0 = originLatDeg * DegToRadV23;
            double lat = latDeg * DegToRadV23;
            // The longitude difference is wrapped, so points across the antimeridian come out as
            // small offsets.
            double dLon = MpWrapLongitudeV20(lngDeg - originLngDeg) * DegToRadV23;

            double sinLat0 = Math.Sin(lat0);
            double cosLat0 = Math.Cos(lat0);
            double sinLat = Math.Sin(lat);
            double cosLat = Math.Cos(lat);
            double cosDLon = Math.Cos(dLon);

            // Cosine of the angular distance, clamped for Acos/Atan2 stability.
            double cosAng = sinLat0 * sinLat + cosLat0 * cosLat * cosDLon;
            if (cosAng > 1.0) cosAng = 1.0;
            if (cosAng < -1.0) cosAng = -1.0;

            // y and x are the east and north components of the direction to the point, scaled by
            // the sine of the angular distance.
            double y = cosLat * Math.Sin(dLon);
            double x = cosLat0 * sinLat - sinLat0 * cosLat * cosDLon;
            double r = Math.Sqrt(y * y + x * x);
            // r ≈ 0 means the same point (zero offsets) or the antipode (no unique direction, so
            // false).
            if (r < 1e-15)
            {
                if (cosAng > 0.0)
                {
                    northM = 0.0;
                    eastM = 0.0;
                    return true;
                }
                return false;
            }

            // Azimuthal equidistant forward projection: offset length = R × angle, in the
            // direction (x, y).
            double coef = Math.Atan2(r, cosAng) / r;
            eastM = R * coef * y;
            northM = R * coef * x;
            return IsFinite(northM) && IsFinite(eastM);
        }

        private static void MpLocalGridToLatLngV23(double originLatDeg, double originLngDeg,
                                                   double northM, double eastM,
                                                   out double outLatDeg, out double outLngDeg)
        {
            // Same projection as MpLocalGridToLatLngNoWrapV32, but the result is folded and
            // wrapped into range.
            const double R = 6371000.0;
            double lat0 = originLatDeg * DegToRadV23;
            double lon0 = originLngDeg * DegToRadV23;
            double rho = Math.Sqrt(northM * northM + eastM * eastM);

            // A near-zero offset returns the origin with its longitude wrapped.
            if (rho < 1e-12)
            {
                outLatDeg = originLatDeg;
                outLngDeg = MpWrapLongitudeV20(originLngDeg);
                return;
            }

            double ang = rho / R;
            double sinAng = Math.Sin(ang);
            double cosAng = Math.Cos(ang);
            double sinLat0 = Math.Sin(lat0);
            double cosLat0 = Math.Cos(lat0);

            // The sine is not clamped here before Asin.
            double lat = Math.Asin(cosAng * sinLat0 + northM * sinAng * cosLat0 / rho);
            double lon = lon0 + Math.Atan2(
                eastM * sinAng,
                rho * cosLat0 * cosAng - northM * sinLat0 * sinAng);

            double latDeg = lat * RadToDegV23;
            double lonDeg = lon * RadToDegV23;
            NormalizeLatitudeLongitudeDegV23(ref latDeg, ref lonDeg);
            outLatDeg = latDeg;
            outLngDeg = MpWrapLongitudeV20(lonDeg);
        }

        private static double MpDisplayedAzimuthV20(double prevLat, double prevLng, double curLat, double curLng)
        {
            // Same AZ rule as the MP table: reverse bearing plus 180.
            return MpTableDisplayedAzimuthDegV33(prevLat, prevLng, curLat, curLng);
        }



        private static void MpDirectByDisplayedAzimuthDistanceV20(
            double baseLat, double baseLng,
            double desiredDisplayedAzDeg, double desiredDisplayedDistanceMeters,
            out double outLat, out double outLng)
        {
            // Forwards to the MP-table solver.
            MpTableDirectStepV33(baseLat, baseLng, desiredDisplayedAzDeg,
                                 desiredDisplayedDistanceMeters, out outLat, out outLng);
        }

        private static double MpHaversineDistanceMetersV23(double lat1Deg, double lon1Deg, double lat2Deg, double lon2Deg)
        {
            // Non-finite input returns double.MaxValue, which is finite, so callers' tolerance
            // comparisons reject it rather than their IsFinite checks.
            if (!IsFinite(lat1Deg) || !IsFinite(lon1Deg) || !IsFinite(lat2Deg) || !IsFinite(lon2Deg))
                return double.MaxValue;

            // 12742000 is 2 × 6371000: the haversine result R·2·atan2 is folded into one constant.
            // One degree of latitude gives about 111,195 m.
            const double R = 12742000.0;
            double lat1 = lat1Deg * DegToRadV23;
            double lat2 = lat2Deg * DegToRadV23;
            double dLat = (lat2Deg - lat1Deg) * DegToRadV23;
            double dLon = MpWrapLongitudeV20(lon2Deg - lon1Deg) * DegToRadV23;
            double sinHalfLat = Math.Sin(dLat * 0.5);
            double sinHalfLon = Math.Sin(dLon * 0.5);
            double a = sinHalfLat * sinHalfLat + Math.Cos(lat1) * Math.Cos(lat2) * sinHalfLon * sinHalfLon;
            // Clamped so rounding cannot make the square roots invalid.
            if (a < 0.0) a = 0.0;
            if (a > 1.0) a = 1.0;
            return R * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
        }

        private static double MpGreatCircleBearingDegV24(
            double lat1Deg, double lon1Deg,
            double lat2Deg, double lon2Deg)
        {
            // Non-finite input gives 0.
            if (!IsFinite(lat1Deg) || !IsFinite(lon1Deg) ||
                !IsFinite(lat2Deg) || !IsFinite(lon2Deg))
                return 0.0;

            double lat1 = lat1Deg * DegToRadV23;
            double lat2 = lat2Deg * DegToRadV23;
            // The longitude difference is wrapped so bearings across the antimeridian point the
            // short way.
            double dLon = MpWrapLongitudeV20(lon2Deg - lon1Deg) * DegToRadV23;

            double y = Math.Sin(dLon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) -
                       Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);

            // Coincident points, or a start at a pole with no defined direction, return 0.
            if (Math.Abs(x) < 1e-15 && Math.Abs(y) < 1e-15)
                return 0.0;

            // Initial great-circle bearing, 0 = north, 90 = east.
            return Normalize360(Math.Atan2(y, x) * RadToDegV23);
        }

        private static double MpSignedAzDeltaV20(double actualDeg, double expectedDeg)
        {
            // Smallest signed difference: actual 10 with expected 350 gives +20, not -340.
            double d = Normalize360(actualDeg) - Normalize360(expectedDeg);
            while (d > 180.0) d -= 360.0;
            while (d < -180.0) d += 360.0;
            return d;
        }

        private static void NormalizeLatitudeLongitudeDegV23(ref double latDeg, ref double lonDeg)
        {
            // Non-finite input becomes 0/0.
            if (!IsFinite(latDeg) || !IsFinite(lonDeg))
            {
                latDeg = 0.0;
                lonDeg = 0.0;
                return;
            }

            // Latitudes outside -90..90 are folded back over the pole
            // (longitude shifted by 180) instead of being clamped.
            double t = latDeg + 90.0;
            // Latitude is shifted into [0, 360) after adding 90. Lat 95 gives t = 185 > 180, so
            // lat becomes 270 − 185 = 85 and the longitude moves by 180.
            t -= Math.Floor(t / 360.0) * 360.0;
            if (t <= 180.0)
            {
                latDeg = t - 90.0;
            }
            else
            {
                latDeg = 270.0 - t;
                lonDeg = lonDeg + 180.0;
            }

            lonDeg = MpWrapLongitudeV20(lonDeg);
        }

        private static double MpWrapLongitudeV20(double lon)
        {
            // NaN and infinity pass through unchanged, so range checks still reject them.
            if (double.IsNaN(lon) || double.IsInfinity(lon))
                return lon;
            // (lng + 540) % 360 - 180.
            // Latitude is intentionally NOT wrapped here.
            return ((lon + 540.0) % 360.0) - 180.0;
        }
        #endregion
    }
}
