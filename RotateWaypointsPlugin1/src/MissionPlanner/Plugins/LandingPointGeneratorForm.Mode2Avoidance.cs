/*
 * Quantifies and checks the extra fixed points that mode two adds around its generated takeoff and
 * landing segments, and records each paired calculation in the black-box log. Avoidance points are
 * projected with the Vincenty direct solution, from Home for takeoff or from the last real mission
 * waypoint for landing, using a bearing and a distance. They are then spliced before or after the
 * snapshot's waypoint array, and later into the plan's takeoff or landing point list. The airspace
 * variant projects a loiter point from Home and an exit point from that loiter point, then
 * rebuilds the takeoff list as entry, loiter, exit and the remaining continuation points. The
 * Validate methods repeat the same projections from the form's current Home, waypoints and
 * settings, and reject tagged points that are missing, duplicated, misplaced or more than 0.5 m
 * off, so building, splicing and validating must agree on tags and ordering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.Reflection.Emit;
using System.Text;
using System.Windows.Forms;
using ElroTec;
using RotateWaypointsPlugin1;

namespace MissionPlanner.Plugins
{
    public partial class LandingPointGeneratorForm : Form
    {
        /// <summary>
        /// Builds the avoidance context from the snapshot and profile. It returns true only when
        /// both constraints validate and every enabled side yields a valid coordinate; error then
        /// stays empty.
        /// </summary>
        private static bool TryBuildMode2AvoidanceContext(Mode2PreviewSnapshot snapshot,TakeoffLandingMathProfile profile,
            out Mode2AvoidanceContext context,out string error)
        {
            // The context starts with both sides disabled and both waypoint arrays pointing at the
            // snapshot's own array, so a side whose constraint is off passes the unchanged mission
            // through. When snapshot is null, both arrays are null.
            context=new Mode2AvoidanceContext
            {
                HasTakeoff=false,
                HasLanding=false,
                TakeoffWaypoints=snapshot==null?null:snapshot.Waypoints,
                LandingWaypoints=snapshot==null?null:snapshot.Waypoints,
                TakeoffSummary="未启用",
                LandingSummary="未启用"
            };
            error=string.Empty;

            // This check comes after the context is created, so the caller still receives a
            // non-null context on this failure; only the catch below sets it to null.
            if(snapshot==null || profile==null)
            {
                error="避让点量化缺少模式二任务快照。";
                return false;
            }

            // A missing constraint is replaced with a default-constructed one, so that type's
            // defaults, including its Enabled flag, decide what happens for that side.
            TakeoffLandingAvoidancePointConstraint takeoffConstraint=
                profile.TakeoffAvoidance!=null
                    ?profile.TakeoffAvoidance
                    :new TakeoffLandingAvoidancePointConstraint();
            TakeoffLandingAvoidancePointConstraint landingConstraint=
                profile.LandingAvoidance!=null
                    ?profile.LandingAvoidance
                    :new TakeoffLandingAvoidancePointConstraint();

            string localError;
            // Both constraints are validated whatever their Enabled flags, and before any
            // projection, so a bad landing setting fails the call even when the takeoff projection
            // would succeed.
            if(!takeoffConstraint.TryValidate("起飞",out localError))
            {
                error=localError;
                return false;
            }

            if(!landingConstraint.TryValidate("降落",out localError))
            {
                error=localError;
                return false;
            }

            // Any exception from the geodesic solver or the splice helpers is turned into an error
            // message by the catch below.
            try
            {
                if(takeoffConstraint.Enabled)
                {
                    double avoidLat;
                    double avoidLon;
                    // The takeoff avoidance point lies DistanceMeters along BearingDegrees from
                    // the snapshot's Home, on the ellipsoid; for example, bearing 90 and distance
                    // 200 gives a point 200 m east of Home.
                    ActiveCompensator.GeodesicDirectVincenty(
                        snapshot.HomeLat,
                        snapshot.HomeLon,
                        takeoffConstraint.BearingDegrees,
                        takeoffConstraint.DistanceMeters,
                        out avoidLat,
                        out avoidLon);

                    // A coordinate that fails IsValidLatLng stops the build here, so it never
                    // becomes a point or a summary.
                    if(!IsValidLatLng(avoidLat,avoidLon))
                    {
                        error="起飞避让点量化得到无效坐标，请检查方向和距离。";
                        return false;
                    }

                    context.HasTakeoff=true;
                    // The tag "Avoidance_Takeoff" is what ValidateMode2AvoidancePlan searches for
                    // later. HasMissionCommand is false while MissionCommand still holds the plain
                    // waypoint command.
                    context.TakeoffPoint=new GeoPoint
                    {
                        Lat=avoidLat,
                        Lng=avoidLon,
                        Alt=takeoffConstraint.AltitudeMeters,
                        Tag="Avoidance_Takeoff",
                        HasMissionCommand=false,
                        MissionCommand=MavCmdNavWaypoint
                    };
                    // In the spliced array the avoidance point comes ahead of the first original
                    // waypoint.
                    context.TakeoffWaypoints=BuildTakeoffAvoidanceWaypoints(
                        snapshot.Waypoints,
                        context.TakeoffPoint);
                    // InvariantCulture keeps the decimal separator fixed whatever the user's
                    // locale, and each number is printed with three decimals.
                    context.TakeoffSummary=string.Format(
                        CultureInfo.InvariantCulture,
                        "Home → {0:F3}°/{1:F3}m → 避让点（{2:F3}m）→ 9.3 固定 Entry → 原任务航点1",
                        takeoffConstraint.BearingDegrees,
                        takeoffConstraint.DistanceMeters,
                        takeoffConstraint.AltitudeMeters);
                }

                if(landingConstraint.Enabled)
                {
                    // The landing point is anchored to the last non-Home waypoint with valid
                    // coordinates, which need not be the last array entry.
                    int taskIndex=FindLastValidTaskIndex(snapshot.Waypoints);
                    if(taskIndex<0)
                    {
                        error="当前任务没有可用于量化降落避让点的真实任务末点。";
                        return false;
                    }

                    NativeWaypointSimple taskPoint=snapshot.Waypoints[taskIndex];
                    double avoidLat;
                    double avoidLon;
                    // The same direct projection as for takeoff, but starting at the anchor
                    // waypoint instead of Home.
                    ActiveCompensator.GeodesicDirectVincenty(
                        taskPoint.Lat,
                        taskPoint.Lng,
                        landingConstraint.BearingDegrees,
                        landingConstraint.DistanceMeters,
                        out avoidLat,
                        out avoidLon);

                    if(!IsValidLatLng(avoidLat,avoidLon))
                    {
                        error="降落避让点量化得到无效坐标，请检查方向和距离。";
                        return false;
                    }

                    context.HasLanding=true;
                    // The tag "Avoidance_Landing" matches the validator's lookup for the landing
                    // side.
                    context.LandingPoint=new GeoPoint
                    {
                        Lat=avoidLat,
                        Lng=avoidLon,
                        Alt=landingConstraint.AltitudeMeters,
                        Tag="Avoidance_Landing",
                        HasMissionCommand=false,
                        MissionCommand=MavCmdNavWaypoint
                    };
                    // The point is appended after the last original entry, even when trailing
                    // entries were skipped while choosing the anchor.
                    context.LandingWaypoints=BuildLandingAvoidanceWaypoints(
                        snapshot.Waypoints,
                        context.LandingPoint);
                    context.LandingSummary=string.Format(
                        CultureInfo.InvariantCulture,
                        "任务末点 → {0:F3}°/{1:F3}m → 避让点（{2:F3}m）→ 9.3 → Home",
                        landingConstraint.BearingDegrees,
                        landingConstraint.DistanceMeters,
                        landingConstraint.AltitudeMeters);
                }

                // This is also reached with both sides disabled; the context then keeps the
                // pass-through arrays and the default summaries.
                return true;
            }
            catch(Exception ex)
            {
                error="避让点坐标量化失败："+ex.Message;
                // Only this path returns a null context; the earlier failures return the partly
                // filled one.
                context=null;
                return false;
            }
        }

        /// <summary>
        /// Returns a new array one longer than original, with the avoidance point at index 0 and
        /// the original entries shifted up by one. A null original yields a one-element array. For
        /// example, 5 waypoints become 6, and the old index 0 moves to 1.
        /// </summary>
        private static NativeWaypointSimple[] BuildTakeoffAvoidanceWaypoints(
            NativeWaypointSimple[] original,GeoPoint avoidance)
        {
            original=original ?? new NativeWaypointSimple[0];
            NativeWaypointSimple[] completePath=new NativeWaypointSimple[original.Length+1];
            // The inserted entry is flagged as not Home, and its Index of -1000001 keeps it
            // distinct from the landing point's -1000002.
            completePath[0]=new NativeWaypointSimple
            {
                Lat=avoidance.Lat,
                Lng=avoidance.Lng,
                Alt=avoidance.Alt,
                Index=-1000001,
                IsHome=0
            };
            if(original.Length>0)
                Array.Copy(original,0,completePath,1,original.Length);
            return completePath;
        }

        /// <summary>
        /// Mirrors the takeoff splice: the original entries keep their indices and the avoidance
        /// point becomes the last element, so its position equals the original length.
        /// </summary>
        private static NativeWaypointSimple[] BuildLandingAvoidanceWaypoints(
            NativeWaypointSimple[] original,GeoPoint avoidance)
        {
            original=original ?? new NativeWaypointSimple[0];
            NativeWaypointSimple[] completePath=new NativeWaypointSimple[original.Length+1];
            if(original.Length>0)
                Array.Copy(original,0,completePath,0,original.Length);
            completePath[completePath.Length-1]=new NativeWaypointSimple
            {
                Lat=avoidance.Lat,
                Lng=avoidance.Lng,
                Alt=avoidance.Alt,
                Index=-1000002,
                IsHome=0
            };
            return completePath;
        }

        /// <summary>
        /// Walks backwards and returns the first index whose entry has IsHome 0 and valid
        /// coordinates, or -1 for null, empty or fully rejected input. For example, [Home, A, B
        /// with invalid coordinates] returns 1.
        /// </summary>
        private static int FindLastValidTaskIndex(NativeWaypointSimple[] waypoints)
        {
            if(waypoints==null)
                return -1;
            for(int i=waypoints.Length-1;i>=0;i--)
            {
                NativeWaypointSimple wp=waypoints[i];
                if(wp.IsHome==0 && IsValidLatLng(wp.Lat,wp.Lng))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// A failed plan is returned untouched. For a successful plan the list is created when null
        /// and the point goes to the end, the position ValidateMode2AvoidancePlan requires for
        /// takeoff.
        /// </summary>
        private static PlanResult AppendMode2TakeoffAvoidancePoint(
            PlanResult plan,GeoPoint avoidance)
        {
            if(!plan.Success)
                return plan;
            if(plan.TakeoffPoints==null)
                plan.TakeoffPoints=new List<GeoPoint>();
            plan.TakeoffPoints.Add(avoidance);
            return plan;
        }

        /// <summary>
        /// Inserting at index 0 makes the landing segment start at the avoidance point, matching
        /// the validator's rule that the landing point comes first.
        /// </summary>
        private static PlanResult PrependMode2LandingAvoidancePoint(
            PlanResult plan,GeoPoint avoidance)
        {
            if(!plan.Success)
                return plan;
            if(plan.LandingPoints==null)
                plan.LandingPoints=new List<GeoPoint>();
            plan.LandingPoints.Insert(0,avoidance);
            return plan;
        }

        /// <summary>
        /// Cross-checks a generated plan against the constraint as currently set; a null or
        /// disabled constraint passes without the plan being inspected. The anchor comes from the
        /// form's fields, not a snapshot, so changing Home or the mission after the preview makes
        /// this check fail.
        /// </summary>
        private bool ValidateMode2AvoidancePlan(
            TakeoffLandingAvoidancePointConstraint constraint,bool takeoff,
            PlanResult plan,out string error)
        {
            error=string.Empty;
            if(constraint==null || !constraint.Enabled)
                return true;

            string localError;
            string label=takeoff ?"起飞" :"降落";
            if(!constraint.TryValidate(label,out localError))
            {
                error=localError;
                return false;
            }

            // Takeoff checks read TakeoffPoints, and landing checks read LandingPoints.
            List<GeoPoint> points=takeoff ?plan.TakeoffPoints :plan.LandingPoints;
            if(points==null || points.Count==0)
            {
                error=label+"避让点航线为空。";
                return false;
            }

            string expectedTag=takeoff ?"Avoidance_Takeoff" :"Avoidance_Landing";
            // Every point is scanned, so a second point with the same tag is rejected as a
            // duplicate rather than ignored.
            int index=-1;
            GeoPoint point=new GeoPoint();
            for(int i=0;i<points.Count;i++)
            {
                if(!string.Equals(points[i].Tag,expectedTag,StringComparison.Ordinal))
                    continue;
                if(index>=0)
                {
                    error=label+"避让点出现重复，已拒绝写入。";
                    return false;
                }
                index=i;
                point=points[i];
            }

            if(index<0)
            {
                error=label+"避让点不存在，请重新生成预览。";
                return false;
            }

            // These position rules match the splice helpers. For example, a 5-point takeoff list
            // passes only if the tagged point is at index 4, and a landing list only if it is at
            // index 0.
            if(takeoff && index!=points.Count-1)
            {
                error="起飞避让点必须位于自动起飞段末端、原任务航点1之前。";
                return false;
            }
            if(!takeoff && index!=0)
            {
                error="降落避让点必须位于原任务末点之后、自动降落段起点。";
                return false;
            }

            double expectedLat;
            double expectedLon;
            if(takeoff)
            {
                // Both Home components must be present; the nullable fields are read only after
                // these HasValue checks.
                if(!_homeLatDeg.HasValue || !_homeLonDeg.HasValue)
                {
                    error="无法读取 Home，不能验证起飞避让点。";
                    return false;
                }
                expectedLat=_homeLatDeg.Value;
                expectedLon=_homeLonDeg.Value;
            }
            else
            {
                // Uses the same anchor rule as TryBuildMode2AvoidanceContext, but on the form's
                // current waypoints.
                int taskIndex=FindLastValidTaskIndex(_waypoints);
                if(taskIndex<0)
                {
                    error="无法读取原任务末点，不能验证降落避让点。";
                    return false;
                }
                expectedLat=_waypoints[taskIndex].Lat;
                expectedLon=_waypoints[taskIndex].Lng;
            }

            double expectedAvoidLat;
            double expectedAvoidLon;
            ActiveCompensator.GeodesicDirectVincenty(
                expectedLat,
                expectedLon,
                constraint.BearingDegrees,
                constraint.DistanceMeters,
                out expectedAvoidLat,
                out expectedAvoidLon);
            // Math.Max(0.5,0.02) evaluates to 0.5, so the stored point must lie within half a
            // metre of the recomputed one.
            double agreementMeters=Math.Max(0.5,0.02);
            // An invalid stored coordinate fails here before its distance is even considered.
            if(!IsValidLatLng(point.Lat,point.Lng) ||
               DistanceMeters(expectedAvoidLat,expectedAvoidLon,
                   point.Lat,point.Lng)>agreementMeters)
            {
                error=label+"避让点坐标与当前方向/距离参数不一致。";
                return false;
            }
            // The altitude must match the setting to within 1e-6 m, which is in effect an exact
            // match.
            if(Math.Abs(point.Alt-constraint.AltitudeMeters)>
               1e-6)
            {
                error=label+"避让点高度与当前设置不一致。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true with a null context when the airspace constraint is absent or disabled, so
        /// callers must read null as no airspace stage rather than as failure. A non-null context
        /// is produced only when both projected points are valid.
        /// </summary>
        private static bool TryBuildMode2TakeoffAirspaceContext(
            Mode2PreviewSnapshot snapshot,TakeoffLandingMathProfile profile,
            out Mode2TakeoffAirspaceContext context,out string error)
        {
            context=null;
            error=string.Empty;
            TakeoffLandingAirspaceConstraint constraint=
                profile==null?null:profile.TakeoffAirspace;
            if(constraint==null || !constraint.Enabled)
                return true;

            string localError;
            if(!constraint.TryValidate(out localError))
            {
                error=localError;
                return false;
            }

            try
            {
                double loiterLat;
                double loiterLon;
                // The loiter point lies OutboundDistanceMeters along OutboundBearingDegrees from
                // the snapshot's Home.
                ActiveCompensator.GeodesicDirectVincenty(
                    snapshot.HomeLat,
                    snapshot.HomeLon,
                    constraint.OutboundBearingDegrees,
                    constraint.OutboundDistanceMeters,
                    out loiterLat,
                    out loiterLon);

                double exitLat;
                double exitLon;
                // The exit point is projected from the loiter point, not from Home, so the two
                // legs chain; for example, 0°/300 m then 90°/200 m puts the exit about 300 m north
                // and 200 m east of Home.
                ActiveCompensator.GeodesicDirectVincenty(
                    loiterLat,
                    loiterLon,
                    constraint.ExitBearingDegrees,
                    constraint.ExitDistanceMeters,
                    out exitLat,
                    out exitLon);

                if(!IsValidLatLng(loiterLat,loiterLon) ||
                   !IsValidLatLng(exitLat,exitLon))
                {
                    error="空域限制计算得到无效坐标，请检查方向和距离设置。";
                    return false;
                }

                // The loiter direction is carried in the radius sign: clockwise keeps the radius
                // positive and counter-clockwise negates it, so 80 m counter-clockwise is stored
                // as -80.
                double signedLoiterRadius=constraint.LoiterClockwise
                    ?constraint.LoiterRadiusMeters
                    :-constraint.LoiterRadiusMeters;

                // Both points fly at the profile's takeoff height. The loiter point keeps its own
                // mission command with turns, 1.0, signed radius and 1.0 as parameters, while the
                // exit is a plain waypoint whose coordinates also become the continuation origin.
                context=new Mode2TakeoffAirspaceContext
                {
                    LoiterPoint=new GeoPoint
                    {
                        Lat=loiterLat,
                        Lng=loiterLon,
                        Alt=profile.TakeoffHeightMeters,
                        Tag="Airspace_Loiter",
                        HasMissionCommand=true,
                        MissionCommand=MavCmdNavLoiterTurns,
                        Param1=constraint.LoiterTurns,
                        Param2=1.0,
                        Param3=signedLoiterRadius,
                        Param4=1.0
                    },
                    ExitPoint=new GeoPoint
                    {
                        Lat=exitLat,
                        Lng=exitLon,
                        Alt=profile.TakeoffHeightMeters,
                        Tag="Airspace_Exit",
                        HasMissionCommand=false,
                        MissionCommand=MavCmdNavWaypoint
                    },
                    ContinuationHomeLat=exitLat,
                    ContinuationHomeLon=exitLon,
                    Summary=string.Format(
                        CultureInfo.InvariantCulture,
                        "第一段 {0:F3}°/{1:F3}m → 盘旋 {2} 圈（半径 {3:F3}m，{4}） → 第二段 {5:F3}°/{6:F3}m → 9.3 接入任务航点1",
                        constraint.OutboundBearingDegrees,
                        constraint.OutboundDistanceMeters,
                        constraint.LoiterTurns,
                        constraint.LoiterRadiusMeters,
                        constraint.LoiterClockwise ?"顺时针" :"逆时针",
                        constraint.ExitBearingDegrees,
                        constraint.ExitDistanceMeters)
                };
                return true;
            }
            catch(Exception ex)
            {
                error="空域限制坐标计算失败："+ex.Message;
                context=null;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the takeoff list of a successful continuation plan in this order: the "A"
        /// entry, the loiter point, the exit point, then every non-"A" continuation point in its
        /// original order. A null context or a failed plan is returned as is.
        /// </summary>
        private static PlanResult CombineMode2TakeoffAirspacePlan(
            PlanResult continuationPlan,Mode2TakeoffAirspaceContext context)
        {
            if(context==null || !continuationPlan.Success)
                return continuationPlan;
            // Works on the result of ClonePlanResult, whose takeoff list is cleared before the
            // rebuild.
            PlanResult output=ClonePlanResult(continuationPlan);
            output.TakeoffPoints.Clear();
            // This default entry is used when the continuation has no "A" point: zero latitude and
            // longitude, at the loiter altitude.
            GeoPoint entry=new GeoPoint
            {
                Lat=0.0,
                Lng=0.0,
                Alt=context.LoiterPoint.Alt,
                Tag="A",
                HasMissionCommand=false,
                MissionCommand=MavCmdNavWaypoint
            };
            // Only the first "A" point is used. Its altitude and other fields survive, but its
            // coordinates are zeroed and its mission command is dropped, the same as for the
            // default entry.
            if(continuationPlan.TakeoffPoints!=null)
            {
                for(int i=0;i<continuationPlan.TakeoffPoints.Count;i++)
                {
                    GeoPoint candidate=continuationPlan.TakeoffPoints[i];
                    if(string.Equals(candidate.Tag,"A",
                        StringComparison.Ordinal))
                    {
                        entry=candidate;
                        entry.Lat=0.0;
                        entry.Lng=0.0;
                        entry.HasMissionCommand=false;
                        entry.MissionCommand=MavCmdNavWaypoint;
                        break;
                    }
                }
            }
            // For example, the continuation [A, P1, P2] becomes [A', Loiter, Exit, P1, P2], which
            // has the four or more points ValidateMode2TakeoffAirspacePlan expects.
            output.TakeoffPoints.Add(entry);
            output.TakeoffPoints.Add(context.LoiterPoint);
            output.TakeoffPoints.Add(context.ExitPoint);
            // Every "A" point is dropped here, including any after the first.
            if(continuationPlan.TakeoffPoints!=null)
            {
                for(int i=0;i<continuationPlan.TakeoffPoints.Count;i++)
                {
                    GeoPoint point=continuationPlan.TakeoffPoints[i];
                    if(!string.Equals(point.Tag,"A",
                        StringComparison.Ordinal))
                        output.TakeoffPoints.Add(point);
                }
            }
            return output;
        }

        /// <summary>
        /// Checks a plan built by CombineMode2TakeoffAirspacePlan against the current Home, the
        /// constraint and the configured takeoff height; a missing or disabled constraint passes.
        /// </summary>
        private bool ValidateMode2TakeoffAirspacePlan(
            TakeoffLandingAirspaceConstraint constraint,PlanResult plan,out string error)
        {
            error=string.Empty;
            if(constraint==null || !constraint.Enabled)
                return true;
            if(!_homeLatDeg.HasValue || !_homeLonDeg.HasValue)
            {
                error="无法读取 Home，不能验证空域限制航线。";
                return false;
            }
            // Four points is the minimum: entry, loiter, exit and at least one point after the
            // exit.
            if(plan.TakeoffPoints==null || plan.TakeoffPoints.Count<4)
            {
                error="空域限制航线缺少完整的盘旋、出口或 9.3 接入点。";
                return false;
            }

            int loiterIndex=-1;
            int exitIndex=-1;
            // When a tag repeats, its last occurrence wins.
            for(int i=0;i<plan.TakeoffPoints.Count;i++)
            {
                string tag=plan.TakeoffPoints[i].Tag ?? string.Empty;
                if(string.Equals(tag,"Airspace_Loiter",StringComparison.Ordinal))
                    loiterIndex=i;
                else if(string.Equals(tag,"Airspace_Exit",StringComparison.Ordinal))
                    exitIndex=i;
            }
            // The loiter point needs something before it, the exit must directly follow the
            // loiter, and at least one point must follow the exit. With Count 4, loiter 1 and exit
            // 2 pass, while exit at 3 fails because nothing follows it.
            if(loiterIndex<1 || exitIndex!=loiterIndex+1 ||
               exitIndex>=plan.TakeoffPoints.Count-1)
            {
                error="空域限制航点顺序不完整或 9.3 接入点缺失。";
                return false;
            }

            GeoPoint loiter=plan.TakeoffPoints[loiterIndex];
            GeoPoint exit=plan.TakeoffPoints[exitIndex];
            if(!loiter.HasMissionCommand ||
               loiter.MissionCommand!=MavCmdNavLoiterTurns)
            {
                error="空域盘旋点没有保持 LOITER_TURNS 任务命令。";
                return false;
            }

            double expectedLoiterLat;
            double expectedLoiterLon;
            // Repeats the build's two chained projections, starting from the form's current Home.
            ActiveCompensator.GeodesicDirectVincenty(
                _homeLatDeg.Value,_homeLonDeg.Value,
                constraint.OutboundBearingDegrees,
                constraint.OutboundDistanceMeters,
                out expectedLoiterLat,out expectedLoiterLon);
            double expectedExitLat;
            double expectedExitLon;
            ActiveCompensator.GeodesicDirectVincenty(
                expectedLoiterLat,expectedLoiterLon,
                constraint.ExitBearingDegrees,constraint.ExitDistanceMeters,
                out expectedExitLat,out expectedExitLon);
            // This evaluates to 0.5 m, the same tolerance as the avoidance check.
            double agreementMeters=Math.Max(
                0.5,0.02);
            if(DistanceMeters(expectedLoiterLat,expectedLoiterLon,
                   loiter.Lat,loiter.Lng)>agreementMeters ||
               DistanceMeters(expectedExitLat,expectedExitLon,
                   exit.Lat,exit.Lng)>agreementMeters)
            {
                error="空域限制航点与当前参数不一致，请重新生成预览。";
                return false;
            }

            double signedRadius=constraint.LoiterClockwise
                ?constraint.LoiterRadiusMeters
                :-constraint.LoiterRadiusMeters;
            // Param1 must equal the turn count, Param2 and Param4 must be 1.0, and Param3 must be
            // the signed radius, exactly as TryBuildMode2TakeoffAirspaceContext wrote them.
            if(Math.Abs(loiter.Param1-constraint.LoiterTurns)>1e-9 ||
               Math.Abs(loiter.Param2-1.0)>1e-9 ||
               Math.Abs(loiter.Param3-signedRadius)>1e-6 ||
               Math.Abs(loiter.Param4-1.0)>1e-9)
            {
                error="空域盘旋圈数、半径或方向与当前设置不一致。";
                return false;
            }
            // The check compares against _configuredTakeoffHeightMeters, while the build used
            // profile.TakeoffHeightMeters, so the two must hold the same value for the plan to
            // pass.
            if(Math.Abs(loiter.Alt-_configuredTakeoffHeightMeters)>
                   1e-6 ||
               Math.Abs(exit.Alt-_configuredTakeoffHeightMeters)>
                   1e-6)
            {
                error="空域限制平飞高度与当前起飞高度不一致。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the ellipsoidal inverse distance, falling back to the spherical solution when
        /// that result is negative, NaN or infinite; the bearing outputs of both calls are
        /// discarded.
        /// </summary>
        private static double DistanceMeters(
            double lat1,double lon1,double lat2,double lon2)
        {
            double forward;
            double reverse;
            double distance=ActiveCompensator.GeodesicInverseVincenty(
                lat1,lon1,lat2,lon2,out forward,out reverse);
            if(distance<0.0 || double.IsNaN(distance) || double.IsInfinity(distance))
            {
                double fallbackForward;
                double fallbackReverse;
                distance=Geo3DSphere.SphericalInverse3D(
                    lat1,lon1,lat2,lon2,
                    out fallbackForward,out fallbackReverse);
            }
            return distance;
        }

        /// <summary>
        /// Detaches the engine from the field before disposing it, so the form never keeps a
        /// reference to a disposed engine even if Dispose throws.
        /// </summary>
        private static void DisposeHostTakeoffEngine(LandingPointGeneratorForm host)
        {
            if(host==null)
                return;
            ElroTecEngine engine=host._engine;
            host._engine=null;
            DisposeEngine(engine);
        }

        private static void DisposeHostLandingEngine(LandingPointGeneratorForm host)
        {
            if(host==null)
                return;
            ElroTecEngine engine=host._landingEngine;
            host._landingEngine=null;
            DisposeEngine(engine);
        }

        /// <summary>
        /// Dispose exceptions are swallowed, so cleanup of the other engine can still go ahead.
        /// </summary>
        private static void DisposeEngine(ElroTecEngine engine)
        {
            if(engine==null)
                return;
            try
            {
                engine.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancellation is checked only while a mode-two profile is active; otherwise the method
        /// returns without looking at the token.
        /// </summary>
        private void ThrowIfMode2CalculationCancelled()
        {
            if(_activeMathMode2Profile==null)
                return;
            _mode2CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Logs the inputs of a paired calculation as alternating name and value arguments. It
        /// returns silently when any argument is null, and any exception is swallowed so logging
        /// cannot interrupt the calculation.
        /// </summary>
        private static void RecordMode2CalculationBeginNoThrow(
            Mode2PreviewSnapshot snapshot,
            TakeoffLandingMathProfile profile,
            TakeoffLandingMathPreview preview)
        {
            try
            {
                if(snapshot==null || profile==null || preview==null)
                    return;
                // Airspace fields fall back to 0, 0.0 or false when TakeoffAirspace is null, so
                // the record carries the same set of names either way.
                SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLandingMode2",
                    "PairedCalculation.Begin",
                    "schema","takeoff-landing-mode2-source-v1",
                    "calculationId",preview.CalculationId ?? string.Empty,
                    "calculationSeed",profile.CalculationSeed,
                    "homeLat",snapshot.HomeLat,
                    "homeLon",snapshot.HomeLon,
                    "homeAlt",snapshot.HomeAlt,
                    "missionWaypointCount",
                    snapshot.Waypoints!=null?snapshot.Waypoints.Length:0,
                    "waypointRadius",snapshot.NativeHeader.WaypointRadius,
                    "windEnabled",profile.HasWind,
                    "windDirectionDeg",profile.WindDirectionDegrees,
                    "takeoffHeightMeters",profile.TakeoffHeightMeters,
                    "landingHeightMeters",profile.LandingHeightMeters,
                    "landingNearDistanceMeters",
                    profile.LandingNearDistanceMeters,
                    "candidateAttemptLimit",
                    profile.CandidateAttemptLimit,
                    "hybridGpuEnabled",profile.EnableHybridGpu,
                    "hybridCandidateBatchSize",
                    profile.HybridCandidateBatchSize,
                    "takeoffAirspaceEnabled",
                    profile.TakeoffAirspace!=null &&
                    profile.TakeoffAirspace.Enabled,
                    "takeoffAirspaceOutboundBearingDeg",
                    profile.TakeoffAirspace!=null
                    ?profile.TakeoffAirspace.OutboundBearingDegrees
                    :0.0,
                    "takeoffAirspaceOutboundDistanceMeters",
                    profile.TakeoffAirspace!=null
                    ?profile.TakeoffAirspace.OutboundDistanceMeters
                    :0.0,
                    "takeoffAirspaceLoiterTurns",
                    profile.TakeoffAirspace!=null
                    ?profile.TakeoffAirspace.LoiterTurns
                    :0,
                    "takeoffAirspaceLoiterRadiusMeters",
                    profile.TakeoffAirspace!=null
                    ?profile.TakeoffAirspace.LoiterRadiusMeters
                    :0.0,
                    "takeoffAirspaceLoiterClockwise",
                    profile.TakeoffAirspace!=null &&
                    profile.TakeoffAirspace.LoiterClockwise,
                    "takeoffAirspaceExitBearingDeg",
                    profile.TakeoffAirspace!=null
                    ?profile.TakeoffAirspace.ExitBearingDegrees
                    :0.0,
                    "takeoffAirspaceExitDistanceMeters",
                    profile.TakeoffAirspace!=null
                    ?profile.TakeoffAirspace.ExitDistanceMeters
                    :0.0,
                    "takeoffMaxSlopePercent",
                    profile.Takeoff.MaxSlopePercent,
                    "landingMaxSlopePercent",
                    profile.Landing.MaxSlopePercent,
                    "takeoffPointBudgetMode",
                    profile.Takeoff.PointBudgetMode,
                    "landingPointBudgetMode",
                    profile.Landing.PointBudgetMode,
                    "takeoffUserPointCount",
                    profile.Takeoff.UserDistancePointCount,
                    "landingUserPointCount",
                    profile.Landing.UserDistancePointCount,
                    "takeoffDistanceMode",profile.Takeoff.DistanceMode,
                    "landingDistanceMode",profile.Landing.DistanceMode,
                    "takeoffGuidanceDistancesMeters",
                    FormatMode2DoubleVector(
                        profile.Takeoff.BuildDistanceVector()),
                    "landingGuidanceDistancesMeters",
                    FormatMode2DoubleVector(
                        profile.Landing.BuildDistanceVector()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the accepted result, then seed evidence, engine paths and output points for both
        /// segments. Each sub-recorder has its own try/catch, so one failing does not stop the
        /// rest, but an exception in the decision record skips all of them.
        /// </summary>
        private static void RecordMode2CalculationAcceptedNoThrow(
            TakeoffLandingMathPreview preview,
            TakeoffLandingMathProfile profile,
            PlanResult takeoffPlan,
            PlanResult landingPlan,
            ElroTecEngine takeoffEngine,
            ElroTecEngine landingEngine,
            TakeoffLandingParameterizedAdapter.SeedEvidence takeoffEvidence,
            TakeoffLandingParameterizedAdapter.SeedEvidence landingEvidence,
            int takeoffSeed,
            int landingSeed,
            int takeoffAttempt,
            int landingAttempt,
            string takeoffStatus,
            string landingStatus)
        {
            try
            {
                if(preview==null || profile==null)
                    return;
                // Attempt numbers are logged one-based, so attempt index 0 is recorded as 1.
                SaBinaryBlackBoxLog.RecordAlgorithmDecision(
                    "TakeoffLandingMode2",
                    "PairedCalculation.Final",true,
                    "schema","takeoff-landing-mode2-source-v1",
                    "calculationId",preview.CalculationId ?? string.Empty,
                    "baseCalculationSeed",profile.CalculationSeed,
                    "takeoffAcceptedSeed",takeoffSeed,
                    "landingAcceptedSeed",landingSeed,
                    "takeoffAcceptedAttempt",takeoffAttempt+1,
                    "landingAcceptedAttempt",landingAttempt+1,
                    "takeoffEnginePathLength",
                    takeoffEngine!=null?takeoffEngine.PathLength:0,
                    "landingEnginePathLength",
                    landingEngine!=null?landingEngine.PathLength:0,
                    "takeoffOutputPointCount",
                    takeoffPlan.TakeoffPoints!=null
                    ?takeoffPlan.TakeoffPoints.Count
                    :0,
                    "landingOutputPointCount",
                    landingPlan.LandingPoints!=null
                    ?landingPlan.LandingPoints.Count
                    :0,
                    "takeoffActualUserPoints",
                    preview.TakeoffActualUserDistancePoints,
                    "takeoffActualRepairPoints",
                    preview.TakeoffActualRepairPoints,
                    "landingActualUserPoints",
                    preview.LandingActualUserDistancePoints,
                    "landingActualRepairPoints",
                    preview.LandingActualRepairPoints,
                    "takeoffStatus",takeoffStatus ?? string.Empty,
                    "landingStatus",landingStatus ?? string.Empty,
                    "hybridStatus",preview.HybridComputeStatus ?? string.Empty);
                RecordMode2SeedEvidenceNoThrow("takeoff",
                    preview.CalculationId,takeoffEvidence);
                RecordMode2SeedEvidenceNoThrow("landing",
                    preview.CalculationId,landingEvidence);
                RecordMode2EnginePathNoThrow("takeoff",
                    preview.CalculationId,takeoffEngine);
                RecordMode2EnginePathNoThrow("landing",
                    preview.CalculationId,landingEngine);
                RecordMode2PlanPointsNoThrow("takeoff",
                    preview.CalculationId,takeoffPlan.TakeoffPoints);
                RecordMode2PlanPointsNoThrow("landing",
                    preview.CalculationId,landingPlan.LandingPoints);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one step record per segment; a null evidence object writes nothing.
        /// </summary>
        private static void RecordMode2SeedEvidenceNoThrow(
            string segment,string calculationId,
            TakeoffLandingParameterizedAdapter.SeedEvidence evidence)
        {
            try
            {
                if(evidence==null)
                    return;
                SaBinaryBlackBoxLog.RecordAlgorithmStep(
                    "TakeoffLandingMode2","SourceSeedEvidence",
                    "calculationId",calculationId ?? string.Empty,
                    "segment",segment ?? string.Empty,
                    "initialPathLength",evidence.InitialPathLength,
                    "requestedUserDistancePointCount",
                    evidence.RequestedUserDistancePointCount,
                    "modelPointCount",evidence.ModelPointCount,
                    "configuredRepairPointLimit",
                    evidence.ConfiguredRepairPointLimit,
                    "repairPointLimit",evidence.RepairPointLimit,
                    "pointBudgetMode",evidence.PointBudgetMode,
                    "variationSeed",evidence.VariationSeed,
                    "guidanceDistancesMeters",
                    FormatMode2DoubleVector(
                        evidence.GuidanceDistancesMeters));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the engine's ENU path through a raw pointer and logs it in chunks of up to 32
        /// points. Nothing is written for a null engine, an empty path or a null pointer. For
        /// example, 70 points give chunks starting at 0, 32 and 64, with counts 32, 32 and 6.
        /// </summary>
        private static unsafe void RecordMode2EnginePathNoThrow(
            string segment,string calculationId,ElroTecEngine engine)
        {
            try
            {
                if(engine==null || engine.PathLength<=0)
                    return;
                // PathLength is read once and used as the bound for every pointer access below.
                int count=engine.PathLength;
                World9.EnuVector* base_=engine.GetPathPointer();
                if((IntPtr)base_==IntPtr.Zero)
                    return;
                for(int offset=0;offset<count;
                    offset+=32)
                {
                    int last=Math.Min(count,offset+32);
                    // The capacity of 96 characters per point, with a floor of 512, is only a
                    // sizing hint for StringBuilder.
                    StringBuilder points=new StringBuilder(
                        Math.Max(512,(last-offset)*96));
                    for(int i=offset;i<last;i++)
                    {
                        if(i>offset)
                            points.Append(';');
                        points.Append("i=").Append(
                            i.ToString(CultureInfo.InvariantCulture));
                        // The "R" format prints a value that parses back to the same double.
                        points.Append(",east=").Append(
                            base_[i].East.ToString(
                                "R",CultureInfo.InvariantCulture));
                        points.Append(",north=").Append(
                            base_[i].North.ToString(
                                "R",CultureInfo.InvariantCulture));
                        points.Append(",up=").Append(
                            base_[i].Up.ToString(
                                "R",CultureInfo.InvariantCulture));
                    }
                    SaBinaryBlackBoxLog.RecordAlgorithmStep(
                        "TakeoffLandingMode2","SourceEnginePath",
                        "calculationId",calculationId ?? string.Empty,
                        "segment",segment ?? string.Empty,
                        "chunkStart",offset,"chunkCount",last-offset,
                        "totalPoints",count,
                        "pointsEnu",points.ToString());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs geographic output points in chunks of 32. Each point is written as index,
        /// coordinates, altitude, tag and command, plus p1 to p4 only when the point carries its
        /// own mission command.
        /// </summary>
        private static void RecordMode2PlanPointsNoThrow(
            string segment,string calculationId,IList<GeoPoint> points)
        {
            try
            {
                if(points==null || points.Count==0)
                    return;
                for(int offset=0;offset<points.Count;
                    offset+=32)
                {
                    int last=Math.Min(points.Count,offset+32);
                    StringBuilder builder=new StringBuilder(
                        Math.Max(512,(last-offset)*120));
                    for(int i=offset;i<last;i++)
                    {
                        GeoPoint p=points[i];
                        if(i>offset)
                            builder.Append(';');
                        builder.Append("i=").Append(
                            i.ToString(CultureInfo.InvariantCulture));
                        builder.Append(",lat=").Append(
                            p.Lat.ToString("R",CultureInfo.InvariantCulture));
                        builder.Append(",lon=").Append(
                            p.Lng.ToString("R",CultureInfo.InvariantCulture));
                        builder.Append(",alt=").Append(
                            p.Alt.ToString("R",CultureInfo.InvariantCulture));
                        builder.Append(",tag=").Append(
                            p.Tag ?? string.Empty);
                        // Points without their own command are logged with the plain waypoint
                        // command, whatever MissionCommand holds.
                        builder.Append(",cmd=").Append(
                            p.HasMissionCommand
                            ?p.MissionCommand.ToString(
                                CultureInfo.InvariantCulture)
                            :MavCmdNavWaypoint.ToString(
                                CultureInfo.InvariantCulture));
                        if(p.HasMissionCommand)
                        {
                            builder.Append(",p1=").Append(
                                p.Param1.ToString(
                                    "R",CultureInfo.InvariantCulture));
                            builder.Append(",p2=").Append(
                                p.Param2.ToString(
                                    "R",CultureInfo.InvariantCulture));
                            builder.Append(",p3=").Append(
                                p.Param3.ToString(
                                    "R",CultureInfo.InvariantCulture));
                            builder.Append(",p4=").Append(
                                p.Param4.ToString(
                                    "R",CultureInfo.InvariantCulture));
                        }
                    }
                    SaBinaryBlackBoxLog.RecordAlgorithmStep(
                        "TakeoffLandingMode2","SourceGeoOutput",
                        "calculationId",calculationId ?? string.Empty,
                        "segment",segment ?? string.Empty,
                        "chunkStart",offset,"chunkCount",last-offset,
                        "totalPoints",points.Count,
                        "points",builder.ToString());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Joins the values with commas in round-trip invariant format, so {10, 2.5} becomes
        /// "10,2.5". Null, empty input or a formatting error gives an empty string.
        /// </summary>
        private static string FormatMode2DoubleVector(double[] values)
        {
            try
            {
                if(values==null || values.Length==0)
                    return string.Empty;
                StringBuilder builder=new StringBuilder(values.Length*24);
                for(int i=0;i<values.Length;i++)
                {
                    if(i>0)
                        builder.Append(',');
                    builder.Append(values[i].ToString(
                        "R",CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses FailureMessage unless it is null or whitespace, then appends FailureDetail after a
        /// space when present. For example, an empty message with fallback "X" and detail "D" gives
        /// "X D".
        /// </summary>
        private static string BuildMode2PlanFailureText(
            PlanResult result,string fallback)
        {
            string text=string.IsNullOrWhiteSpace(result.FailureMessage)
                ?fallback
                :result.FailureMessage;
            if(!string.IsNullOrWhiteSpace(result.FailureDetail))
                text=text+" "+result.FailureDetail;
            return text;
        }
    }
}
