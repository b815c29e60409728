using System.Collections.Generic;
using System.Linq;
using MissionPlanner;
using RotateWaypointsPlugin;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    [Collection("Tools")]
    public class ShiftToolTests
    {
        private static double Distance(int a, int b)
        {
            return CommercialRigidShiftGeometry.DistanceMeters(ToolsHost.Lat(a), ToolsHost.Lng(a), ToolsHost.Lat(b), ToolsHost.Lng(b));
        }

        [Fact]
        public void MissionShiftByBearingAndDistanceMovesHomeAndEveryRowRigidlyAsOneUndoStep()
        {
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001, 30.0025, 120.003);
                string[] before = ToolsHost.Cells();
                double[] oldLat = { ToolsHost.Lat(0), ToolsHost.Lat(1), ToolsHost.Lat(2) };
                double[] oldLng = { ToolsHost.Lng(0), ToolsHost.Lng(1), ToolsHost.Lng(2) };
                double spacing01 = Distance(0, 1), spacing12 = Distance(1, 2);

                Assert.True(WaypointShiftService.TryShiftMissionByBearingAndDistance(90.0, 100.0, 13, fp));

                // Bearing and distance are taken on Mission Planner's sphere.
                const double mpRadius = CommercialRigidShiftGeometry.MissionPlannerDefaultProjectionAxisMeters;
                var home = MainV2.comPort.MAV.cs.PlannedHomeLocation;
                Assert.InRange(CommercialRigidShiftGeometry.DistanceMeters(30.0, 120.0, home.Lat, home.Lng, mpRadius), 99.999, 100.001);
                for (int i = 0; i < 3; i++)
                    Assert.InRange(CommercialRigidShiftGeometry.DistanceMeters(oldLat[i], oldLng[i], ToolsHost.Lat(i), ToolsHost.Lng(i), mpRadius), 99.9, 100.1);
                Assert.InRange(Distance(0, 1) - spacing01, -1e-6, 1e-6);
                Assert.InRange(Distance(1, 2) - spacing12, -1e-6, 1e-6);

                Assert.True(UndoGateway.UndoOne());
                Assert.Equal(before, ToolsHost.Cells());
                Assert.Equal(30.0, MainV2.comPort.MAV.cs.PlannedHomeLocation.Lat);
            });
        }

        [Fact]
        public void ShiftIsRefusedOnAMalformedGridCoordinateAndNothingIsWritten()
        {
            using (var dialogs = new DialogDismisser(f => f is MainV2))
            {
                ToolsHost.Run(fp =>
                {
                    ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001);
                    ToolsHost.Grid.Rows[1].Cells["Lat"].Value = "30.00x2";
                    string[] before = ToolsHost.Cells();
                    int steps = UndoGateway.EnsureAttached(false).Broker.GetEngineDirect().UndoCount;

                    Assert.False(WaypointShiftService.TryShiftMissionFromPointNoByBearingAndDistanceText(1, "45", "20", 13, fp));

                    Assert.Equal(before, ToolsHost.Cells());
                    Assert.Equal(30.0, MainV2.comPort.MAV.cs.PlannedHomeLocation.Lat);
                    Assert.Equal(steps, UndoGateway.EnsureAttached(false).Broker.GetEngineDirect().UndoCount);
                });
                lock (dialogs.Seen) Assert.Contains(dialogs.Seen, s => s.EndsWith(":平移失败"));
            }
        }

        [Fact]
        public void BoxShiftMovesOnlyTheSelectedPoints()
        {
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001, 30.0025, 120.003);
                string first = ToolsHost.Cells()[0];
                double lat2 = ToolsHost.Lat(2), lng2 = ToolsHost.Lng(2), spacing = Distance(1, 2);

                Assert.True(WaypointShiftService.TryShiftSelectedMissionPointNosByBearingAndDistanceText(new[] { 2, 3 }, 2, "0", "50", 13, fp));

                Assert.Equal(first, ToolsHost.Cells()[0]);
                Assert.Equal(30.0, MainV2.comPort.MAV.cs.PlannedHomeLocation.Lat);
                Assert.InRange(CommercialRigidShiftGeometry.DistanceMeters(lat2, lng2, ToolsHost.Lat(2), ToolsHost.Lng(2), CommercialRigidShiftGeometry.MissionPlannerDefaultProjectionAxisMeters), 49.999, 50.001);
                Assert.InRange(Distance(1, 2) - spacing, -1e-6, 1e-6);
                Assert.True(UndoGateway.UndoOne());
            });
        }

        [Fact]
        public void BoxDeleteRemovesTheSelectedRowsAndNeverHome()
        {
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001, 30.0025, 120.003);
                string[] before = ToolsHost.Cells();
                List<BoxSelectedWaypointInfo> points;
                string error;
                Assert.True(CommercialWaypointShiftService.TryReadMissionPoints(out points, out error), error);
                int count;

                Assert.False(BoxSelectedWaypointDeleteService.TryDelete(fp, points.Where(p => p.PointNo == 0), out count, out error));
                Assert.Contains("Home 不允许删除", error);
                Assert.Equal(before, ToolsHost.Cells());

                Assert.True(BoxSelectedWaypointDeleteService.TryDelete(fp, points.Where(p => p.PointNo != 2), out count, out error), error);
                Assert.Equal(2, count);
                Assert.Equal(new[] { before[1] }, ToolsHost.Cells());
                Assert.Equal(30.0, MainV2.comPort.MAV.cs.PlannedHomeLocation.Lat);
            });
        }
    }
}
