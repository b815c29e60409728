using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Plugin;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>
    /// The plug-in as the host runs it: the host stand-in's main window loads every DLL in its
    /// plugins folder, calls Init, Loaded once it shows, and Exit when it closes.
    /// </summary>
    [Collection("Licence")]
    public class ShellHostTests
    {
        static ShellHostTests() { LoopbackSettings.Ensure(); }

        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        private static string ToolboxDataFile(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RotateWaypointsPlugin1");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>Starts the host with the built plug-in in its plugins folder, runs the body on the UI thread, then closes the host.</summary>
        private static void WithHost(Action<MainV2> body)
        {
            foreach (string name in new[] { "sa.session.json", "sa.license.json", "sa_license_public.pem", "sa.onlineproof.json" })
                File.Delete(Path.Combine(BaseDir, name));
            string plugins = Path.Combine(BaseDir, "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(RelativeInsertWaypointsPlugin).Assembly.Location, Path.Combine(plugins, "RotateWaypointsPlugin1.dll"), true);

            UiThread.Run(() =>
            {
                MainV2 main = new MainV2();
                try
                {
                    main.Show();
                    UiThread.PumpUntil(() => Gear(main) != null, 20000);
                    body(main);
                }
                finally
                {
                    if (!main.IsDisposed) main.Close();
                    main.Dispose();
                    // Other tests open the host window too; they run without the plug-in, and the
                    // second plug-in's once-per-domain Ctrl+3 hook may be made again for them.
                    Directory.Delete(plugins, true);
                    AppDomain.CurrentDomain.SetData("WPG_MINI_TOOLBOX_CTRL3_ONCE", null);
                }
            }, 120000);
        }

        private static Control Gear(MainV2 main)
        {
            return main.FlightPlanner.panelMap.Controls.Find("btnSaToolboxMapGear", false).FirstOrDefault();
        }

        private static Form Toolbox()
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "RiwpHostForm" && !f.IsDisposed);
        }

        private static void RunCommand(string id)
        {
            SaShortcutManager.GetCommands().First(c => c.Id == id).Action();
            Application.DoEvents();
        }

        [Fact]
        public void HostLoadsThePluginAndItsInitLoadedAndExitAddAndRemoveItsParts()
        {
            File.WriteAllLines(ToolboxDataFile("topbar-tools.txt"), new[] { "tool.coordinate" });
            bool gearAfterExit = true;
            using (new LicenceServerStandIn())
            using (new DialogDismisser(f => f is MainV2))
            {
                WithHost(main =>
                {
                    Assert.Contains(PluginLoader.Plugins, p => p is RelativeInsertWaypointsPlugin);
                    Assert.NotNull(Gear(main));
                    // Loaded applied the saved top-bar selection and merged the extra mission commands.
                    Assert.True(UiThread.PumpUntil(() => main.MainMenu.Items.Cast<ToolStripItem>().Any(i => i.Text == "坐标系转换" && i.Visible), 10000));
                    Assert.Contains("3000", MissionPlanner.Utilities.Settings.Instance["PlannerExtraCommandIDs"] ?? "");
                    Assert.True(MpCompatibilityRuntime.EnsureConfigured(main));
                    Assert.Equal("Ctrl+Alt+T", SaShortcutManager.GetBindingText("toolbox.open"));
                    Assert.Equal("Ctrl+Alt+K", SaShortcutManager.GetBindingText("settings.shortcuts"));

                    main.Close();
                    gearAfterExit = Gear(main) != null;
                    Assert.Empty(PluginLoader.Plugins);
                });
            }
            File.Delete(ToolboxDataFile("topbar-tools.txt"));
            Assert.False(gearAfterExit);
        }

        [Fact]
        public void ToolboxSwitchesPagesAndItsSearchFindsASetting()
        {
            using (new LicenceServerStandIn())
            using (new DialogDismisser(f => f is MainV2 || f.GetType().Name == "RiwpHostForm"))
            {
                WithHost(main =>
                {
                    RunCommand("toolbox.open");
                    Form toolbox = Toolbox();
                    Assert.NotNull(toolbox);
                    Assert.Equal("海螺工具箱", toolbox.Text);
                    UiThread.PumpUntil(() => toolbox.Visible, 5000);
                    Control card = toolbox.Controls.Find("card:tool.rotate", true).Single();
                    SaPluginOptionsControl options = FindAll(toolbox).OfType<SaPluginOptionsControl>().Single();
                    Assert.True(card.Parent.Parent.Visible);

                    RunCommand("navigation.account");
                    UiThread.PumpUntil(() => !card.Parent.Parent.Visible, 5000);
                    Assert.False(card.Parent.Parent.Visible);
                    Assert.False(options.Parent.Visible);

                    TextBox search = FindAll(toolbox).OfType<TextBox>().Single(t => t.Text == "查找设置或功能");
                    search.Text = "黑匣子";
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(search, new object[] { new KeyEventArgs(Keys.Enter) });
                    Application.DoEvents();
                    Assert.True(options.Parent.Visible);
                    Assert.False(card.Parent.Parent.Visible);
                });
            }
        }

        [Fact]
        public void TopBarToolsChosenInTheDialogAreShownAndSaved()
        {
            File.Delete(ToolboxDataFile("topbar-tools.txt"));
            using (new LicenceServerStandIn())
            using (new DialogDismisser(f => f is MainV2 || f.GetType().Name == "RiwpHostForm" || f.Text == "顶部栏工具"))
            {
                WithHost(main =>
                {
                    RunCommand("toolbox.open");
                    // The dialog is modal; a timer on this thread ticks inside its loop, ticks the
                    // shift tool and applies.
                    Timer driver = new Timer { Interval = 200 };
                    driver.Tick += delegate
                    {
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "顶部栏工具" && f.Visible);
                        if (dialog == null) return;
                        driver.Stop();
                        CheckedListBox list = dialog.Controls.OfType<CheckedListBox>().Single();
                        list.SetItemChecked(list.Items.IndexOf("平移工具"), true);
                        dialog.Controls.OfType<Button>().Single(b => b.Text == "应用").PerformClick();
                    };
                    driver.Start();
                    TextBox search = FindAll(Toolbox()).OfType<TextBox>().Single(t => t.Text == "查找设置或功能");
                    search.Text = "顶部栏";
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(search, new object[] { new KeyEventArgs(Keys.Enter) });
                    driver.Dispose();
                    Assert.Contains(main.MainMenu.Items.Cast<ToolStripItem>(), i => i.Text == "平移工具" && i.Visible);
                });
            }
            Assert.Contains("tool.shift", File.ReadAllLines(ToolboxDataFile("topbar-tools.txt")));
            File.Delete(ToolboxDataFile("topbar-tools.txt"));
        }

        [Fact]
        public void DormantPluginHidesTheGearAndClosesTheToolbox()
        {
            using (new LicenceServerStandIn())
            using (new DialogDismisser(f => f is MainV2 || f.GetType().Name == "RiwpHostForm"))
            {
                WithHost(main =>
                {
                    RunCommand("toolbox.open");
                    Assert.NotNull(Toolbox());

                    RunCommand("plugin.activation");
                    UiThread.PumpUntil(() => Toolbox() == null && Gear(main) == null, 5000);
                    Assert.False(SaPluginActivationController.IsActive);
                    Assert.Null(Toolbox());
                    Assert.Null(Gear(main));
                    // Dormant, the toolbox shortcut is refused.
                    RunCommand("toolbox.open");
                    Assert.Null(Toolbox());

                    RunCommand("plugin.activation");
                    UiThread.PumpUntil(() => Gear(main) != null, 5000);
                    Assert.True(SaPluginActivationController.IsActive);
                    Assert.NotNull(Gear(main));
                });
            }
        }

        [Fact]
        public void ToolOpenerWithoutALicenceRefusesAndOpensNoTool()
        {
            using (new LicenceServerStandIn())
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2))
            {
                WithHost(main =>
                {
                    RunCommand("tool.coordinate");
                    RunCommand("tool.corner-increment");
                    UiThread.PumpUntil(() => false, 1500);
                    Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is MPGroundStation.LatLonConverterForm);
                    Assert.DoesNotContain(main.FlightPlanner.MainMap.Controls.OfType<AzimuthDistanceMapOverlayControl>(), c => c.Visible);
                });
                // Whatever showed on the way was the plug-in's own sign-in prompt or its refusal.
                Assert.All(dialogs.Seen, d => Assert.True(d.StartsWith("QuantumLoginForm:") || d.EndsWith(":未登录/未授权"), d));
            }
        }

        [Fact]
        public void TakeoffLandingPanelEmbedsTheGeneratorAndAsksTheGateBeforeSpecifiedMode()
        {
            using (new LicenceServerStandIn())
            using (DialogDismisser dialogs = new DialogDismisser(f => f.Text == "panel host"))
            {
                UiThread.Run(() =>
                {
                    using (Form host = new Form { Text = "panel host", Size = new System.Drawing.Size(560, 800) })
                    {
                        host.Controls.Add(new TakeoffLandingPlanningPanel(owner => QuantumAccessGate.EnsureUnlockedOrPromptLogin(owner)) { Dock = DockStyle.Fill });
                        host.Show();
                        Assert.Contains(FindAll(host), c => c is Button && c.Text == "生成起飞航线" && c.Visible);
                        FindAll(host).OfType<Button>().Single(b => b.Text.StartsWith("指定模式")).PerformClick();
                        Application.DoEvents();
                        // Refused: the generator stays and the specified-mode form is not made.
                        Assert.Contains(FindAll(host), c => c is Button && c.Text == "生成起飞航线" && c.Visible);
                        Assert.DoesNotContain(FindAll(host), c => c is Button && c.Text == "生成航线预览");
                    }
                });
                Assert.All(dialogs.Seen, d => Assert.StartsWith("QuantumLoginForm:", d));
            }
        }

        [Fact]
        public void QuickHomePutsHomeAtABearingAndDistanceFromAWaypoint()
        {
            using (new LicenceServerStandIn())
            using (new DialogDismisser(f => f is MainV2 || f is QuickHomeRelativeForm))
            {
                WithHost(main =>
                {
                    DataGridView grid = main.FlightPlanner.Commands;
                    main.FlightPlanner.TXT_homelat.Text = "30";
                    main.FlightPlanner.TXT_homelng.Text = "120";
                    main.FlightPlanner.TXT_homealt.Text = "0";
                    grid.Rows.Add("WAYPOINT", "0", "0", "0", "0", "30.001", "120.001", "100");

                    using (QuickHomeRelativeForm form = (QuickHomeRelativeForm)QuickHomeRelativeForm.ShowModelessOrActivate(main, 1, 100m, 90))
                    {
                        // A waypoint the mission does not have is refused and Home stays.
                        form.Controls.Find("relativeWaypoint", true).OfType<NumericUpDown>().Single().Value = 5;
                        Assert.False(form.ApplyHome());
                        Assert.Equal("30", main.FlightPlanner.TXT_homelat.Text);
                        form.Controls.Find("relativeWaypoint", true).OfType<NumericUpDown>().Single().Value = 1;
                        Assert.True(form.ApplyHome());
                    }
                    double lat = double.Parse(main.FlightPlanner.TXT_homelat.Text, System.Globalization.CultureInfo.InvariantCulture);
                    double lng = double.Parse(main.FlightPlanner.TXT_homelng.Text, System.Globalization.CultureInfo.InvariantCulture);
                    // 100 m due east of WP1: same latitude, longitude up by 100 / (111320 · cos 30.001°).
                    Assert.Equal(30.001, lat, 6);
                    Assert.Equal(120.001 + 100.0 / (111319.49 * Math.Cos(30.001 * Math.PI / 180.0)), lng, 5);
                });
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> FindAll(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in FindAll(c)) yield return d;
            }
        }
    }
}

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>The rotate page's executor, which the entry class hands to the side panel.</summary>
    [Collection("Tools")]
    public class RotationExecutorTests
    {
        [Fact]
        public void ExecutorTurnsTheReferenceLineToTheTargetBearingAfterConfirmation()
        {
            System.Collections.Generic.List<string> seen = new System.Collections.Generic.List<string>();
            bool stop = false;
            // Confirms "确认旋转" and closes every other box, remembering its title.
            System.Threading.Thread answerer = new System.Threading.Thread(() =>
            {
                while (!stop)
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (f is MainV2 || !f.Visible || !f.IsHandleCreated) continue;
                        lock (seen) if (!seen.Contains(f.Text)) seen.Add(f.Text);
                        Button ok = f.Controls.OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK || b.Text == "OK");
                        f.BeginInvoke(new Action(() => { if (f.Text == "确认旋转" && ok != null) ok.PerformClick(); else f.Close(); }));
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }) { IsBackground = true };
            answerer.Start();
            try
            {
                ToolsHost.Run(fp =>
                {
                    ToolsHost.Mission(30.0, 120.0, 30.001, 120.0, 30.002, 120.0);
                    // Waypoint 1 → 2 points north; turn it to 90° about Home.
                    WaypointRotationPlanningBridge.Execute(1, 2, "90", -1);
                    Assert.InRange(WaypointRigidRotationMath.BearingErrorDegrees(
                        WaypointRigidRotationMath.BearingDegrees(ToolsHost.Lat(0), ToolsHost.Lng(0), ToolsHost.Lat(1), ToolsHost.Lng(1)), 90.0), 0, 1e-6);
                    // A reference line of one point has no direction: refused, nothing moves.
                    string[] before = ToolsHost.Cells();
                    WaypointRotationPlanningBridge.Execute(1, 1, "45", -1);
                    Assert.Equal(before, ToolsHost.Cells());
                    // A decimal comma is no group separator: "12,5" is refused, not read as 125°.
                    WaypointRotationPlanningBridge.Execute(1, 2, "12,5", -1);
                    Assert.Equal(before, ToolsHost.Cells());
                });
            }
            finally
            {
                stop = true;
                answerer.Join(2000);
            }
            Assert.Contains("确认旋转", seen);
            Assert.Contains("完成", seen);
            Assert.Contains("输入错误", seen);
        }
    }
}
