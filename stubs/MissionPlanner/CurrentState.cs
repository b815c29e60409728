// Stand-in for the host's vehicle state (MissionPlanner.CurrentState): the Home locations, the
// firmware and the display-unit multipliers (metres and m/s unless the user picks other units).
using MissionPlanner.Utilities;

namespace MissionPlanner
{
    public enum Firmwares
    {
        ArduPlane,
        ArduCopter2,
        ArduRover,
        Ateryx
    }

    public class CurrentState
    {
        public static float multiplieralt = 1;
        public static float multiplierdist = 1;
        public static float multiplierspeed = 1;
        public static string AltUnit = "m";
        public static string DistanceUnit = "m";
        public static string SpeedUnit = "m/s";

        public Firmwares firmware = Firmwares.ArduCopter2;
        public PointLatLngAlt HomeLocation = new PointLatLngAlt();
        public PointLatLngAlt PlannedHomeLocation = new PointLatLngAlt();
        public PointLatLngAlt TrackerLocation = new PointLatLngAlt();
    }
}
