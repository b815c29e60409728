/*
 * Holds one waypoint's index and its fields as text, and formats them into a one-line label.
 */
using System;
using System.Windows.Forms;
using MissionPlanner.Plugin;
using MissionPlanner.Controls;

namespace MissionPlanner.WaypointUndo
{
    internal struct WaypointRow
    {
        public int Index;
        public string Command;
        public string Lat;
        public string Lon;
        public string Alt;
        public string Param1;
        public string Param2;
        public string Param3;
        public string Param4;
        public string Frame;

        /// <summary>
        /// Null Command prints as CMD and null Alt as -, so Index 3, Lat 1, Lon 2 and both null
        /// gives WP[3] CMD (1,2) Alt=-.
        /// </summary>
        public string Label => string.Format("WP[{0}] {1} ({2},{3}) Alt={4}",
            Index,
            Command ?? "CMD",
            Lat,
            Lon,
            Alt ?? "-");
    }
}
