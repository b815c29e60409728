/*
 * Reads Mission Planner's waypoint table from a DataGridView and copies it into one block of
 * unmanaged memory, so native code can read it through BufferPtr. The block holds a fixed header
 * followed by an array of fixed-size waypoint records. SyncFromGrid finds the columns by keyword,
 * or infers the latitude/longitude pair from cell values when the names do not match. It then
 * classifies each row's command, validates and converts the values, and writes the header and
 * records. The block is kept between syncs and reallocated only when its byte size changes.
 * GetManagedSnapshot reads it back and so needs a prior SyncFromGrid, while Dispose or the
 * finalizer frees it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RotateWaypointsPlugin1;

namespace RotateWaypointsPlugin.NativeSync
{
    /// <summary>
    /// 一份与 MP 航点表同步、可长期复用的非托管 (C-compatible) 缓冲区。
    ///
    /// 内存布局（顺序布局，C ABI 可用）：
    /// NativeHeader (40 字节):
    ///   double WaypointRadius
    ///   double LoiterRadius
    ///   double DefaultAltitude
    ///   double AltitudeWarning
    ///   int    Count
    ///   int    Reserved
    /// NativeWaypoint (64 字节):
    ///   double Lat
    ///   double Lng
    ///   double Alt
    ///   double Distance
    ///   double Angle
    ///   double Slope
    ///   double Bearing
    ///   int    Index
    ///   int    IsHome
    /// </summary>
    public sealed class WaypointNativeBuffer : IDisposable
    {
        // ---- 结构体 ----

        [StructLayout(LayoutKind.Sequential)]
        public struct NativeHeader
        {
            public double WaypointRadius;
            public double LoiterRadius;
            public double DefaultAltitude;
            public double AltitudeWarning;
            /// <summary>
            /// Number of records that follow the header, with the home entry counted when present;
            /// GetManagedSnapshot relies on it to know how many records to read.
            /// </summary>
            public int    Count;
            /// <summary>
            /// SyncFromGrid always writes 0 here.
            /// </summary>
            public int    Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NativeWaypoint
        {
            public double Lat;
            public double Lng;
            public double Alt;
            public double Distance;
            public double Angle;
            public double Slope;
            public double Bearing;
            /// <summary>
            /// -1 for the home entry; geographic rows get 1, 2, ... in table order, and skipped
            /// rows use up no number.
            /// </summary>
            public int    Index;
            /// <summary>
            /// 1 only for the home entry and 0 for every grid row.
            /// </summary>
            public int    IsHome;
        }

        // ---- 常量 ----

        private static readonly int HeaderSize   = Marshal.SizeOf(typeof(NativeHeader));
        /// <summary>
        /// Both sizes come from the marshaler (40 and 64 bytes for these layouts) and serve as the
        /// header offset and record stride in every pointer step.
        /// </summary>
        private static readonly int WaypointSize = Marshal.SizeOf(typeof(NativeWaypoint));

        // ---- 状态 ----

        public IntPtr BufferPtr { get; private set; } = IntPtr.Zero;
        /// <summary>
        /// Number of entries written by the last sync, home included; it is reset to 0 when the
        /// block is released.
        /// </summary>
        public int    WaypointCount { get; private set; } = 0;
        /// <summary>
        /// Size of the current allocation; SyncFromGrid compares it with the newly needed size to
        /// decide whether the block can be reused.
        /// </summary>
        public int    BufferBytes   { get; private set; } = 0;

        // ---- 同步 / 读取 ----

        /// <summary>
        /// 与 MP 航点表同步。若传入 homeLat/homeLng/homeAlt，则作为 Index=-1、
        /// IsHome=1 的条目写入缓冲区首位。
        /// 表中的地理命令行从 Index=1 起依次编号；非地理命令行被跳过。
        /// </summary>
        public void SyncFromGrid(
            DataGridView grid,
            double       waypointRadius,
            double       loiterRadius,
            double       defaultAltitude,
            double       altitudeWarning,
            double?      homeLat,
            double?      homeLng,
            double?      homeAlt)
        {
            if (grid == null)
                throw new ArgumentNullException(nameof(grid));

            // 在 DataGridView 中查找关键列
            TryResolveLatLngColumns(grid, out int colLat, out int colLng);

            // Optional columns resolve to -1 when absent. Rows then get 0 for that field, and a
            // missing altitude column gives altitude 0 with no unit conversion.
            int colAlt   = FindColumnIndex(grid, "alt",      "高度", "altitude");
            int colCmd   = FindColumnIndex(grid, "command",  "cmd",  "命令");
            int colDist  = FindColumnIndex(grid, "dist",     "distance", "距离");
            int colAngle = FindColumnIndex(grid, "angle",    "角",   "夹角", "航向");
            int colSlope = FindColumnIndex(grid, "slope",    "坡度");
            int colAzimuth = FindColumnIndex(
                grid,
                "az", "azimuth", "bearing", "方位角", "heading");

            // Command, latitude and longitude are the only mandatory columns. Every throw in this
            // method happens before the allocation step, so a failed sync leaves the previous
            // buffer and counts as they were.
            if (colLat < 0 || colLng < 0 || colCmd < 0)
                throw new InvalidOperationException(
                    "DataGridView 中找不到 Command / Lat / Long 列，无法安全同步航点。");

            // Entries are gathered in a managed list first, so that the exact count and byte size
            // are known before the unmanaged block is allocated or written.
            var waypoints = new List<NativeWaypoint>();
            // home 条目：MP 不把 home 放进表，但算法需要它。
            var _h = homeLat;
            var _hg = homeLng;
            var _hm = homeAlt;
            // Home is added only when all three values are given and the coordinate is in range,
            // and it always goes first, ahead of every grid row.
            if (_h.HasValue && _hg.HasValue && _hm.HasValue &&
                IsValidLatLng(_h.Value, _hg.Value))
            {
                waypoints.Add(new NativeWaypoint
                {
                    Lat = _h.Value, Lng = _hg.Value,
                    Alt = _hm.Value,
                    Distance = 0, Angle = 0, Slope = 0, Bearing = 0,
                    Index = -1, IsHome = 1,
                });
            }

            // Numbering starts at 1 and advances only for rows that are written; for example, rows
            // WAYPOINT, DO_SET_SERVO, WAYPOINT get indices 1 and 2.
            int idx = 1;
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The grid's editing placeholder row is never synced.
                if (row.IsNewRow) continue;

                // The cell may hold a numeric id whose name appears only in the formatted value;
                // GetCommandCellString returns whichever text contains letters.
                string commandText = GetCommandCellString(row, colCmd);
                var usage = CommercialMissionCommandPolicy.Classify(commandText, out string strippedLabel);

                // 非地理命令（DO_SET_SERVO、DO_CHANGE_SPEED ...）跳过；
                // 不支持的命令拒绝同步。
                if (usage == CommercialMissionCommandPolicy.Usage.NonGeographic)
                    continue;
                // An unsupported command aborts the whole sync instead of dropping that row, so
                // nothing from this call reaches the buffer.
                if (usage == CommercialMissionCommandPolicy.Usage.Unsupported)
                    throw new InvalidOperationException(
                        $"Commands 第 {row.Index + 1} 行包含未审计命令“{commandText}”，无法安全同步航点。");

                string latStr   = NormalizeNumberString(GetCellString(row, colLat));
                string lngStr   = NormalizeNumberString(GetCellString(row, colLng));
                string altStr   = colAlt >= 0 ? NormalizeNumberString(GetCellString(row, colAlt)) : "0";

                // Coordinates are parsed with the invariant culture after comma normalization. An
                // unparsable or out-of-range value throws, unlike the optional columns, which fall
                // back to 0.
                if (!double.TryParse(latStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double lat) ||
                    !double.TryParse(lngStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double lng) ||
                    !IsValidLatLng(lat, lng))
                    throw new InvalidOperationException(
                        $"地理命令“{commandText}”的经纬度无效（Commands 第 {row.Index + 1} 行）。");

                double alt = 0;
                if (colAlt >= 0 && !double.TryParse(altStr, NumberStyles.Any, CultureInfo.InvariantCulture, out alt))
                    throw new InvalidOperationException(
                        $"Commands 第 {row.Index + 1} 行高度无效。");

                // The displayed altitude is first offered to the semantic registry together with
                // the stripped command label. When the registry converts it, that value is kept;
                // otherwise the generic display-to-metres conversion applies.
                if (colAlt >= 0
                    && MpMissionSemanticRegistry.TryDisplayToCanonical(
                        strippedLabel, 6, alt, out double canonicalAlt))
                {
                    alt = canonicalAlt;
                }
                else if (colAlt >= 0)
                {
                    alt = MpUnitCompatibility.AltitudeDisplayToMeters(alt);
                }

                double distance = ReadOptionalDouble(row, colDist);
                // Only distance gets a unit conversion; angle, slope and bearing are stored as
                // read.
                if (colDist >= 0) distance = MpUnitCompatibility.DistanceDisplayToMeters(distance);
                double angle    = ReadOptionalDouble(row, colAngle);
                double slope    = ReadOptionalDouble(row, colSlope);
                double bearing  = ReadOptionalDouble(row, colAzimuth);

                waypoints.Add(new NativeWaypoint
                {
                    Lat = lat, Lng = lng,
                    Alt = alt,
                    Distance = distance, Angle = angle, Slope = slope, Bearing = bearing,
                    Index = idx, IsHome = 0,
                });
                idx++;
            }

            int count = waypoints.Count;
            // For example, home plus three geographic rows needs 40 + 4 × 64 = 296 bytes.
            int totalBytes = HeaderSize + WaypointSize * count;

            // 分配 / 重用缓冲区（大小不变时避免频繁 realloc）
            if (BufferPtr == IntPtr.Zero || totalBytes != BufferBytes)
            {
                // The old block is freed before the new one is allocated, so a pointer read from
                // BufferPtr before a size-changing sync no longer points at live memory. A sync of
                // the same size overwrites the block in place.
                ReleaseUnmanaged();
                BufferPtr = Marshal.AllocHGlobal(totalBytes);
                BufferBytes = totalBytes;
            }

            // Set after the possible release, because ReleaseUnmanaged resets WaypointCount to 0.
            WaypointCount = count;

            // 写入头部
            var header = new NativeHeader
            {
                WaypointRadius = waypointRadius,
                LoiterRadius   = loiterRadius,
                DefaultAltitude = defaultAltitude,
                AltitudeWarning  = altitudeWarning,
                Count          = count,
                Reserved       = 0,
            };
            // fDeleteOld is false because the structs hold only numeric fields, so the old bytes
            // need no cleanup before they are overwritten.
            Marshal.StructureToPtr(header, BufferPtr, false);

            // 写入逐个航点
            IntPtr wpPtr = BufferPtr + HeaderSize;
            for (int i = 0; i < count; i++)
            {
                // Records are packed back to back right after the header, in list order, so home
                // (when present) sits at offset HeaderSize.
                Marshal.StructureToPtr(waypoints[i], wpPtr, false);
                wpPtr += WaypointSize;
            }
        }

        /// <summary>
        /// 读取当前整个 Native 航点缓冲区为托管快照。
        /// </summary>
        public void GetManagedSnapshot(out NativeHeader header, out NativeWaypoint[] waypoints)
        {
            if (BufferPtr == IntPtr.Zero || WaypointCount < 0)
                throw new InvalidOperationException("当前没有有效的缓冲区，请先调用 SyncFromGrid。");

            // The header's Count, not WaypointCount, decides how many records are read; a negative
            // value is treated as zero.
            header = Marshal.PtrToStructure<NativeHeader>(BufferPtr);

            int n = header.Count;
            if (n < 0) n = 0;

            waypoints = new NativeWaypoint[n];
            var wpSrc = BufferPtr + HeaderSize;
            for (int i = 0; i < n; i++)
            {
                // Each record is copied into a managed struct, so the returned array stays usable
                // after the block is reallocated or freed.
                waypoints[i] = Marshal.PtrToStructure<NativeWaypoint>(wpSrc);
                wpSrc += WaypointSize;
            }
        }

        /// <summary>
        /// 先按表头名查找经/纬列；找不到或两者相同时，按行数据推断。
        /// </summary>
        private static bool TryResolveLatLngColumns(DataGridView grid, out int colLat, out int colLng)
        {
            // A header-name match is accepted only when latitude and longitude resolve to
            // different columns, because substring matching could pick the same column for both.
            colLat = FindColumnIndex(grid, "lat", "纬", "纬度", "latitude");
            colLng = FindColumnIndex(grid, "lng", "lon", "long", "经", "经度", "longitude");
            if (colLat >= 0 && colLng >= 0 && colLat != colLng)
                return true;

            // 表头语言不受支持时，仅用当前行数据推断；
            // 用坐标范围与小数形态区分 Lat/Long。
            return TryInferLatLngColumnsFromRows(grid, out colLat, out colLng);
        }

        /// <summary>
        /// Scores every ordered pair of distinct columns across the rows. A row where both cells
        /// parse counts toward the row total, an in-range pair adds 10, and each cell with at least
        /// four decimal digits adds 2. For example, two rows like 22.5430, 114.0579 score 2 × 14 =
        /// 28. Both orders are tried because only latitude is limited to ±90, so a longitude above
        /// 90 rules out the swapped pair.
        /// </summary>
        private static bool TryInferLatLngColumnsFromRows(
            DataGridView grid, out int colLat, out int colLng)
        {
            colLat = -1;
            colLng = -1;
            if (grid == null || grid.Columns.Count < 2) return false;

            int bestLat = -1, bestLng = -1, bestScore = 0;
            for (int a = 0; a < grid.Columns.Count; a++)
            {
                for (int b = 0; b < grid.Columns.Count; b++)
                {
                    if (a == b) continue;
                    int rows = 0, valid = 0;
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row == null || row.IsNewRow) continue;
                        string sa = NormalizeNumberString(GetCellString(row, a));
                        string sb = NormalizeNumberString(GetCellString(row, b));
                        if (!double.TryParse(sa, NumberStyles.Any, CultureInfo.InvariantCulture, out double va)
                            || !double.TryParse(sb, NumberStyles.Any, CultureInfo.InvariantCulture, out double vb))
                            continue;
                        rows++;
                        if (!IsValidLatLng(va, vb)) continue;
                        valid += 10;
                        // 逐行真实小数形态（Mission Planner 可能用 0.0）。
                        if (HasFractionalCoordinate(row, a)) valid += 2;
                        if (HasFractionalCoordinate(row, b)) valid += 2;
                    }
                    // At least two parsable rows are required, and the strict comparison keeps the
                    // earliest pair when scores tie.
                    if (rows >= 2 && valid > bestScore) { bestScore = valid; bestLat = a; bestLng = b; }
                }
            }
            // One row scores at most 14, so reaching 20 needs at least two in-range rows; below
            // that threshold both outputs stay -1.
            if (bestLat >= 0 && bestLng >= 0 && bestScore >= 20)
            {
                colLat = bestLat;
                colLng = bestLng;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts every digit after the first dot, or after a full-width comma when there is no
        /// dot. "22.5430" has 4 and passes, while "0.0" has 1 and fails, so real coordinates
        /// outscore columns of whole-number values.
        /// </summary>
        private static bool HasFractionalCoordinate(DataGridViewRow row, int col)
        {
            if (row == null || col < 0 || col >= row.Cells.Count) return false;
            string t = GetCellString(row, col).Trim();
            int dot = t.IndexOf('.');
            if (dot < 0) dot = t.IndexOf('，');
            if (dot < 0) return false;
            int fractionDigits = 0;
            for (int i = dot + 1; i < t.Length; i++)
                if (char.IsDigit(t[i])) fractionDigits++;
            return fractionDigits >= 4;
        }

        /// <summary>
        /// 在 DataGridView 列中按关键字模糊查找列索引。
        /// 未找到返回 -1。
        /// </summary>
        private static int FindColumnIndex(DataGridView grid, params string[] keywords)
        {
            // Columns are scanned in grid order, and the first one whose name, header text or data
            // property contains any keyword wins. Column order, not keyword order, decides between
            // several matches.
            if (grid == null) return -1;
            if (keywords == null || keywords.Length == 0) return -1;

            for (int col = 0; col < grid.Columns.Count; col++)
            {
                var column   = grid.Columns[col];
                var colName  = (column.Name ?? "").ToLowerInvariant();
                var colHeader = (column.HeaderText ?? "").ToLowerInvariant();
                var colDataProp = (column.DataPropertyName ?? "").ToLowerInvariant();

                foreach (var keyword in keywords)
                {
                    var kw = keyword.ToLowerInvariant();
                    if (colName.Contains(kw) || colHeader.Contains(kw) || colDataProp.Contains(kw))
                        return col;
                }
            }

            return -1;
        }

        /// <summary>
        /// 安全读取命令单元格。
        ///
        /// 原始值含字母时直接返回；否则若 FormattedValue 含字母（命令名称），
        /// 返回 FormattedValue；都不满足时返回原始值。
        /// </summary>
        private static string GetCommandCellString(DataGridViewRow row, int colIndex)
        {
            // Raw text with letters is already a command name; purely numeric raw text falls
            // through to the formatted value.
            string raw = GetCellString(row, colIndex);
            if (ContainsLetter(raw))
                return raw;

            // Reading FormattedValue can throw, so any failure falls back to the raw string.
            try
            {
                if (row != null && colIndex >= 0 && colIndex < row.Cells.Count)
                {
                    string formatted = Convert.ToString(
                        row.Cells[colIndex].FormattedValue,
                        CultureInfo.InvariantCulture) ?? string.Empty;
                    if (ContainsLetter(formatted))
                        return formatted;
                }
            }
            catch { /* keep raw value */ }
            return raw;
        }

        private static bool ContainsLetter(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < value.Length; i++)
                if (char.IsLetter(value[i])) return true;
            return false;
        }

        /// <summary>
        /// 安全读取 DataGridView 单元格字符串（空单元格返回 ""）。
        /// </summary>
        private static string GetCellString(DataGridViewRow row, int colIndex)
        {
            // A negative index, a null value and any exception during the read all yield an empty
            // string, which the later parse steps then reject or treat as 0.
            if (colIndex < 0) return "";
            try
            {
                var cell  = row.Cells[colIndex];
                var value = cell?.Value;
                if (value == null) return "";
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 规范化数字字符串：兼容中文逗号、空格等常见格式。
        /// </summary>
        private static string NormalizeNumberString(string s)
        {
            if (s == null) return "";
            s = s.Trim();
            // Full-width and ASCII commas both become dots and all spaces are removed, so "121，5"
            // and "121,5" both parse as 121.5.
            s = s.Replace("，", ".").Replace(",", ".").Replace(" ", "");
            return s;
        }

        /// <summary>
        /// 经纬度有效性检查：拒绝非有限值及超出 ±90 / ±180 的坐标。
        /// </summary>
        private static bool IsValidLatLng(double lat, double lng)
        {
            if (double.IsNaN(lat) || double.IsNaN(lng)) return false;
            if (double.IsInfinity(lat) || double.IsInfinity(lng)) return false;
            // Bounds are inclusive, so exactly ±90 and ±180 are accepted.
            return lat >= -90.0 && lat <= 90.0 && lng >= -180.0 && lng <= 180.0;
        }

        private static double ReadOptionalDouble(DataGridViewRow row, int col)
        {
            // A missing column, an empty cell and unparsable text all return 0 without any error.
            if (col < 0) return 0.0;
            var s = NormalizeNumberString(GetCellString(row, col));
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0.0;
        }

        // ---- 清理 ----

        private void ReleaseUnmanaged()
        {
            // The pointer and both counters are reset together, so a later SyncFromGrid always
            // allocates a fresh block and a second call here does nothing.
            if (BufferPtr != IntPtr.Zero)
            {
                try { Marshal.FreeHGlobal(BufferPtr); } catch { }
                BufferPtr = IntPtr.Zero; BufferBytes = 0; WaypointCount = 0;
            }
        }

        /// <summary>
        /// Dispose frees the block and skips the finalizer; the finalizer frees it only if Dispose
        /// was never called.
        /// </summary>
        public void Dispose() { ReleaseUnmanaged(); GC.SuppressFinalize(this); }
        ~WaypointNativeBuffer() { ReleaseUnmanaged(); }
    }
}
