using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;
using MissionPlanner.WaypointUndo;
using RotateWaypointsPlugin;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>The tools tests share the host stand-in's one main window and the shared undo engine.</summary>
    [CollectionDefinition("Tools", DisableParallelization = true)]
    public class ToolsCollection { }

    /// <summary>
    /// The host stand-in's main window, shown once on the shared UI thread, with the plug-in's
    /// undo buttons attached as on Loaded. Mission sets Home and the grid rows before a test.
    /// </summary>
    internal static class ToolsHost
    {
        private static MainV2 _main;

        internal static FlightPlanner Planner { get { return _main.FlightPlanner; } }
        internal static DataGridView Grid { get { return _main.FlightPlanner.Commands; } }

        internal static void Run(Action<FlightPlanner> action)
        {
            UiThread.Run(() =>
            {
                if (_main == null)
                {
                    _main = new MainV2();
                    _main.Show();
                    // A host the plug-in was loaded into earlier may hold the shared broker.
                    UndoGateway.Detach();
                    UndoGateway.EnsureAttached(true);
                }
                // Other tests may have made their own host window since.
                MainV2.instance = _main;
                FlightPlanner.instance = _main.FlightPlanner;
                action(_main.FlightPlanner);
            });
        }

        internal static void Mission(double homeLat, double homeLng, params double[] latLng)
        {
            FlightPlanner fp = _main.FlightPlanner;
            var home = new PointLatLngAlt(homeLat, homeLng, 50, "H");
            MainV2.comPort.MAV.cs.PlannedHomeLocation = home;
            MainV2.comPort.MAV.cs.HomeLocation = home;
            fp.TXT_homealt.Text = "50";
            fp.TXT_homelat.Text = homeLat.ToString("R", CultureInfo.InvariantCulture);
            fp.TXT_homelng.Text = homeLng.ToString("R", CultureInfo.InvariantCulture);
            fp.Commands.Rows.Clear();
            for (int i = 0; i + 1 < latLng.Length; i += 2)
            {
                DataGridViewRow row = fp.Commands.Rows[fp.Commands.Rows.Add()];
                row.Cells["Command"].Value = "WAYPOINT";
                row.Cells["Lat"].Value = latLng[i].ToString("R", CultureInfo.InvariantCulture);
                row.Cells["Lon"].Value = latLng[i + 1].ToString("R", CultureInfo.InvariantCulture);
                row.Cells["Alt"].Value = "100";
            }
        }

        internal static string[] Cells()
        {
            return Grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Lat"].Value + "," + r.Cells["Lon"].Value).ToArray();
        }

        internal static double Lat(int row) { return double.Parse((string)Grid.Rows[row].Cells["Lat"].Value, CultureInfo.InvariantCulture); }
        internal static double Lng(int row) { return double.Parse((string)Grid.Rows[row].Cells["Lon"].Value, CultureInfo.InvariantCulture); }

        internal static void Click(string name)
        {
            var button = (Button)_main.Controls.Find(name, true).Single();
            Assert.True(UiThread.PumpUntil(() => button.Enabled, 3000), name + " stays disabled");
            button.PerformClick();
        }
    }

    [Collection("Tools")]
    public class UndoBrokerTests
    {
        private static WaypointRotationUndoBroker Broker(FlightPlanner fp)
        {
            QuantumUndo.QuantumUndoEngine<UnitState> engine = UndoGateway.EnsureAttached(false).Broker.GetEngineDirect();
            return new WaypointRotationUndoBroker(fp.Commands, fp.Commands.Columns["Lat"].Index, fp.Commands.Columns["Lon"].Index,
                engine, () => fp.writeKML());
        }

        [Fact]
        public void RotationStepIsUndoneAndRedoneWithThePlannerUndoButtons()
        {
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001, 30.0025, 120.003);
                string[] before = ToolsHost.Cells();
                WaypointRigidRotationMath.Solution solution;
                string rejection;
                Assert.True(WaypointRigidRotationMath.TrySolveTargetBearing(ToolsHost.Lat(0), ToolsHost.Lng(0), ToolsHost.Lat(1), ToolsHost.Lng(1),
                    30.0, 120.0, 90.0, out solution, out rejection), rejection);

                Assert.True(Broker(fp).RotateByRigidSolution(solution, new[] { 0, 1, 2 }, 30.0, 120.0));
                string[] rotated = ToolsHost.Cells();
                Assert.InRange(WaypointRigidRotationMath.BearingErrorDegrees(
                    WaypointRigidRotationMath.BearingDegrees(ToolsHost.Lat(0), ToolsHost.Lng(0), ToolsHost.Lat(1), ToolsHost.Lng(1)), 90.0), 0, 1e-9);

                ToolsHost.Click("btnSaUndo");
                Assert.Equal(before, ToolsHost.Cells());
                ToolsHost.Click("btnSaRedo");
                Assert.Equal(rotated, ToolsHost.Cells());
            });
        }

        [Fact]
        public void RotationReadsPointDecimalCellsUnderACultureWithAPointGroupSeparator()
        {
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001);
                WaypointRigidRotationMath.Solution solution;
                string rejection;
                Assert.True(WaypointRigidRotationMath.TrySolveTargetBearing(30.001, 120.0, 30.002, 120.001, 30.0, 120.0, 90.0, out solution, out rejection), rejection);
                WaypointRotationUndoBroker broker = Broker(fp);
                CultureInfo saved = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    // "30.001" is 30.001 degrees, not 30001 with the point as group separator.
                    Assert.True(broker.RotateByRigidSolution(solution, new[] { 0, 1 }, 30.0, 120.0), broker.LastFailureReason);
                    Assert.InRange(double.Parse((string)ToolsHost.Grid.Rows[0].Cells["Lat"].Value), 29.99, 30.01);
                }
                finally
                {
                    CultureInfo.CurrentCulture = saved;
                }
            });
        }

        [Fact]
        public void RotationPlanThatMovesThePivotDistanceIsRefusedUntouched()
        {
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.001);
                string[] before = ToolsHost.Cells();
                var engine = UndoGateway.EnsureAttached(false).Broker.GetEngineDirect();
                int steps = engine.UndoCount;
                WaypointRigidRotationMath.Solution solution;
                string rejection;
                Assert.True(WaypointRigidRotationMath.TrySolveTargetBearing(30.001, 120.0, 30.002, 120.001, 30.0, 120.0, 45.0, out solution, out rejection), rejection);

                // The rotation is about (30, 120); checked against another pivot, the distances to it change.
                WaypointRotationUndoBroker broker = Broker(fp);
                Assert.False(broker.RotateByRigidSolution(solution, new[] { 0, 1 }, 30.01, 120.01));
                Assert.Contains("刚体不变量", broker.LastFailureReason);
                Assert.Equal(before, ToolsHost.Cells());
                Assert.Equal(steps, engine.UndoCount);
            });
        }
    }
}
