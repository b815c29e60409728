/*
 * Scores how far a waypoint path in east/north/up coordinates breaks a set of flight limits. It
 * returns one non-negative energy per limit, where zero means that limit holds.
 * ComputeConstraintEnergies reads the path through a pointer. It checks slopes, segment lengths,
 * reversals and points lying on other segments itself. It asks the PathSpace9 given to the
 * constructor for turn angles, and passes a stack copy of the path to its own ShapeRecognizer9 for
 * the shape term. Most terms are squared excesses summed over segments, turns or points, so a path
 * with more offending parts scores higher.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ElroTec
{
    /// <summary>
    /// Represents an aircraft model used for evaluating flight path feasibility.
    /// </summary>
    public sealed class AircraftModel9
    {
        /// <summary>
        /// Limits read through a pointer by ComputeConstraintEnergies. The two slopes are compared
        /// against absolute rise over horizontal run, so they are ratios, not angles. The angle
        /// fields are in degrees and are converted to radians before use. PointOnSegmentEps is a
        /// horizontal distance in path units; a value of zero or less switches that check off.
        /// </summary>
        public struct Parameters
        {
            /// <summary>
            /// The maximum allowable slope during the takeoff phase.
            /// </summary>
            public double MaxSlopeTakeoff;
            
            /// <summary>
            /// The maximum allowable slope during the cruise phase.
            /// </summary>
            public double MaxSlopeCruise;
            
            /// <summary> 
            /// Minimum allowed turn angle / maximum allowable smoothness (deg).
            /// </summary>
            public double MinTurnAngleDeg; // 最小转弯角度/最大平滑度允许（度）

            /// <summary> 
            /// Maximum allowed turn angle / minimum allowed smoothness (deg).
            /// </summary>
            public double MaxTurnAngleDeg; // 最大转弯角度/最小平滑度允许（度）

            /// <summary> 
            /// Strong turn threshold (deg) should not be too small compared to the flight envelope. 
            /// </summary>
            public double StrongTurnThresholdDeg; // 强转弯阈值（度），相对飞行包线不应过小
            
            /// <summary> 
            /// Minimum allowed segment length = MinSegmentLenFactor * waypointRadius; 
            /// </summary>
            public double MinSegmentLenFactor; // 最小允许段长 = MinSegmentLenFactor * waypointRadius; 过短将不利于物理飞行
            
            /// <summary> 
            /// Collinearity threshold: to avoid backflow, it should be greater than 0. 
            /// </summary>
            public double CollinearOppositeEpsDeg; // 共线度阈值：防回头穿越，应>0
            
            /// <summary> 
            /// The point-on-segment threshold; only applied when greater than 0. 
            /// </summary>
            public double PointOnSegmentEps; // 线上点阈值，大于0时生效
        }

        /// <summary>
        /// Represents the energy states associated with the aircraft model's constraints.
        /// </summary>
        public struct Energies
        {
            /// <summary>
            /// Squared amount by which the straight takeoff-to-first-task leg exceeds
            /// MaxSlopeTakeoff; a single term, not a sum.
            /// </summary>
            public double TakeoffSlope;
            /// <summary>
            /// Sum, over adjacent point pairs, of the squared slope excess above MaxSlopeCruise.
            /// </summary>
            public double CruiseSlope;

            /// <summary> 
            /// The turning angle is too small. 
            /// </summary>
            public double TurnAngle; // 转角过小

            /// <summary> 
            /// Segment length is too short 
            /// </summary>
            public double SegmentLength; // 段长过短

            /// <summary> 
            /// The offcourse is too large. 
            /// </summary>
            public double CollinearOpposite; // 共线度过大

            /// <summary> 
            /// The point on segment. 
            /// </summary>
            public double PointOnSegment; // 点在线上

            /// <summary> 
            /// Shape complexity. 
            /// </summary>
            public double ZigzagComplexity; // 形状复杂度
        }

        /// <summary>
        /// Supplies the per-turn angles for the turn term by filling buffers that the caller
        /// provides.
        /// </summary>
        private readonly PathSpace9 _pathSpace;
        private readonly ShapeRecognizer9 _shapeRecognizer;

        /// <summary>
        /// The path space is stored without a null check; it is only dereferenced once a path of
        /// three or more points reaches the turn-angle step.
        /// </summary>
        public AircraftModel9(PathSpace9 pathSpace)
        {
            _pathSpace = pathSpace;
            _shapeRecognizer = new ShapeRecognizer9();
        }

        /// <summary>
        /// 计算物理约束能量（包含残余形状复杂度）。
        /// 返回：TakeoffSlope, CruiseSlope, TurnAngle, SegmentLength, CollinearOpposite, PointOnSegment, ZigzagComplexity。
        /// </summary>
        public unsafe Energies ComputeConstraintEnergies(World9.EnuVector* path,
            int length,
            double homeAlt,
            double waypointRadius,
            Parameters* param,                 
            int takeoffIndex,
            int firstTaskIndex)
        {
            Energies energy = default;
            energy.TakeoffSlope = 0.0;
            energy.CruiseSlope = 0.0;
            energy.TurnAngle = 0.0;
            energy.SegmentLength = 0.0;
            energy.CollinearOpposite = 0.0;
            energy.PointOnSegment = 0.0;
            energy.ZigzagComplexity = 0.0;

            // A null path, a null parameters pointer, or a path of zero or one point yields
            // all-zero energies, the same result as a path that meets every limit.
            if (path == null || length <= 1 || param == null)
            {
                return energy;
            }

            // ---- 1) Slope constraints ----
            // 起飞段：takeoffIndex -> firstTaskIndex
            if (takeoffIndex >= 0 &&
                firstTaskIndex >= 0 &&
                takeoffIndex < length &&
                firstTaskIndex < length &&
                firstTaskIndex != takeoffIndex)
            {
                // The takeoff leg is one straight line from takeoffIndex to firstTaskIndex and
                // ignores any points between them; only the absolute slope is used, so either
                // index may come first. Example: 100 up over 1000 horizontal gives slope 0.1, and
                // with MaxSlopeTakeoff 0.08 the excess of 0.02 squares to 0.0004.
                World9.EnuVector* p0 = &path[takeoffIndex];
                World9.EnuVector* p1 = &path[firstTaskIndex];
                double dxTO = p1->East - p0->East;
                double dyTO = p1->North - p0->North;
                double dzTO = p1->Up - p0->Up;
                double dist2DTO = Math.Sqrt(dxTO * dxTO + dyTO * dyTO);
                // Below 1e-6 of horizontal distance the ratio would blow up, so a near-vertical
                // leg goes to the branch below.
                if (dist2DTO > 1e-6)
                {
                    double slopeTO = Math.Abs(dzTO / dist2DTO);
                    double excessTO = slopeTO - param->MaxSlopeTakeoff;
                    if (excessTO > 0.0)
                    {
                        energy.TakeoffSlope = excessTO * excessTO;
                    }
                }
                else
                {
                    // For a near-vertical leg the squared vertical difference itself becomes the
                    // penalty, so a 20 unit climb adds 400; differences up to 0.5 count as level
                    // and add nothing.
                    if (Math.Abs(dzTO) > 0.5)
                    {
                        double eTO = Math.Abs(dzTO);
                        energy.TakeoffSlope = eTO * eTO;
                    }
                }
            }

            // 巡航段：所有相邻点
            for (int i = 0; i < length - 1; i++)
            {
                // Every adjacent pair counts, including pairs inside the takeoff leg, so a steep
                // early segment can add to both TakeoffSlope and CruiseSlope.
                World9.EnuVector* p0 = &path[i];
                World9.EnuVector* p1 = &path[i + 1];
                double dx = p1->East - p0->East;
                double dy = p1->North - p0->North;
                double dz = p1->Up - p0->Up;
                double dist2D = Math.Sqrt(dx * dx + dy * dy);
                // Purely vertical moves are skipped here, unlike in the takeoff check, and add
                // nothing to CruiseSlope.
                if (dist2D <= 1e-6) continue;

                double slope = Math.Abs(dz / dist2D);
                double excess = slope - param->MaxSlopeCruise;
                if (excess > 0.0)
                {
                    energy.CruiseSlope += excess * excess;
                }
            }

            // ---- 2) Turning angle + segment length ----
            if (length >= 3)
            {
                int segmentCount = length - 1;
                int turns = segmentCount - 1; // = length - 2
                // Both buffers are sized from length, so ComputeTurnAngles must write at most
                // length-1 directions and length-2 angles.
                World9.EnuVector* unitDirs = stackalloc World9.EnuVector[segmentCount];
                double* anglesRad = stackalloc double[turns];

                _pathSpace.ComputeTurnAngles(path, length, unitDirs, anglesRad);

                // Turns between the two limits cost nothing, and outside them the gap in radians
                // is squared. Example: MinTurnAngleDeg 10 and a 5 degree turn give a 0.0873 rad
                // gap and add 0.0076.
                double minTurnRad = param->MinTurnAngleDeg * Math.PI / 180.0;
                double maxTurnRad = param->MaxTurnAngleDeg * Math.PI / 180.0;

                for (int t = 0; t < turns; t++)
                {
                    double theta = anglesRad[t];

                    double minGap = minTurnRad - theta; // theta < min
                    if (minGap < 0.0) minGap = 0.0;

                    double maxGap = theta - maxTurnRad; // theta > max (too zigzag)
                    if (maxGap < 0.0) maxGap = 0.0;

                    double eAngle = (minGap * minGap) + (maxGap * maxGap);
                    energy.TurnAngle += eAngle;
                }
            }

            // SegmentLength: 相邻点之间的各段
            if (length >= 2)
            {
                // loop
                {
                    // The minimum length scales with waypointRadius: with factor 2 and radius 5 it
                    // is 10, so a 6 unit segment adds (10-6)^2 = 16. Unlike the slope checks this
                    // length is 3D, so a purely vertical hop still counts.
                    double minSegLen = param->MinSegmentLenFactor * waypointRadius;

                    for (int segIdx = 0; segIdx < length - 1; segIdx++)
                    {
                        World9.EnuVector* a = &path[segIdx];
                        World9.EnuVector* b = &path[segIdx + 1];

                        double dx = b->East - a->East;
                        double dy = b->North - a->North;
                        double dz = b->Up - a->Up;
                        double L = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                        // 下界：只惩罚“太短”，长度大没问题
                        double gapMin = minSegLen - L; // >0 表示太短
                        if (gapMin > 0.0)
                        {
                            energy.SegmentLength += gapMin * gapMin;
                        }
                    }
                }
            }

            // ---- 3) CollinearOpposite + PointOnSegment ----
            if (length >= 3)
            {
                // eps is the width, in radians, of the window around a full 180 degree reversal
                // inside which a turn is penalised.
                double eps = param->CollinearOppositeEpsDeg * Math.PI / 180.0;

                // 3.1 逆向（只检查内部点）
                for (int i = 1; i < length - 1; i++)
                {
                    World9.EnuVector* pm1 = &path[i - 1];
                    World9.EnuVector* pi = &path[i];
                    World9.EnuVector* pp1 = &path[i + 1];

                    double dx1 = pi->East - pm1->East;
                    double dy1 = pi->North - pm1->North;
                    double dx2 = pp1->East - pi->East;
                    double dy2 = pp1->North - pi->North;

                    double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
                    double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                    // A zero-length horizontal leg has no direction and is skipped, so stacked
                    // points never score here.
                    if (len1 < 1e-6 || len2 < 1e-6) continue;

                    dx1 /= len1; dy1 /= len1;
                    dx2 /= len2; dy2 /= len2;

                    double cosTheta = dx1 * dx2 + dy1 * dy2;
                    // Clamping keeps rounding from pushing the dot product outside [-1, 1], where
                    // Math.Acos returns NaN.
                    if (cosTheta < -1.0) cosTheta = -1.0;
                    if (cosTheta > 1.0) cosTheta = 1.0;

                    double theta = Math.Acos(cosTheta);
                    // dev is how far the turn falls short of a full reversal; the penalty grows
                    // from 0 at the window edge to 1 at an exact U-turn. Example: eps 10 degrees
                    // and theta 175 degrees give dev 5 degrees, ee 0.5, and 0.25 added.
                    double dev = Math.Abs(Math.PI - theta);

                    if (dev <= eps)
                    {
                        double ee = (eps - dev) / eps;
                        energy.CollinearOpposite += ee * ee;
                    }
                }
                // 3.2 线上点
                double thr = param->PointOnSegmentEps;
                // Every point, endpoints included, is tested against every segment it is not an
                // end of, so the work grows with the square of length.
                if (thr > 0.0 && length >= 3)
                {
                    // PointOnSegment（包含起点/最后点）
                    for (int i = 0; i < length; i++)
                    {
                        World9.EnuVector* p = &path[i];

                        for (int k = 0; k < length - 1; k++)
                        {
                            // 不和自身相邻的边比
                            if (i == k || i == k + 1) continue;

                            World9.EnuVector* a = &path[k];
                            World9.EnuVector* b = &path[k + 1];

                            double abx = b->East - a->East;
                            double aby = b->North - a->North;
                            double apx = p->East - a->East;
                            double apy = p->North - a->North;

                            double ab2 = abx * abx + aby * aby;
                            // Segments with almost no horizontal extent give no usable projection
                            // and are skipped.
                            if (ab2 < 1e-6) continue;

                            double t = (apx * abx + apy * aby) / ab2;
                            // t is the fraction of the way from a to b at which the point's
                            // perpendicular foot lands; a point lying beyond either end, or
                            // exactly at one, adds nothing.
                            if (t <= 0.0 || t >= 1.0) continue;

                            // Distance is measured in the horizontal plane only, so a point
                            // passing above or below a segment at any height still counts.
                            double qx = a->East + t * abx;
                            double qy = a->North + t * aby;
                            double dx = p->East - qx;
                            double dy = p->North - qy;
                            double dist = Math.Sqrt(dx * dx + dy * dy);

                            // Dividing by thr limits each hit to at most 1: with thr 2, a point 1
                            // unit from the segment adds 0.25, and a point right on it adds 1.
                            if (dist <= thr)
                            {
                                double e = (thr - dist) / thr;
                                energy.PointOnSegment += e * e;
                            }
                        }
                    }
                }
            }

            // ---- 4) ZigzagComplexity（残余形状复杂度）：强转弯比例 + 方向聚类 ----
            if (length >= 3)
            {
                // 用 ShapeRecognizer9.Analyze 分析路径形状
                World9.EnuVector* loopPath = stackalloc World9.EnuVector[length];
                // Analyze receives a stack copy, so anything it writes into its buffer cannot
                // reach the caller's path.
                for (int i = 0; i < length; i++)
                {
                    loopPath[i] = path[i];
                }
                ShapeResult9 r = _shapeRecognizer.Analyze(loopPath, length);

                double frac = 0.0;
                if (length > 2)
                {
                    // frac is the share of interior points that Analyze reports as strong turns;
                    // the clamp below keeps the term in [0, 1] even if the count exceeds length-2.
                    frac = (double)r.StrongTurnCount / (length - 2);
                }
                if (frac < 0.0) frac = 0.0;
                if (frac > 1.0) frac = 1.0;

                double dirPenalty = 0.0;
                if (r.DirectionClusterCount > 1)
                {
                    int extra = r.DirectionClusterCount - 1;
                    // Each direction cluster beyond the first raises the penalty quadratically,
                    // and the penalty reaches its cap of 1 at four clusters. Example: 5 points
                    // with one strong turn and 3 clusters give (1/3)^2 + 4/9 = 0.111 + 0.444 =
                    // 0.556.
                    dirPenalty = (extra * extra) / 9.0;
                    if (dirPenalty > 1.0) dirPenalty = 1.0;
                }

                // 只表达“残余不规范性”，不再当作物理可行性
                energy.ZigzagComplexity = frac * frac + dirPenalty;
            }

            return energy;
        }
    }
}
