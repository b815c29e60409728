/*
 * Converts between WGS-84 geodetic coordinates and a local East-North-Up frame centred on a home
 * point, and builds and measures 4D spacetime events in that frame. The constructor and SetHome
 * cache the home point's sine and cosine values and its ECEF position. Every instance conversion
 * reads those cached fields, so changing home changes the meaning of later ENU values. World-line
 * builders write into event buffers the caller supplies and report the count through WorldLine4D,
 * which holds a raw pointer and does not own the storage. The 4D distance measures add a time term
 * scaled by sigma squared to squared ENU differences.
 */
using System;

namespace ElroTec
{
    /// <summary>
    /// World9 提供：
    ///   - WGS84 经纬高（GeoCoordinate）⇄ ENU（EnuVector）的坐标转换；
    ///   - 时空事件 SpacetimeEvent4D（EnuVector + TimeSeconds）；
    ///   - 世界线 WorldLine4D（一串时空事件）；
    ///   - 距离度量：欧氏距离 与 带时间项的 4D 距离。
    /// </summary>
    public sealed partial class World9
    {
        // WGS-84 常数
        private const double Wgs84SemiMajorAxis = 6378137.0;                       // a  (meters)
        private const double Wgs84Flattening = 1.0 / 298.257223563;                 // f
        /// <summary>
        /// b = a(1 - f), about 6356752.3 m, and e² = 1 - b²/a², about 0.00669438; both are derived
        /// from a and f.
        /// </summary>
        private static readonly double Wgs84SemiMinorAxis                             // b
            = Wgs84SemiMajorAxis * (1.0 - Wgs84Flattening);
        private static readonly double Wgs84EccSquared                                // e^2
            = 1.0 - (Wgs84SemiMinorAxis * Wgs84SemiMinorAxis)
                  / (Wgs84SemiMajorAxis * Wgs84SemiMajorAxis);

        public const double SpeedOfLight = 299792458.0; // m/s

        /// <summary>
        /// 4D 度量中时间项的缩放系数 σ：
        /// d² = |Δposition|² + σ² · (ΔtSeconds)²
        ///
        /// 默认 = 1.0。
        /// </summary>
        private double _timeMetricSigma = 1.0;
        public double TimeMetricSigma => _timeMetricSigma;
        public void SetTimeMetricSigma(double sigma)
        {
            // Negative, NaN and infinite values fall back to 1.0 instead of throwing. Zero is
            // accepted and makes the 4D measures equal the 3D ones.
            if (!(sigma >= 0.0) || double.IsNaN(sigma) || double.IsInfinity(sigma))
                sigma = 1.0;
            _timeMetricSigma = sigma;
        }

        /// <summary>
        /// WGS-84 坐标，用纬度（弧度）和经度（弧度）以及高度（米）描述。
        /// </summary>
        public struct GeoCoordinate
        {
            /// <summary>纬度（弧度），北纬为正，南纬为负。</summary>
            public double LatitudeRad;
            /// <summary>经度（弧度），东经为正，西经为负。</summary>
            public double LongitudeRad;
            /// <summary>海拔高度（米），相对 WGS-84 椭球面的高度。</summary>
            public double AltitudeMeters;

            public GeoCoordinate(double latRad, double lonRad, double altitudeMeters)
            {
                LatitudeRad = latRad;
                LongitudeRad = lonRad;
                AltitudeMeters = altitudeMeters;
            }
        }

        /// <summary>ENU 坐标（米）。</summary>
        public struct EnuVector
        {
            /// <summary>东（米），相对 home 原点的水平位移。</summary>
            public double East;
            /// <summary>北（米），相对 home 原点的水平位移。</summary>
            public double North;
            /// <summary>上（米），相对 home 原点的垂直位移。</summary>
            public double Up;

            public EnuVector(double east, double north, double up)
            {
                East = east;
                North = north;
                Up = up;
            }
        }

        /// <summary>时空事件：时间 + ENU 位置。</summary>
        public struct SpacetimeEvent4D
        {
            /// <summary>时间（秒）。</summary>
            public double TimeSeconds;
            /// <summary>ENU 位置向量，单位米。</summary>
            public EnuVector PositionEnu;

            public SpacetimeEvent4D(double timeSeconds, EnuVector positionEnu)
            {
                TimeSeconds = timeSeconds;
                PositionEnu = positionEnu;
            }
        }

        /// <summary>
        /// 世界线：数组(Events, Length)。
        /// </summary>
        public unsafe struct WorldLine4D
        {
            /// <summary>世界线上的有序事件数组首地址。</summary>
            public SpacetimeEvent4D* Events;
            /// <summary>事件总数。</summary>
            public int Length;

            /// <summary>
            /// Only records the pointer and the count. The events stay owned by whoever allocated
            /// them, and nothing here checks that Length fits that storage.
            /// </summary>
            public WorldLine4D(SpacetimeEvent4D* events, int length)
            {
                Events = events;
                Length = length;
            }
        }

        // ---------- home 经纬高（WGS-84） ----------
        private GeoCoordinate _homeGeo;
        /// <summary>
        /// Set to true at the end of InitializeHomeInternal, which the constructor calls, so every
        /// constructed instance passes the conversion guards.
        /// </summary>
        private bool _initialized;

        // 用于 ECEF⇄ENU 的缓存
        private double _homeLatSin, _homeLatCos, _homeLonSin, _homeLonCos;
        /// <summary>
        /// Home position in ECEF metres. GeoToEnu subtracts it and EnuToGeo adds it back, using the
        /// cached home sines and cosines as the rotation.
        /// </summary>
        private double _homeEcefX, _homeEcefY, _homeEcefZ;

        /// <summary>构造函数：以 home 坐标为 ENU 原点初始化 World9。
        ///
        /// 输入：
        /// - homeGeo：home 坐标（ENU 原点）。
        /// </summary>
        public World9(GeoCoordinate homeGeo)
        {
            _homeGeo = homeGeo;
            _initialized = false;

            _homeLatSin = _homeLatCos = _homeLonSin = _homeLonCos = 0.0;
            _homeEcefX = _homeEcefY = _homeEcefZ = 0.0;

            // 时间度量缩放，默认 1.0（可被 SetTimeMetricSigma 覆盖）
            _timeMetricSigma = 1.0;

            // Fills every cache and sets _initialized, overwriting the zeros assigned above before
            // any conversion can run.
            InitializeHomeInternal();
        }

        /// <summary>更新 home 坐标（ENU 原点），并重新计算缓存。
        ///
        /// 输入：
        /// - homeGeo：home 坐标。
        /// </summary>
        public void SetHome(GeoCoordinate homeGeo)
        {
            _homeGeo = homeGeo;
            // ENU values computed before this call stay relative to the old home; convert them
            // again if they must match the new origin.
            InitializeHomeInternal();
        }

        // ---------- home 初始化 ----------

        /// <summary>根据 _homeGeo 计算 home 的经纬度三角函数缓存与 ECEF 坐标。
        ///
        /// 变量含义：
        /// - N：卯酉圈曲率半径。
        /// - r：到地轴的距离。
        /// - _homeEcefX/Y/Z：home 的地心地固坐标。
        /// </summary>
        private void InitializeHomeInternal()
        {
            double latRad = _homeGeo.LatitudeRad;
            double lonRad = _homeGeo.LongitudeRad;
            double altM = _homeGeo.AltitudeMeters;

            _homeLatSin = Math.Sin(latRad);
            _homeLatCos = Math.Cos(latRad);
            _homeLonSin = Math.Sin(lonRad);
            _homeLonCos = Math.Cos(lonRad);

            // N = a / sqrt(1 - e² sin²φ). Example: a home at latitude 0, longitude 0 and altitude
            // 0 gives N = a and ECEF (6378137, 0, 0).
            double N = Wgs84SemiMajorAxis / Math.Sqrt(1.0 - Wgs84EccSquared * _homeLatSin * _homeLatSin);
            double r = (N + altM) * _homeLatCos;
            _homeEcefX = r * _homeLonCos;
            _homeEcefY = r * _homeLonSin;
            // Z uses N(1 - e²) because the ellipsoid is flattened; at a pole this gives Z = b + h.
            _homeEcefZ = (N * (1.0 - Wgs84EccSquared) + altM) * _homeLatSin;

            _initialized = true;
        }

        public static double DegToRad(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static double RadToDeg(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        // ---------- GEO ⇔ ENU（单点） ----------

        /// <summary>将 WGS-84 经纬高转换为相对 home 的 ENU 坐标。
        ///
        /// 输入：
        /// - geo：待转换的经纬高。
        /// - resultEnu：输出的 ENU 坐标。
        ///
        /// 使用算法：
        ///   GEO⇒ECEF，求相对 home ECEF 的差分，再用 home 的纬经度旋转矩阵投影到 ENU。
        /// </summary>
        public unsafe void GeoToEnu(GeoCoordinate* geo, EnuVector* resultEnu)
        {
            if (!_initialized)
                throw new InvalidOperationException("World9 is not initialized. Call SetHome(...) first.");
            // Both pointers are checked together, so the exception carries the name
            // "geo/resultEnu" whichever one is null.
            if (geo == null || resultEnu == null)
                throw new ArgumentNullException("geo/resultEnu");

            // 1) 目标点 ECEF
            double latRad = (*geo).LatitudeRad;
            double lonRad = (*geo).LongitudeRad;
            double altM = (*geo).AltitudeMeters;

            double latSin = Math.Sin(latRad);
            double latCos = Math.Cos(latRad);
            double lonSin = Math.Sin(lonRad);
            double lonCos = Math.Cos(lonRad);

            // Uses the same geodetic-to-ECEF formulas as InitializeHomeInternal, applied to the
            // target point.
            double N = Wgs84SemiMajorAxis / Math.Sqrt(1.0 - Wgs84EccSquared * latSin * latSin);
            double r = (N + altM) * latCos;

            double geoX = r * lonCos;
            double geoY = r * lonSin;
            double geoZ = (N * (1.0 - Wgs84EccSquared) + altM) * latSin;

            // 2) 差分相对 home ECEF
            double dx = geoX - _homeEcefX;
            double dy = geoY - _homeEcefY;
            double dz = geoZ - _homeEcefZ;

            // 3) ECEF ⇒ ENU 矩阵（home 中心）
            // east = -lonSin*dx + lonCos*dy
            // north = -latSin*lonCos*dx - latSin*lonSin*dy + latCos*dz
            // up = latCos*lonCos*dx + latCos*lonSin*dy + latSin*dz

            double eastComp = -_homeLonSin * dx + _homeLonCos * dy;
            // The rotation uses the cached home angles, not the target's. Example: with home at
            // latitude 0, longitude 0, a target 100 m higher at the same latitude and longitude
            // gives dx = 100, so East 0, North 0, Up 100.
            double northComp = -_homeLatSin * _homeLonCos * dx - _homeLatSin * _homeLonSin * dy + _homeLatCos * dz;
            double upComp = _homeLatCos * _homeLonCos * dx + _homeLatCos * _homeLonSin * dy + _homeLatSin * dz;

            (*resultEnu).East = eastComp;
            (*resultEnu).North = northComp;
            (*resultEnu).Up = upComp;
        }

        /// <summary>将相对 home 的 ENU 坐标转换回 WGS-84 经纬高。
        ///
        /// 输入：
        /// - enu：待转换的 ENU 坐标。
        /// - resultGeo：输出的经纬高。
        ///
        /// 使用算法：
        ///   ENU⇒ECEF（旋转矩阵转置 + home 偏移），再用迭代法求纬度与高度。
        /// </summary>
        public unsafe void EnuToGeo(EnuVector* enu, GeoCoordinate* resultGeo)
        {
            if (!_initialized)
                throw new InvalidOperationException("World9 is not initialized. Call SetHome(...) first.");
            if (enu == null || resultGeo == null)
                throw new ArgumentNullException("enu/resultGeo");

            // 1) ENU ⇒ 相对 ECEF 偏差
            double x = (*enu).East;
            double y = (*enu).North;
            double z = (*enu).Up;

            // ENU 正变换矩阵的转置（即逆）：
            // dX = - lonSin*E - latSin*lonCos*N + latCos*lonCos*U
            // dY = lonCos*E - latSin*lonSin*N + latCos*lonSin*U
            // dZ = latCos*N + latSin*U

            double eastECEF = -_homeLonSin * x - _homeLatSin * _homeLonCos * y + _homeLatCos * _homeLonCos * z;
            // The ENU rotation is orthonormal, so its transpose is its inverse. This step undoes
            // the projection in GeoToEnu before the home ECEF is added back.
            double northECEF = _homeLonCos * x - _homeLatSin * _homeLonSin * y + _homeLatCos * _homeLonSin * z;
            double upECEF = _homeLatCos * y + _homeLatSin * z;

            // 2) 还原 ECEF
            double ecefX = _homeEcefX + eastECEF;
            double ecefY = _homeEcefY + northECEF;
            double ecefZ = _homeEcefZ + upECEF;

            // 3) ECEF ⇒ GEO（迭代法）
            double lonRad = Math.Atan2(ecefY, ecefX);
            // p is the distance from the polar axis. Latitude is iterated only when p is not
            // effectively zero, because the formulas below divide by it through Atan2 and cosφ.
            double p = Math.Sqrt(ecefX * ecefX + ecefY * ecefY);
            double latRad, altM;

            if (p < 1e-12)
            {
                // 位于地轴上
                if (Math.Abs(ecefZ) < 1e-12)
                {
                    // At the Earth's centre no latitude is defined, so the method returns latitude
                    // 0, longitude 0 and altitude -a.
                    latRad = 0.0;
                    lonRad = 0.0;
                    altM = -Wgs84SemiMajorAxis;
                }
                else
                {
                    // On the axis away from the centre the point lies over a pole, and height is
                    // measured from the semi-minor axis. Longitude keeps whatever Atan2 returned.
                    latRad = ecefZ >= 0.0 ? Math.PI / 2.0 : -Math.PI / 2.0;
                    altM = Math.Abs(ecefZ) - Wgs84SemiMinorAxis;
                }
            }
            else
            {
                // 初始纬度近似
                latRad = Math.Atan2(ecefZ, p * (1.0 - Wgs84EccSquared));

                // Fixed-point iteration φ = atan2(Z + e² N sinφ, p), started from the guess above.
                // It stops when the change is at most 1e-14 rad or after 20 rounds, and either way
                // the last value is used.
                for (int iter = 0; iter < 20; iter++)
                {
                    double sinLatIt = Math.Sin(latRad);
                    double nIt = Wgs84SemiMajorAxis / Math.Sqrt(1.0 - Wgs84EccSquared * sinLatIt * sinLatIt);
                    double latNext = Math.Atan2(ecefZ + Wgs84EccSquared * nIt * sinLatIt, p);
                    if (Math.Abs(latNext - latRad) <= 1e-14)
                    {
                        latRad = latNext;
                        break;
                    }
                    latRad = latNext;
                }

                double sinLat = Math.Sin(latRad);
                double cosLat = Math.Cos(latRad);
                // The altitude formula depends on latitude: below 45° it uses p / cosφ, and above
                // 45° it uses Z / sinφ, so the larger of the two values is always the divisor.
                double N = Wgs84SemiMajorAxis / Math.Sqrt(1.0 - Wgs84EccSquared * sinLat * sinLat);

                // 按纬度选数值更稳定的高度公式
                if (Math.Abs(cosLat) > Math.Abs(sinLat))
                    altM = p / cosLat - N;
                else
                    altM = ecefZ / sinLat - N * (1.0 - Wgs84EccSquared);
            }

            (*resultGeo).LatitudeRad = latRad;
            (*resultGeo).LongitudeRad = lonRad;
            (*resultGeo).AltitudeMeters = altM;
        }

        public static double Dot3(in EnuVector a, in EnuVector b)
        {
            return a.East * b.East + a.North * b.North + a.Up * b.Up;
        }

        public static EnuVector Sub3(in EnuVector a, in EnuVector b)
        {
            return new EnuVector(a.East - b.East, a.North - b.North, a.Up - b.Up);
        }

        public static double Norm3Sq(in EnuVector a)
        {
            return a.East * a.East + a.North * a.North + a.Up * a.Up;
        }

        public static double Dist3(in EnuVector a, in EnuVector b)
        {
            double dx = a.East - b.East;
            double dy = a.North - b.North;
            double dz = a.Up - b.Up;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Ignores Up; this is the same horizontal measure that ComputeSpacetimeEnergy uses for
        /// segment lengths.
        /// </summary>
        public static double DistHoriz(in EnuVector a, in EnuVector b)
        {
            double dx = a.East - b.East;
            double dy = a.North - b.North;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Adds σ² times the product of the two absolute times, not their difference, so the result
        /// depends on where time zero lies.
        /// </summary>
        public double Dot4(in SpacetimeEvent4D a, in SpacetimeEvent4D b)
        {
            double c = _timeMetricSigma * _timeMetricSigma;
            return Dot3(in a.PositionEnu, in b.PositionEnu)
                   + c * (a.TimeSeconds * b.TimeSeconds);
        }

        /// <summary>
        /// The squared 4D separation. Example: positions 3 m apart East and 4 m apart North, with
        /// Δt = 12 s and σ = 1, give 9 + 16 + 144 = 169.
        /// </summary>
        public double Norm4DiffSq(in SpacetimeEvent4D a, in SpacetimeEvent4D b)
        {
            double dx = a.PositionEnu.East - b.PositionEnu.East;
            double dy = a.PositionEnu.North - b.PositionEnu.North;
            double dz = a.PositionEnu.Up - b.PositionEnu.Up;
            double dt = a.TimeSeconds - b.TimeSeconds;
            double c = _timeMetricSigma * _timeMetricSigma;
            return dx * dx + dy * dy + dz * dz + c * (dt * dt);
        }

        public double Dist4(in SpacetimeEvent4D a, in SpacetimeEvent4D b)
        {
            // In that example the result is sqrt(169) = 13. A negative value is clamped to 0 so
            // that Sqrt does not return NaN.
            double d2 = Norm4DiffSq(in a, in b);
            if (d2 < 0.0)
                d2 = 0.0;
            return Math.Sqrt(d2);
        }

        /// <summary>
        /// 世界线长度度量：统计相邻事件间的欧氏 3D 路径长度、水平面长度，以及带时间项的 4D 长度。
        /// </summary>
        /// <param name="events">事件数组</param>
        /// <param name="length">事件数量</param>
        /// <param name="totalLen3D">3D 总长度</param>
        /// <param name="totalLenHoriz">水平总长度</param>
        /// <param name="totalLen4D">4D 总长度</param>
        public unsafe void ComputeWorldLineLengths(
    SpacetimeEvent4D* events,
    int length,
    out double totalLen3D,
    out double totalLenHoriz,
    out double totalLen4D)
        {
            // The outputs are zeroed first so they are defined even when the method returns early
            // for a null pointer or fewer than two events.
            totalLen3D = 0.0;
            totalLenHoriz = 0.0;
            totalLen4D = 0.0;

            if (events == null || length <= 1)
                return;

            // Sums over each adjacent pair. For the single pair in the example above, the 3D and
            // horizontal totals are 5 and the 4D total is 13.
            for (int i = 0; i < length - 1; i++)
            {
                SpacetimeEvent4D e0 = events[i];
                SpacetimeEvent4D e1 = events[i + 1];

                totalLen3D += Dist3(in e0.PositionEnu, in e1.PositionEnu);
                totalLenHoriz += DistHoriz(in e0.PositionEnu, in e1.PositionEnu);
                totalLen4D += Dist4(in e0, in e1);
            }
        }

        /// <summary>
        /// 从 ENU 数组构造世界线 WorldLine4D；
        /// 依 vRef 与路径几何长度计算各事件的时间戳，从 startTimeSeconds 起算。
        ///
        /// 输入：
        /// - enuArray：ENU 点数组。
        /// - length：点数量。
        /// - vRef：参考速度。
        /// - startTimeSeconds：起始时间（秒）。
        /// - targetEvents：用于填充的事件缓冲区。
        /// - worldLineOut：输出的世界线。
        /// </summary>
        public unsafe void BuildWorldLineFromEnuWithSpeed(
    EnuVector* enuArray,
    int length,
    double vRef,
    double startTimeSeconds,
    SpacetimeEvent4D* targetEvents,
    WorldLine4D* worldLineOut)
        {
            // Both buffers are required even for empty input, so that the output can point at
            // targetEvents with Length 0.
            if (targetEvents == null || worldLineOut == null)
                throw new ArgumentNullException("targetEvents/worldLineOut");

            // A null array or a non-positive length yields an empty world line rather than an
            // exception.
            if (enuArray == null || length <= 0)
            {
                (*worldLineOut).Events = targetEvents;
                (*worldLineOut).Length = 0;
                return;
            }

            // ---- 时间序列 ----
            double[] timesBuffer = new double[length];
            // The scratch times live in a managed buffer sized by length.
            fixed (double* times = timesBuffer)
                BuildTimesFromEnuPath(enuArray, length, vRef, startTimeSeconds, times);

            // ---- 构建事件 ----
            for (int i = 0; i < length; i++)
            {
                // targetEvents must have room for length entries. Each entry gets its time from
                // the pinned buffer and its position from the matching point.
                targetEvents[i].TimeSeconds = timesBuffer[i];
                targetEvents[i].PositionEnu = enuArray[i];
            }

            (*worldLineOut).Events = targetEvents;
            (*worldLineOut).Length = length;
        }

        /// <summary>
        /// times[i] = t0 + 3D path length from point 0 to point i / vRef. A vRef that is not above
        /// 1e-6 (or NaN) is taken as 1 m/s.
        /// </summary>
        private static unsafe void BuildTimesFromEnuPath(EnuVector* enuArray, int length, double vRef, double t0, double* times)
        {
            if (!(vRef > 1e-6)) vRef = 1.0;
            double along = 0.0;
            // times[0] is written unconditionally, so length must be at least 1; the only caller
            // shown checks this before calling.
            times[0] = t0;
            for (int i = 1; i < length; i++)
            {
                // Distance is 3D and cumulative. Example: points (0,0,0), (10,0,0) and (10,20,0)
                // with vRef 5 and t0 100 give times 100, 102 and 106.
                along += Dist3(in enuArray[i - 1], in enuArray[i]);
                times[i] = t0 + along / vRef;
            }
        }

        // ---------- 经纬高 & 时间 → SpacetimeEvent4D ----------

        /// <summary>由经纬高与时间构造一个时空事件（位置转换为相对 home 的 ENU）。
        ///
        /// 输入：
        /// - timeSeconds：时间（秒）。
        /// - geo：经纬高。
        /// - evt：输出的时空事件。
        /// </summary>
        public unsafe void GeoTimeToEvent4D(
            double timeSeconds,
            GeoCoordinate* geo,
            SpacetimeEvent4D* evt)
        {
            // evt is checked here. A null geo is reported by GeoToEnu instead, under its combined
            // parameter name.
            if (evt == null)
                throw new ArgumentNullException("evt");

            EnuVector enu;
            // The conversion writes into a local first, so evt is left unchanged if GeoToEnu
            // throws.
            GeoToEnu(geo, &enu);

            (*evt).TimeSeconds = timeSeconds;
            (*evt).PositionEnu = enu;
        }

        // ---------- ENU+时间 → SpacetimeEvent4D ----------

        /// <summary>由 ENU 位置与时间构造一个时空事件。
        ///
        /// 输入：
        /// - timeSeconds：时间（秒）。
        /// - enu：ENU 位置。
        /// - evt：输出的时空事件。
        /// </summary>
        public unsafe void EnuTimeToEvent4D(
            double timeSeconds,
            EnuVector* enu,
            SpacetimeEvent4D* evt)
        {
            if (evt == null)
                throw new ArgumentNullException("evt");
            // Both pointers are checked before anything is written.
            if (enu == null)
                throw new ArgumentNullException("enu");

            (*evt).TimeSeconds = timeSeconds;
            (*evt).PositionEnu = *enu;
        }

        // ---------- GEO + 时间数组 → WorldLine4D ----------

        /// <summary>由经纬高数组与时间数组构造世界线。
        ///
        /// 输入：
        /// - geoArray：经纬高数组。
        /// - timeArray：时间数组。
        /// - length：数量。
        /// - targetEvents：用于填充的事件缓冲区。
        /// - worldLineOut：输出的世界线。
        /// </summary>
        public unsafe void BuildWorldLineFromGeo(
            GeoCoordinate* geoArray,
            double* timeArray,
            int length,
            SpacetimeEvent4D* targetEvents,
            WorldLine4D* worldLineOut)
        {
            if (targetEvents == null || worldLineOut == null)
                throw new ArgumentNullException("targetEvents/worldLineOut");

            if (geoArray == null || timeArray == null || length <= 0)
            {
                (*worldLineOut).Events = targetEvents;
                (*worldLineOut).Length = 0;
                return;
            }

            // If a conversion throws partway through, the earlier entries of targetEvents are
            // already filled but worldLineOut is not updated.
            for (int i = 0; i < length; i++)
            {
                // geoArray, timeArray and targetEvents must each hold at least length elements.
                // Times are copied as given, without any ordering check.
                GeoCoordinate* geo = geoArray + i;
                double t = timeArray[i];
                SpacetimeEvent4D* evt = targetEvents + i;
                GeoTimeToEvent4D(t, geo, evt);
            }

            (*worldLineOut).Events = targetEvents;
            (*worldLineOut).Length = length;
        }

        // ---------- ENU 数组 + 时间数组 → WorldLine4D ----------

        /// <summary>由 ENU 数组与时间数组构造世界线。
        ///
        /// 输入：
        /// - enuArray：ENU 数组。
        /// - timeArray：时间数组。
        /// - length：数量。
        /// - targetEvents：用于填充的事件缓冲区。
        /// - worldLineOut：输出的世界线。
        /// </summary>
        public unsafe void BuildWorldLineFromEnu(
            EnuVector* enuArray,
            double* timeArray,
            int length,
            SpacetimeEvent4D* targetEvents,
            WorldLine4D* worldLineOut)
        {
            if (targetEvents == null || worldLineOut == null)
                throw new ArgumentNullException("targetEvents/worldLineOut");

            if (enuArray == null || timeArray == null || length <= 0)
            {
                (*worldLineOut).Events = targetEvents;
                (*worldLineOut).Length = 0;
                return;
            }

            // Same layout as the geodetic version: each buffer needs length entries, and positions
            // are copied without conversion or any check on time order.
            for (int i = 0; i < length; i++)
            {
                EnuVector* enu = enuArray + i;
                double t = timeArray[i];
                SpacetimeEvent4D* evt = targetEvents + i;
                EnuTimeToEvent4D(t, enu, evt);
            }

            (*worldLineOut).Events = targetEvents;
            (*worldLineOut).Length = length;
        }

        // ---------- home 访问辅助 ----------

        /// <summary>将当前 home 经纬高写入 dst。
        ///
        /// 输入：
        /// - dst：输出位置。
        /// </summary>
        public unsafe void GetHomeGeoPtr(GeoCoordinate* dst)
        {
            if (dst == null)
                throw new ArgumentNullException("dst");

            *dst = _homeGeo;
        }

        /// <summary>
        /// Returns the home passed to the constructor or to the most recent SetHome call.
        /// </summary>
        public GeoCoordinate HomeGeo { get { return _homeGeo; } }
        public bool IsInitialized { get { return _initialized; } }
    }
}
