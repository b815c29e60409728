// Stand-in for the host program's main window (MissionPlanner.MainV2): a menu strip with the
// Flight Plan view, the static vehicle link (comPort) and the plug-in start-up sequence.
using System;
using System.Drawing;
using System.Windows.Forms;
using MissionPlanner.GCSViews;
using MissionPlanner.Plugin;

namespace MissionPlanner
{
    public class MainV2 : Form
    {
        public static MainV2 instance;
        public static MAVLinkInterface comPort = new MAVLinkInterface();

        public MenuStrip MainMenu;
        public ToolStripMenuItem MenuFlightPlanner;
        public FlightPlanner FlightPlanner;

        public MainV2()
        {
            instance = this;
            Text = "Mission Planner 1.3.77";
            Size = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            FlightPlanner = new FlightPlanner { Dock = DockStyle.Fill };
            MainMenu = new MenuStrip { Name = "MainMenu" };
            MenuFlightPlanner = new ToolStripMenuItem("飞行计划") { Name = "MenuFlightPlanner" };
            MenuFlightPlanner.Click += (s, e) => ShowScreen(FlightPlanner);
            MainMenu.Items.Add(MenuFlightPlanner);
            MainMenuStrip = MainMenu;

            Controls.Add(FlightPlanner);
            Controls.Add(MainMenu);

            PluginLoader.LoadAll();
            Shown += (s, e) => PluginLoader.LoadedAll();
            FormClosing += (s, e) =>
            {
                PluginLoader.ExitAll();
                Utilities.Settings.Instance.Save();
            };
        }

        private void ShowScreen(Control screen)
        {
            screen.Visible = true;
            screen.BringToFront();
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainV2());
        }
    }

    /// <summary>The vehicle link. No vehicle is connected to the stand-in, so it only holds the state.</summary>
    public class MAVLinkInterface
    {
        public MAVState MAV = new MAVState();
    }

    public class MAVState
    {
        public CurrentState cs = new CurrentState();
        public Utilities.MAVLinkParamList param = new Utilities.MAVLinkParamList();
    }
}
