/*
 * Geometry helpers and data shapes for the landing/takeoff planner. InverseDistance gives distance
 * and azimuth, trying the Vincenty solver first and falling back to a spherical solver when that
 * result is unusable. TurnAngleAt and SegmentLength read path points through a PathAccess passed
 * by ref and build on InverseDistance. The nested types carry plan results, preview snapshots,
 * avoidance context, angle limits and a precheck risk list between the form's other methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ILGPU;
using ILGPU.Runtime;
using MissionPlanner;
using MissionPlanner.Controls;
using MissionPlanner.Controls.PreFlight;
using MissionPlanner.Maps;
using MissionPlanner.Plugin;
using MissionPlanner.Utilities;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Folds any angle into [-180, 180]. C# % keeps the dividend's sign, so the remainder lies
        /// in (-360, 360) and one correction is enough: 350 gives -10, -190 gives 170, and 540
        /// gives 180, which is left as is.
        /// </summary>
        internal static double NormalizeAngleDeg(double deg)
        {
            double d = deg % 360.0;
            if (d > 180.0)
            {
                d -= 360.0;
            }
            if (d < -180.0)
            {
                d += 360.0;
            }
            return d;
        }

        /// <summary>
        /// Returns the distance and the forward azimuth at the first point. If the Vincenty
        /// distance is negative, NaN or infinite, both outputs are recomputed by the spherical
        /// solver, so az12Deg always comes from the same solver as the returned distance.
        /// </summary>
        internal static double InverseDistance(double lat1, double lon1, double lat2, double lon2, out double az12Deg)
        {
            double azEnd;
            double dVin = RotateWaypointsPlugin1.ActiveCompensator.GeodesicInverseVincenty(lat1, lon1, lat2, lon2, out az12Deg, out azEnd);
            if (!(dVin >= 0.0) || double.IsNaN(dVin) || double.IsInfinity(dVin))
            {
                dVin = RotateWaypointsPlugin1.Geo3DSphere.SphericalInverse3D(lat1, lon1, lat2, lon2, out az12Deg, out _);
            }
            return dVin;
        }

        /// <summary>
        /// Measures the angle at cur between the azimuths toward prev and toward next, folded to
        /// 0..180. A straight pass gives about 180 (azimuths 0 and 180) and a full reversal gives
        /// 0, so smaller values mean sharper turns; IsWithinHardAngle checks values on this scale.
        /// </summary>
        private static double TurnAngleAt(int prev, int cur, int next, ref PathAccess route)
        {
            GetPathPointLatLon(prev, out double latPrev, out double lonPrev, ref route);
            GetPathPointLatLon(cur, out double latCur, out double lonCur, ref route);
            GetPathPointLatLon(next, out double latNext, out double lonNext, ref route);
            InverseDistance(latCur, lonCur, latPrev, lonPrev, out var azIn);
            InverseDistance(latCur, lonCur, latNext, lonNext, out var azOut);
            return Math.Abs(NormalizeAngleDeg(azOut - azIn));
        }

        /// <summary>
        /// Geodesic length between two path points; the azimuth output is discarded.
        /// </summary>
        private static double SegmentLength(int a, int b, ref PathAccess route)
        {
            GetPathPointLatLon(a, out double la, out double lo, ref route);
            GetPathPointLatLon(b, out double lb, out double lob, ref route);
            return InverseDistance(la, lo, lb, lob, out _);
        }

        private sealed class GeneratedRouteRowMarker
        {
            public string Segment;

            public string PointTag;

            /// <summary>
            /// Null arguments become empty strings, so a newly built marker holds no null.
            /// </summary>
            public GeneratedRouteRowMarker(string segment, string pointTag)
            {
                Segment = segment ?? "";
                PointTag = pointTag ?? "";
            }
        }

        private sealed class GeneratedRouteFingerprint
        {
            public string Segment;

            public string PointTag;

            public double Lat;

            public double Lng;

            public double Alt;

            public bool IsVirtualTakeoffA;
        }

        private sealed class Mode2PreviewSnapshot
        {
            public TakeoffLandingMathProfile Profile;

            public NativeWaypointSimple[] Waypoints;

            public RotateWaypointsPlugin.NativeSync.WaypointNativeBuffer.NativeHeader NativeHeader;

            public double HomeLat;

            public double HomeLon;

            public double HomeAlt;

            public string MissionBaselineKey;
        }

        private sealed class Mode2TakeoffAirspaceContext
        {
            public GeoPoint LoiterPoint;

            public GeoPoint ExitPoint;

            public double ContinuationHomeLat;

            public double ContinuationHomeLon;

            public string Summary;
        }

        private sealed class Mode2AvoidanceContext
        {
            public bool HasTakeoff;

            public bool HasLanding;

            public GeoPoint TakeoffPoint;

            public GeoPoint LandingPoint;

            public NativeWaypointSimple[] TakeoffWaypoints;

            public NativeWaypointSimple[] LandingWaypoints;

            public string TakeoffSummary;

            public string LandingSummary;
        }

        /// <summary>
        /// Collects risk codes in first-added order without duplicates.
        /// </summary>
        private sealed class LandingPrecheck93
        {
            public readonly List<string> Risks = new List<string>();

            public string MainRisk = "OK";

            public string Detail = "";

            /// <summary>
            /// Blank codes are ignored. The first code added while MainRisk is still "OK" becomes
            /// the main risk, and later AddRisk calls leave it unchanged.
            /// </summary>
            public void AddRisk(string code)
            {
                if (string.IsNullOrWhiteSpace(code))
                {
                    return;
                }
                if (!Risks.Contains(code))
                {
                    Risks.Add(code);
                }
                if (MainRisk == "OK")
                {
                    MainRisk = code;
                }
            }

            public bool HasRisk(string code)
            {
                return !string.IsNullOrWhiteSpace(code) && Risks.Contains(code);
            }

            /// <summary>
            /// Risks A then B with a blank Detail give "MainRisk=A; Risks=A,B". With no risks the
            /// line reads "MainRisk=OK; Risks=OK", and Detail is appended after "; " only when it
            /// is not blank.
            /// </summary>
            public string Format()
            {
                return "MainRisk=" + MainRisk + "; Risks=" + (Risks.Count == 0 ? "OK" : string.Join(",", Risks.ToArray())) + (string.IsNullOrWhiteSpace(Detail) ? "" : "; " + Detail);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct GeoPoint
        {
            public double Lat;
            public double Lng;
            public double Alt;
            public string Tag;
            public bool HasMissionCommand;
            public int MissionCommand;
            public double Param1;
            public double Param2;
            public double Param3;
            public double Param4;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeWaypointSimple
        {
            public double Lat;
            public double Lng;
            public double Alt;
            public int Index;
            public int IsHome;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct MountainUI
        {
            public double Length;
            public double Width;
            public double Height;
        }

        internal struct PlanResult
        {
            public bool Success;
            public List<GeoPoint> TakeoffPoints;
            public List<GeoPoint> LandingPoints;
            public string FailureCode;
            public string FailureMessage;
            public string FailureDetail;
        }

        private sealed class AngleCheckContext
        {
            public double phiMinHardDeg;

            public ElroTec.ElroTecEngine eng;

            /// <summary>
            /// Accepts angles from the hard minimum up to 180. The slack of 1e-06 below and 0.001
            /// above absorbs rounding, since TurnAngleAt can return exactly 180.
            /// </summary>
            internal bool IsWithinHardAngle(double a)
            {
                return a >= phiMinHardDeg - 1e-06 && a <= 180.001;
            }

            /// <summary>
            /// Delegates to LandingPathSnapshot93 with the engine held here.
            /// </summary>
            internal string TakePathSnapshot() => LandingPathSnapshot93(eng);
        }

        [StructLayout(LayoutKind.Auto)]
        private struct PlanLimits
        {
            public double phiMinHardDeg;

            public double phiMaxHardDeg;

            public LandingPointGeneratorForm form;

            public int replanExtraBudget;

            public int maxPointsHard;

            public double phiPrefDeg;

            public int cap;

            public double minLen;
        }

        /// <summary>
        /// Bundles the world and a raw pointer to its EnuVector path, so the helpers above can take
        /// it by ref without copying it. Whoever fills pathPtr must keep that memory valid while
        /// the struct is in use.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PathAccess
        {
            public ElroTec.World9 world;
            public unsafe ElroTec.World9.EnuVector* pathPtr;
        }
    }
}
