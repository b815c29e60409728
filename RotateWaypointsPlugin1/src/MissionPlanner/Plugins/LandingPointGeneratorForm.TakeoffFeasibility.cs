/*
 * Checks whether a mission can fly straight from Home to its first task point, and refreshes the
 * planning waypoint list from the Mission Planner flight-plan grid.
 * TryRefreshWaypointsFromFlightPlanner fills _waypoints and the
 * _homeLatDeg/_homeLonDeg/_homeAltMeters fields, and the other two entry methods read them, so it
 * has to run and return true first. The UI helpers walk the WinForms control tree, find labels by
 * their text in Chinese or English, and parse the nearest text box to the right of each one. The
 * feasibility analysis only writes to the debug log. The engine rebuild turns the engine's ENU
 * path back into lat/lng points and stores them in a PlanResult.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MissionPlanner.Plugins
{
    public unsafe partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Runs five checks in a fixed order: local slope, wind, obstacles, turn angle at the
        /// entry, and a fixed-wing climb point. Every result goes to the debug log; nothing is
        /// returned or stored. Each missing precondition logs a reason and stops the analysis
        /// early.
        /// </summary>
        private void EvaluateDirectTakeoffFeasibility(
            double? windDirectionDegOpt,
            MountainUI? mountainOpt)
        {
            var dbg = QuantumModelDebugForm.Current;
            // When the debug form is not open, nothing is computed at all, because the log is the
            // only output.
            if (dbg == null) return;

            if (_engine == null || !_engine.IsModelInitialized)
            {
                dbg.LogMessage("【直连分析】数学引擎未初始化，请先打开窗口完成世界初始化。");
                return;
            }

            if (_waypoints == null || _waypoints.Length < 2)
            {
                dbg.LogMessage("【直连分析】航点数量不足，无法分析 Home→任务入口。");
                return;
            }

            // 当前任务语义：
            //   - Home 航点：IsHome != 0；
            //   - 任务入口：第一个非 Home 且经纬度有效的航点；
            //   - 入口之后的下一个任务点为可选。
            int homeIdx = -1;
            // Only the first waypoint flagged IsHome counts as Home. Any later flagged rows are
            // ignored.
            for (int i = 0; i < _waypoints.Length; i++)
            {
                if (_waypoints[i].IsHome != 0)
                {
                    homeIdx = i;
                    break;
                }
            }

            if (homeIdx < 0)
            {
                dbg.LogMessage("【直连分析】无法找到 Home 航点。");
                return;
            }

            int entryIdx = -1;    // 任务入口：第一个非 Home
            int nextIdx = -1;     // 入口之后的下一个非 Home（可选）

            // This scan starts again from index 0 and is independent of homeIdx, so the entry may
            // come before Home in the array. It stops as soon as a second qualifying point is
            // found.
            for (int i = 0; i < _waypoints.Length; i++)
            {
                var wp = _waypoints[i];
                if (wp.IsHome == 0 && IsValidLatLng(wp.Lat, wp.Lng))
                {
                    if (entryIdx < 0)
                    {
                        entryIdx = i;
                    }
                    else if (nextIdx < 0)
                    {
                        nextIdx = i;
                        break;
                    }
                }
            }

            if (entryIdx < 0)
            {
                dbg.LogMessage("【直连分析】未找到任务入口点（非 Home 且 Lat/Lon 有效的航点）。");
                return;
            }

            if (nextIdx < 0)
            {
                dbg.LogMessage("【直连分析】任务入口点之后没有第二个任务点，入口处转弯分析将被略过。");
            }


            // 底层 ENU 转换
            var world = _engine.GetWorld();

            // Home 航点的 ENU 坐标，作为临时路径的首点
            var refEnu = new ElroTec.World9.EnuVector(0, 0, 0);
            // Home is converted using its waypoint altitude. refEnu is used only as the first
            // point of the temporary path in step 5.
            var home = _waypoints[homeIdx];
            var geo0 = new ElroTec.World9.GeoCoordinate(
                ElroTec.World9.DegToRad(home.Lat),
                ElroTec.World9.DegToRad(home.Lng),
                home.Alt);
            world.GeoToEnu(&geo0, &refEnu);

            // 虚拟 VTOL 点：Home + 起飞高度
            double homeAlt = _homeAltMeters.Value;
            // The virtual VTOL point sits straight above the home fields' position at homeAlt plus
            // the configured takeoff height. It is not placed above the home waypoint's own
            // Lat/Lng/Alt.
            double vtolAlt = homeAlt + _configuredTakeoffHeightMeters;
            var geoVTOL = new ElroTec.World9.GeoCoordinate(
                ElroTec.World9.DegToRad(_homeLatDeg.Value),
                ElroTec.World9.DegToRad(_homeLonDeg.Value),
                vtolAlt);
            var vtolEnu = new ElroTec.World9.EnuVector(0, 0, 0);
            world.GeoToEnu(&geoVTOL, &vtolEnu);

            var entry = _waypoints[entryIdx];
            var entryEnu = new ElroTec.World9.EnuVector(0, 0, 0);
            double entryAlt = entry.Alt;
            var geoEntry = new ElroTec.World9.GeoCoordinate(
                ElroTec.World9.DegToRad(entry.Lat),
                ElroTec.World9.DegToRad(entry.Lng),
                entry.Alt);
            world.GeoToEnu(&geoEntry, &entryEnu);

            var nextEnu = new ElroTec.World9.EnuVector(0, 0, 0);
            bool hasNext = false;
            // nextEnu keeps its zero value when there is no next point. hasNext guards every later
            // use of it.
            if (nextIdx >= 0)
            {
                var next = _waypoints[nextIdx];
                var geoNext = new ElroTec.World9.GeoCoordinate(
                    ElroTec.World9.DegToRad(next.Lat),
                    ElroTec.World9.DegToRad(next.Lng),
                    next.Alt);
                world.GeoToEnu(&geoNext, &nextEnu);
                hasNext = true;
            }

            dbg.LogMessage(
                $"【直连分析】Home索引={homeIdx}，虚拟VTOL点=(Home+{_configuredTakeoffHeightMeters:F1}m)，入口点索引={entryIdx}，" +
                $"下一个任务点索引=" + (hasNext ? nextIdx.ToString() : "无") + "。");

            // ------------------------------------------------------------
            // 1. 局部坡度段：VTOL → 入口
            // ------------------------------------------------------------
            double maxSlope = FixedWingMaxSlope;

            // 局部段是 VTOL 到入口的直线斜率，仅作辅助参考；MP 定义下的累积坡度见第 5 步。
            double dx = entryEnu.East - vtolEnu.East;
            // Example: 1000 m horizontal distance and 80 m rise give 0.08, which is 8%. The check
            // uses the absolute value, so a descent is limited the same way. A zero horizontal
            // distance gives a slope of 0, which passes.
            double dy = entryEnu.North - vtolEnu.North;
            double dz = entryEnu.Up - vtolEnu.Up;
            double horiz = System.Math.Sqrt(dx * dx + dy * dy);
            double slopeFrac = horiz > 1e-6 ? dz / horiz : 0.0;
            double slopePct = slopeFrac * 100.0;
            bool okLocal = System.Math.Abs(slopeFrac) <= maxSlope;

            dbg.LogMessage(
                $"【直连分析】(局部)VTOL→入口段：水平距离={horiz:F1}m，高度差={dz:F1}m，" +
                $"局部坡度≈{slopePct:F2}%（限制≤{FixedWingMaxSlope * 100.0:F1}%），" +
                $"判定=" + (okLocal ? "合格" : "超出") + "。");

            // ------------------------------------------------------------
            // 2. 风向约束（“只有逆风才允许起飞”）
            // ------------------------------------------------------------
            if (windDirectionDegOpt.HasValue)
            {
                // The bearing is measured from the home fields, not from the home waypoint, to the
                // entry waypoint.
                double bearingDeg = ComputeBearingDeg(
                    _homeLatDeg.Value,
                    _homeLonDeg.Value,
                    _waypoints[entryIdx].Lat,
                    _waypoints[entryIdx].Lng);
                double windFrom = windDirectionDegOpt.Value; // 约定：风向为“风来向”的方位角

                // A takeoff counts as into the wind when the course points toward where the wind
                // comes from. Example: a course of 10° and wind from 25° give 15°, which is within
                // the 30° limit. Wind from 200° gives 190°, and the existing comment bounds this
                // to 0~180.
                double diff = System.Math.Abs(NormalizeAngle(bearingDeg - windFrom)); // 0~180
                double maxAngle = 30.0; // 范围 30°
                bool okWind = diff <= maxAngle;

                dbg.LogMessage(
                    $"【直连分析】风向约束：风向(来向)={windFrom:F1}°，Home→入口航向≈{bearingDeg:F1}°，" +
                    $"夹角≈{diff:F1}°（限制≤{maxAngle:F1}°），判定=" + (okWind ? "合格" : "不满足逆风起飞") + "。");
            }
            else
            {
                dbg.LogMessage("【直连分析】未启用风向约束（风向开关未勾选），逆风起飞不作限制。");
            }

            // ------------------------------------------------------------
            // 3. 障碍约束
            // ------------------------------------------------------------
            if (mountainOpt.HasValue)
            {
                dbg.LogMessage("【直连分析】障碍约束已启用，但当前版本尚未实现直连穿越障碍的几何检测（TODO）。");
            }
            else
            {
                dbg.LogMessage("【直连分析】未启用障碍约束。");
            }

            // ------------------------------------------------------------
            // 4. 入口处转弯夹角（VTOL→入口 与 入口→下一个任务点）
            // ------------------------------------------------------------
            if (hasNext)
            {
                // The accepted band applies to the vertex angle at the entry: 180° is a straight
                // continuation and small values are sharp turns.
                double minAllowed = 90.0;
                // The band is inclusive at both ends. HardVertexAngleMaxDeg sets the upper limit.
                double maxAllowed = HardVertexAngleMaxDeg;

                // ENU 单位向量（只看水平面 East/North）
                double ux = entryEnu.East - vtolEnu.East;
                double uy = entryEnu.North - vtolEnu.North;

                double vxTmp = nextEnu.East - entryEnu.East;
                double vyTmp = nextEnu.North - entryEnu.North;

                double nprev = System.Math.Sqrt(ux * ux + uy * uy);
                double ncur = System.Math.Sqrt(vxTmp * vxTmp + vyTmp * vyTmp);

                // If either horizontal leg is shorter than 1e-6 m, normalizing it would divide by
                // almost zero, so the angle is not computed.
                if (nprev > 1e-6 && ncur > 1e-6)
                {
                    ux /= nprev;
                    uy /= nprev;
                    vxTmp /= ncur;
                    vyTmp /= ncur;

                    // 用点积得到两段方向之间的夹角
                    double cosTheta = ux * vxTmp + uy * vyTmp;
                    // Rounding can push the dot product of two unit vectors just past ±1. Acos
                    // would then return NaN, so the value is clamped.
                    if (cosTheta < -1.0) cosTheta = -1.0;
                    if (cosTheta > 1.0) cosTheta = 1.0;

                    double angleRad = System.Math.Acos(cosTheta);
                    // Worked cases: legs going the same way give cos 1, acos 0 and a vertex of
                    // 180°. Perpendicular legs give a vertex of 90°, right at the lower limit. A
                    // full reversal gives cos −1 and a vertex of 0°.
                    double angleDeg = 180.0 - angleRad * (180.0 / System.Math.PI); // 入口处顶角：0~180°，180° 代表直行保持；小代表急转

                    bool okTurnCorner = angleDeg >= minAllowed && angleDeg <= maxAllowed;

                    dbg.LogMessage(
                        $"【直连分析】入口处转弯：VTOL→入口 与 入口→下一个任务点的夹角≈{angleDeg:F1}°，" +
                        $"要求在[{minAllowed:F0}°, {maxAllowed:F0}°]，判定=" +
                        (okTurnCorner ? "合格" : "不合格（过尖或过大）") + "。");
                }
                else
                {
                    dbg.LogMessage("【直连分析】入口处转弯：某一段长度过短，无法可靠计算夹角。");
                }
            }
            else
            {
                dbg.LogMessage("【直连分析】由于入口点之后没有第二个任务点，跳过入口处转弯夹角分析。");
            }

            // ------------------------------------------------------------
            // 5. 固定翼起点爬升绕路推算（沿水平方向前进）
            // ------------------------------------------------------------

            double zHome = homeAlt;   // Home 高度（统一视为 MSL）
            double zEntry = entryAlt; // 入口高度
            // The climb height compares the home altitude field with the entry waypoint's Alt, not
            // ENU Up values. Both are treated as MSL.
            double dz2 = zEntry - zHome;

            // When the entry is not above Home there is nothing to climb, so the design step is
            // skipped and the analysis ends.
            if (dz2 <= 0)
            {
                dbg.LogMessage("【绕路设计】入口高度不高于 Home，高度差<=0，无需爬升绕路设计。");
                dbg.LogMessage("【直连分析】Home→任务入口的可行性分析结束。");
                return;
            }

            // 理论最小水平距离：D_req = ΔZ / maxSlope
            // ΔZ = 入口高度 - Home 高度
            // maxSlope = FixedWingMaxSlope（小数，如 0.1 = 10%）
            double D_req = dz2 / maxSlope;

            // 按「沿水平方向前进」的设计：直接用理论最小水平距离作为 VTOL→Takeoff_1 的距离
            // 即以 vtolEnu 为起点，沿入口方向平移 D_req 米，作为固定翼起飞过渡点
            double extraH = D_req; // VTOL→Takeoff_1 的水平距离

            // 单位方向向量为从 VTOL 指向入口的单位向量
            double dxDir = entryEnu.East - vtolEnu.East;
            double dyDir = entryEnu.North - vtolEnu.North;
            double dLen = System.Math.Sqrt(dxDir * dxDir + dyDir * dyDir);
            // If the entry is straight above the VTOL point there is no horizontal direction to
            // move along, so no climb point can be placed.
            if (dLen < 1e-6)
            {
                dbg.LogMessage("【绕路设计】VTOL 与入口点水平距离几乎为 0，无法设计固定翼爬升段。");
                dbg.LogMessage("【直连分析】Home→任务入口的可行性分析结束。");
                return;
            }

            double uxDir = dxDir / dLen;
            double uyDir = dyDir / dLen;

            // 建议的固定翼起飞过渡点 P1（水平方向沿 VTOL→入口，高度取入口高度）
            var takeoff1Enu = new ElroTec.World9.EnuVector(0, 0, 0);
            // P1 lies D_req metres from VTOL toward the entry. If D_req is longer than the
            // VTOL→entry distance, P1 falls past the entry on the same line, and tailDist then
            // measures the distance back to the entry.
            takeoff1Enu.East = vtolEnu.East + uxDir * extraH;
            takeoff1Enu.North = vtolEnu.North + uyDir * extraH;
            // P1 takes the entry's Up value, so the whole climb ends at P1 and P1→entry is flat,
            // which is the ~0% in the log.
            takeoff1Enu.Up = entryEnu.Up;

            // 用 [Home, VTOL, Takeoff_1] 三点临时路径调用 ComputeSegmentsAndHomeSlope，
            // 得到 Home→Takeoff_1 在 MP 定义下的累积水平距离与坡度 Slope%。
            var pathSpace = new ElroTec.PathSpace9(world);
            // Three path points give two segments and three cumulative entries. Index 2 of cum and
            // cumRise holds the Home→P1 totals that the logs read.
            ElroTec.World9.EnuVector* pEnuPath = stackalloc ElroTec.World9.EnuVector[3];
            pEnuPath[0] = refEnu;
            pEnuPath[1] = vtolEnu;
            pEnuPath[2] = takeoff1Enu;
            double* seg = stackalloc double[2];
            double* segSlope = stackalloc double[2];
            double* cum = stackalloc double[3];
            double* cumRise = stackalloc double[3];

            pathSpace.ComputeSegmentsAndHomeSlope(
                pEnuPath,
                3,
                homeAlt,
                seg,
                segSlope,
                cum,
                cumRise);

            // The MP-style slope is cumulative rise over cumulative horizontal distance up to P1,
            // in percent. It falls back to 0 when that distance is about zero.
            double homeSlope1 = (cum[2] > 1e-6
                ? cumRise[2] / cum[2]
                : 0.0) * 100.0;

            // 计算 VTOL→P1 的局部坡度（只看这一小段，不管累积）
            double gx = takeoff1Enu.East - vtolEnu.East;
            double gy = takeoff1Enu.North - vtolEnu.North;
            double gz = takeoff1Enu.Up - vtolEnu.Up;
            double gHoriz = System.Math.Sqrt(gx * gx + gy * gy);
            // Because P1 is placed exactly D_req away horizontally, this local slope measures the
            // climb over that distance from VTOL height, not from Home height.
            double gSlopeFrac = gHoriz > 1e-6 ? gz / gHoriz : 0.0;
            double gSlopePct = gSlopeFrac * 100.0;

            // 「Takeoff_1→Takeoff_Entry」在水平方向的理论长度
            double dTail = entryEnu.East - takeoff1Enu.East;
            double dTailNorth = entryEnu.North - takeoff1Enu.North;
            double tailDist = System.Math.Sqrt(dTail * dTail + dTailNorth * dTailNorth);

            // 将 ENU 坐标反算回经纬度和高度，用于直接展示绕路航点坐标
            var geoP1 = new ElroTec.World9.GeoCoordinate();
            // P1 is shown in degrees. Its altitude is whatever EnuToGeo returns for the entry's Up
            // value.
            world.EnuToGeo(&takeoff1Enu, &geoP1);
            double p1Lat = ElroTec.World9.RadToDeg(geoP1.LatitudeRad);
            double p1Lng = ElroTec.World9.RadToDeg(geoP1.LongitudeRad);
            double p1GroundAlt = geoP1.AltitudeMeters;

            dbg.LogMessage("【绕路设计】基于 MP 累积坡度公式设计固定翼爬升点：");
            dbg.LogMessage(
                $"  目标：Home→2 号起飞点（Takeoff_1）在 MP 中的 Slope% ≈ 最大坡度限制：");
            dbg.LogMessage(
                $"    建议点 Takeoff_VTOL:  Lat={_homeLatDeg.Value:F7}, Lng={_homeLonDeg.Value:F7}, Alt={_configuredTakeoffHeightMeters:F1}m");
            dbg.LogMessage(
                $"    建议点 Takeoff_1:     Lat={p1Lat:F7}, Lng={p1Lng:F7}, Alt={p1GroundAlt:F1}m " +
                $"（局部坡度 VTOL→Takeoff_1≈{gSlopePct:F2}%；" +
                $" MP 累积 Home→Takeoff_1 坡度≈{homeSlope1:F2}%）");
            var entryWp = _waypoints[entryIdx];
            dbg.LogMessage(
                $"    建议点 Takeoff_Entry: Lat={entryWp.Lat:F7}, Lng={entryWp.Lng:F7}, Alt={entryAlt:F1}m " +
                $"（Takeoff_1→入口 段水平距离≈{tailDist:F1}m，坡度≈0%）");
            // H is the same value as dz2, and D_req is compared here with the distance the engine
            // actually reports, cum[2].
            dbg.LogMessage(
                $"  根据入口高度 H={zEntry - zHome:F1}m 和最大坡度 {FixedWingMaxSlope * 100.0:F1}%，" +
                $"理论最小水平距离 D_req≈{D_req:F1}m；" +
                $"实际 Home→Takeoff_1 水平距离≈{cum[2]:F1}m，对应 MP Slope%≈{homeSlope1:F2}%。");

            dbg.LogMessage("【直连分析】Home→任务入口的可行性分析结束。");
        }

        /// <summary>
        /// The bounds are inclusive, ±90 for latitude and ±180 for longitude. NaN and infinities
        /// are rejected, and (0, 0) counts as valid.
        /// </summary>
        private static bool IsValidLatLng(double lat, double lng)
        {
            if (double.IsNaN(lat) || double.IsNaN(lng)) return false;
            if (double.IsInfinity(lat) || double.IsInfinity(lng)) return false;
            return lat >= -90.0 && lat <= 90.0 &&
                   lng >= -180.0 && lng <= 180.0;
        }

        /// <summary>
        /// 从 FlightPlanner 航点表刷新规划输入：
        /// - 通过原生内存快照同步航点；
        /// - 剔除本插件生成的行以及虚拟 A 锚点泄漏行；
        /// - Home 不可用时返回 false。
        /// </summary>
        private bool TryRefreshWaypointsFromFlightPlanner()
        {
            var fp = MissionPlanner.GCSViews.FlightPlanner.instance;
            if (fp == null) return false;

            // From here on, the FlightPlanner view is the root of every control-tree search.
            Control root = fp;
            if (root == null) return false;

            var grid = FindWaypointGrid(root);
            if (grid == null) return false;

            // 窗口内全局飞行参数
            double waypointRadius, loiterRadius, defaultAltitude, altitudeWarning;
            // The four parameters are read from labelled text boxes and come back already
            // converted to metres. Any that are not found stay 0.
            ReadGlobalFlightParams(root, out waypointRadius, out loiterRadius,
                                   out defaultAltitude, out altitudeWarning);

            // Home
            double? homeLat = null, homeLng = null, homeAlt = null;
            double hlat, hlng, halt;
            if (TryGetHomeFromUi(root, out hlat, out hlng, out halt))
            {
                homeLat = hlat; homeLng = hlng; homeAlt = halt;
            }

            // ★ Home 保护：若 MP 内部当前 Home 有效，直接覆盖 UI 推断值。
            try
            {
                MissionPlanner.Utilities.PointLatLngAlt mpHome;
                // A valid Home read from MP replaces the value taken from the UI. Any exception is
                // swallowed, so the UI value, or null, stays in place.
                if (RotateWaypointsPlugin1.MpHomeSafetyGuard.TryReadCurrentHome(out mpHome)
                    && mpHome != null)
                {
                    homeLat = mpHome.Lat;
                    homeLng = mpHome.Lng;
                    homeAlt = mpHome.Alt;
                }
            }
            catch { }

            // ★ 通过原生内存快照同步航点数据（唯一真源）
            _nativeBuffer.SyncFromGrid(grid, waypointRadius, loiterRadius, defaultAltitude, altitudeWarning,
                                        homeLat, homeLng, homeAlt);

            // 取快照，供整个流程使用
            RotateWaypointsPlugin.NativeSync.WaypointNativeBuffer.NativeWaypoint[] nativeItems;
            // This also overwrites the _nativeHeader field as a side effect.
            _nativeBuffer.GetManagedSnapshot(out _nativeHeader, out nativeItems);
            if (nativeItems == null || nativeItems.Length == 0)
                return false;

            // Home 状态
            if (homeLat.HasValue && homeLng.HasValue && homeAlt.HasValue)
            {
                _homeLatDeg = homeLat.Value;
                _homeLonDeg = homeLng.Value;
                _homeAltMeters = homeAlt.Value;
            }
            else
            {
                _homeLatDeg = null;
                _homeLonDeg = null;
                _homeAltMeters = null;
                return false;
            }

            // ★ 逐行识别本插件此前写回的生成行：
            //   Name 命中生成路线、已登记的生成行，或坐标指纹匹配。
            //   这些行不是用户输入，不能再次进入核心模型。
            var generatedRows = new System.Collections.Generic.HashSet<int>();
            // Grid rows are numbered here only when both coordinates parse and are valid. The
            // numbers are compared with nativeItems[i].Index below, so both numberings have to
            // skip the same rows.
            int curHeaderIndex = 1;    // 第0行是Home
            int latIdx, lngIdx;
            // The return value is not checked. A column index of −1 makes GetCellString return "",
            // parsing fails, and the row is skipped without being numbered.
            TryResolveLatLngColumns(grid, out latIdx, out lngIdx);

            int altIdx = FindColumnIndex(grid, new[] { "alt", "高度", "altitude" });

            int virtualACount = 0;
            int generatedCount = 0;
            foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows)
            {
                if (row == null || row.IsNewRow) continue;

                bool knownGeneratedRow = IsGeneratedRouteRow(row)
                    || MissionPlanner.WaypointUndo.TakeoffLandingGeneratedUndoBroker.IsRegisteredGeneratedRow(grid, row);
                bool virtualZeroRow = IsVirtualTakeoffAZeroRow(row, latIdx, lngIdx);

                // 通过 GetCellString 读取单元格字符串
                string latStr = GetCellString(row, latIdx).Replace("，", ".").Replace(",", ".").Trim();
                string lngStr = GetCellString(row, lngIdx).Replace("，", ".").Replace(",", ".").Trim();
                string altStr = altIdx >= 0 ? GetCellString(row, altIdx).Replace("，", ".").Replace(",", ".").Trim() : "0";

                double lat, lng;
                if (double.TryParse(latStr, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out lat)
                    && double.TryParse(lngStr, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out lng))
                {
                    double alt = 0;
                    // On a failed parse, TryParse leaves alt at 0. The altitude only feeds the
                    // fingerprint match.
                    double.TryParse(altStr, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out alt);

                    // 坐标非法的行不计入行号；若它是生成行或虚拟 A 零点行则计数。
                    if (!IsValidLatLng(lat, lng))
                    {
                        // Generated or virtual-A rows with invalid coordinates are only counted
                        // for the log. They take no row number.
                        if (knownGeneratedRow || virtualZeroRow) virtualACount++;
                        continue;
                    }

                    // A valid row is marked as generated if it is a known generated row, or if its
                    // coordinates and altitude match the fingerprint of a generated route.
                    if (knownGeneratedRow || IsGeneratedRouteFingerprintMatch(lat, lng, alt, false))
                    {
                        generatedRows.Add(curHeaderIndex);
                        generatedCount++;
                    }

                    curHeaderIndex++;
                }
            }

            var filtered = new System.Collections.Generic.List<NativeWaypointSimple>(nativeItems.Length);
            int skippedGeneratedCount = 0;
            int skippedVirtualACount = 0;
            for (int i = 0; i < nativeItems.Length; i++)
            {
                // Home items are always kept. Only non-home items can be dropped, either because
                // their index was marked as generated or because they look like a leaked virtual-A
                // anchor.
                if (nativeItems[i].IsHome == 0)
                {
                    if (generatedRows.Contains(nativeItems[i].Index))
                    {
                        skippedGeneratedCount++;
                        continue;
                    }

                    if (LooksLikeVirtualTakeoffAHomeAnchorLeak(nativeItems[i].Lat, nativeItems[i].Lng, nativeItems[i].Alt))
                    {
                        skippedVirtualACount++;
                        continue;
                    }
                }

                filtered.Add(new NativeWaypointSimple
                {
                    Lat = nativeItems[i].Lat,
                    Lng = nativeItems[i].Lng,
                    Alt = nativeItems[i].Alt,
                    Index = nativeItems[i].Index,
                    IsHome = nativeItems[i].IsHome
                });
            }

            // _waypoints holds only the filtered copy. Everything that reads it sees the grid
            // without the plugin's own rows.
            _waypoints = filtered.ToArray();
            QuantumModelDebugForm.Current?.LogMessage(
                $"[任务同步] 原始快照={nativeItems.Length}, 规划输入={_waypoints.Length}, " +
                $"剥离虚拟A={virtualACount}, 剥离自动段={generatedCount}/{skippedGeneratedCount}, " +
                $"剥离A锚点泄漏={skippedVirtualACount}。");
            // Home items are always kept, so this is true whenever the snapshot had a home item or
            // any user waypoint survived the filter.
            return _waypoints.Length > 0;
        }

        // ----------------------------------------------------------
        // 辅助：Home/全局参数读取
        // ----------------------------------------------------------
        private static bool TryGetHomeFromUi(Control root, out double homeLat, out double homeLng, out double homeAlt)
        {
            // The out values are zeroed first, so every early false return leaves them at 0.
            homeLat = 0.0; homeLng = 0.0; homeAlt = 0.0;
            if (root == null) return false;

            var homeCandidates = new System.Collections.Generic.List<Control>();
            var stack = new System.Collections.Generic.Stack<Control>();
            // Depth-first walk over every control. Only GroupBox, Panel and TabPage captions are
            // tested, but the children of every control are still visited.
            stack.Push(root);

            while (stack.Count > 0)
            {
                var ctrl = stack.Pop();
                if (ctrl is GroupBox || ctrl is Panel || ctrl is TabPage)
                {
                    if (!string.IsNullOrEmpty(ctrl.Text))
                    {
                        string txt = ctrl.Text;
                        if (txt.Contains("起始位置") ||
                            txt.IndexOf("Home Location", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            homeCandidates.Add(ctrl);
                        }
                    }
                }
                foreach (Control child in ctrl.Controls) stack.Push(child);
            }

            Control bestGroup = null;
            int bestPriority = -1;
            foreach (var c in homeCandidates)
            {
                string t = c.Text;
                int p = 0;
                // Priority 3 is the Chinese caption, 2 is "Home Location" and 1 is any caption
                // containing "Home". Because the comparison is strict, the first candidate found
                // at the highest priority wins.
                if (t.Contains("起始位置")) p = 3;
                else if (t.IndexOf("Home Location", StringComparison.OrdinalIgnoreCase) >= 0) p = 2;
                else if (t.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0) p = 1;
                if (p > bestPriority) { bestPriority = p; bestGroup = c; }
            }
            if (bestGroup == null) return false;

            Label latLabel = null, lngLabel = null, altLabel = null;
            // Only the direct child labels of the chosen group are checked. Each label fills at
            // most one role, tried in the order lat, lng, alt. A label containing both "Lat" and
            // "Alt" becomes the latitude label.
            foreach (Control child in bestGroup.Controls)
            {
                var lbl = child as Label;
                if (lbl == null) continue;
                string txt = (lbl.Text ?? "").Trim();
                if (string.IsNullOrEmpty(txt)) continue;
                if (latLabel == null && (txt.Contains("纬度") || txt.IndexOf("Lat", StringComparison.OrdinalIgnoreCase) >= 0)) { latLabel = lbl; continue; }
                if (lngLabel == null && (txt.Contains("经度") || txt.IndexOf("Lng", StringComparison.OrdinalIgnoreCase) >= 0 || txt.IndexOf("Lon", StringComparison.OrdinalIgnoreCase) >= 0)) { lngLabel = lbl; continue; }
                if (altLabel == null && (txt.Contains("起始高度") || txt.Contains("Home 高度") || txt.IndexOf("Alt", StringComparison.OrdinalIgnoreCase) >= 0)) { altLabel = lbl; continue; }
            }
            if (latLabel == null || lngLabel == null) return false;

            homeLat = ReadNeighborTextBoxDouble(latLabel);
            homeLng = ReadNeighborTextBoxDouble(lngLabel);
            // A missing altitude label gives 0 m. Otherwise the displayed altitude is converted
            // from the UI's display units to metres.
            homeAlt = altLabel != null
                ? RotateWaypointsPlugin1.MpUnitCompatibility.AltitudeDisplayToMeters(ReadNeighborTextBoxDouble(altLabel))
                : 0.0;

            // A text box that could not be read gives 0, so an unreadable latitude or longitude
            // can still pass here as 0.
            if (!IsValidLatLng(homeLat, homeLng)) return false;
            return true;
        }

        /// <summary>获取 DataGridViewRow 指定列的字符串（按 InvariantCulture 转换）</summary>
        private static string GetCellString(System.Windows.Forms.DataGridViewRow row, int colIndex)
        {
            // A negative or out-of-range column, a null cell value, or any exception while reading
            // gives "", which callers then fail to parse.
            if (row == null || colIndex < 0 || colIndex >= row.Cells.Count) return "";
            try
            {
                var val = row.Cells[colIndex].Value;
                if (val == null) return "";
                return Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Every label in the tree is collected first and then matched. A later matching label
        /// overwrites an earlier one, and the else-if chain lets each label set at most one
        /// parameter.
        /// </summary>
        private static void ReadGlobalFlightParams(Control root, out double waypointRadius,
            out double loiterRadius, out double defaultAltitude, out double altitudeWarning)
        {
            waypointRadius = 0.0; loiterRadius = 0.0; defaultAltitude = 0.0; altitudeWarning = 0.0;
            if (root == null) return;

            var stack = new System.Collections.Generic.Stack<Control>();
            stack.Push(root);
            var labels = new System.Collections.Generic.List<Label>();
            while (stack.Count > 0)
            {
                var ctrl = stack.Pop();
                var lbl = ctrl as Label;
                if (lbl != null) labels.Add(lbl);
                foreach (Control child in ctrl.Controls) stack.Push(child);
            }

            foreach (var lbl in labels)
            {
                string txt = (lbl.Text ?? "").Trim();
                if (string.IsNullOrEmpty(txt)) continue;
                if (ContainsAny(txt, "航点半径", "Waypoint radius", "WP radius"))
                    waypointRadius = ReadNeighborTextBoxDouble(lbl);
                else if (ContainsAny(txt, "悬停半径", "Loiter radius", "Hold radius"))
                    loiterRadius = ReadNeighborTextBoxDouble(lbl);
                else if (ContainsAny(txt, "默认高度", "Default Alt", "Default altitude"))
                    defaultAltitude = ReadNeighborTextBoxDouble(lbl);
                else if (ContainsAny(txt, "高度警告", "Alt warn", "Altitude warning"))
                    altitudeWarning = ReadNeighborTextBoxDouble(lbl);
            }

            // Radii go through distance conversion and altitudes through altitude conversion.
            // Parameters that were not found stay at 0.
            waypointRadius = RotateWaypointsPlugin1.MpUnitCompatibility.DistanceDisplayToMeters(waypointRadius);
            loiterRadius = RotateWaypointsPlugin1.MpUnitCompatibility.DistanceDisplayToMeters(loiterRadius);
            defaultAltitude = RotateWaypointsPlugin1.MpUnitCompatibility.AltitudeDisplayToMeters(defaultAltitude);
            altitudeWarning = RotateWaypointsPlugin1.MpUnitCompatibility.AltitudeDisplayToMeters(altitudeWarning);
        }

        /// <summary>
        /// Case-insensitive substring match. Null or empty keywords are skipped, so they never
        /// match everything.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            foreach (var kw in keywords)
            {
                if (!string.IsNullOrEmpty(kw) && text.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the TextBox under the same parent whose left edge is 0–250 px to the right of the
        /// label's right edge and whose top is within twice the label height. The horizontally
        /// closest one wins. Example: label Right 100 and box Left 120 give a distance of 20 px.
        /// </summary>
        private static double ReadNeighborTextBoxDouble(Label lbl)
        {
            try
            {
                Control parent = lbl.Parent;
                if (parent == null) return 0.0;
                TextBox best = null;
                int bestDist = int.MaxValue;
                foreach (Control ctrl in parent.Controls)
                {
                    var tb = ctrl as TextBox;
                    if (tb == null) continue;
                    int dx = tb.Left - lbl.Right;
                    int dyy = Math.Abs(tb.Top - lbl.Top);
                    if (dx < 0 || dx > 250 || dyy > lbl.Height * 2) continue;
                    if (dx < bestDist) { bestDist = dx; best = tb; }
                }
                // No matching box, a failed parse or any exception all give 0.0, so callers cannot
                // tell a missing value from a real zero.
                if (best == null) return 0.0;
                double val;
                string trimmed = (best.Text ?? "").Trim().Replace("，", ".").Replace(",", ".");
                if (double.TryParse(trimmed, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out val))
                    return val;
            }
            catch { }
            return 0.0;
        }

        // ----------------------------------------------------------
        // 兜底：直接从数学引擎（ElroTec.ElroTecEngine）的路径
        //       重建起飞写回点，填入 PlanResult。
        // ----------------------------------------------------------
        private bool TryRebuildTakeoffPlanFromEngine(ref PlanResult plan)
{
    try
    {
        // Reads the path the engine already holds; nothing is recomputed here.
        if (_engine == null || !_engine.IsModelInitialized)
            return false;

        var points = _engine.GetPathPointer();
        int pathLen = _engine.PathLength;

        // Fewer than four path points, or a null pointer, cannot give an A point plus at least one
        // takeoff point.
        if ((IntPtr)points == IntPtr.Zero || pathLen < 4)
            return false;

        var writeBack = new List<GeoPoint>(Math.Max(4, pathLen));

        // The A point takes its position from the home fields and its altitude from the Up value
        // of path index 1, not from the home altitude.
        writeBack.Add(new GeoPoint
        {
            Lat = _homeLatDeg.Value,
            Lng = _homeLonDeg.Value,
            Alt = points[1].Up,
            Tag = "A"
        });

        // With six or more points the last two path points are left out. Example: pathLen 8 writes
        // indices 2..5. With 4 or 5 points, every index from 2 onward is written.
        int tailStart = pathLen >= 6 ? pathLen - 2 : pathLen;
        if (tailStart <= 2)
            return false;

        var world = _engine.GetWorld();

        // 从路径第 2 个点起，逐点转换为经纬度并生成展示标签；
        // 标签只在 managed 侧补齐，不改动引擎的路径数组。
        int takeoffOrdinal = 2;

        // takeoffOrdinal only increases for points that are kept, so the fallback numbering stays
        // consecutive when a point is skipped.
        for (int i = 2; i < tailStart; i++)
        {
            var enu = points[i];

            ElroTec.World9.GeoCoordinate geo;
            world.EnuToGeo(&enu, &geo);

            // 高度直接使用路径点的 Up 值，不再叠加 Home 高度。
            double lat = ElroTec.World9.RadToDeg(geo.LatitudeRad);
            double lng = ElroTec.World9.RadToDeg(geo.LongitudeRad);

            // Points whose conversion gives NaN or infinite coordinates are dropped instead of
            // being written back.
            if (double.IsNaN(lat) || double.IsInfinity(lat) ||
                double.IsNaN(lng) || double.IsInfinity(lng))
                continue;

            writeBack.Add(new GeoPoint
            {
                Lat = lat,
                Lng = lng,
                Alt = points[i].Up,
                Tag = BuildMode2GeneratedPointTag(
                    takeoff: true,
                    pathIndex: i,
                    evidence: _mode2TakeoffSeedEvidence,
                    fallbackIndex: takeoffOrdinal)
            });
            takeoffOrdinal++;
        }

        // 除 A 点外至少还有一个有效点时才算可回灌，否则返回 false。
        if (writeBack.Count <= 1)
            return false;

        // plan is changed only on this success path, so every false return leaves the caller's
        // PlanResult as it was.
        plan.TakeoffPoints = writeBack;
        plan.Success = true;
        return true;
    }
    catch (Exception ex)
    {
        // Any exception, including a null home field read through .Value, is logged and turned
        // into a false return.
        QuantumModelDebugForm.Current?.LogMessage($"[起飞写回] 从引擎重建写回点失败：{ex.Message}");
        return false;
    }
}
    }
}
