using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MissionPlanner;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    [Collection("Tools")]
    public class HomeAndTemplateToolTests
    {
        [Fact]
        public void HomeSetOnAWaypointWritesTheHomeBoxes()
        {
            using (new DialogDismisser(f => f is MainV2))
            {
                ToolsHost.Run(fp =>
                {
                    ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001);

                    Assert.True(HomePointResetTool.SetHomeFromWaypointIndex(2, 7, fp, null));

                    Assert.Equal(30.002, double.Parse(fp.TXT_homelat.Text, CultureInfo.InvariantCulture), 9);
                    Assert.Equal(120.001, double.Parse(fp.TXT_homelng.Text, CultureInfo.InvariantCulture), 9);
                    Assert.Equal(30.002, MainV2.comPort.MAV.cs.PlannedHomeLocation.Lat, 9);
                });
            }
        }

        [Fact]
        public void QuickHomeMoveIsUndoneAndRedoneWithThePlannerUndoButtons()
        {
            using (new DialogDismisser(f => f is MainV2))
            {
                ToolsHost.Run(fp =>
                {
                    ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001);
                    using (QuickHomeRelativeForm form = new QuickHomeRelativeForm())
                    {
                        form.Controls.Find("waypoint", true).OfType<System.Windows.Forms.NumericUpDown>().Single().Value = 2;
                        Assert.True(form.ApplyHome());
                    }

                    ToolsHost.Click("btnSaUndo");
                    Assert.Equal(30.0, double.Parse(fp.TXT_homelat.Text, CultureInfo.InvariantCulture), 9);
                    ToolsHost.Click("btnSaRedo");
                    Assert.Equal(30.002, double.Parse(fp.TXT_homelat.Text, CultureInfo.InvariantCulture), 9);
                });
            }
        }

        [Fact]
        public void CapturedRouteTemplateLoadsBackAndTheSameShapeIsRefused()
        {
            LoopbackSettings.Ensure();
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001, 30.0025, 120.003);
                List<BoxSelectedWaypointInfo> points;
                string error;
                Assert.True(CommercialWaypointShiftService.TryReadMissionPoints(out points, out error), error);
                CapturedRouteTemplateDefinition saved, again;

                Assert.True(CapturedRouteTemplateStore.TryCaptureAndSave(points, "测试模板", out saved, out error), error);

                CapturedRouteTemplateDefinition loaded = CapturedRouteTemplateStore.LoadAllNoThrow().Single(t => t.Id == saved.Id);
                Assert.Equal("测试模板", loaded.Name);
                Assert.Equal(saved.Points.Select(p => p.EastMeters), loaded.Points.Select(p => p.EastMeters));
                Assert.Equal(saved.Points.Select(p => p.NorthMeters), loaded.Points.Select(p => p.NorthMeters));
                Assert.Equal(3, loaded.SelectableWaypointCount);

                Assert.False(CapturedRouteTemplateStore.TryCaptureAndSave(points, "另一个", out again, out error));
                Assert.Contains("测试模板", error);
            });
        }

        [Fact]
        public void RouteTemplateIsAppendedAsWaypointsAfterTheMission()
        {
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0);
                var template = new FigureEightTemplateBuildResult
                {
                    Parameters = new FigureEightTemplateParameters { HomeLatitude = 30.0005, HomeLongitude = 120.0005, TemplateKind = RouteTemplateKind.Captured }
                };
                template.GeographicPoints.Add(new RouteTemplateGeoPoint { Sequence = 1, Latitude = 30.003, Longitude = 120.002 });
                template.GeographicPoints.Add(new RouteTemplateGeoPoint { Sequence = 2, Latitude = 30.004, Longitude = 120.002 });
                int inserted;
                string error;

                Assert.True(RouteTemplateMissionWriter.TryAppendTemplate(fp, template, out inserted, out error), error);

                Assert.Equal(2, inserted);
                Assert.Equal(3, ToolsHost.Grid.Rows.Count);
                Assert.Equal("WAYPOINT", ToolsHost.Grid.Rows[2].Cells["Command"].Value);
                Assert.Equal(30.004, ToolsHost.Lat(2), 9);
                Assert.Equal(30.0005, MainV2.comPort.MAV.cs.PlannedHomeLocation.Lat, 9);
            });
        }
    }
}
