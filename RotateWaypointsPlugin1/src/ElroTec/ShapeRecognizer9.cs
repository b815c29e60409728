/*
 * Classifies a path by its East and North coordinates only and fills a ShapeResult9 with the
 * measurements taken on the way. Analyze removes consecutive duplicate points, then measures total
 * length, closure, the principal axis from the 2×2 scatter matrix, extent in that rotated frame,
 * and turning angles. It then tries, in order, a line, a convex-hull triangle, a rectangle or
 * parallelogram, a strip pattern and a grid; the first match returns. The helpers supply a
 * monotone-chain hull, collinear-vertex pruning, angle wrapping and a median-gap step estimate.
 * DetectStripPattern reads the raw points again rather than the deduplicated list.
 */
using System;
using System.Collections.Generic;

namespace ElroTec
{
    public sealed class ShapeRecognizer9
    {
        public unsafe ShapeResult9 Analyze(World9.EnuVector* pts, int length)
        {
            ShapeResult9 res;
            // Starting every field at zero or Unknown means each early return still hands back a
            // fully defined result.
            res.Category = ShapeCategory9.Unknown;
            res.VertexCount = 0;
            res.RotationDeg = 0.0;
            res.Width = 0.0;
            res.Height = 0.0;
            res.IsClosed = false;
            res.TotalLength = 0.0;
            res.MeanCurvature = 0.0;
            res.MaxCurvature = 0.0;
            res.StrongTurnCount = 0;
            res.DirectionClusterCount = 0;
            res.DominantDirectionDeg = 0.0;
            res.StripCount = 0;
            res.StripDirectionDeg = 0.0;

            // A null pointer or fewer than two points returns the all-default result.
            if ((nint)pts == 0 || length <= 1)
                return res;

            int n = length;

            var list = new List<(double East, double North)>(n);
            for (int i = 0; i < n; ++i)
            {
                double e = pts[i].East;
                double k = pts[i].North;
                // Only consecutive repeats within 1e-6 on both axes are dropped, so A,A,B,A
                // becomes A,B,A; a closing point that returns to the start is kept.
                if (list.Count > 0)
                {
                    var last = list[list.Count - 1];
                    if (Math.Abs(last.East - e) < 1e-6 && Math.Abs(last.North - k) < 1e-6)
                        continue;
                }
                list.Add((e, k));
            }
            if (list.Count <= 1)
                return res;

            double total = 0.0;
            for (int i = 0; i < list.Count - 1; ++i)
            {
                double de = list[i + 1].East - list[i].East;
                double dn = list[i + 1].North - list[i].North;
                total += Math.Sqrt(de * de + dn * dn);
            }
            res.TotalLength = total;

            double dist0 = list[list.Count - 1].East - list[0].East;
            double dist1 = list[list.Count - 1].North - list[0].North;
            double closeDist = Math.Sqrt(dist0 * dist0 + dist1 * dist1);
            double meanStep = total / Math.Max(1, list.Count - 1);
            // Closed when the end-to-start gap is under half the mean segment length. Example:
            // length 400 over 4 segments gives a mean of 100, so the gap must be under 50.
            res.IsClosed = closeDist < meanStep * 0.5;

            double meanE = 0.0, meanN = 0.0;
            foreach (var p in list)
            {
                meanE += p.East;
                meanN += p.North;
            }
            meanE /= list.Count;
            meanN /= list.Count;

            // Sums of squared deviations, i.e. the scatter matrix; its scale does not affect the
            // axis direction.
            double Sxx = 0.0, Syy = 0.0, Sxy = 0.0;
            foreach (var p in list)
            {
                double dx = p.East - meanE;
                double dy = p.North - meanN;
                Sxx += dx * dx;
                Syy += dy * dy;
                Sxy += dx * dy;
            }

            double sum = Sxx + Syy;
            double diff = Sxx * Syy - Sxy * Sxy;
            double disc = Math.Sqrt(Math.Max(0.0, (sum * sum) / 4.0 - diff));
            // l1 is the larger eigenvalue of [[Sxx, Sxy], [Sxy, Syy]]: half the trace plus the
            // square root of (trace²/4 − determinant), floored at zero against rounding.
            double l1 = sum / 2.0 + disc;

            double vEast, vNorth;
            if (Math.Abs(Sxy) > 1e-8)
            {
                // (l1 − Syy, Sxy) solves the second row of (M − l1·I)v = 0; when Sxy is near zero
                // the axis is whichever of East or North has more spread.
                vEast = l1 - Syy;
                vNorth = Sxy;
            }
            else if (Sxx >= Syy)
            {
                vEast = 1.0;
                vNorth = 0.0;
            }
            else
            {
                vEast = 0.0;
                vNorth = 1.0;
            }

            double vLen = Math.Sqrt(vEast * vEast + vNorth * vNorth);
            if (vLen > 1e-12)
            {
                vEast /= vLen;
                vNorth /= vLen;
            }
            else
            {
                vEast = 1.0;
                vNorth = 0.0;
            }

            // Atan2(east, north) measures the axis from north toward east, and negative results
            // are folded up, so RotationDeg lies between 0 and 180.
            double rotRad = Math.Atan2(vEast, vNorth);
            double rotDeg = rotRad * 180.0 / Math.PI;
            if (rotDeg < 0.0) rotDeg += 180.0;
            res.RotationDeg = rotDeg;

            double minU = double.PositiveInfinity;
            double maxU = double.NegativeInfinity;
            double minV = double.PositiveInfinity;
            double maxV = double.NegativeInfinity;

            var uList = new double[list.Count];
            var vList = new double[list.Count];

            for (int i = 0; i < list.Count; ++i)
            {
                double dx = list[i].East - meanE;
                double dy = list[i].North - meanN;
                // u runs along the principal axis and v across it, so Width is the along-axis
                // extent and Height the cross-axis extent.
                double u = vEast * dx + vNorth * dy;
                double v = -vNorth * dx + vEast * dy;
                uList[i] = u;
                vList[i] = v;
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }

            res.Width = maxU - minU;
            res.Height = maxV - minV;

            int segCount = list.Count - 1;
            if (segCount <= 0)
                return res;

            double[] segLen = new double[segCount];
            double[] segDir = new double[segCount];

            for (int i = 0; i < segCount; ++i)
            {
                double de = list[i + 1].East - list[i].East;
                double dn = list[i + 1].North - list[i].North;
                double ls = Math.Sqrt(de * de + dn * dn);
                if (ls < 1e-8) ls = 1e-8;
                segLen[i] = ls;
                segDir[i] = Math.Atan2(dn, de);
            }

            double sumAbs = 0.0;
            double maxCurv = 0.0;
            int strongTurns = 0;

            for (int i = 1; i < segCount; ++i)
            {
                // Turning angle between consecutive segment headings, wrapped to [−π, π]; turns
                // above 45 degrees count as strong.
                double d = SmallestAngleDiff(segDir[i - 1], segDir[i]);
                double ad = Math.Abs(d);
                sumAbs += ad;
                if (ad > maxCurv) maxCurv = ad;
                if (ad > (Math.PI / 4.0))
                    strongTurns++;
            }

            // With a single segment there are no turns, and the curvature fields stay 0.
            if (segCount > 1)
            {
                res.MeanCurvature = sumAbs / (segCount - 1);
                res.MaxCurvature = maxCurv;
                res.StrongTurnCount = strongTurns;
            }

            // Example: Width 100, Height 8 and a mean turn of 5 degrees pass both limits (8 < 10
            // and 5° < 10°) and give Line with VertexCount 2.
            if (res.Height < res.Width * 0.1 && res.MeanCurvature < (Math.PI / 18.0))
            {
                res.Category = ShapeCategory9.Line;
                res.VertexCount = 2;
                return res;
            }

            // The vertex count after pruning selects the polygon tests; with five or more hull
            // vertices only the direction clustering and pattern tests remain.
            var hull = ComputeConvexHull(list);
            var simpl = SimplifyCollinearVertices(hull);
            int vC = simpl.Count;
            res.VertexCount = vC;

            if (vC == 3)
            {
                res.Category = ShapeCategory9.Triangle;
                return res;
            }

            if (vC == 4)
            {
                double[] ang = new double[4];
                var dirs = new (double East, double North)[4];

                for (int k = 0; k < 4; ++k)
                {
                    var p1 = simpl[k];
                    var p2 = simpl[(k + 1) % 4];
                    double dx = p2.East - p1.East;
                    double dy = p2.North - p1.North;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-6) len = 1e-6;
                    ang[k] = len;
                    dirs[k] = (dx / len, dy / len);
                }

                double[] a = new double[4];

                // The angle between consecutive unit edge directions is the turn at a corner, so a
                // right-angle corner gives 90; Rectangle needs all four within 15 degrees of 90.
                for (int k = 0; k < 4; ++k)
                {
                    var d1 = dirs[k];
                    var d2 = dirs[(k + 1) % 4];
                    double dot = d1.East * d2.East + d1.North * d2.North;
                    if (dot < -1.0) dot = -1.0;
                    if (dot > 1.0) dot = 1.0;
                    double ang2 = Math.Acos(dot) * 180.0 / Math.PI;
                    a[k] = ang2;
                }

                bool allRect = true;
                for (int k = 0; k < 4; ++k)
                {
                    if (Math.Abs(a[k] - 90.0) > 15.0)
                    {
                        allRect = false;
                        break;
                    }
                }

                if (allRect)
                {
                    res.Category = ShapeCategory9.Rectangle;
                    return res;
                }

                // Otherwise, opposite edges parallel within 15 degrees in either sense give
                // Parallelogram; a quad failing both tests falls through.
                bool p02 = IsParallel(dirs[0], dirs[2]);
                bool p13 = IsParallel(dirs[1], dirs[3]);
                if (p02 && p13)
                {
                    res.Category = ShapeCategory9.Parallelogram;
                    return res;
                }
            }

            // Headings in radians from Atan2 are sorted and merged while neighbours differ by at
            // most 15 degrees, and each cluster keeps the plain mean of its members. Example:
            // 0.10, 0.15, 1.60 give clusters 0.125 (weight 2) and 1.60 (weight 1).
            double dirTol = Math.PI / 12.0;

            var arr = new double[segCount];
            for (int i = 0; i < segCount; ++i)
                arr[i] = segDir[i];

            Array.Sort(arr);

            var clusterDirs = new List<double>();
            var clusterWeights = new List<double>();

            double curDir = arr[0];
            double curSum = 1.0;

            for (int i = 1; i < segCount; ++i)
            {
                double ad = Math.Abs(SmallestAngleDiff(arr[i - 1], arr[i]));
                if (ad <= dirTol)
                {
                    curDir += arr[i];
                    curSum += 1.0;
                }
                else
                {
                    clusterDirs.Add(curDir / curSum);
                    clusterWeights.Add(curSum);

                    curDir = arr[i];
                    curSum = 1.0;
                }
            }
            clusterDirs.Add(curDir / curSum);
            clusterWeights.Add(curSum);

            res.DirectionClusterCount = clusterDirs.Count;

            // Weights count segments, not length; on ties the first cluster in sorted order wins.
            int mainIdx = 0;
            double mainWeight = clusterWeights[0];
            for (int i = 1; i < clusterDirs.Count; ++i)
            {
                if (clusterWeights[i] > mainWeight)
                {
                    mainWeight = clusterWeights[i];
                    mainIdx = i;
                }
            }

            double mainDir = clusterDirs[mainIdx];
            // Unlike RotationDeg, this angle is measured counterclockwise from east (Atan2(north,
            // east)) and lies in [0, 360).
            double mainDeg = mainDir * 180.0 / Math.PI;
            if (mainDeg < 0.0) mainDeg += 360.0;
            res.DominantDirectionDeg = mainDeg;

            // Must run after DominantDirectionDeg is set, since the strip test reads it. The test
            // may write StripCount and StripDirectionDeg even when it returns false.
            if (DetectStripPattern(pts, length, ref res))
            {
                res.Category = ShapeCategory9.StripPattern;
                return res;
            }

            // IsRegularGrid repeats the point-count and vertex checks, and it uses the u/v
            // coordinates of the deduplicated points.
            if (list.Count >= 8 && res.VertexCount == 4 && res.DirectionClusterCount <= 3)
            {
                if (IsRegularGrid(uList, vList, list.Count, res.VertexCount, res.Width, res.Height))
                {
                    res.Category = ShapeCategory9.GridPattern;
                    return res;
                }
            }

            // Every other path stays Unknown but keeps all measurements computed above.
            res.Category = ShapeCategory9.Unknown;
            return res;
        }

        private unsafe bool DetectStripPattern(World9.EnuVector* pts, int length, ref ShapeResult9 res)
        {
            // Works on the raw points, so duplicates still count toward the six-point minimum.
            if (length < 6) return false;

            int segCount = length - 1;
            if (segCount < 3) return false;

            double[] segLen = new double[segCount];
            double[] segDir = new double[segCount];
            double total = 0.0;

            for (int i = 0; i < segCount; ++i)
            {
                double de = pts[i + 1].East - pts[i].East;
                double dn = pts[i + 1].North - pts[i].North;
                double ls = Math.Sqrt(de * de + dn * dn);
                if (ls < 1e-6) ls = 1e-6;
                segLen[i] = ls;
                total += ls;
                segDir[i] = Math.Atan2(dn, de);
            }

            var sorted = (double[])segLen.Clone();
            Array.Sort(sorted);
            // The lower quartile stands for the short connecting legs: passes are about as many
            // as the legs between them, so the median can be a pass. If that is under 1 mm, the
            // longest segment is used instead.
            double quartile = sorted[sorted.Length / 4];
            if (quartile < 0.001) quartile = sorted[sorted.Length - 1];
            // Long means at least max(1.3 x quartile, quartile + 10). Example: quartile 20 gives
            // 30, and quartile 100 gives 130.
            double longThresh = Math.Max(quartile * 1.3, quartile + 10.0);

            var longList = new List<int>();
            for (int i = 0; i < segCount; ++i)
            {
                if (segLen[i] >= longThresh)
                    longList.Add(i);
            }

            if (longList.Count < 3)
                return false;

            double dir0 = res.DominantDirectionDeg * Math.PI / 180.0;

            var projs = new List<double>();
            var lens = new List<double>();

            // (nx, ny) is the unit normal to the dominant heading, so projecting a segment
            // midpoint onto it gives that leg's offset across the strip direction.
            double nx = -Math.Sin(dir0);
            double ny = Math.Cos(dir0);

            for (int k = 0; k < longList.Count; ++k)
            {
                int idx = longList[k];
                double d = segDir[idx];
                // Only long legs within 15 degrees of the dominant heading in the same sense are
                // kept; legs flown the opposite way differ by about 180 degrees and are not
                // counted here.
                if (Math.Abs(SmallestAngleDiff(dir0, d)) > (15.0 * Math.PI / 180.0))
                    continue;

                double mid0 = (pts[idx].East + pts[idx + 1].East) * 0.5;
                double mid1 = (pts[idx].North + pts[idx + 1].North) * 0.5;

                double proj = nx * mid0 + ny * mid1;
                projs.Add(proj);
                lens.Add(d);
            }

            if (projs.Count < 3)
                return false;

            // Offsets are sorted so that neighbouring gaps measure leg spacing. The spacing must
            // average at least 10, with a standard deviation at most 30% of that mean. Example:
            // offsets 0, 50, 100, 160 give gaps 50, 50, 60, a mean of about 53.3 and a deviation
            // of about 4.7, so the test passes.
            projs.Sort();

            var projDiff = new double[projs.Count - 1];
            for (int i = 0; i < projs.Count - 1; ++i)
                projDiff[i] = projs[i + 1] - projs[i];

            double mean = 0.0;
            foreach (var d in projDiff)
                mean += d;
            mean /= Math.Max(1, projDiff.Length);

            double variance = 0.0;
            foreach (var d in projDiff)
            {
                double diff = d - mean;
                variance += diff * diff;
            }
            variance /= Math.Max(1, projDiff.Length);
            double stddev = Math.Sqrt(variance);

            if (mean < 10.0 || stddev > mean * 0.3)
                return false;

            res.StripCount = projs.Count;
            res.StripDirectionDeg = res.DominantDirectionDeg;

            // Segments within 20 degrees of the strip heading, flown either way, must cover at
            // least 60% of the total path length.
            double stripLenSum = 0.0;
            for (int i = 0; i < segCount; ++i)
            {
                double d = SmallestAngleDiff(segDir[i], dir0);
                if (Math.Abs(d) < (20.0 * Math.PI / 180.0) || Math.Abs(d) > (160.0 * Math.PI / 180.0))
                    stripLenSum += segLen[i];
            }

            if (stripLenSum < 0.6 * total)
                return false;

            return true;
        }

        private static double SmallestAngleDiff(double a, double b)
        {
            // Returns b − a wrapped to [−π, π], positive when b is counterclockwise from a.
            // Example: a = 170°, b = −170° gives +20°.
            double diff = b - a;
            while (diff > Math.PI) diff -= 2.0 * Math.PI;
            while (diff < -Math.PI) diff += 2.0 * Math.PI;
            return diff;
        }

        private static bool IsParallel((double East, double North) d1, (double East, double North) d2)
        {
            // Expects unit vectors; the inputs count as parallel within 15 degrees whether they
            // point the same way or opposite ways.
            double dot = d1.East * d2.East + d1.North * d2.North;
            if (dot < -1.0) dot = -1.0;
            if (dot > 1.0) dot = 1.0;
            double ang = Math.Acos(dot) * 180.0 / Math.PI;
            return (ang < 15.0) || (Math.Abs(ang - 180.0) < 15.0);
        }

        /// <summary>
        /// Drops a vertex whose outgoing edge lies within 8 degrees of its incoming edge or of its
        /// reverse. Input with at most 3 vertices, or input that would fall below 3, is returned
        /// unchanged.
        /// </summary>
        private static List<(double East, double North)> SimplifyCollinearVertices(List<(double East, double North)> hull)
        {
            int n = hull.Count;
            if (n <= 3)
                return hull;

            var result = new List<(double East, double North)>(n);

            for (int i = 0; i < n; ++i)
            {
                // Neighbours wrap around because the hull is cyclic, and each vertex is judged
                // against its original neighbours, not against ones already dropped.
                var p0 = hull[(i - 1 + n) % n];
                var p1 = hull[i];
                var p2 = hull[(i + 1) % n];

                double v1e = p1.East - p0.East;
                double v1n = p1.North - p0.North;
                double v2e = p2.East - p1.East;
                double v2n = p2.North - p1.North;

                double len1 = Math.Sqrt(v1e * v1e + v1n * v1n);
                double len2 = Math.Sqrt(v2e * v2e + v2n * v2n);

                // A coincident neighbour gives no direction, so the vertex is kept.
                if (len1 < 1e-6 || len2 < 1e-6)
                {
                    result.Add(p1);
                    continue;
                }

                double dot = (v1e * v2e + v1n * v2n) / (len1 * len2);
                if (dot < -1.0) dot = -1.0;
                if (dot > 1.0) dot = 1.0;
                double ang = Math.Acos(dot) * 180.0 / Math.PI;

                if (ang < 8.0 || Math.Abs(ang - 180.0) < 8.0)
                    continue;

                result.Add(p1);
            }

            if (result.Count < 3)
                return hull;

            return result;
        }

        private static bool IsRegularGrid(double[] uList, double[] vList, int pointCount, int hullVertexCount,
                                          double width, double height)
        {
            if (pointCount < 8) return false;
            if (hullVertexCount != 4) return false;
            if (width < 10.0 || height < 10.0) return false;

            // Each axis is snapped to multiples of its typical spacing, and at least three
            // distinct rows and three columns are required. Example: a 3×3 grid with spacing 20
            // gives a step of 20 and indices −1, 0, 1 on each axis.
            double stepU = EstimateStep(uList);
            double stepV = EstimateStep(vList);

            if (stepU <= 0.0 || stepV <= 0.0)
                return false;

            var uSet = new HashSet<int>();
            var vSet = new HashSet<int>();

            for (int i = 0; i < pointCount; ++i)
            {
                int iu = (int)Math.Round(uList[i] / stepU);
                int iv = (int)Math.Round(vList[i] / stepV);
                uSet.Add(iu);
                vSet.Add(iv);
            }

            int uCount = uSet.Count;
            int vCount = vSet.Count;

            if (uCount >= 3 && vCount >= 3)
                return true;

            return false;
        }

        private static double EstimateStep(double[] coords)
        {
            if (coords.Length < 2)
                return 0.0;

            var arr = (double[])coords.Clone();
            Array.Sort(arr);

            var diffs = new List<double>();
            for (int i = 1; i < arr.Length; ++i)
            {
                double d = arr[i] - arr[i - 1];
                // Gaps of 1e-3 or less are skipped so that points sharing a row or column do not
                // pull the step toward zero; for an even count the upper median is taken.
                if (Math.Abs(d) > 1e-3)
                    diffs.Add(Math.Abs(d));
            }
            // Returns 0 when there are fewer than two coordinates or all are equal, which
            // IsRegularGrid treats as no grid.
            if (diffs.Count == 0)
                return 0.0;

            diffs.Sort();
            int mid = diffs.Count / 2;
            return diffs[mid];
        }

        private static List<(double East, double North)> ComputeConvexHull(List<(double East, double North)> pts)
        {
            // Andrew's monotone chain on a copy sorted by East then North. Popping on a cross
            // product of zero or less drops collinear and repeated points and leaves the hull
            // counterclockwise.
            var p = new List<(double East, double North)>(pts);
            p.Sort((a, b) =>
            {
                int c = a.East.CompareTo(b.East);
                if (c != 0) return c;
                return a.North.CompareTo(b.North);
            });

            if (p.Count <= 1)
                return p;

            var lower = new List<(double East, double North)>();
            foreach (var point in p)
            {
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], point) <= 0.0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(point);
            }

            var upper = new List<(double East, double North)>();
            for (int i = p.Count - 1; i >= 0; --i)
            {
                var point = p[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], point) <= 0.0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(point);
            }

            // Each chain ends where the other begins, so the last point of both is removed before
            // joining to avoid duplicates. Two input points give [a, b].
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);

            lower.AddRange(upper);
            return lower;
        }

        private static double Cross((double East, double North) a,
                                    (double East, double North) b,
                                    (double East, double North) c)
        {
            // The z component of (b − a) × (c − a): positive for a counterclockwise turn, zero
            // when the three points are collinear.
            return (b.East - a.East) * (c.North - a.North) - (b.North - a.North) * (c.East - a.East);
        }
    }
}
