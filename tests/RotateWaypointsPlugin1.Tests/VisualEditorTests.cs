using System;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    [Collection("Licence")]
    public class VisualEditorTests
    {
        private static Button FindButton(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button && c.Text == text) return (Button)c;
                Button nested = FindButton(c, text);
                if (nested != null) return nested;
            }
            return null;
        }

        private static VisualMissionEditorForm OpenEditor(MainV2 main, params int[] anchors)
        {
            for (int i = 0; i < 3; i++) HostWindow.AddRow(main, 30.001 + i * 0.001, 120.001 + i * 0.001);
            DataGridView grid = main.FlightPlanner.Commands;
            VisualMissionEditorForm form = new VisualMissionEditorForm(main.FlightPlanner, anchors.Select(a => grid.Rows[a]).ToList());
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void EditorWritesTheEditedAltitudeAndActionIntoTheGridRows()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2 || f is VisualMissionEditorForm))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    try
                    {
                        // Anchors 1 and 3: the row between them is edited too.
                        VisualMissionEditorForm form = OpenEditor(main, 0, 2);
                        Assert.Equal(3, HostWindow.Field<ListBox>(form, "_rows").Items.Count);

                        HostWindow.Field<TextBox[]>(form, "_slotBoxes")[6].Text = "150";
                        FindButton(form, "保存并编辑下一条").PerformClick();
                        FindButton(form, "返航").PerformClick();
                        FindButton(form, "保存到这个航点").PerformClick();

                        DataGridView grid = main.FlightPlanner.Commands;
                        Assert.Equal("150", grid.Rows[0].Cells["Alt"].Value);
                        Assert.Equal("RETURN_TO_LAUNCH", grid.Rows[1].Cells["Command"].Value);
                        Assert.Equal((ushort)MAVLink.MAV_CMD.RETURN_TO_LAUNCH, grid.Rows[1].Cells["Command"].Tag);
                        Assert.Equal("WAYPOINT", grid.Rows[2].Cells["Command"].Value);
                        form.Close();
                    }
                    finally { main.Close(); main.Dispose(); }
                });
                Assert.Empty(HostWindow.MessageBoxes(dialogs));
            }
        }

        [Fact]
        public void ABadNumberIsRefusedAndARewrittenCellRollsTheRowBack()
        {
            using (DialogDismisser dialogs = new DialogDismisser(f => f is MainV2 || f is VisualMissionEditorForm))
            {
                UiThread.Run(() =>
                {
                    MainV2 main = HostWindow.Open();
                    try
                    {
                        VisualMissionEditorForm form = OpenEditor(main, 0);
                        DataGridView grid = main.FlightPlanner.Commands;
                        TextBox alt = HostWindow.Field<TextBox[]>(form, "_slotBoxes")[6];

                        alt.Text = "abc";
                        FindButton(form, "保存到这个航点").PerformClick();
                        Assert.Equal("100", grid.Rows[0].Cells["Alt"].Value);

                        // A host that reformats the written altitude: the read-back differs.
                        grid.CellValueChanged += (s, e) =>
                        {
                            if (e.RowIndex == 0 && "150".Equals(grid.Rows[0].Cells[e.ColumnIndex].Value)) grid.Rows[0].Cells[e.ColumnIndex].Value = "150.0";
                        };
                        alt.Text = "150";
                        FindButton(form, "返航").PerformClick();
                        FindButton(form, "保存到这个航点").PerformClick();
                        Assert.Equal("100", grid.Rows[0].Cells["Alt"].Value);
                        Assert.Equal("WAYPOINT", grid.Rows[0].Cells["Command"].Value);
                        // The refused draft stays unsaved, so closing asks first.
                        form.Close();
                        form.Dispose();
                    }
                    finally { main.Close(); main.Dispose(); }
                });
                Assert.Equal(new[] { "MessageBoxForm:任务指令可视化", "MessageBoxForm:关闭任务指令可视化" }, HostWindow.MessageBoxes(dialogs));
            }
        }
    }
}
