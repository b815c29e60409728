// Stand-in for the host's MAVLink command ids (MAVLink.MAV_CMD) and its command table resource
// (MissionPlanner.Properties.Resources.mavcmd, read from mavcmd.xml). The ids are MAVLink's.
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace MAVLink
{
    public enum MAV_CMD : ushort
    {
        WAYPOINT = 16,
        LOITER_UNLIM = 17,
        LOITER_TURNS = 18,
        LOITER_TIME = 19,
        RETURN_TO_LAUNCH = 20,
        LAND = 21,
        TAKEOFF = 22,
        CONTINUE_AND_CHANGE_ALT = 30,
        LOITER_TO_ALT = 31,
        ROI = 80,
        SPLINE_WAYPOINT = 82,
        ALTITUDE_WAIT = 83,
        VTOL_TAKEOFF = 84,
        VTOL_LAND = 85,
        GUIDED_ENABLE = 92,
        DELAY = 93,
        PAYLOAD_PLACE = 94,
        CONDITION_DELAY = 112,
        CONDITION_YAW = 115,
        DO_JUMP = 177,
        DO_CHANGE_SPEED = 178,
        DO_SET_HOME = 179,
        DO_LAND_START = 189,
        DO_SET_ROI_LOCATION = 195,
        DO_SET_ROI_NONE = 197,
        DO_SET_ROI = 201,
        DO_DIGICAM_CONTROL = 203,
        DO_VTOL_TRANSITION = 3000
    }
}

namespace MissionPlanner.Properties
{
    public static class Resources
    {
        private static string _mavcmd;

        /// <summary>The built-in copy of mavcmd.xml.</summary>
        public static string mavcmd
        {
            get
            {
                if (_mavcmd == null)
                    using (var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("MissionPlanner.mavcmd.xml")))
                        _mavcmd = reader.ReadToEnd();
                return _mavcmd;
            }
        }
    }
}

namespace MissionPlanner
{
    internal static class MavCmdTable
    {
        internal static IEnumerable<string> CommandNames(string section)
        {
            XElement element = XDocument.Parse(Properties.Resources.mavcmd).Root.Element(section);
            if (element != null)
                foreach (XElement command in element.Elements())
                    yield return command.Name.LocalName;
        }
    }
}
