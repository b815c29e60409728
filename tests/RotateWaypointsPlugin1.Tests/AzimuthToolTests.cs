using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MissionPlanner;
using RelativeInsertWaypointsPlugin;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>The host stand-in's main window with an empty mission and Home set; built on the shared UI thread.</summary>
    internal static class HostWindow
    {
        internal static MainV2 Open(string homeLat = "30", string homeLng = "120")
        {
            MainV2 main = new MainV2();
            main.Show();
            main.FlightPlanner.TXT_homelat.Text = homeLat;
            main.FlightPlanner.TXT_homelng.Text = homeLng;
            main.FlightPlanner.TXT_homealt.Text = "0";
            return main;
        }

        internal static void AddRow(MainV2 main, double lat, double lng)
        {
            DataGridView grid = main.FlightPlanner.Commands;
            DataGridViewRow row = grid.Rows[grid.Rows.Add()];
            row.Cells["Command"].Value = "WAYPOINT";
            for (int i = 1; i <= 4; i++) row.Cells["Param" + i].Value = "0";
            row.Cells["Lat"].Value = lat.ToString("R", CultureInfo.InvariantCulture);
            row.Cells["Lon"].Value = lng.ToString("R", CultureInfo.InvariantCulture);
            row.Cells["Alt"].Value = "100";
            row.Cells["Frame"].Value = "Relative";
        }

        internal static double Cell(MainV2 main, int row, string column)
        {
            return double.Parse(Convert.ToString(main.FlightPlanner.Commands.Rows[row].Cells[column].Value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>The message boxes seen; licence notices of background services may come and go meanwhile.</summary>
        internal static string[] MessageBoxes(DialogDismisser dialogs)
        {
            lock (dialogs.Seen) return dialogs.Seen.Where(d => d.StartsWith("MessageBoxForm:", StringComparison.Ordinal)).ToArray();
        }

        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }
    }

    [Collection("Licence")]
    public class AzimuthToolTests
    {
        static AzimuthToolTests() { LoopbackSettings.Ensure(); }

        private static AzimuthDistanceMapOverlayControl OpenOverlay(MainV2 main)
        {
            AzimuthDistanceMapOverlayHost.Show(null, main);
            UiThread.PumpUntil(() => main.FlightPlanner.MainMap.Controls.OfType<AzimuthDistanceMapOverlayControl>().Any(c => c.Visible), 5000);
            return main.FlightPlanner.MainMap.Controls.OfType<AzimuthDistanceMapOverlayControl>().Single();
        }

        private static void Generate(AzimuthDistanceMapOverlayControl overlay, string bearings, string distances, int mode, int baseIndex)
        {
            HostWindow.Field<ComboBox>(overlay, "_cbMode").SelectedIndex = mode;
            HostWindow.Field<TextBox>(overlay, "_txtHeading").Text = bearings;
            HostWindow.Field<TextBox>(overlay, "_txtDistance").Text = distances;
            ComboBox insert = HostWindow.Field<ComboBox>(overlay, "_cbInsert");
            insert.SelectedIndex = insert.Items.Count - 1;
            HostWindow.Field<ComboBox>(overlay, "_cbBase").SelectedIndex = baseIndex;
            HostWindow.Field<Button>(overlay, "_btnGenerate").PerformClick();
            Application.DoEvents();
        }

        [Fact]
        public void OverlayInsertsWaypointsAtTheBearingsAndDistancesFromHome()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    try
                    {
                        AzimuthDistanceMapOverlayControl overlay = OpenOverlay(main);
                        Generate(overlay, "90 180", "200 100", 0, 0);

                        Assert.Equal(2, main.FlightPlanner.Commands.Rows.Count);
                        double lat1 = HostWindow.Cell(main, 0, "Lat"), lng1 = HostWindow.Cell(main, 0, "Lon");
                        double lat2 = HostWindow.Cell(main, 1, "Lat"), lng2 = HostWindow.Cell(main, 1, "Lon");
                        Assert.Equal(200.0, WaypointRigidRotationMath.DistanceMeters(30, 120, lat1, lng1), 1);
                        Assert.Equal(90.0, WaypointRigidRotationMath.BearingDegrees(30, 120, lat1, lng1), 2);
                        Assert.Equal(100.0, WaypointRigidRotationMath.DistanceMeters(lat1, lng1, lat2, lng2), 1);
                        Assert.Equal(180.0, WaypointRigidRotationMath.BearingDegrees(lat1, lng1, lat2, lng2), 2);
                        Assert.Equal("100", Convert.ToString(main.FlightPlanner.Commands.Rows[1].Cells["Alt"].Value));
                    }
                    finally { main.Close(); main.Dispose(); }
                });
                Assert.Empty(HostWindow.MessageBoxes(dialogs));
            }
        }

        [Fact]
        public void MenuItemAndCtrl3RunTheGateWhichRefusesSoNoOverlayOpens()
        {
            using (new LicenceServerStandIn())
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                // A settled refusal (off the UI thread), so the gate asks for sign-in instead of deferring.
                Assert.False(SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false));
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    WaypointGeneratorMenu plugin = new WaypointGeneratorMenu();
                    typeof(MissionPlanner.Plugin.Plugin).GetProperty("Host").SetValue(plugin, new MissionPlanner.Plugin.PluginHost());
                    try
                    {
                        Assert.True(plugin.Loaded());
                        ToolStripMenuItem item = main.MainMenu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "方位角+距离");

                        // Each opener asks for sign-in; the stand-in refuses it.
                        item.PerformClick();
                        lock (dialogs.Seen) { Assert.Contains("QuantumLoginForm:账号登录", dialogs.Seen); dialogs.Seen.Clear(); }
                        main.GetType().GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(main, new object[] { new KeyEventArgs(Keys.Control | Keys.D3) });
                        lock (dialogs.Seen) Assert.Contains("QuantumLoginForm:账号登录", dialogs.Seen);

                        Assert.DoesNotContain(main.FlightPlanner.MainMap.Controls.OfType<AzimuthDistanceMapOverlayControl>(), c => c.Visible);
                        Assert.Equal(0, main.FlightPlanner.Commands.Rows.Count);
                        Assert.True(plugin.Exit());
                        Assert.DoesNotContain(main.MainMenu.Items.OfType<ToolStripMenuItem>(), i => i.Text == "方位角+距离");
                    }
                    finally { main.Close(); main.Dispose(); }
                });
            }
        }

        [Fact]
        public void ClosureModeReturnsExactlyToTheBaseRow()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    try
                    {
                        HostWindow.AddRow(main, 30.001, 120.001);
                        AzimuthDistanceMapOverlayControl overlay = OpenOverlay(main);
                        // Base "1" is the first mission row; the square's legs sum to zero.
                        Generate(overlay, "0 90 180 270", "300 300 300 300", 1, 1);

                        Assert.Equal(5, main.FlightPlanner.Commands.Rows.Count);
                        Assert.Equal(30.001, HostWindow.Cell(main, 4, "Lat"), 10);
                        Assert.Equal(120.001, HostWindow.Cell(main, 4, "Lon"), 10);
                        Assert.Equal(300.0, WaypointRigidRotationMath.DistanceMeters(30.001, 120.001, HostWindow.Cell(main, 1, "Lat"), HostWindow.Cell(main, 1, "Lon")), 1);
                    }
                    finally { main.Close(); main.Dispose(); }
                });
                Assert.Empty(HostWindow.MessageBoxes(dialogs));
            }
        }

        [Fact]
        public void HighPrecisionModeWritesThirteenDecimalCoordinates()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    try
                    {
                        AzimuthDistanceMapOverlayControl overlay = OpenOverlay(main);
                        Generate(overlay, "45", "500", 2, 0);

                        Assert.Equal(1, main.FlightPlanner.Commands.Rows.Count);
                        string latText = Convert.ToString(main.FlightPlanner.Commands.Rows[0].Cells["Lat"].Value, CultureInfo.InvariantCulture);
                        Assert.Equal(13, latText.Length - latText.IndexOf('.') - 1);
                        Assert.Equal(500.0, WaypointRigidRotationMath.DistanceMeters(30, 120, HostWindow.Cell(main, 0, "Lat"), HostWindow.Cell(main, 0, "Lon")), 1);
                    }
                    finally { main.Close(); main.Dispose(); }
                });
                Assert.Empty(HostWindow.MessageBoxes(dialogs));
            }
        }

        [Fact]
        public void MalformedOrUnpairedListsAreRefusedAndInsertNothing()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    try
                    {
                        AzimuthDistanceMapOverlayControl overlay = OpenOverlay(main);
                        Generate(overlay, "90 abc", "100 100", 0, 0);
                        Generate(overlay, "90 180", "100", 0, 0);
                        Assert.Equal(0, main.FlightPlanner.Commands.Rows.Count);
                    }
                    finally { main.Close(); main.Dispose(); }
                });
                Assert.Equal(new[] { "MessageBoxForm:输入错误" }, HostWindow.MessageBoxes(dialogs));
            }
        }

        [Fact]
        public void CornerIncrementTurnsFromThePreviousLegAndInsertsOneWaypoint()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    try
                    {
                        HostWindow.AddRow(main, 30.0, 120.0);
                        HostWindow.AddRow(main, 30.002, 120.0);
                        // The leg row 1 -> row 2 heads north; a turn of -90 heads west.
                        Assert.True(RelativeWaypointGenerator.InsertWaypointByCornerIncrement(-90, 150, 7, main, null, 2));

                        Assert.Equal(3, main.FlightPlanner.Commands.Rows.Count);
                        double lat = HostWindow.Cell(main, 2, "Lat"), lng = HostWindow.Cell(main, 2, "Lon");
                        Assert.Equal(150.0, WaypointRigidRotationMath.DistanceMeters(30.002, 120.0, lat, lng), 1);
                        Assert.Equal(270.0, WaypointRigidRotationMath.BearingDegrees(30.002, 120.0, lat, lng), 2);
                    }
                    finally { main.Close(); main.Dispose(); }
                });
                Assert.Empty(HostWindow.MessageBoxes(dialogs));
            }
        }

        [Fact]
        public void CornerCardOpensTheCornerPanelOnTheMapWithTheMissionAsBases()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    // A toolbox without the plug-in counts as unlocked, so its card's opener runs past the gate.
                    Form toolbox = (Form)Activator.CreateInstance(typeof(RotateWaypointsPlugin1.RelativeInsertWaypointsPlugin).GetNestedType("RiwpHostForm", BindingFlags.NonPublic), new object[] { null });
                    try
                    {
                        HostWindow.AddRow(main, 30.0, 120.0);
                        HostWindow.AddRow(main, 30.002, 120.0);
                        Control card = toolbox.Controls.Find("card:tool.corner-increment", true).Single();
                        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(card, new object[] { EventArgs.Empty });
                        UiThread.PumpUntil(() => main.FlightPlanner.MainMap.Controls.OfType<AzimuthDistanceMapOverlayControl>().Any(c => c.Visible), 5000);

                        AzimuthDistanceMapOverlayControl overlay = main.FlightPlanner.MainMap.Controls.OfType<AzimuthDistanceMapOverlayControl>().Single(c => c.Visible);
                        Assert.False(overlay.IsAzimuthMode);
                        Assert.Equal(2, HostWindow.Field<ComboBox>(overlay, "_cbCornerBase").Items.Count);
                    }
                    finally { toolbox.Dispose(); main.Close(); main.Dispose(); }
                });
                Assert.Empty(HostWindow.MessageBoxes(dialogs));
            }
        }
    }
}
