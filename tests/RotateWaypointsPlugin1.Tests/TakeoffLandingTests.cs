using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElroTec;
using GMap.NET.WindowsForms;
using MissionPlanner;
using MissionPlanner.Plugins;
using MissionPlanner.WaypointUndo;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>
    /// The take-off/landing generator over the host stand-in's Flight Plan view: Home at
    /// (30, 120) and two task waypoints about 3 and 5 km to the north-east.
    /// </summary>
    [Collection("Tools")]
    public class TakeoffLandingTests
    {
        private static void Run(Action<DataGridView> action)
        {
            LoopbackSettings.Ensure();
            ToolsHost.Run(fp =>
            {
                ToolsHost.Mission(30.0, 120.0, 30.02, 120.02, 30.04, 120.03);
                action(fp.Commands);
            });
        }

        private static Button FindButton(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b && b.Text == text && b.Visible) return b;
                Button inner = FindButton(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        // Keeps the host and the plug-in's windows open and answers "Yes" to the write confirmation.
        private static bool KeepWindowsAnswerYes(Form f)
        {
            if (f is MainV2 || f is LandingPointGeneratorForm || f is TakeoffLandingMathParameterForm) return true;
            if (!f.Text.StartsWith("确认写入", StringComparison.Ordinal)) return false;
            f.BeginInvoke(new Action(() => f.DialogResult = DialogResult.Yes));
            return true;
        }

        private static TakeoffLandingMathPreview Preview(Control ui, TakeoffLandingMathParameterForm mode2, string writeButton)
        {
            Button write = FindButton(ui, writeButton);
            FindButton(ui, "生成航线预览").PerformClick();
            Assert.True(UiThread.PumpUntil(() => write.Enabled, 50000), "preview not ready");
            return Field<TakeoffLandingMathPreview>(mode2, "_lastPreview");
        }

        [Fact]
        public void LegacyWindowWritesTakeoffRouteThatPassesHardVerify()
        {
            Run(grid =>
            {
                using (var dismisser = new DialogDismisser(KeepWindowsAnswerYes))
                using (var form = new LandingPointGeneratorForm())
                {
                    form.Show();
                    FindButton(form, "生成起飞航线").PerformClick();
                    Assert.Contains(dismisser.Seen, s => s.EndsWith(":起飞航线已写入", StringComparison.Ordinal));
                    Assert.True(grid.Rows.Count > 2);
                    ElroTecEngine engine = Field<ElroTecEngine>(form, "_engine");
                    Assert.True(engine.VerifyHardAll(out ElroTecEngine.HardEvidence93 ev), ev.FailReason);
                    Assert.Equal("30.04", grid.Rows[grid.Rows.Count - 1].Cells["Lat"].Value);
                }
            });
        }

        // "删除降落" asks the licence gate, which refuses here: the generated rows stay. The
        // delete that the gate guards removes exactly the registered landing segment.
        [Fact]
        public void LegacyLandingRouteIsDeletedOnlyPastTheGate()
        {
            Run(grid =>
            {
                using (var dismisser = new DialogDismisser(KeepWindowsAnswerYes))
                using (var form = new LandingPointGeneratorForm())
                {
                    form.Show();
                    FindButton(form, "生成降落航线").PerformClick();
                    Assert.Contains(dismisser.Seen, s => s.EndsWith(":降落航线已写入", StringComparison.Ordinal));
                    int generated = grid.Rows.Count;
                    Assert.True(generated > 2);
                    Assert.Equal("30.04", grid.Rows[1].Cells["Lat"].Value);

                    FindButton(form, "删除降落").PerformClick();
                    Assert.Equal(generated, grid.Rows.Count);

                    Assert.True(TakeoffLandingGeneratedUndoBroker.TryDeleteRegisteredGeneratedSegment(
                        grid, "AUTO_LANDING", "降落航线", out bool deleted, out string error), error);
                    Assert.True(deleted);
                    Assert.Equal(2, grid.Rows.Count);
                }
            });
        }

        [Fact]
        public void SpecifiedModePreviewsBothRoutesAndWritesTakeoffThenLanding()
        {
            Run(grid =>
            {
                using (new DialogDismisser(KeepWindowsAnswerYes))
                using (var form = new LandingPointGeneratorForm())
                {
                    form.Show();
                    FindButton(form, "指定模式：设置起飞与降落航点").PerformClick();
                    var mode2 = Application.OpenForms.OfType<TakeoffLandingMathParameterForm>().Single();
                    TakeoffLandingMathPreview preview = Preview(mode2, mode2, "写入起飞航线");
                    Assert.True(preview.TakeoffSucceeded && preview.LandingSucceeded, preview.Error);
                    FindButton(mode2, "写入起飞航线").PerformClick();
                    Assert.True(preview.TakeoffWritten);
                    Assert.True(grid.Rows.Count > 2);
                    Assert.Equal("30.02", grid.Rows[grid.Rows.Count - 2].Cells["Lat"].Value);
                    // The take-off rows shift the task rows; the landing of the same preview is still written.
                    FindButton(mode2, "写入降落航线").PerformClick();
                    Assert.True(preview.LandingWritten);
                    mode2.Close();
                }
            });
        }

        // A preview is written only onto the mission it was computed for.
        [Fact]
        public void SpecifiedModeRefusesPreviewAfterMissionChanged()
        {
            Run(grid =>
            {
                using (var dismisser = new DialogDismisser(KeepWindowsAnswerYes))
                using (var form = new LandingPointGeneratorForm())
                {
                    form.Show();
                    FindButton(form, "指定模式：设置起飞与降落航点").PerformClick();
                    var mode2 = Application.OpenForms.OfType<TakeoffLandingMathParameterForm>().Single();
                    Preview(mode2, mode2, "写入降落航线");
                    grid.Rows[1].Cells["Lat"].Value = "30.041";
                    FindButton(mode2, "写入降落航线").PerformClick();
                    Assert.Contains(dismisser.Seen, s => s.EndsWith(":任务基线已变化", StringComparison.Ordinal));
                    Assert.Equal(2, grid.Rows.Count);
                    mode2.Close();
                }
            });
        }

        // The side panel gives what its embedded forms hide: 删除 through its gate, 返回 from 指定模式.
        [Fact]
        public void SidePanelDeletesWrittenRouteAndReturnsFromSpecifiedMode()
        {
            Run(grid =>
            {
                using (new DialogDismisser(KeepWindowsAnswerYes))
                using (var panel = new TakeoffLandingPlanningPanel(owner => true) { Dock = DockStyle.Fill })
                {
                    ToolsHost.Planner.panelBASE.Controls.Add(panel);
                    FindButton(panel, "生成起飞航线").PerformClick();
                    Assert.True(grid.Rows.Count > 2);
                    FindButton(panel, "删除起飞").PerformClick();
                    Assert.Equal(2, grid.Rows.Count);
                    FindButton(panel, "指定模式：设置起飞与降落航点").PerformClick();
                    Assert.Null(FindButton(panel, "生成起飞航线"));
                    FindButton(panel, "返回").PerformClick();
                    Assert.NotNull(FindButton(panel, "生成起飞航线"));
                    ToolsHost.Planner.panelBASE.Controls.Remove(panel);
                }
            });
        }

        [Fact]
        public void SteepSlopeProfileIsRefusedAndNotSaved()
        {
            LoopbackSettings.Ensure();
            var profile = TakeoffLandingMathProfile.CreateDefault();
            profile.Landing.MaxSlopePercent = 15.0;
            Assert.False(profile.TryValidate(out string error));
            Assert.Contains("15%", error);
            Assert.Throws<InvalidOperationException>(() => TakeoffLandingMathProfileStore.Save(profile));
            profile.Landing.MaxSlopePercent = 14.9;
            Assert.True(profile.TryValidate(out error), error);
        }

        // The near distance box holds invariant text; under a culture with '.' as group separator
        // "250.5" stays 250.5 m and is not read as 2505.
        [Fact]
        public void NearDistanceBoxReadsItsInvariantTextUnderAPointGroupCulture()
        {
            MethodInfo read = typeof(TakeoffLandingMathParameterForm).GetMethod("TryReadEditableDistance", BindingFlags.Static | BindingFlags.NonPublic);
            CultureInfo saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                object[] args = { new TextBox { Text = "250.5" }, 0.0 };
                Assert.True((bool)read.Invoke(null, args));
                Assert.Equal(250.5, (double)args[1]);
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        // Specified mode's slope contract: a climb point straight above P1 is moved out along the
        // Entry bearing to the 10 % slope, not left as a vertical climb.
        [Fact]
        public unsafe void SlopeContractMovesAClimbPointStackedAboveP1()
        {
            using (var engine = new ElroTecEngine(256, 32, 1, 256, 8))
            {
                var energy = new Energy9.Parameters { MaxSlope = 0.1, PhiMin = 90.25 * Math.PI / 180.0, PhiMax = Math.PI, LambdaSlope = 1.0, LambdaAngle = 0.1, LambdaLength = 0.01 };
                var quantum = new QuantumSystem9.QuantumParams { HbarEff = 1.0, KineticCoeff = 0.01, SlopeEnergyThreshold = 0.5, LocalPotentialCoeff = 0.35, MeasurementTemperature = 0.35, MeasurementSharpness = 6.0, MaxCorrectionRepeats = 2 };
                engine.InitializeModel(new World9.GeoCoordinate(World9.DegToRad(30.0), World9.DegToRad(120.0), 0.0), energy, quantum);
                double* env = engine.GetEnvironmentPointer();
                for (int i = 0; i < engine.EnvironmentDimension; i++) env[i] = 0.0;
                env[23] = 1.0;   // slope contract on
                env[26] = 0.10;  // at 10 %
                World9.EnuVector* p = engine.GetPathPointer();
                p[0] = new World9.EnuVector(0, 0, 0);
                p[1] = new World9.EnuVector(0, 0, 0);
                p[2] = new World9.EnuVector(0, 0, 30);
                p[3] = new World9.EnuVector(800, 0, 30);
                p[4] = new World9.EnuVector(2000, 0, 30);
                p[5] = new World9.EnuVector(2500, 0, 30);
                engine.SetPathLength(6);
                Assert.True(engine.TryApplyMode2SlopeContract93(out double percent, out string error), error);
                Assert.InRange(Math.Sqrt(p[2].East * p[2].East + p[2].North * p[2].North), 299.0, 301.0);
                Assert.InRange(percent, 9.99, 10.001);
            }
        }

        // The path correction steps against the kinetic gradient, so it must be the slope of the
        // second-difference energy PathKinetic9 reports.
        [Fact]
        public unsafe void KineticGradientIsTheSlopeOfTheKineticEnergy()
        {
            var kinetic = new PathKinetic9();
            World9.EnuVector* p = stackalloc World9.EnuVector[5];
            World9.EnuVector* g = stackalloc World9.EnuVector[5];
            double[] east = { 0, 1, 3, 7, 8 };
            for (int i = 0; i < 5; i++) p[i] = new World9.EnuVector(east[i], 0, 0);
            kinetic.ComputeKineticGradient(p, 5, g);
            for (int i = 1; i < 4; i++)
            {
                p[i].East += 0.5;
                double up = kinetic.ComputeKineticEnergy(p, 5);
                p[i].East -= 1.0;
                double down = kinetic.ComputeKineticEnergy(p, 5);
                p[i].East += 0.5;
                Assert.Equal(up - down, g[i].East, 6);
            }
        }

        // A boustrophedon survey over a trapezoid (six passes of 200 to 300 m, short legs between
        // them) is recognised as a strip pattern.
        [Fact]
        public unsafe void SurveyPassesWithShortLegsAreAStripPattern()
        {
            World9.EnuVector* p = stackalloc World9.EnuVector[12];
            for (int k = 0; k < 6; k++)
            {
                double far = 200.0 + 20.0 * k;
                p[2 * k] = new World9.EnuVector(k % 2 == 0 ? 0.0 : far, 40.0 * k, 0);
                p[2 * k + 1] = new World9.EnuVector(k % 2 == 0 ? far : 0.0, 40.0 * k, 0);
            }
            ShapeResult9 res = new ShapeRecognizer9().Analyze(p, 12);
            Assert.Equal(ShapeCategory9.StripPattern, res.Category);
        }

        // Specified mode ranks its candidate routes before the deep solve: a route with a hairpin
        // under the 90.25° hard turn ranks behind a smooth one. No GPU here, so the processor scores.
        [Fact]
        public void HybridRankingPutsSharpTurnCandidateLast()
        {
            double[] coordinates =
            {
                0, 0, 0, 100, 0, 0, 0, 10, 0, 100, 20, 0,
                0, 0, 0, 100, 0, 0, 200, 10, 0, 300, 20, 0
            };
            QuantumHybridCandidateRanking ranking = QuantumHybridComputeService.Shared.RankCandidates(
                new[] { 7, 8 }, 2, coordinates, 4, 90.25, true, System.Threading.CancellationToken.None);
            Assert.Equal(new[] { 8, 7 }, ranking.CandidateIds);
            Assert.False(ranking.UsedGpu);
        }

        private static void Mouse(Control map, string handler, MouseButtons button, Point at)
        {
            map.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(map, new object[] { new MouseEventArgs(button, 1, at.X, at.Y, 0) });
        }

        private static Point Centre(GMapMarker m)
        {
            return new Point(m.LocalArea.X + m.LocalArea.Width / 2, m.LocalArea.Y + m.LocalArea.Height / 2);
        }

        // The side panel's body: the embedded generator, its specified-mode form drawing on the
        // host map through TakeoffLandingMapPreviewTransaction; a T point dragged there is written.
        [Fact]
        public void EmbeddedSpecifiedModeWritesDraggedTakeoffPoint()
        {
            Run(grid =>
            {
                var fp = ToolsHost.Planner;
                using (new DialogDismisser(KeepWindowsAnswerYes))
                using (var generator = new LandingPointGeneratorForm())
                using (var tx = new TakeoffLandingMapPreviewTransaction())
                {
                    bool mode2Requested = false;
                    Control body = generator.DetachUiForEmbeddedHost(() => mode2Requested = true);
                    fp.panelBASE.Controls.Add(body);
                    FindButton(body, "指定模式：设置起飞与降落航点").PerformClick();
                    fp.panelBASE.Controls.Remove(body);
                    Assert.True(mode2Requested);
                    TakeoffLandingMathParameterForm mode2 = generator.CreateEmbeddedMathMode2Form();
                    Control ui = mode2.DetachUiForEmbeddedHost(() => { }, tx.Show, tx.Clear, tx.ResetEdits, tx.MarkWritten);
                    ui.Dock = DockStyle.Left;
                    ui.Width = 420;
                    fp.panelBASE.Controls.Add(ui);
                    try
                    {
                        TakeoffLandingMathPreview preview = Preview(ui, mode2, "写入起飞航线");
                        Assert.True(tx.HasPreview);
                        var overlay = fp.MainMap.Overlays.Single(o => o.Id == "RWPG.TakeoffLandingPreview");
                        foreach (var m in overlay.Markers) fp.MainMap.UpdateMarkerLocalPosition(m);
                        // A take-off marker that no later marker covers, so the press lands on it.
                        var marker = overlay.Markers.Where((m, i) => m.ToolTipText.StartsWith("Takeoff_", StringComparison.Ordinal)
                            && !overlay.Markers.Skip(i + 1).Any(o => o.LocalArea.Contains(Centre(m)))).First();
                        var point = preview.TakeoffRoute.First(p => marker.ToolTipText.StartsWith(p.Label + "\r\n", StringComparison.Ordinal));
                        double oldLat = point.Lat;
                        Point at = Centre(marker);
                        Mouse(fp.MainMap, "OnMouseMove", MouseButtons.None, at);
                        Mouse(fp.MainMap, "OnMouseDown", MouseButtons.Left, at);
                        Mouse(fp.MainMap, "OnMouseMove", MouseButtons.Left, new Point(at.X, at.Y - 4));
                        Mouse(fp.MainMap, "OnMouseUp", MouseButtons.Left, new Point(at.X, at.Y - 4));
                        Assert.Equal(2, grid.Rows.Count);
                        Assert.True(point.Lat > oldLat);

                        FindButton(ui, "写入起飞航线").PerformClick();
                        Assert.True(preview.TakeoffWritten);
                        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => Equals(r.Cells["Lat"].Value, point.Lat));
                        Assert.DoesNotContain(fp.MainMap.Overlays.Single(o => o.Id == "RWPG.TakeoffLandingPreview").Markers,
                            m => m.ToolTipText.StartsWith("Takeoff_", StringComparison.Ordinal));
                    }
                    finally
                    {
                        fp.panelBASE.Controls.Remove(ui);
                        mode2.Dispose();
                    }
                }
            });
        }
    }
}
