// Stand-in for the host's Flight Plan view (MissionPlanner.GCSViews.FlightPlanner): the map, the
// mission grid (Commands) with the host's column names, the Home boxes, the default altitude and
// the methods the plug-in calls. writeKML redraws the mission from the grid on the map; a click on
// the map adds a waypoint there.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using GMap.NET;
using GMap.NET.WindowsForms;
using MissionPlanner.Controls;
using MissionPlanner.Maps;
using MissionPlanner.Utilities;

namespace MissionPlanner.GCSViews
{
    public class FlightPlanner : UserControl
    {
        public static FlightPlanner instance;

        public Panel panelBASE;
        public Panel panelMap;
        public Panel panelWaypoints;
        public myGMAP MainMap;
        public DataGridView Commands;
        public TextBox TXT_homelat;
        public TextBox TXT_homelng;
        public TextBox TXT_homealt;
        public TextBox TXT_DefaultAlt;
        public TextBox TXT_WPRad;
        public TextBox TXT_loiterrad;
        public CheckBox chk_usemavftp;
        public bool quickadd;

        private readonly GMapOverlay _objects = new GMapOverlay("objects");
        private readonly GMapOverlay _routes = new GMapOverlay("routes");
        private readonly Stack<List<object[]>> _undoBuffer = new Stack<List<object[]>>();
        private bool isMouseDown;
        private bool isMouseDraging;
        private Point _mouseDownAt;

        public FlightPlanner()
        {
            instance = this;
            Name = "FlightPlanner";

            panelBASE = new Panel { Name = "panelBASE", Dock = DockStyle.Fill };
            panelMap = new Panel { Name = "panelMap", Dock = DockStyle.Fill };
            MainMap = new myGMAP { Name = "MainMap", Dock = DockStyle.Fill, Zoom = 16, Position = new PointLatLng(30.0, 120.0) };
            MainMap.Overlays.Add(_routes);
            MainMap.Overlays.Add(_objects);
            MainMap.MouseDown += MainMap_MouseDown;
            MainMap.MouseMove += MainMap_MouseMove;
            MainMap.MouseUp += MainMap_MouseUp;
            panelMap.Controls.Add(MainMap);

            panelWaypoints = new Panel { Name = "panelWaypoints", Dock = DockStyle.Bottom, Height = 230 };
            Commands = BuildGrid();
            panelWaypoints.Controls.Add(Commands);
            panelWaypoints.Controls.Add(BuildActionPanel());
            Commands.BringToFront();

            panelBASE.Controls.Add(panelMap);
            panelBASE.Controls.Add(panelWaypoints);
            panelMap.BringToFront();
            Controls.Add(panelBASE);

            updateCMDParams();
            writeKML();
        }

        private DataGridView BuildGrid()
        {
            var grid = new DataGridView
            {
                Name = "Commands",
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersWidth = 40,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Command", HeaderText = "Command", Width = 140, FlatStyle = FlatStyle.Flat });
            for (int i = 1; i <= 4; i++)
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Param" + i, HeaderText = "P" + i, Width = 60 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Lat", HeaderText = "Lat", Width = 110 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Lon", HeaderText = "Long", Width = 110 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Alt", HeaderText = "Alt", Width = 60 });
            var frame = new DataGridViewComboBoxColumn { Name = "Frame", HeaderText = "Frame", Width = 80, FlatStyle = FlatStyle.Flat };
            frame.Items.AddRange("Relative", "Absolute", "Terrain");
            grid.Columns.Add(frame);
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "Delete", HeaderText = "Delete", Text = "X", UseColumnTextForButtonValue = true, Width = 45 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Grad", HeaderText = "Grad %", Width = 55, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Angle", HeaderText = "Angle", Width = 55, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Dist", HeaderText = "Dist", Width = 55, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "AZ", HeaderText = "AZ", Width = 45, ReadOnly = true });
            grid.CellEndEdit += Commands_CellEndEdit;
            grid.RowEnter += Commands_RowEnter;
            grid.CellContentClick += (s, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns["Delete"].Index)
                {
                    updateUndoBuffer(false);
                    grid.Rows.RemoveAt(e.RowIndex);
                    writeKML();
                }
            };
            grid.DataError += (s, e) => e.ThrowException = false;
            return grid;
        }

        private Control BuildActionPanel()
        {
            var panel = new Panel { Name = "panelAction", Dock = DockStyle.Right, Width = 300 };
            var home = new GroupBox { Name = "groupBox_home", Text = "Home Location", Location = new Point(6, 4), Size = new Size(288, 78) };
            TXT_homelat = AddField(home, "Lat", "TXT_homelat", 8, 20);
            TXT_homelng = AddField(home, "Long", "TXT_homelng", 100, 20);
            TXT_homealt = AddField(home, "Alt", "TXT_homealt", 192, 20);
            foreach (TextBox box in new[] { TXT_homelat, TXT_homelng, TXT_homealt })
                box.TextChanged += Home_TextChanged;
            panel.Controls.Add(home);
            TXT_WPRad = AddField(panel, "Waypoint radius", "TXT_WPRad", 6, 88, "30");
            TXT_loiterrad = AddField(panel, "Loiter radius", "TXT_loiterrad", 102, 88, "45");
            TXT_DefaultAlt = AddField(panel, "Default Alt", "TXT_DefaultAlt", 198, 88, "100");
            var add = new Button { Name = "BUT_Add", Text = "Add Below", Location = new Point(6, 140), Size = new Size(90, 26) };
            add.Click += (s, e) => AddWaypointBelow();
            panel.Controls.Add(add);
            chk_usemavftp = new CheckBox { Name = "chk_usemavftp", Text = "MAVFTP", Location = new Point(104, 142), AutoSize = true };
            panel.Controls.Add(chk_usemavftp);
            return panel;
        }

        private static TextBox AddField(Control parent, string label, string name, int x, int y, string text = "")
        {
            parent.Controls.Add(new Label { Text = label, Location = new Point(x, y), AutoSize = true });
            var box = new TextBox { Name = name, Text = text, Location = new Point(x, y + 18), Width = 88 };
            parent.Controls.Add(box);
            return box;
        }

        private void Home_TextChanged(object sender, EventArgs e)
        {
            double lat, lng, alt;
            if (double.TryParse(TXT_homelat.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lat) &&
                double.TryParse(TXT_homelng.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lng))
            {
                double.TryParse(TXT_homealt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out alt);
                MainV2.comPort.MAV.cs.PlannedHomeLocation = new PointLatLngAlt(lat, lng, alt, "H");
                writeKML();
            }
        }

        /// <summary>Command names from mavcmd.xml (firmware section AC2) plus the planner's extra commands in the settings.</summary>
        private void updateCMDParams()
        {
            var column = (DataGridViewComboBoxColumn)Commands.Columns["Command"];
            column.Items.Clear();
            foreach (string name in MavCmdTable.CommandNames("AC2"))
                column.Items.Add(name);
            try
            {
                string raw = Settings.Instance["PlannerExtraCommand"];
                if (!string.IsNullOrWhiteSpace(raw))
                    foreach (string name in new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(raw).Keys)
                        if (!column.Items.Contains(name))
                            column.Items.Add(name);
            }
            catch { }
            foreach (DataGridViewRow row in Commands.Rows)
            {
                var cell = (DataGridViewComboBoxCell)row.Cells[column.Index];
                if (cell.Value != null && !column.Items.Contains(cell.Value))
                    column.Items.Add(cell.Value);
            }
        }

        public ushort getCmdID(string cmd)
        {
            MAVLink.MAV_CMD id;
            if (Enum.TryParse(cmd, out id))
                return (ushort)id;
            string raw = Settings.Instance["PlannerExtraCommandIDs"];
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var ids = new JavaScriptSerializer().Deserialize<Dictionary<string, ushort>>(raw);
                ushort extra;
                if (ids.TryGetValue(cmd, out extra))
                    return extra;
            }
            return (ushort)MAVLink.MAV_CMD.WAYPOINT;
        }

        public void Commands_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
        }

        public void Commands_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            writeKML();
        }

        /// <summary>Keeps a copy of the grid rows so the previous mission can be restored (Ctrl+Z on the grid).</summary>
        public void updateUndoBuffer(bool forcesave)
        {
            var rows = new List<object[]>();
            foreach (DataGridViewRow row in Commands.Rows)
            {
                var values = new object[row.Cells.Count];
                for (int i = 0; i < values.Length; i++) values[i] = row.Cells[i].Value;
                rows.Add(values);
            }
            _undoBuffer.Push(rows);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Z) && Commands.Focused && _undoBuffer.Count > 0)
            {
                Commands.Rows.Clear();
                foreach (object[] values in _undoBuffer.Pop())
                    Commands.Rows[Commands.Rows.Add()].SetValues(values);
                writeKML();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Redraws Home and the mission route from the grid on the map.</summary>
        public void writeKML()
        {
            _objects.Markers.Clear();
            _routes.Routes.Clear();
            var route = new List<PointLatLng>();
            PointLatLngAlt home = MainV2.comPort.MAV.cs.PlannedHomeLocation;
            if (home != null && (home.Lat != 0 || home.Lng != 0))
            {
                var marker = new GMapMarkerWP(new PointLatLng(home.Lat, home.Lng), "H");
                _objects.Markers.Add(marker);
                route.Add(marker.Position);
            }
            int latCol = Commands.Columns["Lat"].Index, lngCol = Commands.Columns["Lon"].Index;
            foreach (DataGridViewRow row in Commands.Rows)
            {
                double lat, lng;
                if (!double.TryParse(Convert.ToString(row.Cells[latCol].Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out lat) ||
                    !double.TryParse(Convert.ToString(row.Cells[lngCol].Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out lng) ||
                    (lat == 0 && lng == 0))
                    continue;
                var point = new PointLatLng(lat, lng);
                _objects.Markers.Add(new GMapMarkerWP(point, (row.Index + 1).ToString(CultureInfo.InvariantCulture)));
                route.Add(point);
            }
            if (route.Count > 1)
                _routes.Routes.Add(new GMapRoute(route, "wp") { Stroke = new Pen(Color.Yellow, 3f) });
            MainMap.Invalidate();
        }

        private void AddWaypointBelow()
        {
            updateUndoBuffer(false);
            int index = Commands.CurrentCell == null ? Commands.Rows.Count : Commands.CurrentCell.RowIndex + 1;
            Commands.Rows.Insert(index, 1);
            SetDefaults(Commands.Rows[index]);
        }

        private void AddWaypoint(PointLatLng point)
        {
            updateUndoBuffer(false);
            DataGridViewRow row = Commands.Rows[Commands.Rows.Add()];
            SetDefaults(row);
            row.Cells["Lat"].Value = point.Lat.ToString("0.0000000", CultureInfo.InvariantCulture);
            row.Cells["Lon"].Value = point.Lng.ToString("0.0000000", CultureInfo.InvariantCulture);
            writeKML();
        }

        private void SetDefaults(DataGridViewRow row)
        {
            row.Cells["Command"].Value = "WAYPOINT";
            for (int i = 1; i <= 4; i++) row.Cells["Param" + i].Value = "0";
            row.Cells["Lat"].Value = "0";
            row.Cells["Lon"].Value = "0";
            row.Cells["Alt"].Value = TXT_DefaultAlt.Text;
            row.Cells["Frame"].Value = "Relative";
        }

        private void MainMap_MouseDown(object sender, MouseEventArgs e)
        {
            isMouseDown = e.Button == MouseButtons.Left;
            isMouseDraging = false;
            _mouseDownAt = e.Location;
        }

        private void MainMap_MouseMove(object sender, MouseEventArgs e)
        {
            if (isMouseDown && (Math.Abs(e.X - _mouseDownAt.X) > 3 || Math.Abs(e.Y - _mouseDownAt.Y) > 3))
                isMouseDraging = true;
        }

        private void MainMap_MouseUp(object sender, MouseEventArgs e)
        {
            if (isMouseDown && !isMouseDraging && e.Button == MouseButtons.Left)
                AddWaypoint(MainMap.FromLocalToLatLng(e.X, e.Y));
            isMouseDown = false;
            isMouseDraging = false;
        }
    }
}
